using System.Windows;
using System.Windows.Media;

namespace Common
{
    public static class UIHelper
    {
        /// <summary>
        /// The nearest visual ancestor of type T, else null.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
