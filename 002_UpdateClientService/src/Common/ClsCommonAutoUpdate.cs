using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// The loopback ports that BuddyApp, the service and the licence app listen on, recorded in the registry
    /// so that each part can find the others.
    /// </summary>
    public static class ClsCommonAutoUpdate
    {
        public enum PortType
        {
            BuddyApp,
            Service,
            LicenseApp
        }

        const string PortRegKey = @"SOFTWARE\MELDAREX\Auto Update Service";

        /// <summary>
        /// The first port from startPort up that a UDP socket can bind on loopback, recorded for the given type.
        /// </summary>
        public static int GetAvailablePort(int startPort, PortType type)
        {
            for (int port = startPort; port <= IPEndPoint.MaxPort; port++)
            {
                try
                {
                    //Exclusive, so that a port that another socket shares out (as Mono's sockets do) counts as taken.
                    using (UdpClient probe = new UdpClient { ExclusiveAddressUse = true })
                        probe.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (SocketException)
                {
                    continue;
                }

                RegistryKey GlobalHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using (RegistryKey portKey = GlobalHklm.CreateSubKey(PortRegKey))
                    RegistryUtilities.SetRegistryValue(portKey, type + "Port", port);
                return port;
            }
            return 0;
        }

        /// <summary>
        /// The port recorded for the given type; 0 when none is.
        /// </summary>
        public static int GetPortFromRegistry(PortType type)
        {
            using (RegistryKey rKey = RegistryUtilities.GetKeyLocalMachine32(PortRegKey, false))
            {
                int.TryParse(RegistryUtilities.RegistryReadString(rKey, type + "Port"), out int port);
                return port;
            }
        }
    }
}
