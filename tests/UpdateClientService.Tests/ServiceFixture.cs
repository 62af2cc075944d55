/*
 * Shared xUnit fixture that runs the service once for all ServiceTests. It starts the update
 * server on a free loopback port over a temp data folder, and writes AU_Config.xml beside the
 * service assembly so the service reaches that server. It then builds the service and waits for
 * its UDP announcement and a TCP connection. Static helpers lay out each tag's served and client
 * folders and send a command by UDP, collecting the answers. Tests run one at a time, since they
 * share registry values, the config file and fixed ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateClientService.Tests
{
    /// <summary>
    /// The service as Main builds it, fed by the update server stand-in on data that each test makes.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Root of all test data, with the server's files under "server" and the service's output
        /// under "client". It is deleted at each start.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "UCST");
        public static readonly string ServiceDir = Path.GetDirectoryName(typeof(ClsFile).Assembly.Location);
        public static readonly string PortKey = @"SOFTWARE\MELDAREX\Auto Update Service";
        public readonly UpdateClientService Service;
        public readonly int ServicePort;
        public readonly bool TcpAnswered;
        public readonly string Announcement;
        readonly UpdateServer.UpdateServer server;

        public ServiceFixture()
        {
            // Clears the previous run's files, so no earlier output makes a file look up to date.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            int httpPort = FreePort();
            server = new UpdateServer.UpdateServer(httpPort, Path.Combine(Data, "server"));
            server.Start();
            // Must be written before the service is built, so the service finds the server at this
            // port.
            File.WriteAllText(Path.Combine(ServiceDir, "AU_Config.xml"),
                "<AU_Configuration><Protocol>http</Protocol><URL>localhost:" + httpPort + "</URL></AU_Configuration>");
            // Goes five folders up from the test output to the repository's stubs folder. Putting
            // it first on PATH means a program the service starts by name is looked up there
            // first.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            // Removes any ServicePort left by an earlier run, so the wait below only accepts the
            // port this service records.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(PortKey).DeleteValue("ServicePort", false);
            Stopwatch sinceStart = Stopwatch.StartNew();
            // The socket is bound on port 30509 before the service is built, so the datagram the
            // service sends there at start isn't lost.
            using (UdpClient buddy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30509)))
            {
                buddy.Client.ReceiveTimeout = 5000;
                Service = new UpdateClientService();
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try { Announcement = Encoding.ASCII.GetString(buddy.Receive(ref from)); } catch (SocketException) { } //None came: the start test fails.
            }
            // Polls every 250 ms until the recorded port accepts a TCP connection. It gives up 12
            // s after the timer started, which was before the constructor ran, and then
            // TcpAnswered stays false.
            while (!TcpAnswered && sinceStart.Elapsed.TotalSeconds < 12)
            {
                Thread.Sleep(250);
                ServicePort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);
                TcpAnswered = ServicePort > 0 && Connects(ServicePort);
            }
        }

        /// <summary>
        /// A loopback TCP port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped before returning
            // so the caller can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public static bool Connects(int port)
        {
            using (TcpClient client = new TcpClient())
            {
                // A refused connection throws and leaves Connected false, so it returns false
                // instead of failing.
                try { client.Connect(IPAddress.Loopback, port); } catch (SocketException) { }
                return client.Connected;
            }
        }

        /// <summary>
        /// Serves a tag whose files go to Client(tag): Addin.dll (with a file version), Support.cfg, Full1.cab,
        /// Full2.cab and the installer Setup.msi; files lists which of them Application.xml offers.
        /// </summary>
        public static void Serve(string tag, string files)
        {
            string folder = Served(tag);
            Directory.CreateDirectory(folder);
            // The log folder is deleted, so log checks only see lines from this run.
            if (Directory.Exists(LogFolder(tag))) Directory.Delete(LogFolder(tag), true);
            // A copy of the server's own assembly gives Addin.dll a real file version.
            File.Copy(typeof(UpdateServer.UpdateServer).Assembly.Location, Path.Combine(folder, "Addin.dll"), true);
            // Each text file holds "name of tag", so a test can tell which file was written where.
            foreach (string name in new[] { "Support.cfg", "Full1.cab", "Full2.cab", "Setup.msi" })
                File.WriteAllText(Path.Combine(folder, name), name + " of " + tag);
            // Sends every file to Client(tag), names Setup.msi as the installer, and adds a
            // one-version history with one feature and one bug.
            File.WriteAllText(Path.Combine(folder, "Application.xml"),
                "<Application><DirectoryStructure><Directory Id='1'>" + Client(tag) + "</Directory></DirectoryStructure>" +
                "<Files>" + files + "</Files>" +
                "<Installer LocalDirectoryId='1' ServerSource='Setup.msi' Name='" + tag + "' Description='' CanAutoUpdate='true' ShowLicenceAgreement='false' Icon='' />" +
                "<VersionControl Heading='" + tag + " history' PathFromCommonApplicationData='\\" + tag + "'>" +
                "<Version Version='1.2.0.0' Date='2026-03-04'><Features><Feature>Faster start</Feature></Features><Bugs><Bug>No crash</Bug></Bugs></Version>" +
                "</VersionControl></Application>");
        }

        public static string Served(string tag) => Path.Combine(Data, "server", tag);

        public static string Client(string tag) => Path.Combine(Data, "client", tag);

        /// <summary>
        /// The per-tag folder where the tests expect the service's update log, downloaded installer
        /// and history page.
        /// </summary>
        public static string LogFolder(string tag) => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + tag;

        /// <summary>
        /// Sends command to port, its BuddyAppPort set to a port of the test's own, and returns the answers that
        /// reach that port: as many as expected, or what came within the wait.
        /// </summary>
        public static List<string> Send(int port, string command, int expected, int waitMs = 8000)
        {
            List<string> answers = new List<string>();
            using (UdpClient buddy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int buddyPort = ((IPEndPoint)buddy.Client.LocalEndPoint).Port;
                // Puts the test's own port into the command, so the answers come back here and not
                // to the tray program.
                byte[] datagram = Encoding.ASCII.GetBytes(command.Replace("{buddy}", buddyPort.ToString()));
                buddy.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                // The timeout applies to each Receive, so with several answers the total wait can
                // be longer than waitMs.
                buddy.Client.ReceiveTimeout = waitMs;
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // With expected 0 the loop never receives, so the command is only sent.
                    while (answers.Count < expected)
                        answers.Add(Encoding.ASCII.GetString(buddy.Receive(ref from)));
                }
                catch (SocketException) { } //Nothing more came.
            }
            return answers;
        }

        public void Dispose()
        {
            // Stops the listener, which ends the server's accept thread through its catch.
            server.Stop();
        }
    }
}
