/*
 * Reads installer definitions from a configuration document, lists them, and lets the user
 * download or install the selected product. Picking a product through LoadProduct sets ActiveApp,
 * which every later step reads. The install or download button either shows the licence panel or
 * calls Install. Install probes the local service port and stores the result in
 * CanConnectToService, then starts Download. Download saves a JSON payload to the temp folder,
 * decodes the MSI it carries and, when installing, hands it to InstallMsi, which delegates to the
 * service or runs msiexec itself.
 */
using Common;
using H.NotifyIcon;
using Microsoft.Win32;
using Newtonsoft.Json;
using WelvaVik.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;

namespace WelvaVik
{
    /// <summary>
    /// Interaction logic for Installers.xaml
    /// </summary>
    public partial class Installers : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnPropertyChanged so that bindings to ActiveApp and IsProxyChecked refresh.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        private ClsSoftwareItem _ActiveApp;
        /// <summary>
        /// The product picked in LoadProduct. Download writes its DownloadPath and InstallMsi reads
        /// its tag and path, so it must be set before Install runs.
        /// </summary>
        public ClsSoftwareItem ActiveApp
        {
            get
            {
                return _ActiveApp;
            }
            set
            {
                _ActiveApp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ActiveApp"));
            }
        }

        private bool _isProxyChecked = false;
        /// <summary>
        /// Reads and writes the app-wide App.IsUseProxy, so this window and the proxy settings
        /// window show one shared value.
        /// </summary>
        public bool IsProxyChecked
        {
            get
            {
                return App.IsUseProxy;
            }
            set
            {
                _isProxyChecked = value;
                App.IsUseProxy = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsProxyChecked"));
            }
        }

        public List<ClsSoftwareItem> SoftwareItems = new List<ClsSoftwareItem>();

        /// <summary>
        /// Set by Install from a loopback connection test. InstallMsi reads it to choose between
        /// delegating the install and running msiexec locally.
        /// </summary>
        private bool CanConnectToService = false;

        public Installers()
        {
            InitializeComponent();
            new ClsInstallListener(Dispatcher);
        }

        private void MySelf_Closed(object sender, EventArgs e)
        {
            App.InstallerWindow = null;
        }

        private void MySelf_Loaded(object sender, RoutedEventArgs e)
        {
            // A null result means there are no definitions and the message below is shown. A
            // non-null document must contain the definitions node, and every child of that node
            // must have all six elements read below.
            XmlDocument xmlDoc = ClsAutoUpdate.GetConfig(App.clientName, "Installers");
            if (xmlDoc != null)
            {
                XmlNode installers = xmlDoc.SelectSingleNode("VelraDex/InstallerDefinitions");
                // The two flags go through Convert.ToBoolean, so their text must be "true" or
                // "false" in any letter case, or the conversion throws.
                foreach (XmlNode software in installers.ChildNodes)
                {
                    ClsSoftwareItem item = new ClsSoftwareItem();
                    item.TagName = software.SelectSingleNode("Tag").InnerText;
                    item.Name = software.SelectSingleNode("Name").InnerText;
                    item.Description = software.SelectSingleNode("Description").InnerText;
                    item.CanAutoUpdate = Convert.ToBoolean(software.SelectSingleNode("CanAutoUpdate").InnerText);
                    item.ShowLicenceAgreement = Convert.ToBoolean(software.SelectSingleNode("ShowLicenceAgreement").InnerText);
                    item.IconName = software.SelectSingleNode("Icon").InnerText;
                    SoftwareItems.Add(item);
                }
                SoftwareItemList.ItemsSource = SoftwareItems;
            }
            else
            {
                MessageBox.Show("No Installers found.", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Resets the panels to the pre-install state each time a product is picked, so a licence
        /// or progress view from an earlier product is hidden.
        /// </summary>
        public void LoadProduct(Controls.SoftwareItem product)
        {
            DP_Install.Visibility = Visibility.Visible;
            DP_SelectedSoftware.Visibility = Visibility.Visible;
            UC_Licence.Visibility = Visibility.Collapsed;
            DP_InstallProgress.Visibility = Visibility.Collapsed;
            // The control's DataContext must be a ClsSoftwareItem. Otherwise the as cast gives
            // null and the TagName check below throws.
            ActiveApp = product.DataContext as ClsSoftwareItem;
            // Any tag that merely begins with this prefix also disables the install button.
            if (ActiveApp.TagName.StartsWith("MELDAREX_AutoUpdate"))
                this.BTN_Install.IsEnabled = false;
            else
                this.BTN_Install.IsEnabled = true;
            GRD_Canvas.DataContext = ActiveApp;
        }

        private void BTN_Install_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveApp == null)
                return;
            // The install and download buttons share this handler. Only a sender named
            // BTN_Download means download-only, and any other sender installs.
            Button btn = sender as Button;
            bool install = true;
            if (btn.Name == "BTN_Download")
                install = false;
            // The licence gates only installing. Here the licence panel replaces the install panel
            // and Install is not called, while a plain download skips the licence.
            if (ActiveApp.ShowLicenceAgreement && install)
            {
                UC_Licence.Visibility = Visibility.Visible;
                DP_Install.Visibility = Visibility.Collapsed;
            }
            else
            {
                Install(install);
            }
        }

        /// <summary>
        /// Download is async void, so Install returns at Download's first await and not when the
        /// download finishes.
        /// </summary>
        public void Install(bool install)
        {
            UC_Licence.Visibility = Visibility.Collapsed;
            DP_Install.Visibility = Visibility.Collapsed;
            DP_InstallProgress.Visibility = Visibility.Visible;
            PB_Install.Value = 0;
            TB_Installing.Visibility = Visibility.Collapsed;
            DP_OpenDownload.Visibility = Visibility.Collapsed;

            if (install)
                TB_DownloadingInstalling.Text = "Downloading and installing product...";
            else
                TB_DownloadingInstalling.Text = "Downloading product...";
            // Pumps pending window messages so the new text can appear before the blocking connect
            // below.
            System.Windows.Forms.Application.DoEvents();

            TcpClient Client = new TcpClient();
            try
            {
                // Connect blocks the UI thread until it succeeds or fails. Any exception lands in
                // the catch and counts as no reachable service.
                int destPort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);
                Client.Connect(IPAddress.Loopback, destPort);
                CanConnectToService = Client.Connected;
                Client.Close();
            }
            catch (Exception)
            {
                CanConnectToService = false;
                Client.Close();
            }

            Download(install);
        }

        /// <summary>
        /// Only a success status continues. A non-success status shows no message, and DownloadPath
        /// stays empty unless the whole chain succeeds.
        /// </summary>
        public async void Download(bool install)
        {
            ActiveApp.DownloadPath = "";

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.BaseAddress = new Uri(ClsAutoUpdate.URL);
            if (client != null)
            {
                string clientTag = ActiveApp.TagName;
                try
                {
                    // For a tag "Foo" this sends a GET to "Foo/0", resolved against
                    // ClsAutoUpdate.URL. Under Uri rules, a base without a trailing slash loses
                    // its last segment.
                    string urlParameters = clientTag + "/0";

                    // ResponseHeadersRead returns once the headers arrive, so the body can be read
                    // in chunks below.
                    using (HttpResponseMessage response = await client.GetAsync(urlParameters, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            PB_Text.Text = "Downloading...";
                            PB_Install.Maximum = Convert.ToDouble(response.Content.Headers.ContentLength);
                            System.Windows.Forms.Application.DoEvents();
                            string jsonPath = System.IO.Path.GetTempPath() + @"\" + clientTag + ".json";
                            // FileShare.None keeps the temp file locked until this using block
                            // ends. That is why the file is read back only after the block.
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync(), fileStream = new FileStream(jsonPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                            {
                                var totalRead = 0L;
                                var buffer = new byte[8192];
                                var isMoreToRead = true;

                                do
                                {
                                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                    // A zero-byte read marks the end of the body.
                                    if (read == 0)
                                    {
                                        isMoreToRead = false;
                                    }
                                    else
                                    {
                                        await fileStream.WriteAsync(buffer, 0, read);

                                        totalRead += read;
                                        PB_Install.Value = totalRead;
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                }
                                while (isMoreToRead);
                                // Max and value both become 1, so the bar shows full whether or
                                // not Content-Length was known.
                                PB_Install.Maximum = 1;
                                PB_Install.Value = 1;
                                PB_Text.Text = "Download Complete!";
                                if (install)
                                {
                                    TB_Installing.Visibility = Visibility.Visible;
                                    TB_Installing.Text = "Installing...";
                                }
                                else
                                {
                                    DP_OpenDownload.Visibility = Visibility.Visible;
                                }
                                System.Windows.Forms.Application.DoEvents();
                            }
                            StreamReader theStreamReader = new StreamReader(jsonPath);
                            string jsonString = theStreamReader.ReadToEnd();
                            theStreamReader.Dispose();
                            // The JSON must have a single root property, because
                            // DeserializeXmlNode needs one. The payload must then nest three
                            // levels to reach the FileStream node.
                            XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                            if (XmlDoc != null)
                            {
                                XmlNode fileStreamNode = XmlDoc.SelectSingleNode("VelraDex/File/FileStream");
                                string StreamData = fileStreamNode.InnerText;
                                // Base64 decodes to three bytes for every four characters, so
                                // 4,000 characters give 3,000 bytes.
                                byte[] byteFile = Convert.FromBase64String(StreamData);
                                string msiPath = System.IO.Path.GetTempPath() + @"\" + clientTag + ".msi";
                                File.WriteAllBytes(msiPath, byteFile);
                                ActiveApp.DownloadPath = msiPath;
                                // The JSON file is removed only after the MSI is written. If an
                                // exception occurs earlier, the JSON file stays in the temp
                                // folder.
                                File.Delete(jsonPath);

                                if (install)
                                    InstallMsi();
                            }
                        }
                    }
                    client.Dispose();

                }
                catch (Exception ex)
                {
                    // Exceptions from the network, the file writes, the XML path or base64
                    // decoding all end up as text in the progress label.
                    PB_Text.Text = "Error: " + ex.Message;
                    client.Dispose();
                }
            }
        }


        /// <summary>
        /// InstallMsi delegates when the registry gives a buddy-app port above zero and Install's
        /// probe reached the service. Otherwise msiexec runs here and blocks the UI thread until it
        /// exits.
        /// </summary>
        public void InstallMsi()
        {
            int buddyAppPort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.BuddyApp);
            if (buddyAppPort > 0 && CanConnectToService)
            {
                int servicePort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);

                if (servicePort == 0)
                {
                    // A zero port from the registry falls back to a fixed default.
                    servicePort = 30501;
                }

                // Only a tag exactly equal to this value goes through App.InstallMsi. Other tags
                // are sent to the service as a command.
                if (ActiveApp.TagName == "MELDAREX_AutoUpdate")
                    App.InstallMsi(ActiveApp.TagName, ActiveApp.DownloadPath);
                else
                {
                    // For tag Foo, path C:\T\Foo.msi and buddy port 5000, the command is
                    // Command=InstallMsi:Data=(Client=Foo||msiPath=C:\T\Foo.msi||BuddyAppPort=5000).
                    string command = $"Command=InstallMsi:Data=(Client={ActiveApp.TagName}||msiPath={ActiveApp.DownloadPath}||BuddyAppPort={buddyAppPort})";
                    ClsAutoUpdate.SendCommand(command, new IPEndPoint(IPAddress.Loopback, servicePort));
                }
            }
            else
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                char q = '"';
                // The verbose log goes next to the MSI and is not deleted.
                string output = System.IO.Path.GetDirectoryName(ActiveApp.DownloadPath) + @"\installLog.txt";
                process.StartInfo.FileName = @"msiexec";
                // Quotes keep spaces in paths intact. /passive shows progress without prompts,
                // /L*V writes a verbose log, and /norestart stops msiexec from rebooting.
                process.StartInfo.Arguments = "/i " + q + ActiveApp.DownloadPath + q + " /passive IACCEPTMSSQLCMDLNUTILSLICENSETERMS=YES /L*V " + q + output + q + " /norestart";
                process.Start();
                process.WaitForExit();
                // Exit code 0 is success, and 3010 is success with a restart required. Any other
                // code is reported as a failure.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    this.TB_Installing.Text = "Install failed with error code " + process.ExitCode.ToString();
                else
                {
                    this.TB_Installing.Text = "Install successful!";
                    System.Windows.Forms.Application.DoEvents();
                }
                // On this route the MSI is deleted after either outcome. On the delegated route it
                // is not deleted here.
                File.Delete(ActiveApp.DownloadPath);
            }
        }

        private void IMG_OpenFolder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image img = sender as Image;
            ClsSoftwareItem item = img.DataContext as ClsSoftwareItem;
            // Starts the DownloadFolder path of the item bound to the clicked icon.
            System.Diagnostics.Process.Start(item.DownloadFolder);
        }
    }
}
