/*
 * Runs the SQL Server monitors against database scripts written to
 * host/sqlserver/<server>/<database>.sql, which define the system tables each query reads.
 * CreateAgent writes the master script and sets connection settings in Global.AppConfiguration for
 * a local SQLSERVER on HOST1 and a remote remote1. It also clears sqlClusterInfo and calls
 * SQLUtil.ResetAllConnections so that state from an earlier test carries no further. Each test
 * then runs Init and CollectData, or SQLUtil directly, and reads data files, child discovery files
 * and config-on-change files.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GalreTix.Apps;
using Xunit;

namespace GalreTix.Tests
{
    public class SqlJobTests
    {
        /// <summary>
        /// The sys.databases schema that most master scripts start from. Without inserts it
        /// describes a server with no databases.
        /// </summary>
        const string Databases = "CREATE TABLE sys.databases (name TEXT, database_id INT, state INT, state_desc TEXT, recovery_model_desc TEXT, compatibility_level INT);";

        static string CreateAgent(string appDetails, string server, string master)
        {
            string dir = Agent.Create(appDetails);
            Sql(dir, server, "master", master);
            // SQLSERVER connects to HOST1 with Windows authentication. remote1 is remote on port
            // 1433 with SQL Server authentication. Tests that add instances extend or copy this
            // table.
            Global.AppConfiguration = new Hashtable { { "SQLINSIGHT", new Hashtable {
                { "SQLSERVER", new Hashtable { { "host", "HOST1" }, { "authtype", "Windows Authentication" } } },
                { "remote1", new Hashtable { { "host", "remote1" }, { "port", "1433" }, { "isRemote", "true" }, { "authtype", "SQL Server Authentication" }, { "UserName", "sa" }, { "password", "pw" } } } } } };
            Global.sqlClusterInfo.Clear();
            SQLUtil.ResetAllConnections();
            return dir;
        }

        static void Sql(string dir, string server, string database, string script)
        {
            // server may contain a slash, as for the named instance dbfarm02/REPORTING, which then
            // gets a nested folder.
            Directory.CreateDirectory(dir + "host/sqlserver/" + server);
            Agent.Host(dir, "sqlserver/" + server + "/" + database + ".sql", script);
        }


        [Fact]
        public void SqlInsightCollectsQueriesSplitsJobsAndMasksQueryText()
        {
            // Only the SQLSERVER element is activated, and its file is the one read. Sessions 51
            // and 52 are user processes, so US is "2". Job history run_status 1, 0 and 4 puts ok,
            // bad and busy in JOBS, FAILEDJOBS and ACTIVEJOBS.
            string dir = CreateAgent("[{\"NAME\":\"SQLINSIGHT\",\"Elements\":[{\"ELEMENTNAME\":\"remote1\",\"MONKEY\":\"in-0\",\"LastCreatedJSONNum\":\"0\"},{\"ELEMENTNAME\":\"SQLSERVER\",\"MONKEY\":\"in-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}]}]", "HOST1",
                "ATTACH DATABASE ':memory:' AS msdb; CREATE TABLE sys.dm_exec_sessions (session_id INT, is_user_process INT); INSERT INTO sys.dm_exec_sessions VALUES (51, 1), (52, 1);" + Databases +
                "CREATE TABLE sys.objects (object_id INT, name TEXT); CREATE TABLE sys.sql_modules (object_id INT, definition TEXT); INSERT INTO sys.objects VALUES (1, 'p'); INSERT INTO sys.sql_modules VALUES (1, 'SELECT a FROM t WHERE b = ''x'' AND c > 42');" +
                "CREATE TABLE msdb.sysjobs (job_id INT, name TEXT); CREATE TABLE msdb.sysjobhistory (job_id INT, step_id INT, run_status INT, run_date INT, run_time INT);" +
                "INSERT INTO msdb.sysjobs VALUES (1, 'ok'), (2, 'bad'), (3, 'busy'); INSERT INTO msdb.sysjobhistory VALUES (1, 0, 1, 1, 1), (2, 0, 0, 1, 1), (3, 0, 4, 1, 1);");
            Agent.Host(dir, "services.txt", "MSSQLSERVER Running\n");
            // With masking on, the string literal 'x' and the number 42 in the module text must
            // become ?.
            Global.disableSQLQueryMasking = false;
            var app = new SQLInsight();
            Assert.True(app.Init());

            app.CollectData();

            var data = Agent.LastData(dir, "SQLINSIGHT_@SQLSERVER@");
            Assert.Equal(1, data["St"]);
            Assert.Equal("2", ((IDictionary)((IList)data["Sessions"])[0])["US"]);
            Assert.Equal("ok", ((IDictionary)((IList)data["JOBS"])[0])["name"]);
            Assert.Equal("bad", ((IDictionary)((IList)data["FAILEDJOBS"])[0])["name"]);
            Assert.Equal("busy", ((IDictionary)((IList)data["ACTIVEJOBS"])[0])["name"]);
            Assert.Equal("SELECT a FROM t WHERE b = ? AND c > ?", ((IDictionary)((IList)data["Modules"])[0])["query"]);
        }

        [Fact]
        public void LocalInstanceReportsServicesVersionAndClusterInfo()
        {
            string dir = CreateAgent("[{\"NAME\":\"SQLSERVER\",\"Elements\":[{\"ELEMENTNAME\":\"SQLSERVER\",\"VERSION\":\"15.0\",\"PRODUCTNAME\":\"SQL 2019\",\"MONKEY\":\"s-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}]}]", "HOST1", Databases);
            // SQLINSTANCES lists the local instance, and "NULL" in SQLREMOTEINSTANCES stands for
            // none.
            Agent.SetValues(Global.sqlMonitoringRegKey, new Dictionary<string, string> { { "SQLINSTANCES", "SQLSERVER" }, { "SQLREMOTEINSTANCES", "NULL" } });
            // MSSQLSERVER running gives ST 1 and SQLSERVERAGENT stopped gives SAST 0. The test
            // also expects SBST -1 and EC "-".
            Agent.Host(dir, "services.txt", "MSSQLSERVER Running\nSQLSERVERAGENT Stopped\n");
            Directory.CreateDirectory(dir + "host/scripts/SQLCluster.ps1.files");
            // The cluster script writes one output file per instance, here
            // SQLCluster_SQLSERVER.txt, reported as the SQLCluster group.
            Agent.Host(dir, "scripts/SQLCluster.ps1.files/SQLCluster_SQLSERVER.txt", "{\"IsClustered\":\"False\",\"CAN\":\"\"}");
            var app = new SQLMonitor();
            Assert.True(app.Init());

            app.CollectData();

            var data = Agent.LastData(dir, "SQLSERVER_@SQLSERVER@");
            var sql = (IDictionary)data["SQL"];
            Assert.Equal(1, sql["ST"]);
            Assert.Equal(0, sql["SAST"]);
            Assert.Equal(-1, sql["SBST"]);
            Assert.Equal("-", sql["EC"]);
            // The element's VERSION and PRODUCTNAME come back as Version and pn.
            Assert.Equal("15.0", sql["Version"]);
            Assert.Equal("SQL 2019", sql["pn"]);
            Assert.Equal("False", ((IDictionary)data["SQLCluster"])["IsClustered"]);
            Assert.Equal("s-1", data["mid"]);
        }

        [Fact]
        public void RemoteInstanceMapsPerfRowsDiscoversDatabasesAndSplitsTheDatabaseFile()
        {
            // IsChildDiscover enables MSSQL_DATABASE discovery. Database A is ONLINE (state 0) and
            // B is OFFLINE (state 6). The performance counters give User Connections 7 and data
            // file sizes of 2048 KB for A and 1024 KB for B.
            string dir = CreateAgent("[{\"NAME\":\"SQLSERVER\",\"Elements\":[{\"ELEMENTNAME\":\"remote1\",\"MONKEY\":\"r-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"isRemote\":\"true\",\"IsChildDiscover\":\"TRUE@MSSQL_DATABASE\"}]}]", "remote1",
                Databases + "INSERT INTO sys.databases VALUES ('A', 5, 0, 'ONLINE', 'FULL', 150), ('B', 6, 6, 'OFFLINE', 'FULL', 150);" +
                "CREATE TABLE sys.dm_os_performance_counters (object_name TEXT, counter_name TEXT, instance_name TEXT, cntr_value INT, cntr_type INT);" +
                "INSERT INTO sys.dm_os_performance_counters VALUES ('SQLServer:General Statistics', 'User Connections', '', 7, 65792), ('SQLServer:Databases', 'Data File(s) Size (KB)', 'A', 2048, 65792), ('SQLServer:Databases', 'Data File(s) Size (KB)', 'B', 1024, 65792);");
            // Each database has a data file (type 0) of size 100 and a log (type 1) of size 10.
            // With 8 KB pages, 100 gives DFSKB "800".
            string files = "CREATE TABLE sys.database_files (file_id INT, type INT, size INT); INSERT INTO sys.database_files VALUES (1, 0, 100), (2, 1, 10); CREATE TABLE sys.tables (name TEXT);";
            Sql(dir, "remote1", "A", files);
            Sql(dir, "remote1", "B", files);
            Agent.SetValues(Global.sqlMonitoringRegKey, new Dictionary<string, string> { { "SQLINSTANCES", "NULL" }, { "SQLREMOTEINSTANCES", "remote1" } });
            // Known databases and their child ids. Gone no longer exists on the server, so it must
            // still be reported, down (ST 0) with cid c-g.
            Global.DatabaseKeys = JSONAdaptor.JSONFormatter.Instance.ToObject("{\"SQLSERVER\":{\"r-1\":{\"MSSQL_DATABASE\":{\"A\":\"c-a\",\"B\":\"c-b\",\"Gone\":\"c-g\"}}}}") as Hashtable;
            // A limit of 700 forces the database data into more than one file. It is set back to
            // 150 * 1024 after collection.
            Global.maxDBDCFileSize = 700;
            var app = new SQLMonitor();
            Assert.True(app.Init());

            app.CollectData();
            Global.maxDBDCFileSize = 150 * 1024;

            var data = Agent.LastData(dir, "SQLSERVER_@remote1@");
            Assert.Equal("7", ((IDictionary)((IDictionary)data["SQL"])["Total"])["UC"]);
            Assert.Equal("2048", ((IDictionary)((IDictionary)data["DATABASES"])["A"])["DFS"]);
            string discovery = File.ReadAllText(dir + "Monitoring/conf/script-output/ChildDiscovery@SQLSERVER@MSSQL_DATABASE@remote1@.txt", Encoding.Unicode);
            // The discovery file reports the data file size in MB: 2048 KB / 1024 = 2.
            Assert.Contains("{\"DBName\":\"A\",\"Data File Size\":\"2\"}", discovery);
            var dbFiles = Directory.GetFiles(dir + "Monitoring/bin/DBData", "MSSQLDB_@remote1@_*.txt");
            Assert.True(dbFiles.Length > 1, "the database data is split past MaxDBDCFileSize");
            // A database may land in any of the split files, so all of them are gathered into one
            // map before checking.
            var databases = new Dictionary<string, IDictionary>();
            foreach (string file in dbFiles)
            {
                foreach (DictionaryEntry db in (IDictionary)Util.JSONStringToDictionary(File.ReadAllText(file, Encoding.Unicode))["DATABASES"])
                {
                    databases[(string)db.Key] = (IDictionary)db.Value;
                }
            }
            Assert.Equal(1, databases["A"]["ST"]);
            Assert.Equal("800", databases["A"]["DFSKB"]);
            Assert.Equal(0, databases["B"]["ST"]);
            Assert.Equal(0, databases["Gone"]["ST"]);
            Assert.Equal("c-g", databases["Gone"]["cid"]);
        }

        [Fact]
        public void RemoteNamedInstanceConnectsToHostAndInstanceAndAnUnreachableServerIsDown()
        {
            // The placeholders are replaced by hand because string.Format would treat the JSON
            // braces as format items and throw.
            string element = "{\"ELEMENTNAME\":\"{0}\",\"MONKEY\":\"{1}\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"isRemote\":\"true\"}";
            // REPORTING@dbfarm02 is written as instance@host, and its scripts sit under
            // dbfarm02/REPORTING. remote1 has no script here and must be reported with ST 0.
            string dir = CreateAgent("[{\"NAME\":\"SQLSERVER\",\"Elements\":[" + element.Replace("{0}", "REPORTING@dbfarm02").Replace("{1}", "n-1") + "," + element.Replace("{0}", "remote1").Replace("{1}", "r-1") + "]}]", "dbfarm02/REPORTING",
                Databases + "CREATE TABLE sys.dm_os_performance_counters (object_name TEXT, counter_name TEXT, instance_name TEXT, cntr_value INT, cntr_type INT);" +
                "INSERT INTO sys.dm_os_performance_counters VALUES ('SQLServer:General Statistics', 'User Connections', '', 9, 65792);");
            ((Hashtable)Global.AppConfiguration["SQLINSIGHT"])["REPORTING@dbfarm02"] = new Hashtable { { "host", "dbfarm02" }, { "port", "1433" }, { "isRemote", "true" }, { "authtype", "SQL Server Authentication" }, { "UserName", "sa" }, { "password", "pw" } };
            // Adds SQL Server authentication settings for the named instance, on host dbfarm02 and
            // port 1433.
            Agent.SetValues(Global.sqlMonitoringRegKey, new Dictionary<string, string> { { "SQLINSTANCES", "NULL" }, { "SQLREMOTEINSTANCES", "REPORTING@dbfarm02,remote1" } });
            var app = new SQLMonitor();
            Assert.True(app.Init());

            app.CollectData();

            var named = (IDictionary)Agent.LastData(dir, "SQLSERVER_@REPORTING@dbfarm02@")["SQL"];
            Assert.Equal(1, named["ST"]);
            Assert.Equal("9", ((IDictionary)named["Total"])["UC"]);
            Assert.Equal(0, Agent.LastData(dir, "SQLSERVER_@remote1@")["ST"]);
        }

        [Fact]
        public void RemoteInstancesReportTheCountersTheyHaveAndNoneOfAnotherInstance()
        {
            string element = "{\"ELEMENTNAME\":\"{0}\",\"MONKEY\":\"{0}-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"isRemote\":\"true\"}";
            string counters = Databases + "CREATE TABLE sys.dm_os_performance_counters (object_name TEXT, counter_name TEXT, instance_name TEXT, cntr_value INT, cntr_type INT);";
            string userConnections = "INSERT INTO sys.dm_os_performance_counters VALUES ('SQLServer:General Statistics', 'User Connections', '', 9, 65792);";
            // remote2 has Page life expectancy 300, and remote1 gets User Connections 9 in the
            // next script.
            string dir = CreateAgent("[{\"NAME\":\"SQLSERVER\",\"Elements\":[" + element.Replace("{0}", "remote2") + "," + element.Replace("{0}", "remote1") + "]}]", "remote2",
                counters + "INSERT INTO sys.dm_os_performance_counters VALUES ('SQLServer:Buffer Manager', 'Page life expectancy', '', 300, 65792);");
            Sql(dir, "remote1", "master", counters + userConnections);
            ((Hashtable)Global.AppConfiguration["SQLINSIGHT"])["remote2"] = new Hashtable(((Hashtable)Global.AppConfiguration["SQLINSIGHT"])["remote1"] as Hashtable) { ["host"] = "remote2" };
            // remote2's settings are a copy of remote1's with only the host changed.
            Agent.SetValues(Global.sqlMonitoringRegKey, new Dictionary<string, string> { { "SQLINSTANCES", "NULL" }, { "SQLREMOTEINSTANCES", "remote2,remote1" } });
            var app = new SQLMonitor();
            Assert.True(app.Init());

            app.CollectData();
            // For the second pass remote1 loses its counter row, while remote2 keeps reporting.
            Sql(dir, "remote1", "master", counters);
            app.CollectData();

            Assert.Equal(2, Agent.DataFiles(dir, "SQLSERVER_@remote2@").Count);
            Assert.Equal("300", ((IDictionary)((IDictionary)Agent.LastData(dir, "SQLSERVER_@remote2@")["SQL"])["Total"])["PLE"]);
            // Every remote1 file must carry its own mid, so no data from remote2 ends up under
            // remote1.
            Assert.All(Agent.DataFiles(dir, "SQLSERVER_@remote1@"), file => Assert.Contains("\"mid\":\"remote1-1\"", file));
        }

        [Fact]
        public void AvailabilityGroupIsCollectedDiscoveredAndItsConfigWritten()
        {
            // Reuses the stub master script written for WINHOST01, with the host renamed to HOST1
            // so that it matches the ReplicaName.
            string dir = CreateAgent("[{\"NAME\":\"SQLAG\",\"Elements\":[{\"ELEMENTNAME\":\"SQLSERVER@AG1\",\"InstanceName\":\"SQLSERVER\",\"ReplicaName\":\"HOST1\",\"MONKEY\":\"ag-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"SendAGConfig\":\"TRUE\",\"IsChildDiscover\":\"TRUE\"}]}]", "HOST1",
                File.ReadAllText(Path.Combine(Agent.Stubs, "host/sqlserver/WINHOST01/master.sql")).Replace("WINHOST01", "HOST1"));
            Agent.Host(dir, "services.txt", "MSSQLSERVER Running\n");
            ((Hashtable)((Hashtable)Global.AppConfiguration["SQLINSIGHT"])["SQLSERVER"])["version"] = "15.0";
            // Sets the local instance's version to 15.0 in the connection settings before the
            // SQLAG monitor is built.
            var app = new SQLAG();
            Assert.True(app.Init());
            // CheckAndStartConfigThread is called twice, and the field must still hold the same
            // thread object, so a second call starts no new thread.
            MethodInfo startConfigThread = typeof(SQLAG).GetMethod("CheckAndStartConfigThread", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo configThread = typeof(SQLAG).GetField("configOnChangeThread", BindingFlags.NonPublic | BindingFlags.Instance);
            startConfigThread.Invoke(app, null);
            object running = configThread.GetValue(app);
            startConfigThread.Invoke(app, null);
            Assert.Same(running, configThread.GetValue(app));

            app.CollectData();
            SQLAG.DiscoverSQLAGWithChild();
            app.UpdateAppConfig();

            // The AG data is read from the DBData folder rather than the usual one.
            var data = Agent.LastData(dir, "SQLAG_AG1", "DBData");
            Assert.Equal("2", ((IDictionary)data["AG_Details"])["RC"]);
            Assert.Equal("PRIMARY", ((IDictionary)((IDictionary)data["AG_Replica"])["HOST1"])["Rd"]);
            Assert.Equal("HOST1", data["repname"]);
            // The child discovery file for AG1 must list the stub's SalesDB database.
            Assert.Contains("SalesDB", File.ReadAllText(dir + "Monitoring/conf/script-output/ChildDiscovery@SQLAG@DatabaseDiscovery@SQLSERVER@AG1.txt", Encoding.Unicode));
            Assert.Contains("\"FCL\":\"3\"", File.ReadAllText(dir + "Monitoring/bin/ClusterData/SQLAG_ConfigOnChange_AG1.txt", Encoding.Unicode));
            // AGDiscovery.txt must mark the server as holding an AG and list AG1 with HOST1 as its
            // replica server.
            string discovery = File.ReadAllText(dir + "Monitoring/conf/script-output/AGDiscovery.txt", Encoding.Unicode);
            Assert.Contains("\"isAG\":\"TRUE\"", discovery);
            Assert.Contains("\"AGN\":\"AG1\",\"RSN\":\"HOST1\"", discovery);
        }
    
        [Fact]
        public void QueriesSkipNonSelectTextReportRawDeltasAndFallBackToTheComputerName()
        {
            // {0} is the value of t.v for each pass. The table victim is there so that a DROP
            // would have something to remove.
            string counters = "CREATE TABLE t (v INT); INSERT INTO t VALUES ({0}); CREATE TABLE victim (x INT);";
            string dir = CreateAgent(ServiceTests.WinBackupApp, "HOST1", string.Format(counters, 100));
            // The cluster info names VIRTUALSQL, but scripts exist only for HOST1. Both passes
            // must still return rows and record no errors.
            Global.sqlClusterInfo["SQLSERVER"] = new Hashtable { { "IsClustered", "True" }, { "CAN", "VIRTUALSQL" } };
            // Raw has IsRawData set, so the first pass gives 0 and the second gives 130 - 100 =
            // 30. Drop carries a second statement after the SELECT, and the test expects the query
            // to be skipped.
            File.WriteAllText(dir + "q.xml", "<Queries>" +
                "<Query Name=\"Raw\" Value=\"SELECT CAST(v AS FLOAT) AS v FROM t\"><Col Name=\"v\" DisplayName=\"V\" IsRawData=\"true\"/></Query>" +
                "<Query Name=\"Drop\" Value=\"SELECT v FROM t; DROP TABLE victim\"><Col Name=\"v\" DisplayName=\"V\"/></Query></Queries>");
            var sqlUtil = new SQLUtil("SQLSERVER", dir + "q.xml");
            var first = new Dictionary<string, object>();
            var errors = new List<string>();

            sqlUtil.ConnectAndCollectData(ref first, ref errors);
            // Rewrites the script with 130 so that the second pass sees a change of 30.
            Sql(dir, "HOST1", "master", string.Format(counters, 130));
            var second = new Dictionary<string, object>();
            sqlUtil.ConnectAndCollectData(ref second, ref errors);

            Assert.Equal("0", ((IDictionary)((IList)first["Raw"])[0])["V"]);
            Assert.Equal("30", ((IDictionary)((IList)second["Raw"])[0])["V"]);
            // The skipped query leaves no key, and adds nothing to errors either.
            Assert.False(first.ContainsKey("Drop"));
            Assert.Empty(errors);
        }
    }
}
