/*
 * Waits on a loopback UDP port for the CADInstallComplete command and shows the install outcome in
 * the installer window. The constructor picks the port and starts a background listener thread.
 * Each datagram is decoded on its own thread, and the handler is queued onto the UI dispatcher
 * because it writes to a WPF text block. ClsServiceWorker.ShowMessagePopup builds datagrams in
 * exactly the format parsed here.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;


namespace WelvaVik
{
    public class ClsInstallListener
    {
        /// <summary>
        /// Static, so one socket reference is shared by every instance of this class.
        /// </summary>
        public static UdpClient clientListener = null;
        private Dispatcher ThisDispatcher;
        private IPAddress localHost = IPAddress.Loopback;
        private bool listening = true;
        private int LicenseAppPort = 0;
        public enum CommandTypes
        {
            CADInstallComplete,
            None
        }
        public ClsInstallListener(Dispatcher thisDispatcher)
        {
            ThisDispatcher = thisDispatcher;
            // 30501 is the starting value given to GetAvailablePort; the result is stored before
            // the thread starts, so StartUDPListener receives the chosen port.
            LicenseAppPort = Common.ClsCommonAutoUpdate.GetAvailablePort(30501, Common.ClsCommonAutoUpdate.PortType.LicenseApp);
            Thread tUdpListeningThread = new Thread(() => StartUDPListener(LicenseAppPort));
            tUdpListeningThread.IsBackground = true;
            tUdpListeningThread.Start();
        }
        private void StartUDPListener(int port)
        {
            try
            {
                // Bound to loopback only, so only local processes can reach it; any exception,
                // such as the port already being taken, ends listening silently with no retry.
                clientListener = new UdpClient(new IPEndPoint(localHost, port));
                IPEndPoint connectedEP = new IPEndPoint(IPAddress.Any, 0);
                while (listening)
                {
                    byte[] bytes = clientListener.Receive(ref connectedEP);
                    new Thread(() => ProcessNewUDPconnection(connectedEP, bytes)).Start();
                }
            }
            catch (Exception) { }
        }

        private void ProcessNewUDPconnection(IPEndPoint remoteEP, byte[] bytes)
        {
            string stringData = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
            CommandTypes ct = CommandTypes.None;
            string cmd;
            //Get Command portion
            try
            {
                // Example: "Command=CADInstallComplete:Data=(Success=True)" gives cmd
                // "Command=CADInstallComplete", and the text after '=' is parsed
                // case-insensitively; a missing ':' or an unknown name throws and leaves ct at
                // None.
                cmd = stringData.Substring(0, stringData.IndexOf(":"));
                ct = (CommandTypes)Enum.Parse(typeof(CommandTypes), cmd.Split("=".ToCharArray())[1], true);
            }
            catch { }
            if (ct == CommandTypes.None) return;
            switch (ct)
            {
                case CommandTypes.CADInstallComplete:
                    ThisDispatcher.BeginInvoke(new Action(() =>
                    {
                        CADInstallComplete(stringData);
                    }));
                    break;
            }
        }

        public void CADInstallComplete(string stringData)
        {
            string[] kvs = Common.ClsAutoUpdate.GetKeyValuePairs(stringData);
            // Stays true when no Success pair is present; Convert.ToBoolean accepts True or False
            // in any letter case.
            bool Success = true;
            foreach (string kv in kvs)
            {
                string[] pair = kv.Split(new char[] { '=' });
                switch (pair[0])
                {
                    case "Success":
                        Success = Convert.ToBoolean(pair[1]);
                        break;
                }
            }
            if (!Success)
            {
                App.InstallerWindow.TB_Installing.Text = "Install failed.";
            }
            else
            {
                App.InstallerWindow.TB_Installing.Text = "Install successful!";
            }
            System.Windows.Forms.Application.DoEvents();
        }
    }
}
