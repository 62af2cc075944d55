using System.Windows;
using System.Windows.Controls;

namespace WelvaVik.Controls
{
    /// <summary>
    /// Interaction logic for AboutItem.xaml
    /// </summary>
    public partial class AboutItem : UserControl
    {
        /// <summary>
        /// The layout is an empty Grid, so this control shows nothing.
        /// </summary>
        public AboutItem()
        {
            InitializeComponent();
        }
    }
}
