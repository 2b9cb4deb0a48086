/*
 * Row data for an attendance screen: participant items whose status index notifies bindings, and
 * session entries shown by their title.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Workshops
{
    public class AttendanceItem : INotifyPropertyChanged
    {
        public int ParticipantId { get; set; }
        public string ParticipantName { get; set; } = string.Empty;
        public event PropertyChangedEventHandler? PropertyChanged;
        private int _statusIndex;
        /// <summary>
        /// Only this property notifies; it raises PropertyChanged on every set, even when the value
        /// is unchanged.
        /// </summary>
        public int StatusIndex { get => _statusIndex; set { _statusIndex = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusIndex))); } }
    }

    public class AttendanceSessionItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Returning the title lets lists and combo boxes show it without a display template.
        /// </summary>
        public override string ToString() => Title;
    }
}
