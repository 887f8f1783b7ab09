/*
 * Collects Windows Update status on each poll by running PowerShell scripts and writing the
 * combined results as one JSON record through an App instance. Init must run first: it reads the
 * WINUPDATE settings, restores the previous run's state from a JSON history file and returns false
 * when no version is configured. Each CollectData call compares the latest update time and the
 * pending-update set with the remembered ones. It reports failed and pending details only when
 * they changed, then adds the wuauserv service status. Changed state is saved back to the history
 * file so that it survives an agent restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;

namespace GalreTix.Apps
{
    /// <summary>
    /// Keeps its state in instance fields between polls, so one instance must be reused across
    /// CollectData calls for the change detection to work.
    /// </summary>
    class WinUpdate : GalreTix.APPInterfaces.IAPPMonitor
    {
        /// <summary>
        /// Collects script errors in DCErrors during a cycle and writes the final JSON; it is
        /// initialised in Init with the stored LastCreatedJSONNum.
        /// </summary>
        App winUpdateApp;
        string lastCreatedJSONNum;
        string version;

        // app monitor parameters
        string isAgentStart;

        /// <summary>
        /// The update time seen on the last successful rescan. An empty value means no rescan has
        /// succeeded yet, which forces a full history query.
        /// </summary>
        string prevlastupdatetime;
        string prevServiceJson;
        /// <summary>
        /// The path of the JSON history file that holds prevupdateDC between agent runs.
        /// </summary>
        string updateDCfile;
        string prevsuccessupdatetime;

        /// <summary>
        /// The timeout handed to the pending-update script. It grows after timeouts and falls back
        /// to Global.scriptTimeout once it reaches the poll interval.
        /// </summary>
        int pendingtimeout;
        /// <summary>
        /// The table that is serialised to the history file, with keys prevlastupdatetime,
        /// prevsuccessupdatetime and prevPendingupdates.
        /// </summary>
        Hashtable prevupdateDC;
        /// <summary>
        /// The last pending-update set, as category to list. A null value forces the next pending
        /// result to be reported as changed.
        /// </summary>
        Hashtable prevPendingupdateCount;

        /// <summary>
        /// Becomes false after the first reset of pendingtimeout, so the timeout stops growing
        /// until Init runs again.
        /// </summary>
        bool increasetimeout;

        #region IAPPMonitor Members

        public string monitorType { get; set; }

        public int AppPollInterval { get; set; }

        public DateTime lastAppDCTime { get; set; }
        
        /// <summary>
        /// Returns true only when a VERSION value is configured. In every other case it only logs
        /// and returns false.
        /// </summary>
        public bool Init()
        {
            Global.log.PrintText("Init WinUpdate....", Global.NORMAL_LEVEL);
            
            increasetimeout = true;
            pendingtimeout = Global.scriptTimeout;

            winUpdateApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("WINUPDATE", "WINUPDATE", "LastCreatedJSONNum");
            version = DataCollection.GetJSONElementKey("WINUPDATE", "WINUPDATE", "VERSION");
            prevlastupdatetime = String.Empty;
            prevsuccessupdatetime = String.Empty;
            prevServiceJson = String.Empty;
            updateDCfile = Global.agentInstallDir + "\\monitoring\\conf\\updates\\WinUpdatesDCHistory.txt";
            isAgentStart = "TRUE";

            // A missing directory is created, but prevupdateDC then stays null until the version
            // check below gives it a new table.
            if (!Directory.Exists(Global.agentInstallDir + "\\monitoring\\conf\\updates"))
                Directory.CreateDirectory(Global.agentInstallDir + "\\monitoring\\conf\\updates");
            else if (File.Exists(updateDCfile))
            {
                try
                {
                    String prevupdateDCFile = File.ReadAllText(updateDCfile);
                    prevupdateDC = JSONAdaptor.JSONFormatter.Instance.ToObject(prevupdateDCFile) as Hashtable;
                    // If the file does not parse to a Hashtable, prevupdateDC is null here and the
                    // access throws. The catch then starts from an empty history instead of
                    // failing Init.
                    if (prevupdateDC.ContainsKey("prevPendingupdates"))
                        prevPendingupdateCount = prevupdateDC["prevPendingupdates"] as Hashtable;
                    if (prevupdateDC.ContainsKey("prevlastupdatetime"))
                        prevlastupdatetime = prevupdateDC["prevlastupdatetime"] as String;
                    if (prevupdateDC.ContainsKey("prevsuccessupdatetime"))
                        prevsuccessupdatetime = prevupdateDC["prevsuccessupdatetime"] as String;
                }
                catch (Exception e)
                {
                    Global.log.PrintText("WinUpdate :: Init ::  Exception - " + e.Message, Global.NORMAL_LEVEL);
                    prevupdateDC = new Hashtable();
                }
            }
            else
                prevupdateDC = new Hashtable();

            if (!String.IsNullOrEmpty(version))
            {
                if (prevupdateDC == null)
                    prevupdateDC = new Hashtable();

                // Only reached when a version is present, so the App is never initialised for a
                // monitor that Init rejects.
                winUpdateApp.Initialise("WINUPDATE", lastCreatedJSONNum, null, null, null);

                return true;
            }
            else
            {
                Global.log.PrintText("WINUPDATE -- Print - returning false", Global.NORMAL_LEVEL);
                return false;
            }
        }

        /// <summary>
        /// Any exception is caught at the end and logged in full. That cycle then writes no record
        /// and leaves the history file as it was.
        /// </summary>
        public void CollectData()
        {
            try
            {
                String sJSON = null;
                String stdout = String.Empty;
                String data;

                Dictionary<string, object> dataDic = new Dictionary<string, object>();

                Global.log.PrintText("WINUPDATE - Print - inside Collect data", Global.NORMAL_LEVEL);

                // check if a monitor is activated 
                String bResult = DataCollection.GetJSONElementKey("WINUPDATE", "WINUPDATE", "MONITORACTIVATED");
                AppPollInterval = Util.GetPollInterval("WINUPDATE", "WINUPDATE");
                // If the history file was deleted while state is held in memory, all remembered
                // times are dropped and the agent-start flag is set. The next steps then rescan
                // the full history as on a first run.
                if (!File.Exists(updateDCfile) && prevupdateDC.Count != 0)
                {
                    prevlastupdatetime = String.Empty;
                    prevsuccessupdatetime = String.Empty;
                    isAgentStart = "TRUE";
                    prevupdateDC.Clear();
                }

                // The comparison is exact and case-sensitive, so only the value "TRUE" enables
                // collection. Global.skipDC also skips the whole cycle, including the clearing of
                // DCErrors.
                if (bResult.Equals("TRUE"))
                {
                    if (!Global.skipDC)
                    {
                        // The first call, with no arguments, is expected to return a small table
                        // whose "Time" holds the latest update time. Any text in stdout is treated
                        // as an error message and stored under the script name.
                        data = GalreTix.Script.ScriptUtil.ExecuteScript(Global.scriptDir + "GetWindowsUpdateHistory.ps1", null, null, ref stdout);
                        if (!String.IsNullOrEmpty(stdout))
                        {
                            Global.log.PrintText("WINUPDATE :: UpdateData :: error - " + stdout, Global.NORMAL_LEVEL);
                            winUpdateApp.DCErrors["GetWindowsUpdateHistory.ps1"] = stdout;
                        }
                        if (!String.IsNullOrEmpty(data))
                        {
                            Global.log.PrintText("Print :: Data - " + data, Global.NORMAL_LEVEL);
                            Hashtable ht = JSONAdaptor.JSONFormatter.Instance.ToObject(data) as Hashtable;
                            if (ht.ContainsKey("Time"))
                            {
                                String lastupdatetime = ht["Time"].ToString();
                                Global.log.PrintText("WinUpdate :: PrevLastupdatetime - " + prevlastupdatetime + ", lastupdatetime - " + lastupdatetime, Global.NORMAL_LEVEL);
                                // A full history query runs when no previous time is known or the
                                // time differs. Clearing prevPendingupdateCount here makes the
                                // pending block below report its result as changed.
                                if (String.IsNullOrEmpty(prevlastupdatetime) || prevlastupdatetime != lastupdatetime)
                                {
                                    isAgentStart = "TRUE";
                                    // Builds the script arguments: the install dir, 'TRUE', '0'
                                    // and then the previous time or '0'. For example, a previous
                                    // time T gives 'dir' 'TRUE' '0' 'T'.
                                    String agentDir = "'" + Global.agentInstallDir + "' 'TRUE' '0' ";
                                    prevPendingupdateCount = null;
                                    if (String.IsNullOrEmpty(prevlastupdatetime))
                                        agentDir += "'0' ";
                                    else
                                        agentDir += "'" + prevlastupdatetime + "'";
                                    data = GalreTix.Script.ScriptUtil.ExecuteScript(Global.scriptDir + "GetWindowsUpdateHistory.ps1", agentDir, null, ref stdout);
                                    if (!String.IsNullOrEmpty(stdout))
                                    {
                                        Global.log.PrintText("WINUPDATE :: UpdateData :: error - " + stdout, Global.NORMAL_LEVEL);
                                        winUpdateApp.DCErrors["GetWindowsUpdateHistory.ps1"] = stdout;
                                    }
                                    else
                                    {
                                        // The remembered time only advances when the second call
                                        // printed nothing to stdout. After an error the same
                                        // rescan is tried again on the next poll.
                                        prevlastupdatetime = lastupdatetime;
                                        prevupdateDC["prevlastupdatetime"] = lastupdatetime;
                                    }
                                    if (!String.IsNullOrEmpty(data))
                                    {
                                        Global.log.PrintText("Print :: Data 1 - " + data, Global.DEBUG_LEVEL);
                                        Hashtable htCreateFailed = JSONAdaptor.JSONFormatter.Instance.ToObject(data) as Hashtable;
                                        Hashtable failedHashtbl = null;
                                        // The script output may wrap failed updates under
                                        // "updates". If that key is absent, the whole table is
                                        // taken as the failed-update list.
                                        if (htCreateFailed != null)
                                        {
                                            // check if updates is present in the hashtable created from the plugin output
                                            if (htCreateFailed.ContainsKey("updates"))
                                                failedHashtbl = htCreateFailed["updates"] as Hashtable;
                                            else
                                                failedHashtbl = htCreateFailed;

                                            // check if updatetime is present
                                            if (htCreateFailed.ContainsKey("updatetime"))
                                            {
                                                Hashtable updatetime = htCreateFailed["updatetime"] as Hashtable;
                                                if (updatetime.ContainsKey("LastUpdateTime"))
                                                    dataDic.Add("LastUpdateTime", updatetime["LastUpdateTime"]);
                                                if (updatetime.ContainsKey("SucessUpdateTime"))
                                                {
                                                    // The success time is remembered so that polls
                                                    // without a change can still report it (see the else
                                                    // branch below).
                                                    prevsuccessupdatetime = updatetime["SucessUpdateTime"].ToString();
                                                    prevupdateDC["prevsuccessupdatetime"] = prevsuccessupdatetime;
                                                    dataDic.Add("SucessUpdateTime", updatetime["SucessUpdateTime"]);
                                                }
                                            }

                                            // check for rebootPending
                                            if (htCreateFailed.ContainsKey("isRebootPending"))
                                            {
                                                // RR is "1" only when isRebootPending is exactly the
                                                // string "TRUE". A missing key, another value or a
                                                // non-string value all give "0".
                                                String rebootrequired = htCreateFailed["isRebootPending"] as String;
                                                if (rebootrequired == "TRUE")
                                                {
                                                    dataDic.Add("RR", "1");
                                                }
                                                else
                                                {
                                                    dataDic.Add("RR", "0");
                                                }
                                            }
                                            else
                                            {
                                                dataDic.Add("RR", "0");
                                            }

                                            Global.log.PrintText("Print :: Data 1 - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(failedHashtbl), Global.NORMAL_LEVEL);
                                        }
                                        else
                                            failedHashtbl = new Hashtable();

                                        // FailedUpdates is always added on this path, as an empty
                                        // table when nothing could be parsed, so the record keeps
                                        // the same shape.
                                        if (failedHashtbl == null)
                                            failedHashtbl = new Hashtable();
                                        dataDic.Add("FailedUpdates", failedHashtbl);
                                    }
                                    else
                                    {
                                        Hashtable noUpdateHistoryHashtable = new Hashtable();
                                        dataDic.Add("FailedUpdates", noUpdateHistoryHashtable);
                                    }
                                }
                                else
                                {
                                    // When the update time is unchanged, no history query runs.
                                    // Only the current time and the remembered success time are
                                    // reported, with no FailedUpdates.
                                    dataDic.Add("LastUpdateTime", lastupdatetime);
                                    dataDic.Add("SucessUpdateTime", prevsuccessupdatetime);
                                }

                                // rescan for pending updates independent of update times
                            }
                            if (ht.ContainsKey("HResult"))
                                ht["HResult"].ToString();
                        }

                        // Runs on every poll, whether or not the update time changed. It passes
                        // the install dir and the agent-start flag, with pendingtimeout as the
                        // timeout.
                        data = GalreTix.Script.ScriptUtil.ExecuteScript(Global.scriptDir + "WindowsPendingUpdate.ps1", "'" + Global.agentInstallDir + "' '" + isAgentStart + "'", pendingtimeout.ToString(), ref stdout);
                        if (!String.IsNullOrEmpty(stdout))
                        {
                            Global.log.PrintText("WINUPDATE :: UpdateData :: error - " + stdout, Global.NORMAL_LEVEL);
                            winUpdateApp.DCErrors["WindowsPendingUpdate.ps1"] = stdout;
                            // The timeout grows by 30 only on this exact timeout message. For
                            // example, with scriptTimeout 60 and pollInterval 120 it goes 60 to
                            // 90, and on the next timeout 90 to 120, which the check below resets
                            // at once to 60 with growth turned off.
                            if (stdout.Equals("Script execution time was exceeded.Timeout has occurred!!!!") && pendingtimeout < Global.pollInterval && increasetimeout)
                            {
                                pendingtimeout += 30;
                            }
                            if (pendingtimeout >= Global.pollInterval)
                            {
                                Global.log.PrintText("WINUPDATE :: plugin time out reset", Global.NORMAL_LEVEL);
                                increasetimeout = false;
                                pendingtimeout = Global.scriptTimeout;
                            }
                            // On any script error, the remembered pending set is reused as the
                            // data. It then equals the previous set, so PendingUpdates is not
                            // reported again.
                            if (prevPendingupdateCount != null)
                                data = JSONAdaptor.JSONFormatter.Instance.ToJSON(prevPendingupdateCount);
                        }
                        if (!String.IsNullOrEmpty(data))
                        {
                            isAgentStart = "FALSE";
                            int allPageCount = 0;
                            Hashtable pendingHashtable = new Hashtable();
                            Global.log.PrintText("Print :: Data - " + data, Global.DEBUG_LEVEL);
                            Hashtable htPending = JSONAdaptor.JSONFormatter.Instance.ToObject(data) as Hashtable;
                            if (htPending != null && htPending.Count > 0)
                            {
                                // Each category is expected to map to an ArrayList. For example,
                                // {"A":[x,y],"B":[z]} adds A=2, B=1 and then Total=3, with the
                                // lists stored under A_details and B_details. A non-list value or
                                // a category name already in dataDic throws, and that category's
                                // count is skipped but the others still go through.
                                foreach (String category in htPending.Keys)
                                {
                                    try
                                    {
                                        pendingHashtable.Add(category + "_details", htPending[category]);
                                        dataDic.Add(category, (htPending[category] as ArrayList).Count);
                                        allPageCount += (htPending[category] as ArrayList).Count;
                                    }
                                    catch (Exception e)
                                    {
                                        Global.log.PrintText("CollectData :: Exception -- On Update - " + e.Message, Global.NORMAL_LEVEL);
                                    }
                                }
                            }
                            // Total is added whenever data was non-empty. It is 0 if the data did
                            // not parse to a non-empty table.
                            dataDic.Add("Total", allPageCount);

                            // Compares the old and new sets structurally through JToken, so a set
                            // that was rebuilt from the history file compares as equal when its
                            // content is the same. Only a difference, or having no previous set,
                            // causes PendingUpdates to be reported and persisted.
                            if ((prevPendingupdateCount == null) || !JToken.DeepEquals(JToken.FromObject(prevPendingupdateCount), htPending == null ? null : JToken.FromObject(htPending)))
                            {
                                Global.log.PrintText("WinUpdate :: prevPendingupdateCount is diff", Global.NORMAL_LEVEL);
                                prevPendingupdateCount = htPending;

                                prevupdateDC["prevPendingupdates"] = htPending;

                                dataDic.Add("PendingUpdates", pendingHashtable);
                                // Ensures that every record carrying PendingUpdates also carries a
                                // FailedUpdates table, even when the history branch did not run.
                                if (!dataDic.ContainsKey("FailedUpdates"))
                                {
                                    Hashtable noUpdateHistoryHashtable = new Hashtable();
                                    dataDic.Add("FailedUpdates", noUpdateHistoryHashtable);
                                }
                            }

                        }

                        Global.log.PrintText("WinUpdate :: adding AddServicesData to dataDic ", Global.NORMAL_LEVEL);
                        AddServicesData(ref dataDic);
                        Global.log.PrintText("WinUpdate :: added AddServicesData to dataDic ", Global.NORMAL_LEVEL);
                        if (dataDic.Count > 0)
                        {
                            // The history file is only rewritten when this cycle reported
                            // PendingUpdates (or an UpdateHistory entry). Time values stored in
                            // prevupdateDC without such a change stay in memory until a later
                            // write.
                            if (dataDic.ContainsKey("UpdateHistory") || dataDic.ContainsKey("PendingUpdates"))
                            {
                                String temp = JSONAdaptor.JSONFormatter.Instance.ToJSON(prevupdateDC);
                                if (!String.IsNullOrEmpty(temp))
                                {
                                    File.WriteAllText(updateDCfile, temp);
                                }

                            }

                            // Runs over the collected values together with the app's _ID.info file
                            // name and the configured MONKEY value before the record is
                            // serialised.
                            Util.MapIds(winUpdateApp.name + "_ID.info",
                                dataDic,
                                DataCollection.GetJSONElementKey("WINUPDATE", "WINUPDATE", "MONKEY"),
                                true
                                );
                            
                            // The error table is added after ID mapping, so it goes into the JSON
                            // as collected in this cycle.
                            dataDic.Add("DCError", winUpdateApp.DCErrors);
                            sJSON = JSONAdaptor.JSONFormatter.Instance.ToJSON(dataDic);
                            Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                            Global.log.PrintText("CollectData :: write data over :: " + sJSON, Global.DEBUG_LEVEL);
                            winUpdateApp.WriteFile(sJSON, false);
                        }
                        Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                        // Errors are cleared after every active cycle, even when no record was
                        // written, so each record only carries the current cycle's errors.
                        winUpdateApp.ClearDCErrors();
                    }
                }
                else
                {
                    Global.log.PrintText("CollectData :: Monitor Activated is " + bResult, Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("CollectData :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Adds WUSST (the wuauserv status) and EC to dataDic. It returns 0 when WUSST is reported
        /// as 0 and 1 otherwise, including after an exception.
        /// </summary>
        private int AddServicesData(ref Dictionary<String, object> dataDic)
        {
            int checkProcessStatus = 1;
            try
            {
                Dictionary<String, object> servicesStatus = new Dictionary<String, object>();
                Dictionary<String, String> serviceToMonitor = null;
                serviceToMonitor = new Dictionary<String, String>();
                serviceToMonitor.Add("wuauserv", "WUSST");

                Util.GetServicesStatus(serviceToMonitor, servicesStatus);
                if (servicesStatus.ContainsKey("WUSST") && Convert.ToInt32(servicesStatus["WUSST"]) == 0)
                {
                    checkProcessStatus = 0;
                    // EC is only set to this code when a WUSST value exists and converts to 0. A
                    // missing status gives "-".
                    servicesStatus.Add("EC", "10080"); // Service Not Running
                }
                else
                    servicesStatus.Add("EC", "-");

                // dataDic is passed by ref because it is replaced with the merged dictionary that
                // Util.MergeDictionaries returns.
                dataDic = Util.MergeDictionaries(dataDic, servicesStatus);
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddServicesData ::  Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return checkProcessStatus;
        }

        /// <summary>
        /// Only logs. The settings are re-read from DataCollection on each CollectData call.
        /// </summary>
        public void UpdateAppConfig() 
        { 
            Global.log.PrintText("UpdateAppConfig ...... WINUPDATE", Global.NORMAL_LEVEL);
        }

        #endregion
    }
}
