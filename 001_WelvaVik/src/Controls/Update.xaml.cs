/*
 * Shows one client's update panel, exposing ClientTag, Title, Note and InstallPath to bindings
 * through PropertyChanged. The install link passes the tag and path to App.InstallMsi. The history
 * link sends a GetVersionHistory command over loopback to the service port read from the registry,
 * and names the buddy app port for the reply. The log link opens a per-client log file under the
 * machine-wide program data folder. AUI has to be assigned before the history link is clicked,
 * because its root key name goes into that command.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Common;
using Microsoft.Win32;
using System.IO;

namespace WelvaVik.Controls
{
    /// <summary>
    /// Interaction logic for Update.xaml
    /// </summary>
    public partial class Update : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers the event is null, so nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        public AppUpdateItem AUI;

        private string _ClientTag = "";
        public string ClientTag
        {
            get { return _ClientTag; }
            set
            {
                _ClientTag = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ClientTag"));
                // Title is computed from ClientTag, so its change is raised here as well, which
                // lets bound title text refresh.
                OnPropertyChanged(new PropertyChangedEventArgs("Title"));
            }
        }

        public string Title
        {
            get {
                // Three known tags map to display names, and any other tag is shown as it stands.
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

        private string _Note = "";
        public string Note
        {
            get { return _Note; }
            set
            {
                _Note = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Note"));
            }
        }

        private string _InstallPath;
        public string InstallPath
        {
            get { return _InstallPath; }
            set
            {
                _InstallPath = value;
                OnPropertyChanged(new PropertyChangedEventArgs("InstallPath"));
            }
        }

        private string logDirectory;
        private string logFile;  //<-clientTag + "_updatelog.txt";
        
        public Update(string _note, string _clientTag)
        {
            InitializeComponent();

            // ClientTag is set first because logDirectory and logFile below are built from it.
            ClientTag = _clientTag;
            Note = _note;
            // The log sits in a subfolder named after the client tag under the machine-wide
            // program data folder. For example, tag BRADENO gives
            // ...\BRADENO\BRADENO_updatelog.txt.
            logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + ClientTag;
            logFile = ClientTag + "_updatelog.txt";
            // Checked only once, at construction, so a log written later does not bring the link
            // back on this instance.
            if (!File.Exists(logDirectory + "\\" + logFile))
                TB_Log.Visibility = Visibility.Collapsed; //<-no log file, no point to show the link
        }

        private void DKP_Install_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.InstallMsi(ClientTag , InstallPath);
        }

        private void TBk_History_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            int buddyAppPort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.BuddyApp );  //<-Sending socket
            int servicePort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);     //<-Receiver socket
            // With tag BRADENO, root key name R and buddy port 5000, this gives
            // "Command=GetVersionHistory:Data=(Client=BRADENO||RootRegKey=R||BuddyAppPort=5000)".
            string command = "Command=GetVersionHistory:Data=(Client=" + ClientTag           + 
                                                             "||RootRegKey=" + AUI.ClientRegKeyRootName      + 
                                                             "||BuddyAppPort=" + buddyAppPort  +
                              ")";
            // Goes only to the local machine, at the service port, and any answer is expected on
            // the buddy app port named in the command.
            ClsAutoUpdate.SendCommand(command, new IPEndPoint(IPAddress.Loopback, servicePort));
        }

        private void TB_Log_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the same path whose existence the constructor checked.
            System.Diagnostics.Process.Start(logDirectory + "\\" + logFile);
        }
    }
}
