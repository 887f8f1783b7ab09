using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalreTix.Apps;
using GalreTix.Script;
using GalreTix.WMI;
using Xunit;

namespace GalreTix.Tests
{
    public class HostJobTests
    {

        [Fact]
        public void WinBackupMergesBackupDataWithServicesAndIdsThenSendsOnlyDisksWhenUnchanged()
        {
            string dir = Agent.Create(ServiceTests.WinBackupApp);
            Agent.Host(dir, "services.txt", "SDRSVC Stopped\nVSS Running\n");
            // The .out file supplies LBS and the free space of C:. The .err file beside it should
            // appear under DCError, keyed by the script's file name.
            Agent.Host(dir, "scripts/GetWindowsBackup.ps1.out", "{\"LBS\":\"0\",\"DISKS\":{\"C:\":{\"FS\":\"41\"}}}");
            Agent.Host(dir, "scripts/GetWindowsBackup.ps1.err", "backup catalog locked");
            Directory.CreateDirectory(dir + "Monitoring/bin/AppBin");
            // An existing ID file gives C: the id 3001, which the collector adds to the C: entry
            // under the key DISKS.
            File.WriteAllText(dir + "Monitoring/bin/AppBin/WINBACKUP_ID.info", "{\"DISKS\":{\"C:\":\"3001\"}}", Encoding.Unicode);
            var app = new WinBackup();
            Assert.True(app.Init());

            app.CollectData();
            var data = Agent.LastData(dir, "WINBACKUP");
            Assert.Equal("0", data["LBS"]);
            Assert.Equal("3001", ((IDictionary)((IDictionary)data["DISKS"])["C:"])["DISKS"]);
            Assert.Equal(0, data["ST"]);
            Assert.Equal(1, data["VSSSt"]);
            Assert.Equal("10080", data["EC"]);
            Assert.Equal("wb-1", data["mid"]);
            Assert.Equal("backup catalog locked", ((Dictionary<string, object>)data["DCError"])["GetWindowsBackup.ps1"]);

            // A second run with unchanged backup output leaves LBS out of the data file but still
            // sends DISKS.
            app.CollectData();
            data = Agent.LastData(dir, "WINBACKUP");
            Assert.False(data.ContainsKey("LBS"));
            Assert.True(data.ContainsKey("DISKS"));
        }

        [Fact]
        public void WinUpdateReportsHistoryPendingCountsAndServiceAndKeepsItsHistoryFile()
        {
            string dir = Agent.Create("[{\"NAME\":\"WINUPDATE\",\"Elements\":[{\"ELEMENTNAME\":\"WINUPDATE\",\"VERSION\":\"1\",\"MONKEY\":\"wu-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}]}]");
            Agent.Host(dir, "services.txt", "wuauserv Running\n");
            // isRebootPending TRUE should come back as RR "1", and KB1, which carries an HResult,
            // should be listed under FailedUpdates.
            Agent.Host(dir, "scripts/GetWindowsUpdateHistory.ps1.out", "{\"Time\":\"100\",\"isRebootPending\":\"TRUE\",\"updatetime\":{\"LastUpdateTime\":\"100\",\"SucessUpdateTime\":\"90\"},\"updates\":{\"KB1\":{\"HResult\":\"0x80240016\"}}}");
            // Two Security KBs with empty Critical and Definition lists give the counts 2 and 0
            // and a Total of 2; the KB lists go under PendingUpdates as Security_details.
            Agent.Host(dir, "scripts/WindowsPendingUpdate.ps1.out", "{\"Security\":[{\"KB\":\"KB2\"},{\"KB\":\"KB3\"}],\"Critical\":[],\"Definition\":[]}");
            var app = new WinUpdate();
            Assert.True(app.Init());

            app.CollectData();
            var data = Agent.LastData(dir, "WINUPDATE");
            Assert.Equal("100", data["LastUpdateTime"]);
            Assert.Equal("90", data["SucessUpdateTime"]);
            Assert.Equal("1", data["RR"]);
            Assert.True(((IDictionary)data["FailedUpdates"]).Contains("KB1"));
            Assert.Equal(2, data["Security"]);
            Assert.Equal(0, data["Critical"]);
            Assert.Equal(2, data["Total"]);
            Assert.True(((IDictionary)data["PendingUpdates"]).Contains("Security_details"));
            Assert.Equal(1, data["WUSST"]);
            Assert.Equal("-", data["EC"]);
            // Read through the lower-case monitoring path, the symlink made by Create; the history
            // file keeps the last update time of 100.
            Assert.Contains("\"prevlastupdatetime\":\"100\"", File.ReadAllText(dir + "monitoring/conf/updates/WinUpdatesDCHistory.txt"));

            // With standard error from the pending-update script, the next data file leaves
            // PendingUpdates out.
            Agent.Host(dir, "scripts/WindowsPendingUpdate.ps1.err", "update service stopped; the previous list is kept");
            app.CollectData();
            Assert.False(Agent.LastData(dir, "WINUPDATE").ContainsKey("PendingUpdates"));
            // The .err file is removed so that the next run reads the new list without an error;
            // KB4 must then reach both the data file and the history file.
            File.Delete(dir + "host/scripts/WindowsPendingUpdate.ps1.err");
            Agent.Host(dir, "scripts/WindowsPendingUpdate.ps1.out", "{\"Security\":[{\"KB\":\"KB4\"}],\"Critical\":[]}");
            app.CollectData();
            Assert.Contains("KB4", JSONAdaptor.JSONFormatter.Instance.ToJSON(Agent.LastData(dir, "WINUPDATE")["PendingUpdates"]));
            Assert.Contains("KB4", File.ReadAllText(dir + "monitoring/conf/updates/WinUpdatesDCHistory.txt"));
        }

        [Fact]
        public void ScheduledTasksWriteOneFilePerTaskAndKeepNextAndLastRunTimes()
        {
            string dir = Agent.Create("[{\"NAME\":\"SCHEDULEDTASK\",\"Elements\":[" +
                "{\"ELEMENTNAME\":\"Backup\",\"MONKEY\":\"t-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}," +
                "{\"ELEMENTNAME\":\"Cleanup\",\"MONKEY\":\"t-2\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}]}]");
            // Backup has two runs, the second with no next run time ("-"); Cleanup has one run
            // with neither time.
            Agent.Host(dir, "scripts/GetScheduledTaskDetails.ps1.out",
                "{\"Backup\":[{\"nextruntime\":\"200\",\"lastruntime\":\"100\"},{\"nextruntime\":\"-\",\"lastruntime\":\"50\"}],\"Cleanup\":[{\"nextruntime\":\"-\",\"lastruntime\":\"-\"}]}");
            var app = new ScheduledTaskMonitor();
            Assert.True(app.Init());

            app.CollectData();
            // Each task has its own data files, named SCHEDULEDTASK_@MONKEY@, and each execution
            // in them is tagged with that task's mid.
            var backup = Agent.LastData(dir, "SCHEDULEDTASK_@t-1@");
            var executions = (ArrayList)backup["executions"];
            Assert.Equal(2, executions.Count);
            Assert.Equal("t-1", ((Hashtable)executions[0])["mid"]);
            Assert.Single(Agent.DataFiles(dir, "SCHEDULEDTASK_@t-2@"));
            // ScheduledTaskConfig.txt keeps NRT and LRT for each task: Backup keeps 200 and 100,
            // and Cleanup's "-" next run time is stored as "0".
            var config = JSONAdaptor.JSONFormatter.Instance.ToObject(File.ReadAllText(dir + "Monitoring/Apps/ScheduledTaskConfig.txt", Encoding.Unicode)) as ArrayList;
            Assert.Equal("200", ((Hashtable)config[0])["NRT"]);
            Assert.Equal("100", ((Hashtable)config[0])["LRT"]);
            Assert.Equal("0", ((Hashtable)config[1])["NRT"]);
        }

        [Fact]
        public void ServiceStatusIsOneWhenRunningZeroWhenStoppedAndMinusOneWhenUnknown()
        {
            string dir = Agent.Create(ServiceTests.WinBackupApp);
            Agent.Host(dir, "services.txt", "Up Running\nDown Stopped\n");

            Assert.Equal(1, Util.IsServiceRunning("Up"));
            Assert.Equal(0, Util.IsServiceRunning("Down"));
            Assert.Equal(-1, Util.IsServiceRunning("Missing"));
        }

        [Fact]
        public void ScriptOutputAndStandardErrorComeBackSeparately()
        {
            string dir = Agent.Create(ServiceTests.WinBackupApp);
            Agent.Host(dir, "scripts/Check.vbs.out", "{\"a\":1}");
            Agent.Host(dir, "scripts/Check.vbs.err", "access denied");
            string error = null;

            // Standard output is returned and standard error comes back through the ref argument,
            // read from the .out and .err files.
            string output = ScriptUtil.ExecuteScript(Global.scriptDir + "Check.vbs", "localhost", "10", ref error);

            Assert.Equal("{\"a\":1}", output);
            Assert.Equal("access denied", error);
            // A 200000-character standard error checks that the error is read in full without the
            // run stalling until its 5-second timeout. A redirected stream that is never drained
            // can block a child process once the pipe buffer fills.
            string longError = new string('e', 200000);
            Agent.Host(dir, "scripts/Long.vbs.err", longError);
            Stopwatch watch = Stopwatch.StartNew();
            ScriptUtil.ExecuteScript(Global.scriptDir + "Long.vbs", "localhost", "5", ref error);
            Assert.True(watch.Elapsed.TotalSeconds < 5, "the script ends without waiting for its timeout");
            Assert.Equal(longError, error);
        }

        [Fact]
        public void KillingAProcessTreeEndsItsChildrenAndTheProcessItselfWhenAsked()
        {
            string dir = Agent.Create(ServiceTests.WinBackupApp);
            Process parent = Process.Start("sleep", "30"), child = Process.Start("sleep", "30"), single = Process.Start("sleep", "30");
            Directory.CreateDirectory(dir + "host/wmi");
            Agent.Host(dir, "wmi/Win32_Process.json", "[{\"ProcessID\":" + child.Id + ",\"ParentProcessID\":" + parent.Id + "}]");

            // With false only the children end and parent keeps running; the call with true then
            // ends parent itself.
            Util.KillProcessTree(parent, false);
            Assert.True(child.WaitForExit(5000));
            Assert.False(parent.HasExited);
            Util.KillProcessTree(parent, true);
            Util.KillProcess(single);

            Assert.True(parent.WaitForExit(5000));
            Assert.True(single.WaitForExit(5000));
        }

        [Fact]
        public void WmiCollectorQueriesInstancesReplacesValuesAndAddsIds()
        {
            string dir = Agent.Create(ServiceTests.WinBackupApp);
            Directory.CreateDirectory(dir + "host/wmi");
            // Four disks: C: and E: of type 3, D: of type 5, and F: with a null type. Together
            // they separate the WHERE filter, the value replacement and the null case.
            Agent.Host(dir, "wmi/Win32_LogicalDisk.json",
                "[{\"Name\":\"C:\",\"FreeSpace\":41,\"DriveType\":3},{\"Name\":\"D:\",\"FreeSpace\":0,\"DriveType\":5},{\"Name\":\"E:\",\"FreeSpace\":402,\"DriveType\":3},{\"Name\":\"F:\",\"FreeSpace\":7,\"DriveType\":null}]");
            // Disks.info and Disks.xml are written to this folder, and the mid and ids checked
            // below come from the info file found there.
            Global.appExecutableDirectory = dir;
            // mid m-1 is added to the whole export, and id-c is added to the C: instance of the
            // Disks group under the group's name.
            File.WriteAllText(dir + "Disks.info", "{\"mid\":\"m-1\",\"Disks\":{\"C:\":\"id-c\"}}", Encoding.Unicode);
            // Used twice: {0} adds attributes to the DriveType counter and {1} is the value that
            // replaces 3. This gives group Types (3 becomes 30) and group Labels (DefaultType
            // FALSE, 3 becomes Local).
            string types = "<Class Name=\"Win32_LogicalDisk\" Query=\"SELECT Name, DriveType FROM Win32_LogicalDisk\"><Counter Name=\"DriveType\" DisplayName=\"type\" ValueReplace=\"TRUE\"{0}><Value ActualValue=\"3\" DesiredValue=\"{1}\"/></Counter>" +
                "<Instances InstanceColumn=\"Name\"><Instance Pattern=\"*:\"/></Instances></Class>";
            // The Failing group holds an incomplete query, expected as an execution error. It also
            // holds a class whose DriveType counter is replaced with no Value entries and is then
            // read a second time under the name twice.
            File.WriteAllText(dir + "Disks.xml",
                "<WMICollector InfoFile=\"Disks.info\" Timeoutsec=\"10\"><NameSpace Path=\"root\\cimv2\"><Group Name=\"Failing\">" +
                "<Class Name=\"Win32_LogicalDisk\" Query=\"SELECT Name FROM\"><Counter Name=\"Name\" DisplayName=\"name\"/></Class>" +
                "<Class Name=\"Win32_LogicalDisk\" Query=\"SELECT Name FROM Win32_LogicalDisk\"><Counter Name=\"DriveType\" DisplayName=\"type\" ValueReplace=\"TRUE\"/><Counter Name=\"DriveType\" DisplayName=\"twice\"/></Class></Group>" +
                "<Group Name=\"Types\">" + string.Format(types, "", "30") + "</Group><Group Name=\"Labels\">" + string.Format(types, " DefaultType=\"FALSE\"", "Local") + "</Group><Group Name=\"Disks\">" +
                "<Class Name=\"Win32_LogicalDisk\" Query=\"SELECT Name, FreeSpace, DriveType FROM Win32_LogicalDisk WHERE DriveType = 3\">" +
                "<Counter Name=\"Name\" DisplayName=\"name\"/><Counter Name=\"FreeSpace\" DisplayName=\"free\"/>" +
                "<Counter Name=\"DriveType\" DisplayName=\"type\" ValueReplace=\"TRUE\" DefaultType=\"FALSE\"><Value ActualValue=\"3\" DesiredValue=\"Local\"/></Counter>" +
                "<Instances InstanceColumn=\"Name\"><Instance Pattern=\"*:\"/></Instances></Class></Group></NameSpace></WMICollector>");
            var wmi = new WMIExecution("Disks.xml");

            // Start is called twice, yet the checks below see the invalid query reported only
            // once, in the form query->message.
            wmi.Start();
            wmi.Start();
            var data = Util.JSONStringToDictionary(wmi.Export());

            var disks = (Dictionary<string, object>)data["Disks"];
            // Only C: and E: pass the WHERE DriveType = 3 filter, so D: and F: are absent from
            // Disks.
            Assert.Equal(new[] { "C:", "E:" }, disks.Keys.OrderBy(k => k));
            var c = (Dictionary<string, object>)disks["C:"];
            // free stays the JSON number 41, an int, while type 3 is replaced by the string Local.
            Assert.Equal(41, c["free"]);
            Assert.Equal("Local", c["type"]);
            Assert.Equal("id-c", c["Disks"]);
            Assert.Equal("m-1", data["mid"]);
            Assert.Equal("SELECT Name FROM->Invalid query SELECT Name FROM", wmi.executionErrors.ToString());
            var replaced = (Dictionary<string, object>)data["Types"];
            // In Types, C: gets 30 as a number, not the string "30". D:'s 5 has no matching Value
            // and is kept, and F:, with a null DriveType, still appears.
            Assert.Equal(30, ((Dictionary<string, object>)replaced["C:"])["type"]);
            Assert.Equal(5, ((Dictionary<string, object>)replaced["D:"])["type"]);
            Assert.True(replaced.ContainsKey("F:"));
            // Under DefaultType FALSE, D:'s unmatched 5 is also kept as the number 5.
            Assert.Equal(5, ((Dictionary<string, object>)((Dictionary<string, object>)data["Labels"])["D:"])["type"]);
        }
    }
}
