/*
 * Drives the tray side of the update flow. A background thread receives loopback UDP commands;
 * each one is decoded on its own thread and queued onto the UI dispatcher, where a handler reads
 * its key=value pairs and updates the tray balloon. The balloon is a static popup that
 * CheckBalloonState creates on demand and that holds update controls keyed by client tag, kept
 * sorted by AddControlToCanvas. Its height is a base value plus 100 per control, so each add and
 * each removal changes it by 100. ShowMessagePopup can also send an install result to the local
 * listener in ClsInstallListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WelvaVik;
using Common;
using System.Windows.Controls.Primitives;
using WelvaVik.Controls;
using H.NotifyIcon;

namespace WelvaVik
{
    public class ClsServiceWorker
    {
        private Dispatcher ThisDispatcher;
        private TaskbarIcon notifyIcon;
        /// <summary>
        /// Static, so the balloon persists across calls and instances; it is null until the first
        /// CheckBalloonState call that creates one.
        /// </summary>
        public static Popup balloon;
        public static UdpClient clientListener = null;
        public Socket udpSender = null;
        private IPAddress localHost = IPAddress.Loopback;
        private bool listening = true;

        /// <summary>
        /// Names after "Command=" are matched against these case-insensitively; None marks a
        /// message that could not be parsed, and such a message is dropped.
        /// </summary>
        public enum CommandTypes
        {
            ShowUpdatePopup,
            ShowUpdatePopupPreLaunch,
            UpdateComplete,
            ShowVersionHistory,
            Stop,
            UpdatingFiles,
            ShowMessagePopup,
            None
        }

        public enum TcpReceiveType
        {
            File,
            Command
        }

        /// <summary>
        /// Values of the updateStatus key read in UpdateComplete, where they are matched
        /// case-sensitively, so the sender must use these exact spellings.
        /// </summary>
        public enum UpdateStatus
        {
            success,
            noupdates,
            failed,
            fullrequired,
            NotContactable
        }
        public ClsServiceWorker(TaskbarIcon _notifyIcon, Dispatcher thisDispatcher)
        {
            ThisDispatcher = thisDispatcher;
            notifyIcon = _notifyIcon;
            // 30501 is the starting value given to GetAvailablePort; the chosen port is captured
            // directly by the listener thread's lambda.
            int BuddyAppPort = ClsCommonAutoUpdate.GetAvailablePort(30501, ClsCommonAutoUpdate.PortType.BuddyApp);
            Thread tUdpListeningThread = new Thread(() => StartUDPListener(BuddyAppPort));
            tUdpListeningThread.IsBackground = true;
            tUdpListeningThread.Start();
        }
        private void StartUDPListener(int port)
        {
            try
            {
                // Loopback-only binding; any exception ends the loop silently and the listener is
                // not restarted.
                clientListener = new UdpClient(new IPEndPoint(localHost, port));
                IPEndPoint connectedEP = new IPEndPoint(IPAddress.Any, 0);
                while (listening)
                {
                    byte[] bytes = clientListener.Receive(ref connectedEP);
                    // Receive fills connectedEP with the sender's address; each datagram gets its
                    // own thread so the loop returns to receiving at once.
                    new Thread(() => ProcessNewUDPconnection(connectedEP, bytes)).Start();
                }
            }
            catch (Exception) { }
        }

        private void ProcessNewUDPconnection(IPEndPoint remoteEP, byte[] bytes)
        {
            string stringData = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            CommandTypes ct = CommandTypes.None;

            //Get Command portion
            try
            {
                // Example: "Command=ShowUpdatePopup:Data=(Client=Alpha)" yields cmd
                // "Command=ShowUpdatePopup" and then the name "ShowUpdatePopup"; a missing ':' or
                // an unknown name throws and leaves ct at None.
                string cmd = stringData.Substring(0, stringData.IndexOf(":"));
                ct = (CommandTypes)Enum.Parse(typeof(CommandTypes), cmd.Split("=".ToCharArray())[1], true);
            }
            catch { }
            if (ct == CommandTypes.None) return;
            // Every handler touches WPF controls, so each one is queued with BeginInvoke onto the
            // UI thread rather than run on this worker thread.
            switch (ct)
            {
                case CommandTypes.ShowUpdatePopup:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowUpdatePopup(stringData);
                    }));
                    break;
                case CommandTypes.ShowMessagePopup:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowMessagePopup(stringData);
                    }));
                    break;
                case CommandTypes.ShowUpdatePopupPreLaunch:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowUpdatePopupPreLaunch(stringData);
                    }));
                    break;
                case CommandTypes.UpdateComplete:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateComplete(stringData);
                    }));
                    break;
                case CommandTypes.UpdatingFiles:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdatingFiles(stringData);
                    }));
                    break;
                case CommandTypes.ShowVersionHistory:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowVersionHistory(stringData);
                    }));
                    break;
                case CommandTypes.Stop:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        // Stop ends the whole application, again by way of the UI thread.
                        System.Windows.Application.Current.Shutdown();
                    }));
                    break;
            }
        }

        /// <summary>
        /// Puts a progress control in the balloon for one client. It drops that client's
        /// UpdateOptions prompt, then reuses the client's Update control if present. Otherwise it
        /// creates one showing Message, or a default text when Message is empty.
        /// </summary>
        public void ShowUpdatePopup(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);
            string ClientTag = "";
            string Message = "";
            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "Client":
                        ClientTag = pair[1];
                        break;
                    case "Message":
                        Message = pair[1];
                        break;
                }
            }
            // AUI is null when no entry in App.UpdateApps has this name.
            AppUpdateItem AUI = App.UpdateApps.Where(aui => aui.Name == ClientTag).FirstOrDefault();
            // Guarantees a visible balloon exists before its canvas is read below.
            CheckBalloonState(true);
            // Mode 1 removes UpdateOptions controls, so the client's pre-launch prompt is replaced
            // by the progress control.
            RemoveUpdateControl(ClientTag, 1);


            //Check if its already in the balloon.
            Update rescuedUDT = null;
            foreach (UIElement cntr in balloon.ControlCanvas.Children)
            {
                if (cntr.GetType() == typeof(Update))
                {
                    Update udt = (Update)cntr;
                    // If several Update controls share the tag, the last one in the canvas is
                    // kept.
                    if (udt.ClientTag == ClientTag) rescuedUDT = udt;
                }
            }
            if (rescuedUDT == null)
            {
                if (Message != "") rescuedUDT = new Update(Message, ClientTag);
                else rescuedUDT = new Update("Checking for updates...", ClientTag);
                rescuedUDT.Height = 100; //Use this incase update more than once, no need to increase its height.
                rescuedUDT.ClientTag = ClientTag;
                rescuedUDT.AUI = AUI;
                AddControlToCanvas(rescuedUDT, ClientTag);
                // Matches the fixed control height of 100, e.g. a base of 70 plus two controls
                // gives 270.
                balloon.Height += 100;
            }
        }

        /// <summary>
        /// Counterpart of ShowUpdatePopup: removes the client's Update control (mode 0) and adds an
        /// UpdateOptions prompt only when none with this tag is present.
        /// </summary>
        public void ShowUpdatePopupPreLaunch(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);
            string ClientTag = "";

            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "Client":
                        ClientTag = pair[1];
                        break;
                }
            }

            // The package string defaults to the first value and switches to the second when the
            // tag contains any of the four listed substrings; Contains is case-sensitive.
            string CADPackage = "AutoCAD";
            if (ClientTag.Contains("Artisan RV") || ClientTag.Contains("LCH") || ClientTag.Contains("ANA") || ClientTag.Contains("VCY"))
            {
                CADPackage = "Revit";
            }

            CheckBalloonState(true);
            RemoveUpdateControl(ClientTag, 0);

            //Check if its already in the balloon.
            bool Found = false;
            foreach (UIElement cntr in balloon.ControlCanvas.Children)
            {
                if (cntr.GetType() == typeof(UpdateOptions))
                {
                    UpdateOptions udt = (UpdateOptions)cntr;
                    if (udt.ClientTag == ClientTag) Found = true;
                }
            }

            if (!Found)
            {
                UpdateOptions UOP = new UpdateOptions();
                UOP.ClientTag = ClientTag;
                UOP.CadPackage = CADPackage;
                UOP.Height = 100; //Use this incase update more than once, no need to increase its height.
                AddControlToCanvas(UOP, ClientTag);
                balloon.Height += 100;
            }
        }
        /// <summary>
        /// Shows the final result of an update for one client on its Update control, creating the
        /// control if needed. It then reveals the history link and, when a log file exists, the log
        /// link.
        /// </summary>
        public void UpdateComplete(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);

            UpdateStatus US = UpdateStatus.failed;
            string UpdateToVersion = "";
            string Error = "";
            string FilePath = "";
            string ClientTag = "";

            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "updateStatus":
                        // TryParse is case-sensitive and, when the text matches no member, sets US
                        // to the enum's zero value, success; if no updateStatus pair arrives at
                        // all, US stays failed.
                        Enum.TryParse(pair[1], out US);
                        break;
                    case "UpdateToVersion":
                        UpdateToVersion = pair[1];
                        break;
                    case "Error":
                        Error = pair[1];
                        break;
                    case "FilePath":
                        FilePath = pair[1];
                        break;
                    case "Client":
                        ClientTag = pair[1];
                        break;
                }
            }

            // Query only: false when no balloon exists or it has been hidden, and nothing is
            // created.
            bool state = CheckBalloonState(false);
            if (!state && US == UpdateStatus.noupdates) return; //Was probably a forced update with no update available.
            // Every status other than noupdates reaches this point and creates a balloon if none
            // is visible.
            CheckBalloonState(true);


            Update rescuedUDT = null;
            foreach (UIElement cntr in balloon.ControlCanvas.Children)
            {
                if (cntr.GetType() == typeof(Update))
                {
                    Update udt = (Update)cntr;
                    if (udt.ClientTag == ClientTag) rescuedUDT = udt;
                }
            }



            if (rescuedUDT == null)
            {
                // Reached when the result arrives for a client with no control yet, e.g. after
                // CheckBalloonState had to create a fresh, empty balloon.
                rescuedUDT = new Update("Checking for updates..", ClientTag);
                rescuedUDT.Height = 100; //Use this incase update more than once, no need to increase its height.
                AddControlToCanvas(rescuedUDT, ClientTag);
                AppUpdateItem AUI = App.UpdateApps.Where(aui => aui.Name == ClientTag).FirstOrDefault();
                rescuedUDT.AUI = AUI;
                balloon.Height += 100;
            }

            // Each status maps to one note text; failed and any other value fall to the last
            // branch, which shows Error when it is non-empty.
            if (US == UpdateStatus.success)
            {
                if (UpdateToVersion != "") rescuedUDT.Note = "Update Complete!  Updated to version " + UpdateToVersion;
                else rescuedUDT.Note = "Update Complete! Only support files were updated. This usually means blocks, config files, etc.";
            }
            else if (US == UpdateStatus.fullrequired)
            {
                // ToLower makes the check case-insensitive, so "SETUP.MSI" passes; only then are
                // InstallPath and the install button set.
                if (!FilePath.ToLower().Contains(".msi"))
                {
                    rescuedUDT.Note = "A full install is required.  But there was an error downloading the file.  Please Check for Updates again.";
                }
                else
                {
                    rescuedUDT.Note = "A full install is required.  Click the Icon to install.";
                    rescuedUDT.InstallPath = FilePath;
                    rescuedUDT.DKP_Install.Visibility = Visibility.Visible;
                }
            }
            else if (US == UpdateStatus.noupdates)
            {
                rescuedUDT.Note = "No updates Required.";
            }
            else if (US == UpdateStatus.NotContactable)
            {
                rescuedUDT.Note = "Server was not contactable.";
            }
            else
            {
                if (Error != "") rescuedUDT.Note = "Error updating: " + Error;
                else rescuedUDT.Note = "Unexpected Result.";
            }


            //Check for version history
            rescuedUDT.TBk_History.Visibility = Visibility.Visible;

            //Check if there is a log file
            string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + ClientTag;
            // Example: for tag "Alpha" the checked file is
            // <CommonApplicationData>\Alpha\Alpha_updatelog.txt.
            string logFile = ClientTag + "_updatelog.txt";
            if (File.Exists(logFolder + @"\" + logFile)) rescuedUDT.TB_Log.Visibility = Visibility.Visible;
        }
        public void UpdatingFiles(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);
            string ClientTag = "";

            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "Client":
                        ClientTag = pair[1];
                        break;
                }
            }
            // Only a balloon that is already visible is touched. None is created, so an
            // "Updating..." note for a client without a visible control is dropped.
            bool state = CheckBalloonState(false);
            if (state)
            {
                Update rescuedUDT = null;
                foreach (UIElement cntr in balloon.ControlCanvas.Children)
                {
                    if (cntr.GetType() == typeof(Update))
                    {
                        Update udt = (Update)cntr;
                        if (udt.ClientTag == ClientTag) rescuedUDT = udt;
                    }
                }
                if (rescuedUDT != null) rescuedUDT.Note = "Updating...";
            }
        }

        /// <summary>
        /// Opens the version history page named by FilePath when the path passes the checks below.
        /// Otherwise it turns the history text red with an apology on each Update control for the
        /// client.
        /// </summary>
        public void ShowVersionHistory(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);

            string filePath = "";
            string ClientTag = "";

            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "FilePath":
                        filePath = pair[1];
                        break;
                    case "Client":
                        ClientTag = pair[1];
                        break;
                }
            }
            //Only a version history page that the service wrote under the common application data folder is opened.
            string historyFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\";
            // Example: <CommonApplicationData>\Alpha\VersionHistory.htm passes, while a path
            // containing "..", lying outside that folder or naming another file falls to the else
            // branch; all three comparisons ignore case.
            if (filePath.StartsWith(historyFolder, StringComparison.OrdinalIgnoreCase) && !filePath.Contains("..") && filePath.EndsWith(@"\VersionHistory.htm", StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Process.Start(filePath);
            }
            else
            {
                //No version history found. 
                foreach (UIElement cntr in balloon.ControlCanvas.Children)
                {
                    if (cntr.GetType() == typeof(Update))
                    {
                        Update udt = (Update)cntr;
                        if (udt.ClientTag == ClientTag)
                        {
                            udt.TBk_History.Foreground = System.Windows.Media.Brushes.Red;
                            udt.TBk_History.Text = "Sorry, no version history found.";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the canvas sorted by client tag, ignoring case, by inserting before the first
        /// control whose tag compares greater. Example: tags [Alpha, Gamma] plus Beta gives [Alpha,
        /// Beta, Gamma]; plus Zeta, no comparison is negative, so it is appended on the last pass.
        /// </summary>
        private void AddControlToCanvas(UIElement newControl, string ClientTag)
        {
            if (balloon.ControlCanvas.Children.Count > 0)
            {
                // Count is taken before any insert, and the loop breaks right after inserting, so
                // the indexes stay valid.
                int count = balloon.ControlCanvas.Children.Count;
                for (int index = 0; index < count; index++)
                {
                    UIElement cntr = balloon.ControlCanvas.Children[index];
                    string thisClientTag = "";
                    // Controls of other types keep an empty tag, which sorts before any non-empty
                    // tag; an equal tag gives 0, so the new control lands after it.
                    if (cntr.GetType() == typeof(Update)) thisClientTag = ((Update)cntr).ClientTag;
                    if (cntr.GetType() == typeof(UpdateOptions)) thisClientTag = ((UpdateOptions)cntr).ClientTag;
                    int res = string.Compare(ClientTag, thisClientTag, StringComparison.CurrentCultureIgnoreCase);
                    if (res < 0)
                    {
                        balloon.ControlCanvas.Children.Insert(index, newControl);
                        break;
                    }
                    if (index == count - 1) balloon.ControlCanvas.Children.Add(newControl);
                }
            }
            else balloon.ControlCanvas.Children.Add(newControl);
        }

        /// <summary>
        /// Removes the client's controls of one type and shrinks the balloon by 100 for each,
        /// undoing the growth added when they were created.
        /// </summary>
        private void RemoveUpdateControl(string ClientTag, int mode)
        {
            List<UIElement> rmControls = new List<UIElement>();
            foreach (UIElement cntr in balloon.ControlCanvas.Children)
            {
                string thisClientTag = "";
                // Mode 0 matches Update controls, and any other mode matches UpdateOptions.
                // Controls of the other type keep an empty tag, so an empty ClientTag also matches
                // all of them.
                if (mode == 0)
                {
                    if (cntr.GetType() == typeof(Update))
                    {
                        Update udt = (Update)cntr;
                        thisClientTag = udt.ClientTag;
                    }
                }
                else
                {
                    if (cntr.GetType() == typeof(UpdateOptions))
                    {
                        UpdateOptions udt = (UpdateOptions)cntr;
                        thisClientTag = udt.ClientTag;
                    }
                }
                if (thisClientTag == ClientTag) rmControls.Add(cntr);
            }
            // Removal happens after the scan because changing Children inside the foreach above
            // would invalidate its enumerator.
            foreach (UIElement item in rmControls)
            {
                balloon.ControlCanvas.Children.Remove(item);
                balloon.Height -= 100;
            }
        }

        /// <summary>
        /// Shows a free-text note, taken from the Note key, on the client's Update control. When
        /// the note reports an install result, it also forwards that result by UDP to the
        /// LicenseApp port.
        /// </summary>
        public void ShowMessagePopup(string stringData)
        {
            string[] kvs = ClsAutoUpdate.GetKeyValuePairs(stringData);
            string ClientTag = "";
            string Message = "";
            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "Client":
                        ClientTag = pair[1];
                        break;
                    case "Note":
                        Message = pair[1];
                        break;
                }
            }
            AppUpdateItem AUI = App.UpdateApps.Where(aui => aui.Name == ClientTag).FirstOrDefault();
            // This overload starts a new balloon at base height 50 and passes the null timeout
            // through to ShowCustomBalloon.
            CheckBalloonState(true, null);
            RemoveUpdateControl(ClientTag, 1);


            //Check if its already in the balloon.
            Update rescuedUDT = null;
            foreach (UIElement cntr in balloon.ControlCanvas.Children)
            {
                if (cntr.GetType() == typeof(Update))
                {
                    Update udt = (Update)cntr;
                    if (udt.ClientTag == ClientTag) rescuedUDT = udt;
                }
            }
            if (rescuedUDT == null)
            {
                // Starts with empty text because the note is assigned just below for new and
                // reused controls alike.
                rescuedUDT = new Update("", ClientTag);
                rescuedUDT.Height = 100; //Use this incase update more than once, no need to increase its height.
                rescuedUDT.AUI = AUI;
                AddControlToCanvas(rescuedUDT, ClientTag);
                balloon.Height += 100;
            }
            rescuedUDT.Note = Message;
            rescuedUDT.TB_Log.Visibility = Visibility.Collapsed;

            //Special circumstance that requires a return port update
            if (Message.StartsWith("Install Failed") || Message.StartsWith("Install Complete"))
            {
                bool success = true;
                if (Message.StartsWith("Install Failed")) success = false;

                Socket SenderSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 0 lets the system choose a free local port for the sender.
                SenderSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                SenderSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                int port = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.LicenseApp);
                // Produces e.g. "Command=CADInstallComplete:Data=(Success=False)", since a bool
                // formats as True or False; ClsInstallListener parses exactly this shape.
                string buffer = string.Format("Command={0}:Data=(Success={1})", "CADInstallComplete", success);
                byte[] sendBuffer = Encoding.ASCII.GetBytes(buffer);
                SenderSocket.SendTo(sendBuffer, new IPEndPoint(IPAddress.Loopback, port));

                SenderSocket.Close();
                SenderSocket.Dispose();
            }
        }

        /// <summary>
        /// Returns true when a visible balloon exists. When none exists or it is hidden and
        /// CreateIfNull is true, it replaces it with a new, empty balloon of base height 70, shows
        /// it and returns true. With CreateIfNull false it only reports the state.
        /// </summary>
        private bool CheckBalloonState(bool CreateIfNull)
        {
            bool result = true;
            if (balloon == null) result = false;
            else if (balloon.IsVisible == false) result = false;

            if (result == false && CreateIfNull == true)
            {
                balloon = new Popup();
                balloon.Height = 70;
                // The timeout is in milliseconds, so 60000 keeps the balloon for up to a minute.
                notifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, 60000);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Same check as the overload above, but a new balloon starts at height 50 and uses the
        /// caller's timeout.
        /// </summary>
        private bool CheckBalloonState(bool CreateIfNull, int? timeOut)
        {
            bool result = true;
            if (balloon == null) result = false;
            else if (balloon.IsVisible == false) result = false;

            if (result == false && CreateIfNull == true)
            {
                balloon = new Popup();
                balloon.Height = 50;
                notifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, timeOut);
                result = true;
            }
            return result;
        }
    }
}
