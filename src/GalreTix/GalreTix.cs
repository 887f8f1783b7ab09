/*
 * Windows service host: starting it creates an AppMonitor and begins monitoring, and stopping it
 * ends monitoring, drops the monitor and reports exit code zero.
 */
namespace GalreTix {
    using System.ServiceProcess;

    public class EvsavoMonitoring : ServiceBase
    {
        AppMonitor mon;

        private System.ComponentModel.IContainer components = null;

        public EvsavoMonitoring()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            mon = new AppMonitor();
            mon.StartMonitoring();
        }

        protected override void OnStop()
        {
            // Assumes OnStart has run, since mon is only created there.
            mon.StopMonitoring();
            mon=null;
            this.ExitCode =0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Evsavo Application Agent";
        }
    }
}
