/*
 * Collects IIS performance data through IIISMonitorService, reshapes the exported JSON and hands
 * it to an App for writing. The constructor creates the service and merges a pending iis.conf from
 * the install directory into the monitoring copy. Init must then return true so that iisApp is
 * initialised with the last created JSON number before CollectData runs. Each CollectData call
 * starts, records and exports from the service. UpdateData then adds application traffic totals
 * and IIS object counts, filters sites, sets the mid key and strips out-of-range numbers before
 * the result is written. Service data and collection errors are reset after every activated cycle.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using GalreTix.APPInterfaces;
using WebServerManager;
using PerfMonitor.Services.IIS;
using System.IO;

namespace GalreTix.Apps
{
    class IISMonitor : IAPPMonitor
    {
        IIISMonitorService iisService;
        App iisApp;
        /// <summary>
        /// Set by Init from the IIS element's LastCreatedJSONNum; an empty value makes Init return
        /// false and leaves iisApp uninitialised.
        /// </summary>
        string lastCreatedJSONNum;
        const int bindingDCTimeInterval = 3600;//every 1 hour
        /// <summary>
        /// Compared against the Int32 and Double values found in the outgoing JSON by
        /// CheckAndRemoveWrongData; entries equal to it are removed.
        /// </summary>
        const double maxAtrValue = 4294967296;
        public string monitorType { get; set; }
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        /// <summary>
        /// Global.log must already exist, since both the catch block and RestoreIISConfFile write
        /// to it. If the service constructor throws, the exception is logged and iisService stays
        /// null.
        /// </summary>
        public IISMonitor()
        {
            try
            {
                iisService = new IISMonitorService();
                RestoreIISConfFile();
            }
            catch (Exception e)
            {
                Global.log.PrintText("IISMonitor :: Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when a LastCreatedJSONNum is stored for IISSERVER. A new App is
        /// created either way, so a false result leaves it uninitialised.
        /// </summary>
        public bool Init()
        {
            Global.log.PrintText("Init IIS....");

            iisApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("IIS", "IISSERVER", "LastCreatedJSONNum");
            if (!String.IsNullOrEmpty(lastCreatedJSONNum))
            {
                // The metrics file name is handed to the App here; CollectData later starts the
                // service with iisApp.xmlName.
                iisApp.Initialise("IISSERVER", lastCreatedJSONNum, "IISMetricsConfig.xml", null, null);
                return true;
            }
            return false;
        }

        public void CollectData()
        {
            // The activation flag and poll interval are re-read on every call, so changes to them
            // take effect on the next cycle. The comparison below is case-sensitive: only the
            // exact string TRUE activates collection.
            string s = null, monitorActivated = DataCollection.GetJSONElementKey("IIS", "IISSERVER", "MONITORACTIVATED");
            AppPollInterval = Util.GetPollInterval("IIS", "IISSERVER");
            if (monitorActivated.Equals("TRUE"))
            {
                // The order matters: Start, then RecordData, then Export produces this cycle's
                // JSON string.
                iisService.Start(iisApp.xmlName);
                iisService.RecordData();
                s = iisService.Export();
                Global.log.PrintText(s, Global.DEBUG_LEVEL);
                Global.log.PrintText("CollectData :: Record data over");
                if (!String.IsNullOrEmpty(s))
                {
                    // Perfmon errors are derived from the exported data itself and stored in
                    // DCErrors before UpdateData, which embeds DCErrors into the JSON under the
                    // key DCError.
                    iisApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(Util.JSONStringToDictionary(s)));
                    string fileName = UpdateData(s);
                    Global.log.PrintText("json data updated ....." + s, Global.DEBUG_LEVEL);
                    iisApp.WriteFile(fileName);
                    Global.log.PrintText("CollectData :: write data over");
                }
                else
                {
                    Global.log.PrintText("CollectData :: UpdateJson -> json is NULL");
                }
                // This also runs after an empty export, so each activated cycle begins with no
                // recorded data and no errors carried over.
                iisService.ResetData();
                iisApp.ClearDCErrors();
            }
            else
            {
                Global.log.PrintText("CollectData :: Monitor Activated is " + monitorActivated);
            }
        }

        /// <summary>
        /// This only stops the service; the next activated CollectData call starts it again.
        /// </summary>
        public void UpdateAppConfig()
        {
            iisService.Stop();
            Global.log.PrintText("Updated conf file for ...... IIS");
        }

        /// <summary>
        /// Parses the export into a Hashtable and rewrites it in place. Each enrichment step runs
        /// only when its section exists, and an exception in any of them is logged. The mid fix,
        /// the DCError entry and the cleanup then still run on what was built so far. Returns the
        /// re-serialised JSON.
        /// </summary>
        private string UpdateData(string json)
        {
            Global.log.PrintText("Updating json data .....");
            Hashtable root = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
            try
            {
                if (root != null && root.ContainsKey("Applications"))
                {
                    ADDAppTF(root);
                }
                ADDCount(root);
                if (root != null && root.ContainsKey("Sites"))
                {
                    RemoveOtherSites(root);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateData :: " + e.Message);
            }
            // mid is forced to the IIS MONKEY value when it is absent, null, not a string or
            // different. For example, a numeric mid of 42 is replaced, because the string cast
            // yields null.
            string iisappkey = DataCollection.GetJSONElementKey("IIS", "IISSERVER", "MONKEY");
            if (!root.Contains("mid") || root["mid"] == null || root["mid"] as string != iisappkey)
            {
                Global.log.PrintText("IIS :: mid is missing and added manually");
                root["mid"] = iisappkey;
            }
            // Hashtable.Add throws if the export already contains a DCError key.
            root.Add("DCError", iisApp.DCErrors);
            // The cleanup runs last, so values added by the earlier steps are checked as well.
            CheckAndRemoveWrongData(root);
            string data = JSONAdaptor.JSONFormatter.Instance.ToJSON(root);
            return data;
        }

        /// <summary>
        /// Keeps only sites whose table has a B, ST or deleted key, then swaps in the filtered
        /// table; other sites are logged and left out. A failure during the loop, such as a site
        /// entry that is not a Hashtable, is logged and leaves Sites unchanged.
        /// </summary>
        private void RemoveOtherSites(Hashtable root)
        {
            try
            {
                if (root == null && !root.Contains("Sites"))
                {
                    return;
                }
                // Kept entries go into a new table because Sites cannot be altered while its keys
                // are being enumerated.
                Hashtable newSites = new Hashtable();
                Hashtable sites = root["Sites"] as Hashtable;
                foreach (Object key in sites.Keys)
                {
                    Hashtable site = sites[key] as Hashtable;
                    if (site.Contains("B") || site.Contains("ST") || site.ContainsKey("deleted"))
                    {
                        newSites.Add(key, site);
                    }
                    else
                    {
                        Global.log.PrintText("RemoveOtherSites - removing - " + key);
                    }
                }
                root.Remove("Sites");
                root.Add("Sites", newSites);
            }
            catch (Exception e)
            {
                Global.log.PrintText("RemoveOtherSites :: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the site, app pool and application counts from IISManager under the IIS section as
        /// SC, APC and AC. Any failure, including a key that is already present, is logged and
        /// skips the remaining counts.
        /// </summary>
        private void ADDCount(Hashtable root)
        {
            try
            {
                if (root == null || !root.ContainsKey("IIS"))
                {
                    return;
                }
                Hashtable iis = root["IIS"] as Hashtable;
                iis.Add("SC", IISManager.GetSitesCount());
                iis.Add("APC", IISManager.GetAppPoolsCount());
                iis.Add("AC", IISManager.GetApplicationsCount());
            }
            catch (Exception e)
            {
                Global.log.PrintText("ADDCount :: Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Adds APPTF to each application as the sum of nRecPs and nSentPs, stored as a string; a
        /// missing counter counts as 0. For example, nRecPs 12.5 and nSentPs 3 give APPTF 15.5.
        /// </summary>
        private void ADDAppTF(Hashtable root)
        {
            Hashtable newApps = new Hashtable();
            Hashtable apps = root["Applications"] as Hashtable;
            ICollection keys = apps.Keys;
            try
            {
                foreach (Object key in keys)
                {
                    double RPS = 0.00;
                    double SPS = 0.00;
                    double RSPS = 0.00;

                    Hashtable app = apps[key] as Hashtable;
                    if (app.Contains("nRecPs"))
                    {
                        String hashtableValAsString = Convert.ToString(app["nRecPs"]);
                        RPS = Convert.ToDouble(hashtableValAsString);
                    }
                    if (app.Contains("nSentPs"))
                    {
                        String hashtableValAsString = Convert.ToString(app["nSentPs"]);
                        SPS = Convert.ToDouble(hashtableValAsString);
                    }
                    RSPS = RPS + SPS;
                    String rsps = RSPS.ToString();
                    // The per-app tables are changed in place. Apps processed before an exception
                    // therefore keep their APPTF even though Applications is not replaced.
                    app.Add("APPTF", rsps);
                    newApps.Add(key, app);
                }
                root.Remove("Applications");
                root.Add("Applications", newApps);
            }
            catch (Exception e)
            {
                Global.log.PrintText("ADDAppTF :: " + e.Message);
            }
        }

        /// <summary>
        /// Merges a pending iis.conf from the agent install directory with the copy under
        /// Monitoring\bin\Appbin; a key is the text before the first '='. Lines from the Appbin
        /// copy whose key is absent from the install-dir file are appended to it, so install-dir
        /// a=1 with Appbin a=2, b=3 yields a=1, b=3. The install-dir file then replaces the Appbin
        /// file and is deleted. Nothing happens when it does not exist, and a read failure is
        /// logged with the file left in place.
        /// </summary>
        private void RestoreIISConfFile()
        {
            try
            {
                string sourceFile = Global.agentInstallDir + "iis.conf";
                if (File.Exists(sourceFile))
                {
                    Global.log.PrintText("IISMonitor :: going to append and replace iis.conf file.....");
                    string destFile = Global.monDir + "bin\\Appbin\\iis.conf";
                    Global.log.PrintText("IISMonitor :: destFile - " + destFile);
                    String[] destFileLines = File.ReadAllLines(sourceFile);
                    String[] sourceLines = File.ReadAllLines(destFile);
                    foreach (String line in sourceLines)
                    {
                        string string1 = line.Split('=')[0];
                        if (!Array.Exists(destFileLines, destLine => destLine.Split('=')[0] == string1))
                        {
                            Global.log.PrintText("RestoreIISConfFile :: appending - " + line);
                            File.AppendAllText(sourceFile, line + Environment.NewLine);
                        }
                    }
                    // Delete follows Copy, so a failed copy leaves the install-dir file where it
                    // is.
                    File.Copy(sourceFile, destFile, overwrite: true);
                    File.Delete(sourceFile);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("RestoreIISConfFile :: Exception -> " + e.Message);
            }
        }
        /// <summary>
        /// Recursively drops Int32 or Double entries equal to maxAtrValue from a Hashtable, from
        /// every Hashtable nested in it, and from Hashtables inside its ArrayLists. Any other
        /// object passed in is ignored because the cast yields null. Strings and Booleans are kept;
        /// Dictionary and other types are only logged, not searched.
        /// </summary>
        private void CheckAndRemoveWrongData(Object root)
        {
            Hashtable table = root as Hashtable;
            // Keys are collected here and removed after the loop, because a Hashtable cannot be
            // changed while it is being enumerated.
            ArrayList keyToremove = new ArrayList();
            if (table != null)
            {
                foreach (String key in table.Keys)
                {
                    Object val = table[key];
                    if (val != null)
                    {
                        if (val.GetType() == typeof(Int32))
                        {
                            if ((int)val == maxAtrValue)
                            {
                                keyToremove.Add(key);
                                continue;
                            }
                        }
                        else if (val.GetType() == typeof(Double))
                        {
                            if ((double)val == maxAtrValue)
                            {
                                keyToremove.Add(key);
                                continue;
                            }
                        }
                        else if (val.GetType() != typeof(String) && val.GetType() != typeof(Boolean))
                        {
                            if (val.GetType() == typeof(Hashtable))
                            {
                                CheckAndRemoveWrongData(val);
                            }
                            else if (val.GetType() == typeof(ArrayList))
                            {
                                foreach (Object obj in val as ArrayList)
                                {
                                    CheckAndRemoveWrongData(obj);
                                }
                            }
                            else if (val.GetType() == typeof(Dictionary<String, Object>))
                            {
                                Global.log.PrintText("CheckAndRemoveWrongData Dictionary :: " + key);
                            }
                            else
                            {
                                Global.log.PrintText("CheckAndRemoveWrongData :: " + val.GetType());
                            }
                        }
                    }
                }
                foreach (String key in keyToremove)
                {
                    Global.log.PrintText("CheckAndRemoveWrongData :: keytoremove :: " + key);
                    table.Remove(key);
                }
            }
        }
    }
}
