/*
 * Declares the members a monitor type must supply: three settable properties and three
 * parameterless operations.
 */
using System;

namespace GalreTix.APPInterfaces
{
    interface IAPPMonitor
    {
        string monitorType { get; set; }
        int AppPollInterval { get; set; }
        DateTime lastAppDCTime { get; set; }

        bool Init();
        void CollectData();
        void UpdateAppConfig();
    }
}
