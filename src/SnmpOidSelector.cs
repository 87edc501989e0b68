/*
 * A modal picker lists MIB entries that are object types with a full OID, sorted by name. Select,
 * or a double-click on the list, copies the chosen entry's name, OID and scalar flag into the
 * public properties and closes with true; with nothing chosen it shows a notice and stays open.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace NORROMEX
{
    public partial class SnmpOidSelector : Window
    {
        private List<SelectorItem> _items = null!;

        public string SelectedName { get; private set; } = null!;
        public string SelectedOid { get; private set; } = null!;
        public bool IsScalar { get; private set; }

        public SnmpOidSelector(Dictionary<string, MibParser.MibEntry> mibData)
        {
            InitializeComponent();
            // Entries without a FullOid are dropped, so a selection always carries an OID. Each
            // item is a copy of the MIB fields, so this window does not keep the source
            // dictionary.
            _items = mibData.Values
                .Where(e => e.IsObjectType && !string.IsNullOrEmpty(e.FullOid))
                .Select(e => new SelectorItem
                {
                    Name = e.Name,
                    FullOid = e.FullOid,
                    IsScalar = e.IsScalar
                })
                .OrderBy(i => i.Name)
                .ToList();

            NamesListBox.ItemsSource = _items;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            if (NamesListBox.SelectedItem is SelectorItem sel)
            {
                SelectedName = sel.Name;
                SelectedOid = sel.FullOid;
                IsScalar = sel.IsScalar;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please select an item.", "Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A double-click uses the same path as the Select button, including the notice when no
        /// item is selected.
        /// </summary>
        private void NamesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Select_Click(sender, e);
        }

        private class SelectorItem
        {
            public string Name { get; set; } = null!;
            public string FullOid { get; set; } = null!;
            public bool IsScalar { get; set; }
            /// <summary>
            /// Shown in the list to tell the kinds apart: any entry that is not a scalar is
            /// labelled "[table]".
            /// </summary>
            public string TypeTag => IsScalar ? "[scalar]" : "[table]";
        }
    }
}
