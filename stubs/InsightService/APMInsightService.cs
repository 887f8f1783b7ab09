// Stand-in for the maker's APM Insight agent service (InsightService), which can't be had: its mapping of the IIS
// sites that it instruments is read from $HOST_STANDIN_DIR/apminsight.json when recorded, and exported as JSON.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace InsightService
{
    public class APMInsightService
    {
        private JToken mapping;

        public void Start()
        {
            mapping = null;
        }

        public void Record()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("HOST_STANDIN_DIR") ?? ".", "apminsight.json");
            mapping = File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
        }

        public string Export(string filter)
        {
            return mapping?.ToString(Newtonsoft.Json.Formatting.None);
        }

        public void Stop()
        {
        }
    }
}
