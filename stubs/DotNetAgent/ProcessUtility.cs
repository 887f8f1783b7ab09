// Stand-in for the maker's DotNetAgent.Util library (not available): only the member the agent calls.
namespace DotNetAgent.Util
{
    public static class ProcessUtility
    {
        public static bool Is64BitProcess
        {
            get { return System.Environment.Is64BitProcess; }
        }
    }
}
