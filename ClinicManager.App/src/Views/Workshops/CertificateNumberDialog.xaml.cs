/*
 * Collects a certificate number and issue date for one participant, prefilled from any existing
 * values, and exposes them through read-only properties only after Save passes its checks. The
 * Save button is enabled only while the number box holds non-whitespace text. Save trims the
 * number, requires a selected date, sets DialogResult to true and closes; Cancel sets it to false.
 * Callers should read the properties only when ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Workshops
{
    /// <summary>
    /// Dialog for setting or editing a participant's certificate number.
    /// </summary>
    public partial class CertificateNumberDialog : Window
    {
        /// <summary>
        /// This stays empty and CertificateDate keeps its default unless Save succeeds.
        /// </summary>
        public string CertificateNumber { get; private set; } = string.Empty;
        public DateTime CertificateDate { get; private set; }

        public CertificateNumberDialog(string participantName, string? currentNumber, DateTime? currentDate)
        {
            InitializeComponent();
            ParticipantText.Text = participantName;
            TxtNumber.Text = currentNumber ?? string.Empty;
            // Default certificate date to the clinic's current date.
            DpIssued.SelectedDate = currentDate ?? ClinicClock.Today;

            Loaded += (_, _) =>
            {
                TxtNumber.Focus();
                TxtNumber.SelectAll();
                // Running the check here makes the button state match the prefilled number.
                Validate();
            };
        }

        private void OnFieldChanged(object sender, TextChangedEventArgs e)
        {
            // Editing hides any earlier error until the next failed Save.
            ErrorBorder.Visibility = Visibility.Collapsed;
            Validate();
        }

        private void Validate()
        {
            // This covers calls that come before the Save button field is assigned.
            if (BtnSave == null)
                return;
            BtnSave.IsEnabled = !string.IsNullOrWhiteSpace(TxtNumber.Text);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var number = (TxtNumber.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(number))
            {
                ShowError("شماره گواهی را وارد کنید.");
                return;
            }
            // The picker can be cleared, so SelectedDate may be null.
            if (DpIssued.SelectedDate is not DateTime issued)
            {
                ShowError("تاریخ صدور را انتخاب کنید.");
                return;
            }

            CertificateNumber = number;
            CertificateDate = issued;
            DialogResult = true;
            Close();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
