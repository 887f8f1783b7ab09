/*
 * Drives application monitoring in a fixed order. The constructor reads the monitor-details JSON
 * and counts applications into the static appCount, and Init sizes the App, WMI and perfmon arrays
 * from that count and fills them from the app-details JSON. CollectData runs once per poll; for
 * each activated app it gathers perfmon data from a per-app service when Global.plusPerfmon is
 * set, or from one shared appService otherwise. It merges in WMI output, adds application-specific
 * status and inventory through UpdateData, stamps mid and DCError, and hands the result to
 * App.WriteFile. UpdateAppConfig stores each app's file counter so numbering continues on the next
 * start.
 */
using GalreTix.APPInterfaces;
using GalreTix.Script;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;
using JSONAdaptor.JSONParser;
using JSONAdaptor;
using System.Management;
using PerfMonitor.Services;
using GalreTix.Utils;
using System.Threading;
using GalreTix.Perfmon;
using DotNetAgent.Util;
using PerfMonitor.Model;
using System.Security;

namespace GalreTix.Apps
{
    class ApplicationMonitor : IAPPMonitor
    {
       
        /// <summary>
        /// Static, so every ApplicationMonitor built in the process adds to the same count; Init
        /// uses it as the array length.
        /// </summary>
        internal static int appCount = 0;
        /// <summary>
        /// One service shared by all apps, created only when Global.plusPerfmon is off; CollectData
        /// resets it after each app.
        /// </summary>
        private PerfMonitor.Services.PerformanceMonitorService appService;
        private App[] apps;
        private WMI.WMIExecution[] wmiElement;
        private GalreTix.Perfmon.PerformanceMonitorService[] perfmonElement;
        private string lastCreatedJSONNum;
        private string monitorName;
        private string name;
        private string xmlfile;
        private string wmixml;
        /// <summary>
        /// Number of array slots GetMonitorDetails has filled; CollectData loops up to this value
        /// rather than appCount.
        /// </summary>
        private int appsCount;
        /// <summary>
        /// Holds the current app's perfmon output between the steps of CollectData and is cleared
        /// after each activated app.
        /// </summary>
        private string perfmonJson;
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        /// <summary>
        /// Top-level keys of the monitor-details file mapped to their configuration lists;
        /// GetMonitorDetails uses only names found here.
        /// </summary>
        private Dictionary<string, object> appMonitorJSonobj;

        //Constructor
        public ApplicationMonitor()
        {
            if (!Global.plusPerfmon)
            {
                appService = new PerfMonitor.Services.PerformanceMonitorService();
            }
            monitorName = null;
            name = null;
            xmlfile = null;
            InitJSonhash();
            
        }

        public string monitorType { set; get; }

        // Init
        public bool Init()
        {
            // The arrays are sized from appCount, so InitJSonhash in the constructor must have run
            // first; a count of 0 gives empty arrays.
            apps = new App[appCount];
            wmiElement = new WMI.WMIExecution[appCount];
           
            if (Global.plusPerfmon)
            {
                perfmonElement = new GalreTix.Perfmon.PerformanceMonitorService[appCount];
            }

            // Converts seconds to milliseconds: a pollInterval of 60 gives 60000.
            AppPollInterval = Global.pollInterval * 1000;

            return GetMonitorDetails();
        }

        public void CollectData()
        {
            string wmiJson = string.Empty;
            // The try encloses the whole loop, so an exception for one app skips the remaining
            // apps in this cycle.
            try
            {
                for (int i = 0; i < appsCount; i++)
                {


                    String APP_MONITOR_ACTIVATED = DataCollection.GetJSONElementKey(apps[i].AppName, apps[i].name, "MONITORACTIVATED");

                    // The comparison is exact and case-sensitive; a null setting throws into the
                    // catch.
                    if (APP_MONITOR_ACTIVATED.Equals("TRUE"))
                    {
                        // One perfmon source is used per app: the app's own service in plusPerfmon
                        // mode, or else the shared appService started with this app's XML. In
                        // plusPerfmon mode an app without a perfmon element gets no perfmon data.
                        if (Global.plusPerfmon && perfmonElement[i] != null)
                        { 
                            perfmonElement[i].Start();
                            perfmonJson = perfmonElement[i].Export();

                        }
                        else if (appService != null)
                        {
                            appService.Start(apps[i].perfmonxml);
                            appService.RecordData();
                            perfmonJson = appService.Export();

                        }
                        if (wmiElement[i] != null)
                        {
                            wmiElement[i].Start();
                            wmiJson = wmiElement[i].Export();
                            // DCErrors uses Add, so this relies on ClearDCErrors having emptied
                            // the map at the end of the previous cycle.
                            apps[i].DCErrors.Add("WMI", wmiElement[i].executionErrors.ToString());
                        }
                        Global.log.PrintText(perfmonJson, Global.DEBUG_LEVEL);
                        Global.log.PrintText("CollectData :: Record data over For " + apps[i].AppName, Global.NORMAL_LEVEL);

                        // Nothing is written without perfmon output, even when WMI returned data.
                        if (!string.IsNullOrEmpty(perfmonJson))
                        {
                            // WMI keys are laid over the perfmon JSON: nested objects are merged
                            // and scalar values overwritten as strings.
                            string PerfWmiJson = JSonUtil.MergeJson(perfmonJson, wmiJson);
                            string jsonResult = UpdateData(PerfWmiJson, apps[i]);

                            Global.log.PrintText("json data updated .....", Global.NORMAL_LEVEL);

                            Hashtable root = JSONFormatter.Instance.ToObject(jsonResult) as Hashtable;
                            string midValue = DataCollection.GetJSONElementKey(apps[i].AppName, apps[i].name, "MONKEY");

                            // mid always ends up as the configured MONKEY value, replacing a
                            // missing or different one.
                            if (!root.Contains("mid") || root["mid"] == null || root["mid"].ToString() != midValue)
                            {
                                root["mid"] = midValue;
                            }

                            root.Add("DCError", apps[i].DCErrors);
                            jsonResult = JSONFormatter.Instance.ToJSON(root);
                            apps[i].WriteFile(jsonResult);

                            Global.log.PrintText("CollectData :: write data over",Global.NORMAL_LEVEL);
                        }
                        else
                        {
                            Global.log.PrintText("CollectData :: UpdateJson -> json is NULL", Global.NORMAL_LEVEL);
                        }
                        // Clearing these fields keeps one app's output from carrying into the next
                        // app, which may have no perfmon or WMI source of its own.
                        wmiJson = string.Empty;
                        perfmonJson = string.Empty;

                        //Reset the appService to reuse for the next app
                        if (!Global.plusPerfmon)
                        {
                            // The shared service would otherwise carry recorded data from this app
                            // into the next one.
                            appService.ResetData();
                        }
                        // Cleared after the write so the error map starts empty for the next
                        // cycle.
                        apps[i].ClearDCErrors();
                    }
                    else
                    {
                        Global.log.PrintText("CollectData :: Monitor Activated is " + APP_MONITOR_ACTIVATED, Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("CollectData :: AppicationMonitor..... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// GetMonitorDetails reads the stored LastCreatedJSONNum back at the next start and passes
        /// it to App.Initialise, so file numbering continues where it stopped.
        /// </summary>
        public void UpdateAppConfig()
        {
            for (int i = 0; i < appCount; i++)
            {
                DataCollection.SetJSONElementKey(apps[i].AppName, apps[i].name, "LastCreatedJSONNum", apps[i].fileCount + "");
                Global.log.PrintText("Updated conf file for ...... " + apps[i].AppName , Global.NORMAL_LEVEL); 
            }
        }

        private void InitJSonhash()
        {
            string json = null;
            appMonitorJSonobj = new Dictionary<string, object>();

            try
            {
                // The file is read as UTF-16. A missing or unreadable file is caught below and
                // leaves appMonitorJSonobj empty and appCount unchanged.
                json = File.ReadAllText(Global.appMonitorDetailsPath, Encoding.Unicode);
                if (json != null)
                {
                    try
                    {
                        Hashtable dataElements = JSONFormatter.Instance.ToObject(json) as Hashtable;
                        // Every key is kept for name lookups, but only keys that CheckForJSONApp
                        // accepts count towards appCount.
                        foreach (string key in dataElements.Keys)
                        {
                            appMonitorJSonobj.Add(key, dataElements[key]);

                            if( DataCollection.CheckForJSONApp(key))
                            {
                                appCount++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("Reading Json File Details..... " + e.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Init Json Details..... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        private bool GetMonitorDetails()
        {
            bool dataFound = false;
            string json = null;
            bool wmiDetail = false;
            bool perfmonDetail = false;
            // Unlike the read in InitJSonhash, this read is not guarded, so a missing details file
            // throws out of Init.
            json = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
            if (json != null)
            {
                ArrayList dataList = JSONFormatter.Instance.ToObject(json) as ArrayList;

                // Each entry carries NAME and an Elements list. Entries whose NAME is not a
                // configured monitor are skipped, and an entry that fails is logged without
                // stopping the others.
                foreach (Hashtable dataHash in dataList)
                {
                    Dictionary<string, object> dataDic = SimpleJSON.ConvertHashTableToDictionary(dataHash);

                    try
                    {
                        string tempName = dataDic["NAME"] as string;
                        if (appMonitorJSonobj.ContainsKey(tempName))
                        {
                            monitorName = string.Copy(tempName);
                            ArrayList elements = dataDic["Elements"] as ArrayList;

                            foreach (Hashtable table in elements)
                            {
                                Dictionary<string, object> elem = SimpleJSON.ConvertHashTableToDictionary(table);
                                name = elem["ELEMENTNAME"] as string;

                                // Each configuration entry sets the XML names and their flags; a
                                // key missing from an entry resets that name to empty and its flag
                                // to false.
                                ArrayList configurationelements = appMonitorJSonobj[monitorName] as ArrayList;
                                foreach (Hashtable configList in configurationelements)
                                {
                                    Dictionary<string,object> dataObj = SimpleJSON.ConvertHashTableToDictionary(configList);
                                    if(dataObj.ContainsKey("perfmonxml"))
                                    {
                                        xmlfile = dataObj["perfmonxml"] as string;
                                        perfmonDetail = true;
                                    }
                                    else
                                    {
                                        xmlfile = string.Empty;
                                        perfmonDetail = false;
                                    }
                                    if (dataObj.ContainsKey("wmixml"))
                                    {
                                        wmixml = dataObj["wmixml"] as string;
                                        wmiDetail = true;
                                    }
                                    else
                                    {
                                        wmixml = string.Empty;
                                        wmiDetail = false;
                                    }
                                }

                                if (monitorName != null && name != null)
                                {
                                    apps[appsCount] = new App();

                                    if (wmiDetail)
                                    {
                                        // WMIExecution receives the XML name as configured, while
                                        // the plusPerfmon service below receives a path under
                                        // Global.binAppDir.
                                        wmiElement[appsCount] = new WMI.WMIExecution(wmixml);
                                        wmiDetail = false;
                                    }
                                    else
                                    {
                                        wmiElement[appsCount] = null;
                                    }

                                    if (Global.plusPerfmon)
                                    {
                                        if (perfmonDetail != false)
                                        {
                                            perfmonElement[appsCount] = new GalreTix.Perfmon.PerformanceMonitorService(Global.binAppDir + xmlfile);
                                        }
                                        else
                                        {
                                            perfmonElement[appsCount] = null;
                                        }
                                    }

                                    // Without a stored LastCreatedJSONNum the App stays in its
                                    // slot uninitialised, with no AppName or DCErrors, and it does
                                    // not set dataFound.
                                    lastCreatedJSONNum = DataCollection.GetJSONElementKey(monitorName, name, "LastCreatedJSONNum");

                                    if (!string.IsNullOrEmpty(lastCreatedJSONNum))
                                    {
                                        try
                                        {   
                                            // Null patterns leave config null, and a null
                                            // directory makes Initialise fall back to
                                            // Global.filePath. AppName is set after Initialise, so
                                            // Initialise's own error log cannot show it.
                                            apps[appsCount].Initialise(name, lastCreatedJSONNum, xmlfile, null, null);
                                            apps[appsCount].AppName = monitorName;
                                            apps[appsCount].perfmonxml = xmlfile;
                                            // Init reports success if at least one app was
                                            // initialised.
                                            dataFound = true;

                                            Global.log.PrintText("GetMonitorDetails  :: " + monitorName + " found", Global.NORMAL_LEVEL);

                                        }
                                        catch (Exception e)
                                        {
                                            Global.log.PrintText("GetMonitorDetails Storing Data.... :: " + e.ToString(), Global.NORMAL_LEVEL);
                                        }
                                    }
                                }
                            }
                            appsCount++;
                        }

                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("GetMonitorDetails :: " + e.ToString(), Global.NORMAL_LEVEL);
                    }

                }

            }

            return dataFound;
        }

        private string UpdateData(string json, App app)
        {
            Global.log.PrintText("Updating json data .....", Global.NORMAL_LEVEL);

            // Application-specific additions work on the parsed Hashtable; other AppName values
            // pass through only re-serialized. A failure in a branch is logged, and the object is
            // serialized in whatever state it reached.
            Hashtable rootJson = JSONFormatter.Instance.ToObject(json) as Hashtable;

            if (app.AppName.Equals("BizTalk"))
            {
                try
                {
                    FilterBiztalkChild(rootJson);
                    AddBiztalkStatusDetails(rootJson, app);
                }
                catch (Exception e)
                {
                    Global.log.PrintText("UpdateData :: " + e.Message, Global.NORMAL_LEVEL);
                }
            }
            else if (app.AppName.Equals("AD"))
            {
                try
                {
                    AddADStatusDetails(rootJson, app);
                    // The inventory step works on JSON text, so the table is serialized, enriched
                    // and parsed back.
                    rootJson = JSONFormatter.Instance.ToObject(AddADInventoryDetails(JSONFormatter.Instance.ToJSON(rootJson), app)) as Hashtable;
                }
                catch (Exception e)
                {
                    Global.log.PrintText("UpdateData :: " + e.Message, Global.NORMAL_LEVEL);
                }
            }
            else if (app.AppName.Equals("SKYPEB"))
            {
                Global.log.PrintText("##TEST## :: skype1", Global.NORMAL_LEVEL);
                try
                {
                    Global.log.PrintText("##TEST## :: skype2", Global.NORMAL_LEVEL);
                    rootJson = JSONFormatter.Instance.ToObject(GetSkypeBServiceDetails(JSONFormatter.Instance.ToJSON(rootJson), app)) as Hashtable;
                    Global.log.PrintText("##TEST## :: skype3", Global.NORMAL_LEVEL);
                }
                catch (Exception e)
                {
                    Global.log.PrintText("UpdateData :: " + e.Message, Global.NORMAL_LEVEL);
                }
                Global.log.PrintText("##TEST## :: skype4", Global.NORMAL_LEVEL);
            }

            string json2 = JSONFormatter.Instance.ToJSON(rootJson);
            return json2;
        }

        private void AddBiztalkStatusDetails(Hashtable root, App app)
        {
            try
            {
                if (root == null)
                {
                    root = new Hashtable();
                }

                // ST is 1 with an empty EC when any BTSNTSvc process exists, and otherwise 0 with
                // a fixed error code. Hashtable.Add throws if ST or EC already exists, and the
                // catch logs it.
                if (IsProcessRunning("BTSNTSvc"))
                {
                    root.Add("ST", 1);
                    root.Add("EC", "");
                }
                else
                {
                    root.Add("ST", 0);
                    root.Add("EC", "12202");
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddStatusDetails :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        private void AddADStatusDetails(Hashtable root, App app)
        {
            try
            {
                if (root == null)
                {
                    root = new Hashtable();
                }

                // IsServiceRunning returns an int; here 1 counts as running and any other value as
                // stopped.
                if (Util.IsServiceRunning("NTDS") == 1)
                {
                    root.Add("ST", 1);
                    root.Add("EC", "");
                }
                else
                {
                    root.Add("ST", 0);
                    root.Add("EC", "10010");
                }

                // Windows service names mapped to the short keys written into the output.
                Hashtable serviceList = new Hashtable();
                serviceList.Add("Dnscache", "DNSC");
                serviceList.Add("kdc", "KDC");
                serviceList.Add("Netlogon", "NELN");
                serviceList.Add("SamSs", "SSS");
                serviceList.Add("RpcSs", "RSS");
                serviceList.Add("LanmanServer", "LMSR");
                serviceList.Add("W32Time", "WTIM");
                serviceList.Add("LanmanWorkstation", "LMWS");
                serviceList.Add("IsmServ", "ISMS");
                serviceList.Add("DFSR", "DFSR");
                serviceList.Add("DNS", "DNS");
                GetServicesStatus(serviceList, ref root);
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddStatusDetails :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        private string AddADInventoryDetails(string rootJson, App app)
        {
            string returnJson = rootJson;
            string ERROR = string.Empty;
            // A script failure goes into DCErrors under the script name and leaves the JSON
            // unchanged. Otherwise the SAM increases are applied first and the inventory keys are
            // merged on top.
            string adInventoryJson = ScriptUtil.ExecuteScript(Global.scriptDir + "GetADInventoryDetails.vbs", null, "30", ref ERROR);
            if (!string.IsNullOrEmpty(ERROR))
            {
                app.DCErrors.Add("GetADInventoryDetails.vbs", ERROR);
            }
            else if(!string.IsNullOrEmpty(adInventoryJson))
            {
                returnJson = JSonUtil.MergeJson(GetSAMUpdatedADJson(rootJson, adInventoryJson), adInventoryJson);
            }

            return returnJson;
        }

        private void GetUpdatedADPerf(ref string rootJson, int machine, int user)
        {
            try
            {
                // Sets AD.Total.SMSM and SMSU. rootJson is replaced only when that path exists,
                // and an AD value that is not an object throws into the catch.
                Hashtable keyValues = JSONFormatter.Instance.ToObject(rootJson) as Hashtable;
                if (keyValues != null && keyValues.ContainsKey("AD"))
                {
                    Hashtable ad = keyValues["AD"] as Hashtable;
                    Hashtable total = ad["Total"] as Hashtable;
                    if (total != null)
                    {
                        total["SMSM"] = machine;
                        total["SMSU"] = user;
                        rootJson = JSONFormatter.Instance.ToJSON(keyValues);
                    }
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("ReturnUpdatedADPerf :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Turns the inventory's CPC and USC counts into increases since the counts saved in
        /// Global.adSamInfoFilePath. It writes them into AD.Total and then saves the current counts
        /// for the next call.
        /// </summary>
        private string GetSAMUpdatedADJson(string rootJson,string inventoryJson)
        {
            try
            {
                int totalNewMachines = 0;
                int totalNewUsers = 0;
                int currentMachDistinguished = 0;
                int currentUserDistinguished = 0;

                Hashtable currInveKeyValues = JSONFormatter.Instance.ToObject(inventoryJson) as Hashtable;

                if (currInveKeyValues != null && currInveKeyValues.ContainsKey("CPC") && currInveKeyValues.ContainsKey("USC"))
                {
                    currentMachDistinguished = Convert.ToInt32(currInveKeyValues["CPC"]);
                    currentUserDistinguished = Convert.ToInt32(currInveKeyValues["USC"]);
                }

                if (System.IO.File.Exists(Global.adSamInfoFilePath))
                {
                    Hashtable keyValues = JSONFormatter.Instance.ToObject(System.IO.File.ReadAllText(Global.adSamInfoFilePath, Encoding.Unicode)) as Hashtable;
                    Global.log.PrintText("GetSAMUpdatedADJson :: 4" + System.IO.File.ReadAllText(Global.adSamInfoFilePath, Encoding.Unicode), Global.NORMAL_LEVEL);
                    if (keyValues != null && keyValues.ContainsKey("ComputerCount") && keyValues.ContainsKey("UserCount"))
                    {
                        totalNewMachines = Convert.ToInt32(keyValues["ComputerCount"]);
                        totalNewUsers = Convert.ToInt32(keyValues["UserCount"]);
                        // Only growth is reported: a saved 120 and a current 125 give 5, and a
                        // current 118 gives 0.
                        if(currentMachDistinguished > totalNewMachines)
                        {
                            totalNewMachines = currentMachDistinguished - totalNewMachines;
                        }
                        else
                        {
                            totalNewMachines = 0;
                        }
                        if(currentUserDistinguished > totalNewUsers)
                        {
                            totalNewUsers = currentUserDistinguished - totalNewUsers;
                        }
                        else
                        {
                            totalNewUsers = 0;
                        }

                        GetUpdatedADPerf(ref rootJson, totalNewMachines, totalNewUsers);
                    }
                }
                else
                {
                    // On the first run there is no saved file, so both increases are written as 0.
                    GetUpdatedADPerf(ref rootJson, totalNewMachines, totalNewUsers);
                }
                // Saved as little-endian UTF-16 without a byte order mark, which the Unicode read
                // above accepts.
                System.IO.File.WriteAllText(Global.adSamInfoFilePath, JSONFormatter.Instance.ToJSON(new Dictionary<string, int>() { { "ComputerCount", currentMachDistinguished }, { "UserCount", currentUserDistinguished } }), new UnicodeEncoding(false, false));
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSAMUpdatedADJson :: " + e.Message, Global.NORMAL_LEVEL);
            }

            return rootJson;
        }

        private string GetSkypeBServiceDetails(string rootJson, App app)
        {
            string returnJson = rootJson;
            string ERROR = string.Empty;
            // Follows the AD inventory pattern: a script error is recorded in DCErrors and the
            // JSON is returned unchanged; otherwise the script's output is merged on top.
            string skypebServiceJson = ScriptUtil.ExecuteScript(Global.scriptDir + "SkypeforBusinessServices.ps1", null, null, ref ERROR);
            if (!string.IsNullOrEmpty(ERROR))
            {
                app.DCErrors.Add("SkypeforBusinessServices.ps1", ERROR);
            }
            else if (!string.IsNullOrEmpty(skypebServiceJson))
            {
                returnJson = JSonUtil.MergeJson(rootJson, skypebServiceJson);
            }

            return returnJson;
        }

        private bool IsProcessRunning(string process)
        {
            // Matches by process name without extension; any running instance counts.
            Process[] pName1 = Process.GetProcessesByName(process);

            if (pName1.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds one output key per service whose status is not -1, using the mapped short key.
        /// </summary>
        private void GetServicesStatus(Hashtable serviceList,ref Hashtable root)
        {
            int returnStatus;
            
            foreach (string key in serviceList.Keys)
            {
               returnStatus = Util.IsServiceRunning(key) ;
                if(returnStatus != -1)
                {
                    root.Add(serviceList[key].ToString(),returnStatus);
                }
            }
        }

        private void  FilterBiztalkChild(Hashtable dataHash)
        {
            // Integer division: an appChildDataCount of 25 gives a threshold of 12.
            int countEventLog = Global.appChildDataCount / 2;

            string[] childData = new string[8]{"ReceiveLocations", "ReceivePorts", "Orchestrations", "SendPorts", "HostInstances",
                                                  "MessageBoxGeneral", "MessageBoxHost",  "Host"}; 
            

            string dataPath = "BTSERVER_ID.info";

            Hashtable storedBTSData = null;
            try
            {
                if (dataHash != null)
                {
                    // Stored BizTalk data is read from BTSERVER_ID.info and passed to the filter
                    // together with the matching section.
                    storedBTSData = Util.ReadConfigFile(dataPath);
                    foreach (string key in childData)
                    {
                        Hashtable storedData = null;
                        Hashtable currElemnt = dataHash[key] as Hashtable;
                        // Only sections with more entries than the threshold are filtered. A
                        // section missing from dataHash makes Count throw, and the catch then
                        // skips the remaining sections.
                        if (currElemnt.Count > countEventLog)
                        {
                            Dictionary<string, object> currData = Util.HashTableToDictionary(currElemnt);

                            if (storedBTSData != null)
                            {
                                storedData = storedBTSData[key] as Hashtable;
                            }

                            Dictionary<string, object> storedDic = Util.HashTableToDictionary(storedData);

                            Dictionary<string, object> dataDic = Util.FilterChildDataDic(currData, countEventLog, storedDic);

                            if (dataDic != null)
                            {
                                Global.log.PrintText("Biztalk :: FilterBiztalkChild :: updating dataDic..... for " + key, Global.NORMAL_LEVEL);

                                // The section is replaced only when the filter returns a
                                // dictionary.
                                dataHash.Remove(key);
                                dataHash.Add(key, dataDic);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSAMUpdatedADJson :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

    }
}
