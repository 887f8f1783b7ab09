/*
 * Runs the agent's service loop and data collection as the agent does. One test starts AppMonitor,
 * waits for data files, triggers a reload of the app list through a registry flag, then stops it.
 * Another reloads scheduled tasks directly through DataCollection, and a third logs into a folder
 * that does not exist. WaitFor polls instead of sleeping a fixed time, so slower machines still
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using GalreTix;
using Xunit;

namespace GalreTix.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Polls every 200 ms for up to 30 s and returns either way without throwing. The caller's
        /// assertions then show whether the condition was reached.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Shared with the other test classes: one WINBACKUP element with MONKEY wb-1 and
        /// POLLINTERVAL 5.
        /// </summary>
        internal const string WinBackupApp = "[{\"NAME\":\"WINBACKUP\",\"Elements\":[{\"ELEMENTNAME\":\"WINBACKUP\",\"VERSION\":\"windowsBackup\",\"MONKEY\":\"wb-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"POLLINTERVAL\":\"5\"}]}]";

        // Stops the service and waits for its thread to end, so that it runs on into no other test.
        static void Stop(AppMonitor monitor)
        {
            monitor.StopMonitoring();
            WaitFor(() => monitor.ServiceThreadStatus() == System.Threading.ThreadState.Stopped);
        }

        // One service for the whole run: its watcher thread and flags are static, as in the agent.
        [Fact]
        public void ServiceSkipsFirstPassWritesDataReloadsAddedAppsAndStops()
        {
            string dir = Agent.Create(WinBackupApp);
            // The apminsight.json stub with one site. ApmData.txt must hold its apmKey and keep
            // the same write time after the reload below.
            Agent.Host(dir, "apminsight.json", "{\"sites\":[{\"name\":\"Shop\",\"apmKey\":\"k1\"}]}");
            AppMonitor monitor = new AppMonitor();
            monitor.StartMonitoring();
            Stopwatch watch = Stopwatch.StartNew();
            WaitFor(() => Agent.DataFiles(dir, "WINBACKUP").Count > 0);
            // The time to the first data must be at least the 5 s poll interval.
            double firstData = watch.Elapsed.TotalSeconds;
            var data = Util.JSONStringToDictionary(Agent.DataFiles(dir, "WINBACKUP")[0]);
            string apmFile = dir + "Monitoring/apminsight/data/ApmData.txt";
            WaitFor(() => File.Exists(apmFile));
            DateTime apmWritten = File.GetLastWriteTimeUtc(apmFile);

            // TrimEnd(']') removes only the final bracket, because the character before it is '}'.
            // The WINUPDATE app is then appended as a second array item.
            File.WriteAllText(Global.appDetailsFilePath, WinBackupApp.TrimEnd(']') +
                ",{\"NAME\":\"WINUPDATE\",\"Elements\":[{\"ELEMENTNAME\":\"WINUPDATE\",\"VERSION\":\"1\",\"MONKEY\":\"wu-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"POLLINTERVAL\":\"5\"}]}]", Encoding.Unicode);
            // After this flag is set, WINUPDATE data must appear, and the flag must read FALSE
            // again once the service has handled it.
            Agent.SetValues(Global.regKeyName_64, new Dictionary<string, string> { { "IsAppConfigUpdated", "TRUE" } });
            WaitFor(() => Agent.DataFiles(dir, "WINUPDATE").Count > 0);
            Stop(monitor);

            Assert.True(firstData >= 5, "the first pass is skipped, then the agent sleeps before the next");
            Assert.Equal("wb-1", data["mid"]);
            Assert.True(data.ContainsKey("ST") && data.ContainsKey("DCError"));
            Assert.Contains("\"apmKey\":\"k1\"", File.ReadAllText(apmFile, Encoding.Unicode));
            Assert.Equal(apmWritten, File.GetLastWriteTimeUtc(apmFile));
            Assert.NotEmpty(Agent.DataFiles(dir, "WINUPDATE"));
            Assert.Equal("FALSE", Agent.ReadValue(Global.regKeyName_64, "IsAppConfigUpdated"));
            Assert.Equal("TRUE", Agent.ReadValue(Global.regKeyName_64, "IsValidAppStop"));
        }

        static string Tasks(params string[] names)
        {
            // Builds one SCHEDULEDTASK app with an element per task name, each with MONKEY set to
            // the name plus "-1".
            return "[{\"NAME\":\"SCHEDULEDTASK\",\"Elements\":[" + string.Join(",", Array.ConvertAll(names, name =>
                "{\"ELEMENTNAME\":\"" + name + "\",\"MONKEY\":\"" + name + "-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"}")) + "]}]";
        }

        [Fact]
        public void AReloadStartsTheScheduledTasksThatTakeThePlaceOfOthers()
        {
            string dir = Agent.Create(Tasks("Backup", "Cleanup"));
            Agent.Host(dir, "scripts/GetScheduledTaskDetails.ps1.out", "{\"Backup\":[],\"Cleanup\":[],\"Archive\":[]}");
            var collection = new DataCollection();
            // InitAllAppObjects is private. It is invoked to build objects for Backup and Cleanup
            // before the list changes.
            typeof(DataCollection).GetMethod("InitAllAppObjects", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(collection, null);

            // Archive takes the place of Cleanup. StartDC with the updated flag set must then
            // write exactly one data file for the Archive element.
            File.WriteAllText(Global.appDetailsFilePath, Tasks("Backup", "Archive"), Encoding.Unicode);
            Agent.SetValues(Global.regKeyName_64, new Dictionary<string, string> { { "IsAppConfigUpdated", "TRUE" } });
            collection.StartDC();

            Assert.Single(Agent.DataFiles(dir, "SCHEDULEDTASK_@Archive-1@"));
        }

        [Fact]
        public void ALogFileThatCannotBeWrittenIsPassedOver()
        {
            string dir = Agent.Create(WinBackupApp);
            // The log folder does not exist. PrintText must neither throw nor create the file.
            Global.logFilePath = dir + "missing/AppsLog.txt";
            Global.log = new Log();

            Global.log.PrintText("lost");

            Assert.False(File.Exists(Global.logFilePath));
        }
    }
}
