/*
 * Entry point that passes one EvsavoMonitoring instance to ServiceBase.Run, which hands it to the
 * Windows service control manager.
 */
namespace GalreTix {
    using System.ServiceProcess;

    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new EvsavoMonitoring()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
