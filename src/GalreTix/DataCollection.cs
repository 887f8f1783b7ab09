/*
 * Loads the monitored-application list from a UTF-16 JSON file into shared static state, builds
 * one monitor object per recognised app name, and then runs the agent's collection loop until the
 * service stop flag clears. ParseApps first loads the crypto algorithm and app config, may start
 * SQLAG discovery, and waits while the registry value IsAppConfigUpdated reads "WAIT". It then
 * builds the monitors, runs one priming cycle and repeats StartDC plus an APM export, sleeping for
 * the GCD of all monitor poll intervals. Each cycle reads the registry flag and rebuilds or
 * re-initialises monitors when the config file has changed. The static lookup helpers all walk the
 * same parsed list, configJSONObj, which each cycle replaces.
 */
using System;
using System.Collections;
using System.Management;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using JSONAdaptor;
using JSONAdaptor.JSONParser;
using InsightService;
using GalreTix.Utils;
using GalreTix.Apps;
using GalreTix.APPInterfaces;


namespace GalreTix
{
    class DataCollection
    {

        /// <summary>
        /// Parsed app list: each entry is a Hashtable with "NAME" and "Elements", an ArrayList of
        /// Hashtables keyed by "ELEMENTNAME" and other settings. It is reassigned on every parse,
        /// so callers must not hold on to an old reference.
        /// </summary>
        internal static System.Collections.ArrayList configJSONObj;
        /// <summary>
        /// Monitor slots; only indexes below appsCount are live. InitAllAppObjects sizes the array
        /// to Global.appCount, and a failed Init lets the next app overwrite the slot.
        /// </summary>
        internal static IAPPMonitor[] apps;
        /// <summary>
        /// Init result for each slot in apps. StartDC stops walking the slots at the first false
        /// entry.
        /// </summary>
        internal static bool[] appsInit;
        internal static int appsCount = 0;
        /// <summary>
        /// Raw text of the app details file as last read; StartDC re-parses it into configJSONObj
        /// every cycle.
        /// </summary>
        internal static string instancesJson = null;
        internal static string sqlConfigStr = null;
        /// <summary>
        /// Last APM export written to disk, kept across cycles so an unchanged export is not
        /// rewritten.
        /// </summary>
        internal static string apmInsightData = string.Empty;
        internal static Thread SQLAGDiscoveryThread = null;
        internal bool runSQLAGDiscovery;
        /// <summary>
        /// Set when StartDC applies a "TRUE" config update, so the wait interval is recomputed once
        /// that cycle's collection ends; UpdateGlobalPollInterval clears it.
        /// </summary>
        internal static bool isAppConfigUpdated=false;
        /// <summary>
        /// Returns the string value of keyName on the element named instanceName under the app
        /// named app, or null when no match is found, instanceName is empty, or the value is not a
        /// string. Name comparisons are ordinal and case-sensitive. The break leaves only the
        /// element loop, so a later app entry with the same NAME can overwrite the result.
        /// </summary>
        public static string GetJSONElementKey(string app, string instanceName, string keyName)
        {
            string keyVal = null;
	    foreach (Hashtable applicationList in configJSONObj)
            {
                var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                try
                {
                    String appName = appsList["NAME"] as string;
                    if (app.Equals(appName))
                    {
                        var elementList = appsList["Elements"] as ArrayList;
                        foreach (Hashtable ele in elementList)
                        {
                            var i = SimpleJSON.ConvertHashTableToDictionary(ele);
                            // The element name is read from the raw Hashtable while the value is
                            // read from the converted dictionary; both come from the same entry.
                            string eleName = ele["ELEMENTNAME"] as string;
                            if (!string.IsNullOrEmpty(instanceName) && eleName.Equals(instanceName) && i.ContainsKey(keyName))
                            {
                                keyVal = i[keyName] as string;
                                Global.log.PrintText("GetJSONElementKey :: Get success " + app+"-"+keyName+"-"+keyVal, Global.NORMAL_LEVEL);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure for one app entry, such as a missing Elements list, is logged
                    // and the search moves on to the next entry.
                    Global.log.PrintText("GetJSONElementKey :: " + ex.ToString(), Global.NORMAL_LEVEL);
                }
            }
            return keyVal;
        }
        /// <summary>
        /// Writes value under keyName on every element named instanceName under app, adding the key
        /// if it is absent, by rebuilding the whole list into fresh Hashtables. The rebuilt entry
        /// for the matched app carries only NAME and Elements. Other apps are copied unchanged. An
        /// app entry whose processing throws is logged and left out of the new list.
        /// </summary>
        public static void SetJSONElementKey(string app, string instanceName, string keyName, string value)
        {
            ArrayList configJSONListTemp = new ArrayList();
            foreach (Hashtable applicationList in configJSONObj)
            {
                Dictionary<string, Object> appInstances = new Dictionary<string, Object>();
                var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                try
                {
                    String appName = appsList["NAME"] as string;
                    if (app.Equals(appName))
                    {
                        var instanceList = new ArrayList();
                        var elementList = appsList["Elements"] as ArrayList;
                        foreach (Hashtable ele in elementList)
                        {
                            var i = SimpleJSON.ConvertHashTableToDictionary(ele);
                            string eleName = ele["ELEMENTNAME"] as string;
                            if (!string.IsNullOrEmpty(instanceName) && eleName.Equals(instanceName))
                            {
                                // d is the same dictionary as i, so the new value is written into
                                // the converted copy, not into the original Hashtable.
                                var d = i;
                                d[keyName] = value;
                                Global.log.PrintText("Set success " + keyName + "-" + d[keyName], Global.NORMAL_LEVEL);
                                instanceList.Add(new Hashtable(d));
                            }
                            else
                            {
                                instanceList.Add(new Hashtable(i));
                            }
                        }
                        appInstances.Add("NAME", appName);
                        appInstances.Add("Elements", instanceList);
                        configJSONListTemp.Add(new Hashtable(appInstances));
                    }
                    else
                    {
                        configJSONListTemp.Add(new Hashtable(appsList));
                    }
                    // Reassigning the field inside the loop does not disturb the enumeration,
                    // because foreach evaluated configJSONObj once at the start and keeps walking
                    // the original list.
                    configJSONObj = configJSONListTemp;
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("SetJSONElementKey" + ex.ToString(), Global.NORMAL_LEVEL);
                }
            }
        }
	/// <summary>
	/// Returns true only when appname is "SCHEDULEDTASK" and every element in elementList has a
	/// MONKEY value found among the SCHEDULEDTASK elements of the current configJSONObj. It returns
	/// false at the first element with no match. For any other app name, or an empty list, found
	/// stays false. When called from ReturnElementCount, the old list is checked against the newly
	/// loaded config.
	/// </summary>
	public static bool CheckScheduledTaskObjects(string appname,ArrayList elementList)
        {

            bool found = false;
            string MonkeyId = null;

            try
            {
                if (appname.Equals("SCHEDULEDTASK"))
                {
                    foreach (Hashtable ele in elementList)
                    {
                        MonkeyId = ele["MONKEY"] as string;
                        // Reset for each element, so a match found for an earlier element cannot
                        // carry over to a later one.
                        found = false;
                        foreach (Hashtable applicationList in configJSONObj)
                        {
                            var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);

                            var elementList1 = appsList["Elements"] as ArrayList;
                            var eleName = appsList["NAME"] as string;
			    if(eleName.Equals("SCHEDULEDTASK"))
				{
                            foreach (Hashtable ele1 in elementList1)
                            {
                                if (ele1.ContainsKey("MONKEY"))
                                {
                                    string Monkey1 = ele1["MONKEY"] as string;

                                    // A null MonkeyId never matches, because Equals(null) on a
                                    // string is false.
                                    if (Monkey1.Equals(MonkeyId))
                                    {
                                        found = true;
                                    }
                                }
                            }
                            Global.log.PrintText("CheckScheduledTaskObjects :: SCHEDULEDTASK  found :: " + found, Global.NORMAL_LEVEL);
                            }
                        }
                        if (!found)
                        {
                            return found;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("CheckScheduledTaskObjects" + ex.ToString(), Global.NORMAL_LEVEL);

            }
            return found;
        }
        /// <summary>
        /// Decides whether an app's configuration is unchanged. It looks for app in the old config,
        /// and a different element count returns false at once. With equal counts, the result comes
        /// from CheckScheduledTaskObjects, which is false for every app except SCHEDULEDTASK. For
        /// example, an old SCHEDULEDTASK entry with 3 elements against a new count of 3, with all
        /// MONKEY ids still present, gives true. The same entry against a new count of 4 gives
        /// false.
        /// </summary>
        public static bool ReturnElementCount(ArrayList oldConfigJsonObj, string app, int elementCount)
        {
            int elementCountAgent = -1;
            bool found = false;
            bool result = false;

            try
            {
                foreach (Hashtable applicationList in oldConfigJsonObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        String appName = appsList["NAME"] as string;
                        if (app.Equals(appName))
                        {
                            Global.log.PrintText("ReturnElementCount :: " + appName, Global.NORMAL_LEVEL);
                            var elementList = appsList["Elements"] as ArrayList;
                            if (elementCount != elementList.Count)
                            {
                                Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + found, Global.NORMAL_LEVEL);
                                return found;
                            }

                            else
                            {
                                found = true;
                            }

                            // This overwrites the true set just above, so for a name other than
                            // SCHEDULEDTASK the method returns false and UpdateAppObjects
                            // re-initialises that monitor.
                            found = CheckScheduledTaskObjects(app,elementList);

                            // Kept only for the log line below.
                            elementCountAgent = elementList.Count;
                            Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + elementCountAgent, Global.NORMAL_LEVEL);
                            Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + found, Global.NORMAL_LEVEL);

                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("ReturnElementCount " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ReturnElementCount " + ex.ToString(), Global.NORMAL_LEVEL);

            }

            return found;


        }

        /// <summary>
        /// Returns true when the entry named app has a top-level key whose string value equals
        /// value, ignoring case; ParseApps uses it to test "IsDiscover" on SQLAG. A non-string
        /// value becomes null, and the resulting exception is logged and skipped.
        /// </summary>
        public static bool CheckForGivenJsonApp(string app, string key, string value)
        {
            try
            {
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        String appName = appsList["NAME"] as string;
                        if (app.Equals(appName) && appsList.ContainsKey(key))
                        {
                            var valueToBeChecked = appsList[key] as string;
                            if(valueToBeChecked.Equals(value, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                            // Reached only when the key exists but its value differs.
                            Global.log.PrintText("CheckForGivenJsonApp :: " + app + " found", Global.NORMAL_LEVEL);
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForGivenJsonApp   " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("CheckForGivenJsonApp " + ex.ToString(), Global.NORMAL_LEVEL);

            }
            return false;
        }
        /// <summary>
        /// Returns true as soon as any entry's NAME equals app with a case-sensitive match;
        /// otherwise it logs the miss and returns false.
        /// </summary>
        public static bool CheckForJSONApp(string app)
        {
            try
            {
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        String appName = appsList["NAME"] as string;
                        if (app.Equals(appName))
                        {
                            Global.log.PrintText("CheckForJSONApp :: " + app + " found", Global.NORMAL_LEVEL);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForJSONApp   " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
                Global.log.PrintText("CheckForJSONApp :: " + app + "Not found", Global.NORMAL_LEVEL);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("CheckForJSONApp " + ex.ToString(), Global.NORMAL_LEVEL);

            }
            return false;
        }
        /// <summary>
        /// Worker entry point that returns only after AppMonitor.runServiceThread turns false, or
        /// after an exception is logged. Nothing is collected unless Global.agentInstallDir and
        /// Global.monAgentKey are both set.
        /// </summary>
        public void ParseApps()
        {
            try
            {
                Global.log.PrintText("inside PArseApps", Global.NORMAL_LEVEL);

                CryptoUtil.CheckAndLoadCryptoAlgorithm();
                Global.log.PrintText("inside PArseApps 1", Global.NORMAL_LEVEL);

                Util.CheckAndLoadAppConfig(true);
                Global.log.PrintText("inside PArseApps 2", Global.NORMAL_LEVEL);

                // Encoding.Unicode reads the file as UTF-16 little-endian; every read of this file
                // in the class uses the same encoding.
                instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
                Global.log.PrintText("print :: instancesJson - " + instancesJson, Global.NORMAL_LEVEL);
                //Check for SQLAG Discovery
                if (!string.IsNullOrEmpty(instancesJson))
                {
                    Global.log.PrintText("inside PArseApps 3", Global.NORMAL_LEVEL);

                    configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                    // SQLAG discovery runs only when the SQLAG entry has IsDiscover set to "TRUE".
                    // It then sets IsAppConfigUpdated to "WAIT", which makes the wait loop below
                    // block until that registry value changes.
                    if (CheckForGivenJsonApp("SQLAG", "IsDiscover", "TRUE"))
                    {
                        Global.log.PrintText("DiscoverSQLAG :: Calling SQLAG Discovery !!!", Global.NORMAL_LEVEL);
                        //It will call DisoverSQLAG function from SQLAG class
                        GalreTix.Apps.SQLAG.DiscoverSQLAGWithChild();
                        Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("WAIT"));
                    }

                }
                else
                {
                    Global.log.PrintText("SQLAG :: appdetails json is null", Global.NORMAL_LEVEL);

                }
                //End for SQLAG Discovery

                Global.log.PrintText("inside PArseApps 4", Global.NORMAL_LEVEL);

                if (Global.agentInstallDir != null && Global.monAgentKey != null)
                {
					int Triesmax = 1;
                    // Zeroed before the wait; StartDC writes the real collection time each cycle.
                    Util.WriteDWORDReg(Global.monAgentKeyName, "LastAppDCTime", 0);
                    Global.log.PrintText("ParseApps :: ISAppConfigUpdated - " + Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false), Global.NORMAL_LEVEL);

                    // Back-off: Triesmax starts at 1 and is incremented before the test. The first
                    // nine passes (Triesmax 2 to 10) sleep 10 s each, about 90 s in total, and
                    // every later pass sleeps 300000 ms, that is 5 minutes.
                    while (Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false).Equals("WAIT"))
                    {
                        Global.log.PrintText("isAppConfigUpdated is \"WAIT\".....", Global.NORMAL_LEVEL);
                        Triesmax++;
                        if(Triesmax>10)
                        {
                         Thread.Sleep(300000);
                        }
                        else
                        {
			              Thread.Sleep(10 * 1000);
                        }
                    }
                    // InitAllAppObjects returns false only on its null-text branch; in that case
                    // nothing below runs and the method ends.
                    if (InitAllAppObjects())
                    {
                        // The collection output directory is wiped and recreated on every start,
                        // while the APM directory is only created when missing.
                        if (Directory.Exists(Global.filePath))
                        {
                            Directory.Delete(Global.filePath, true);
                        }
                        Global.log.PrintText(Global.filePath + " Directory created.....", Global.NORMAL_LEVEL);
                        Directory.CreateDirectory(Global.filePath);
                        if (!Directory.Exists(Global.apmFilePath))
                        {
                            Global.log.PrintText(Global.apmFilePath + " Directory created.....", Global.NORMAL_LEVEL);
                            Directory.CreateDirectory(Global.apmFilePath);
                        }
                        Global.log.PrintText("ParseApps :: going to skip first dC......", Global.NORMAL_LEVEL);
                        // Priming cycle: with skipDC set, StartDC calls CollectData on every
                        // initialised monitor whatever its interval and leaves lastAppDCTime at
                        // MinValue. The first regular cycle therefore collects from all of them
                        // again.
                        Global.skipDC = true;
                        StartDC();
                        Global.skipDC = false;

                        GalreTix.Apps.WinCluster.prevRG = null;

                        GC.Collect();

                        Global.log.PrintText("ParseApps :: first dc skipped", Global.NORMAL_LEVEL);

                        Global.log.PrintText("ParseApps :: sleeping for 5 secs", Global.NORMAL_LEVEL);
                        Thread.Sleep(5000);

                        // The wait interval must come from the monitors built above, so this runs
                        // after initialisation.
                        UpdateGlobalPollInterval();

                        Global.log.PrintText("ParseApps :: Global Poll Interval :: " + Global.pollInterval, Global.NORMAL_LEVEL);
                        Global.log.PrintText("ParseApps :: Global wait Interval :: " + Global.waitInterval, Global.NORMAL_LEVEL);

                        while (AppMonitor.runServiceThread)
                        {
                            //clear the last output
                            Global.sqlClusterInfo.Clear();

                            Global.log.PrintText("ParseApps :: 1", Global.NORMAL_LEVEL);
                            DateTime startTime = DateTime.Now;
                            Global.log.PrintText("ParseApps :: 2", Global.NORMAL_LEVEL);
                            StartDC();
                            Global.log.PrintText("ParseApps :: 3", Global.NORMAL_LEVEL);

                            Global.log.PrintText("ParseApps :: 3", Global.NORMAL_LEVEL);

                            APMCollectData();

                            Global.log.PrintText("ParseApps :: 4", Global.NORMAL_LEVEL);
                            Global.log.CheckLogs();
                            Global.log.PrintText("ParseApps :: 5", Global.NORMAL_LEVEL);

                            Global.log.PrintText("Waitinterval " + Global.waitInterval, Global.NORMAL_LEVEL);

                            // Sleep budget is the wait interval minus the time the cycle took. For
                            // example, a wait of 300000 ms and a 42000 ms cycle leave 258000 ms,
                            // slept as 25 chunks of 10000 ms and one of 8000 ms.
                            double timToSleep = Global.waitInterval - DateTime.Now.Subtract(startTime).TotalMilliseconds;
                            Global.log.PrintText("ParseApps :: 6", Global.NORMAL_LEVEL);
                            Global.log.PrintHeader("*************** Data Collection Over - Sleep for " + timToSleep + " TotalMilliseconds ***************", Global.NORMAL_LEVEL);
                            if (timToSleep > 0)
                            {
                                // Chunks of at most 10 s let a stop request be noticed within
                                // about 10 s instead of after the full interval.
                                while (timToSleep > 0 && AppMonitor.runServiceThread)
                                {
                                    if (timToSleep > 10000)
                                    {
                                        Thread.Sleep(Convert.ToInt32(10000));
                                        timToSleep = timToSleep - 10000;
                                    }
                                    else
                                    {
                                        Thread.Sleep(Convert.ToInt32(timToSleep));
                                        timToSleep = 0;
                                    }
                                }
                            }
                            else
                            {
                                // A zero or negative budget means the cycle overran; the next
                                // cycle starts immediately.
                                Global.log.PrintText("Error :: timdiff is negative!!!", Global.NORMAL_LEVEL);
                            }
                            Global.log.PrintText("ParseApps :: 7", Global.NORMAL_LEVEL);
                            Global.onStart = false;
                            Global.log.PrintHeader("*************** Next data Collection Started ***************", Global.NORMAL_LEVEL);
                        }
                        AppMonitor.runServiceThread = true;
                        Global.log.PrintText("ParseApps :: runServiceThread terminated peacefully!!!", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ParseApps :: " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Runs one collection cycle. It stamps the time in memory and in the registry, applies any
        /// pending config update flagged in the registry, re-parses instancesJson, and calls
        /// CollectData on each initialised monitor that is due. Exceptions are logged and the cycle
        /// is abandoned.
        /// </summary>
        public void StartDC()
        {
            try
            {
                Global.dctime = DateTime.Now;
                // Stored as whole seconds since the Unix epoch in UTC.
                Util.WriteDWORDReg(Global.monAgentKeyName, "LastAppDCTime", (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                string isUpdated = Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false);
                Global.log.PrintText("StartDC :: ISAppConfigUpdated - " + isUpdated, Global.NORMAL_LEVEL);
                // "TRUE" means the details file changed: the file is re-read, the cluster send
                // flags are refreshed, the monitors are updated, and the wait interval is marked
                // for recomputation. "TRUE+" does the same except the file read here and the
                // recompute mark. UpdateAppObjects reads the file itself in both cases and writes
                // "FALSE" back.
                if (isUpdated.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("StartDC :: App File updated...... Getting new json collected - " + Global.appDetailsFilePath, Global.NORMAL_LEVEL);
                    instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
                    Global.log.PrintText("StartDC :: New json data - " + instancesJson, Global.NORMAL_LEVEL);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
                    UpdateAppObjects();
                    isAppConfigUpdated = true;

                }
                else if (isUpdated.Equals("TRUE+", StringComparison.OrdinalIgnoreCase))
                {
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
                    Global.log.PrintText("StartDC :: calling initalizing app objects .....", Global.NORMAL_LEVEL);
                    UpdateAppObjects();
                }
                Util.CheckAndLoadAppConfig(false);
                if (!string.IsNullOrEmpty(instancesJson))
                {
                    configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                    try
                    {
                        // The loop stops at the first slot whose init flag is false, so slots
                        // after it are not polled that cycle.
                        for (int i = 0; i < appsCount && appsInit[i]; i++)
                        {
                            Global.log.PrintText("StartDC :: i - " + i, Global.NORMAL_LEVEL);
                            Global.log.PrintText("StartDC :: Current App - " + apps[i].monitorType, Global.NORMAL_LEVEL);
                            // Milliseconds until this monitor is due. A monitor collects when
                            // priming, when it has never collected, or when it is due within 60 s.
                            // For example, a 300000 ms interval last collected 250 s ago gives
                            // 50000, which is at most 60000, so it collects now.
                            double timToSleep = apps[i].AppPollInterval - DateTime.Now.Subtract(apps[i].lastAppDCTime).TotalMilliseconds;
                            if (Global.skipDC || apps[i].lastAppDCTime == DateTime.MinValue || timToSleep<=60000)
                            {
                                Global.log.PrintText("StartDC :: Last DC Time :- " + apps[i].lastAppDCTime + " Poll Interval :- " + apps[i].AppPollInterval + " Difference Poll Interval : -  " + timToSleep, Global.NORMAL_LEVEL);
                                if (Global.skipDC != true)
                                {
                                    // The timestamp is taken before CollectData, so the interval
                                    // is measured from the start of collection, not its end.
                                    apps[i].lastAppDCTime = DateTime.Now;
                                }
                                else
                                {
                                    Global.log.PrintText("StartDC :: lastAppDCTime - MinValue", Global.NORMAL_LEVEL);
                                    apps[i].lastAppDCTime = DateTime.MinValue;
                                }
                                apps[i].CollectData();

                            }
                            else
                            {
                                Global.log.PrintText("StartDC :: apps[i].AppPollInterval - " + apps[i].AppPollInterval, Global.NORMAL_LEVEL);
                                Global.log.PrintText("StartDC :: apps[i].lastAppDCTime - " + apps[i].lastAppDCTime, Global.NORMAL_LEVEL);
                                Global.log.PrintText("StartDC :: diff - " + timToSleep, Global.NORMAL_LEVEL);
                                Global.log.PrintText("StartDC :: Global.skipDC - " + Global.skipDC, Global.NORMAL_LEVEL);
                            }
                        }
                        // The interval is recomputed after collection so that monitors added by
                        // UpdateAppObjects this cycle are included.
                        if (isAppConfigUpdated==true)
                        {
                            UpdateGlobalPollInterval();

                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("Exception in Collect Data..... " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("Error ParseApps :: AppDetails File is empty", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("StartDC :: " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Re-reads the details file, re-parses it, and asks each live monitor to reload its
        /// config, then sets IsAppConfigUpdated to "FALSE". The try wraps the whole loop, so one
        /// failing monitor stops the remaining calls. A file read failure is not caught here and
        /// reaches the caller. The stop banner is skipped when isrestart is true.
        /// </summary>
        public void FreeResources(bool isrestart = false)
        {
            instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
            if (!string.IsNullOrEmpty(instancesJson))
            {
                configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                try
                {
                    for (int i = 0; i < appsCount; i++)
                    {
                        apps[i].UpdateAppConfig();
                    }
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("Exception in UpdateAppConfig....." + ex.ToString(), Global.NORMAL_LEVEL);
                }
                Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("FALSE"));
            }

            if (!isrestart)
            {
                Global.log.PrintHeader(" AGENT LOGGING STOPPED ", Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Builds the monitor table from scratch. It refreshes the cluster send flags, re-reads and
        /// parses the details file, resets the arrays and count, and creates a monitor for each app
        /// entry. It then adds a single ApplicationMonitor slot when the app-monitor details file
        /// names any configured app. It returns true on every path except a null file text.
        /// </summary>
        private bool InitAllAppObjects()
        {
            bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
            bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
            Global.log.PrintText("InitAllAppObjects :: appDetailsFilePath - " + Global.appDetailsFilePath, Global.NORMAL_LEVEL);
            instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);

            if (instancesJson != null)
            {
                Global.log.PrintHeader("InitAllAppObjects :: " + instancesJson, Global.NORMAL_LEVEL);
                configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                // Capacity is Global.appCount, which must also leave room for the
                // ApplicationMonitor slot added below.
                apps = new IAPPMonitor[Global.appCount];
                appsInit = new bool[Global.appCount];
                appsCount = 0;
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        String appName = appsList["NAME"] as string;
                        Global.log.PrintText("InitAllAppObjects :: NAME - " + appName, Global.NORMAL_LEVEL);
                        // An entry without a usable NAME is logged by the catch and skipped
                        // without affecting the others.
                        InitAppObjects(appName);

                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("InitAllAppObjects   " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
                Global.log.PrintText("InitAllAppObjects :: " + appsCount + " Apps found", Global.NORMAL_LEVEL);

                if (CheckAppDetailsfile())
                {
                    // The ApplicationMonitor is counted only when its Init succeeds; otherwise the
                    // slot stays uncounted.
                    apps[appsCount] = new GalreTix.Apps.ApplicationMonitor();
                    apps[appsCount].monitorType = "ApplicationMonitor";
                    appsInit[appsCount] = apps[appsCount].Init();
                    if (appsInit[appsCount] == true)
                    {
                        appsCount++;
                    }
                }

                // The ApplicationMonitor occupies one slot but stands for
                // ApplicationMonitor.appCount apps, so the logged total swaps that one slot for
                // its app count. For example, 3 native monitors plus one ApplicationMonitor
                // covering 2 apps give appsCount 4 and a logged total of 4 + 2 - 1 = 5.
                if(GalreTix.Apps.ApplicationMonitor.appCount>0)
                {
                    Global.log.PrintText("InitAppObjects :: " + (appsCount + GalreTix.Apps.ApplicationMonitor.appCount - 1) + " Apps found", Global.NORMAL_LEVEL);
                }

                else
                {
                    Global.log.PrintText("InitAppObjects :: " + appsCount+ " Apps found", Global.NORMAL_LEVEL);
                }
            }
            else
            {
                Global.log.PrintText("Error InitAppObjects :: AppDetails File is empty", Global.NORMAL_LEVEL);
                return false;
            }
            return true;

        }
        /// <summary>
        /// Maps one app name, matched case-sensitively, to a monitor class, places it in the next
        /// free slot, and runs its Init. Names are distinct, so at most one branch matches for a
        /// call. SQLAG is checked before the early return for BizTalk, AD and SKYPEB, which the
        /// ApplicationMonitor covers instead. An unrecognised name adds nothing.
        /// </summary>
        private void InitAppObjects(string appName)
        {
            try
            {
                Global.log.PrintText("InitAppObjects :: appName - " + appName, Global.NORMAL_LEVEL);
                bool found = false;
                if (appName.Equals("SQLAG"))
                {
                    apps[appsCount] = new SQLAG();
                    apps[appsCount].monitorType = "SQLAG";
                    found = true;
                    appsCount++;
                }

                if (appName.Equals("BizTalk") || appName.Equals("AD") || appName.Equals("SKYPEB"))
                {
                    Global.log.PrintText("InitAppObjects :: returning as app is ApplicationMonitor", Global.NORMAL_LEVEL);
                    return;
                }
                if (appName.Equals("IIS"))
                {
                    apps[appsCount] = new IISMonitor();
                    apps[appsCount].monitorType = "IIS";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("SQLSERVER"))
                {
                    apps[appsCount] = new SQLMonitor();
                    apps[appsCount].monitorType = "SQLSERVER";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("SQLINSIGHT"))
                {
                    apps[appsCount] = new SQLInsight();
                    apps[appsCount].monitorType = "SQLINSIGHT";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("MSEXCHANGE"))
                {
                    apps[appsCount] = new XchgMonitor();
                    apps[appsCount].monitorType = "MSEXCHANGE";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("SHAREPOINT"))
                {
                    apps[appsCount] = new SharepointMonitor();
                    apps[appsCount].monitorType = "SHAREPOINT";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("WINBACKUP"))
                {
                    apps[appsCount] = new WinBackup();
                    apps[appsCount].monitorType = "WINBACKUP";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("WINFOCLUSTER"))
                {
                    apps[appsCount] = new WinCluster();
                    apps[appsCount].monitorType = "WINFOCLUSTER";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("HYPERV"))
                {
                    apps[appsCount] = new HyperV();
                    apps[appsCount].monitorType = "HYPERV";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("WINUPDATE"))
                {
                    apps[appsCount] = new WinUpdate();
                    apps[appsCount].monitorType = "WINUPDATE";
                    found = true;
                    appsCount++;
                }
                if (appName.Equals("SCHEDULEDTASK"))
                {
                    apps[appsCount] = new ScheduledTaskMonitor();
                    apps[appsCount].monitorType = "SCHEDULEDTASK";
                    found = true;
                    appsCount++;
                }
                Global.log.PrintText("InitAppObjects :: appsCount - " + appsCount, Global.DEBUG_LEVEL);
                if (found == true)
                {
                    Global.log.PrintText("InitAppObjects :: found true", Global.NORMAL_LEVEL);
                    // The flag is cleared before Init, so if Init throws, the catch below leaves
                    // the slot counted with its flag false.
                    appsInit[appsCount - 1] = false;
                    appsInit[appsCount - 1] = apps[appsCount - 1].Init();
                    // A failed Init un-counts the slot, so the next recognised app reuses it.
                    if (appsCount > 0 && appsInit[appsCount - 1] == false)
                    {
                        Global.log.PrintText("InitAppObjects :: returned false.", Global.NORMAL_LEVEL);
                        appsCount--;
                    }
                }
                Global.log.PrintText("InitAppObjects :: final appsCount - " + appsCount, Global.DEBUG_LEVEL);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("InitAppObjects :: error on :: " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Applies a changed details file. It snapshots the current list, reloads and re-parses the
        /// file, and clears the registry flag. Then, for each app in the new list, it
        /// re-initialises the existing monitor whose monitorType equals the NAME unless
        /// ReturnElementCount reports it unchanged, or creates a new monitor when none matches.
        /// Monitors for apps that vanished from the file are kept.
        /// </summary>
        private void UpdateAppObjects()
        {
            try
            {
                Hashtable configJsonList = new Hashtable();
                int j = 0;
                Global.log.PrintText("UpdateAppObjects :: configJSONObj " + configJSONObj.ToString(), Global.DEBUG_LEVEL);
                // A new ArrayList holding the same entry Hashtables; it must be built before the
                // Clear below, which empties the original list object.
                ArrayList oldConfigJsonObj = new ArrayList(configJSONObj);
                Global.log.PrintText("UpdateAppObjects :: oldConfigJsonObj - " + oldConfigJsonObj.ToString(), Global.DEBUG_LEVEL);
                instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);

                configJSONObj.Clear();

                configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                // Cleared right after the reload so the same change is not applied again on the
                // next cycle.
                Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("FALSE"));
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        var elementList = appsList["Elements"] as ArrayList;
                        String appName = appsList["NAME"] as string;
                        j = 0;
                        Global.log.PrintText("UpdateAppObjects :: current appsCount - " + appsCount, Global.NORMAL_LEVEL);
                        for (int i = 0; i < appsCount; i++)
                        {

                            // Only the first matching slot is handled. Names covered by the
                            // ApplicationMonitor never equal its monitorType, so they fall through
                            // to InitAppObjects, which returns without adding a slot.
                            if (apps[i].monitorType.Equals(appName))
                            {
                                Global.log.PrintText("UpdateAppObjects :: appName - " + appName + "already present", Global.NORMAL_LEVEL);
                                bool found = ReturnElementCount(oldConfigJsonObj, appName, elementList.Count);
                                if (!found)
                                {
                                    // The result of a repeated Init is only logged; the slot's
                                    // appsInit entry is left as it was.
                                    if (apps[i].Init() == true)
                                    {
                                        Global.log.PrintText("UpdateAppObjects :: " + appName + " Reinitiated Successfully :: ", Global.NORMAL_LEVEL);
                                    }
                                }
                                j++;
                                break;
                            }

                        }
                        // j stays 0 when no live monitor has this app's type.
                        if (j == 0)
                        {
                            Global.log.PrintText("UpdateAppObjects :: " + appName + " :: Initiating new Object !!!", Global.NORMAL_LEVEL);
                            InitAppObjects(appName);


                        }
                        Global.log.PrintText("UpdateAppObjects :: 8", Global.NORMAL_LEVEL);

                    }
                    catch (Exception ex)
                    {

                        Global.log.PrintText("UpdateAppObjects :: error in parsing apps :: " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("UpdateAppObjects :: error on :: " + ex.ToString(), Global.NORMAL_LEVEL);
            }

        }

        /// <summary>
        /// Runs one APM insight pass (start, record, export, stop) and writes the export to
        /// ApmData.txt only when it is non-empty and differs, ignoring case, from the last data
        /// written. The first non-empty export after start is always written.
        /// </summary>
        private void APMCollectData()
        {
            try
            {
                APMInsightService apmInsightService = new APMInsightService();
                apmInsightService.Start();
                apmInsightService.Record();
                string data = apmInsightService.Export(null);

                apmInsightService.Stop();

                if (!string.IsNullOrEmpty(data) && !String.Equals(apmInsightData, data, StringComparison.OrdinalIgnoreCase))
                {
                    apmInsightData = data;
                    // The file name is appended directly, so Global.apmFilePath must end with a
                    // directory separator.
                    string sFile = Global.apmFilePath + "ApmData.txt";
                    // UnicodeEncoding(false, false) writes UTF-16 little-endian without a
                    // byte-order mark.
                    File.WriteAllText(sFile, data, new UnicodeEncoding(false, false));
                    Global.log.PrintText("APMCollectData :: WriteFile :: Successfully File written " + sFile, Global.NORMAL_LEVEL);
                    Global.log.PrintText("APMCollectData :: WriteFile :: " + data, Global.NORMAL_LEVEL);
                }
                else
                {
                    Global.log.PrintText("No change in IIS Mapping data " + data, Global.NORMAL_LEVEL);
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("APMCollectData :: exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns true when the app-monitor details file exists, parses to a JSON object, and has
        /// at least one top-level key that is the NAME of an app in configJSONObj. Any read or
        /// parse failure, including a non-object root that leaves configuration null, is logged and
        /// gives false.
        /// </summary>
        private bool CheckAppDetailsfile()
        {
            bool found = false;
            if (File.Exists(Global.appMonitorDetailsPath))
            {
                try
                {
                    string configJson = File.ReadAllText(Global.appMonitorDetailsPath, Encoding.Unicode);
                    if (configJson != null)
                    {
                        var configuration = JSONFormatter.Instance.ToObject(configJson) as Hashtable;

                        foreach (Object appKey in configuration.Keys)
                        {
                            if (CheckForJSONApp(appKey.ToString()))
                            {
                                found = true;
                                break;

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("CheckAppDetailsfile......." + ex.ToString(), Global.NORMAL_LEVEL);
                }
            }
            return found;
        }

        /// <summary>
        /// Sets Global.waitInterval to the greatest common divisor of all live monitors' poll
        /// intervals, so the main loop wakes on a tick that lines up with every monitor. For
        /// example, 120000 and 300000 give 60000. With no monitors, reading apps[0] throws and is
        /// logged; the interval then stays unchanged and isAppConfigUpdated stays set.
        /// </summary>
        private void UpdateGlobalPollInterval()
        {
            try
            {
                int gcd = apps[0].AppPollInterval;
                for (int i = 1; i < appsCount; i++)
                {
                    gcd = GetPollIntervalGCD(apps[i].AppPollInterval, gcd); 
                }
                Global.waitInterval = gcd;
                Global.log.PrintText("UpdateGlobalPollInterval :: Global Poll Interval :: " + Global.pollInterval, Global.NORMAL_LEVEL);
                isAppConfigUpdated = false;
            }
            catch (Exception ex)
            {
                Global.log.PrintText("UpdateGlobalPollInterval......." + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder. For example, (300000, 120000) goes to (120000,
        /// 60000), then to (60000, 0), and returns 60000. A pollGCD of 0 returns appPoll unchanged,
        /// and two zero intervals give 0, which makes the main loop skip sleeping.
        /// </summary>
        private int GetPollIntervalGCD(int appPoll, int pollGCD)
        {
            int difference;
            while (pollGCD != 0)
            {
                difference = appPoll % pollGCD;
                appPoll = pollGCD;
                pollGCD = difference;   
            }
            return appPoll;
        }


    }
}
