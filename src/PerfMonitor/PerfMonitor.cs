/*
 * Gives the apps a start, record, export, reset and stop contract whose service classes have empty
 * bodies, so every member comes from the inherited collector. The IIS interface and class add
 * nothing but a separate type. PerfMonServiceConfig only holds an XML name and a map of replace
 * patterns for the second Start overload.
 */
using System.Collections.Generic;

// The PerfMonitor names that the apps call, joined to the project's own collector GalreTix.Perfmon.PerformanceMonitorService.
namespace PerfMonitor.Services
{
    interface IPerformanceMonitorService
    {
        void Start(string xmlName);
        void Start(Model.PerfMonServiceConfig config);
        void RecordData();
        string Export();
        void ResetData();
        void Stop();
    }

    class PerformanceMonitorService : GalreTix.Perfmon.PerformanceMonitorService, IPerformanceMonitorService
    {
    }
}

namespace PerfMonitor.Services.IIS
{
    interface IIISMonitorService : IPerformanceMonitorService
    {
    }

    class IISMonitorService : PerformanceMonitorService, IIISMonitorService
    {
    }
}

namespace PerfMonitor.Model
{
    class PerfMonServiceConfig
    {
        internal string xmlName;
        internal IDictionary<string, string> replacePatterns;

        public PerfMonServiceConfig(string xmlName, IDictionary<string, string> replacePatterns)
        {
            this.xmlName = xmlName;
            this.replacePatterns = replacePatterns;
        }
    }
}
