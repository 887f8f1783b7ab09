/*
 * Monitors SQL Server availability groups listed as SQLAG elements in the loaded configuration.
 * Init builds, for each group, an App, a SQLUtil and a perfmon service, stored in parallel arrays
 * that share one index. Each CollectData pass walks those arrays. For every monitored group it
 * runs any pending child discovery, queries group, replica and database data, merges perfmon
 * counters filtered to that group, and writes one JSON record. While an instance is up and
 * SendAGConfig is TRUE, a background thread writes a per-group config file whenever the config
 * JSON changes. The static DiscoverSQLAGWithChild scans local instances and writes
 * AGDiscovery.txt.
 */
using GalreTix.APPInterfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.IO;
using PerfMonitor.Services;

using static GalreTix.DataCollection;

namespace GalreTix.Apps
{
    class SQLAG : IAPPMonitor
    {
        /// <summary>
        /// Lists every replica of one group together with its current role. The literal AG_NAME is
        /// replaced by the group name, with quotes doubled, in DiscoverSQLAGChild before the query
        /// runs. The three column aliases must match replicaMetric.
        /// </summary>
        const string replicaQuery = @"select ar.replica_server_name as ReplicaName, ars.role_desc as ReplicaRole,ag.name as AGName from sys.availability_groups ag
        inner join sys.availability_replicas ar on ag.group_id = ar.group_id
        inner join sys.dm_hadr_availability_replica_states ars on ar.group_id = ars.group_id and ar.replica_id = ars.replica_id
        where ag.name = 'AG_NAME'";

        const string databaseQuery = @"select drcs.database_name as DBName
        from sys.availability_replicas ar
        join sys.dm_hadr_database_replica_cluster_states drcs on (ar.replica_id = drcs.replica_id)
        join sys.dm_hadr_database_replica_states drs on (drcs.replica_id = drs.replica_id and drcs.group_database_id = drs.group_database_id)
        where ar.replica_server_name = @@SERVERNAME and drs.group_id = (select group_id from sys.availability_groups where name = 'AG_NAME');";

        public string monitorType { get; set; }
        /// <summary>
        /// Loop flag for ConfigOnChange. Only CheckAndStartConfigThread sets it to true.
        /// StopConfigThread clears it, and so does an exception inside the loop. Either way the
        /// thread ends at the next check of the while condition.
        /// </summary>
        private bool runConfigOnchange = false;
        /// <summary>
        /// Folder where ConfigOnChange writes one change file per group. The constructor creates it
        /// when it is missing.
        /// </summary>
        private string clusterOnChangeDir;
        /// <summary>
        /// Milliseconds between polls, set by Init from Global.pollInterval, which is given in
        /// seconds.
        /// </summary>
        public int AppPollInterval { get; set; }

        public DateTime lastAppDCTime { get; set; }
        /// <summary>
        /// Static, so the count from the latest Init, or the zero set by any constructor, bounds
        /// the loops of every SQLAG object and of the config thread.
        /// </summary>
        private static int agCount = 0;
        /// <summary>
        /// Element names collected by GetSqlAGNames. Each is expected in the form instance@group:
        /// the code takes the text after the first '@' as the group name, and
        /// ConnectAndDiscoverSQLAGChild rebuilds the key the same way.
        /// </summary>
        private static List<string> agElement;

        /// <summary>
        /// Parallel arrays with one slot per entry of agElement at the same index. Init sizes and
        /// fills them, and CollectData, ConfigOnChange and UpdateAppConfig index them with the same
        /// counter.
        /// </summary>
        private static App[] sqlAGApp;
        private static SQLUtil[] sqlUtil;
        /// <summary>
        /// One perfmon service per group at the same index. Unlike the arrays above it belongs to
        /// each object, but it is still sized from the shared agCount.
        /// </summary>
        private IPerformanceMonitorService[] SqlAGService;
        
        /// <summary>
        /// Cache of database names. It maps instance name to a dictionary from group name to a
        /// List&lt;string&gt; of databases. UpdateSQLAGDatabaseDict fills it, and CollectData uses
        /// it to keep only that group's entries from the perfmon database counters.
        /// </summary>
        public static Dictionary<string, object> databaseDict = new Dictionary<string, object>();

        /// <summary>
        /// Per-group info file names handed to Util.MapIds, built in Init as "SQLAG_" + element +
        /// "_ID.info".
        /// </summary>
        internal static string[] agConfigInfoFile;

        /// <summary>
        /// Placeholder replaced by the group name. It is replaced in the child discovery queries
        /// here, and it is also handed to SQLUtil through the replace dictionary built in Init.
        /// </summary>
        static string toReplace = "AG_NAME";
        /// <summary>
        /// Instance discovery query used for major version 14 or higher. _INSTANCE_ is replaced by
        /// the instance name as a string literal, and role_desc becomes the text TRUE or FALSE in
        /// IsPrimary. Only rows for the local server's replica are returned.
        /// </summary>
        static string discoveryQuery = "SELECT '_INSTANCE_' as Instance, CASE WHEN role_desc = 'PRIMARY' THEN 'TRUE' WHEN role_desc = 'SECONDARY' THEN 'FALSE' ELSE NULL END as IsPrimary, cluster_type_desc as CTD, cluster_name as CN, name as AGN, replica_server_name as RSN, join_state_desc as JSD from sys.dm_hadr_cluster, sys.availability_groups a inner join sys.dm_hadr_availability_replica_cluster_states b on b.group_id = a.group_id inner join sys.dm_hadr_availability_replica_states c on (c.group_id = b.group_id  and b.replica_id = c.replica_id) where replica_server_name = @@servername;";
        /// <summary>
        /// Same query used for major versions 11 through 13. It does not read cluster_type_desc and
        /// always reports CTD as the literal 'wsfc'.
        /// </summary>
        static string discoveryQueryWithDefaultCTD = "SELECT '_INSTANCE_' as Instance, CASE WHEN role_desc = 'PRIMARY' THEN 'TRUE' WHEN role_desc = 'SECONDARY' THEN 'FALSE' ELSE NULL END as IsPrimary, 'wsfc' as CTD, cluster_name as CN, name as AGN, replica_server_name as RSN, join_state_desc as JSD from sys.dm_hadr_cluster, sys.availability_groups a inner join sys.dm_hadr_availability_replica_cluster_states b on b.group_id = a.group_id inner join sys.dm_hadr_availability_replica_states c on ( c.group_id = b.group_id and b.replica_id = c.replica_id ) where replica_server_name = @@servername;";

        /// <summary>
        /// Column lists passed to ConnectAndExecuteQuery. Each list must match the aliases of the
        /// query it goes with.
        /// </summary>
        static List<string> discMetric = new List<string> { "AGN", "RSN", "JSD", "CTD", "CN", "IsPrimary", "Instance" };
        static List<string> replicaMetric = new List<string> { "ReplicaName", "ReplicaRole", "AGName" };
        static List<string> databaseMetric = new List<string> { "DBName" };

        /// <summary>
        /// Child discovery table keyed "Replica" and "Database", each entry holding its query text
        /// and column list. DiscoverSQLAGChild runs every entry, or only the one named by
        /// childName, and the key also becomes part of the output file name.
        /// </summary>
        static Dictionary<string, Dictionary<string, object>> childDiscoveryQueries = new Dictionary<string, Dictionary<string, object>>() {
            {"Replica" , new Dictionary<string, object>() { {"Query", replicaQuery.ToString() }, { "Metric", replicaMetric } } },
            {"Database" , new Dictionary<string, object>() { {"Query", databaseQuery.ToString() }, { "Metric", databaseMetric } } }
        };

        /// <summary>
        /// Thread running ConfigOnChange. CheckAndStartConfigThread replaces it whenever it is null
        /// or no longer unstarted, running or waiting.
        /// </summary>
        private Thread configOnChangeThread = null;

        public SQLAG()
        {
            // Zeroes the shared group count, so the collection loops do nothing until Init runs
            // again.
            agCount = 0;
            try
            {
                runConfigOnchange = false;
                // The path is joined by plain concatenation, so Global.monDir must end with a
                // backslash. Any I/O failure below is only logged, and the object is still built.
                clusterOnChangeDir = Global.monDir + "bin\\ClusterData\\";

                if (!Directory.Exists(clusterOnChangeDir))
                {
                    Global.log.PrintText($"GetSQLAG :: Going to create Cluster data directory.....", Global.NORMAL_LEVEL);
                    Directory.CreateDirectory(clusterOnChangeDir);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText($"GetSQLAG :: Exception - {ex.Message}", Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Builds the per-group state from the configuration and must run before CollectData,
        /// ConfigOnChange or UpdateAppConfig, which index the arrays it fills. It returns false on
        /// an exception, or at the first element that has no LastCreatedJSONNum. When GetSqlAGNames
        /// returns false, the loop is skipped and only the poll interval is set.
        /// </summary>
        public bool Init()
        {
            // Collects each group's ID in order. Every element without an ID returns before
            // adding, so sysclassNameList[index] always lines up with the array index used at
            // Initialise.
            List<string> sysclassNameList = new List<string>();
            
            try
            {
                Global.log.PrintText($"GetSQLAG :: inside init()", Global.NORMAL_LEVEL);

                if (GetSqlAGNames())
                {
                    // Arrays are recreated on every Init, so anything built by an earlier call is
                    // replaced.
                    agCount = agElement.Count;
                    sqlAGApp = new App[agCount];
                    sqlUtil = new SQLUtil[agCount];
                    SqlAGService = new IPerformanceMonitorService[agCount];
                    agConfigInfoFile = new string[agCount];

                    for (int index = 0; index < agCount; index++)
                    {
                        sqlAGApp[index] = new App();

                        // create perfmon service object
                        SqlAGService[index] = new PerformanceMonitorService();

                        sqlAGApp[index].instanceName = GetJSONElementKey("SQLAG", agElement[index], "InstanceName");

                        Global.log.PrintText($"SQLAG :: Perfmon Services {agElement[index]}", Global.NORMAL_LEVEL);

                        // This value becomes the second argument to Initialise. An empty value
                        // ends Init with false.
                        string lastcreatedID = GetJSONElementKey("SQLAG", agElement[index], "LastCreatedJSONNum");

                        // Get the Replica Name
                        sqlAGApp[index].repName = GetJSONElementKey("SQLAG", agElement[index], "ReplicaName");

                        // Maps AG_NAME to the group name for SQLUtil. For example, the element
                        // "PROD@Sales" gives "Sales", and Split('@')[1] throws when the name has
                        // no '@'.
                        Dictionary<string, string> replaceDict = new Dictionary<string, string>();
                        replaceDict.Add(toReplace, agElement[index].Split('@')[1]);

                        // SQLUtil is built with the instance name, the query file SQLAGQueries.xml
                        // and the replacement map, and CollectData and ConfigOnChange reuse it for
                        // every query on this group.
                        sqlUtil[index] = new SQLUtil(sqlAGApp[index].instanceName, "SQLAGQueries.xml", replaceDict);

                        if (!String.IsNullOrEmpty(lastcreatedID))
                        {
                            sysclassNameList.Add(lastcreatedID);
                            Dictionary<string, string> attributeToFind = new Dictionary<string, string>();
                            // Picks the value stored under "[0]" from the instance name.
                            // "SQLSERVER" gives "SQLServer", "_SQLSERVER" gives "MSSQL$SQLSERVER",
                            // and any other name, for example "PROD", gives "MSSQL$PROD".
                            if (sqlAGApp[index].instanceName.Equals("SQLSERVER"))
                            {
                                Global.log.PrintText($"SQLAG :: Init :: Current instance: {sqlAGApp[index].instanceName} - Default Instance", Global.NORMAL_LEVEL);
                                attributeToFind["[0]"] = "SQLServer";
                            }
                            else
                            {
                                Global.log.PrintText($"SQLAG :: Init :: Current instance: {sqlAGApp[index].instanceName} - Named Instance", Global.NORMAL_LEVEL);
                                if (sqlAGApp[index].instanceName.Equals("_SQLSERVER"))
                                {
                                    attributeToFind["[0]"] = "MSSQL$SQLSERVER";
                                }
                                else
                                {
                                    attributeToFind["[0]"] = "MSSQL$" + sqlAGApp[index].instanceName;
                                }
                            }
                            attributeToFind["[1]"] = "SQLAG_" + agElement[index].ToString() + "__ID";
                            agConfigInfoFile[index] = "SQLAG_" + agElement[index] + "_ID.info";
                            // Initialise uses the group-based name, for example "SQLAG_Sales", and
                            // SQLAGMetricsConfig.xml. Afterwards the App's config is what
                            // CollectData hands to the perfmon service's Start.
                            sqlAGApp[index].Initialise("SQLAG_" + agElement[index].Split('@')[1], sysclassNameList[index], "SQLAGMetricsConfig.xml", attributeToFind, Global.dbFilePath);
                        }
                        else
                        {
                            Global.log.PrintText($"SQLAG :: Init :: ERROR in {agElement[index].Split('@')[1]}{sqlAGApp[index].instanceName}", Global.NORMAL_LEVEL);
                            return false;
                        }

                    }
                }
                
            }
            catch (Exception e)
            {
                Global.log.PrintText($"GetSQLAG :: Init :: Exception - {e.Message}", Global.NORMAL_LEVEL);
                return false;
            }
            // Converts seconds to milliseconds; for example, 60 becomes 60000. This is reached
            // only on the paths that return true.
            AppPollInterval = Global.pollInterval * 1000;
            return true;
        }

        /// <summary>
        /// One polling pass over every group. Per group it runs pending discovery, and for
        /// monitored groups whose instance is up it refreshes the database cache, collects SQL data
        /// and merges perfmon data. It then writes the record and closes that group's connection.
        /// An exception outside the inner try blocks ends the pass for all remaining groups.
        /// </summary>
        public void CollectData()
        {
            // Becomes true once any monitored group's instance status is neither 0 nor -1. If it
            // stays false, the config thread is stopped at the end of the pass.
            bool anyAGOnline = false;

            try
            {
                // collect perfmon data
                Dictionary<string, object> perfmonData = new Dictionary<string, object>();

                for (int index = 0; index < agCount; index++)
                {
                    // Set only from the AG_Replica result. It stays empty when SendAGConfig is not
                    // TRUE, when the instance is down, or when the replica is missing, and in
                    // those cases no IDs are mapped.
                    string replicaRole = string.Empty;

                    // The record written for this group; every key added below lands in its JSON.
                    Dictionary<string, object> dbDCData = new Dictionary<string, object>();
                    Dictionary<string, object> resultData = new Dictionary<string, object>();
                    List<string> colToIgnore = new List<string>();

                    Global.log.PrintHeader($"SQLAG :: CollectData :: Current SQLAG :: {agElement[index]}", Global.NORMAL_LEVEL);
                    // When this flag is TRUE, full child discovery runs once:
                    // ConnectAndDiscoverSQLAGChild then sets the flag to FALSE. Discovery is
                    // skipped while Global.skipDC is set.
                    string ischildDiscover = GetJSONElementKey("SQLAG", agElement[index], "IsChildDiscover");
                    Global.log.PrintText($"SQLAG :: CollectData :: ischildDiscover - {ischildDiscover}", Global.NORMAL_LEVEL);

                    if (ischildDiscover.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) && !Global.skipDC)
                    {
                        Global.log.PrintText("SQLAG :: CollectData :: going to start ConnectAndDiscoverSQLAGChild :: ischilddiscover - true", Global.NORMAL_LEVEL);
                        ConnectAndDiscoverSQLAGChild(sqlAGApp[index].instanceName, agElement[index].Split('@')[1], sqlUtil[index]);
                    }

                    string monitorActivated = GetJSONElementKey("SQLAG", agElement[index], "MONITORACTIVATED");
                    if (monitorActivated.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Global.log.PrintText($"SQLAG :: CollectData :: getting sql connection", Global.NORMAL_LEVEL);
                        // One connection per group per pass, shared by the database refresh and
                        // ConnectAndCollectData and closed after the record is written. A null
                        // result is only logged, and the callees then receive null.
                        SqlConnection sqlCon = sqlUtil[index].GetSQLConnection();

                        if (sqlCon != null)
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: sqlCon opened successfully", Global.NORMAL_LEVEL);
                        }
                        else
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: sqlCon is null", Global.NORMAL_LEVEL);
                        }

                        Global.log.PrintText($"SQLAG :: CollectData :: monitorActivated - TRUE", Global.NORMAL_LEVEL);
                        string sendAGConfig = GetJSONElementKey("SQLAG", agElement[index], "SendAGConfig");
                        // Only status values other than 0 and -1 lead into the collection below.
                        // Any other value still produces a record that holds the status under ST.
                        int sqlStatus = SQLMonitor.GetOverallStatus(sqlAGApp[index].instanceName);

                        if (sqlStatus != 0 && sqlStatus != -1)
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: sql status active", Global.NORMAL_LEVEL);
                            anyAGOnline = true;

                            // Refreshes the database list only when the cache has no entry for
                            // this instance or this group. On the first pass after start the cache
                            // is empty, so the list is fetched once and then reused.
                            if ((databaseDict.Count < 0 || !databaseDict.ContainsKey(sqlAGApp[index].instanceName) || ! (databaseDict[sqlAGApp[index].instanceName] as Dictionary<string, object>).ContainsKey(agElement[index].Split('@')[1]) ))
                            {
                                Global.log.PrintText($"SQLAG :: CollectData :: Updating DB List for - {agElement[index].Split('@')[1]}", Global.NORMAL_LEVEL);
                                // Naming the "Database" child forces the query even when its
                                // discovery file exists, and it refreshes only the cache, never
                                // the file.
                                ConnectAndDiscoverSQLAGChild(sqlAGApp[index].instanceName, agElement[index].Split('@')[1], sqlUtil[index], "Database", sqlCon);
                            }

                            // The exact, case-sensitive text "TRUE" is required here, unlike the
                            // case-insensitive checks of the other flags above.
                            if (sendAGConfig.Equals("TRUE"))
                            {
                                Global.log.PrintText($"SQLAG :: CollectData :: going to CheckAndStartConfigThread", Global.NORMAL_LEVEL);
                                // Called on every pass, but it starts a thread only when none is
                                // alive, so repeated calls reuse the running one.
                                CheckAndStartConfigThread();
                                Global.log.PrintText($"SQLAG :: CollectData :: SendAgConfig is TRUE", Global.NORMAL_LEVEL);
                                // Passes false where ConfigOnChange passes true, and reuses the
                                // open connection. Any items that fail are listed in colToIgnore.
                                sqlUtil[index].ConnectAndCollectData(ref resultData, ref colToIgnore, false, null, sqlCon);
                                // The failure list travels in the record under DCError and is
                                // cleared by ClearDCErrors after the write.
                                sqlAGApp[index].DCErrors.Add("Exceptions", colToIgnore);

                                try
                                {
                                    // Check and add Query Data
                                    if (resultData != null && resultData.ContainsKey("AG_Details"))
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: adding queryData - AG_Details", Global.NORMAL_LEVEL);
                                        try 
                                        { 
                                            // Starts AG_Details from the query result, then folds
                                            // in the replica and database counts that feed the
                                            // status thresholds.
                                            Dictionary<string, object> mergedDic = Util.MergeDictionaries((resultData["AG_Details"] as Dictionary<string, object>), null);
                                            
                                            // Rep and Db count is used for status threshold evaluation
                                            if (resultData.ContainsKey("AG_REP_COUNT") && resultData["AG_REP_COUNT"] != null)
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: AG_REP_COUNT", Global.NORMAL_LEVEL);
                                                mergedDic = Util.MergeDictionaries(mergedDic, resultData["AG_REP_COUNT"] as Dictionary<string, object>);
                                            }

                                            if (resultData.ContainsKey("AG_DB_COUNT") && resultData["AG_DB_COUNT"] != null)
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: AG_DB_COUNT", Global.NORMAL_LEVEL);
                                                mergedDic = Util.MergeDictionaries(mergedDic, resultData["AG_DB_COUNT"] as Dictionary<string, object>);
                                            }

                                            // When the merge yields null, AG_Details is left out
                                            // here, though the perfmon step below can still add it
                                            // from counters alone.
                                            if (mergedDic != null)
                                            {
                                                dbDCData.Add("AG_Details", mergedDic);
                                            }
                                            else
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: mergedDic is null", Global.NORMAL_LEVEL);
                                            }
                                        }
                                        catch(Exception ex)
                                        {
                                            Global.log.PrintText($"SQLAG :: CollectData :: Exception - AG_Details merging :: Message - {ex.Message}", Global.NORMAL_LEVEL);
                                        }
                                    }

                                    // Check and add Query Data
                                    if (resultData != null && resultData.ContainsKey("AG_Replica"))
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: processing AG_Replica", Global.NORMAL_LEVEL);
                                        // Add ReplicaRole to the Discovery Data
                                        var replicaData = resultData["AG_Replica"] as Dictionary<string, object>;
                                        Global.log.PrintText($"SQLAG :: CollectData :: Replica - {sqlAGApp[index].repName}", Global.NORMAL_LEVEL);

                                        if (replicaData.ContainsKey(sqlAGApp[index].repName))
                                        {
                                            var repDetails = replicaData[sqlAGApp[index].repName] as Dictionary<string, object>;
                                            if (repDetails.ContainsKey("Rd"))
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: Replica Role - {replicaRole}", Global.NORMAL_LEVEL);
                                                replicaRole = repDetails["Rd"].ToString();
                                            }
                                            dbDCData.Add("AG_Replica", resultData["AG_Replica"]);

                                            // AG_Databases will be empty for secondary Replica
                                            if (resultData != null && resultData.ContainsKey("AG_Databases"))
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: adding AG_Databases", Global.NORMAL_LEVEL);
                                                dbDCData.Add("AG_Databases", resultData["AG_Databases"]);
                                            }
                                            else
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: AG_Database is empty", Global.NORMAL_LEVEL);                                                
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: data for replica {sqlAGApp[index].repName} is empty", Global.NORMAL_LEVEL);
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Global.log.PrintText($"SQLAG :: CollectData :: Exception - AG_Replica" + e.ToString(), Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                Global.log.PrintText($"SQLAG :: CollectData :: SendAgConfig is False !!!", Global.NORMAL_LEVEL);
                            }


                            // Collect Perfmon data
                            if (!perfmonData.ContainsKey(sqlAGApp[index].instanceName))
                            {
                                Global.log.PrintText($"SQLAG :: CollectData :: collecting perfmon data", Global.NORMAL_LEVEL);
                                SqlAGService[index].Start(sqlAGApp[index].config);
                                SqlAGService[index].RecordData();
                                string sample = SqlAGService[index].Export();
                                // no need to stop perfmondata, but when change in AG adding reset data is needed
                                Global.log.PrintText($"SQLAG :: CollectData :: perfData - {sample}", Global.NORMAL_LEVEL);
                                SqlAGService[index].ResetData();

                                if (!string.IsNullOrEmpty(sample))
                                {
                                    Global.log.PrintText($"SQLAG :: CollectData :: perfData to Dict", Global.NORMAL_LEVEL);
                                    // Only a sample that parses to a Hashtable is stored.
                                    // Otherwise nothing is stored, and the merge below is skipped
                                    // for every group on this instance in this pass.
                                    if (JSONAdaptor.JSONFormatter.Instance.ToObject(sample) is Hashtable hashTable)
                                    {
                                        Dictionary<string, object> perfDict = Util.HashTableToDictionary(hashTable);
                                        perfmonData.Add(sqlAGApp[index].instanceName, perfDict);
                                        Global.log.PrintText($"SQLAG :: CollectData :: perfDataDict done", Global.NORMAL_LEVEL);
                                    }
                                }
                            }

                            // Collect Perfmon data
                            try
                            {
                                // The sample's SQLAG section is keyed by group name. This group's
                                // counters are merged into AG_Details, or become AG_Details when
                                // the SQL step did not add it.
                                if (perfmonData.ContainsKey(sqlAGApp[index].instanceName) && perfmonData[sqlAGApp[index].instanceName] != null)
                                {
                                    var perfData = perfmonData[sqlAGApp[index].instanceName] as Dictionary<string, object>;

                                    if (perfData.ContainsKey("SQLAG"))
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: perfmon - adding SQLAG", Global.NORMAL_LEVEL);
                                        var AGDetailsPerfDic = perfData["SQLAG"] as Dictionary<string, object>;
                                        if (AGDetailsPerfDic.ContainsKey(agElement[index].Split('@')[1]))
                                        {
                                            var currentAGPerfData = AGDetailsPerfDic[agElement[index].Split('@')[1]] as Dictionary<string, object>;

                                            if (dbDCData.ContainsKey("AG_Details"))
                                            {
                                                var dbmergedDic = (Dictionary<string, object>)dbDCData["AG_Details"];
                                                // Removed before the merged copy is added, because
                                                // Dictionary.Add throws on an existing key.
                                                dbDCData.Remove("AG_Details");
                                                var mergedDict = Util.MergeDictionaries(dbmergedDic, currentAGPerfData);

                                                if (mergedDict != null)
                                                {
                                                   dbDCData.Add("AG_Details", mergedDict);
                                                }
                                                else
                                                {
                                                    Global.log.PrintText($"SQLAG :: CollectData :: merging AG_Details - mergedDict is null", Global.NORMAL_LEVEL);
                                                }
                                            }
                                            else
                                            {
                                                dbDCData.Add("AG_Details", currentAGPerfData);
                                            }
                                        }
                                        
                                    }
                                    else
                                    {
                                        Global.log.PrintText($"GetSQLAG :: SQLAG key not found", Global.NORMAL_LEVEL);
                                    }

                                    // Add database dictionary for current instance
                                    if (databaseDict.ContainsKey(sqlAGApp[index].instanceName))
                                    {
                                        var currentDatabaseList = databaseDict[sqlAGApp[index].instanceName] as Dictionary<string, object>;
                                        if (currentDatabaseList != null && currentDatabaseList.ContainsKey(agElement[index].Split('@')[1]))
                                        {
                                            // Keeps only the database counters whose keys are in
                                            // this group's cached list. Without a cached list, no
                                            // database counters are sent for the group.
                                            if (perfData.ContainsKey("AG_Databases_Perf"))
                                            {
                                                Global.log.PrintText($"SQLAG :: CollectData :: perfmon - adding AG_Databases_Perf", Global.NORMAL_LEVEL);
                                                var agDatabasePerfDic = returnFilteredDictKeys(perfData["AG_Databases_Perf"] as Dictionary<string, object>, currentDatabaseList[agElement[index].Split('@')[1]] as List<string>);
                                                dbDCData.Add("AG_Databases_Perf", agDatabasePerfDic);
                                            }
                                            else
                                            {
                                                Global.log.PrintText($"GetSQLAG :: AGDatabases key not found", Global.NORMAL_LEVEL);
                                            }
                                        }
                                        else
                                        {
                                            Global.log.PrintText($"GetSQLAG :: Databases List empty for :: {agElement[index].Split('@')[1]}", Global.NORMAL_LEVEL);
                                        }
                                    }

                                    // Replica counter keys are filtered by the text before their
                                    // first ':'. For group "Sales", "Sales:NODE2" is kept and
                                    // "HR:NODE2" is dropped.
                                    if (perfData.ContainsKey("AG_Replica_Perf"))
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: perfmon - adding AG_Replica_Perf", Global.NORMAL_LEVEL);
                                        var agReplicaPerfDic = returnFilteredDictKeys(perfData["AG_Replica_Perf"] as Dictionary<string, object>, null, agElement[index].Split('@')[1]);
                                        dbDCData.Add("AG_Replica_Perf", agReplicaPerfDic);
                                    }
                                    else
                                    {
                                        Global.log.PrintText($"SQLAG :: CollectData :: AGReplicas key not found", Global.NORMAL_LEVEL);
                                    }

                                    // Both keys are read directly, so a sample without them throws
                                    // into the catch below, and the Perfmon error entry is then
                                    // not added.
                                    dbDCData.Add("ErrCode", perfData["ErrCode"]);
                                    dbDCData.Add("Msg", perfData["Msg"]);
                                    sqlAGApp[index].DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(perfData));
                                }
                            }
                            catch (Exception ex)
                            {
                                Global.log.PrintText($"SQLAG :: CollectData :: Exception - perfmon parse error ......" + ex.ToString(), Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: {sqlAGApp[index].instanceName} :: status down ......", Global.NORMAL_LEVEL);
                        }

                        // Adding SQLAG Mid
                        dbDCData.Add("mid", GetJSONElementKey("SQLAG", agElement[index], "MONKEY"));
                        dbDCData.Add("DCError", sqlAGApp[index].DCErrors);

                        string isClustered = string.Empty;
                        // After GetSQLClusterData, the record takes IsClustered, and IA when
                        // present, from the Hashtable in Global.sqlClusterInfo for this instance.
                        SQLUtil.GetSQLClusterData(sqlAGApp[index].instanceName, ref isClustered);

                        if ((Global.sqlClusterInfo.ContainsKey(sqlAGApp[index].instanceName)) && Global.sqlClusterInfo[sqlAGApp[index].instanceName] != null)
                        {
                            dbDCData.Add("IsClustered", (Global.sqlClusterInfo[sqlAGApp[index].instanceName] as Hashtable)["IsClustered"]);
                            if (((Hashtable)Global.sqlClusterInfo[sqlAGApp[index].instanceName]).ContainsKey("IA"))
                                dbDCData.Add("IA", ((Hashtable)Global.sqlClusterInfo[sqlAGApp[index].instanceName])["IA"]);
                        }
                        else
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: SQL Cluster Data is NULL !!!", Global.NORMAL_LEVEL);
                        }

                        // ST holds the raw status, and ct holds the current milliseconds as a
                        // string.
                        dbDCData.Add("ST", sqlStatus);
                        dbDCData.Add("ct", Util.GetCurrentMillis().ToString());
                        dbDCData.Add("repname", sqlAGApp[index].repName);
                        Global.log.PrintText($"SQLAG :: CollectData :: going to map ids....", Global.NORMAL_LEVEL);

                        // PRIMARY maps IDs with true as the last argument, and SECONDARY uses the
                        // default. Any other role, or an empty one, skips ID mapping entirely.
                        if (!String.IsNullOrEmpty(replicaRole) && replicaRole.Equals("PRIMARY"))
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: replica role - PRIMARY", Global.NORMAL_LEVEL);
                            Util.MapIds(agConfigInfoFile[index], dbDCData, GetJSONElementKey("SQLAG", agElement[index], "MONKEY"), true);
                        }
                        else if (!String.IsNullOrEmpty(replicaRole) && replicaRole.Equals("SECONDARY"))
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: replica role - SECONDARY", Global.NORMAL_LEVEL);
                            Util.MapIds(agConfigInfoFile[index], dbDCData, GetJSONElementKey("SQLAG", agElement[index], "MONKEY"));
                        }

                        string dcvalues = JSONAdaptor.JSONFormatter.Instance.ToJSON(dbDCData);

                        Global.log.PrintText("SQLAG :: CollectData :: DC Json:: " + dcvalues, Global.DEBUG_LEVEL);
                        // The record is written through the App, then the error lists are cleared
                        // so they do not leak into the next pass.
                        sqlAGApp[index].WriteFile(dcvalues);
                        
                        sqlAGApp[index].ClearDCErrors();

                        // The connection is closed last, after discovery, collection and the write
                        // have used it.
                        if (sqlCon != null)
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: closing sqlCon", Global.NORMAL_LEVEL);
                            sqlUtil[index].SQLCloseConnection(sqlCon);
                        } else
                        {
                            Global.log.PrintText($"SQLAG :: CollectData :: sqlCon already closed", Global.NORMAL_LEVEL);
                        } 
                    }
                    else
                    {
                        Global.log.PrintText($"SQLAG :: CollectData :: {agElement[index].Split('@')[1]}Monitor Activated is {monitorActivated}", Global.NORMAL_LEVEL);
                    }
                }

                Global.log.PrintText($"SQLAG :: CollectData :: clearing perfmonData.....", Global.NORMAL_LEVEL);
                perfmonData.Clear();

                // Stops the config thread when no monitored group's instance was up in this pass;
                // StopConfigThread only logs when the thread is already stopped.
                if (!anyAGOnline)
                {
                    StopConfigThread();
                }
            }
            catch (System.Exception e)
            {
                Global.log.PrintText("SQLAG :: CollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Two filter modes. With dbList set and agName null, it keeps the dbList keys present in
        /// the dictionary: ["A","C"] over {A,B} gives {A}. With agName set and dbList null, it
        /// keeps keys whose text before the first ':' equals agName, compared case-sensitively. Any
        /// other combination returns an empty dictionary, and an exception also yields the empty or
        /// partial result.
        /// </summary>
        private Dictionary<string, object> returnFilteredDictKeys(Dictionary<string, object> unFilterDict, List<string> dbList, string agName = null)
        {
            Dictionary<string, object> filterDict = new Dictionary<string, object>();
            
            try
            {
                if(dbList != null && agName == null)
                {
                    foreach (string x in dbList)
                    {
                        if (unFilterDict.ContainsKey(x))
                        {
                            filterDict.Add(x, unFilterDict[x]);
                        }
                    }
                }
                else if (dbList == null && agName != null)
                {
                    foreach (string x in unFilterDict.Keys)
                    {
                        if (agName.Equals(x.Split(':')[0]))
                        {
                            filterDict.Add(x, unFilterDict[x]);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                Global.log.PrintText($"GetSQLAG :: returnFilteredDictKeys :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
            }
            return filterDict;
        }

        /// <summary>
        /// Rebuilds agElement from configJSONObj. It takes the first app named SQLAG that has
        /// Elements, adds each ELEMENTNAME, and stops. It returns true even when nothing is found,
        /// leaving the list empty, and returns false only when an exception is thrown.
        /// </summary>
        public bool GetSqlAGNames()
        {
            ArrayList elmList = null;

            try
            {
                agElement = new List<String>();
                if(configJSONObj != null)
                {
                    foreach (Hashtable apps in configJSONObj)
                    {
                        if (apps.ContainsKey("NAME"))
                        {
                            string appName = (apps["NAME"] as string);
                            Global.log.PrintText($"GetSqlAGNames :: appName - ...." + appName, Global.DEBUG_LEVEL);
                            // A NAME holding null throws here, and the method returns false.
                            if (appName.Equals("SQLAG") && apps.ContainsKey("Elements"))
                            {       
                                elmList = apps["Elements"] as ArrayList;

                                foreach (Hashtable elm in elmList)
                                {
                                    Global.log.PrintText("GetSqlAGNames :: elm[ELEMENTNAME].ToString() - ...." + elm["ELEMENTNAME"].ToString(), Global.DEBUG_LEVEL);
                                    agElement.Add(elm["ELEMENTNAME"].ToString());
                                }
                                break;
                            }
                            else
                            {
                                Global.log.PrintText("GetSqlAGNames :: no AG present....", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("GetSqlAGNames :: AppName is null....", Global.NORMAL_LEVEL);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("GetSqlAGNames :: Exception -  " + ex.ToString(), Global.NORMAL_LEVEL);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops each group's perfmon service and then the config thread. It relies on the arrays
        /// built by Init and on the current agCount.
        /// </summary>
        public void UpdateAppConfig()
        {
            try
            {
                for (int index = 0; index < agCount; index++)
                {
                    SqlAGService[index].Stop();
                }
                StopConfigThread();
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: UpdateAppConfig :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Starts a new ConfigOnChange thread only when none exists, or when the existing one is in
        /// any state other than Unstarted, WaitSleepJoin or Running. For example, a thread that
        /// ended after an exception is Stopped and gets replaced.
        /// </summary>
        private void CheckAndStartConfigThread()
        {
            try
            {
                if (configOnChangeThread == null || (configOnChangeThread.ThreadState != ThreadState.Unstarted && configOnChangeThread.ThreadState != ThreadState.WaitSleepJoin && configOnChangeThread.ThreadState != ThreadState.Running))
                {
                    if (configOnChangeThread != null)
                    {
                        Global.log.PrintText("CollectData :: Going to start config on change thread ..... current state - " + configOnChangeThread.ThreadState, Global.NORMAL_LEVEL);

                    }

                    // Set before Start so that the loop's first check sees true.
                    runConfigOnchange = true;
                    configOnChangeThread = new Thread(ConfigOnChange);
                    configOnChangeThread.Start();
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText($"GetSQLAG :: CollectData() :: StartConfigThread - Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Clears the flag, then waits up to 5000 ms. The loop checks the flag only at the top of
        /// each pass and may be sleeping for most of its 120-second interval, so the join can time
        /// out, and the thread is then aborted.
        /// </summary>
        private void StopConfigThread()
        {
            try
            {
                if (runConfigOnchange)
                {
                    Global.log.PrintText("StopConfigThread :: Going to stop onConfigChange thread!!!", Global.NORMAL_LEVEL);
                    runConfigOnchange = false;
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
            catch (Exception ex)
            {
                Global.log.PrintText("StopConfigThread :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs on the background thread until runConfigOnchange is false. Each pass, for every
        /// group whose MONITORACTIVATED is exactly "TRUE", it collects config data with the true
        /// flag. It keeps only complete results, renames AG_Config to AG_Details and adds mid. It
        /// writes the JSON to the group's change file when it differs from the last one written,
        /// then sleeps out the rest of the 120-second interval.
        /// </summary>
        public void ConfigOnChange()
        {
            // Last written JSON per group, local to this thread. Every newly started thread
            // therefore writes each group's file again on its first pass.
            string[] agConfigData = new string[agCount];
            string currentConfigData = null;
            string fileName = null;
            string interval = "120";
            while (runConfigOnchange)
            {
                try
                {
                    var start = DateTime.Now;
                    for (int index = 0; index < agCount; index++)
                    {
                            string monitAct = GetJSONElementKey("SQLAG", agElement[index], "MONITORACTIVATED");

                            if (monitAct == "TRUE")
                            {
                            Global.log.PrintText($"SQLAG :: ConfigOnChange :: going to collect configOnChange data!!! {agElement[index].Split('@')[1]}", Global.NORMAL_LEVEL);
                            Dictionary<string, object> resultData = new Dictionary<string, object>();
                            List<string> exceptionsCheck = new List<string>();

                            sqlUtil[index].ConnectAndCollectData(ref resultData, ref exceptionsCheck, true);
                            Global.log.PrintText($"SQLAG :: ConfigOnChange :: exceptionsCheck.Count - {exceptionsCheck.Count}", Global.NORMAL_LEVEL);
                            Global.log.PrintText("SQLAG :: ConfigOnChange :: exceptions - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(exceptionsCheck), Global.NORMAL_LEVEL);

                            // A result counts only when no item failed and AG_Config is present;
                            // otherwise the file is left untouched.
                            if ((exceptionsCheck.Count <= 0) && resultData != null && resultData.ContainsKey("AG_Config"))
                            {
                                object tempObj = resultData["AG_Config"];
                                resultData.Remove("AG_Config");
                                resultData.Add("AG_Details", tempObj);

                                resultData.Add("mid", GetJSONElementKey("SQLAG", agElement[index], "MONKEY"));

                                currentConfigData = JSONAdaptor.JSONFormatter.Instance.ToJSON(resultData);
                                
                                Global.log.PrintText($"SQLAG :: ConfigOnChange :: currentConfigData - {currentConfigData}", Global.DEBUG_LEVEL);
                                if (!string.IsNullOrEmpty(currentConfigData))
                                {                                    
                                    // Compared ignoring case, so a change only in letter case is
                                    // not written.
                                    if (string.IsNullOrEmpty(agConfigData[index]) || !string.Equals(currentConfigData, agConfigData[index], StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText($"SQLAG :: ConfigOnChange ::  AGName :: {agElement[index].Split('@')[1]} :: Config change has occured!!! ", Global.NORMAL_LEVEL);
                                        fileName = clusterOnChangeDir + "SQLAG" + "_ConfigOnChange_" + agElement[index].Split('@')[1] + ".txt";

                                        Global.log.PrintText($"SQLAG :: ConfigOnChange :: config file name - {fileName}", Global.NORMAL_LEVEL);
                                        Global.log.PrintText($"SQLAG :: ConfigOnChange :: writing config data - {currentConfigData}", Global.DEBUG_LEVEL);
                                        // UnicodeEncoding(false, false) writes little-endian
                                        // UTF-16 without a byte order mark.
                                        File.WriteAllText(fileName, currentConfigData, new UnicodeEncoding(false, false));
                                        agConfigData[index] = currentConfigData;
                                    }
                                    else
                                    {
                                        Global.log.PrintText($"SQLAG :: ConfigOnChange ::  AGName :: {agElement[index].Split('@')[1]} :: No Config change has occured ", Global.NORMAL_LEVEL);
                            
                                    }
                                }
                            }
                            else
                            {
                                Global.log.PrintText($"SQLAG :: ConfigonChange :: AGName :: {agElement[index].Split('@')[1]} :: Config Data is NULL !!!", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText($"SQLAG :: Config :: Monitored activated : {monitAct}", Global.NORMAL_LEVEL);
                        }
                    }

                    // Sleeps only for the remainder of the interval. A pass of 15 seconds gives
                    // 120 - 15 = 105, so the thread sleeps 105000 ms. A pass longer than 120
                    // seconds starts the next one at once.
                    var timeToDelay = Convert.ToDouble(interval) - (DateTime.Now.Subtract(start).TotalSeconds);
                    if (timeToDelay > 0)
                    {
                        Thread.Sleep(Convert.ToInt32(timeToDelay * 1000));
                    }
                    else
                    {
                        Global.log.PrintText($"SQLAG :: ConfigOnChange :: Error :: timdiff is negative!!!", Global.NORMAL_LEVEL);
                    }

                    Global.log.PrintHeader($"SQLAG :: ConfigOnChange :: Next data Collection Started", Global.NORMAL_LEVEL);

                }
                catch (Exception e)
                {
                    Global.log.PrintText($"GetSQLAG :: ConfigOnChange :: Exception - {e.Message}", Global.NORMAL_LEVEL);
                    // Any exception ends the thread. A later CollectData pass with SendAGConfig
                    // TRUE then finds it Stopped and starts a new one.
                    runConfigOnchange = false;
                }
            }
            Global.log.PrintText($"GetSQLAG :: ConfigOnChange :: terminated peacefully!!!", Global.NORMAL_LEVEL);
        }

        /// <summary>
        /// Static discovery across the instances listed under SQLINSIGHT in
        /// Global.AppConfiguration, keyed by instance name. Remote instances are skipped, and the
        /// query is chosen by major version. Every returned row with AGN is collected, and child
        /// discovery runs for it. AGDiscovery.txt is written even when nothing is found, but an
        /// exception ends discovery before the file is written.
        /// </summary>
        public static void DiscoverSQLAGWithChild()
        {
            Global.log.PrintText($"inside DiscoverSQLAGWithChild ....", Global.NORMAL_LEVEL);

            try
            {
                List<object> agFinalList = new List<object>();
                Dictionary<string, object> agDict = new Dictionary<string, object>();
                // Reused for each instance and cleared before each query, so AGDATA from an
                // earlier instance is never read again.
                Dictionary<string, object> dnDict = new Dictionary<string, object>();

                if (Global.AppConfiguration != null && Global.AppConfiguration.ContainsKey("SQLINSIGHT"))
                {

                    if ((Global.AppConfiguration["SQLINSIGHT"] is Hashtable apps) && (apps.Count > 0))
                    {
                        Global.log.PrintText($"DiscoverSQLAGWithChild :: insight cred present....", Global.NORMAL_LEVEL);

                        foreach (string instance in apps.Keys)
                        {
                            Global.log.PrintText($"DiscoverSQLAGWithChild :: instance :: " + instance, Global.NORMAL_LEVEL);
                            // The null query file and replacements mean only the discovery queries
                            // below, passed as text, run through this object.
                            SQLUtil sqlUtil = new SQLUtil(instance, null, null);

                            if (sqlUtil != null)
                            {
                                string serverVersion = null;
                                string isRemote = null;
                                List<string> exceptionsCheck = new List<string>();

                                Hashtable attributeToFind2 = apps[instance] as Hashtable;

                                if (attributeToFind2.ContainsKey("isRemote"))
                                {
                                    isRemote = attributeToFind2["isRemote"].ToString();
                                    Global.log.PrintText("isRemote - " + isRemote, Global.NORMAL_LEVEL);
                                }

                                // Only "True", compared ignoring case, marks an instance as remote
                                // and skips it.
                                if (!string.IsNullOrEmpty(isRemote) && isRemote.Equals("True", StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText($"DiscoverSQLAGWithChild :: Remote SQL Instance .. hence skipping..", Global.NORMAL_LEVEL);
                                    continue;
                                }


                                if (attributeToFind2.ContainsKey("version"))
                                {
                                    serverVersion = attributeToFind2["version"].ToString();
                                }

                                SqlConnection sqlCon = sqlUtil.GetSQLConnection();

                                if (sqlCon != null)
                                {
                                    Global.log.PrintText($"DiscoverSQLAGWithChild :: sql connection opened successfully", Global.NORMAL_LEVEL);
                                }
                                else
                                {
                                    Global.log.PrintText($"DiscoverSQLAGWithChild :: sqlCon is null", Global.NORMAL_LEVEL);
                                }

                                dnDict.Clear();

                                if (!string.IsNullOrEmpty(serverVersion))
                                {
                                    // Uses the major part of the version. "15.0.2000.5" gives 15
                                    // and the full query, "12.0.6024.0" gives 12 and the 'wsfc'
                                    // query, and "10.50.1600.1" gives 10, which is skipped.
                                    // Non-numeric text throws into the outer catch.
                                    int version = int.Parse(serverVersion.Split('.')[0]);
                                    if (version < 11)
                                    {
                                        Global.log.PrintText($"DiscoverSQLAGWithChild :: SQLInstance Version not compatible - " + instance, Global.NORMAL_LEVEL);
                                    }
                                    else if (version >= 11 && version < 14)
                                    {
                                        // Quotes in the instance name are doubled so that it sits
                                        // inside the SQL string literal: A'B becomes A''B.
                                        string currentDiscoveryQuery = discoveryQueryWithDefaultCTD.Replace("_INSTANCE_", instance.Replace("'", "''"));
                                        sqlUtil.ConnectAndExecuteQuery(sqlCon, currentDiscoveryQuery, discMetric, discMetric, "AGDATA", ref dnDict, ref exceptionsCheck);
                                    }
                                    else if (version >= 14)
                                    {
                                        string currentDiscoveryQuery = discoveryQuery.Replace("_INSTANCE_", instance.Replace("'", "''"));
                                        sqlUtil.ConnectAndExecuteQuery(sqlCon, currentDiscoveryQuery, discMetric, discMetric, "AGDATA", ref dnDict, ref exceptionsCheck);
                                    }
                                }
                                else
                                {
                                    Global.log.PrintText($"DiscoverSQLAGWithChild :: ServerVerion is null !!!", Global.NORMAL_LEVEL);
                                }

                                if (dnDict != null && dnDict.ContainsKey("AGDATA"))
                                {
                                    string newDict = JSONAdaptor.JSONFormatter.Instance.ToJSON(dnDict);
                                    Global.log.PrintText($"CollectData :: newDict - {newDict}", Global.DEBUG_LEVEL);

                                    Global.log.PrintText($"DiscoverSQLAGWithChild :: going to start child discovery", Global.NORMAL_LEVEL);
                                    // AGDATA is expected to be a list of row dictionaries. Rows
                                    // that are not dictionaries, or that lack AGN, are skipped.
                                    List<object> AGList = (List<object>)dnDict["AGDATA"];
                                    foreach (var x in AGList)
                                    {
                                        var currentAG = x as Dictionary<string, object>;
                                        if (currentAG != null)
                                        {
                                            if (currentAG.ContainsKey("AGN"))
                                            {
                                                Global.log.PrintText("DiscoverSQLAGWithChild :: going to add AGN - " + currentAG["AGN"], Global.NORMAL_LEVEL);
                                                agFinalList.Add(x);
                                                Global.log.PrintText($"DiscoverSQLAGWithChild :: going to discover AG child", Global.NORMAL_LEVEL);
                                                // Runs every child query for this group on the open
                                                // connection. Children whose discovery file already
                                                // exists are skipped.
                                                DiscoverSQLAGChild(sqlCon, sqlUtil, currentAG["AGN"].ToString());

                                            }
                                        }
                                    }                                    
                                }

                                Global.log.PrintText($"DiscoverSQLAGWithChild :: closing sql connection.....", Global.NORMAL_LEVEL);
                                sqlUtil.SQLCloseConnection(sqlCon);
                            }
                        }
                    }
                }

                // isAG is TRUE with the collected rows, or FALSE with an empty list when no group
                // was found on any instance.
                if (agFinalList.Count > 0)
                {
                    Global.log.PrintText($"DiscoverSQLAGWithChild :: adding agFinalList to discDict", Global.NORMAL_LEVEL);
                    agDict.Add("isAG", "TRUE");
                    agDict.Add("AGDATA", agFinalList);
                }
                else
                {
                    agDict.Add("isAG", "FALSE");
                    agDict.Add("AGDATA", new List<string>());
                }

                Global.log.PrintText("DiscoverSQLAGWithChild :: going to write AGDiscovery.txt", Global.NORMAL_LEVEL);
                // Overwrites AGDiscovery.txt on each run, as UTF-16 little-endian without a byte
                // order mark.
                File.WriteAllText(Global.scriptOutputDir + "AGDiscovery.txt", JSONAdaptor.JSONFormatter.Instance.ToJSON(agDict), new UnicodeEncoding(false, false));
            }
            catch (Exception e)
            {
                Global.log.PrintText($"DiscoverSQLAGWithChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }

        }

        /// <summary>
        /// Runs child discovery on the given connection, or opens and closes its own when none is
        /// given. After discovery it sets IsChildDiscover to FALSE for instance@group, so a flagged
        /// full discovery runs only once. An empty instance or group name, or a failed connection,
        /// returns without touching the flag.
        /// </summary>
        private static void ConnectAndDiscoverSQLAGChild(string instanceName, string agName, SQLUtil sqlUtilObj, string childName = null, SqlConnection sqlCon = null)
        {
            try
            {
                Global.log.PrintText($"inside ConnectAndDiscoverSQLAGChild.....", Global.NORMAL_LEVEL);

                if (string.IsNullOrEmpty(instanceName) || string.IsNullOrEmpty(agName))
                {
                    Global.log.PrintText($"ConnectAndDiscoverSQLAGChild :: instance name || ag name is null", Global.NORMAL_LEVEL);
                    return;
                }

                if (sqlCon == null)
                {
                    Global.log.PrintText($"ConnectAndDiscoverSQLAGChild :: opening new SQL connection .....", Global.NORMAL_LEVEL);
                    SqlConnection sqlConnection = sqlUtilObj.GetSQLConnection();

                    if (sqlConnection != null)
                    {
                        Global.log.PrintText($"ConnectAndDiscoverSQLAGChild :: sqlCon opened successfully", Global.NORMAL_LEVEL);
                        DiscoverSQLAGChild(sqlConnection, sqlUtilObj, agName, childName);
                        sqlUtilObj.SQLCloseConnection(sqlConnection);
                    }
                    else
                    {
                        Global.log.PrintText($"SQLAG :: CollectData :: sqlCon is null", Global.NORMAL_LEVEL);
                        return;
                    }
                }
                else
                {
                    Global.log.PrintText($"ConnectAndDiscoverSQLAGChild :: Using existing SQL connection .....", Global.NORMAL_LEVEL);
                    DiscoverSQLAGChild(sqlCon, sqlUtilObj, agName, childName);
                }

                // The key is rebuilt as instance + "@" + group, so it must equal the element name
                // from configuration for the flag to land on that element.
                DataCollection.SetJSONElementKey("SQLAG", instanceName + "@" + agName, "IsChildDiscover", "FALSE");

            }
            catch (Exception e)
            {
                Global.log.PrintText($"ConnectAndDiscoverSQLAGChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs each child query, or only the one named by childName, for one group. Full
        /// discovery, with a null childName, queries only when the output file is missing and
        /// writes that file. Targeted discovery always queries and never writes the file. Database
        /// results refresh databaseDict in both modes.
        /// </summary>
        private static void DiscoverSQLAGChild(SqlConnection sqlCon, SQLUtil sqlUtilObj, string agName, string childName = null)
        {
            try
            {
                if (sqlUtilObj != null)
                {
                    Global.log.PrintText($"DiscoverSQLAGChild :: starting", Global.NORMAL_LEVEL);

                    foreach (string key in childDiscoveryQueries.Keys)
                    {
                        if (string.IsNullOrEmpty(childName) || key.Equals(childName))
                        {
                            string outputFile = Global.scriptOutputDir + "ChildDiscovery@SQLAG" + "@" + key + "Discovery@" + sqlUtilObj.instanceName + "@" + agName + ".txt";

                            Global.log.PrintText($"DiscoverSQLAGChild :: outputFile - {outputFile}", Global.DEBUG_LEVEL);

                            string currentQuery = string.Empty;
                            Dictionary<string, object> resultData = new Dictionary<string, object>();
                            Dictionary<string, object> childCurrentData = childDiscoveryQueries[key];
                            List<string> colToIgnore = new List<string>();

                            // A missing file, or a named child, lets the query run; otherwise the
                            // existing file is kept.
                            if (!File.Exists(outputFile) || !string.IsNullOrEmpty(childName))
                            {
                                Global.log.PrintText($"DiscoverSQLAGChild :: Executing " + key + " Discovery :: AGName :: " + agName, Global.NORMAL_LEVEL);

                                currentQuery = childCurrentData["Query"] as string;
                                // Quotes in the group name are doubled so that it fits inside the
                                // AG_NAME string literal.
                                currentQuery = currentQuery.Replace(toReplace, agName.Replace("'", "''"));
                                // Rows land under "AGChild" as a list of dictionaries keyed by the
                                // metric names.
                                sqlUtilObj.ConnectAndExecuteQuery(sqlCon, currentQuery, childCurrentData["Metric"] as List<string>, childCurrentData["Metric"] as List<string>, "AGChild", ref resultData, ref colToIgnore);

                                if (resultData.ContainsKey("AGChild"))
                                {
                                   if (string.IsNullOrEmpty(childName))
                                   {
                                        Global.log.PrintText($"DiscoverSQLAGChild :: child discovery data - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(resultData["AGChild"]), Global.DEBUG_LEVEL);
                                        File.WriteAllText(outputFile, JSONAdaptor.JSONFormatter.Instance.ToJSON(resultData["AGChild"]), new UnicodeEncoding(false, false));
                                   }

                                    if (key.Equals("Database"))
                                    {
                                        Global.log.PrintText($"DiscoverSQLAGChild :: Saving Database Names", Global.NORMAL_LEVEL);
                                        UpdateSQLAGDatabaseDict(resultData["AGChild"] as List<object>, agName, sqlUtilObj.instanceName);
                                    }
                                }
                            }
                            else
                            {
                                Global.log.PrintText($"DiscoverSQLAGChild :: File already exists.... skipping replica child discovery ... :: " + outputFile, Global.NORMAL_LEVEL);
                            }
                        }
                    }
                }
                else
                {
                    Global.log.PrintText($"DiscoverSQLAGChild :: sqlUtilObj is NULL", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText($"DiscoverSQLAGChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Rebuilds the cached database list for one group on one instance, replacing the earlier
        /// list or creating the instance entry. A result with no rows leaves any earlier entry
        /// unchanged. A null list, or a row without DBName, throws into the catch, and the cache
        /// then stays as it was.
        /// </summary>
        private static void UpdateSQLAGDatabaseDict(List<object> dbChildList, string agName, string instanceName)
        {
            try
            {
                List<string> currentDatabaseList = new List<string>();

                foreach (Dictionary<string, object> currentObj in dbChildList)
                {
                    currentDatabaseList.Add(currentObj["DBName"].ToString());
                }

                if (currentDatabaseList.Count > 0)
                {
                    if (databaseDict.ContainsKey(instanceName))
                    {
                        var currentInstanceObj = databaseDict[instanceName] as Dictionary<string, object>;

                        // Removed first because Dictionary.Add throws on an existing key, so the
                        // new list fully replaces the old one.
                        if (currentInstanceObj.ContainsKey(agName))
                        {
                            currentInstanceObj.Remove(agName);
                        }

                        currentInstanceObj.Add(agName, currentDatabaseList);
                    }
                    else
                    {
                        var currentInstanceObj = new Dictionary<string, object>();
                        currentInstanceObj.Add(agName, currentDatabaseList);
                        databaseDict.Add(instanceName, currentInstanceObj);
                    }

                    Global.log.PrintText($"UpdateSQLAGDatabaseDict :: final database dic :: " + JSONAdaptor.JSONFormatter.Instance.ToJSON(databaseDict), Global.DEBUG_LEVEL);
                }                
            }
            catch (Exception e)
            {
                Global.log.PrintText($"UpdateSQLAGDatabaseDict :: Exception -  :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
    }
}
