/*
 * Collects SQL Server metrics by building a connection string for each configured instance,
 * opening a connection, loading query definitions from an XML file, running each SELECT query and
 * turning the rows into nested dictionaries keyed by query name. Connection strings are cached in
 * a static dictionary keyed by instance name and shared by every SQLUtil object. When an open
 * fails, the cached entry and the resolved server name are dropped and the string is rebuilt once
 * from the configured host. Callers either pass an open connection, which they keep and close, or
 * let ConnectAndCollectData open and close its own; ConnectAndCollectInThreads splits databases
 * into chunks that pool threads hand back to ConnectAndCollectData on this same object. Results
 * flow from LoadQueriesXml through ParseQueries to ExecuteAndUpdateJSONString, and errors are
 * logged or appended to the caller's exception list rather than thrown.
 */
using GalreTix;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Threading;
using System.Management;
using System.Text.RegularExpressions;
using JSONAdaptor;
using DotNetAgent.Util;
using GalreTix.Script;

namespace GalreTix
{
    /// <summary>
    /// The public entry points overwrite per-object state (exceptions, collectConfig, conServName,
    /// xdoc) and then run their work under executionLock, so one object handles one collection at a
    /// time.
    /// </summary>
    class SQLUtil
    {
        /// <summary>
        /// Key into the SQLINSIGHT configuration section and into the static connection-string
        /// cache; unless it is "SQLSERVER" it also becomes the instance part of the server name.
        /// </summary>
        public string instanceName;
        /// <summary>
        /// Server part of the connection string; it survives between builds, so a later
        /// ConstructMSSQLConnectionString reuses it until GetSQLConnection or ConnectAndCollectData
        /// clears it after a failed open.
        /// </summary>
        public string conServName;
        /// <summary>
        /// Path of the XML query file; when it is null or empty, ConnectAndCollectData runs no
        /// queries.
        /// </summary>
        public string queryFile;
        public bool collectConfig;
        /// <summary>
        /// Reassigned to the caller's list by each entry point; helpers such as
        /// CollectIndividualDBDC and ExecuteAndUpdateJSONString append error text to it, so results
        /// reach the caller's list.
        /// </summary>
        public List<string> exceptions;
        /// <summary>
        /// Literal substring replacements applied to each query text in ParseQueries, after the
        /// global patterns passed to XMLUtil.
        /// </summary>
        public Dictionary<string, string> replacePatterns;
        /// <summary>
        /// Last seen value of each raw-data column, keyed by display name; it outlives single calls
        /// so UpdateRawDataMap can return the change since the previous collection.
        /// </summary>
        private Hashtable rawDataMap = new Hashtable();
        private readonly object executionLock = new object();
        /// <summary>
        /// Static, so it is shared by every SQLUtil object in the process; an instance name stays
        /// cached until a failed open removes it or ResetAllConnections clears the whole
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> connectionStrings = new Dictionary<string, string>();
        public XmlDocument xdoc;
        /// <summary>
        /// inProgressThreads and totalUsedThreads are reset by ConnectAndCollectInThreads, changed
        /// with Interlocked in SingleThreadDC and used only for logging.
        /// </summary>
        private int inProgressThreads;
        private int totalUsedThreads;

        // Constructor
        public SQLUtil(string instanceName,  string queryFile, Dictionary<string, string> replacePatterns=null)
        {
            // Only stores the arguments; no connection string is built and no connection is opened
            // until a collection method runs.
            try {
                this.instanceName = instanceName;
                this.queryFile = queryFile;
                this.replacePatterns = replacePatterns;
            } catch (Exception e) {
                Global.log.PrintText("SQLUtil :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

        }

        /// <summary>
        /// Returns (true, "") after a successful switch; it returns false with a fixed message when
        /// the name is empty or the connection is null, and false with the exception text when
        /// ChangeDatabase throws, so callers never see an exception.
        /// </summary>
        public KeyValuePair<bool, string> ChangeDatabaseConnection(SqlConnection sqlCon, string dbName)
        {
            try {
                if (!string.IsNullOrEmpty(dbName)) {
                    if (sqlCon != null) {
                        sqlCon.ChangeDatabase(dbName);
                        return new KeyValuePair<bool, string>(true, "");
                    }
                }
                return new KeyValuePair<bool, string>(false, "Cannot use database - " + dbName);
            } catch (Exception e) {
                Global.log.PrintText("ChangeDatabaseConnection :: database name - " + dbName + " :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
                return new KeyValuePair<bool, string>(false, e.ToString());
            }
        }

        /// <summary>
        /// Runs once per instance: a non-null entry in Global.sqlClusterInfo ends the call at once,
        /// and otherwise the PowerShell script writes a JSON file that is parsed into a Hashtable
        /// and stored for ConstructMSSQLConnectionString to read.
        /// </summary>
        public static void GetSQLClusterData(string instance, ref string error)
        {
            try {
                if (!string.IsNullOrEmpty(instance)) {

                    if (Global.sqlClusterInfo.ContainsKey(instance) && Global.sqlClusterInfo[instance] != null) {
                        // Already there
                        return;
                    }

                    Global.log.PrintText("GetSQLClusterData :: Going to collect cluster Data....." + instance, Global.NORMAL_LEVEL);
                    // Script arguments are the instance name in double quotes, the data directory
                    // in single quotes and the script timeout, separated by spaces; error is
                    // filled by ScriptUtil through the ref parameter.
                    string args = "\"" + instance + "\" '" + Global.monDir + "bin\\data' " + Global.scriptTimeout;
                    string result = ScriptUtil.ExecuteScript(Global.scriptDir + "SQLCluster.ps1", args, null, ref error);   
                    Global.log.PrintText("GetSQLClusterData :: script output - " + result, Global.NORMAL_LEVEL);

                    string clusterFilePath = Global.scriptOutputDir + "SQLCluster_" + instance + ".txt";

                    if (File.Exists(clusterFilePath)) {
                        string clusterData = File.ReadAllText(clusterFilePath);
                        Global.log.PrintText("GetSQLClusterData :: cluster data - " + clusterData, Global.DEBUG_LEVEL);
                        // The file is deleted right after it is read. If it was never written,
                        // nothing is stored, so the next call runs the script again; a parse
                        // result that is not a Hashtable is stored as null, which also leads to
                        // another run.
                        File.Delete(clusterFilePath);
                        Global.sqlClusterInfo[instance] = JSONFormatter.Instance.ToObject(clusterData) as Hashtable;
                    } else {
                        Global.log.PrintText("GetSQLClusterData :: Error :: Output file not found......" + instance, Global.NORMAL_LEVEL);
                    }

                } else {
                    Global.log.PrintText("GetSQLClusterData :: instance is NULL!!!", Global.NORMAL_LEVEL);
                }

            }catch(Exception e){
                Global.log.PrintText("GetSQLClusterData :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Builds and caches the connection string for instanceName unless one is already cached.
        /// With useCompName false, a clustered instance connects through the cluster's CAN value
        /// from GetSQLClusterData; with true, or without cluster data, the configured host is used.
        /// </summary>
        public void ConstructMSSQLConnectionString(bool useCompName = false)
        {
            string port = null, userName = null, password = null, authType = null;
            string conString = null;
            bool isRemote = false;

            try
            {
                Global.log.PrintText("ConstructMSSQLConnectionString -> "+instanceName, Global.NORMAL_LEVEL);

                if(connectionStrings.ContainsKey(instanceName)) {
                    Global.log.PrintText("ConstructMSSQLConnectionString :: already connection string present. Hence returning.", Global.NORMAL_LEVEL);
                    return;

                }

                // A missing SQLINSIGHT section or instance entry leaves instanceDetails null; the
                // ContainsKey call below then throws, and the catch logs it with nothing cached.
                Hashtable sqlMonKeys = Global.AppConfiguration["SQLINSIGHT"] as Hashtable;
                Hashtable instanceDetails = sqlMonKeys[instanceName] as Hashtable;
                
                if (instanceDetails.ContainsKey("authtype") && instanceDetails["authtype"] != null)
                    authType = instanceDetails["authtype"].ToString();                

                if (!string.IsNullOrEmpty(authType)) {
                    if (authType == "Connection String") {
                        // The configured string is used exactly as given; the pool settings
                        // appended further down apply only to strings built here.
                        conString = instanceDetails["ConnectionString"].ToString();
                    } else {
                        // An existing conServName wins over configuration; callers clear it before
                        // a retry so the name is resolved again.
                        if(string.IsNullOrEmpty(conServName)) {
                            if(!useCompName && Global.sqlClusterInfo.ContainsKey(instanceName)) {
                                var clusterDetails = Global.sqlClusterInfo[instanceName] as Hashtable;
                                
                                // The CAN value is used only when IsClustered reads "True" in any
                                // case and a CAN key exists; otherwise the configured host is
                                // used.
                                if(clusterDetails.ContainsKey("IsClustered") && clusterDetails["IsClustered"].ToString().Equals("True", StringComparison.OrdinalIgnoreCase) && clusterDetails.ContainsKey("CAN")) 
                                {
                                    conServName = clusterDetails["CAN"].ToString();
                                } else if (instanceDetails.ContainsKey("host")) {
                                    conServName = instanceDetails["host"].ToString();
                                }
                            } else if (instanceDetails.ContainsKey("host")) {
                                conServName = instanceDetails["host"].ToString();
                            }
                        }                        
                        
                        // Without a server name no string is built and conString stays null, so
                        // nothing is cached and the next call tries again.
                        if (!string.IsNullOrEmpty(conServName))
                        {
                            if (instanceDetails.ContainsKey("port") && instanceDetails["port"] != null)
                                port = instanceDetails["port"].ToString();
                            if (instanceDetails.ContainsKey("UserName") && instanceDetails["UserName"] != null)
                                userName = instanceDetails["UserName"].ToString();
                            if (instanceDetails.ContainsKey("password") && instanceDetails["password"] != null)
                                password = instanceDetails["password"].ToString();
                            if (instanceDetails.ContainsKey("isRemote") && instanceDetails["isRemote"] != null)
                            {
                                if (instanceDetails["isRemote"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText("ConstructMSSQLConnectionString :: isRemote is true", Global.NORMAL_LEVEL);
                                    isRemote = true;
                                }
                                else
                                {
                                    Global.log.PrintText("ConstructMSSQLConnectionString :: isRemote is false", Global.NORMAL_LEVEL);
                                    isRemote = false;
                                }
                            }

                            // The remote branch uses SQL login credentials whatever authType says.
                            // When the server name equals the instance name it connects over TCP
                            // with the configured port, so "DB1" with port "1433" becomes
                            // "tcp:DB1,1433"; otherwise the instance part is the text before '@',
                            // so host "h1" with instance "SALES@x" gives "h1\SALES".
                            if (isRemote == true)
                            {       
                                Global.log.PrintText("ConstructMSSQLConnectionString :: constructing Remote Connnection string.....", Global.NORMAL_LEVEL);

                                if (conServName.Equals(instanceName,StringComparison.OrdinalIgnoreCase))
                                {
                                    // conServName itself is rewritten here, and the rewritten
                                    // value is kept in the field for later builds on this object.
                                    conServName = "tcp:" + conServName + "," + port;
                                    conString = $"Server= {conServName}; Database= master; Integrated Security=false;User id={userName};Password={password};";
                                }
                                else
                                {
                                    conString = $"Server= {conServName}\\{instanceName.Split('@')[0]}; Database= master; Integrated Security=false; User id={userName};password={password};";
                                }
                            }
                            else if (instanceName == "SQLSERVER")
                            {
                                if (authType == "Windows Authentication")
                                {
                                    conString = $"Server= {conServName}; Database= master; Integrated Security=SSPI;";
                                }
                                else
                                {
                                    conString = $"Server= {conServName}; Database= master; Integrated Security=false;User id={userName};Password={password};";
                                }
                            }
                            else
                            {
                                // Any other named instance connects as server\instance, using
                                // Windows authentication (SSPI) only when authType is exactly
                                // "Windows Authentication".
                                if (authType == "Windows Authentication")
                                {
                                    conString = $"Server= {conServName}\\{instanceName}; Database= master; Integrated Security=SSPI;";
                                }
                                else
                                {
                                    conString = $"Server= {conServName}\\{instanceName}; Database= master; Integrated Security=false; User id={userName};password={password};";
                                }
                            }

                            // Every branch above ends its text with ';', so appending the pool
                            // settings keeps the key/value list well formed.
                            conString += $"Max Pool Size={Constants.ConnectionPoolConfiguration.MAX_POOL_SIZE};Connection Lifetime={Constants.ConnectionPoolConfiguration.CONNECTION_LIFETIME}";

                            Global.log.PrintText("ConstructMSSQLConnectionString :: connection string changed successfully " , Global.NORMAL_LEVEL);
                        }
                    }
                    // Both the "Connection String" branch and the built strings are cached here; a
                    // null string is not cached.
                    if(conString != null) {
                        connectionStrings.Add(instanceName, conString);
                    }
                } else {
                    // An empty or missing authtype builds nothing, so SqlOpenConnection will
                    // report that no connection string is present.
                    Global.log.PrintText("ConstructMSSQLConnectionString :: auth Type is empty!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConstructMSSQLConnectionString :: Exception - " + e, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns an open connection from the cached string, or null when no string is cached or
        /// Open fails; callers treat null as the signal to rebuild and retry, and they own and must
        /// close a returned connection.
        /// </summary>
        private SqlConnection SqlOpenConnection()
        {
            try {
                if(connectionStrings.ContainsKey(instanceName) && !string.IsNullOrEmpty(connectionStrings[instanceName])) {
                    SqlConnection SQLcon = new SqlConnection(connectionStrings[instanceName]);

                    if (SQLcon != null) {
                        try {
                            SQLcon.Open();
                            Global.log.PrintText("SqlOpenConnection :: SqlConnection Opened Successfully", Global.NORMAL_LEVEL);
                            return SQLcon;
                        } catch (Exception e) {
                            Global.log.PrintText("SqlOpenConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
                        }
                    } else {
                        Global.log.PrintText("SqlOpenConnection :: SQLcon is null!!!", Global.NORMAL_LEVEL);
                    }
                
                } else {
                    Global.log.PrintText("SqlOpenConnection :: Connection String is null!!!", Global.NORMAL_LEVEL);
                }
            } catch (Exception e) {
                Global.log.PrintText("SqlOpenConnection :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }

        /// <summary>
        /// Clears the cached strings of every instance and every SqlClient pool in the process, so
        /// the next build rereads configuration for all SQLUtil objects.
        /// </summary>
        public static void ResetAllConnections() {
            try {
                connectionStrings.Clear();
                SqlConnection.ClearAllPools();
            } catch (Exception e) {
                Global.log.PrintText("ResetAllConnections :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Closes and disposes the caller's connection; a null argument throws inside the try and
        /// is only logged.
        /// </summary>
        public void SQLCloseConnection(SqlConnection sqlCon)
        {
            try
            {
                sqlCon.Close();
                sqlCon.Dispose();
                sqlCon = null;
                Global.log.PrintText("SQLCloseConnection :: SqlConnection closed Successfully", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLCloseConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns an open connection that the caller must close through SQLCloseConnection, or
        /// null after both attempts fail or when instanceName is empty.
        /// </summary>
        public SqlConnection GetSQLConnection()
        {
            SqlConnection SQLcon = null;

            try {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    lock (executionLock) {
                        ConstructMSSQLConnectionString();
                        Global.log.PrintText("ConnectAndCollectData ---:: " + instanceName, Global.NORMAL_LEVEL);

                        SQLcon = SqlOpenConnection();
                        // On a failed open the cached string and the server name are both dropped,
                        // and the rebuild with useCompName true skips the cluster CAN and connects
                        // to the configured host; for "Connection String" auth the retry rebuilds
                        // the same string.
                        if (SQLcon == null) {
                            conServName = null;
                            connectionStrings.Remove(instanceName);
                            Global.log.PrintText("ConnectAndCollectData :: useCompName true", Global.NORMAL_LEVEL);
                            ConstructMSSQLConnectionString(true);
                            SQLcon = SqlOpenConnection();
                        }
                    }
                } else {
                    Global.log.PrintText("GetSQLConnection :: instanceName is null!!!", Global.NORMAL_LEVEL);
                }
            } catch (Exception e) {
                Global.log.PrintText("GetSQLConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
            }

            return SQLcon;
        }

        /// <summary>
        /// Runs the whole collection under executionLock. Pool threads from
        /// ConnectAndCollectInThreads call this on the same object, so their chunks are processed
        /// one after another under this lock.
        /// </summary>
        public void ConnectAndCollectData(ref Dictionary<string, object> finalData, ref List<string> Exceptions, bool collectConfig = false, Hashtable databases = null, SqlConnection sqlCon = null)
        {

            try {
                bool newConn = false;
                lock(executionLock)
                {
                    // The caller's list becomes the field that CollectIndividualDBDC and
                    // ExecuteAndUpdateJSONString append errors to.
                    exceptions = Exceptions;
                    this.collectConfig = collectConfig;

                    if (string.IsNullOrEmpty(instanceName)) {
                        Global.log.PrintText("ConnectAndCollectData :: instanceName is null", Global.NORMAL_LEVEL);
                        return;
                    }

                    SqlConnection tempSqlCon = null;
                    // With no connection passed in, one is opened with the same retry as
                    // GetSQLConnection; newConn records that this method owns it.
                    if (sqlCon == null) {
                        Global.log.PrintText("ConnectAndCollectData :: creating new connection ...", Global.NORMAL_LEVEL);
                        ConstructMSSQLConnectionString();
                        Global.log.PrintText("ConnectAndCollectData ---:: " + instanceName, Global.NORMAL_LEVEL);

                        tempSqlCon = SqlOpenConnection();
                        if (tempSqlCon == null) {
                            conServName = null;
                            connectionStrings.Remove(instanceName);
                            Global.log.PrintText("ConnectAndCollectData :: useCompName true", Global.NORMAL_LEVEL);
                            ConstructMSSQLConnectionString(true);
                            tempSqlCon = SqlOpenConnection();
                        }
                        newConn = true;
                    } else {
                        Global.log.PrintText("ConnectAndCollectData :: using existing connection ...", Global.NORMAL_LEVEL);
                        tempSqlCon = sqlCon;                
                    }

                    // With no connection or no query file, finalData is left untouched.
                    if (tempSqlCon != null && !string.IsNullOrEmpty(queryFile))
                    {
                        LoadQueriesXml(tempSqlCon, ref finalData, databases);
                        // Only a connection opened in this call is closed here; a connection the
                        // caller passed in stays open for the caller.
                        if (newConn) {
                            Global.log.PrintText("ConnectAndCollectData :: closing sql connection", Global.NORMAL_LEVEL);
                            SQLCloseConnection(tempSqlCon);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndCollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Splits the databases into chunks of Global.dbPerThread, queues one pool work item per
        /// chunk and blocks until all of them signal. All items write into the same finalThreadData
        /// and exceptions objects.
        /// </summary>
        public void ConnectAndCollectInThreads(ref Dictionary<string, object> finalThreadData, ref List<string> exceptions, bool collectConfig = false, Hashtable databases = null)
        {
            try {
                 
                if (databases == null || databases.Count == 0) {
                    Global.log.PrintText("ConnectAndCollectInThreads :: databases is null for the instance - " + instanceName, Global.NORMAL_LEVEL);
                    return;
                }

                // Rounds up, so 25 databases with dbPerThread 10 give 3 chunks; a dbPerThread of
                // zero makes the division infinite, Convert.ToInt32 throws and the catch ends the
                // call.
                int i = 0, j = 0, numThreads = Convert.ToInt32(Math.Ceiling((double)databases.Count / Global.dbPerThread));
                int workerThreads, completionPortThreads;
                ManualResetEvent[] doneEvents = new ManualResetEvent[numThreads];
                Hashtable temp = null;
                Hashtable[] threadData = new Hashtable[numThreads];
                inProgressThreads = totalUsedThreads = 0;

                foreach (var key in databases.Keys) {
                    // A new chunk starts at every multiple of dbPerThread, so the 25 keys land as
                    // 10, 10 and 5 in threadData[0..2]; Hashtable key order decides which
                    // databases share a chunk.
                    if(i % Global.dbPerThread == 0 || temp == null) {
                        temp = new Hashtable();
                        threadData[j++] = temp;
                    }

                    temp.Add(key, databases[key]);
                    i++;
                }

                // SetMaxThreads changes the limit for the whole process thread pool, not only for
                // this collection.
                ThreadPool.SetMaxThreads(Global.maxThreads, Global.maxThreads);
                
                Global.log.PrintText("Going to create threads for individual databases DC for instance - " + instanceName, Global.NORMAL_LEVEL);
                for (i = 0; i < numThreads; i++) {
                    doneEvents[i] = new ManualResetEvent(false);
                    // The array order (data, exceptions, chunk, event, collectConfig) must match
                    // the indexes that SingleThreadDC reads.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(SingleThreadDC), new object[]{finalThreadData, exceptions, threadData[i], doneEvents[i], collectConfig});
                }

                Global.log.PrintText("Queued all the required thread for data collection :: instance - " + instanceName, Global.NORMAL_LEVEL);
                // WaitHandle.WaitAll accepts at most 64 handles, so more than 64 chunks makes it
                // throw, and the call ends in the catch below.
                WaitHandle.WaitAll(doneEvents);

                Global.log.PrintText("Threads are closed and DC is completed for individual databases :: instance - " + instanceName, Global.NORMAL_LEVEL);
                
                ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
                Global.log.PrintText(string.Format("After thread DC completed :: Instance - {0} :: inProgressThreads - {1} :: Total Opened Threads - {2} :: Used and Closed Threads - {3} :: WorkerThreads - {4} :: CompletionPortThreads - {5}", instanceName, inProgressThreads, numThreads, totalUsedThreads, workerThreads, completionPortThreads), Global.NORMAL_LEVEL);
            }catch(Exception e) {
                Global.log.PrintText("ConnectAndCollectInThreads :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Work item for one chunk: it unpacks the argument array, runs ConnectAndCollectData with
        /// no connection so the chunk opens and closes its own, and then signals its event.
        /// </summary>
        private void SingleThreadDC(Object obj)
        {
            try {
                Global.log.PrintText(string.Format(" Thread started :: Instance - {0} :: Thread ID - {1} :: inProgressThreads - {2} :: totalUsedThreads - {3}", instanceName, Thread.CurrentThread.ManagedThreadId, inProgressThreads, totalUsedThreads), Global.NORMAL_LEVEL);
                Interlocked.Increment(ref inProgressThreads);
                Interlocked.Increment(ref totalUsedThreads);
                object[] genericObj = obj as object[];
                Dictionary<string, object> tfinalData = genericObj[0] as Dictionary<string, object>;
                List<string> texceptions = genericObj[1] as List<string>;
                Hashtable td = genericObj[2] as Hashtable;
                ManualResetEvent tdoneEvents = genericObj[3] as ManualResetEvent;
                // Builds a comma list of the chunk's database names for the log, with a trailing
                // comma, such as "db1,db2,".
                string print = "";
                foreach(var tkey in td.Keys) {
                    print += tkey + ",";
                }

                Global.log.PrintText("Thread ID - " + Thread.CurrentThread.ManagedThreadId + " :: instance name - " + instanceName + " :: databases - " + print, Global.NORMAL_LEVEL);
                ConnectAndCollectData(ref tfinalData, ref texceptions, (bool)genericObj[4], td, null);
                Global.log.PrintText("Thread ended :: Thread ID - " + Thread.CurrentThread.ManagedThreadId, Global.NORMAL_LEVEL);
                Interlocked.Decrement(ref inProgressThreads);               
                // The event is set only after collection returns, so WaitAll in
                // ConnectAndCollectInThreads resumes only once this chunk's results are written.
                tdoneEvents.Set();
            } catch (Exception e) {
                Global.log.PrintText("SingleThreadDC :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Switches one connection through each database in turn and stores that database's results
        /// under finalData[dbName]. Each entry carries "cid" from the database map (null when the
        /// value is not a string) and "ConST" 1 or 0 for whether the switch succeeded; the indexer
        /// overwrites an earlier entry with the same name.
        /// </summary>
        private void CollectIndividualDBDC(SqlConnection sqlCon, XmlNode queriesNode, ref Dictionary<string, object> finalData, Hashtable databases)
        {
            try {

                foreach (string dbName in databases.Keys) {

                    KeyValuePair<bool, string> returnPair = ChangeDatabaseConnection(sqlCon, dbName);
                    Dictionary<string, object> dbData = new Dictionary<string, object>();
                    dbData["cid"] = databases[dbName] as string;

                    if(returnPair.Key) {
                        // Queries for a database go into its own dbData, so keys from the XML file
                        // repeat per database without colliding in finalData.
                        ParseQueries(sqlCon, queriesNode, ref dbData);
                        dbData.Add("ConST", 1);
                        finalData[dbName] = dbData;
                    } else {
                        dbData.Add("ConST", 0);
                        finalData[dbName] = dbData;
                        exceptions.Add(returnPair.Value);
                        Global.log.PrintText("CollectIndividualDBDC :: Can't ChangeDatabaseConnection - " + returnPair.Value, Global.NORMAL_LEVEL);
                    }
                }

                // Returns the connection to master, the database the built connection strings
                // start in, so a connection the caller passed in is left where it began.
                ChangeDatabaseConnection(sqlCon, "master");
            } catch (Exception e) {
                Global.log.PrintText("ConnectAndCollectThreads :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs one query given by the caller with the caller's column lists on the caller's
        /// connection, which is neither opened nor closed here; no raw-data, root or group handling
        /// is applied.
        /// </summary>
        public void ConnectAndExecuteQuery(SqlConnection  sqlCon, string query, List<string> orgMetricName, List<string> newMetricName, string JSONKeyName, ref Dictionary<string, object> finalData, ref List<string> Exceptions)
        {
            try
            {
                if(string.IsNullOrEmpty(query)) {
                    Global.log.PrintText("ConnectAndCollectData :: query is null", Global.NORMAL_LEVEL);
                    return;
                }

                if (string.IsNullOrEmpty(instanceName))
                {
                    Global.log.PrintText("ConnectAndCollectData :: instanceName is null", Global.NORMAL_LEVEL);
                    return;
                }

                lock (executionLock) {
                    exceptions = Exceptions;

                    if (sqlCon != null) {
                        ExecuteAndUpdateJSONString(sqlCon, query, orgMetricName, newMetricName,null, JSONKeyName, ref finalData);
                    } else {
                        Global.log.PrintText("ConnectAndExecuteQuery :: sqlCon is null", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndExecuteQuery :: Exception - " + e.Message, Global.NORMAL_LEVEL);            
            }
        }

        /// <summary>
        /// Reloads the XML file into xdoc on every call. With a database map the queries run once
        /// per database, and without one they run once on the current database.
        /// </summary>
        private void LoadQueriesXml(SqlConnection sqlCon, ref Dictionary<string, object> finalData, Hashtable databases = null)
        {
            try {
                Util.LoadXmlFile (ref xdoc, queryFile);
                if (xdoc != null) {
                    // Selects the document element named Queries; a file with any other root gives
                    // null, which ParseQueries logs and returns on.
                    XmlNode queriesNode = xdoc.SelectSingleNode ("Queries");

                    if(databases != null) {
                        CollectIndividualDBDC(sqlCon, queriesNode, ref finalData, databases);
                    } else {

                        ParseQueries(sqlCon, queriesNode, ref finalData);
                    }
                } else {
                    Global.log.PrintText ("LoadQueriesXml :: xdoc is null .. ", Global.NORMAL_LEVEL);
                } 
            } catch(Exception e) {
                Global.log.PrintText("LoadQueriesXml ::" + e.Message, Global.NORMAL_LEVEL);
            }

        }

        /// <summary>
        /// Walks each non-comment child of Queries and runs it as one query. Name becomes the
        /// result key, Value is the query text, Col children map result columns to display names,
        /// and node attributes choose config-only runs, numbering, root or grouping, and
        /// start-up-only queries.
        /// </summary>
        private void ParseQueries(SqlConnection sqlCon, XmlNode queriesNode, ref Dictionary<string, object> finalData)
        {
            try {

                if (queriesNode == null) {
                    Global.log.PrintText ("ParseQueries :: Queries Node is NULL", Global.NORMAL_LEVEL);
                    return;
                }
                // Parallel lists: index i in all three describes the same column. They are
                // refilled per query and cleared after each query that reaches execution.
                List<string> orgMetricName = new List<string> (), newMetricName = new List<string>(), isRawData = new List<string>();

                Global.log.PrintText("ParseQueries :: collectConfig - " + collectConfig, Global.NORMAL_LEVEL);
                foreach (XmlNode node in queriesNode) {
                    // rootName and groupName are reset for each query node so one query's root or
                    // group setting does not carry into the next.
                    string rootName=string.Empty,groupName = string.Empty;
                    if (node.NodeType != XmlNodeType.Comment) {
                        string JSONKeyName = XMLUtil.GetAttributeValue(node, "Name", null);
                        Global.log.PrintText ("ParseQueries :: Name - " + JSONKeyName, Global.NORMAL_LEVEL);

                        string query = XMLUtil.GetAttributeValue(node, "Value", Global.queryReplacePatterns);
                        // In config mode only nodes with IsConfig "true" in any case run; all
                        // others are skipped before any column is read.
                        if (collectConfig) {
                            string isConfig = XMLUtil.GetAttributeValue(node, "IsConfig", null);
                            Global.log.PrintText("ParseQueries :: isConfig - " + isConfig, Global.NORMAL_LEVEL);
                            if (string.IsNullOrEmpty(isConfig) || !string.Equals(isConfig, "true", StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                            Global.log.PrintText("ParseQueries :: going to collect config - " + JSONKeyName, Global.NORMAL_LEVEL);
                        }

                        string addIds = XMLUtil.GetAttributeValue(node, "AddNumbering",null);
                        bool addNumbering = false;
                        if (!string.IsNullOrEmpty(addIds) && string.Equals(addIds, "true", StringComparison.OrdinalIgnoreCase)) {
                            Global.log.PrintText("ParseQueries :: addNumbering - true", Global.DEBUG_LEVEL);
                            addNumbering = true;
                        }


                        // A query-level IsRoot makes the query name the root name; a column-level
                        // IsRoot further down replaces it.
                        string isRoot = XMLUtil.GetAttributeValue(node, "IsRoot", null);
                        if (!string.IsNullOrEmpty(isRoot) && string.Equals(isRoot, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("ParseQueries :: isRoot - true , return as dict", Global.DEBUG_LEVEL);
                            rootName = JSONKeyName;
                        }

                        // A node without Value while replacePatterns is set makes query.Contains
                        // throw, and the outer catch then ends the loop for all remaining queries.
                        if (replacePatterns != null) {
                            foreach(var pKey in replacePatterns.Keys) {
                                if(query.Contains(pKey)) {
                                    Global.log.PrintText("ParseQueries :: replacing - " + pKey + " with - " + replacePatterns[pKey], Global.NORMAL_LEVEL);
                                    query = query.Replace(pKey, replacePatterns[pKey]);
                                }
                            }
                        }

                        bool onStart = false;
                        string onStartS = XMLUtil.GetAttributeValue(node, "onStart", null);
                        Global.log.PrintText("Name - " + JSONKeyName, Global.NORMAL_LEVEL);

                        if (!string.IsNullOrEmpty(query)) {
                            // Every ';'-separated segment must start with "select" in any case,
                            // with no trimming, so "SELECT a FROM t;" is skipped because its empty
                            // last segment fails, and so is text starting with a space or with
                            // WITH.
                            string[] queryWords = query.Split(';');
                            int error = 0;
                            foreach(string w in queryWords) {
                                if (!w.StartsWith("select", StringComparison.OrdinalIgnoreCase)) {
                                    Global.log.PrintText("SECURITY ERROR ParseQueries :: query segment - " + w, Global.NORMAL_LEVEL);
                                    error++;
                                    break;
                                }                                
                            }

                            if(error != 0) {
                                Global.log.PrintText("SECURITY ERROR ParseQueries :: skipping non SELECT query - " + query, Global.NORMAL_LEVEL);
                                continue;
                            }
                        }

                        // An onStart value that does not parse as a boolean leaves onStart false,
                        // so the query runs every time.
                        if(!string.IsNullOrEmpty(onStartS)) {
                            bool.TryParse(onStartS, out onStart);
                        }

                        // Equivalent to !onStart || Global.onStart: queries marked onStart run
                        // only while Global.onStart is set, and all others always run.
                        if((onStart && Global.onStart) ||(!onStart)) {
                            XmlNodeList colNodeList = node.SelectNodes ("Col");
                            string maintainDataType = XMLUtil.GetAttributeValue(node, "MaintainDataType", null);
                            foreach (XmlNode colNode in colNodeList) {
                                string orgName = XMLUtil.GetAttributeValue (colNode, "Name", null);
                                // Columns without a Name attribute are ignored; DisplayName
                                // defaults to Name and IsRawData defaults to "false".
                                if (!string.IsNullOrEmpty (orgName)) {
                                    orgMetricName.Add (orgName);
                                    string newName = XMLUtil.GetAttributeValue (colNode, "DisplayName", null);
                                    if (!string.IsNullOrEmpty (newName)) {
                                        newMetricName.Add (newName);
                                    } else {
                                        newMetricName.Add (orgName);
                                    }
                                    string israw = XMLUtil.GetAttributeValue(colNode, "IsRawData", null);
                                    if (!string.IsNullOrEmpty(israw))
                                    {
                                        isRawData.Add(israw);
                                    }
                                    else
                                    {
                                        isRawData.Add("false");
                                    }
                                    // Column-level IsRoot and Group take the DisplayName
                                    // attribute, so a flagged column without DisplayName sets
                                    // rootName or groupName to null, and a null rootName also
                                    // cancels a query-level IsRoot.
                                    isRoot = XMLUtil.GetAttributeValue(colNode, "IsRoot", null);
                                    if (!string.IsNullOrEmpty(isRoot) && string.Equals(isRoot, "true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText("ParseQueries :: isRoot true - " + newName, Global.NORMAL_LEVEL);
                                        rootName = newName;
                                    }
                                    string groupInternal = XMLUtil.GetAttributeValue(colNode, "Group", null);
                                    if (!string.IsNullOrEmpty(groupInternal) && string.Equals(groupInternal, "true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText("ParseQueries :: Group true - " + newName, Global.NORMAL_LEVEL);
                                        groupName = newName;
                                    }
                                }
                            }

                            // A query runs only with both Name and query text and at least one
                            // column; otherwise it is logged and skipped.
                            if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(JSONKeyName)) {
                                if(orgMetricName.Count > 0 && newMetricName.Count > 0) {
                                    // MaintainDataType is on only when the attribute reads "True"
                                    // in any case.
                                    ExecuteAndUpdateJSONString(sqlCon, query, orgMetricName, newMetricName, isRawData, JSONKeyName, ref finalData, rootName,groupName, addNumbering, maintainDataType != null && maintainDataType.Equals("True", StringComparison.OrdinalIgnoreCase));
                                } else {
                                    Global.log.PrintText("Error ParseQueries :: Invalid cols specified.....", Global.NORMAL_LEVEL);
                                }
                            } else {
                                Global.log.PrintText ("Error ParseQueries :: Invalid name and value attributes specified for query......", Global.NORMAL_LEVEL);
                            }
                            // Every path that added columns reaches these Clear calls, so no
                            // columns leak into the next query.
                            orgMetricName.Clear ();
                            newMetricName.Clear ();
                            isRawData.Clear ();
                        } else {
                            Global.log.PrintText("ParseQueries :: name - " + JSONKeyName + " onstart - " + onStart + " Global.onStart - " + Global.onStart, Global.NORMAL_LEVEL);
                        }
                    }
                }
            } catch (Exception e) {
                Global.log.PrintText("ParseQueries :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs one query and adds one entry under JSONKeyName in finalData. The entry is a list of
        /// row dictionaries by default, a dictionary keyed by the root column's value when a root
        /// column is set, or a dictionary of row lists keyed by the group column's value. Errors go
        /// to the exceptions field, which must already be set by an entry point.
        /// </summary>
        public void ExecuteAndUpdateJSONString(SqlConnection sqlCon, string query, List<string> orgMetricName, List<string> newMetricName,List<string> isRawData, string JSONKeyName, ref Dictionary<string, object> finalData, string rootName = "",string groupName="",bool addNumbering = false, bool maintainDataType = false)
        {

            try
            {
                int count = 0;
                string rootMetricVal = string.Empty, groupMetricVal = string.Empty;
                // With mismatched counts nothing is run and nothing is added to finalData.
                if (orgMetricName.Count != newMetricName.Count)
                {
                    Global.log.PrintText("ERROR  ExecuteAndUpdateJSONString :: orgMetricName and newMetricName count mismatch for " + JSONKeyName, Global.NORMAL_LEVEL);
                }
                else
                {
                    SqlConnection reopenedCon = null;
                    try
                    {
                        if (sqlCon != null && query != null)
                        {
                            // A closed or broken connection is replaced by a new one from the
                            // cached string; that new connection is closed in the finally block,
                            // while the caller's original stays closed. If no connection can be
                            // opened, the command gets null and ExecuteReader throws into the
                            // catch below.
                            if (sqlCon.State == ConnectionState.Broken || sqlCon.State == ConnectionState.Closed) {
                                try {
                                    SQLCloseConnection(sqlCon);
                                    sqlCon = reopenedCon = SqlOpenConnection();
                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: Reopening connection - "+ JSONKeyName, Global.NORMAL_LEVEL);
                                } catch (Exception e) { 
                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: Reopening connection - " + JSONKeyName + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                                    exceptions.Add(e.ToString());
                                }
                            }

                            using (SqlCommand com = new SqlCommand(query, sqlCon))
                            {
                                 com.CommandTimeout = Global.sqlCmdTimeOut;

                                 List<object> finalList = new List<object>();
                                 Dictionary<string, object> groupDic = new Dictionary<string, object>();
                                 using (SqlDataReader reader = com.ExecuteReader())
                                 {
                                    // Numbering starts at 1 and is stored as a string, so rows get
                                    // "id" values "1", "2", "3" and so on.
                                    count = 1;
                                    Dictionary<string, object> tempDic;
                                    Dictionary<string, object> rootDic = new Dictionary<string, object>();

                                    while (reader.Read())
                                    {
                                        tempDic = new Dictionary<string, object>();
                                        if (addNumbering) {
                                            tempDic.Add("id", count.ToString());
                                        }
                                        
                                        for (int i = 0; i < newMetricName.Count; i++)
                                        {
                                            // Raw-data columns are unboxed with a (double) cast,
                                            // which works only for SQL float columns; any other
                                            // type or NULL throws and ends the whole query in the
                                            // catch. Such a column stores the change since the
                                            // previous collection, not the value itself.
                                            if (isRawData != null && isRawData[i].Equals("true", StringComparison.OrdinalIgnoreCase))
                                            {
                                                tempDic.Add(newMetricName[i], UpdateRawDataMap(newMetricName[i], (double)reader[orgMetricName[i]]).ToString());                                             
                                            }
                                            else
                                            {

                                                string val = reader[orgMetricName[i]].ToString();
                                                // A column displayed as "query", in any case, holds
                                                // SQL text and is stored only in masked form.
                                                if (newMetricName[i].ToLower() == "query")
                                                {
                                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: masking sql query.....", Global.DEBUG_LEVEL);
                                                    tempDic.Add(newMetricName[i], GetMaskedSql(val));
                                                }
                                                else {
                                                    if (newMetricName[i].Equals("ip")) {
                                                        val = Regex.Replace(val, "[^0-9.]", "");
                                                    }

                                                    // The root column's value is remembered for keying
                                                    // but the column also stays in the row dictionary.
                                                    if (!string.IsNullOrEmpty(rootName) && newMetricName[i].Equals(rootName))
                                                    {
                                                        rootMetricVal = val;
                                                    }
                                                    // The group column's value only decides which list
                                                    // the row joins; the column itself is left out of
                                                    // the row dictionary.
                                                    if (!string.IsNullOrEmpty(groupName) && newMetricName[i].Equals(groupName))
                                                    {
                                                        groupMetricVal = val;
                                                        Global.log.PrintText("ExecuteAndUpdateJSONString :: groupMetricVal - " + groupMetricVal, Global.DEBUG_LEVEL);
                                                    }
                                                    else
                                                    {
                                                        Type valType = reader[orgMetricName[i]].GetType();
                                                        // With MaintainDataType, byte, decimal, float, int
                                                        // and double values keep their type; every other
                                                        // type, including long and DBNull, is stored as its
                                                        // ToString text, which is empty for DBNull.
                                                        if (maintainDataType && (valType == typeof(byte) || valType == typeof(decimal) || valType == typeof(float) || valType == typeof(int) || valType == typeof(double)))
                                                        {
                                                            tempDic.Add(newMetricName[i], reader[orgMetricName[i]]);
                                                        }
                                                        else
                                                        {
                                                            tempDic.Add(newMetricName[i], val);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Placement per row: keyed by root value first, then by
                                        // group value, then added directly under JSONKeyName when
                                        // only a root name is set, otherwise appended to the list.
                                        // Adding directly means a second such row throws on the
                                        // duplicate key, so query-level IsRoot fits single-row
                                        // queries.
                                        if (!string.IsNullOrEmpty(rootMetricVal))
                                        {
                                            rootDic.Add(rootMetricVal, tempDic);
                                            // Cleared because the variable lives outside the row
                                            // loop, so a later row whose root value is empty is
                                            // not filed under the previous key; duplicate root
                                            // values throw on Add.
                                            rootMetricVal = string.Empty;
                                        }
                                        else if (!string.IsNullOrEmpty(groupMetricVal))
                                        {
                                            AddToGroupData(ref groupDic, tempDic, groupMetricVal);
                                        }
                                        else if(!string.IsNullOrEmpty(rootName)) {
                                            finalData.Add(JSONKeyName, tempDic);
                                        } else {
                                            finalList.Add(tempDic);
                                        }
                                        count++;
                                    }

                                    // With no rows and no root name an empty list is still added;
                                    // with a root name and no keyed rows nothing more is added
                                    // here. A JSONKeyName already present in finalData makes Add
                                    // throw into the catch.
                                    if (rootDic.Count > 0 && !string.IsNullOrEmpty(rootName))
                                    {
                                        finalData.Add(JSONKeyName, rootDic);
                                    }
                                    else if(groupDic.Count > 0)
                                    {
                                            Global.log.PrintText("ExecuteAndUpdateJSONString :: adding groupDic - " + JSONKeyName, Global.NORMAL_LEVEL);
                                            finalData.Add(JSONKeyName,groupDic);
                                    }
                                    else if (string.IsNullOrEmpty (rootName)) {
                                            finalData.Add(JSONKeyName, finalList);
                                    }                                    
                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: " + JSONKeyName + " data collected Successfully", Global.DEBUG_LEVEL);
                                }
                            }
                        }
                        else
                        {
                            Global.log.PrintText("ExecuteAndUpdateJSONString :: sqlCon or query is null", Global.NORMAL_LEVEL);
                        }
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("ExecuteAndUpdateJSONString :: Exception - " + JSONKeyName + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                        exceptions.Add(e.ToString());
                    }
                    finally
                    {
                        // Only a connection opened in this method is closed here; the caller's
                        // connection is never closed by this method.
                        if (reopenedCon != null)
                            SQLCloseConnection(reopenedCon);
                    }
                }
            }
            catch (Exception e)
            {
               Global.log.PrintText("ExecuteAndUpdateJSONString :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Appends a row to the list stored under its group value, creating the list on first use,
        /// so group values "A", "B", "A" give {"A": [row1, row3], "B": [row2]}; a value under that
        /// key that is not a List&lt;object&gt; makes the row be dropped.
        /// </summary>
        private void  AddToGroupData(ref Dictionary<string,object> groupDic, object metric, string groupMetricVal)
        {
            try
            {
                if (groupDic == null || metric == null)
                {
                    Global.log.PrintText("AddToGroupData :: input params null ... hence returning", Global.NORMAL_LEVEL);
                    return;
                }
                if (!string.IsNullOrEmpty(groupMetricVal))
                {
                    List<object> innerList=null;
                    if (groupDic.ContainsKey(groupMetricVal))
                    {
                        innerList=groupDic[groupMetricVal] as List<object>;
                        if(innerList!=null)
                            innerList.Add(metric);
                    }
                    else
                    {
                        innerList = new List<object>();
                        innerList.Add(metric);
                        groupDic.Add(groupMetricVal, innerList);
                    }
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("AddToGroupData:: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns the change from the previous value stored under the same name and then stores
        /// the new one, so 100, 130, 120 give 0, 30 and -10. The key is the display name alone, so
        /// every query and database using that name on this object shares one previous value.
        /// </summary>
        private double UpdateRawDataMap(string metricName, double value)
        {
            double newValue = 0;
            try
            {
                if (rawDataMap.Contains(metricName))
                {
                    double oldValue = (double)rawDataMap[metricName];
                    newValue = value - oldValue;
                }
                rawDataMap[metricName] = value;    
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateRawDataMap :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return newValue;
        }

        /// <summary>
        /// Replaces quoted strings and number literals with '?' while copying identifiers, spaces
        /// and operators, so "SELECT * FROM t WHERE id = 42 AND n = 'x'" becomes "SELECT * FROM t
        /// WHERE id = ? AND n = ?".
        /// </summary>
        private string GetMaskedSql(string sql)
        {
            if (sql == null)
            {
                return null;
            }

            StringBuilder output = new StringBuilder();
            try {
                // When masking is turned off globally, the text is returned as it came.
                if (Global.disableSQLQueryMasking) {
                    return sql;
                }

                int length = sql.Length, i;

                for (i = 0; i < length; i++)
                {
                    char c = sql[i];
                    // The quote that opens a literal must also close it; the inner loop leaves i
                    // on the closing quote and the for loop steps past it. A doubled quote starts
                    // a second literal, so 'it''s' becomes "??".
                    if (c == '\'' || c == '"') // Quoted string
                    {
                        output.Append('?');
                        i++;
                        char endQuoteChar = c;
                        while (i < length)
                        {
                            c = sql[i];
                            // A backslash skips the character after it, so an escaped quote does
                            // not end the literal.
                            if (c == '\\' && i < length - 1)
                                i++; // skip the next encoded char
                            else if (c == endQuoteChar)
                                break;
                            i++;
                        }
                        // An unterminated literal runs to the end, so everything after the opening
                        // quote is reduced to one '?'.
                        if (i >= length)
                            break;
                    }
                    else if (char.IsDigit(c) || (c == '.' && i < length - 1 && char.IsDigit(sql[i + 1]))) // Number value
                    {
                        output.Append('?');
                        while (i < length)
                        {
                            c = sql[i];
                            if (!char.IsDigit(c) && c != '.')
                                break;
                            i++;
                        }
                        if (i >= length)
                            break;
                        // Steps back one so the for loop's increment lands on the character that
                        // ended the number and handles it.
                        i--;
                    }
                    else if (char.IsLetter(c) || c == '_') // SQL identifier string
                    {
                        while (i < length)
                        {
                            c = sql[i];
                            if (!char.IsLetter(c) && c != '_' && !char.IsDigit(c))
                                break;

                            output.Append(c);
                            i++;
                        }
                        if (i >= length)
                            break;
                        i--;
                    }
                    else // don't care
                    {
                        // All other characters, such as spaces, commas, operators and brackets,
                        // are copied as they are.
                        output.Append(c);
                    }
                }
            } catch (Exception e) {
                Global.log.PrintText("GetMaskedSql :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            // After an exception the text masked up to that point is returned.
            return output.ToString();
        }
    }
}
