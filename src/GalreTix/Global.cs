/*
 * Holds the agent's process-wide settings in static fields and fills them from the registry in
 * Init. Init first picks the 64-bit or 32-bit registry root from the process bitness and reads
 * AgentInstallDir. Only when that value is present does it derive the data, script and log paths,
 * create the shared Log and read the optional tuning values. A tuning value that is missing keeps
 * its field default. Other classes read these statics directly, so Init has to run before they use
 * Global.log or any path.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace GalreTix
{
    class Global
    {
        /// <summary>
        /// Registry roots for the agent; GetRegKey copies one of them into regKeyName.
        /// </summary>
        internal const string regKeyName_64 = "SOFTWARE\\\\Wow6432Node\\\\WelreRel\\\\WindowsMonitoringAgent";
        internal const string regKeyName_32 = "SOFTWARE\\\\WelreRel\\\\WindowsMonitoringAgent";

        public const int appCount = 10;
        internal const int ZERO = 0;

        /// <summary>
        /// Messages are written only when their level is at most this value. Init overwrites it
        /// from AgentLogLevel.
        /// </summary>
        internal static int logLevel = NORMAL_LEVEL;
        internal const int DEBUG_LEVEL = 4;
        internal const int NORMAL_LEVEL = 2;
        internal static int scriptTimeout = 120;
        internal static int appChildDataCount = 100;
        internal static bool disableSQLQueryMasking = false;
        internal static int sqlCmdTimeOut = 30;
        internal static int dbPerThread = 5;
        internal static int maxThreads = 5;
        /// <summary>
        /// Defaults to 150 KB (153600 bytes); it is replaced by MaxDBDCFileSize when that registry
        /// value is set.
        /// </summary>
        internal static int maxDBDCFileSize = 150 * 1024;
        /// <summary>
        /// Stays 0 unless PreviousTimeDiff is stored in the registry.
        /// </summary>
        internal static long timeDiff = 0;

        internal static Dictionary<string, object> jsonOuter;

        /// <summary>
        /// Map from tokens to values, built by CreateQueryReplacePatterns after the poll interval
        /// and install directory are known.
        /// </summary>
        internal static Dictionary<String, String> queryReplacePatterns = null;

        internal static string regKeyName;
        /// <summary>
        /// Unlike most members this is an instance field. GetRegKey sets it, and Init reads it
        /// later to choose where ProductName is read.
        /// </summary>
        internal bool isWow6432 = true;
        /// <summary>
        /// Stays null if the registry has no AgentInstallDir. Init then sets no paths, creates no
        /// log and reads no tuning values.
        /// </summary>
        internal static string agentInstallDir = null;
        internal static String monAgentKey;
        internal static String monAgentKeyName;
        internal static String filePath;
        internal static String dbFilePath;
        internal static String logFileDirectory;
        internal static String appExecutableDirectory;
        internal static String logFilePath;
        internal static String appMonitorDetailsPath;
        internal static String apmFilePath;
        internal static string appDetailsFilePath;
        internal static string pollValueStr;
        internal static string sqlMonitoringRegKey;
        internal static string scriptOutputDir;
        internal static string powershellTempDir;
        internal static string binAppDir;
        internal static string scriptDir;
        internal static string monDir;
        internal static string sqlConfigFilePath;
        internal static string appConfigFilePath;
        internal static string adSamInfoFilePath;
        internal static string scheduleTaskConfigFilePath;
        internal static string scheduledTaskConfStr;
        internal static string databasesFilePath;
        internal static string cryptoUtilDirPath;
        internal static string dbPerThreadStr;
        internal static string maxThreadsStr;
        internal static string sqlCmdTimeOutStr;
        internal static string osName;
        internal static Dictionary<string, object> sqlClusterInfo;
        internal static Log log;
        internal static bool onStart;
        internal static bool plusPerfmon = false;
        internal static bool skipDC;
        internal static int pollInterval;
        internal static int waitInterval;
        internal static DateTime dctime;
        internal static Hashtable AppConfiguration;
        internal static Hashtable DatabaseKeys;
        internal static String _secValue;
        internal static bool qaAutomationEnabled = false;
        internal static String qaDir = null;

        public void Init()
        {
            // regKeyName has to be chosen first, because every later registry read builds on it.
            Global.onStart = true;
            //get reg key name
            GetRegKey();
            //read reg values
            agentInstallDir = Util.ReadReg(regKeyName, "AgentInstallDir");
            sqlMonitoringRegKey = regKeyName + "\\Apps\\SQL";
            // These are cleared on every Init, so a repeated Init starts without the earlier
            // tables.
            AppConfiguration = null;
            DatabaseKeys = null;
            // Without an install directory, the paths and tuning values stay unset or at their
            // defaults, and Global.log stays null on a first run.
            if (!(agentInstallDir == null))
            {
                sqlClusterInfo = new Dictionary<String, object>();
                dctime = DateTime.MinValue;
                monAgentKeyName = regKeyName + "\\Monitoring";
                monAgentKey = Util.ReadReg(monAgentKeyName, "MonitoringAgentKey");

                //Paths used.....
                monDir = agentInstallDir + "Monitoring\\";
                filePath = agentInstallDir + "Monitoring\\bin\\AppData\\";
                dbFilePath = agentInstallDir + "Monitoring\\bin\\DBData\\";
                apmFilePath = agentInstallDir + "Monitoring\\apminsight\\data\\";
                scriptOutputDir = agentInstallDir + "Monitoring\\conf\\script-output\\";
                powershellTempDir = agentInstallDir + "Monitoring\\conf\\PSTemp\\";
                logFileDirectory = agentInstallDir + "\\Monitoring\\logs\\Details\\";
                logFilePath = logFileDirectory + "AppsLog.txt";
                appDetailsFilePath = agentInstallDir + "\\Monitoring\\Apps\\APPDetails.txt";
                databasesFilePath = agentInstallDir + "\\Monitoring\\Apps\\Databases.txt";
                sqlConfigFilePath = agentInstallDir + "\\Monitoring\\Apps\\SQLConfig.txt";
                appConfigFilePath = agentInstallDir + "\\Monitoring\\Apps\\AppConfDetails.txt";
                scheduleTaskConfigFilePath = agentInstallDir + "\\Monitoring\\Apps\\ScheduledTaskConfig.txt";
                appExecutableDirectory = System.IO.Path
                                .GetDirectoryName(System.Reflection
                                .Assembly.GetExecutingAssembly().Location) + "\\";
                // Strips a file:\ prefix so that the directory can be used as a plain file-system
                // path.
                appExecutableDirectory = appExecutableDirectory.StartsWith("file:\\") ? appExecutableDirectory.Substring("file:\\".Length) : appExecutableDirectory;
                appMonitorDetailsPath = appExecutableDirectory + "AppMonitorDetails.txt";
                scriptDir = agentInstallDir + "Monitoring\\conf\\scripts\\";
                adSamInfoFilePath = agentInstallDir + "\\Monitoring\\bin\\AppBin\\ADSamInfo.txt";
                cryptoUtilDirPath = monDir + "bin\\Site24x7CryptoUtil\\";



                // A 64-bit process, as set by GetRegKey, reads ProductName under Wow6432Node.
                if (isWow6432)
                {
                    osName = Util.ReadReg("SOFTWARE\\\\Wow6432Node\\\\Microsoft\\\\Windows NT\\\\CurrentVersion", "ProductName");
                }
                else
                {
                    osName = Util.ReadReg("SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion", "ProductName");
                }

                binAppDir = agentInstallDir + "Monitoring\\bin\\AppBin\\";
                jsonOuter = new Dictionary<string, object>();
                // The Log constructor reads logFileDirectory and logFilePath, so it must be
                // created after those paths are set. Every log call in Init comes after this line.
                log = new Log();
                log.PrintHeader(" AGENT LOGGING STARTED ");
                log.PrintText("RegKeyName is " + regKeyName);

                //pollInterval
                pollValueStr = Util.ReadReg(monAgentKeyName, "AppDCInterval");
                // A missing AppDCInterval defaults to 300 seconds, and waitInterval holds the same
                // value in milliseconds (300 gives 300000). A non-numeric value makes
                // Convert.ToInt32 throw, and Init has no catch for it.
                if (String.IsNullOrEmpty(pollValueStr))
                {
                    pollValueStr = "300";
                    log.PrintText("Init :: PollValue is null..... Hence Default Value is Assigned ");

                }
                pollInterval = Convert.ToInt32(pollValueStr);
                waitInterval = pollInterval * 1000;

                //timeDiff

                String previousTimeDiffStr = Util.ReadReg(monAgentKeyName, "PreviousTimeDiff");
                // A missing PreviousTimeDiff leaves timeDiff at its current value.
                if (String.IsNullOrEmpty(previousTimeDiffStr))
                {
                    log.PrintText("Init :: previousTimeDiffStr is null..... Hence Default Value is Assigned ");
                }
                else
                {
                    timeDiff = Convert.ToInt64(previousTimeDiffStr);
                }

                // dbPerThread
                dbPerThreadStr = Util.ReadReg(monAgentKeyName, "DBPerThread");
                // This value and the next three keep their field defaults when the registry value
                // is empty: 5, 5, 150 KB and 30 seconds.
                if (String.IsNullOrEmpty(dbPerThreadStr))
                {
                    log.PrintText("Init :: dcPerThreadStr is null..... Hence Default Value is Assigned ");
                }
                else
                {
                    dbPerThread = Convert.ToInt32(dbPerThreadStr);
                }

                //maxThreads
                maxThreadsStr = Util.ReadReg(monAgentKeyName, "MaxThreads");
                if (String.IsNullOrEmpty(maxThreadsStr))
                {
                    log.PrintText("Init :: maxThreadsStr is null..... Hence Default Value is Assigned ");
                }
                else
                {
                    maxThreads = Convert.ToInt32(maxThreadsStr);
                }

                String maxDBDCFileSizeStr = Util.ReadReg(monAgentKeyName, "MaxDBDCFileSize");
                if (String.IsNullOrEmpty(maxDBDCFileSizeStr))
                {
                    log.PrintText("Init :: maxDBDCFileSizeStr is null..... Hence Default Value is Assigned ");
                }
                else
                {
                    maxDBDCFileSize = Convert.ToInt32(maxDBDCFileSizeStr);
                    log.PrintText("Init :: MaxDBDCFileSize from reg - " + maxDBDCFileSize);
                }

                String disableSQLQueryMaskingStr = Util.ReadReg(monAgentKeyName, "DisableSQLQueryMasking");
                // Masking is disabled only by TRUE in any letter case; any other value, or none,
                // turns masking on again.
                if (!string.IsNullOrEmpty(disableSQLQueryMaskingStr) && disableSQLQueryMaskingStr.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    disableSQLQueryMasking = true;
                    log.PrintText("Init :: disableSQLQueryMasking is set to true");
                }
                else
                {
                    disableSQLQueryMasking = false;
                    log.PrintText("Init :: disableSQLQueryMasking is set to false ");
                }
                //App script timeout
                String scriptTimeoutVal = Util.ReadReg(monAgentKeyName, "AppScriptTimeout");
                // When AppScriptTimeout is absent, scriptTimeout keeps its current value (120 on a
                // first run), and nothing is logged.
                if (!string.IsNullOrEmpty(scriptTimeoutVal))
                {
                    scriptTimeout = Convert.ToInt32(scriptTimeoutVal);
                    log.PrintText("Init :: App Script timeout from reg - " + scriptTimeout);
                }

                //sqlCmdTimeOut
                sqlCmdTimeOutStr = Util.ReadReg(monAgentKeyName, "SQLCmdTimeOut");
                if (String.IsNullOrEmpty(sqlCmdTimeOutStr))
                {
                    log.PrintText("Init :: sqlCmdTimeOutStr is null..... Hence Default Value is Assigned ");
                }
                else
                {
                    sqlCmdTimeOut = Convert.ToInt32(sqlCmdTimeOutStr);
                }
                // isPlusPerfmon
                String isPlusPerfmonStr = Util.ReadReg(monAgentKeyName, "isPlusPerfmon");
                // Unlike DisableSQLQueryMasking, this comparison is case-sensitive, so only TRUE
                // exactly selects PlusPerfmon.
                if (!String.IsNullOrEmpty(isPlusPerfmonStr) && isPlusPerfmonStr.Equals("TRUE"))
                {
                    Global.plusPerfmon = true;
                    Global.log.PrintText("Init :: Using PlusPerfmon framework");
                }
                else
                {
                    Global.plusPerfmon = false;
                    Global.log.PrintText("Init :: Not using PlusPerfmon framework");
                }
                // This value is read from the agent root, not the Monitoring key. Convert.ToInt32
                // turns a null string into 0, and at level 0 PrintText writes nothing at
                // NORMAL_LEVEL.
                String agentLogLevel = Util.ReadReg(regKeyName, "AgentLogLevel");
                logLevel = Convert.ToInt32(agentLogLevel);
                // This is called here because it uses pollValueStr and agentInstallDir, which are
                // both set above.
                CreateQueryReplacePatterns();
                String qaEnabled = Util.ReadReg(monAgentKeyName, "QAEnabled");
                if (!string.IsNullOrEmpty(qaEnabled) && qaEnabled.Equals("TRUE"))
                {
                    qaAutomationEnabled = true;
                    // QA output goes to its own AppData folder under Monitoring\bin\QA_Automation.
                    qaDir = agentInstallDir + "Monitoring\\bin\\QA_Automation\\AppData\\";
                    Global.log.PrintText("QA Automation Enabled");
                }
                else
                {
                    qaAutomationEnabled = false;
                }
            }
        }
        /// <summary>
        /// Chooses the registry root from the process bitness: a 64-bit process uses the
        /// Wow6432Node path and sets isWow6432 to true.
        /// </summary>
        private void GetRegKey()
        {
            if (DotNetAgent.Util.ProcessUtility.Is64BitProcess)
            {
                regKeyName = regKeyName_64;
                isWow6432 = true;
            }
            else
            {
                regKeyName = regKeyName_32;
                isWow6432 = false;
            }
        }

        /// <summary>
        /// The map is rebuilt on each call. A token is added only when its value is non-empty, so
        /// [POLL] maps to the poll string (such as 300) and [INSTALLDIR] to the install directory.
        /// </summary>
        private void CreateQueryReplacePatterns()
        {
            queryReplacePatterns = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(pollValueStr))
            {
                queryReplacePatterns.Add("[POLL]", pollValueStr);
            }
            if (!String.IsNullOrEmpty(agentInstallDir))
            {
                queryReplacePatterns.Add("[INSTALLDIR]", agentInstallDir);
            }
        }
    }


}
