/*
 * Edits proxy settings held in App statics and saves them under the 32-bit view of the local
 * machine registry. Each bound property reads and writes App directly, so edits apply app-wide
 * even before saving. The password box is not bound: it is filled from App when the window is
 * built and copied back on save. Saving validates the form, then writes all values with the
 * password protected per user, or only a zero flag when the proxy is off.
 */
using Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WelvaVik
{
    /// <summary>
    /// Interaction logic for ProxySettings.xaml
    /// </summary>
    public partial class ProxySettings : Window, INotifyPropertyChanged
    {
        public new event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        private bool _isProxyChecked = false;
        /// <summary>
        /// Shares App.IsUseProxy with the installer window's property of the same name.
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

        public string ProxyAddress
        {
            get
            {
                return App.ProxyAddress;
            }
            set
            {
                App.ProxyAddress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProxyAddress"));
            }
        }

        public string ProxyUsername
        {
            get
            {
                return App.ProxyUsername;
            }
            set
            {
                App.ProxyUsername = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProxyUsername"));
            }
        }

        public string ProxyPassword
        {
            get
            {
                return App.ProxyPassword;
            }
            set
            {
                App.ProxyPassword = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProxyPassword"));
            }
        }

        public int ProxyPort
        {
            get
            {
                return App.ProxyPort;
            }
            set
            {
                App.ProxyPort = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProxyPort"));
            }
        }

        public ProxySettings()
        {
            InitializeComponent();
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied here and read back on save.
            TB_ProxyPassword.Password = App.ProxyPassword;
        }

        private void Btn_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Registry32 selects the 32-bit view on 64-bit Windows. CreateSubKey opens or creates
            // the key before validation runs, and it needs write access to LocalMachine, or it
            // throws.
            RegistryKey meldarexKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey proxyReg = meldarexKey.CreateSubKey(@"Software\MELDAREX\Auto Update Service\Proxy");
            if (ValidateProxySettings())
            {
                // This branches on App.IsUseProxy, which the checkbox updates through
                // IsProxyChecked, while validation reads the checkbox directly.
                if (App.IsUseProxy)
                {
                    App.ProxyPassword = TB_ProxyPassword.Password;

                    SaveProxySettingsToRegistry(proxyReg);
                }
                else
                {
                    // Turning the proxy off writes only the flag. The stored address, port, user
                    // and password remain in the key.
                    RegistryUtilities.SetRegistryValue(proxyReg, "UseProxy", 0);
                    App.IsUseProxy = false;
                }
                this.TB_Done.Visibility = Visibility.Visible;
            }
            proxyReg.Dispose();
            meldarexKey.Dispose();
        }


        /// <summary>
        /// The password is stored as base64 of the DPAPI output with no extra entropy. Reading it
        /// back needs ProtectedData.Unprotect under the same Windows user.
        /// </summary>
        private void SaveProxySettingsToRegistry(RegistryKey reg)
        {
            RegistryUtilities.SetRegistryValue(reg, "UseProxy", 1);
            RegistryUtilities.SetRegistryValue(reg, "ProxyAddress", App.ProxyAddress);
            RegistryUtilities.SetRegistryValue(reg, "ProxyPort", App.ProxyPort);
            RegistryUtilities.SetRegistryValue(reg, "ProxyUsername", App.ProxyUsername);
            //Encrypted for the Windows user who saves it, so that other users and programs can't read it from the machine-wide key.
            RegistryUtilities.SetRegistryValue(reg, "ProxyPassword", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(App.ProxyPassword), null, DataProtectionScope.CurrentUser)));
        }

        /// <summary>
        /// Checks run only when the box is ticked. The address must not be blank after trimming,
        /// and every port character must be a digit. For example, "8080" passes and "80a0" fails at
        /// "a". Empty port text passes because the loop has nothing to test, and no numeric range
        /// is applied.
        /// </summary>
        private bool ValidateProxySettings()
        {
            if (CB_UseProxy.IsChecked == true)
            {
                if (TB_ProxyAddress.Text.Trim() == "")
                {
                    MessageBox.Show("Please enter a Proxy Address.", "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                string strChar = "0123456789";
                for (int x = 0; x < TB_ProxyPort.Text.Length; x++)
                {
                    string strTest = TB_ProxyPort.Text.Substring(x, 1);
                    if (!strChar.Contains(strTest))
                    {
                        MessageBox.Show("Please enter a valid Proxy Port.", "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }
            return true;
        }

        private void MySelf_Closed(object sender, EventArgs e)
        {
            App.InstallerWindow = null;
        }
    }
}
