using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORROMEX
{
    /// <summary>
    /// Dark look for the tile's SNMP submenu: dark background, light text
    /// </summary>
    public static class DarkSubmenuHelper
    {
        private static readonly SolidColorBrush DarkBackground = new(Color.FromRgb(24, 28, 35));
        private static readonly SolidColorBrush LightText = new(Color.FromRgb(220, 224, 230));

        public static void ApplyDarkSubmenuStyle(MenuItem header) => ApplyDarkSubItemStyle(header);

        public static void ApplyDarkSubItemStyle(MenuItem item)
        {
            item.Background = DarkBackground;
            // Keep a colour the caller set (e.g. the orange Acknowledge item)
            if (item.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                item.Foreground = LightText;
        }
    }
}
