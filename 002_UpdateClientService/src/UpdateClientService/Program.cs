/*
 * Hosts the update client as a Windows service. Main records the running assembly's directory,
 * then hands one UpdateClientService instance to the service control manager and blocks until the
 * service stops.
 */
using Common;
using System.IO;
using System.ServiceProcess;

namespace UpdateClientService
{
    static class Program
    {
        public static UpdateClientService UpdateService;
        public static string assemblyDir;
        public static int BuddyAppPort
        {
            get
            {
                // Reads the registry on every access, so the port is never cached here.
                return ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.BuddyApp);
            }
        }


        /// <summary>
        /// This is the main entry point for the Service
        /// </summary>
        static void Main()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var location = assembly.Location;
            // Must be set before the service is constructed, because its constructor puts this
            // directory into the install-complete broadcast.
            assemblyDir = System.IO.Path.GetDirectoryName(location);

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new UpdateClientService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
