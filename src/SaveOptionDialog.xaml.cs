/*
 * Modal window that records the user's save choice. Either button sets Result and then
 * DialogResult, which closes the window. Closing it any other way leaves Result at Cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORROMEX
{
    public partial class SaveOptionDialog : Window
    {
        public SaveOptionResult Result { get; private set; } = SaveOptionResult.Cancel;

        public SaveOptionDialog()
        {
            InitializeComponent();
        }

        private void Overwrite_Click(object sender, RoutedEventArgs e)
        {
            Result = SaveOptionResult.Overwrite;
            DialogResult = true;
        }

        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            Result = SaveOptionResult.CreateNew;
            DialogResult = true;
        }
    }

    public enum SaveOptionResult { Cancel, Overwrite, CreateNew }
}
