/*
 * Starts the tray program with no window. It takes the client tag from the first argument, reads
 * the saved proxy settings into static fields that other windows read, and shows a tray icon whose
 * menu opens the installers window, opens the proxy settings window or exits. The icon and this UI
 * thread's Dispatcher are then handed to a ClsServiceWorker kept for the app's life. InstallMsi
 * reads the recorded ports and sends the service an install command on loopback, picking the
 * no-wait command when the tag is the program's default one.
 */
using Common;
using H.NotifyIcon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace WelvaVik
{
    /// <summary>
    /// The tray program: BuddyApp.exe [client tag]. It runs with no window open, until its menu's Exit or the
    /// service's Stop command ends it.
    /// </summary>
    public partial class App : Application
    {
        public static Installers InstallerWindow;
        public static List<AppUpdateItem> UpdateApps = new List<AppUpdateItem>();
        /// <summary>
        /// The default tag, used when no argument is given. InstallMsi also compares against it, so
        /// renaming it changes which command is sent.
        /// </summary>
        public static string clientName = "MELDAREX_AutoUpdate";
        public static bool IsUseProxy = false;
        public static string ProxyAddress = "";
        public static string ProxyUsername = "";
        public static string ProxyPassword = "";
        public static int ProxyPort = 0;

        private TaskbarIcon notifyIcon;
        private ClsServiceWorker serviceWorker;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
                clientName = e.Args[0];
            // Name and registry root are both the tag, so the tag's settings key is named after
            // the tag itself.
            UpdateApps.Add(new AppUpdateItem { Name = clientName, ClientRegKeyRootName = clientName });

            //Read back what the Proxy Settings window saved.
            RegistryKey proxyReg = RegistryUtilities.GetKeyLocalMachine32(@"Software\MELDAREX\Auto Update Service\Proxy", false);
            // Only the exact string "1" turns the proxy on. An absent key or value reads as "" and
            // leaves it off.
            IsUseProxy = RegistryUtilities.RegistryReadString(proxyReg, "UseProxy") == "1";
            ProxyAddress = RegistryUtilities.RegistryReadString(proxyReg, "ProxyAddress");
            // TryParse leaves ProxyPort at 0 when the value is missing or not a number.
            int.TryParse(RegistryUtilities.RegistryReadString(proxyReg, "ProxyPort"), out ProxyPort);
            ProxyUsername = RegistryUtilities.RegistryReadString(proxyReg, "ProxyUsername");
            // The password is stored as Base64 of DPAPI-protected UTF-8 bytes, scoped to the
            // current Windows user.
            try { ProxyPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(RegistryUtilities.RegistryReadString(proxyReg, "ProxyPassword")), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { } //None saved, or saved by another Windows user: left empty.
            // The key is null when the Proxy key doesn't exist. The reads above still work because
            // RegistryReadString returns "" for a null key.
            proxyReg?.Dispose();

            ContextMenu menu = new ContextMenu();
            menu.Items.Add(NewMenuItem("Installers", () =>
            {
                // Only one installers window is created, and the same instance is reused on later
                // clicks.
                if (InstallerWindow == null)
                {
                    InstallerWindow = new Installers();
                    InstallerWindow.Show();
                }
                // Brings the window forward, both when it was just created and when it already
                // existed.
                InstallerWindow.Activate();
            }));
            menu.Items.Add(NewMenuItem("Proxy Settings", () => new ProxySettings().Show()));
            menu.Items.Add(NewMenuItem("Exit", () => Shutdown()));

            notifyIcon = new TaskbarIcon
            {
                IconSource = ClsCommonImage.ToBitmapImage(WelvaVik.Properties.Resource1.MELDAREX_48),
                ToolTipText = "MELDAREX Auto Update",
                ContextMenu = menu
            };
            // Forces the icon into the tray now, because the app never shows a main window that
            // would otherwise create it.
            notifyIcon.ForceCreate();

            serviceWorker = new ClsServiceWorker(notifyIcon, Dispatcher);
        }

        private static MenuItem NewMenuItem(string header, System.Action onClick)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += (s, e) => onClick();
            return item;
        }

        /// <summary>
        /// Hands the install to the service. The auto update service can't wait for its own installer, which
        /// replaces it, so it gets InstallUpdateService, which runs the installer without waiting.
        /// </summary>
        public static void InstallMsi(string clientTag, string msiPath)
        {
            // Either port is 0 when nothing has recorded it yet.
            int buddyAppPort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.BuddyApp);
            int servicePort = ClsCommonAutoUpdate.GetPortFromRegistry(ClsCommonAutoUpdate.PortType.Service);
            ClsAutoUpdate.CommandTypes command = clientTag == "MELDAREX_AutoUpdate" ? ClsAutoUpdate.CommandTypes.InstallUpdateService : ClsAutoUpdate.CommandTypes.InstallMsi;

            // For tag APP, path C:\x.msi and port 30502 this sends
            // "Command=InstallMsi:Data=(Client=APP||msiPath=C:\x.msi||BuddyAppPort=30502)". This
            // is the form GetKeyValuePairs splits into three pairs.
            ClsAutoUpdate.SendCommand($"Command={command}:Data=(Client={clientTag}||msiPath={msiPath}||BuddyAppPort={buddyAppPort})", new IPEndPoint(IPAddress.Loopback, servicePort));
        }
    }
}
