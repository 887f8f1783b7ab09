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

        internal static System.Collections.ArrayList configJSONObj;
        internal static IAPPMonitor[] apps;
        internal static bool[] appsInit;
        internal static int appsCount = 0;
        internal static string instancesJson = null;
        internal static string sqlConfigStr = null;
        internal static string apmInsightData = string.Empty;
        internal static Thread SQLAGDiscoveryThread = null;
        internal bool runSQLAGDiscovery;
        internal static bool isAppConfigUpdated=false;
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
                            string eleName = ele["ELEMENTNAME"] as string;
                            if (!string.IsNullOrEmpty(instanceName) && eleName.Equals(instanceName) && i.ContainsKey(keyName))
                            {
                                keyVal = i[keyName] as string;
                                Global.log.PrintText("GetJSONElementKey :: Get success " + app+"-"+keyName+"-"+keyVal, 2);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("GetJSONElementKey :: " + ex.ToString(), 2);
                }
            }
            return keyVal;
        }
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
                                var d = i;
                                d[keyName] = value;
                                Global.log.PrintText("Set success " + keyName + "-" + d[keyName], 2);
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
                    configJSONObj = configJSONListTemp;
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("SetJSONElementKey" + ex.ToString(), 2);
                }
            }
        }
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

                                    if (Monkey1.Equals(MonkeyId))
                                    {
                                        found = true;
                                    }
                                }
                            }
                            Global.log.PrintText("CheckScheduledTaskObjects :: SCHEDULEDTASK  found :: " + found, 2);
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
                Global.log.PrintText("CheckScheduledTaskObjects" + ex.ToString(), 2);

            }
            return found;
        }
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
                            Global.log.PrintText("ReturnElementCount :: " + appName, 2);
                            var elementList = appsList["Elements"] as ArrayList;
                            if (elementCount != elementList.Count)
                            {
                                Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + found, 2);
                                return found;
                            }

                            else
                            {
                                found = true;
                            }

                            found = CheckScheduledTaskObjects(app,elementList);

                            elementCountAgent = elementList.Count;
                            Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + elementCountAgent, 2);
                            Global.log.PrintText("ReturnElementCount :: " + app + " found :: " + found, 2);

                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("ReturnElementCount " + ex.ToString(), 2);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ReturnElementCount " + ex.ToString(), 2);

            }

            return found;


        }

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
                            Global.log.PrintText("CheckForGivenJsonApp :: " + app + " found", 2);
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForGivenJsonApp   " + ex.ToString(), 2);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("CheckForGivenJsonApp " + ex.ToString(), 2);

            }
            return false;
        }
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
                            Global.log.PrintText("CheckForJSONApp :: " + app + " found", 2);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForJSONApp   " + ex.ToString(), 2);
                    }
                }
                Global.log.PrintText("CheckForJSONApp :: " + app + "Not found", 2);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("CheckForJSONApp " + ex.ToString(), 2);

            }
            return false;
        }
        public void ParseApps()
        {
            try
            {
                Global.log.PrintText("inside PArseApps", 2);

                CryptoUtil.CheckAndLoadCryptoAlgorithm();
                Global.log.PrintText("inside PArseApps 1", 2);

                Util.CheckAndLoadAppConfig(true);
                Global.log.PrintText("inside PArseApps 2", 2);

                instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
                Global.log.PrintText("print :: instancesJson - " + instancesJson, 2);
                //Check for SQLAG Discovery
                if (!string.IsNullOrEmpty(instancesJson))
                {
                    Global.log.PrintText("inside PArseApps 3", 2);

                    configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                    if (CheckForGivenJsonApp("SQLAG", "IsDiscover", "TRUE"))
                    {
                        Global.log.PrintText("DiscoverSQLAG :: Calling SQLAG Discovery !!!", 2);
                        //It will call DisoverSQLAG function from SQLAG class
                        GalreTix.Apps.SQLAG.DiscoverSQLAGWithChild();
                        Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("WAIT"));
                    }

                }
                else
                {
                    Global.log.PrintText("SQLAG :: appdetails json is null", 2);

                }
                //End for SQLAG Discovery

                Global.log.PrintText("inside PArseApps 4", 2);

                if (Global.agentInstallDir != null && Global.monAgentKey != null)
                {
					int Triesmax = 1;
                    Util.WriteDWORDReg(Global.monAgentKeyName, "LastAppDCTime", 0);
                    Global.log.PrintText("ParseApps :: ISAppConfigUpdated - " + Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false), 2);

                    while (Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false).Equals("WAIT"))
                    {
                        Global.log.PrintText("isAppConfigUpdated is \"WAIT\".....", 2);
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
                    if (InitAllAppObjects())
                    {
                        if (Directory.Exists(Global.filePath))
                        {
                            Directory.Delete(Global.filePath, true);
                        }
                        Global.log.PrintText(Global.filePath + " Directory created.....", 2);
                        Directory.CreateDirectory(Global.filePath);
                        if (!Directory.Exists(Global.apmFilePath))
                        {
                            Global.log.PrintText(Global.apmFilePath + " Directory created.....", 2);
                            Directory.CreateDirectory(Global.apmFilePath);
                        }
                        Global.log.PrintText("ParseApps :: going to skip first dC......", 2);
                        Global.skipDC = true;
                        StartDC();
                        Global.skipDC = false;

                        GalreTix.Apps.WinCluster.prevRG = null;

                        GC.Collect();

                        Global.log.PrintText("ParseApps :: first dc skipped", 2);

                        Global.log.PrintText("ParseApps :: sleeping for 5 secs", 2);
                        Thread.Sleep(5000);

                        UpdateGlobalPollInterval();

                        Global.log.PrintText("ParseApps :: Global Poll Interval :: " + Global.pollInterval, 2);
                        Global.log.PrintText("ParseApps :: Global wait Interval :: " + Global.waitInterval, 2);

                        while (AppMonitor.runServiceThread)
                        {
                            //clear the last output
                            Global.sqlClusterInfo.Clear();

                            Global.log.PrintText("ParseApps :: 1", 2);
                            DateTime startTime = DateTime.Now;
                            Global.log.PrintText("ParseApps :: 2", 2);
                            StartDC();
                            Global.log.PrintText("ParseApps :: 3", 2);

                            Global.log.PrintText("ParseApps :: 3", 2);

                            APMCollectData();

                            Global.log.PrintText("ParseApps :: 4", 2);
                            Global.log.CheckLogs();
                            Global.log.PrintText("ParseApps :: 5", 2);

                            Global.log.PrintText("Waitinterval " + Global.waitInterval, 2);

                            double timToSleep = Global.waitInterval - DateTime.Now.Subtract(startTime).TotalMilliseconds;
                            Global.log.PrintText("ParseApps :: 6", 2);
                            Global.log.PrintHeader("*************** Data Collection Over - Sleep for " + timToSleep + " TotalMilliseconds ***************", 2);
                            if (timToSleep > 0)
                            {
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
                                Global.log.PrintText("Error :: timdiff is negative!!!", 2);
                            }
                            Global.log.PrintText("ParseApps :: 7", 2);
                            Global.onStart = false;
                            Global.log.PrintHeader("*************** Next data Collection Started ***************", 2);
                        }
                        AppMonitor.runServiceThread = true;
                        Global.log.PrintText("ParseApps :: runServiceThread terminated peacefully!!!", 2);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ParseApps :: " + ex.ToString(), 2);
            }
        }


        public void StartDC()
        {
            try
            {
                Global.dctime = DateTime.Now;
                Util.WriteDWORDReg(Global.monAgentKeyName, "LastAppDCTime", (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                string isUpdated = Util.ReadReg(Global.regKeyName, "IsAppConfigUpdated", false);
                Global.log.PrintText("StartDC :: ISAppConfigUpdated - " + isUpdated, 2);
                if (isUpdated.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("StartDC :: App File updated...... Getting new json collected - " + Global.appDetailsFilePath, 2);
                    instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
                    Global.log.PrintText("StartDC :: New json data - " + instancesJson, 2);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
                    UpdateAppObjects();
                    isAppConfigUpdated = true;

                }
                else if (isUpdated.Equals("TRUE+", StringComparison.OrdinalIgnoreCase))
                {
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
                    bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
                    Global.log.PrintText("StartDC :: calling initalizing app objects .....", 2);
                    UpdateAppObjects();
                }
                Util.CheckAndLoadAppConfig(false);
                if (!string.IsNullOrEmpty(instancesJson))
                {
                    configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                    try
                    {
                        for (int i = 0; i < appsCount && appsInit[i]; i++)
                        {
                            Global.log.PrintText("StartDC :: i - " + i, 2);
                            Global.log.PrintText("StartDC :: Current App - " + apps[i].monitorType, 2);
                            double timToSleep = apps[i].AppPollInterval - DateTime.Now.Subtract(apps[i].lastAppDCTime).TotalMilliseconds;
                            if (Global.skipDC || apps[i].lastAppDCTime == DateTime.MinValue || timToSleep<=60000)
                            {
                                Global.log.PrintText("StartDC :: Last DC Time :- " + apps[i].lastAppDCTime + " Poll Interval :- " + apps[i].AppPollInterval + " Difference Poll Interval : -  " + timToSleep, 2);
                                if (Global.skipDC != true)
                                {
                                    apps[i].lastAppDCTime = DateTime.Now;
                                }
                                else
                                {
                                    Global.log.PrintText("StartDC :: lastAppDCTime - MinValue", 2);
                                    apps[i].lastAppDCTime = DateTime.MinValue;
                                }
                                apps[i].CollectData();

                            }
                            else
                            {
                                Global.log.PrintText("StartDC :: apps[i].AppPollInterval - " + apps[i].AppPollInterval, 2);
                                Global.log.PrintText("StartDC :: apps[i].lastAppDCTime - " + apps[i].lastAppDCTime, 2);
                                Global.log.PrintText("StartDC :: diff - " + timToSleep, 2);
                                Global.log.PrintText("StartDC :: Global.skipDC - " + Global.skipDC, 2);
                            }
                        }
                        if (isAppConfigUpdated==true)
                        {
                            UpdateGlobalPollInterval();

                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("Exception in Collect Data..... " + ex.ToString(), 2);
                    }
                }
                else
                {
                    Global.log.PrintText("Error ParseApps :: AppDetails File is empty", 2);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("StartDC :: " + ex.ToString(), 2);
            }
        }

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
                    Global.log.PrintText("Exception in UpdateAppConfig....." + ex.ToString(), 2);
                }
                Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("FALSE"));
            }

            if (!isrestart)
            {
                Global.log.PrintHeader(" AGENT LOGGING STOPPED ", 2);
            }
        }
        private bool InitAllAppObjects()
        {
            bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterPerf", false), out GalreTix.Apps.WinCluster.sendperf);
            bool.TryParse(Util.ReadReg(Global.regKeyName, "ClusterConfig", false), out GalreTix.Apps.WinCluster.sendconfig);
            Global.log.PrintText("InitAllAppObjects :: appDetailsFilePath - " + Global.appDetailsFilePath, 2);
            instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);

            if (instancesJson != null)
            {
                Global.log.PrintHeader("InitAllAppObjects :: " + instancesJson, 2);
                configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                apps = new IAPPMonitor[10];
                appsInit = new bool[10];
                appsCount = 0;
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        String appName = appsList["NAME"] as string;
                        Global.log.PrintText("InitAllAppObjects :: NAME - " + appName, 2);
                        InitAppObjects(appName);

                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("InitAllAppObjects   " + ex.ToString(), 2);
                    }
                }
                Global.log.PrintText("InitAllAppObjects :: " + appsCount + " Apps found", 2);

                if (CheckAppDetailsfile())
                {
                    apps[appsCount] = new GalreTix.Apps.ApplicationMonitor();
                    apps[appsCount].monitorType = "ApplicationMonitor";
                    appsInit[appsCount] = apps[appsCount].Init();
                    if (appsInit[appsCount] == true)
                    {
                        appsCount++;
                    }
                }

                if(GalreTix.Apps.ApplicationMonitor.appCount>0)
                {
                    Global.log.PrintText("InitAppObjects :: " + (appsCount + GalreTix.Apps.ApplicationMonitor.appCount - 1) + " Apps found", 2);
                }

                else
                {
                    Global.log.PrintText("InitAppObjects :: " + appsCount+ " Apps found", 2);
                }
            }
            else
            {
                Global.log.PrintText("Error InitAppObjects :: AppDetails File is empty", 2);
                return false;
            }
            return true;

        }
        private void InitAppObjects(string appName)
        {
            try
            {
                Global.log.PrintText("InitAppObjects :: appName - " + appName, 2);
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
                    Global.log.PrintText("InitAppObjects :: returning as app is ApplicationMonitor", 2);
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
                Global.log.PrintText("InitAppObjects :: appsCount - " + appsCount, 4);
                if (found == true)
                {
                    Global.log.PrintText("InitAppObjects :: found true", 2);
                    appsInit[appsCount - 1] = false;
                    appsInit[appsCount - 1] = apps[appsCount - 1].Init();
                    if (appsCount > 0 && appsInit[appsCount - 1] == false)
                    {
                        Global.log.PrintText("InitAppObjects :: returned false.", 2);
                        appsCount--;
                    }
                }
                Global.log.PrintText("InitAppObjects :: final appsCount - " + appsCount, 4);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("InitAppObjects :: error on :: " + ex.ToString(), 2);
            }
        }

        private void UpdateAppObjects()
        {
            try
            {
                Hashtable configJsonList = new Hashtable();
                int j = 0;
                Global.log.PrintText("UpdateAppObjects :: configJSONObj " + configJSONObj.ToString(), 4);
                ArrayList oldConfigJsonObj = new ArrayList(configJSONObj);
                Global.log.PrintText("UpdateAppObjects :: oldConfigJsonObj - " + oldConfigJsonObj.ToString(), 4);
                instancesJson = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);

                configJSONObj.Clear();

                configJSONObj = JSONFormatter.Instance.ToObject(instancesJson) as ArrayList;
                Util.WriteReg(Global.regKeyName, "IsAppConfigUpdated", ("FALSE"));
                foreach (Hashtable applicationList in configJSONObj)
                {
                    var appsList = SimpleJSON.ConvertHashTableToDictionary(applicationList);
                    try
                    {
                        var elementList = appsList["Elements"] as ArrayList;
                        String appName = appsList["NAME"] as string;
                        j = 0;
                        Global.log.PrintText("UpdateAppObjects :: current appsCount - " + appsCount, 2);
                        for (int i = 0; i < appsCount; i++)
                        {

                            if (apps[i].monitorType.Equals(appName))
                            {
                                Global.log.PrintText("UpdateAppObjects :: appName - " + appName + "already present", 2);
                                bool found = ReturnElementCount(oldConfigJsonObj, appName, elementList.Count);
                                if (!found)
                                {
                                    if (apps[i].Init() == true)
                                    {
                                        Global.log.PrintText("UpdateAppObjects :: " + appName + " Reinitiated Successfully :: ", 2);
                                    }
                                }
                                j++;
                                break;
                            }

                        }
                        if (j == 0)
                        {
                            Global.log.PrintText("UpdateAppObjects :: " + appName + " :: Initiating new Object !!!", 2);
                            InitAppObjects(appName);


                        }
                        Global.log.PrintText("UpdateAppObjects :: 8", 2);

                    }
                    catch (Exception ex)
                    {

                        Global.log.PrintText("UpdateAppObjects :: error in parsing apps :: " + ex.ToString(), 2);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("UpdateAppObjects :: error on :: " + ex.ToString(), 2);
            }

        }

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
                    string sFile = Global.apmFilePath + "ApmData.txt";
                    File.WriteAllText(sFile, data, new UnicodeEncoding(false, false));
                    Global.log.PrintText("APMCollectData :: WriteFile :: Successfully File written " + sFile, 2);
                    Global.log.PrintText("APMCollectData :: WriteFile :: " + data, 2);
                }
                else
                {
                    Global.log.PrintText("No change in IIS Mapping data " + data, 2);
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("APMCollectData :: exception - " + ex.Message, 2);
            }
        }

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
                    Global.log.PrintText("CheckAppDetailsfile......." + ex.ToString(), 2);
                }
            }
            return found;
        }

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
                Global.log.PrintText("UpdateGlobalPollInterval :: Global Poll Interval :: " + Global.pollInterval, 2);
                isAppConfigUpdated = false;
            }
            catch (Exception ex)
            {
                Global.log.PrintText("UpdateGlobalPollInterval......." + ex.ToString(), 2);
            }
        }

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
