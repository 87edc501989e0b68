using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace NORROMEX
{
    /// <summary>
    /// Bindable summary of a group's online and total host counts. Offline, the pill and tooltip
    /// texts and their brushes are all derived from those two counts. Each count setter raises
    /// change notifications for every derived property that reads it.
    /// </summary>
    public class GroupTile : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        public int GroupId { get; init; }

        public string Name
        {
            get => _name;
            // Notifies even when the same value is assigned again.
            set { _name = value; OnPropertyChanged(); }
        }

        private int _online;
        public int Online
        {
            get => _online;
            // ToolTipTotalBrush is not raised here because it depends only on Total. Likewise the
            // Total setter skips PillOnlineBrush and ToolTipOnlineBrush.
            set { _online = value; OnPropertyChanged(); OnPropertyChanged(nameof(Offline)); OnPropertyChanged(nameof(PillText)); OnPropertyChanged(nameof(ToolTipText)); OnPropertyChanged(nameof(PillOnlineBrush)); OnPropertyChanged(nameof(PillOfflineBrush)); OnPropertyChanged(nameof(ToolTipOnlineBrush)); }
        }

        private int _total;
        public int Total
        {
            get => _total;
            set { _total = value; OnPropertyChanged(); OnPropertyChanged(nameof(Offline)); OnPropertyChanged(nameof(PillText)); OnPropertyChanged(nameof(ToolTipText)); OnPropertyChanged(nameof(ToolTipTotalBrush)); OnPropertyChanged(nameof(PillOfflineBrush)); }
        }

        /// <summary>
        /// Total 10 and Online 7 give Offline 3 and PillText "7 / 3".
        /// </summary>
        public int Offline => Total - Online;

        /// <summary>
        /// Counts of zero or below render grey in the pill and white in the tooltip.
        /// </summary>
        public SolidColorBrush PillOnlineBrush => Online <= 0 ? Brushes.Gray : Brushes.LimeGreen;
        public SolidColorBrush PillOfflineBrush => Offline <= 0 ? Brushes.Gray : Brushes.Red;
        public SolidColorBrush ToolTipOnlineBrush => Online <= 0 ? Brushes.White : Brushes.LimeGreen;
        public SolidColorBrush ToolTipTotalBrush => Total <= 0 ? Brushes.White : Brushes.LimeGreen;

        public string PillText => $"{Online} / {Offline}";
        public string ToolTipText => $"{Online} online / {Total} total";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
