/*
 * Describes one downloadable software entry for WPF binding, with name, tag, description, update
 * and licence flags, and a download path that notifies listeners when set. The folder and icon are
 * computed on every read, from the path and from a named resource.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.ComponentModel;

namespace WelvaVik
{
    public class ClsSoftwareItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public string Name { get; set; }
        public string TagName { get; set; }
        public string Description { get; set; }
        public bool CanAutoUpdate { get; set; }
        public bool ShowLicenceAgreement { get; set; }
        public string DownloadPath
        {
            get { return _DownloadPath; }
            set
            {
                _DownloadPath = value;
                // Only this setter raises PropertyChanged, so bindings see a new path but not
                // changes to the plain auto-properties.
                OnPropertyChanged(new PropertyChangedEventArgs("DownloadPath"));
            }
        }
        public String DownloadFolder {
            // Derived from DownloadPath on each read, e.g. C:\Apps\setup.exe gives C:\Apps.
            get { return System.IO.Path.GetDirectoryName(DownloadPath); }
        }
        public string IconName = "MELDAREX_48";
        /// <summary>
        /// Each read looks up IconName in the resource file and builds a new BitmapImage.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage Icon { get { return Common.ClsCommonImage.ToBitmapImage(WelvaVik.Properties.Resource1.ResourceManager.GetObject(IconName) as System.Drawing.Bitmap); } }
        private string _DownloadPath = "";
    }
}
