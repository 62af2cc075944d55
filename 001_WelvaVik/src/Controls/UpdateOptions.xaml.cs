using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.ComponentModel;
using Common;
using Microsoft.Win32;
using H.NotifyIcon;

namespace WelvaVik.Controls
{
    /// <summary>
    /// Interaction logic for UpdateOptions.xaml
    /// </summary>
    public partial class UpdateOptions : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        private string _ClientTag = "";
        public string ClientTag
        {
            get { return _ClientTag; }
            set
            {
                _ClientTag = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ClientTag"));
                OnPropertyChanged(new PropertyChangedEventArgs("Title"));
            }
        }

        /// <summary>
        /// Known tags map to display names, as in Update.Title, and any other tag is shown as it stands.
        /// </summary>
        public string Title
        {
            get
            {
                if (ClientTag == "BRADENO")
                    return "BRADENO Custom Tools (AutoCAD)";
                else if (ClientTag == "DRALEFEN")
                    return "DRALEFEN Custom Tools (Revit)";
                else if (ClientTag == "MELNELIA")
                    return "QUABEDEX RV";
                else
                    return ClientTag;
            }
        }

        private string _CadPackage = "";
        public string CadPackage
        {
            get { return _CadPackage; }
            set
            {
                _CadPackage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CadPackage"));
            }
        }

        public UpdateOptions()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One handler serves all three radio buttons, and the checked state after the click picks
        /// the branch.
        /// </summary>
        private void RB_Click(object sender, RoutedEventArgs e)
        {
            if (RB_Now.IsChecked == true)
            {
                Process[] pl = null;
                string processName = "";
                // Any CadPackage other than "Revit" is treated as AutoCAD.
                if (CadPackage == "Revit")
                {
                    processName = "Revit";
                    pl = Process.GetProcessesByName("Revit");
                }
                else
                {
                    processName = "ACAD";
                    pl = Process.GetProcessesByName("ACAD");
                }

                var currentProcess = Process.GetCurrentProcess();
                // Finds the same CAD program running in another Windows session. Those processes
                // are not killed here, so the update stops. The name match ignores case, as
                // GetProcessesByName does.
                var concurrentProcesses = Process.GetProcesses()
                    .Where(process => process.Id != currentProcess.Id && process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase) && !(process.SessionId == currentProcess.SessionId)).ToList();
                if (concurrentProcesses.Count>0)
                {
                    MessageBox.Show("Revit is running in other sessions other your own (this could be a Citrix environment?).  The update process cannot proceed.",
                        "Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    if (pl.Count() > 0) //<-ACAD or Revit is running. Kill them so that we could proceed with the update
                    {
                        foreach (Process p in pl)
                        {
                            // Kill ends the program at once without a save prompt, so unsaved work
                            // in it is lost.
                            p.Kill();
                        }
                    }

                        Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // Bound to a system-chosen loopback port, and nothing is read back on it.
                        // Status returns via the BuddyAppPort carried in the message.
                        client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                        client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        int buddyAppPort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.BuddyApp);  //<-Sending socket
                        int servicePort  = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);   //<-Receiver socket

                        // Same Command=...:Data=(key=value||...) form as the version history
                        // request.
                        string command = "Command=" + ClsAutoUpdate.CommandTypes.ExecuteUpdates + ":Data=(Client=" + App.clientName +                //<-command name
                                                                                                         "||DelayUpdate=true" +                     //<-must be true.  This is be delayed updates!
                                                                                                         "||ShowBalloon=true" +                     //<-false (user initialted update) or true (auto update), this will tell
                                                                                                                                                    //whether to show balloon text (at the end) or not.  True implies he/she has 
                                                                                                                                                    //been already notified before, no need to notitfy again, but show any balloon message for error or no updates availble
                                                                                                         "||RootRegKey=" + App.clientName +      //<-tell the rootregKey
                                                                                                         "||BuddyAppPort=" + buddyAppPort +      //handle for returning status to BuddyApp
                                          ")";

                        // ASCII encoding, so any non-ASCII character in the client name is sent as
                        // '?'.
                        byte[] buffer = Encoding.ASCII.GetBytes(command);
                        // A single datagram with no acknowledgement awaited.
                        client.SendTo(buffer, new IPEndPoint(IPAddress.Loopback, servicePort));
                        client.Close();
                        client.Dispose();
                }
            }
            else if (RB_OnClose.IsChecked == true)
            {
                // Current-user hive, so the flag applies only to this Windows user.
                RegistryKey rootUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

                if (App.clientName == "MELNELIA")
                {
                    // CreateSubKey opens the key or creates it if absent.
                    RegistryKey vc = rootUser.CreateSubKey(@"Software\QuabeDex\QuabeDexRV");
                    Common.RegistryUtilities.SetRegistryValue(vc, "RunUpdate", true);
                    vc.Dispose();
                }
                else
                {
                        // Opened with write access so RunUpdate can be set. The key name is the
                        // client name plus "_CustomTools".
                        RegistryKey customToolsKey = rootUser.OpenSubKey(@"Software\" + App.clientName + "_CustomTools", true);
                    Common.RegistryUtilities.SetRegistryValue(customToolsKey, "RunUpdate", true);
                    customToolsKey.Dispose();
                }
                rootUser.Dispose();
                // Closing the balloon confirms the choice. The Update now branch leaves it open.
                TaskbarIcon tskbar = TaskbarIcon.GetParentTaskbarIcon(this);
                tskbar.CloseBalloon();
            }
            else
            {
                // Do nothing only dismisses the balloon; no flag is written and no command is
                // sent.
                TaskbarIcon tskbar = TaskbarIcon.GetParentTaskbarIcon(this);
                tskbar.CloseBalloon();
            }
        }
    }
}
