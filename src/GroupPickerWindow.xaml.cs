/*
 * Dialog for picking one of five groups, or none, and renaming them. Names live in the static
 * GroupNames dictionary, so renames are shared by every instance and last for the life of the
 * process. Each name box commits through FinishEdit on Enter or on focus loss. FinishEdit writes
 * the dictionary and raises GroupRenamed. On OK or Enter, the radio buttons decide SelectedGroup
 * and DialogResult becomes true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORROMEX
{
    public partial class GroupPickerWindow : Window
    {
        public int SelectedGroup { get; private set; }
        /// <summary>
        /// Static and mutable, so renames survive closing the dialog, including when it is
        /// cancelled.
        /// </summary>
        public static Dictionary<int, string> GroupNames { get; } = new() { { 1, "Group 1" }, { 2, "Group 2" }, { 3, "Group 3" }, { 4, "Group 4" }, { 5, "Group 5" } };
        public event System.Action<int, string>? GroupRenamed;

        public GroupPickerWindow(int current)
        {
            InitializeComponent();
            SelectedGroup = current;

            // Редактирование имён
            bool allowEdit = FeatureLockConfig.AllowGroupRename;
            // Without the rename entitlement, the boxes become read-only and grey. They still fire
            // focus events, but their text cannot change, so FinishEdit finds nothing new.
            G1Box.IsReadOnly = !allowEdit;
            G2Box.IsReadOnly = !allowEdit;
            G3Box.IsReadOnly = !allowEdit;
            G4Box.IsReadOnly = !allowEdit;
            G5Box.IsReadOnly = !allowEdit;

            if (!allowEdit)
            {
                var dim = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
                G1Box.Foreground = dim;
                G2Box.Foreground = dim;
                G3Box.Foreground = dim;
                G4Box.Foreground = dim;
                G5Box.Foreground = dim;
            }

            // Заполняем имена
            G1Box.Text = GroupNames.TryGetValue(1, out var n1) ? n1 : "Group 1";
            G2Box.Text = GroupNames.TryGetValue(2, out var n2) ? n2 : "Group 2";
            G3Box.Text = GroupNames.TryGetValue(3, out var n3) ? n3 : "Group 3";
            G4Box.Text = GroupNames.TryGetValue(4, out var n4) ? n4 : "Group 4";
            G5Box.Text = GroupNames.TryGetValue(5, out var n5) ? n5 : "Group 5";

            // Выбор группы
            G1.IsChecked = SelectedGroup == 1;
            G2.IsChecked = SelectedGroup == 2;
            G3.IsChecked = SelectedGroup == 3;
            G4.IsChecked = SelectedGroup == 4;
            G5.IsChecked = SelectedGroup == 5;
        }

        private void G1Box_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all text on focus lets typing replace the whole name.
            G1Box.SelectAll();
        }

        private void G1Box_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled stops it from bubbling to Window_KeyDown, so Enter in a name
            // box commits the name without closing the dialog.
            if (e.Key == Key.Enter) { FinishEdit(1); e.Handled = true; }
        }

        private void G1Box_LostFocus(object sender, RoutedEventArgs e)
        {
            // After Enter, the later focus loss commits again. The name is unchanged by then, so
            // nothing is logged, but GroupRenamed fires a second time.
            FinishEdit(1);
        }

        private void G2Box_GotFocus(object sender, RoutedEventArgs e)
        {
            G2Box.SelectAll();
        }

        private void G2Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FinishEdit(2); e.Handled = true; }
        }

        private void G2Box_LostFocus(object sender, RoutedEventArgs e)
        {
            FinishEdit(2);
        }

        private void G3Box_GotFocus(object sender, RoutedEventArgs e)
        {
            G3Box.SelectAll();
        }

        private void G3Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FinishEdit(3); e.Handled = true; }
        }

        private void G3Box_LostFocus(object sender, RoutedEventArgs e)
        {
            FinishEdit(3);
        }

        private void G4Box_GotFocus(object sender, RoutedEventArgs e)
        {
            G4Box.SelectAll();
        }

        private void G4Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FinishEdit(4); e.Handled = true; }
        }

        private void G4Box_LostFocus(object sender, RoutedEventArgs e)
        {
            FinishEdit(4);
        }

        private void G5Box_GotFocus(object sender, RoutedEventArgs e)
        {
            G5Box.SelectAll();
        }

        private void G5Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { FinishEdit(5); e.Handled = true; }
        }

        private void G5Box_LostFocus(object sender, RoutedEventArgs e)
        {
            FinishEdit(5);
        }

        /// <summary>
        /// The trimmed text becomes the name, and blank input falls back to the default. For
        /// example, "  " in box 3 becomes "Group 3". The dictionary is always written and the event
        /// always raised; only the log entry depends on an actual change.
        /// </summary>
        private void FinishEdit(int groupIndex)
        {
            // Сохраняем имя группы
            string name = groupIndex switch
            {
                1 => G1Box.Text.Trim(),
                2 => G2Box.Text.Trim(),
                3 => G3Box.Text.Trim(),
                4 => G4Box.Text.Trim(),
                5 => G5Box.Text.Trim(),
                _ => ""
            };

            if (string.IsNullOrWhiteSpace(name))
            {
                name = $"Group {groupIndex}";
            }

            // Логируем только если имя изменилось
            string oldName = GroupNames.TryGetValue(groupIndex, out var old) ? old : $"Group {groupIndex}";
            if (oldName != name)
            {
                Logger.LogConfig("MODIFY", $"Group {groupIndex}", $"Renamed from '{oldName}' to '{name}'");
            }

            GroupNames[groupIndex] = name;
            GroupRenamed?.Invoke(groupIndex, name);
        }

        private void Radio_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
            {
                // Each radio's Tag must be a group number; Parse throws on anything non-numeric.
                var v = int.Parse(rb.Tag.ToString() ?? "0");
                // Toggle off if clicking the already-selected group
                if (v == SelectedGroup)
                {
                    rb.IsChecked = false;
                    SelectedGroup = 0;
                }
                else
                {
                    SelectedGroup = v;
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyAndClose();
                e.Handled = true;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => ApplyAndClose();

        private void ApplyAndClose()
        {
            // Radio state, not the value tracked by clicks, decides the result; the first checked
            // button wins, and 0 means none.
            SelectedGroup = G1.IsChecked == true ? 1 :
                            G2.IsChecked == true ? 2 :
                            G3.IsChecked == true ? 3 :
                            G4.IsChecked == true ? 4 :
                            G5.IsChecked == true ? 5 : 0;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Only the group choice is discarded here, because names were already committed to
        /// GroupNames while editing.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
