/*
 * Monitors a Windows failover cluster for the WINFOCLUSTER monitor. Each CollectData poll records
 * the ClusSvc and W32Time service states. When the static sendperf flag is true and the ClusSvc
 * status is neither 0 nor -1, it also runs wincluster_config.vbs for the known resources and a
 * performance-counter pass through IPerformanceMonitorService, then writes the merged JSON through
 * an App. CollectData also keeps a background thread alive: ConfigOnChange checks a registry flag
 * about once a minute and, while it is set, writes the cluster configuration to configOnChange.txt
 * whenever it changes. That thread is stopped through runConfigOnChange when the monitor is
 * deactivated or UpdateAppConfig runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using GalreTix;
using GalreTix.APPInterfaces;
using PerfMonitor.Services;
using GalreTix.Script;
using JSONAdaptor;



namespace GalreTix.Apps
{
    class WinCluster:IAPPMonitor
    {
       
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        public string monitorType { get; set; }
        private IPerformanceMonitorService FOClusterService;
        private string lastCreatedJsonNum = null;
        private App winFoClusterApp;

        /// <summary>
        /// Static flags shared by every instance: sendperf gates resource and counter collection in
        /// CollectData, and sendconfig is overwritten from the ClusterConfig registry value on each
        /// ConfigOnChange pass.
        /// </summary>
        internal static bool sendperf = false;
        internal static bool sendconfig = false;

        Thread configOnChangeThread;
        /// <summary>
        /// Loop condition for ConfigOnChange; it is set true just before a thread starts and set
        /// false to ask that thread to stop.
        /// </summary>
        private bool runConfigOnChange;

        /// <summary>
        /// Folder under the monitor's bin directory that holds configOnChange.txt.
        /// </summary>
        string clusterOnChangeDir;

        /// <summary>
        /// Last ResourceGroup JSON that was sent; being static, it is shared by every WinCluster
        /// instance.
        /// </summary>
        public static string prevRG = null; //for resourcegroup

        /// <summary>
        /// Deletes any configOnChange.txt left from an earlier run when the folder exists, or
        /// creates the folder, so a stale file is not kept. Errors are only logged and the object
        /// is still constructed.
        /// </summary>
        public WinCluster()
        {
            try
            {
                runConfigOnChange = false;
                FOClusterService = new PerfMonitor.Services.PerformanceMonitorService();
                clusterOnChangeDir = Global.monDir + "bin" + "\\ClusterData\\";
                if (Directory.Exists(clusterOnChangeDir))
                {
                    File.Delete(clusterOnChangeDir + "configOnChange.txt");
                }
                else
                {
                    Directory.CreateDirectory(clusterOnChangeDir);
                }
                Global.log.PrintText("WinCluster :: Going to create Cluster data directory.....", Global.NORMAL_LEVEL);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("WinCluster :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns true only when a LastCreatedJSONNum value is stored; the App is then initialised
        /// with the name FOClusterPerfMetricsConfig.xml. Init must succeed before CollectData,
        /// since later code uses winFoClusterApp.
        /// </summary>
        public  bool Init()
        {
            Global.log.PrintText("Init WinCluster....", Global.NORMAL_LEVEL);
            try
            {

                winFoClusterApp = new App();
                lastCreatedJsonNum = DataCollection.GetJSONElementKey("WINFOCLUSTER", "WINFOCLUSTER", "LastCreatedJSONNum");
                if (!string.IsNullOrEmpty(lastCreatedJsonNum))
                {
                    winFoClusterApp.Initialise("WINFOCLUSTER", lastCreatedJsonNum, "FOClusterPerfMetricsConfig.xml", null, null);
                    return true;
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("WinCluster :: Init :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            return false;
        }

        /// <summary>
        /// Builds a comma-separated list of the keys of the Resources object in the app's _ID.info
        /// file, which is read as UTF-16, in hashtable key order. With keys A and B it returns A,B;
        /// with an empty Resources object it returns two quote characters. It returns an empty
        /// string when the file or Resources entry is missing, the content does not parse, or an
        /// exception occurs.
        /// </summary>
        public string GetResourcesList()
        {
            try
            {
                string resDetails = string.Empty;
                string IDpath = Global.binAppDir + winFoClusterApp.name + "_ID.info";
                if (File.Exists(IDpath))
                {
                    string prevData = null;
                    Hashtable consts = new Hashtable();
                    prevData = File.ReadAllText(IDpath, System.Text.Encoding.Unicode);
                    if (prevData != null)
                    {
                        consts = JSONAdaptor.JSONFormatter.Instance.ToObject(prevData) as Hashtable;
                    }
                    if (consts != null && consts.Contains("Resources") && consts["Resources"] != null)
                    {
                        Hashtable resHash = consts["Resources"] as Hashtable;
                        foreach (string key in resHash.Keys)
                        {
                            resDetails = resDetails + key + ",";
                        }
                        // Drops the trailing comma, so A, and B, becomes A,B; with no keys the
                        // value is two quote characters.
                        resDetails = resDetails.Length > 0 ? resDetails.Substring(0, resDetails.Length - 1) : "\"\"";
                    }
                    else
                    {
                        Global.log.PrintText("Wincluster :: GetResourcesList :: Resources not present .....", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("Wincluster :: GetResourcesList :: File not present ..... ", Global.NORMAL_LEVEL);
                }
                Global.log.PrintText("Wincluster :: ResourcesList :: " + resDetails, Global.NORMAL_LEVEL);
                return resDetails;
            }
            catch (Exception ex)
            {
                Global.log.PrintText("WinCluster :: GetResourcesList :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            return string.Empty;
        }

        public void CollectData()
        {
            try
            {
                string moniJson = null;
                string monitorActivated = DataCollection.GetJSONElementKey("WINFOCLUSTER", "WINFOCLUSTER", "MONITORACTIVATED");
                AppPollInterval=Util.GetPollInterval("WINFOCLUSTER", "WINFOCLUSTER");
                if (monitorActivated.Equals("TRUE"))
                {
                    Dictionary<string, object> resourcesDataDic=null;
                    Dictionary<string, object> perfCounterDic = null;
                    Dictionary<string, object> clusterDataDic = null;
                        // Called on every activated poll so that a config thread which has ended
                        // is started again.
                        CheckAndStartConfigThread();
                    clusterDataDic = new Dictionary<string, object>();
                    // c is the ClusSvc status from Util.IsServiceRunning, or -1 if building the
                    // service data threw; both 0 and -1 skip resource and counter collection.
                    int c = AddServicesData(ref clusterDataDic);
                    if (sendperf)
                    {
                        if (c != 0 && c != -1)
                        {
                            Global.log.PrintText("CollectData :: Going to collect perf data.....", Global.NORMAL_LEVEL);
                            string ResourcesList = GetResourcesList();
                            string perfError = string.Empty;
                            // Arguments are localhost, then 0 0, then the resource list in quotes;
                            // with resources A and B the text ends in "A,B" in quotes.
                            string configData = ScriptUtil.ExecuteScript(Global.scriptDir + "wincluster_config.vbs", "localhost 0 0 \"" + ResourcesList + "\"", string.Empty, ref perfError);
                            Global.log.PrintText("Print :: configData - "+configData, Global.DEBUG_LEVEL);
                            // Any text in perfError discards the script output and is recorded in
                            // DCErrors under the script name.
                            if (string.IsNullOrEmpty(perfError))
                            {
                                resourcesDataDic = Util.JSONStringToDictionary(configData);
                            }
                            else
                            {
                                winFoClusterApp.DCErrors.Add("wincluster_config.vbs", perfError);
                            }

                            //gather resource data
                            if (resourcesDataDic != null && resourcesDataDic.ContainsKey("ResourceGroup"))
                            {
                                Dictionary<string, object> clsDataDic = resourcesDataDic["ResourceGroup"] as Dictionary<string, object>;
                                moniJson = JSONFormatter.Instance.ToJSON(clsDataDic);

                                if (!string.IsNullOrEmpty(moniJson))
                                {
                                    // ResourceGroup is kept only when skipDC is off and it is new
                                    // or differs, ignoring case, from the last sent copy.
                                    // Otherwise it is removed so an unchanged group is not resent,
                                    // while the script's other keys are still merged below.
                                    if (!Global.skipDC && (string.IsNullOrEmpty(prevRG) || !string.Equals(moniJson, prevRG, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        Global.log.PrintText("Wincluster :: CollectData :: RG change has occurred.....", Global.NORMAL_LEVEL);
                                        prevRG = moniJson;
                                    }
                                    else
                                    {
                                        Global.log.PrintText("Wincluster :: CollectData :: no RG change has occurred......", Global.NORMAL_LEVEL);
                                        resourcesDataDic.Remove("ResourceGroup");
                                    }
                                }
                            }
                            else
                            {
                                Global.log.PrintText("Wincluster :: CollectData :: ResourceGroup data not present!!!", Global.NORMAL_LEVEL);
                            }
                            // One counter pass per poll, in this order: Start with the app's
                            // xmlName, RecordData, Export as JSON, then ResetData.
                            FOClusterService.Start(winFoClusterApp.xmlName);
                            FOClusterService.RecordData();
                            string perfCounterJson = FOClusterService.Export();
                            FOClusterService.ResetData();
                            perfCounterDic = Util.JSONStringToDictionary(perfCounterJson);
                            // Counter errors are pulled from the exported data and added to
                            // DCErrors under Perfmon each time this branch runs.
                            winFoClusterApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(perfCounterDic));
                            clusterDataDic = Util.MergeDictionaries(clusterDataDic, resourcesDataDic);
                            clusterDataDic = Util.MergeDictionaries(clusterDataDic, perfCounterDic);
                        }
                        else
                        {
                            Global.log.PrintText("Wincluster :: ClusSt is 0 || -1 !!!", Global.NORMAL_LEVEL);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("Wincluster :: CollectData :: sendperf is not true - " + sendperf, Global.NORMAL_LEVEL);
                    }

                    // ID mapping, DCError and the write happen on every activated poll, so service
                    // status is sent even when resource and counter collection were skipped.
                    Util.MapIds(winFoClusterApp.name + "_ID.info", clusterDataDic, DataCollection.GetJSONElementKey("WINFOCLUSTER", "WINFOCLUSTER", "MONKEY"), true);

                    clusterDataDic.Add("DCError", (Object)winFoClusterApp.DCErrors);
                    string jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(clusterDataDic);
                    winFoClusterApp.WriteFile(jsonString, false);
                    winFoClusterApp.ClearDCErrors();
                }
                else
                {
                    Global.log.PrintText("CollectData :: Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                    // Deactivation also stops the background thread; the next activated poll
                    // restarts it through CheckAndStartConfigThread.
                    StopConfigThread();
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("WinCluster :: CollectData :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Stops the counter service and the config thread; neither is restarted here, and the
        /// thread comes back on the next activated CollectData.
        /// </summary>
        public void UpdateAppConfig()
        {
            try
            {
                FOClusterService.Stop();
                StopConfigThread();
            }
            catch (Exception ex)
            {
                Global.log.PrintText("WinCluster :: UpdateAppConfig :: Exception -> " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Stores the ClusSvc state as ST and the W32Time state as TimeSt in a Cluster object,
        /// which is merged into the caller's dictionary through ref. EC is 10021 when ST is 0 and -
        /// otherwise. Returns the ClusSvc state, or -1 when an exception occurs, in which case the
        /// caller's dictionary is left as it was.
        /// </summary>
        private int AddServicesData(ref Dictionary<string, object> clusterDataDic)
        {
            Dictionary<string, object> clsStDic = null;
            try
            {
                clsStDic = new Dictionary<string, object>();
                int clusSt = Util.IsServiceRunning("ClusSvc");
                clsStDic.Add("ST", clusSt);
                clsStDic.Add("TimeSt", Util.IsServiceRunning("W32Time"));
                if (clusSt == 0)
                {
                    clsStDic.Add("EC", "10021");
                }
                else
                {
                    clsStDic.Add("EC", "-");
                }
                Dictionary<string, object> temp = new Dictionary<string, object>()
                {
                    {"Cluster", clsStDic}
                };
                clusterDataDic = Util.MergeDictionaries(clusterDataDic, temp);
                return clusSt;

            }
            catch (Exception ex)
            {
                Global.log.PrintText("AddServicesData :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            return -1;
        }

        /// <summary>
        /// Thread body that loops until runConfigOnChange is false and re-reads the ClusterConfig
        /// registry value on each pass. When that value parses as true, it runs the config script,
        /// adds service status and IDs, and writes the JSON to configOnChange.txt only when it
        /// differs from the previous write. A false or unparseable value resets prevConfigData, so
        /// the first pass after re-enabling writes again.
        /// </summary>
        public void ConfigOnChange()
        {
            string prevConfigData = null;
            string currConfigData = null;
            string currConfigdirPath = null;
            // Used as a count of seconds in the sleep calculation below, which gives about 60
            // seconds per pass.
            string timeInMins = "60";
            currConfigdirPath = clusterOnChangeDir + "configOnChange.txt";

            while (runConfigOnChange)
            {
                try
                {
                    Boolean.TryParse(Util.ReadReg(Global.regKeyName,"ClusterConfig",false),out sendconfig);
                    DateTime currTime = DateTime.Now;
                    if (sendconfig)
                    {
                        Global.log.PrintText("ConfigOnChange :: going to collect configOnchange data!!!", Global.NORMAL_LEVEL);
                        Dictionary<string, object> clsDataDic = null;
                        string clscfgLog = string.Empty;
                        // Unlike the poll call, this passes 1 0 and an empty quoted list, with 50
                        // as the third ExecuteScript argument.
                        string clsConfigData = ScriptUtil.ExecuteScript(Global.scriptDir + "wincluster_config.vbs", "localhost 1 0 \"\"\"\" ", "50", ref clscfgLog);
                        Global.log.PrintText("Print :: configJson " + clsConfigData, Global.DEBUG_LEVEL);
                        if (string.IsNullOrEmpty(clscfgLog))
                        {
                            clsDataDic = Util.JSONStringToDictionary(clsConfigData);
                        }
                        // A script error or unparseable output still produces a file, holding only
                        // service and ID data, because an empty dictionary is used instead.
                        if (clsDataDic == null)
                        {
                            clsDataDic = new Dictionary<string, object>();
                        }
                        AddServicesData(ref clsDataDic);
                        Util.MapIds(winFoClusterApp.name + "_ID.info", clsDataDic, DataCollection.GetJSONElementKey("WINFOCLUSTER", "WINFOCLUSTER", "MONKEY"),true);
                        currConfigData = JSONAdaptor.JSONFormatter.Instance.ToJSON(clsDataDic);
                            if (!string.IsNullOrEmpty(currConfigData))
                            {
                                if (string.IsNullOrEmpty(prevConfigData) || !string.Equals(currConfigData, prevConfigData, StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText("ConfigOnChange :: config change has occurred ......", Global.NORMAL_LEVEL);
                                    Global.log.PrintText("ConfigOnChange :: config change has occurred ......" + currConfigData, Global.DEBUG_LEVEL);
                                    // Written as UTF-16 little-endian without a byte order mark,
                                    // replacing the whole file.
                                    File.WriteAllText(currConfigdirPath, currConfigData, new System.Text.UnicodeEncoding(false,false));
                                    prevConfigData = currConfigData;
                                }
                                else
                                {
                                    Global.log.PrintText("ConfigOnChange :: no config change has occurred", Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("ConfigOnChange :: current config data is NULL!!!", Global.NORMAL_LEVEL);
                            }
                         
                     }
                     else
                     {
                         Global.log.PrintText("ConfigOnChange :: sendconfig is false - " + sendconfig, Global.NORMAL_LEVEL);
                         prevConfigData = null;
                     }
                    // Example: work taking 12.5 seconds gives timeDiff 47.5 and a 47500 ms sleep;
                    // work taking over 60 seconds skips the sleep and starts the next pass at
                    // once.
                    double timeDiff = Convert.ToDouble(timeInMins) - DateTime.Now.Subtract(currTime).TotalSeconds;
                    if (timeDiff > 0)
                    {
                        Thread.Sleep(Convert.ToInt32(timeDiff * 1000));
                    }
                    else
                    {
                        Global.log.PrintText("ConfigOnChange :: Error :: timdiff is negative!!!", Global.NORMAL_LEVEL);
                    }
                    Global.log.PrintHeader(" ConfigOnChange :: Next data Collection Started", Global.NORMAL_LEVEL);
                }
                catch (Exception ex) 
                {
                    // The loop continues after a logged exception; an exception before the sleep
                    // means the next pass starts without waiting.
                    Global.log.PrintText("ConfigOnChange :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
                } 
            }
            Global.log.PrintText("ConfigOnChange :: terminated peacefully!!!", Global.NORMAL_LEVEL);
        }

        /// <summary>
        /// Starts a new thread when none exists or the current one is neither Running nor
        /// WaitSleepJoin, such as after it has ended. runConfigOnChange is set true before Start so
        /// the new loop does not exit at once.
        /// </summary>
        private void CheckAndStartConfigThread()
        {
            try
            {
                if (configOnChangeThread == null || (configOnChangeThread.ThreadState != ThreadState.Running && configOnChangeThread.ThreadState != ThreadState.WaitSleepJoin))
                {
                    if (configOnChangeThread != null)
                    {
                        Global.log.PrintText("CollectData :: Going to start config on change thread..... current state - " + configOnChangeThread.ThreadState, Global.NORMAL_LEVEL);
                    }
                    runConfigOnChange = true;
                    configOnChangeThread = new Thread(new ThreadStart(this.ConfigOnChange));
                    configOnChangeThread.Start();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("WinCluster :: CollectData() :: StartConfigThread - Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

        }

        /// <summary>
        /// Clears the loop flag and waits up to 5 seconds for the thread to end. Because the loop
        /// can be sleeping for most of a minute, the wait can run out, and the thread is then
        /// aborted. Does nothing when the flag is already false.
        /// </summary>
        private void StopConfigThread()
        {
            try
            {
                if (runConfigOnChange)
                {
                    Global.log.PrintText("StopConfigThread :: Going to stop onConfigChange thread!!!", Global.NORMAL_LEVEL);
                    runConfigOnChange = false;
                    if (!configOnChangeThread.Join(5000))
                    {
                        Global.log.PrintText("StopConfigThread :: Aborting onConfigChange thread!!!", Global.NORMAL_LEVEL);
                        configOnChangeThread.Abort();
                    }
                }
                else
                {
                    Global.log.PrintText("StopConfigThread :: Already Stopped!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("StopConfigThread :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }
    }
}
