using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using PerfMonitor.Services;
using GalreTix.APPInterfaces;
using DotNetAgent.Util;
using JSONAdaptor;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using GalreTix.Utils;

namespace GalreTix.Apps
{
    internal class SQLMonitor : IAPPMonitor
    {
        #region "Variables"
        IPerformanceMonitorService[] sqlService;
        SQLRemote[] sqlRemoteObj;
        static App[] sqlApp;
        static App[] sqlDBApp;
        int instanceNumber;
        SQLDB sqldb;
        private Dictionary<String, Object> mssqlGroupMetrics = new Dictionary<string, object>();
        private List<string> lastCreatedJSONNumList = new List<string>();

        private static Hashtable rawDataMemMap = new Hashtable();

        internal static String[] instances;
        internal static String[] sqlConfigInfoFile;
        internal static Hashtable[] sqlConfigInfoHash;
        internal static int instanceCount;
        internal static string sqlConfigStr = null;
        #endregion
        #region "Properties"

        public string monitorType
        {
            get;
            set;
        }

        public int AppPollInterval
        {
            get;
            set;
        }

        public DateTime lastAppDCTime
        {
            get;
            set;
        }

        #endregion
        public SQLMonitor()
        {
            instanceCount = 0;
        }

        #region "Public Methods"

        public bool Init()
        {
            try
            {
                Global.log.PrintText("Init SQL....", 2);
                if (GetSQLInstances())
                {
                    instanceCount = instances.Length;
                    sqlApp = new App[instanceCount];
                    sqlDBApp = new App[instanceCount];
                    
                    sqlRemoteObj = new SQLRemote[instanceCount];
                    sqlService = new IPerformanceMonitorService[instanceCount];
                                        
                    sqlConfigInfoFile = new string[instanceCount];
                    sqlConfigInfoHash = new Hashtable[instanceCount];

                    sqldb = new SQLDB(); //Do SQL DB init

                    for (int instanceItr = 0; instanceItr < instanceCount; instanceItr++)
                    {
                        sqlApp[instanceItr] = new App();
                        sqlRemoteObj[instanceItr] = null;
                        
                        sqlService[instanceItr] = new PerformanceMonitorService();
                        Global.log.PrintText("Before regular Expression ...... " + instances[instanceItr], 2);
                        instances[instanceItr] = Regex.Replace(instances[instanceItr], @"[^\u0021-\u007F]", String.Empty);
                        Global.log.PrintText("After regular Expression ...... " + instances[instanceItr], 2);

                        String lastCreatedJSONNum = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceItr], "LastCreatedJSONNum");
                        if (!string.IsNullOrEmpty(lastCreatedJSONNum))
                        {
                            lastCreatedJSONNumList.Add(lastCreatedJSONNum);
                            Dictionary<String, string> svcNamesAndAbbrvs = new Dictionary<String, string>();

                            if (instances[instanceItr].Equals("SQLSERVER"))
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[instanceItr] + " - Default Instance", 2);
                                svcNamesAndAbbrvs["[0]"] = "SQLServer";
                                svcNamesAndAbbrvs["[1]"] = "SQLServer";
                                svcNamesAndAbbrvs["[2]"] = "SQLAgent";
                                sqlConfigInfoFile[instanceItr] = "SQLServer_ID.info";

                            }
                            else //Named Instance
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[instanceItr] + " - Named Instance", 2);
                                if (instances[instanceItr].Equals("_SQLSERVER"))
                                {
                                    svcNamesAndAbbrvs["[0]"] = "MSSQL$_SQLSERVER";
                                    svcNamesAndAbbrvs["[1]"] = "MSSQL$SQLSERVER";
                                    svcNamesAndAbbrvs["[2]"] = "SQLAgent$SQLSERVER";
                                    sqlConfigInfoFile[instanceItr] = "MSSQL$_SQLSERVER_ID.info";
                                }
                                else
                                {
                                    svcNamesAndAbbrvs["[0]"] = "MSSQL$" + instances[instanceItr];
                                    svcNamesAndAbbrvs["[1]"] = "MSSQL$" + instances[instanceItr];
                                    svcNamesAndAbbrvs["[2]"] = "SQLAgent$" + instances[instanceItr];
                                    sqlConfigInfoFile[instanceItr] = "MSSQL$" + instances[instanceItr] + "_ID.info";
                                }
                            }
                            sqlConfigInfoHash[instanceItr] = null;
                            sqlApp[instanceItr].Initialise("SQLSERVER_@" + instances[instanceItr] + "@", 
                                lastCreatedJSONNumList[instanceItr], "SQLMetricsConfig.xml", svcNamesAndAbbrvs, null);

                            sqlDBApp[instanceItr] = new App();
                            sqlDBApp[instanceItr].Initialise("MSSQLDB_@" + instances[instanceItr] + "@", "0", 
                                "", null, Global.dbFilePath);
                        }
                        else
                        {
                            Global.log.PrintText("Init :: ERROR in " + instances[instanceItr], 2);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: Init :: Exception - " + e.Message, 2);
                return false;
            }
            AppPollInterval = Global.pollInterval * 1000;

            return true;
        }

        public void CollectData()
        {
            try
            {
                int sqlStatus = 0;
                String strjson = "";
                instanceNumber = 0;
                while (instanceNumber < instanceCount)
                {
                    Global.log.PrintText("Current instance: " + instances[instanceNumber], 2);
                    string monitorActivated = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONITORACTIVATED");
                    if (monitorActivated.Equals("TRUE"))
                    {
                        Dictionary<String, Object> perfmonHT = null;
                        strjson = "";

                        Global.jsonOuter.Clear();
                        //Clear last MSSQL
                        mssqlGroupMetrics.Clear();
                        string isRemote = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "isRemote");
                        if (!string.IsNullOrEmpty(isRemote) && isRemote.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("SQL :: CollectData :: isRemote true for instance - " + instances[instanceNumber], 2);
                            try
                            {
                                Dictionary<String, Object> dic = null;
                                List<string> errList = null;
                                //Check SQLRemote Obj
                                if (sqlRemoteObj[instanceNumber] == null)
                                {
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: initialising object for remote instance - " + instances[instanceNumber], 2);
                                    sqlRemoteObj[instanceNumber] = new SQLRemote(instances[instanceNumber]);
                                }
                                else
                                {
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlRemoteObj already initialised", 2);
                                }
                                sqlStatus = sqlRemoteObj[instanceNumber].CollectData(ref dic, ref errList);

                                if (sqlStatus != -1)
                                {
                                    mssqlGroupMetrics.Add("ST", sqlStatus);
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlStatus is " + sqlStatus.ToString(), 2);
                                }
                                else
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlStatus is -1", 2);
                                //Add dc errors
                                if (dic != null)
                                {
                                    perfmonHT = dic;
                                }
                                if (errList != null && errList.Count > 0)
                                    sqlApp[instanceNumber].DCErrors.Add("Perfmon", errList);
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQL :: CollectData :: Remote :: Exception - " + e.Message, 2);
                            }
                        }
                        else
                        {
                            try
                            {
                                sqlStatus = GetStatus(instances[instanceNumber]);
                                Global.log.PrintText("SQL :: CollectData :: sqlStatus is " + sqlStatus, 2);
                                if (sqlStatus != 0 && sqlStatus != -1)
                                {
                                    sqlService[instanceNumber].Start(sqlApp[instanceNumber].config);
                                    sqlService[instanceNumber].RecordData();        //Read counters
                                    String strPerfmonData = sqlService[instanceNumber].Export();
                                    sqlService[instanceNumber].ResetData(); //Reset the counters for next retrieval

                                    //Collect Cluster Information
                                    if (!string.IsNullOrEmpty(strPerfmonData))
                                    {
                                        Hashtable dataHT = JSONFormatter.Instance.ToObject(strPerfmonData) as Hashtable;
                                        perfmonHT = Util.HashTableToDictionary(dataHT);
                                        sqlApp[instanceNumber].DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(perfmonHT));
                                        //Add SQL Cluster Data
                                        if (Global.sqlClusterInfo.ContainsKey(instances[instanceNumber]) && Global.sqlClusterInfo[instances[instanceNumber]] != null)
                                        {
                                            perfmonHT.Add("SQLCluster", Global.sqlClusterInfo[instances[instanceNumber]]);
                                        }
                                        else
                                        {
                                            string err = string.Empty;
                                            SQLUtil.GetSQLClusterData(instances[instanceNumber], ref err);
                                            if (!string.IsNullOrEmpty(err))
                                                sqlApp[instanceNumber].DCErrors.Add("SQLCluster.ps1", err);

                                            if (Global.sqlClusterInfo.ContainsKey(instances[instanceNumber]) && Global.sqlClusterInfo[instances[instanceNumber]] != null)
                                            {
                                                perfmonHT.Add("SQLCluster", Global.sqlClusterInfo[instances[instanceNumber]]);
                                            }
                                            else
                                            {
                                                Global.log.PrintText("CollectData :: SQL Cluster Data is null!!!", 2);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQL :: CollectData :: Exception - " + e.Message, 2);
                            }
                        }
                        if (sqlStatus != 0 && sqlStatus != -1)
                        {
                            if (perfmonHT != null)
                            {
                                try
                                {
                                    Global.log.PrintText("SQL collect data :: updating databases", 2);
                                    //Update database metrics
                                    if (perfmonHT.ContainsKey("DATABASES"))
                                    {
                                        //Re-read only if the file is changed
                                        if (sqlConfigInfoHash[instanceNumber] == null || Util.IsFileUpdated(Global.binAppDir + sqlConfigInfoFile[instanceNumber], 300))
                                        {
                                            Global.log.PrintText("SQL collect data :: ID config file updated - " + sqlConfigInfoFile[instanceNumber], 2);
                                            //ID config changed
                                            sqlConfigInfoHash[instanceNumber] = Util.ReadConfigFile(sqlConfigInfoFile[instanceNumber]);
                                        }
                                        Dictionary<String, Object> updatedDBMetrics = UpdateDatabases(perfmonHT["DATABASES"] as Dictionary<String, Object>, sqlConfigInfoHash[instanceNumber]);
                                        if (updatedDBMetrics != null)
                                            perfmonHT["DATABASES"] = updatedDBMetrics;
                                        Global.log.PrintText("SQL collect data :: databases updated", 2);
                                    }
                                    //Add dc errors
                                    perfmonHT.Add("DCError", sqlApp[instanceNumber].DCErrors);
                                    Global.log.PrintText("SQL collect data :: dc errors added", 2);
                                    //Add Version to status
                                    Dictionary<String, Object> sqlGroup;
                                    if (perfmonHT.ContainsKey("SQL"))
                                    {
                                        Global.log.PrintText("SQLCollectData :: Adding version and status .....", 4);
                                        sqlGroup = perfmonHT["SQL"] as Dictionary<String, Object>;
                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQL collect data :: new sql group", 4);
                                        sqlGroup = new Dictionary<String, Object>();
                                    }
                                    Global.log.PrintText("SQL collect data :: adding version", 4);
                                    string mssqlVersion = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "VERSION");
                                    if (mssqlVersion != null)
                                    {
                                        sqlGroup.Add("Version", mssqlVersion);
                                    }
                                    Global.log.PrintText("SQL collect data :: adding pn", 4);
                                    //Add Name
                                    string productName = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "PRODUCTNAME");
                                    if (productName != null)
                                    {
                                        sqlGroup.Add("pn", productName);
                                    }
                                    Global.log.PrintText("SQL collect data :: adding status", 4);
                                    if (mssqlGroupMetrics.ContainsKey("ST"))
                                    {
                                        sqlGroup.Add("ST", mssqlGroupMetrics["ST"]);
                                    }
                                    if (mssqlGroupMetrics.ContainsKey("SAST"))
                                    {
                                        sqlGroup.Add("SAST", mssqlGroupMetrics["SAST"]);
                                    }
                                    if (mssqlGroupMetrics.ContainsKey("SBST"))
                                    {
                                        sqlGroup.Add("SBST", mssqlGroupMetrics["SBST"]);
                                    }
                                    if (mssqlGroupMetrics.ContainsKey("EC"))
                                    {
                                        sqlGroup.Add("EC", mssqlGroupMetrics["EC"]);
                                    }
                                    Global.log.PrintText("SQL collect data :: status added", 4);
                                    perfmonHT["SQL"] = sqlGroup;
                                    Global.log.PrintText("SQL collect data :: adding mid", 4);
                                    //Add monkey
                                    if(!perfmonHT.ContainsKey("mid") || perfmonHT["mid"] == null)
                                        perfmonHT["mid"] = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY");
                                    strjson = JSONFormatter.Instance.ToJSON(perfmonHT);
                                    Global.log.PrintText("CollectData :: strjson - " + strjson, 4);
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("SQL :: CollectData :: updating perfmonHT - Exception - " + e.Message, 2);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("CollectData :: perfmonHT is null!!!", 2);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("SQLCollectData :: status down :: instance - " + instances[instanceNumber], 2);
                            mssqlGroupMetrics.Add("Version", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "VERSION"));
                            mssqlGroupMetrics.Add("mid", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY"));
                            mssqlGroupMetrics.Add("DCError", sqlApp[instanceNumber].DCErrors);
                            strjson = JSONFormatter.Instance.ToJSON(mssqlGroupMetrics);
                            Global.log.PrintText("CollectData :: strjson - " + strjson, 2);
                        }
                        Global.log.PrintText("CollectData :: update data over", 2);
                        sqlApp[instanceNumber].WriteFile(strjson, false);
                        Global.log.PrintText("CollectData :: write data over", 2);
                        sqlApp[instanceNumber].ClearDCErrors();
                        #region " Read SQL DB Data "
                        //Read DB data
                        if (perfmonHT != null && perfmonHT.ContainsKey("DATABASES"))
                        {
                            Dictionary<String, Object> database_info = sqldb.CollectData(instances[instanceNumber], perfmonHT["DATABASES"]  as Dictionary<String, Object>);
                            if (database_info != null)
                            {
                                database_info.Add("mid", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY"));
                                sqlDBApp[instanceNumber].SplitDataBasedOnSize(database_info, "DATABASES");
                            }
                        }
                        else
                            Global.log.PrintText("CollectData :: Collect DB Data :: Db data not present", 2);
                        #endregion
                    }
                    else
                    {
                        Global.log.PrintText("CollectData :: " + instances[instanceNumber] + " Monitor Activated is " + monitorActivated, 2);
                    }
                    instanceNumber++;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLCollectData :: Exception - " + e.Message, 2);
            }
        }

        public void UpdateAppConfig()
        {
            for (int instanceItr = 0; instanceItr < instanceCount; instanceItr++)
            {
                sqlService[instanceItr].Stop();
                Global.log.PrintText("UpdateAppConfig :: Updated conf file for ...... " + instances[instanceItr], 2);
            }
        }
        #endregion

        #region "Private Methods"
        public Dictionary<String, Object> UpdateDatabases(Dictionary<String, Object> dataDic, Hashtable configInfoHash)
        {
            Dictionary<String, Object> updatedDic = null;
            try
            {
                
                if (dataDic != null && configInfoHash != null && configInfoHash.ContainsKey("DATABASES"))
                {
                    Hashtable configInfoHT = configInfoHash["DATABASES"] as Hashtable;
                    Dictionary<String, Object> configInfoDic = Util.HashTableToDictionary(configInfoHT);
                    updatedDic = Util.FilterChildDataDic(dataDic, Global.appChildDataCount, configInfoDic);
                    if (updatedDic != null)
                    {
                        Global.log.PrintText("SQL :: UpdateDatabases :: updating dataDic.....", 2);
                        UpdateDatabasesFileSize(ref updatedDic);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabases - Exception - " + e.Message, 2);
            }
            return updatedDic;
        }

        private void UpdateDatabasesFileSize(ref Dictionary<String, Object> updatedDic)
        {
            string[] atts = new string[] { "LFS", "LFUS", "DFS" };
            try
            {
                if (updatedDic != null)
                {
                    foreach (string dbName in updatedDic.Keys)
                    {
                        Dictionary<String, Object> dbMetrics = updatedDic[dbName] as Dictionary<String, Object>;
                        foreach (string att in atts)
                        {
                            if (dbMetrics.ContainsKey(att))
                            {
                                object dbVal = dbMetrics[att];
                                double dblDBVal;
                                if (dbVal.GetType() == typeof(string))
                                    dblDBVal = double.Parse(dbVal.ToString());
                                else
                                    dblDBVal = (double)dbVal;
                                //Convert KB to MB
                                double resultMB = Math.Round((dblDBVal / 1024), 4);
                                dbMetrics[att] = resultMB;
                            }
                        }
                    }
                }
                else
                    Global.log.PrintText("UpdateDatabasesFileSize :: updatedDic is null", 2);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabasesFileSize - Exception -> " + e.Message, 2);
            }
        }

        private Boolean GetSQLInstances()
        {
            Boolean retStatus = false;
            try
            {
                string localInstances = null;
                string remoteInstances = null;
                string[] localInstanceList = null;
                string[] remoteInstanceList = null;
                int localInstancesCount = 0;
                int remoteInstancesCount = 0;
                int overallInstancesCount;

                localInstances = Util.ReadReg(Global.sqlMonitoringRegKey, "SQLINSTANCES", true);
                remoteInstances = Util.ReadReg(Global.sqlMonitoringRegKey, "SQLREMOTEINSTANCES", true);
                if (!string.IsNullOrEmpty(localInstances) && !string.Equals(localInstances, "NULL", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + localInstances, 2);
                    //Get local and remote instances and write to array
                    localInstanceList = localInstances.Split(',');
                    localInstancesCount = localInstanceList.Length;
                    
                }
                if (!string.IsNullOrEmpty(remoteInstances) && !string.Equals(remoteInstances, "NULL", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + remoteInstances, 2);
                    remoteInstanceList = remoteInstances.Split(',');
                    remoteInstancesCount = remoteInstanceList.Length;
                    
                }
                overallInstancesCount = localInstancesCount + remoteInstancesCount;
                if (overallInstancesCount > 0)
                {
                    instances = new string[overallInstancesCount];
                    if (localInstanceList != null)
                        localInstanceList.CopyTo(instances, 0);
                    if (remoteInstanceList != null)
                        remoteInstanceList.CopyTo(instances, localInstancesCount);

                    Global.log.PrintText("GetSQLInstances :: OverallInstances - " + String.Join(" ", instances), 2);
                    retStatus = true;
                }
                else
                {
                    Global.log.PrintText("GetSQLInstances :: No SQL Instances found!", 2);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLInstances :: Exception - " + e.Message, 2);
            }
            return retStatus;
        }

        internal static int GetOverallStatus(string instance)
        {
            int sqlStatus = 0;
            try
            {
                //If running get status from the service
                if (instance == "SQLSERVER")
                    sqlStatus = Util.IsServiceRunning("MSSQLSERVER");
                else if (instance.Equals("_SQLSERVER"))
                    sqlStatus = Util.IsServiceRunning("MSSQL$SQLSERVER");
                else
                    sqlStatus = Util.IsServiceRunning("MSSQL$" + instance);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: GetOverallStatus :: Exception - " + e.Message, 2);
            }
            return sqlStatus;
        }

        private int GetStatus(string instance)
        {
            int sqlStatus = 0;
            int sqlbrowserRunning = 0;
            int sqlagentStatus = 0;

            try
            {
                string strSqlAgent;
                if (instance.Equals("SQLSERVER"))
                    strSqlAgent = "SQLSERVERAGENT";
                else if (instance.Equals("_SQLSERVER"))
                    strSqlAgent = "SQLAgent$SQLSERVER";
                else
                    strSqlAgent = "SQLAgent$" + instance;

                string sqlBrowser = "SQLBrowser";

                sqlStatus = GetOverallStatus(instance);

                sqlagentStatus = Util.IsServiceRunning(strSqlAgent);
                sqlbrowserRunning = Util.IsServiceRunning(sqlBrowser);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLGetStatus :: " + e.ToString(), 2);
                sqlStatus = -1;
            }

            if (sqlStatus != -1)
            {
                mssqlGroupMetrics.Add("ST", sqlStatus);
                if (sqlStatus == 0)
                    mssqlGroupMetrics.Add("EC", 10002);
                else
                    mssqlGroupMetrics.Add("EC", "-");

                mssqlGroupMetrics.Add("SAST", sqlagentStatus);
                mssqlGroupMetrics.Add("SBST", sqlbrowserRunning);
            }
            return sqlStatus;
        }

        private Hashtable GetSQLClusterData(string instance)
        {
            try
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    Global.log.PrintText("GetSQLClusterData :: Going to collect cluster Data....." + instance, 2);
                    string strArgs = "\"" + instance + "\" '" + Global.monDir + "bin\\data' " + Global.scriptTimeout;
                    string err = string.Empty;
                    string output = Script.ScriptUtil.ExecuteScript(Global.scriptDir + "SQLCluster.ps1", strArgs, null, ref err);
                    Global.log.PrintText("GetSQLClusterData :: script output - " + output, 2);
                    if (!string.IsNullOrEmpty(err))
                        sqlApp[instanceNumber].DCErrors.Add("SQLCluster.ps1", err);
                    string op_filename = Global.scriptOutputDir + "SQLCluster_" + instance + ".txt";

                    if (File.Exists(op_filename))
                    {
                        string jsonOutput = File.ReadAllText(op_filename);
                        Global.log.PrintText("GetSQLClusterData :: cluster data - " + jsonOutput, 4);
                        File.Delete(op_filename);
                        Global.sqlClusterInfo.Add(instance, JSONFormatter.Instance.ToObject(jsonOutput) as Hashtable);
                        return JSONFormatter.Instance.ToObject(jsonOutput) as Hashtable;
                    }
                    else
                    {
                        Global.log.PrintText("GetSQLClusterData :: Error :: Output file not found......" + instance, 2);
                    }
                }
                else
                {
                    Global.log.PrintText("GetSQLClusterData :: instance is NULL!!!", 2);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLClusterData :: Exception -> " + e.Message, 2);
            }
            return null;
        }
        #endregion
    }
}
