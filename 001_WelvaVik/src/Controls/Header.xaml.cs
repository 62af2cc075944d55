using System.Windows.Controls;

namespace WelvaVik.Controls
{
    /// <summary>
    /// The heading of the update balloon.
    /// </summary>
    public partial class Header : UserControl
    {
        public Header()
        {
            InitializeComponent();
        }
    }
}
