// Stand-in for the maker's WebServerManager library (IIS configuration), which can't be had here.
namespace WebServerManager
{
    public static class IISManager
    {
        public static int GetSitesCount() { return 0; }
        public static int GetAppPoolsCount() { return 0; }
        public static int GetApplicationsCount() { return 0; }
    }
}
