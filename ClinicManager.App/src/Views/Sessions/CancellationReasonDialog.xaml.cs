/*
 * Modal dialog that builds a cancellation reason for the caller. Confirm joins the selected option
 * with any typed details, stores the result in Reason and closes with DialogResult true. Cancel
 * and close both return false and leave Reason empty, so callers should read Reason only after a
 * true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Sessions
{
    public partial class CancellationReasonDialog : Window
    {
        /// <summary>
        /// دلیل انتخاب شده کاربر
        /// </summary>
        public string Reason { get; private set; } = string.Empty;

        public CancellationReasonDialog()
        {
            InitializeComponent();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = ReasonComboBox.SelectedItem as ComboBoxItem;
            // With no option selected, or an item that is not a ComboBoxItem, a fixed fallback
            // label is used instead.
            var reason = selectedItem?.Content?.ToString() ?? "نامشخص";

            // اگر توضیحات وارد شده، به دلیل اضافه شود
            if (!string.IsNullOrWhiteSpace(DetailsTextBox.Text))
            {
                // For example, option "X" with details "  late  " yields "X - late"; blank or
                // whitespace-only details add nothing.
                reason += " - " + DetailsTextBox.Text.Trim();
            }

            Reason = reason;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
