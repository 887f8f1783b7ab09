/*
 * Collects health and performance data for local and remote SQL Server instances and writes it,
 * one JSON document per instance, through per-instance App objects. Init reads the instance list
 * from the registry through GetSQLInstances, sizes all per-instance arrays to that count and
 * builds two App objects for each instance: one for server metrics and one for database data.
 * CollectData then walks the instances in order, getting status and counters either from a lazily
 * created SQLRemote or from local services plus a PerformanceMonitorService. It adds cluster data,
 * filtered database sizes in MB, version, product name, status codes and collection errors, writes
 * the result and passes database data to SQLDB. mssqlGroupMetrics is scratch state shared between
 * CollectData and GetStatus, so its clear must come before GetStatus runs for each instance. Init
 * must have succeeded before CollectData or UpdateAppConfig, because both index arrays that Init
 * creates.
 */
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
        /// <summary>
        /// One counter service per instance, indexed like instances. CollectData starts it with the
        /// instance's config on every pass, and UpdateAppConfig stops it.
        /// </summary>
        IPerformanceMonitorService[] sqlService;
        /// <summary>
        /// Remote collectors start as null and are created on the first collection of a remote
        /// instance. They are reused on every later pass.
        /// </summary>
        SQLRemote[] sqlRemoteObj;
        /// <summary>
        /// Static, so a second SQLMonitor's Init replaces the arrays that the first one uses. Each
        /// entry writes the server-metrics file for the instance at the same index.
        /// </summary>
        static App[] sqlApp;
        static App[] sqlDBApp;
        /// <summary>
        /// Index of the instance CollectData is processing. GetSQLClusterData reads it to attach
        /// script errors to the matching App, so it only means something during a CollectData pass.
        /// </summary>
        int instanceNumber;
        SQLDB sqldb;
        /// <summary>
        /// Status values for the current instance only. GetStatus or the remote branch fills it,
        /// and it is then copied into the SQL group, or serialised directly when the instance is
        /// down. It is cleared per instance because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<String, Object> mssqlGroupMetrics = new Dictionary<string, object>();
        /// <summary>
        /// Holds the values in Init order and is read back with the loop index. The indexes line up
        /// because Init stops at the first instance that has no value.
        /// </summary>
        private List<string> lastCreatedJSONNumList = new List<string>();

        private static Hashtable rawDataMemMap = new Hashtable();

        /// <summary>
        /// Local names come first, then remote ones. Init strips non-printable characters from each
        /// entry in place, and all file names, service names and JSON lookups use the cleaned
        /// names.
        /// </summary>
        internal static String[] instances;
        /// <summary>
        /// Name of each instance's ID config file. CollectData reads it to choose which databases
        /// are reported.
        /// </summary>
        internal static String[] sqlConfigInfoFile;
        /// <summary>
        /// Parsed ID config cached per instance. A null entry makes CollectData read the file on
        /// its next pass.
        /// </summary>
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
        /// <summary>
        /// Resets the shared static count, which Init later sets to the real number of instances.
        /// </summary>
        public SQLMonitor()
        {
            instanceCount = 0;
        }

        #region "Public Methods"

        /// <summary>
        /// Returns false on an exception or when an instance has no LastCreatedJSONNum. That early
        /// return leaves later instances uninitialised. Returns true when no instances are
        /// configured; instanceCount then stays 0 and CollectData does nothing.
        /// </summary>
        public bool Init()
        {
            try
            {
                Global.log.PrintText("Init SQL....", Global.NORMAL_LEVEL);
                if (GetSQLInstances())
                {
                    // The arrays below are sized to the combined local and remote count, so every
                    // array index is an instance index.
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
                        // Null means no remote collector has been created yet; CollectData creates
                        // it on demand.
                        sqlRemoteObj[instanceItr] = null;
                        
                        sqlService[instanceItr] = new PerformanceMonitorService();
                        Global.log.PrintText("Before regular Expression ...... " + instances[instanceItr], Global.NORMAL_LEVEL);
                        // Removes every character outside 0x21–0x7F, such as spaces, control
                        // characters and non-ASCII letters. For example, registry text "INST1,
                        // INST2" splits into " INST2", which becomes "INST2".
                        instances[instanceItr] = Regex.Replace(instances[instanceItr], @"[^\u0021-\u007F]", String.Empty);
                        Global.log.PrintText("After regular Expression ...... " + instances[instanceItr], Global.NORMAL_LEVEL);

                        // Every instance needs an existing LastCreatedJSONNum entry under
                        // SQLSERVER; a missing one aborts the whole Init.
                        String lastCreatedJSONNum = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceItr], "LastCreatedJSONNum");
                        if (!string.IsNullOrEmpty(lastCreatedJSONNum))
                        {
                            lastCreatedJSONNumList.Add(lastCreatedJSONNum);
                            Dictionary<String, string> svcNamesAndAbbrvs = new Dictionary<String, string>();

                            // "SQLSERVER" marks the default instance. Its three map entries are
                            // passed to App.Initialise with SQLMetricsConfig.xml.
                            if (instances[instanceItr].Equals("SQLSERVER"))
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[instanceItr] + " - Default Instance", Global.NORMAL_LEVEL);
                                svcNamesAndAbbrvs["[0]"] = "SQLServer";
                                svcNamesAndAbbrvs["[1]"] = "SQLServer";
                                svcNamesAndAbbrvs["[2]"] = "SQLAgent";
                                sqlConfigInfoFile[instanceItr] = "SQLServer_ID.info";

                            }
                            else //Named Instance
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[instanceItr] + " - Named Instance", Global.NORMAL_LEVEL);
                                // "_SQLSERVER" is treated as a named instance called SQLSERVER.
                                // Only entry [0] and the ID file keep the underscore, and
                                // GetStatus and GetOverallStatus map it to the same
                                // MSSQL$SQLSERVER service.
                                if (instances[instanceItr].Equals("_SQLSERVER"))
                                {
                                    svcNamesAndAbbrvs["[0]"] = "MSSQL$_SQLSERVER";
                                    svcNamesAndAbbrvs["[1]"] = "MSSQL$SQLSERVER";
                                    svcNamesAndAbbrvs["[2]"] = "SQLAgent$SQLSERVER";
                                    sqlConfigInfoFile[instanceItr] = "MSSQL$_SQLSERVER_ID.info";
                                }
                                else
                                {
                                    // For example, instance INST1 gives MSSQL$INST1, MSSQL$INST1,
                                    // SQLAgent$INST1 and the ID file MSSQL$INST1_ID.info.
                                    svcNamesAndAbbrvs["[0]"] = "MSSQL$" + instances[instanceItr];
                                    svcNamesAndAbbrvs["[1]"] = "MSSQL$" + instances[instanceItr];
                                    svcNamesAndAbbrvs["[2]"] = "SQLAgent$" + instances[instanceItr];
                                    sqlConfigInfoFile[instanceItr] = "MSSQL$" + instances[instanceItr] + "_ID.info";
                                }
                            }
                            // Null forces CollectData to read the ID file on its first pass.
                            sqlConfigInfoHash[instanceItr] = null;
                            // The App name wraps the cleaned instance name in @ markers. The list
                            // entry at instanceItr is the value added just above.
                            sqlApp[instanceItr].Initialise("SQLSERVER_@" + instances[instanceItr] + "@", 
                                lastCreatedJSONNumList[instanceItr], "SQLMetricsConfig.xml", svcNamesAndAbbrvs, null);

                            // The second App per instance carries database data. It starts from
                            // "0" and uses Global.dbFilePath instead of a metrics config.
                            sqlDBApp[instanceItr] = new App();
                            sqlDBApp[instanceItr].Initialise("MSSQLDB_@" + instances[instanceItr] + "@", "0", 
                                "", null, Global.dbFilePath);
                        }
                        else
                        {
                            Global.log.PrintText("Init :: ERROR in " + instances[instanceItr], Global.NORMAL_LEVEL);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: Init :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                return false;
            }
            // Multiplies the global interval by 1000; for example, 60 becomes 60000.
            AppPollInterval = Global.pollInterval * 1000;

            return true;
        }

        /// <summary>
        /// Each branch catches its own exceptions and logs them, so a failure in one step still
        /// lets a file be written for that instance. An exception outside those branches ends the
        /// pass for all remaining instances.
        /// </summary>
        public void CollectData()
        {
            try
            {
                int sqlStatus = 0;
                String strjson = "";
                instanceNumber = 0;
                while (instanceNumber < instanceCount)
                {
                    Global.log.PrintText("Current instance: " + instances[instanceNumber], Global.NORMAL_LEVEL);
                    // The comparison is case-sensitive: only the exact value TRUE collects data,
                    // and any other value is logged and skipped.
                    string monitorActivated = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONITORACTIVATED");
                    if (monitorActivated.Equals("TRUE"))
                    {
                        Dictionary<String, Object> perfmonHT = null;
                        strjson = "";
                        sqlStatus = 0;

                        // The shared JSON buffer is cleared before each instance.
                        Global.jsonOuter.Clear();
                        //Clear last MSSQL
                        mssqlGroupMetrics.Clear();
                        string isRemote = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "isRemote");
                        // The remote flag is matched case-insensitively, so "True" and "TRUE" both
                        // select the remote path.
                        if (!string.IsNullOrEmpty(isRemote) && isRemote.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("SQL :: CollectData :: isRemote true for instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            try
                            {
                                Dictionary<String, Object> dic = null;
                                List<string> errList = null;
                                //Check SQLRemote Obj
                                if (sqlRemoteObj[instanceNumber] == null)
                                {
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: initialising object for remote instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                                    sqlRemoteObj[instanceNumber] = new SQLRemote(instances[instanceNumber]);
                                }
                                else
                                {
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlRemoteObj already initialised", Global.NORMAL_LEVEL);
                                }
                                // SQLRemote returns the status and fills dic and errList through
                                // ref. A status of -1 is not recorded.
                                sqlStatus = sqlRemoteObj[instanceNumber].CollectData(ref dic, ref errList);

                                // Only ST is set on the remote path; SAST, SBST and EC stay
                                // absent, so they are missing from that instance's SQL group.
                                if (sqlStatus != -1)
                                {
                                    mssqlGroupMetrics.Add("ST", sqlStatus);
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlStatus is " + sqlStatus.ToString(), Global.NORMAL_LEVEL);
                                }
                                else
                                    Global.log.PrintText("SQL :: CollectData :: Remote :: sqlStatus is -1", Global.NORMAL_LEVEL);
                                //Add dc errors
                                if (dic != null)
                                {
                                    perfmonHT = dic;
                                }
                                // Remote collection errors are stored under "Perfmon", the same
                                // key the local path uses.
                                if (errList != null && errList.Count > 0)
                                    sqlApp[instanceNumber].DCErrors.Add("Perfmon", errList);
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQL :: CollectData :: Remote :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            try
                            {
                                // GetStatus also records ST, EC, SAST and SBST. Counters are read
                                // only when the status is neither 0, the value GetStatus records
                                // error code 10002 for, nor -1, which means a service check threw.
                                sqlStatus = GetStatus(instances[instanceNumber]);
                                Global.log.PrintText("SQL :: CollectData :: sqlStatus is " + sqlStatus, Global.NORMAL_LEVEL);
                                if (sqlStatus != 0 && sqlStatus != -1)
                                {
                                    // Order matters: Start, then RecordData reads the counters,
                                    // Export serialises them, and ResetData clears them so the
                                    // next poll starts fresh.
                                    sqlService[instanceNumber].Start(sqlApp[instanceNumber].config);
                                    sqlService[instanceNumber].RecordData();        //Read counters
                                    String strPerfmonData = sqlService[instanceNumber].Export();
                                    sqlService[instanceNumber].ResetData(); //Reset the counters for next retrieval

                                    //Collect Cluster Information
                                    if (!string.IsNullOrEmpty(strPerfmonData))
                                    {
                                        // Exported counter JSON is parsed to a Hashtable and
                                        // converted to a Dictionary. Counter errors extracted from
                                        // it are stored under "Perfmon".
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
                                                Global.log.PrintText("CollectData :: SQL Cluster Data is null!!!", Global.NORMAL_LEVEL);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQL :: CollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            }
                        }
                        // Repeats the down test. On the remote path, a status of 0 or -1 also
                        // reaches the down branch below.
                        if (sqlStatus != 0 && sqlStatus != -1)
                        {
                            if (perfmonHT != null)
                            {
                                try
                                {
                                    Global.log.PrintText("SQL collect data :: updating databases", Global.NORMAL_LEVEL);
                                    //Update database metrics
                                    if (perfmonHT.ContainsKey("DATABASES"))
                                    {
                                        //Re-read only if the file is changed
                                        if (sqlConfigInfoHash[instanceNumber] == null || Util.IsFileUpdated(Global.binAppDir + sqlConfigInfoFile[instanceNumber], 300))
                                        {
                                            Global.log.PrintText("SQL collect data :: ID config file updated - " + sqlConfigInfoFile[instanceNumber], Global.NORMAL_LEVEL);
                                            //ID config changed
                                            sqlConfigInfoHash[instanceNumber] = Util.ReadConfigFile(sqlConfigInfoFile[instanceNumber]);
                                        }
                                        // UpdateDatabases returns null when there is no usable
                                        // config or when it fails; the raw DATABASES map is then
                                        // kept unchanged.
                                        Dictionary<String, Object> updatedDBMetrics = UpdateDatabases(perfmonHT["DATABASES"] as Dictionary<String, Object>, sqlConfigInfoHash[instanceNumber]);
                                        if (updatedDBMetrics != null)
                                            perfmonHT["DATABASES"] = updatedDBMetrics;
                                        Global.log.PrintText("SQL collect data :: databases updated", Global.NORMAL_LEVEL);
                                    }
                                    //Add dc errors
                                    perfmonHT.Add("DCError", sqlApp[instanceNumber].DCErrors);
                                    Global.log.PrintText("SQL collect data :: dc errors added", Global.NORMAL_LEVEL);
                                    //Add Version to status
                                    Dictionary<String, Object> sqlGroup;
                                    // Reuses the SQL group from the counter data when present;
                                    // otherwise a new group is made and stored under "SQL" below.
                                    if (perfmonHT.ContainsKey("SQL"))
                                    {
                                        Global.log.PrintText("SQLCollectData :: Adding version and status .....", Global.DEBUG_LEVEL);
                                        sqlGroup = perfmonHT["SQL"] as Dictionary<String, Object>;
                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQL collect data :: new sql group", Global.DEBUG_LEVEL);
                                        sqlGroup = new Dictionary<String, Object>();
                                    }
                                    Global.log.PrintText("SQL collect data :: adding version", Global.DEBUG_LEVEL);
                                    string mssqlVersion = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "VERSION");
                                    if (mssqlVersion != null)
                                    {
                                        sqlGroup.Add("Version", mssqlVersion);
                                    }
                                    Global.log.PrintText("SQL collect data :: adding pn", Global.DEBUG_LEVEL);
                                    //Add Name
                                    string productName = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "PRODUCTNAME");
                                    if (productName != null)
                                    {
                                        sqlGroup.Add("pn", productName);
                                    }
                                    Global.log.PrintText("SQL collect data :: adding status", Global.DEBUG_LEVEL);
                                    // Copies only the status values that exist. The remote path
                                    // supplies ST alone, and a failed local check supplies none.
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
                                    Global.log.PrintText("SQL collect data :: status added", Global.DEBUG_LEVEL);
                                    perfmonHT["SQL"] = sqlGroup;
                                    Global.log.PrintText("SQL collect data :: adding mid", Global.DEBUG_LEVEL);
                                    //Add monkey
                                    if(!perfmonHT.ContainsKey("mid") || perfmonHT["mid"] == null)
                                        perfmonHT["mid"] = DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY");
                                    // If any step above throws, strjson stays empty, and that
                                    // empty string is what gets written.
                                    strjson = JSONFormatter.Instance.ToJSON(perfmonHT);
                                    Global.log.PrintText("CollectData :: strjson - " + strjson, Global.DEBUG_LEVEL);
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("SQL :: CollectData :: updating perfmonHT - Exception - " + e.Message, Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("CollectData :: perfmonHT is null!!!", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            // Down or unknown: writes a smaller document. On the local path it
                            // already holds ST, EC, SAST and SBST from GetStatus unless the check
                            // threw, and Version, mid and DCError are added to it here.
                            Global.log.PrintText("SQLCollectData :: status down :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            mssqlGroupMetrics.Add("Version", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "VERSION"));
                            mssqlGroupMetrics.Add("mid", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY"));
                            mssqlGroupMetrics.Add("DCError", sqlApp[instanceNumber].DCErrors);
                            strjson = JSONFormatter.Instance.ToJSON(mssqlGroupMetrics);
                            Global.log.PrintText("CollectData :: strjson - " + strjson, Global.NORMAL_LEVEL);
                        }
                        Global.log.PrintText("CollectData :: update data over", Global.NORMAL_LEVEL);
                        // Every active instance gets a write on each pass, even when strjson is
                        // empty.
                        sqlApp[instanceNumber].WriteFile(strjson, false);
                        Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                        // Clears errors after they were serialised, so they do not carry into the
                        // next pass.
                        sqlApp[instanceNumber].ClearDCErrors();
                        #region " Read SQL DB Data "
                        //Read DB data
                        if (perfmonHT != null && perfmonHT.ContainsKey("DATABASES"))
                        {
                            Dictionary<String, Object> database_info = sqldb.CollectData(instances[instanceNumber], perfmonHT["DATABASES"]  as Dictionary<String, Object>);
                            if (database_info != null)
                            {
                                database_info.Add("mid", DataCollection.GetJSONElementKey("SQLSERVER", instances[instanceNumber], "MONKEY"));
                                // Database data goes through the database App, which splits it by
                                // size under the DATABASES key.
                                sqlDBApp[instanceNumber].SplitDataBasedOnSize(database_info, "DATABASES");
                            }
                        }
                        else
                            Global.log.PrintText("CollectData :: Collect DB Data :: Db data not present", Global.NORMAL_LEVEL);
                        #endregion
                    }
                    else
                    {
                        Global.log.PrintText("CollectData :: " + instances[instanceNumber] + " Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                    }
                    // The index moves on outside the activation check, so inactive instances are
                    // skipped instead of retried.
                    instanceNumber++;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLCollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Stops every counter service; CollectData calls Start again with the instance's config on
        /// its next pass. It indexes arrays created by Init, so Init must have run first.
        /// </summary>
        public void UpdateAppConfig()
        {
            for (int instanceItr = 0; instanceItr < instanceCount; instanceItr++)
            {
                sqlService[instanceItr].Stop();
                Global.log.PrintText("UpdateAppConfig :: Updated conf file for ...... " + instances[instanceItr], Global.NORMAL_LEVEL);
            }
        }
        #endregion

        #region "Private Methods"
        /// <summary>
        /// Filters dataDic through Util.FilterChildDataDic using Global.appChildDataCount and the
        /// config's DATABASES section, then converts file sizes to MB. Returns null when dataDic or
        /// the config is null, the config has no DATABASES section, or a step throws.
        /// </summary>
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
                        Global.log.PrintText("SQL :: UpdateDatabases :: updating dataDic.....", Global.NORMAL_LEVEL);
                        UpdateDatabasesFileSize(ref updatedDic);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabases - Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return updatedDic;
        }

        /// <summary>
        /// Converts LFS, LFUS and DFS in each database entry by dividing by 1024 and rounding to
        /// four places. For example, 2048 becomes 2.0 and 1500 becomes 1.4648 (from 1.46484375).
        /// Values must be strings or boxed doubles; any other boxed type fails the unboxing cast.
        /// The catch then stops converting the remaining databases.
        /// </summary>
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
                                // Strings are parsed with double.Parse in the current culture.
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
                    Global.log.PrintText("UpdateDatabasesFileSize :: updatedDic is null", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabasesFileSize - Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Reads comma-separated lists from two registry values, where empty text or "NULL" in any
        /// case means none. For example, "SQLSERVER,INST1" plus remote "R1" gives three entries,
        /// with R1 at index 2. Returns false, leaving instances unchanged, when both lists are
        /// empty or on an exception.
        /// </summary>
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
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + localInstances, Global.NORMAL_LEVEL);
                    //Get local and remote instances and write to array
                    localInstanceList = localInstances.Split(',');
                    localInstancesCount = localInstanceList.Length;
                    
                }
                if (!string.IsNullOrEmpty(remoteInstances) && !string.Equals(remoteInstances, "NULL", StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + remoteInstances, Global.NORMAL_LEVEL);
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

                    Global.log.PrintText("GetSQLInstances :: OverallInstances - " + String.Join(" ", instances), Global.NORMAL_LEVEL);
                    retStatus = true;
                }
                else
                {
                    Global.log.PrintText("GetSQLInstances :: No SQL Instances found!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLInstances :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return retStatus;
        }

        /// <summary>
        /// Maps an instance name to its engine service: "SQLSERVER" to MSSQLSERVER, "_SQLSERVER" to
        /// MSSQL$SQLSERVER, and any other name to MSSQL$ plus the name. Returns 0 if the check
        /// throws, because the exception is caught here.
        /// </summary>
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
                Global.log.PrintText("SQL :: GetOverallStatus :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return sqlStatus;
        }

        /// <summary>
        /// Checks the engine, agent and browser services. Only an exception from the agent or
        /// browser check yields -1, since GetOverallStatus catches its own exceptions. On -1
        /// nothing is recorded. Otherwise ST, EC (10002 when the status is 0, "-" otherwise), SAST
        /// and SBST are added with Add, so mssqlGroupMetrics must have been cleared first.
        /// </summary>
        private int GetStatus(string instance)
        {
            int sqlStatus = 0;
            int sqlbrowserRunning = 0;
            int sqlagentStatus = 0;

            try
            {
                string strSqlAgent;
                // The default instance's agent service is SQLSERVERAGENT; named instances use
                // SQLAgent$ plus the name, with "_SQLSERVER" mapped to SQLAgent$SQLSERVER.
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
                Global.log.PrintText("SQLGetStatus :: " + e.ToString(), Global.NORMAL_LEVEL);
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

        /// <summary>
        /// Runs SQLCluster.ps1 for the instance and reads its output file. It adds the parsed data
        /// to Global.sqlClusterInfo and returns it. Returns null when the instance is empty, the
        /// file is missing or a step throws, including Add on an instance already in the cache.
        /// </summary>
        private Hashtable GetSQLClusterData(string instance)
        {
            try
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    Global.log.PrintText("GetSQLClusterData :: Going to collect cluster Data....." + instance, Global.NORMAL_LEVEL);
                    // The instance goes in double quotes, the data folder in single quotes, then
                    // the timeout. For example, INST1 gives "INST1" '<monDir>bin\data' <timeout>.
                    string strArgs = "\"" + instance + "\" '" + Global.monDir + "bin\\data' " + Global.scriptTimeout;
                    string err = string.Empty;
                    string output = Script.ScriptUtil.ExecuteScript(Global.scriptDir + "SQLCluster.ps1", strArgs, null, ref err);
                    Global.log.PrintText("GetSQLClusterData :: script output - " + output, Global.NORMAL_LEVEL);
                    if (!string.IsNullOrEmpty(err))
                        sqlApp[instanceNumber].DCErrors.Add("SQLCluster.ps1", err);
                    string op_filename = Global.scriptOutputDir + "SQLCluster_" + instance + ".txt";

                    if (File.Exists(op_filename))
                    {
                        string jsonOutput = File.ReadAllText(op_filename);
                        Global.log.PrintText("GetSQLClusterData :: cluster data - " + jsonOutput, Global.DEBUG_LEVEL);
                        // The file is deleted once read, so a later run cannot pick up old output.
                        File.Delete(op_filename);
                        Global.sqlClusterInfo.Add(instance, JSONFormatter.Instance.ToObject(jsonOutput) as Hashtable);
                        // The JSON is parsed a second time, so the cached table and the returned
                        // one are separate objects.
                        return JSONFormatter.Instance.ToObject(jsonOutput) as Hashtable;
                    }
                    else
                    {
                        Global.log.PrintText("GetSQLClusterData :: Error :: Output file not found......" + instance, Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("GetSQLClusterData :: instance is NULL!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLClusterData :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }
        #endregion
    }
}
