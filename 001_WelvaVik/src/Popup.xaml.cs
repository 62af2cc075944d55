/*
 * Balloon content for a tray icon that shows BalloonText, closes on a click, and stays open while
 * hovered. When the icon starts closing the balloon, OnBalloonClosing sets isClosing, after which
 * hovering no longer resets the close timer. The fade-out completion then closes the hosting
 * popup.
 */
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelvaVik
{
    /// <summary>
    /// Interaction logic for Popup.xaml
    /// </summary>
    public partial class Popup : UserControl, INotifyPropertyChanged
    {
        public new event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        private bool isClosing = false;
        public Popup()
        {
            InitializeComponent();
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register("BalloonText", typeof(string), typeof(Popup), new FrameworkPropertyMetadata(""));

        public string BalloonText
        {
            get
            {
                return (string)GetValue(BalloonTextProperty);
            }
            set
            {
                SetValue(BalloonTextProperty, value);
            }
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // Handling the event cancels the icon's own immediate close. From then on, isClosing
            // stops further timer resets.
            e.Handled = true;
            isClosing = true;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var TskBar = TaskbarIcon.GetParentTaskbarIcon(this);
            TskBar.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isClosing) return;
            var TskBar = TaskbarIcon.GetParentTaskbarIcon(this);
            // Restarting the close timer on each mouse entry keeps the balloon open while the user
            // reads it.
            TskBar.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // This control must be hosted directly in a primitives Popup, or the cast throws.
            var Pop = (System.Windows.Controls.Primitives.Popup)Parent;
            Pop.IsOpen = false;
        }
    }
}
