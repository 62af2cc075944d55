/*
 * Shows the end-user licence agreement from an RTF resource inside the BuddyApp assembly and, when
 * the button is clicked, calls Install(true) on the enclosing Installers window. That window is
 * found in the Loaded handler, so the click depends on Loaded having run first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using TextBox = System.Windows.Controls.TextBox;

namespace WelvaVik.Controls
{
    public partial class LicenceAccept : UserControl
    {
        Installers ParentWindow;

        public LicenceAccept()
        {
            InitializeComponent();
        }

        private void MySelf_Loaded(object sender, RoutedEventArgs e)
        {
            ParentWindow = Common.UIHelper.FindParent<Installers>(this);

            var ru = new Uri("pack://application:,,,/BuddyApp;component/Resources/END USER LICENCE AGREEMENT.rtf", UriKind.Absolute);

            var rs = System.Windows.Application.GetResourceStream(ru);

            // When no resource stream comes back, the box is left as it was.
            if (rs != null)
            {
                using (var stream = rs.Stream)
                {
                    // Loading into the selection puts the RTF text in place of whatever is
                    // currently selected.
                    RTB_Licence.Selection.Load(stream, System.Windows.DataFormats.Rtf);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.Install(true);
        }
    }
}
