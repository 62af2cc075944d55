/*
 * A list entry that, once loaded, finds its enclosing Installers window and hands itself to that
 * window's LoadProduct on left click, so the click only works after UserControl_Loaded has set
 * ParentWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Common;
using WelvaVik;

namespace WelvaVik.Controls
{
    /// <summary>
    /// Interaction logic for SoftwareItem.xaml
    /// </summary>
    public partial class SoftwareItem : UserControl
    {
        Installers ParentWindow;

        public SoftwareItem()
        {
            InitializeComponent();
        }

        private void Border_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ParentWindow.LoadProduct(this);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from this control, so the entry must sit inside an
            // Installers window.
            ParentWindow = UIHelper.FindParent<Installers>(this);
        }
    }
}
