// Stand-in for the maker's WebServerManager library (IIS configuration), which can't be had: counts the sites,
// application pools and applications of the host's IIS configuration, $HOST_STANDIN_DIR/applicationHost.config,
// in IIS's own format (configuration/system.applicationHost/sites/site/application, applicationPools/add).
using System;
using System.IO;
using System.Xml;

namespace WebServerManager
{
    public static class IISManager
    {
        public static int GetSitesCount()
        {
            return Count("sites/site");
        }

        public static int GetAppPoolsCount()
        {
            return Count("applicationPools/add");
        }

        public static int GetApplicationsCount()
        {
            return Count("sites/site/application");
        }

        private static int Count(string path)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Environment.GetEnvironmentVariable("HOST_STANDIN_DIR") ?? ".", "applicationHost.config"));
            return config.SelectNodes("/configuration/system.applicationHost/" + path).Count;
        }
    }
}
