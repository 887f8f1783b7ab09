/*
 * Runs the server-app collectors end to end in a test agent folder. Each test writes a metrics or
 * WMI config and host outputs, runs Init and then CollectData on one monitor, and reads the last
 * data file the agent wrote. CreateAgent points the global executable folder and AppMonitorDetails
 * path at that folder before any monitor starts, so configs are looked up there. Some tests change
 * shared globals such as appChildDataCount and plusPerfmon, then set them back right after
 * collecting so later tests run with 100 and false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using GalreTix.Apps;
using GalreTix.Utils;
using Xunit;

namespace GalreTix.Tests
{
    // The perfmon, WMI and script driven apps, with configs of the tests' own over counters that Mono has.
    public class ServerJobTests
    {
        /// <summary>
        /// Builds a one-app, one-element app list whose MONKEY is the element name plus "-1", which
        /// the tests expect back as "mid" (IISSERVER gives IISSERVER-1). The extra text is spliced
        /// inside the element object, so it must begin with a comma.
        /// </summary>
        static string App(string name, string element, string extra = "")
        {
            return "[{\"NAME\":\"" + name + "\",\"Elements\":[{\"ELEMENTNAME\":\"" + element + "\",\"MONKEY\":\"" + element + "-1\",\"MONITORACTIVATED\":\"TRUE\",\"LastCreatedJSONNum\":\"0\"" + extra + "}]}]";
        }

        // An agent whose executable folder (where the metrics configs are read) is the test's own.
        static string CreateAgent(string appDetails, params string[] files)
        {
            string dir = Agent.Create(appDetails);
            // Set after Agent.Create so that the metric configs written below, and
            // AppMonitorDetails.txt, are found in this test's folder.
            Global.appExecutableDirectory = dir;
            Global.appMonitorDetailsPath = dir + "AppMonitorDetails.txt";
            // files is read as name and content pairs: files[0] is a file name and files[1] its
            // text, and so on. An odd count would index past the end.
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(dir + files[i], files[i + 1], Encoding.Unicode);
            }
            return dir;
        }


        static string Metrics(string groups)
        {
            // Every generated config has the root name T and allows up to 50 instances.
            return "<Metrics Name=\"T\" MaxInstance=\"50\">" + groups + "</Metrics>";
        }

        /// <summary>
        /// A Processor category template: {0} and {1} are the display names of the two counters and
        /// {2} is the Instances XML. Each collector test reuses it under the counter names its
        /// monitor expects.
        /// </summary>
        const string Cpu = "<Category Name=\"Processor\" HasInstances=\"true\"><Instances>{2}</Instances><Counter Name=\"% Processor Time\" DisplayName=\"{0}\" Type=\"float\"/><Counter Name=\"% User Time\" DisplayName=\"{1}\" Type=\"float\"/></Category>";

        [Fact]
        public void PerfmonCollectorSelectsInstancesAppliesFactorsAndTypesAndComputesRawDeltas()
        {
            // Three groups. Cpu selects numbered instances by pattern plus _Total. Mem divides
            // bytes by the Factor 1048576 and types the result as long. Raw has IsRawData set, so
            // it reports the change between passes.
            string dir = CreateAgent(ServiceTests.WinBackupApp, "t.xml", Metrics(
                "<Group Name=\"Cpu\">" + string.Format(Cpu, "PT", "UT", "<Instance Pattern=\"[0-9]*\"/><Instance Name=\"_Total\"/>") + "</Group>" +
                "<Group Name=\"Mem\"><Category Name=\"Mono Memory\"><Counter Name=\"Total Physical Memory\" DisplayName=\"MB\" Factor=\"1048576\" Type=\"long\"/></Category></Group>" +
                "<Group Name=\"Raw\"><Category Name=\"Processor\" HasInstances=\"true\"><Instances><Instance Name=\"_Total\"/></Instances><Counter Name=\"% Processor Time\" DisplayName=\"RPT\" IsRawData=\"true\" Type=\"float\"/></Category></Group>"));
            var service = new PerfMonitor.Services.PerformanceMonitorService();

            // The first Start, RecordData and ResetData pass gives the raw counter a base value.
            // After 300 ms the second pass reports a delta, and its export is the data checked
            // below.
            service.Start("t.xml");
            service.RecordData();
            service.ResetData();
            Thread.Sleep(300);
            service.Start("t.xml");
            service.RecordData();
            var data = Util.JSONStringToDictionary(service.Export());
            service.ResetData();
            // A config that does not exist must still export, with ErrCode 1 and a Msg naming the
            // file.
            service.Start("missing.xml");
            service.RecordData();
            var missing = Util.JSONStringToDictionary(service.Export());

            var cpu = (IDictionary)data["Cpu"];
            // The pattern [0-9]* is expected to match instances 0 and 1, and _Total is reported
            // under the key Total.
            Assert.Equal(new[] { "0", "1", "Total" }, cpu.Keys.Cast<string>().OrderBy(k => k));
            double pt = Convert.ToDouble(((IDictionary)cpu["Total"])["PT"]);
            // A float counter must already come rounded to two decimals.
            Assert.Equal(Math.Round(pt, 2), pt);
            double mb = Convert.ToDouble(((IDictionary)((IDictionary)data["Mem"])["Total"])["MB"]);
            double expected = new System.Diagnostics.PerformanceCounter("Mono Memory", "Total Physical Memory").NextValue() / 1048576;
            // The expected MB reads the same counter directly and divides by the factor, rounded
            // because the type is long. For example, 8589934592 bytes / 1048576 gives 8192.
            Assert.Equal(Math.Round(expected), mb);
            double delta = Convert.ToDouble(((IDictionary)((IDictionary)data["Raw"])["Total"])["RPT"]);
            Assert.InRange(delta, 0, 100);
            // "-" in ErrCode marks a pass that had no error.
            Assert.Equal("-", data["ErrCode"]);
            Assert.Equal(1, missing["ErrCode"]);
            Assert.Contains("missing.xml", (string)missing["Msg"]);
        }

        [Fact]
        public void IisReportsCountsFromItsConfigurationAndApplicationTransfer()
        {
            // The Applications group reuses the CPU counters under the names nRecPs and nSentPs,
            // whose sum the monitor is expected to add as APPTF.
            string dir = CreateAgent(App("IIS", "IISSERVER"), "IISMetricsConfig.xml", Metrics(
                "<Group Name=\"IIS\">" + string.Format(Cpu, "PT", "UT", "<Instance Name=\"_Total\"/>") + "</Group>" +
                "<Group Name=\"Applications\">" + string.Format(Cpu, "nRecPs", "nSentPs", "<Instance Pattern=\"[0-9]*\"/>") + "</Group>"));
            // s1 has one application, s2 has two and s3 has none, giving 3 sites, 2 application
            // pools and 3 applications for SC, APC and AC below.
            Agent.Host(dir, "applicationHost.config", "<configuration><system.applicationHost><applicationPools><add name=\"a\"/><add name=\"b\"/></applicationPools>" +
                "<sites><site name=\"s1\"><application path=\"/\"/></site><site name=\"s2\"><application path=\"/\"/><application path=\"/x\"/></site><site name=\"s3\"/></sites></system.applicationHost></configuration>");
            var app = new IISMonitor();
            Assert.True(app.Init());

            app.CollectData();

            var data = Agent.LastData(dir, "IISSERVER");
            var iis = (IDictionary)data["IIS"];
            Assert.Equal(3, iis["SC"]);
            Assert.Equal(2, iis["APC"]);
            Assert.Equal(3, iis["AC"]);
            var cpu0 = (IDictionary)((IDictionary)data["Applications"])["0"];
            // APPTF is compared as a string: the sum of the two doubles converted with ToString.
            Assert.Equal((Convert.ToDouble(cpu0["nRecPs"]) + Convert.ToDouble(cpu0["nSentPs"])).ToString(), cpu0["APPTF"]);
            Assert.Equal("IISSERVER-1", data["mid"]);
        }

        [Fact]
        public void IisDropsSitesWithoutDataAndValuesAtTheCounterMaximum()
        {
            CreateAgent(App("IIS", "IISSERVER"));
            Agent.Host(Global.agentInstallDir, "applicationHost.config", "<configuration/>");
            var app = new IISMonitor();
            app.Init();
            // UpdateData is private, so it is called through reflection on a hand-built JSON
            // string rather than on collected counters.
            MethodInfo updateData = typeof(IISMonitor).GetMethod("UpdateData", BindingFlags.NonPublic | BindingFlags.Instance);

            // Site a has only B, b has CC, and c is marked deleted. The top-level Bad and the
            // Total CC both hold 4294967296.
            string json = (string)updateData.Invoke(app, new object[] {
                "{\"IIS\":{\"Total\":{\"CC\":4294967296,\"RPS\":3}},\"Sites\":{\"a\":{\"B\":1},\"b\":{\"CC\":2},\"c\":{\"deleted\":\"true\"}},\"Bad\":4294967296}" });
            var data = Util.JSONStringToDictionary(json);

            // The test expects site b to be dropped while a and the deleted-marked c are kept.
            Assert.Equal(new[] { "a", "c" }, ((IDictionary)data["Sites"]).Keys.Cast<string>().OrderBy(k => k));
            // A value of 4294967296 is removed both at the top level and inside a group, while RPS
            // 3 beside it stays.
            Assert.False(data.ContainsKey("Bad"));
            var total = (IDictionary)((IDictionary)data["IIS"])["Total"];
            Assert.False(total.Contains("CC"));
            Assert.Equal(3, total["RPS"]);
        }

        [Fact]
        public void ExchangeSumsQueuesAndMergesAssetDetails()
        {
            // The element carries VERSION 15.2.1118.7, and the test writes Xchg19MetricsConfig.xml
            // and expects its XCHG group in the data.
            string dir = CreateAgent(App("MSEXCHANGE", "MSEXCHANGE", ",\"VERSION\":\"15.2.1118.7\""), "Xchg19MetricsConfig.xml", Metrics(
                "<Group Name=\"XCHG\">" + string.Format(Cpu, "EARDQL", "IARDQL", "<Instance Name=\"_Total\"/>") + "</Group>"));
            Directory.CreateDirectory(dir + "Monitoring/conf/PSTemp");
            // A PowerShell object XML in PSTemp whose Edition property must be merged into the
            // XCHG group. The PSTemp folder must be gone after collection.
            File.WriteAllText(dir + "Monitoring/conf/PSTemp/XCHG_a.xml", "<Objects><Object><Property Name=\"Edition\">Standard</Property></Object></Objects>");
            var app = new XchgMonitor();
            Assert.True(app.Init());

            app.CollectData();

            var xchg = (IDictionary)Agent.LastData(dir, "MSEXCHANGE")["XCHG"];
            var total = (IDictionary)xchg["Total"];
            // ARDQL is the sum of the two queue lengths, added as strings through
            // GalreTix.Math.Add.
            Assert.Equal(GalreTix.Math.Add(Convert.ToString(total["EARDQL"]), Convert.ToString(total["IARDQL"])), xchg["ARDQL"]);
            Assert.Equal("Standard", xchg["Edition"]);
            Assert.False(Directory.Exists(dir + "Monitoring/conf/PSTemp"));
            Assert.Equal("MSEXCHANGE-1", Agent.LastData(dir, "MSEXCHANGE")["mid"]);
        }

        [Fact]
        public void SharePointReportsServicesAndCounters()
        {
            string dir = CreateAgent(App("SHAREPOINT", "SHAREPOINT", ",\"VERSION\":\"2016\""), "SharePoint16MetricsConfig.xml", Metrics("<Group Name=\"SP\">" + string.Format(Cpu, "PT", "UT", "<Instance Name=\"_Total\"/>") + "</Group>"));
            // W3SVC is stopped, SPAdminV4 is running and no timer service is listed. The test
            // expects ST 0, adminSt 1 and TimerSt -1, with EC "10004".
            Agent.Host(dir, "services.txt", "W3SVC Stopped\nSPAdminV4 Running\n");
            Directory.CreateDirectory(dir + "Monitoring/bin/AppBin");
            // The SharePoint PowerShell config comes from the source tree beside the stubs and is
            // placed in AppBin, where Init is expected to find it.
            File.Copy(Path.Combine(Agent.Stubs, "../src/Config/SharePointPS.xml"), dir + "Monitoring/bin/AppBin/SharePointPS.xml");
            var app = new SharepointMonitor();
            Assert.True(app.Init());

            app.CollectData();

            var data = Agent.LastData(dir, "SHAREPOINT");
            var sp = (IDictionary)data["SP"];
            Assert.Equal(0, sp["ST"]);
            Assert.Equal(1, sp["adminSt"]);
            Assert.Equal(-1, sp["TimerSt"]);
            Assert.Equal("10004", sp["EC"]);
            Assert.True(((IDictionary)sp["Total"]).Contains("PT"));
            Assert.Equal("SHAREPOINT-1", data["mid"]);
            File.WriteAllText(dir + "farm.xml", "<Objects><Object><Property Name=\"Url\">a</Property></Object><Object><Property Name=\"Url\">b</Property></Object>" +
                "<Object><Property Name=\"Id\">7</Property><Property Name=\"Url\">c</Property></Object></Objects>");
            // Objects without an Id all go under the default key Farm, so b replaces a. An object
            // with an Id is keyed by that value, here 7.
            var farm = XMLUtil.ConvertPSXmlToDic(dir + "farm.xml", new ArrayList { "Id" }, "Farm");
            Assert.Equal("b", ((IDictionary)farm["Farm"])["Url"]);
            Assert.Equal("c", ((IDictionary)farm["7"])["Url"]);
        }

        [Fact]
        public void ClusterSendsResourceGroupsOnlyWhenChangedAndWritesConfigOnChange()
        {
            string dir = CreateAgent(App("WINFOCLUSTER", "WINFOCLUSTER"), "FOClusterPerfMetricsConfig.xml", Metrics("<Group Name=\"ClusterPerf\">" + string.Format(Cpu, "PT", "UT", "<Instance Name=\"_Total\"/>") + "</Group>"));
            Agent.Host(dir, "services.txt", "ClusSvc Running\nW32Time Stopped\n");
            // The cluster script output has one resource group and one node. The test compares the
            // first and second passes, which use the same output.
            Agent.Host(dir, "scripts/wincluster_config.vbs.out", "{\"ResourceGroup\":{\"G1\":{\"ST\":\"Online\"}},\"Nodes\":{\"N1\":{\"ST\":\"Up\"}}}");
            // The ClusterConfig registry value and WinCluster.sendperf are set before Init. The
            // first pass is then expected to carry ClusterPerf as well as ResourceGroup.
            Agent.SetValues(Global.regKeyName, new Dictionary<string, string> { { "ClusterConfig", "true" } });
            WinCluster.sendperf = true;
            var app = new WinCluster();
            Assert.True(app.Init());

            app.CollectData();
            var first = Agent.LastData(dir, "WINFOCLUSTER");
            app.CollectData();
            var second = Agent.LastData(dir, "WINFOCLUSTER");
            string configFile = dir + "Monitoring/bin/ClusterData/configOnChange.txt";
            // configOnChange.txt may appear after CollectData returns, so the test polls up to 50
            // times at 100 ms (5 s in all) before reading it.
            for (int i = 0; i < 50 && !File.Exists(configFile); i++) Thread.Sleep(100);
            app.UpdateAppConfig();

            // ClusSvc running gives ST 1, and W32Time stopped gives TimeSt 0.
            Assert.Equal(1, ((IDictionary)first["Cluster"])["ST"]);
            Assert.Equal(0, ((IDictionary)first["Cluster"])["TimeSt"]);
            Assert.True(first.ContainsKey("ResourceGroup") && first.ContainsKey("ClusterPerf"));
            // An unchanged ResourceGroup is left out of the second pass, but Nodes is sent again.
            Assert.False(second.ContainsKey("ResourceGroup"));
            Assert.True(second.ContainsKey("Nodes"));
            Assert.Contains("\"Nodes\"", File.ReadAllText(configFile, Encoding.Unicode));
        }

        [Fact]
        public void HyperVMergesServicesCountersAndVirtualMachines()
        {
            string dir = CreateAgent(App("HYPERV", "HYPERV"), "HyperVMetricsConfig.xml", Metrics("<Group Name=\"HyperVPerf\">" + string.Format(Cpu, "PT", "UT", "<Instance Name=\"_Total\"/>") + "</Group>"));
            // The OS name is set before Init, together with the services and the GetHyperv.ps1
            // output the monitor reads.
            Global.osName = "Windows Server 2019 Datacenter";
            Agent.Host(dir, "services.txt", "vmms Running\nvmicheartbeat Stopped\n");
            Agent.Host(dir, "scripts/GetHyperv.ps1.out", "{\"VM\":{\"web01\":{\"ST\":\"Running\"}}}");
            var app = new HyperV();
            Assert.True(app.Init());

            app.CollectData();

            var data = Agent.LastData(dir, "HYPERV");
            // vmms running gives ST 1, vmicheartbeat stopped gives HHS 0, and the VM group is
            // passed through from the script output.
            Assert.Equal(1, ((IDictionary)data["HyperV"])["ST"]);
            Assert.Equal(0, ((IDictionary)data["HyperV"])["HHS"]);
            Assert.Equal("Running", ((IDictionary)((IDictionary)data["VM"])["web01"])["ST"]);
            Assert.True(((IDictionary)data["HyperVPerf"]).Contains("Total"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ActiveDirectoryMergesPerfmonWmiAndInventoryWithNewSamCounts(bool plusPerfmon)
        {
            string config = Metrics("<Group Name=\"AD\">" + string.Format(Cpu, "PT", "UT", "<Instance Name=\"_Total\"/>") + "</Group>");
            // AppMonitorDetails.txt maps AD to its perfmon config ad.xml and WMI config adwmi.xml.
            // The WMI config queries Win32_NTDomain keyed by DomainName, and ad.info supplies the
            // value d-1 for CORP.
            string dir = CreateAgent(App("AD", "ADSERVER"), "AppMonitorDetails.txt", "{\"AD\":[{\"perfmonxml\":\"ad.xml\",\"wmixml\":\"adwmi.xml\"}]}", "ad.xml", config, "ad.info", "{\"Domains\":{\"CORP\":\"d-1\"}}",
                "adwmi.xml", "<WMICollector InfoFile=\"ad.info\" Timeoutsec=\"10\"><NameSpace Path=\"root\\cimv2\"><Group Name=\"Domains\"><Class Name=\"Win32_NTDomain\" Query=\"SELECT DomainName FROM Win32_NTDomain\">" +
                "<Counter Name=\"DomainName\" DisplayName=\"name\"/><Instances InstanceColumn=\"DomainName\"><Instance Pattern=\"*\"/></Instances></Class></Group></NameSpace></WMICollector>");
            Directory.CreateDirectory(dir + "Monitoring/bin/AppBin");
            File.WriteAllText(dir + "Monitoring/bin/AppBin/ad.xml", config);
            // The SAM info file holds the previous counts 40 and 300. With the script's new 42 and
            // 310, the deltas are SMSM 2 and SMSU 10, and the file must be rewritten with
            // ComputerCount 42. Backslashes are replaced so the path works on the test host.
            File.WriteAllText(Global.adSamInfoFilePath.Replace('\\', '/'), "{\"ComputerCount\":40,\"UserCount\":300}", Encoding.Unicode);
            Directory.CreateDirectory(dir + "host/wmi");
            Agent.Host(dir, "wmi/Win32_NTDomain.json", "[{\"DomainName\":\"CORP\"}]");
            Agent.Host(dir, "services.txt", "NTDS Running\nkdc Stopped\n");
            Agent.Host(dir, "scripts/GetADInventoryDetails.vbs.out", "{\"CPC\":42,\"USC\":310}");
            Global.plusPerfmon = plusPerfmon;
            var app = new ApplicationMonitor();
            Assert.True(app.Init());

            app.CollectData();
            // Reset at once so that the true case of the theory does not carry into other tests.
            Global.plusPerfmon = false;

            var data = Agent.LastData(dir, "ADSERVER");
            var total = (IDictionary)((IDictionary)data["AD"])["Total"];
            Assert.Equal(2, total["SMSM"]);
            Assert.Equal(10, total["SMSU"]);
            Assert.True(total.Contains("PT"));
            // The CORP instance gets the info file's value d-1 under the group name Domains.
            Assert.Equal("d-1", ((IDictionary)((IDictionary)data["Domains"])["CORP"])["Domains"]);
            // NTDS running gives ST 1, and kdc stopped gives KDC 0.
            Assert.Equal(1, data["ST"]);
            Assert.Equal(0, data["KDC"]);
            Assert.Equal("ADSERVER-1", data["mid"]);
            Assert.Contains("\"ComputerCount\":42", File.ReadAllText(Global.adSamInfoFilePath.Replace('\\', '/'), Encoding.Unicode));
        }

        [Fact]
        public void BizTalkLimitsItsChildrenAndReportsItsProcessDown()
        {
            // Eight groups, each reading the Working Set of every Process instance through the
            // pattern *.
            string groups = string.Concat(new[] { "ReceiveLocations", "ReceivePorts", "Orchestrations", "SendPorts", "HostInstances", "MessageBoxGeneral", "MessageBoxHost", "Host" }
                .Select(g => "<Group Name=\"" + g + "\"><Category Name=\"Process\" HasInstances=\"true\"><Instances><Instance Pattern=\"*\"/></Instances><Counter Name=\"Working Set\" DisplayName=\"WS\" Type=\"long\"/></Category></Group>"));
            string dir = CreateAgent(App("BizTalk", "BTSERVER"), "AppMonitorDetails.txt", "{\"BizTalk\":[{\"perfmonxml\":\"bts.xml\"}]}", "bts.xml", "<Metrics Name=\"BTS\" MaxInstance=\"1000\">" + groups + "</Metrics>");
            // With appChildDataCount 4, the test expects 2 children in ReceiveLocations and 2 in
            // Host. The value is set back to 100 after collection.
            Global.appChildDataCount = 4;
            // Finds this test process's own Process instance, whose name begins with its process
            // id followed by "/".
            string self = new System.Diagnostics.PerformanceCounterCategory("Process").GetInstanceNames().First(n => n.StartsWith(System.Diagnostics.Process.GetCurrentProcess().Id + "/"));
            Directory.CreateDirectory(dir + "Monitoring/bin/AppBin");
            // SendPorts has auto_discovery false and lists only this process, so only that
            // instance may be reported under SendPorts.
            File.WriteAllText(dir + "Monitoring/bin/AppBin/BTSERVER_ID.info", "{\"SendPorts\":{\"auto_discovery\":\"false\",\"" + self + "\":\"sp-1\"}}", Encoding.Unicode);
            var app = new ApplicationMonitor();
            Assert.True(app.Init());

            app.CollectData();
            Global.appChildDataCount = 100;

            var data = Agent.LastData(dir, "BTSERVER");
            Assert.Equal(2, ((IDictionary)data["ReceiveLocations"]).Count);
            Assert.Equal(new[] { self }, ((IDictionary)data["SendPorts"]).Keys.Cast<string>());
            Assert.Equal(2, ((IDictionary)data["Host"]).Count);
            // Data is still sent, with ST 0 and EC "12202", matching the test's name for the
            // process being down.
            Assert.Equal(0, data["ST"]);
            Assert.Equal("12202", data["EC"]);
        }

        [Fact]
        public void MergeKeepsGroupsOfBothAndTakesScalarsFromTheSecond()
        {
            Agent.Create(ServiceTests.WinBackupApp);

            // Groups from both sides are kept, the scalar mid is taken from the second, and the
            // scalar n comes back as the string "3".
            var merged = Util.JSONStringToDictionary(JSonUtil.MergeJson("{\"Perf\":{\"Total\":{\"a\":1}},\"mid\":\"x\"}", "{\"Wmi\":{\"i\":{\"b\":2}},\"mid\":\"y\",\"n\":3}"));

            Assert.Equal(1, ((IDictionary)((IDictionary)merged["Perf"])["Total"])["a"]);
            Assert.Equal(2, ((IDictionary)((IDictionary)merged["Wmi"])["i"])["b"]);
            Assert.Equal("y", merged["mid"]);
            Assert.Equal("3", merged["n"]);
            // When both sides hold group G, instance i gets keys from both, and j, present only in
            // the second, is added.
            merged = Util.JSONStringToDictionary(JSonUtil.MergeJson("{\"G\":{\"i\":{\"a\":1}}}", "{\"G\":{\"i\":{\"b\":2},\"j\":{\"c\":3}}}"));
            var group = (IDictionary)merged["G"];
            Assert.Equal(1, ((IDictionary)group["i"])["a"]);
            Assert.Equal(2, ((IDictionary)group["i"])["b"]);
            Assert.Equal(3, ((IDictionary)group["j"])["c"]);
        }
    }
}
