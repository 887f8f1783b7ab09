/*
 * Runs the agent on two threads: a service thread that initialises Global and starts
 * DataCollection parsing apps, and a watcher thread started with this instance. The static run
 * flags are the shared stop signal. StopMonitoring clears both flags. RestartMonitoring clears the
 * service flag, waits until it is set again, frees the collection resources and starts a new
 * service thread.
 */
using System.ServiceProcess;
using System.Threading;
using DotNetAgent.Util;

namespace GalreTix
{
    public class AppMonitor
    {
        Global global;
        private DataCollection dataCollection;

        Thread serviceThread;
        Thread watcherThread;

        //run threads while true
        internal static bool runServiceThread;
        internal static bool runWatcherThread;

        public AppMonitor()
        {
            this.global = new Global();
            runServiceThread = true;
            runWatcherThread = true;
        }

        internal void StartMonitoring()
        {
            serviceThread = new Thread(ServiceMethod);
            serviceThread.Start();
            watcherThread = new Thread(() => WatcherUtil.StartWatcher(this));
            watcherThread.Start();
        }

        internal void StopMonitoring()
        {
            // IsValidAppStop is set to TRUE before the flags are cleared; ServiceMethod sets it
            // back to FALSE each time it starts.
            Util.WriteReg(Global.regKeyName, "IsValidAppStop", "TRUE");
            runServiceThread = false;
            runWatcherThread = false;
            this.dataCollection?.FreeResources();
        }

        internal void RestartMonitoring()
        {
            runServiceThread = false; /* to kill threads */
            // Checks every 10 seconds until another thread sets runServiceThread back to true.
            while (!runServiceThread)
            {
                Global.log.PrintText("" + runServiceThread);
                Thread.Sleep(10000);
            }
            Global.log.PrintText("AGENT THREAD RESTART");

            this.dataCollection.FreeResources(true);


            serviceThread = new Thread(ServiceMethod);
            serviceThread.Start();
        }

        internal ThreadState ServiceThreadStatus()
        {
            return serviceThread.ThreadState;
        }
        private void ServiceMethod()
        {
            // Global.Init runs on this thread at every start, so a restart re-reads all registry
            // settings before DataCollection is rebuilt.
            global.Init();
            Util.WriteReg(Global.regKeyName, "IsValidAppStop", "FALSE");
            this.dataCollection = new DataCollection();
            this.dataCollection.ParseApps();
        }
    }
}
