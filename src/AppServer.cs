/*
 * Hosts ServerInfoService in a single WCF ServiceHost that the static constructor builds once;
 * Start opens that host and Close closes it.
 */
using System.ServiceModel;

namespace Challenge.Server
{
    public static class AppServer
    {
        private static ServiceHost host = null;

        static AppServer()
        {
            host = new ServiceHost(typeof(ServerInfoService));
        }

        public static void Start()
        {
            host.Open();
        }

        public static void Close()
        {
            host.Close();
        }
    }
}
