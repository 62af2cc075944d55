/*
 * Defines the service object that Program runs. Its constructor publishes itself through
 * Program.UpdateService and creates the worker, whose timers start the listeners. It then
 * announces that installation is complete by sending a command over loopback to a range of ports.
 * Stopping the service disposes the worker, and Dispose releases the designer container.
 */
using Common;
using System.ComponentModel;
using System.Management;
using System.Net;
using System.ServiceProcess;

namespace UpdateClientService
{
    public class UpdateClientService : ServiceBase
    {
        clsServiceWorker serviceWorker;
        readonly ManagementClass _wmiComputerSystem = new ManagementClass("Win32_ComputerSystem"); // To identify the computer model

        private IContainer components = null;

        public UpdateClientService()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            Program.UpdateService = this;

            serviceWorker = new clsServiceWorker();


            Microsoft.Win32.RegistryKey rKey = Common.RegistryUtilities.GetKeyLocalMachine32("SOFTWARE\\MELDAREX\\Auto Update Service", false);
           string ServiceUpdaterPort = Common.RegistryUtilities.RegistryReadString(rKey, "ServiceUpdaterPort");
            // The null-conditional dispose lets a key that could not be opened pass without
            // throwing.
            rKey?.Dispose();

            //Broadcast that we Installed Successfully -----------
            string command = string.Format("Command={0}:Data=(Client=MELDAREX_AutoUpdate||StartProcess={1})", "InstallComplete", Program.assemblyDir);

            // Sends to ports 30501 through 30509, which starts at the same base port the worker
            // uses to search for a free port, so any listener bound in that range receives the
            // message.
            for (int port = 30501; port < 30510; port++)
            {
                ClsAutoUpdate.SendCommand(command, new IPEndPoint(IPAddress.Loopback, port));
            }
 //-----------

        }

        protected override void OnStart(string[] args)
        {
           
        }
        protected override void OnStop()
        {
            // This ends both listener loops and closes their sockets.
            serviceWorker.Dispose();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "MELDAREX Client Service";
        }
    }
}
