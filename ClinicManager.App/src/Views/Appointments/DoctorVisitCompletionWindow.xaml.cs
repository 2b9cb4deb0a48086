/*
 * Holds one payment's id and its values as display-ready strings, for a view to show in a list of
 * payments.
 */
using ClinicManager.Core.Enums;
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Appointments
{
    public class PaymentDisplayItem
    {
        public int PaymentId { get; set; }
        public string TypeDisplay { get; set; } = string.Empty;
        public string DateDisplay { get; set; } = string.Empty;
        public string MethodDisplay { get; set; } = string.Empty;
        public string AmountDisplay { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Collapsed, so a delete control using this value stays hidden unless it is
        /// set to Visible.
        /// </summary>
        public Visibility DeleteVisibility { get; set; } = Visibility.Collapsed;
    }
}
