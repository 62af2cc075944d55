/*
 * Runs the service's local UDP and TCP listeners. The constructor arms two one-shot timers. After
 * five seconds, a UDP listener binds to a free loopback port searched from 30501. It loops on
 * receives and starts one thread per datagram, handing the text, the sender and any BuddyAppPort
 * value to ClsAutoUpdate. After ten seconds, a TCP listener opens on that same port and starts one
 * thread per accepted client. The listeners share servicePort, so the TCP timer has to fire after
 * the UDP one has set it. Dispose ends both loops.
 */
using Common;
using System;
using System.CodeDom.Compiler;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateClientService
{
    class clsServiceWorker
    {
        public UdpClient clientListener = null;
        TcpListener server = null;
        /// <summary>
        /// Clearing this alone cannot wake a Receive that is blocked, so Dispose also sends a Stop
        /// datagram.
        /// </summary>
        bool listening = true;
        int servicePort = 0;
        Timer udpStartTimer, tcpStartTimer;
        public enum UpdateStatus
        {
            success,
            noupdates,
            failed,
            fullrequired
        };
        public clsServiceWorker()
        {
            // A Timeout.Infinite period makes each timer fire once. The callback keeps its
            // thread-pool thread for as long as the listener runs.
            udpStartTimer = new Timer(new TimerCallback(StartUDPListener), null, 5000, Timeout.Infinite);
            tcpStartTimer = new Timer(new TimerCallback(StartTCPListener), null, 10 * 1000, Timeout.Infinite);

        }

        private void StartUDPListener(object state) 
        {
            servicePort = ClsCommonAutoUpdate.GetAvailablePort(30501 , ClsCommonAutoUpdate.PortType.Service);

            clientListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, servicePort));

            try
            {
                IPEndPoint connectedEP = new IPEndPoint(IPAddress.Any, 0);

                while (listening)
                {

                    byte[] byte_commandAndData = clientListener.Receive(ref connectedEP);
                    string stringData = Encoding.ASCII.GetString(byte_commandAndData, 0, byte_commandAndData.Length);

                    // This is the datagram Dispose sends, so the blocking Receive returns and the
                    // loop exits.
                    if (stringData == "Stop")
                    {
                        break;
                    }

                    int buddyPort = 0;
                    if (stringData.Contains("BuddyAppPort="))
                    {
                        // For "Data=(Client=A||BuddyAppPort=30600)", the text after the key is
                        // "30600)". It has no "||", so only the ")" is stripped, giving 30600. A
                        // non-numeric value leaves buddyPort at 0.
                        string portStr = stringData.Substring(stringData.IndexOf("BuddyAppPort=") + ("BuddyAppPort=").Length);
                        if (portStr.Contains("||")) {
                            portStr = portStr.Substring(0, portStr.IndexOf("||"));
                        }
                        if (portStr.EndsWith(")")) portStr = portStr.Replace(")", "");
                       int.TryParse(portStr ,out buddyPort);
                    }

                    // connectedEP is overwritten by the next Receive, so each thread's lambda
                    // captures its own per-iteration copy.
                    IPEndPoint senderEP = connectedEP;
                    Thread listenThread = new Thread(() => ClsAutoUpdate.ProcessNewUDPconnection(senderEP, stringData,buddyPort,servicePort));
                    listenThread.Start();
                }
            }
            catch (Exception ex)
            {

            }
        }
        public void StartTCPListener(object state)
        {
            // If the UDP listener has not yet set the port, no TCP listener is started.
            if (servicePort == 0) return;


            server = new TcpListener(IPAddress.Loopback, servicePort);
            server.Start();

            try
            {
                while (true)
                {
                    TcpClient client = server.AcceptTcpClient();
                    Thread listenThread = new Thread(() => ProcessNewTCPconnection(client));
                    listenThread.Start();
                }
            }
            catch (Exception ex)
            {

            }
          
        }

        private void ProcessNewTCPconnection(TcpClient tcpClient)
        {

        }
        public void Dispose()
        {
            // Targets the port stored in the registry for the Service type, rather than the
            // servicePort field.
            int ServicePort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);
            listening = false;
            ClsAutoUpdate.SendCommand("Stop", new IPEndPoint(IPAddress.Loopback, ServicePort));

            if (clientListener != null)
                clientListener.Close();
            if (server != null)
                server.Stop();

            // This is closed last, after the Stop command has been sent.
            ClsAutoUpdate.udpSender.Close();

        }        
    }
}
