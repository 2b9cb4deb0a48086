/*
 * Shows one staff member's leave in a dialog. The constructor resolves the staff service and
 * starts an unawaited load of two things: the annual leave balance for the current
 * Persian-calendar year, and the leave list for the grid. The new-leave button resets and reveals
 * a hidden form panel. Submit validates that form, sends it as a StaffLeave, and then runs the
 * load again. Load failures only reach debug output, while submit failures show an error toast.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Personnel
{
    public partial class LeaveRequestDialog : HandyControl.Controls.Window
    {
        private readonly IStaffService _staffService;
        private readonly int _staffId;

        public LeaveRequestDialog(int staffId, string staffName)
        {
            InitializeComponent();
            _staffService = App.Current.GetService<IStaffService>();
            _staffId = staffId;
            StaffNameText.Text = staffName;
            // The constructor cannot await, so the task is discarded; LoadDataAsync catches its
            // own exceptions.
            _ = LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                var pc = new PersianCalendar();
                // The balance query receives the Persian year of ClinicClock.Now, not the
                // Gregorian year.
                var currentYear = pc.GetYear(ClinicClock.Now);
                var balance = await _staffService.GetAnnualLeaveBalanceAsync(_staffId, currentYear);
                LeaveBalanceText.Text = ToPersianDigits(balance.ToString());

                var leaves = await _staffService.GetLeavesAsync(_staffId);
                LeaveGrid.ItemsSource = leaves;
                // The empty-state text is shown only when the returned list has no items.
                EmptyText.Visibility = leaves.Any() ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"LeaveRequestDialog.LoadData error: {ex.Message}");
            }
        }

        // ─── New Leave Form ──────────────────────────────────────────────────

        private void NewLeaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each opening of the form resets every field, so values from an earlier request do
            // not carry over.
            StartDatePicker.SelectedDate = ClinicClock.Today;
            EndDatePicker.SelectedDate   = ClinicClock.Today;
            ReasonBox.Text = "";
            LeaveTypeComboBox.SelectedIndex = 0;
            NewLeavePanel.Visibility = Visibility.Visible;
        }

        private void CancelNewLeaveButton_Click(object sender, RoutedEventArgs e)
        {
            NewLeavePanel.Visibility = Visibility.Collapsed;
        }

        private async void SubmitLeaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A picker with no selection falls back to today.
                DateTime start = StartDatePicker.SelectedDate ?? ClinicClock.Today;
                DateTime end   = EndDatePicker.SelectedDate   ?? ClinicClock.Today;

                // Only an end strictly before the start is rejected, so a single-day leave with
                // equal dates passes.
                if (end < start)
                {
                    ToastService.Warning("تاریخ پایان نمی‌تواند قبل از تاریخ شروع باشد");
                    return;
                }

                // The type comes from the selected item's Tag; with no selection or no Tag it
                // defaults to "Annual".
                var typeTag = (LeaveTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Annual";
                var leave = new StaffLeave
                {
                    StaffId   = _staffId,
                    StartDate = start,
                    EndDate   = end,
                    LeaveType = typeTag,
                    Reason    = ReasonBox.Text.Trim()
                };

                await _staffService.RequestLeaveAsync(leave);
                ToastService.Success("درخواست مرخصی ثبت شد");
                NewLeavePanel.Visibility = Visibility.Collapsed;
                // Reloading after the request makes the balance and grid include it.
                await LoadDataAsync();
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private static string ToPersianDigits(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            char[] persian = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            char[] chars = input.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsDigit(chars[i])) chars[i] = persian[chars[i] - '0'];
            return new string(chars);
        }
    }
}
