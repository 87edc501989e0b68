/*
 * A modal dialog collects a name and an OID from two text boxes. OK trims both and closes with
 * DialogResult true only when neither is empty; otherwise it warns and stays open. Cancel closes
 * with false. Pressing on the border drags the window.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Input;

namespace NORROMEX
{
    public partial class SnmpOidDialog : Window
    {
        public string OidName { get; private set; } = null!;
        public string OidValue { get; private set; } = null!;

        public SnmpOidDialog()
        {
            InitializeComponent();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The properties are set even when validation then fails, so they should be read only
            // after a true result.
            OidName = NameText.Text.Trim();
            OidValue = OidText.Text.Trim();
            if (string.IsNullOrEmpty(OidName) || string.IsNullOrEmpty(OidValue))
            {
                MessageBox.Show("Both name and OID are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
