// Stand-in for the maker's APM Insight agent service (InsightService), which can't be had here.
namespace InsightService
{
    public class APMInsightService
    {
        public void Start() { }
        public void Record() { }
        public string Export(string filter) { return null; }
        public void Stop() { }
    }
}
