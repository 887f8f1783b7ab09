/*
 * Writes timestamped lines to the agent log file under one lock and rotates that file into
 * numbered copies. Log takes its directory and file path from Global when it is constructed, so
 * Global's paths must be set first. JsonObjects and Elements are plain property holders. Their
 * element fields share names with the keys IISMonitor reads: MONKEY, MONITORACTIVATED and
 * LastCreatedJSONNum.
 */
using System;
using System.IO;

namespace GalreTix
{
    public class JsonObjects
    {
        public string NAME { get; set; }
        public Elements[] Elements { get; set; }
    }
    public class Elements
    {
        public string ELEMENTNAME { get; set; }
        public string VERSION { get; set; }
        public string MONKEY { get; set; }
        public string MONITORACTIVATED { get; set; }
        public string LastCreatedJSONNum { get; set; }
    }
    class Log
    {
        string logFilePath;
        private object thisLock = new Object();
        /// <summary>
        /// A failure to create the directory is swallowed. Later writes then fail inside PrintText
        /// and are reported on the console.
        /// </summary>
        public Log()
        {
            try
            {
                if (!Directory.Exists(Global.logFileDirectory))
                {
                    Directory.CreateDirectory(Global.logFileDirectory);
                }
            }
            catch (Exception)
            {
            }
            logFilePath = Global.logFilePath;
        }
        public void PrintHeader(string message, int logLevel = Global.NORMAL_LEVEL)
        {
            try
            {
                // PrintText takes the same lock again on this thread; C# locks are re-entrant, so
                // the nested call does not block.
                lock (thisLock)
                {
                    // The header's own level decides whether it is written, but the message itself
                    // always goes through PrintText at NORMAL_LEVEL.
                    if (logLevel <= Global.logLevel)
                    {
                        File.AppendAllText(logFilePath, Environment.NewLine);
                        PrintText(message, Global.NORMAL_LEVEL);
                        File.AppendAllText(logFilePath, Environment.NewLine);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PrintHeader :: exception -> " + e.Message);
            }

        }

        /// <summary>
        /// Appends one line, starting with a newline and the local time. Messages whose level is
        /// above Global.logLevel are dropped, and write errors are reported on the console rather
        /// than in the log file.
        /// </summary>
        public void PrintText(string message, int logLevel = Global.NORMAL_LEVEL)
        {
            try
            {
                lock (thisLock)
                {
                    if (logLevel <= Global.logLevel)
                    {
                        File.AppendAllText(logFilePath, Environment.NewLine + DateTime.Now + "  " + message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("PrintText :: Exception -> " + e.Message);
            }
        }

        public void CheckLogs()
        {
            lock (thisLock)
            {
                FileInfo fi = new FileInfo(logFilePath);
                long filelength = fi.Length;
                // Rotation starts once the file reaches 1024 KB. Integer division means 1,048,575
                // bytes gives 1023 (no rotation), while 1,048,576 bytes gives 1024.
                if (filelength / 1024 >= 1024)
                {
                    RotateLogs();
                }
            }
        }

        /// <summary>
        /// Shifts AppsLog1 to AppsLog8 up by one number, working from the highest down so that no
        /// file is overwritten; AppsLog9 is deleted first. The live log then moves to AppsLog1, so
        /// at most nine rotated copies remain. The next PrintText creates AppsLog.txt again.
        /// </summary>
        private void RotateLogs()
        {
            try
            {
                File.AppendAllText(logFilePath, "RotateLogs.....");
                for (int i = 9; i > 0; i--)
                {
                    string fileName = Global.logFileDirectory + "AppsLog" + i + ".txt";
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                        Global.log.PrintText("RotateLogs :: Deleted " + fileName);
                    }
                    if (i - 1 == 0)
                    {
                        File.Move(logFilePath, fileName);
                        File.Delete(logFilePath);
                        Global.log.PrintText("RotateLogs :: Deleted " + logFilePath);
                    }
                    else
                    {
                        if (File.Exists(Global.logFileDirectory + "AppsLog" + (i - 1) + ".txt"))
                        {
                            File.Move(Global.logFileDirectory + "AppsLog" + (i - 1) + ".txt", fileName);
                            Global.log.PrintText("RotateLogs :: " + Global.logFileDirectory + "AppsLog" + (i - 1) + ".txt" + "moved to " + fileName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("RotateLogs :: " + e.ToString());
            }
        }
    }
}
