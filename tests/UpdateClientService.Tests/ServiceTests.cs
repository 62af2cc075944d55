/*
 * Integration tests that drive the running service from the fixture. Each sends a command datagram
 * with {buddy} replaced by the test's own UDP port, then compares the exact answer strings in
 * order. They then check the files, logs and registry values the command left behind. Every tag
 * starts with UCST_ and gets its own folders, so tests sharing one service don't see each other's
 * data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Common;
using Microsoft.Win32;
using Xunit;
using static UpdateClientService.Tests.ServiceFixture;

namespace UpdateClientService.Tests
{
    /// <summary>
    /// Each command of ClsAutoUpdate.ProcessNewUDPconnection, sent by UDP to the running service.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Addin.dll has a file version and is the key version file, so a successful update reports
        /// its version as UpdateToVersion.
        /// </summary>
        const string Addin = "<File Id='1' LocalDirectoryId='1' ServerSource='Addin.dll' IsKeyVersionFile='true' />";
        /// <summary>
        /// Support.cfg has no file version, so it is compared by write date.
        /// </summary>
        const string Support = "<File Id='2' LocalDirectoryId='1' ServerSource='Support.cfg' />";
        readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        List<string> Send(string command, int expected, int waitMs = 8000) => ServiceFixture.Send(service.ServicePort, command, expected, waitMs);

        static string Note(string tag, string note) => "Command=ShowMessagePopup:Data=(Client=" + tag + "||Note=" + note + ")";

        /// <summary>
        /// The fields appear in the service's order, because answers are compared as whole strings.
        /// </summary>
        static string Complete(string tag, string status, string version, string filePath, string error = "") =>
            "Command=UpdateComplete:Data=(updateStatus=" + status + "||UpdateToVersion=" + version + "||FilePath=" + filePath + "||Error=" + error + "||Client=" + tag + ")";

        /// <summary>
        /// Polls every 100 ms and checks one last time after the deadline, so a state reached just
        /// then still passes.
        /// </summary>
        static bool Within(int ms, System.Func<bool> done)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (!done() && wait.ElapsedMilliseconds < ms) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void Start_announces_itself_records_its_port_and_listens_by_udp_and_tcp()
        {
            // The announcement the fixture caught on port 30509 when the service started.
            Assert.StartsWith("Command=InstallComplete:Data=(Client=MELDAREX_AutoUpdate||StartProcess=", service.Announcement);
            Assert.True(service.TcpAnswered, "no TCP connection within the start delay");
            // No Application.xml exists for UCST_NONE, so the server answers with a FailedURI
            // object, and the service is expected to report NotContactable.
            Assert.Equal(new[] { Complete("UCST_NONE", "NotContactable", "", "") },
                Send("Command=CheckForUpdates:Data=(Client=UCST_NONE||BuddyAppPort={buddy})", 1));
        }

        [Fact]
        public void CheckForUpdates_offers_the_update_or_says_there_is_none_and_records_the_check()
        {
            // Neither file exists in the client folder yet, so an update is due.
            Serve("UCST_CHECK", Addin + Support);
            // No files are offered, so there is nothing to update.
            Serve("UCST_CURRENT", "");
            RegistryKey software = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey("Software");
            // Removes the earlier run's key, so the LastCheckedForUpdate check below can only pass
            // because of this check.
            software.DeleteSubKeyTree("UCST_CHECK", false);

            // With ShowBalloon the service first asks for the popup, then sends the pre-launch
            // popup because an update exists.
            Assert.Equal(new[] { "Command=ShowUpdatePopup:Data=(Client=UCST_CHECK)", "Command=ShowUpdatePopupPreLaunch:Data=(Client=UCST_CHECK)" },
                Send("Command=CheckForUpdates:Data=(Client=UCST_CHECK||ShowBalloon=true||RootRegKey=UCST_CHECK||BuddyAppPort={buddy})", 2));
            Assert.Equal(new[] { "Command=ShowUpdatePopup:Data=(Client=UCST_CURRENT)", Complete("UCST_CURRENT", "noupdates", "", "") },
                Send("Command=CheckForUpdates:Data=(Client=UCST_CURRENT||ShowBalloon=true||BuddyAppPort={buddy})", 2));
            // The check time may be written after the answers are sent, so it is polled for up to
            // 3 s.
            Assert.True(Within(3000, () => software.OpenSubKey("UCST_CHECK")?.GetValue("LastCheckedForUpdate") != null));
        }

        [Fact]
        public void ExecuteUpdates_writes_the_files_with_the_servers_dates_logs_them_and_then_finds_none()
        {
            Serve("UCST_EXEC", Addin + Support);
            string served = Served("UCST_EXEC");
            string written = Path.Combine(Client("UCST_EXEC"), "Support.cfg");
            string command = "Command=ExecuteUpdates:Data=(Client=UCST_EXEC||RootRegKey=UCST_EXEC||BuddyAppPort={buddy})";

            // Expects a notice before writing, then success with Addin.dll's version and the path
            // of Support.cfg.
            Assert.Equal(new[] { "Command=UpdatingFiles:Data=(Client=UCST_EXEC)",
                                 Complete("UCST_EXEC", "success", FileVersionInfo.GetVersionInfo(Path.Combine(served, "Addin.dll")).FileVersion, written) },
                Send(command, 2));
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "Addin.dll")), File.ReadAllBytes(Path.Combine(Client("UCST_EXEC"), "Addin.dll")));
            // Compared to the second with the "s" format, because the server sends dates in whole
            // seconds.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(served, "Support.cfg")).ToString("s"), File.GetLastWriteTimeUtc(written).ToString("s"));
            Assert.Contains("Replaced File with new version: " + written, File.ReadAllText(Path.Combine(LogFolder("UCST_EXEC"), "UCST_EXEC_updatelog.txt")));

            // Run again, the written files now match the server's version and date, so nothing is
            // due.
            Assert.Equal(new[] { Complete("UCST_EXEC", "noupdates", "", "") }, Send(command, 1));
            Assert.Equal(new[] { Complete("UCST_NONE", "NotContactable", "", "") },
                Send("Command=ExecuteUpdates:Data=(Client=UCST_NONE||BuddyAppPort={buddy})", 1));
        }

        [Fact]
        public void ExecuteUpdates_saves_the_full_installer_keeping_only_the_last_of_several()
        {
            // Two files require a full install. Both are saved under the same installer name in
            // the log folder.
            Serve("UCST_FULL", Support + "<File Id='3' LocalDirectoryId='1' ServerSource='Full1.cab' RequiresFullInstall='true' />" +
                                         "<File Id='4' LocalDirectoryId='1' ServerSource='Full2.cab' RequiresFullInstall='true' />");
            string installer = LogFolder("UCST_FULL") + @"\Installer.msi";

            // Only the last answer is checked, and it points at the saved installer.
            Assert.Equal(Complete("UCST_FULL", "fullrequired", "", installer),
                Send("Command=ExecuteUpdates:Data=(Client=UCST_FULL||BuddyAppPort={buddy})", 2).Last());
            // The contents are Full2.cab's, so the later file replaced the earlier one.
            Assert.Equal("Full2.cab of UCST_FULL", File.ReadAllText(installer));
            // Only one log line names Installer.msi.
            Assert.Single(File.ReadAllLines(Path.Combine(LogFolder("UCST_FULL"), "UCST_FULL_updatelog.txt")), l => l.EndsWith("Installer.msi"));
        }

        [Fact]
        public void ExecuteUpdates_fails_with_the_error_when_a_file_that_needs_updating_cannot_be_written()
        {
            Serve("UCST_FAIL", Support);
            string blocked = Path.Combine(Client("UCST_FAIL"), "Support.cfg");
            Directory.CreateDirectory(blocked); //A folder stands where the file must go.

            string answer = Send("Command=ExecuteUpdates:Data=(Client=UCST_FAIL||BuddyAppPort={buddy})", 2).Last();

            // The failure names the file that couldn't be written.
            Assert.StartsWith("Command=UpdateComplete:Data=(updateStatus=failed||UpdateToVersion=||FilePath=" + blocked + "||Error=", answer);
            // The error text must not be empty.
            Assert.DoesNotContain("||Error=||", answer);
        }

        [Fact]
        public void GetVersionHistory_writes_the_history_page_and_answers_its_path()
        {
            Serve("UCST_HIST", "");
            string page = LogFolder("UCST_HIST") + @"\VersionHistory.htm";

            Assert.Equal(new[] { "Command=ShowVersionHistory:Data=(Client=UCST_HIST||FilePath=" + page + ")" },
                Send("Command=GetVersionHistory:Data=(Client=UCST_HIST||RootRegKey=UCST_HIST||BuddyAppPort={buddy})", 1));
            string html = File.ReadAllText(page);
            Assert.Contains("<h1>UCST_HIST history</h1>", html);
            Assert.Contains("<h2>Version: 1.2.0.0 - Date: ", html);
            Assert.Contains("<h3>Feature Enhancements</h3><ul><li>Faster start</li></ul><h3>Bug Fixes</h3><ul><li>No crash</li></ul>", html);

            Serve("UCST_NOHIST", "");
            // Replaces the served Application.xml with one that has no VersionControl, so the
            // server returns an empty answer.
            File.WriteAllText(Path.Combine(Served("UCST_NOHIST"), "Application.xml"), "<Application><DirectoryStructure /><Files /></Application>");
            page = LogFolder("UCST_NOHIST") + @"\VersionHistory.htm";
            Assert.Equal(new[] { "Command=ShowVersionHistory:Data=(Client=UCST_NOHIST||FilePath=" + page + ")" },
                Send("Command=GetVersionHistory:Data=(Client=UCST_NOHIST||BuddyAppPort={buddy})", 1));
            Assert.Equal("<html><body><h1>No version history exists</h1></body></html>", File.ReadAllText(page));

            string config = Path.Combine(ServiceDir, "AU_Config.xml"), served = File.ReadAllText(config);
            File.WriteAllText(config, Regex.Replace(served, @"localhost:\d+", "localhost:" + FreePort())); //Nothing listens there: the server can't be reached.
            try
            {
                // When the server can't be reached, the error text goes in FilePath and no page
                // path is sent.
                Assert.Equal(new[] { "Command=ShowVersionHistory:Data=(Client=UCST_HIST||FilePath=ERROR: ServiceUnavailable - Service Unavailable)" },
                    Send("Command=GetVersionHistory:Data=(Client=UCST_HIST||BuddyAppPort={buddy})", 1));
            }
            finally { File.WriteAllText(config, served); }
        }

        [Fact]
        public void InstallMsi_runs_msiexec_and_reports_the_outcome()
        {
            Serve("UCST_MSI", "");
            // The package's contents are text, so the installer program found on PATH decides the
            // outcome.
            string package = Path.Combine(Served("UCST_MSI"), "Setup.msi");
            string empty = Path.Combine(Served("UCST_MSI"), "Empty.msi");
            // An empty package must produce the failure note with error code 1.
            File.WriteAllText(empty, "");

            Assert.Equal(new[] { Note("UCST_MSI", "Installing..."), Note("UCST_MSI", "Install Complete!") },
                Send("Command=InstallMsi:Data=(Client=UCST_MSI||msiPath=" + package + "||BuddyAppPort={buddy})", 2));
            // The install log is written beside the package and names it.
            Assert.Contains(package, File.ReadAllText(Path.Combine(Served("UCST_MSI"), "installLog.txt")));
            Assert.Equal(Note("UCST_MSI", "Install Failed. Error code 1"),
                Send("Command=InstallMsi:Data=(Client=UCST_MSI||msiPath=" + empty + "||BuddyAppPort={buddy})", 2).Last());
            // A double quote in the path must reach the installer intact.
            string quoted = Path.Combine(Served("UCST_MSI"), "Setup \"2\".msi");
            File.WriteAllText(quoted, "package");
            Assert.Equal(new[] { Note("UCST_MSI", "Installing..."), Note("UCST_MSI", "Install Complete!") },
                Send("Command=InstallMsi:Data=(Client=UCST_MSI||msiPath=" + quoted + "||BuddyAppPort={buddy})", 2));
            // A missing package gets a single not-found note, with no "Installing..." note before
            // it.
            Assert.Equal(new[] { Note("UCST_MSI", "Installer file /UCST/none.msi not found.") },
                Send("Command=InstallMsi:Data=(Client=UCST_MSI||msiPath=/UCST/none.msi||BuddyAppPort={buddy})", 1));
        }

        [Fact]
        public void InstallUpdateService_runs_msiexec_without_waiting_and_records_the_updater_port()
        {
            Serve("UCST_SVC", "");
            string log = Path.Combine(Served("UCST_SVC"), "installLog.txt");

            // The service answers nothing within 2 s, because it doesn't wait for the installer.
            Assert.Empty(Send("Command=InstallUpdateService:Data=(Client=MELDAREX_AutoUpdate||msiPath=" + Path.Combine(Served("UCST_SVC"), "Setup.msi") +
                              "||ServiceUpdatePort=40123||BuddyAppPort={buddy})", 1, 2000));
            // The log appears later, which shows the installer was still started.
            Assert.True(Within(5000, () => File.Exists(log)), "msiexec did not run");
            // ServiceUpdatePort from the command is stored as ServiceUpdaterPort under the port
            // key.
            Assert.Equal("40123", RegistryUtilities.RegistryReadString(RegistryUtilities.GetKeyLocalMachine32(PortKey, false), "ServiceUpdaterPort"));
        }

        [Fact]
        public void DownloadAndInstallMsi_downloads_the_installer_and_has_the_service_install_it()
        {
            Serve("UCST_DL", "");

            // A small installer gives one 100% progress note before the install notes.
            Assert.Equal(new[] { Note("UCST_DL", "Downloading (100%)..."), Note("UCST_DL", "Downloading Complete!"), Note("UCST_DL", "Installing..."), Note("UCST_DL", "Install Complete!") },
                Send("Command=DownloadAndInstallMsi:Data=(Client=UCST_DL||RootRegKey=UCST_DL||BuddyAppPort={buddy})", 4));
            // The installer is downloaded into the client folder that its LocalDirectoryId names.
            Assert.Equal("Setup.msi of UCST_DL", File.ReadAllText(Path.Combine(Client("UCST_DL"), "Setup.msi")));
            Assert.True(File.Exists(Path.Combine(Client("UCST_DL"), "installLog.txt")));

            Serve("UCST_DLBIG", "");
            // At 100000 bytes the answer is over 65536, so the server streams it chunked with no
            // length. The expected notes then have no percentage.
            File.WriteAllBytes(Path.Combine(Served("UCST_DLBIG"), "Setup.msi"), new byte[100000]); //Served in chunks, with no length.
            Assert.Equal(new[] { Note("UCST_DLBIG", "Downloading Complete!"), Note("UCST_DLBIG", "Installing..."), Note("UCST_DLBIG", "Install Complete!") },
                Send("Command=DownloadAndInstallMsi:Data=(Client=UCST_DLBIG||BuddyAppPort={buddy})", 3));
        }

        [Fact]
        public void DeleteRegKey_deletes_only_the_value_named()
        {
            // The key is in the 32-bit view, and the command names it by path (Reg) and value
            // (Key).
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\UCST\Delete");
            key.SetValue("Gone", "x");
            key.SetValue("Kept", "y");

            // DeleteRegKey sends no answer and has no BuddyAppPort, so nothing is awaited.
            Send(@"Command=DeleteRegKey:Data=(Reg=SOFTWARE\UCST\Delete||Key=Gone)", 0);

            Assert.True(Within(3000, () => key.GetValue("Gone") == null));
            Assert.Equal("y", key.GetValue("Kept"));
        }

        [Fact]
        public void Stop_datagram_ends_the_listener_and_OnStop_closes_it()
        {
            // A second service records its own port, and the wait below watches for that change.
            UpdateClientService second = new UpdateClientService();
            Assert.True(Within(8000, () => ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service) != service.ServicePort));
            int port = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);
            // Gives the second listener time to start before the Stop datagram is sent.
            Thread.Sleep(500);

            ServiceFixture.Send(port, "Stop", 0);
            // After Stop the port answers nothing for 3 s.
            Assert.Empty(ServiceFixture.Send(port, "Command=CheckForUpdates:Data=(Client=UCST_NONE||BuddyAppPort={buddy})", 1, 3000));

            // OnStop is non-public, so it is called by reflection.
            typeof(UpdateClientService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(second, null);
            ClsAutoUpdate.udpSender = null; //OnStop closed the process's sender, as it does when the service ends.
            // An exclusive bind succeeds only once OnStop has released the port.
            using (UdpClient probe = new UdpClient { ExclusiveAddressUse = true })
                probe.Client.Bind(new IPEndPoint(IPAddress.Loopback, port)); //Throws while the listener still holds the port.
        }
    }
}
