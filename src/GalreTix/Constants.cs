/*
 * Gathers compile-time constants used as text keys and values: script error texts, pieces for
 * building cmd.exe command lines, hash algorithm names, authentication labels, pool sizes and
 * script file names. The nested classes only group related values. Every member is const, so each
 * value is copied into calling code when that code is compiled.
 */
using System;

namespace GalreTix
{
    internal static class Constants
    {
        public const int debuglevel = 3;

        public const string SHAREPOINT = "SHAREPOINT";
        public const string SHAREPOINT_10_XML = "SharePoint10MetricsConfig.xml";
        public const string SHAREPOINT_13_XML = "SharePoint13MetricsConfig.xml";
        public const string SHAREPOINT_16_XML = "SharePoint16MetricsConfig.xml";
        public const string VERSION = "VERSION";
        public const string MONKEY = "MONKEY";
        public const string MONITOR_ACTIVATED = "MONITORACTIVATED";
        public const string LAST_CREATED_JSON_NUM = "LastCreatedJSONNum";
        public const string DCERROR = "DCError";
        public const string STR_TRUE = "TRUE";
        public const string STR_ERROR = "Error";
        /// <summary>
        /// STD_SCRIPT_TIMEOUT_ERR below is these two texts joined by a period and followed by four
        /// exclamation marks.
        /// </summary>
        public const string SCRIPT_TIMEOUT_1 = "Script execution time was exceeded";
        public const string SCRIPT_TIMEOUT_2 = "Timeout has occurred";
        public const string STD_SCRIPT_TIMEOUT_ERR = "Script execution time was exceeded.Timeout has occurred!!!!";
        public const string STD_SCRIPT_TIMEOUT_ERR_1 = "Script did not finish in time and was killed";
        /// <summary>
        /// /C makes cmd.exe run the rest of the line and then exit; the trailing quote opens the
        /// script path, which DOUBLE_QUOTES must close after the path is appended.
        /// </summary>
        public const string OS_CMD_AND_PS_PV2 = "/C powershell.exe -Version 2 -NoLogo -File \"";
        /// <summary>
        /// The cscript //T: switch takes a timeout in seconds, so a number must come straight after
        /// it, followed by OS_NO_LOGO_SCRIPT, which opens the quoted script path.
        /// </summary>
        public const string OS_CMD_AND_VBS = "/C cscript //T:";
        public const string OS_NO_LOGO_SCRIPT = " //Nologo \"";
        /// <summary>
        /// Sends the command's standard output to a file whose path follows inside quotes.
        /// </summary>
        public const string STR_REDIRECT = " > \"";
        public const string DOUBLE_QUOTES = "\"";
        public const string WHITE_SPACE = " ";

        public class cryptographicHash
        {
            public const string md5 = "MD5";
            public const string sha256 = "SHA256";
            public const string sha1 = "SHA1";
        }

        /// <summary>
        /// Human-readable labels with spaces and mixed case rather than identifier-style keys.
        /// </summary>
        public class AuthenticationTypes
        {
            public const string CONNECTION_STRING = "Connection String";
            public const string USERNAME_PASSWORD = "User Name and Password";
            public const string WINDOWS_AUTHENTICATION = "Windows Authentication";
            public const string SQLSERVER_AUTHENTICATION = "SQL Server Authentication";
        }

        public class ConnectionPoolConfiguration
        {
            public const int MAX_POOL_SIZE = 5;
            public const int CONNECTION_LIFETIME = 60;
        }

        public class AppName
        {
            public const string SCHEDULEDTASK = "SCHEDULEDTASK";
        }

        public class ScriptFileName
        {
            public const string GET_AD_INVENTORY_DETAILS_VBS = "GetADInventoryDetails.vbs";
            public const string GET_HYPERV_PS1 = "GetHyperv.ps1";
            public const string GET_HYPERV_VBS = "GetHyperv.vbs";
            public const string GET_SCHEDULED_TASK_DETAILS_PS1 = "GetScheduledTaskDetails.ps1";
            public const string GET_WINDOWS_BACKUP_PS1 = "GetWindowsBackup.ps1";
            public const string WINDOWS_PENDING_UPDATE_PS1 = "WindowsPendingUpdate.ps1";
            public const string WIN_CLUSTER_CONFIG_VBS = "wincluster_config.vbs";
            public const string SKYPEFB_SERVICES_PS1 = "SkypeforBusinessServices.ps1";
            public const string SQL_CLUSTER_PS1 = "SQLCluster.ps1";
            public const string WINUPDATE_HISTORY_PS1 = "GetWindowsUpdateHistory.ps1";
        }
    }
}
