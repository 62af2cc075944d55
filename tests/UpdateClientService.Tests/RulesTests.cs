/*
 * Checks three rules without running the service: how ClsFile.NeedsUpdating chooses between a
 * missing file, the file version and the write date; how GetAvailablePort skips a bound port and
 * records what it returns; and how GetKeyValuePairs splits a command's data with or without its
 * Command part.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Common;
using Xunit;

namespace UpdateClientService.Tests
{
    public class RulesTests
    {
        [Fact]
        public void NeedsUpdating_follows_presence_then_version_then_date()
        {
            string folder = Path.Combine(Path.GetTempPath(), "UCST_NeedsUpdating");
            Directory.CreateDirectory(folder);
            // The assembly that holds ClsFile has a readable file version, so it serves as the
            // versioned file.
            string versioned = typeof(ClsFile).Assembly.Location;
            string ownVersion = FileVersionInfo.GetVersionInfo(versioned).FileVersion;
            // A text file has no file version, so it exercises both the date branch and the
            // unreadable-version branch.
            File.WriteAllText(Path.Combine(folder, "Support.cfg"), "support");
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(folder, "Support.cfg"));

            ClsFile File_(string dir, string name, string version, DateTime? date) =>
                new ClsFile { Directory = new ClsDirectory { DirectoryPath = dir }, FileName = name, VersionAvailable = version, LastWriteTimeAvailable = date };

            // A missing file needs updating before any version or date is looked at.
            Assert.True(File_(folder, "Missing.dll", null, written).NeedsUpdating);
            Assert.True(File_(Path.GetDirectoryName(versioned), Path.GetFileName(versioned), "99.0.0.0", null).NeedsUpdating);
            // Equal versions are not "less than", so nothing is replaced.
            Assert.False(File_(Path.GetDirectoryName(versioned), Path.GetFileName(versioned), ownVersion, null).NeedsUpdating);
            Assert.True(File_(folder, "Support.cfg", "1.0.0.0", written).NeedsUpdating); //No file version to read.
            // The date test is exact equality, so a server date that is one second older still
            // counts as a change.
            Assert.True(File_(folder, "Support.cfg", null, written.AddSeconds(-1)).NeedsUpdating);
            Assert.False(File_(folder, "Support.cfg", null, written).NeedsUpdating);
        }

        [Fact]
        public void GetAvailablePort_passes_over_a_taken_port_and_records_the_one_it_returns()
        {
            // Port 0 lets the system pick a free port, and the client holds it so the search must
            // pass over it.
            using (UdpClient taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int takenPort = ((IPEndPoint)taken.Client.LocalEndPoint).Port;
                int port = ClsCommonAutoUpdate.GetAvailablePort(takenPort, ClsCommonAutoUpdate.PortType.LicenseApp);

                // Only "greater than" is asserted, because the next few ports may also be in use.
                Assert.True(port > takenPort);
                // GetAvailablePort writes LicenseAppPort, so the registry read must return the
                // same number.
                Assert.Equal(port, ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.LicenseApp));
            }
        }

        [Fact]
        public void GetKeyValuePairs_takes_the_data_with_or_without_the_command()
        {
            string[] expected = { "Client=APP", "msiPath=C:\\a b\\x.msi", "BuddyAppPort=30502" };

            // The path keeps its space and backslashes, and the Command part before "Data=" is
            // ignored.
            Assert.Equal(expected, ClsAutoUpdate.GetKeyValuePairs("Command=InstallMsi:Data=(Client=APP||msiPath=C:\\a b\\x.msi||BuddyAppPort=30502)"));
            Assert.Equal(expected, ClsAutoUpdate.GetKeyValuePairs("Data=(Client=APP||msiPath=C:\\a b\\x.msi||BuddyAppPort=30502)"));
        }
    }
}
