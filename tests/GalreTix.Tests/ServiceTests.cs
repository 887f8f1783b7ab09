using System;
using System.Diagnostics;
using System.Threading;
using GalreTix;
using Xunit;

namespace GalreTix.Tests
{
    public class ServiceTests
    {
        internal const string WinBackupApp = "[{\"NAME\":\"WINBACKUP\",\"Elements\":[{\"ELEMENTNAME\":\"WINBACKUP\",\"VERSION\":\"windowsBackup\",\"MONKEY\":\"wb-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\",\"POLLINTERVAL\":\"5\"}]}]";

        [Fact]
        public void ServiceSkipsFirstPassThenWritesDataFileAndStops()
        {
            string dir = Agent.Create(WinBackupApp);
            AppMonitor monitor = new AppMonitor();
            monitor.StartMonitoring();
            Stopwatch watch = Stopwatch.StartNew();
            while (Agent.DataFiles(dir, "WINBACKUP").Count == 0 && watch.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(200);
            }
            monitor.StopMonitoring();

            var files = Agent.DataFiles(dir, "WINBACKUP");
            Assert.NotEmpty(files);
            Assert.True(watch.Elapsed.TotalSeconds >= 5, "the first pass is skipped, then the agent sleeps before the next");
            var data = Util.JSONStringToDictionary(files[0]);
            Assert.Equal("wb-1", data["mid"]);
            Assert.True(data.ContainsKey("ST") && data.ContainsKey("DCError"));
            Assert.Equal("TRUE", Agent.ReadValue(Global.regKeyName_64, "IsValidAppStop"));
        }
    }
}
