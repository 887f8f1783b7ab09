/*
 * Collects Windows backup status for the WINBACKUP monitor. It runs a PowerShell script, merges
 * the script's JSON with service states, and writes the result through an App instance. Init must
 * run first: it creates the App and reads the stored VERSION, which AddServicesData later uses to
 * choose which services to query. CollectData keeps the last fully sent script output in
 * prevDCVal; unchanged output sends only the DISKS section, while changed output sends everything.
 * A small JSON config file holds the ISAGENTINSTALLEDSTART flag, which the constructor reads and
 * which is cleared to FALSE after the first full send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GalreTix;
using GalreTix.APPInterfaces;
using GalreTix.Script;
using JSONAdaptor;

namespace GalreTix.Apps
{
    class WinBackup:IAPPMonitor
    {
        /// <summary>
        /// Key that is read from and written to the JSON config file; its value is passed to the
        /// script as the first argument.
        /// </summary>
        private const string ISAGENTINSTALLEDSTART = "ISAGENTINSTALLEDSTART";

        public string monitorType { get; set; }
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set;}
        /// <summary>
        /// Created in Init; CollectData uses its DCErrors, name and WriteFile, so Init must run
        /// before any poll.
        /// </summary>
        private App winBackupApp;
        /// <summary>
        /// Read from the WINBACKUP data-collection settings in Init and passed to App.Initialise.
        /// </summary>
        private string lastCreatedJSONNum = null;
        /// <summary>
        /// Set in Init, which returns true only when it is non-empty; AddServicesData compares it
        /// to windowsBackup and windowsServerBackup.
        /// </summary>
        private string version = null;
        /// <summary>
        /// Written only by GetLatestVersionTime, and only when a backup time other than NA is
        /// found.
        /// </summary>
        private string prevVersionTime = null;
        /// <summary>
        /// Path of the JSON config file under the monitor's Appbin folder; every config read and
        /// write in this class uses it.
        /// </summary>
        private string configFile;
        /// <summary>
        /// Last script output that was sent in full. Each poll compares it case-insensitively to
        /// decide between a full send and a DISKS-only send. It stays null until the first full
        /// send.
        /// </summary>
        private string prevDCVal = null;
        /// <summary>
        /// TRUE or FALSE text that is quoted into the script's arguments; it starts from the config
        /// file and defaults to FALSE when missing.
        /// </summary>
        private string isAgentInstalledStart;

        /// <summary>
        /// Sets configFile first because GetFromConfig reads it. A winbackup.conf placed in the
        /// agent install directory overwrites the one under the Appbin folder and is then deleted,
        /// so each delivered file is applied once. Only after that copy is the flag read, so a
        /// newly delivered file's value is the one used.
        /// </summary>
        public WinBackup()
        {
            configFile = Global.monDir + "bin\\Appbin\\winbackup.conf";
            string winBackupConfigFile = Global.agentInstallDir + "winbackup.conf";
            if (File.Exists(winBackupConfigFile))
            {
                Global.log.PrintText("WinBackup :: going to replace winbackup.conf file.....", Global.NORMAL_LEVEL);
                File.Copy(winBackupConfigFile, configFile, true);
                File.Delete(winBackupConfigFile);
            }
            isAgentInstalledStart = GetFromConfig(ISAGENTINSTALLEDSTART);
            // A missing file or key, or content that is not a JSON object, makes GetFromConfig
            // return null, which becomes FALSE here.
            if (string.IsNullOrEmpty(isAgentInstalledStart))
            {
                isAgentInstalledStart = "FALSE";
            }
        }

        /// <summary>
        /// Returns true only when a VERSION value is stored; on false the App object exists but
        /// Initialise has not been called on it.
        /// </summary>
        public bool Init()
        {
            Global.log.PrintText("Init WinBackup....", Global.NORMAL_LEVEL);
            winBackupApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "LastCreatedJSONNum");
            version = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "VERSION");
            if (!string.IsNullOrEmpty(version))
            {
                winBackupApp.Initialise("WINBACKUP", lastCreatedJSONNum, null, null, null);
                return true;
            }
            Global.log.PrintText("Print - returning false", Global.NORMAL_LEVEL);
            return false;
        }

        /// <summary>
        /// Runs one poll. Every exception is caught and logged, so a poll that fails part way
        /// writes no file and leaves any errors already added in DCErrors for the next write.
        /// </summary>
        public void CollectData()
        {
            try
            {
                string jsonString = null;
                string log = string.Empty;
                Dictionary<string, object> perfDataDic = new Dictionary<string, object>();
                Global.log.PrintText("WINBACKUP - Print - inside Collect data", Global.NORMAL_LEVEL);

                string monitorActivated = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "MONITORACTIVATED");
                // The poll interval is refreshed on each call, even when the monitor is not
                // activated.
                AppPollInterval = Util.GetPollInterval("WINBACKUP", "WINBACKUP");
                if (monitorActivated.Equals("TRUE"))
                {
                        // Arguments are the quoted flag, a space, then the global script timeout;
                        // with the flag TRUE the text starts with "TRUE" in quotes.
                        string param = "\"" + isAgentInstalledStart + "\" " + Global.scriptTimeout;
						string winbackupData = ScriptUtil.ExecuteScript(Global.scriptDir + "GetWindowsBackup.ps1", param, null, ref log);
                        // Any text returned in log is treated as a script error and recorded under
                        // the script name; a failure to record it is only logged, so the poll
                        // continues.
                        if (!string.IsNullOrEmpty(log))
                        {
                            Global.log.PrintText("WINBACKUP :: UpdateData :: error - " + log, Global.NORMAL_LEVEL);
                            try
                            {
                                winBackupApp.DCErrors.Add("GetWindowsBackup.ps1", log);
                            }
                            catch (Exception ex)
                            {
                                Global.log.PrintText("WINBACKUP CollectData :: DcError :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
                            }
                        }

                        if (!string.IsNullOrEmpty(winbackupData))
                        {
                            Global.log.PrintText("Print :: Data - " + winbackupData, Global.DEBUG_LEVEL);
                            // Parsed before the change check because the DISKS-only branch also
                            // needs it.
                            Dictionary<string, object> currdic = Util.JSONStringToDictionary(winbackupData);
                            // A full send happens when skipDC is off and the output is either the
                            // first seen or differs from prevDCVal ignoring case. prevDCVal
                            // changes only here, so after a skipped poll the next comparison is
                            // still against the last full send.
                            if (!Global.skipDC && (string.IsNullOrEmpty(prevDCVal) || !string.Equals(prevDCVal, winbackupData, StringComparison.OrdinalIgnoreCase)))
                            {
                                prevDCVal = winbackupData;
                                Global.log.PrintText("WINBACKUP :: UpdateData :: change in metric values - going to send complete data", Global.NORMAL_LEVEL);
                                perfDataDic = Util.MergeDictionaries(perfDataDic, currdic);
                                // The install-start flag is cleared both in memory and in the
                                // config file after the first full send, so later polls and later
                                // runs pass FALSE to the script.
                                if (isAgentInstalledStart.Equals("TRUE"))
                                {
                                    isAgentInstalledStart = "FALSE";
                                    SetConfig(ISAGENTINSTALLEDSTART, "FALSE");
                                }
                            }
                            else
                            {
                                // Unchanged or skipped output still sends the DISKS section when
                                // it has entries; this branch relies on the script's JSON
                                // containing a DISKS object.
                                Dictionary<string, object> diskDic = currdic["DISKS"] as Dictionary<string, object>;
                                if (diskDic.Count > 0)
                                {
                                    perfDataDic.Add("DISKS", diskDic);
                                }
                            }
                        }

                    // Service states, ID mapping and DCError are added even when the script gave
                    // no output, so a file is written on every activated poll that reaches this
                    // point.
                    AddServicesData(ref perfDataDic);
                    // IDs are mapped against the app's _ID.info file using the stored MONKEY
                    // value.
                    Util.MapIds(winBackupApp.name + "_ID.info", perfDataDic, DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "MONKEY"), true);
                    perfDataDic.Add("DCError", winBackupApp.DCErrors);
                    jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(perfDataDic);
                    Global.log.PrintText("Print - updated json - " + jsonString, Global.DEBUG_LEVEL);
                    winBackupApp.WriteFile(jsonString, false);
                    Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                    // Errors are cleared only after the file is written, so recorded errors go out
                    // in this poll's file before being reset.
                    winBackupApp.ClearDCErrors();
                }
                else
                {
                    Global.log.PrintText("CollectData :: Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("CollectData :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }

        }

        public void UpdateAppConfig()
        {
            Global.log.PrintText("UpdateAppConfig ...... WINBACKUP", Global.NORMAL_LEVEL);
        }

        /// <summary>
        /// Maps service names to output keys by the stored version: SDRSVC as ST and VSS as VSSSt
        /// for windowsBackup, and only VSS for windowsServerBackup. EC is 10080 when ST is present
        /// and reads 0, and - otherwise. The merged result replaces the caller's dictionary through
        /// the ref parameter. Returns 0 in the ST-is-0 case and 1 otherwise, including after an
        /// exception.
        /// </summary>
        private int AddServicesData(ref Dictionary<string, object> dataDic)
        {
            int serviceIsRunning = 1;
            try
            {
                Dictionary<string,object> serviceDic = new Dictionary<string,object>();
                Dictionary<string,string> serviceNameDic = null;

                if (version.Equals("windowsBackup"))
                {
                    serviceNameDic =
                            new Dictionary<string, string>
                        {
                            { "SDRSVC", "ST"},
                            { "VSS", "VSSSt"}
                        };
                }
                else if(version.Equals("windowsServerBackup"))
                {
                    serviceNameDic =
                            new Dictionary<string, string>
                        {
                             { "VSS", "VSSSt"}
                        };
                }

                Util.GetServicesStatus(serviceNameDic, serviceDic);
                Global.log.PrintText("AddServicesData :: serviceStDic - " + serviceDic.Count, Global.NORMAL_LEVEL);
                if (serviceDic.ContainsKey("ST") && Convert.ToInt32(serviceDic["ST"]) == 0)
                {
                    serviceIsRunning = 0;
                    serviceDic.Add("EC", "10080");
                }
                else
                {
                    serviceDic.Add("EC", "-");
                }
                dataDic = Util.MergeDictionaries(dataDic, serviceDic);

            }
            catch (Exception e)
            {
                Global.log.PrintText("AddServicesData ::  Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return serviceIsRunning;
        }

        /// <summary>
        /// Reads the whole config file on each call and returns the key's value as text. It returns
        /// null when the key is empty, the file is missing, the content does not parse to an
        /// object, or the key is absent; exceptions are logged and also give null.
        /// </summary>
        private string GetFromConfig(string key)
        {
            string retVal = null;
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    Global.log.PrintText("Winbackup :: GetFromConfig :: key is null!!!", Global.NORMAL_LEVEL);
                    return retVal;
                }
                if (File.Exists(configFile))
                {
                    string configData = File.ReadAllText(configFile);
                    Global.log.PrintText("Winbackup :: GetFromConfig :: " + configData, Global.NORMAL_LEVEL);
                    Hashtable configHash = JSONAdaptor.JSONFormatter.Instance.ToObject(configData) as Hashtable;

                    if (configHash != null)
                    {
                        if (configHash.Contains(key))
                        {
                            retVal = configHash[key].ToString();
                            Global.log.PrintText("Winbackup :: GetFromConfig :: " + key + "- " + retVal, Global.NORMAL_LEVEL);
                        }
                        else
                        {
                            Global.log.PrintText("Winbackup :: GetFromConfig :: key not present", Global.NORMAL_LEVEL);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("Winbackup :: GetFromConfig :: hash is null", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("config file - "+configFile+"not present!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Winbackup :: GetFromConfig :: Exception ->" + e.Message, Global.NORMAL_LEVEL);
            }
            return retVal;
        }

        /// <summary>
        /// Rewrites the whole config file with one key changed. It does nothing when the key or
        /// value is empty, when the file does not exist, or when its content does not parse to an
        /// object, so it never creates the file.
        /// </summary>
        private void SetConfig(string key, string val)
        {
            string jsonString = null;
            try
            {
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(val))
                {
                    Global.log.PrintText("winbackup :: SetConfig :: key or val is empty!", Global.NORMAL_LEVEL);
                    return;
                }

                Hashtable configDic = null;
                if (File.Exists(configFile))
                {
                    string configData = File.ReadAllText(configFile);
                    Global.log.PrintText("winbackup :: SetConfig :: " + configData, Global.NORMAL_LEVEL);
                    configDic = JSONAdaptor.JSONFormatter.Instance.ToObject(configData) as Hashtable;
                    if (configDic != null)
                    {
                        // Indexer assignment adds the key or replaces its existing value, keeping
                        // all other entries.
                        configDic[key] = val;
                        jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(configDic);
                        if (!string.IsNullOrEmpty(jsonString))
                        {
                            Global.log.PrintText("winbackup :: SetConfig :: going to write - " + jsonString, Global.NORMAL_LEVEL);
                            File.WriteAllText(configFile, jsonString);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("winbackup :: SetConfig :: Exception ->" + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Takes the BaT value of the last entry in the VERSIONS list and stores it in
        /// prevVersionTime. An empty list, a missing key or any exception leaves prevVersionTime
        /// unchanged.
        /// </summary>
        private void GetLatestVersionTime(Dictionary<string, object> json)
        {
            if (json == null)
            {
                Global.log.PrintText("GetLatestVersionTime :: json is null", Global.NORMAL_LEVEL);
                return;
            }
            // NA marks that no time was found; the check below keeps it from being stored.
            string latestVersionTime = "NA";
            try
            {
                ArrayList currList = json["VERSIONS"] as ArrayList;
                Global.log.PrintText("GetLatestVersionTime :: count - " + currList.Count, Global.NORMAL_LEVEL);
                if (currList.Count > 0)
                {
                    Hashtable lastElement = currList[currList.Count - 1] as Hashtable;
                    Global.log.PrintText("GetLatestVersionTime :: " + lastElement.ToString(), Global.NORMAL_LEVEL);
                    latestVersionTime = lastElement["BaT"].ToString();
                    Global.log.PrintText(latestVersionTime, Global.NORMAL_LEVEL);
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("GetLatestVersionTime :: Exception ->" + ex.Message, Global.NORMAL_LEVEL);
            }
            if(!string.IsNullOrEmpty(latestVersionTime) && latestVersionTime != "NA")
            {
                Global.log.PrintText("GetLatestVersionTime :: latestVersionTime - " + latestVersionTime, Global.NORMAL_LEVEL);
                prevVersionTime = latestVersionTime;
            }
        }
    }
}
