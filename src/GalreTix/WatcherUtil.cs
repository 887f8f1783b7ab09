/*
 * Runs a supervision loop every 30 seconds while AppMonitor.runWatcherThread is set. It restarts
 * monitoring when the last collection is too old or the service thread is in an unexpected state.
 */
using System;
using System.Threading;


namespace GalreTix
{
    class WatcherUtil
    {
        public static void StartWatcher(AppMonitor mon)
        {
            ThreadState currentState;
            while(AppMonitor.runWatcherThread)
            {
                currentState = mon.ServiceThreadStatus();
                // The thread state was read before this sleep, so the switch below acts on a value
                // 30 seconds old.
                System.Threading.Thread.Sleep(30000);
                if (Global.dctime != DateTime.MinValue)
                {
                    // Whole minutes are truncated, so a restart needs at least 8 minutes since the
                    // last collection.
                    int Compare = (int)(DateTime.Now - Global.dctime).TotalMinutes;
                    if (Compare > 7)
                    {
                        Global.log.PrintText("last DC before " + Compare + "Min", Global.NORMAL_LEVEL);
                        mon.RestartMonitoring();
                    }
                }
                switch (currentState)
                {
                    case ThreadState.Running:
                        break;
                    case ThreadState.Unstarted:
                        break;
                    case ThreadState.WaitSleepJoin:
                        break;
                    // Any state other than the three listed triggers a restart, which can happen
                    // in the same pass as the age check.
                    default:
                        Global.log.PrintText("StartWatcher :: " + currentState, Global.NORMAL_LEVEL);
                        mon.RestartMonitoring();
                        break;
                };
            };
            Global.log.PrintText("Watcher Thread stopped  ", Global.NORMAL_LEVEL);
        }

    }
}
