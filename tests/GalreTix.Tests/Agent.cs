/*
 * Builds throwaway agent installations for the tests. The static constructor runs once, before any
 * member of Agent is used: it gives Mono a new registry folder and puts stubs/bin ahead on PATH.
 * Create then lays out the folders, app list, registry values and HOST_STANDIN_DIR before running
 * Global.Init, and the other helpers read back the numbered data files the agent writes.
 * Environment variables, registry values and statics are all process-wide, so the assembly
 * attribute turns off parallel test runs to keep one test's agent from overwriting another's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using GalreTix;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreTix.Tests
{
    // An agent installation made by a test: its folder, its registry values (in a registry of the test run's own) and Global.Init.
    static class Agent
    {
        internal static readonly string Stubs;

        static Agent()
        {
            // Done first, before anything touches Registry, so every value set later lands in the
            // new empty folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a slash, and GetDirectoryName("/a/b/") returns "/a/b", so
            // the slash is trimmed first or the loop would never move up a folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            Stubs = Path.Combine(dir, "stubs");
            // A program named in stubs/bin is found before a same-named one later on the path; ':'
            // is the Unix path separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        internal static string NewFolder()
        {
            // The GUID in N form keeps each test's folders apart, and the trailing slash lets
            // callers append relative paths by plain concatenation.
            string dir = Path.Combine(Path.GetTempPath(), "galretix-test-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns the new agent folder, ending in '/'. monitoringValues override or add to the
        /// three default Monitoring values; for example, { CAlgo: L1000 } keeps them all and adds
        /// CAlgo. A null monitoringValues leaves only the defaults.
        /// </summary>
        internal static string Create(string appDetailsJson, IDictionary<string, string> monitoringValues = null)
        {
            string dir = NewFolder();
            Directory.CreateDirectory(dir + "Monitoring/Apps");
            Directory.CreateDirectory(dir + "Monitoring/conf/script-output");
            Directory.CreateDirectory(dir + "host/scripts");
            // Windows paths are case-insensitive: the code also spells the folder "monitoring".
            Process.Start("ln", "-s Monitoring " + dir + "monitoring").WaitForExit();
            Environment.SetEnvironmentVariable("HOST_STANDIN_DIR", dir + "host");
            File.WriteAllText(dir + "Monitoring/Apps/APPDetails.txt", appDetailsJson, Encoding.Unicode);
            // Written as strings (REG_SZ), numbers included, under the 64-bit key name whatever
            // the process bitness.
            SetValues(Global.regKeyName_64, new Dictionary<string, string> {
                { "AgentInstallDir", dir }, { "AgentLogLevel", "4" }, { "IsAppConfigUpdated", "FALSE" } });
            var monitoring = new Dictionary<string, string> { { "MonitoringAgentKey", "key" }, { "AppDCInterval", "5" }, { "AppConfigUpdated", "false" } };
            foreach (var pair in monitoringValues ?? new Dictionary<string, string>())
            {
                monitoring[pair.Key] = pair.Value;
            }
            SetValues(Global.regKeyName_64 + "\\Monitoring", monitoring);
            // Runs only after the folder and registry are in place, so whatever Init reads from
            // them belongs to this agent.
            new Global().Init();
            DataCollection.configJSONObj = JSONAdaptor.JSONFormatter.Instance.ToObject(appDetailsJson) as System.Collections.ArrayList;
            Global.skipDC = false;
            return dir;
        }

        // The host's state for the stand-ins: a file under the agent's host folder.
        internal static void Host(string dir, string file, string text)
        {
            // file may name a subfolder; Create makes scripts/, but a caller must create any other
            // one, such as wmi/, first, because File.WriteAllText does not create folders.
            File.WriteAllText(dir + "host/" + file, text);
        }

        internal static void SetValues(string key, IDictionary<string, string> values)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                foreach (var pair in values)
                {
                    regKey.SetValue(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Gives null when the value is absent or is not a string.
        /// </summary>
        internal static string ReadValue(string key, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return regKey.GetValue(name) as string;
            }
        }

        /// <summary>
        /// The data file number is the text after the last underscore: WINBACKUP_12.txt gives 12. A
        /// tail that is not a number makes int.Parse throw FormatException.
        /// </summary>
        static int Number(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            return int.Parse(name.Substring(name.LastIndexOf('_') + 1));
        }

        // The data files written for an app, in the order of their numbers, as the text that the agent wrote.
        internal static List<string> DataFiles(string dir, string appName, string folder = "AppData")
        {
            string dataDir = dir + "Monitoring/bin/" + folder;
            var files = new List<string>(Directory.Exists(dataDir) ? Directory.GetFiles(dataDir, appName + "_*.txt") : new string[0]);
            // Sorts by number rather than by name, so _10 comes after _9; an ordinal sort would
            // place it before _2.
            files.Sort((a, b) => Number(a).CompareTo(Number(b)));
            return files.ConvertAll(f => File.ReadAllText(f, Encoding.Unicode));
        }

        // The newest data file written for an app.
        internal static Dictionary<string, object> LastData(string dir, string appName, string folder = "AppData")
        {
            var files = DataFiles(dir, appName, folder);
            // The last entry has the highest number; with no data files the index throws
            // ArgumentOutOfRangeException.
            return Util.JSONStringToDictionary(files[files.Count - 1]);
        }
    }
}
