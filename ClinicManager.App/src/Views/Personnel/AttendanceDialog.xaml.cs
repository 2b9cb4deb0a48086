using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Personnel
{
    /// <summary>
    /// One staff member's attendance, a Persian month at a time: the month's rows and totals, a
    /// day recorded or corrected by hand, and a row removed. PersonnelView opens it and refreshes
    /// its own summary when it closes.
    /// </summary>
    public partial class AttendanceDialog : HandyControl.Controls.Window
    {
        private readonly IStaffService _staffService;
        private readonly int _staffId;
        /// <summary>
        /// The Persian calendar year and month on screen. Both month buttons keep _month between 1
        /// and 12.
        /// </summary>
        private int _year;
        private int _month;

        public AttendanceDialog(int staffId, string staffName)
        {
            InitializeComponent();
            _staffService = App.Current.GetService<IStaffService>();
            _staffId = staffId;
            StaffNameText.Text = staffName;

            var pc = new PersianCalendar();
            _year = pc.GetYear(ClinicClock.Now);
            _month = pc.GetMonth(ClinicClock.Now);
            // The constructor cannot await. Service errors are caught inside LoadMonthAsync and
            // shown as a toast.
            _ = LoadMonthAsync();
        }

        private async Task LoadMonthAsync()
        {
            // The heading changes before loading, so it names the new month even if the load below
            // fails.
            MonthText.Text = $"{JalaliDate.MonthName(_month)} {JalaliDate.ToPersianDigits(_year.ToString())}";
            try
            {
                var rows = await _staffService.GetMonthlyAttendanceAsync(_staffId, _year, _month);
                AttendanceGrid.ItemsSource = rows;
                EmptyText.Visibility = rows.Any() ? Visibility.Collapsed : Visibility.Visible;

                // The summary loads after the rows. If this call fails, the grid shows the new
                // month while SummaryText keeps its earlier text.
                var summary = await _staffService.GetAttendanceSummaryAsync(_staffId, _year, _month);
                SummaryText.Text =
                    $"حاضر: {JalaliDate.ToPersianDigits(summary.PresentDays.ToString())}  ·  " +
                    $"غایب: {JalaliDate.ToPersianDigits(summary.AbsentDays.ToString())}  ·  " +
                    $"مرخصی: {JalaliDate.ToPersianDigits(summary.LeaveDays.ToString())}  ·  " +
                    $"ساعت کار: {JalaliDate.ToPersianDigits(summary.TotalWorkedHours.ToString("0.#"))}  ·  " +
                    $"اضافه‌کار: {JalaliDate.ToPersianDigits(summary.TotalOvertimeHours.ToString("0.#"))}";
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا در بارگذاری حضور و غیاب: {ex.Message}");
            }
        }

        private async void PreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Month 1 steps back to month 12 of the previous year, for example 1403/1 to 1402/12.
            if (--_month < 1) { _month = 12; _year--; }
            await LoadMonthAsync();
        }

        private async void NextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Month 12 steps forward to month 1 of the next year.
            if (++_month > 12) { _month = 1; _year++; }
            await LoadMonthAsync();
        }

        // ─── Record a day ────────────────────────────────────────────────────

        private void NewEntryButton_Click(object sender, RoutedEventArgs e)
        {
            EntryDatePicker.SelectedDate = ClinicClock.Today;
            EntryStatusComboBox.SelectedIndex = 0;
            EntryClockInBox.Text = "";
            EntryClockOutBox.Text = "";
            EntryNotesBox.Text = "";
            EntryPanel.Visibility = Visibility.Visible;
        }

        private void CancelEntryButton_Click(object sender, RoutedEventArgs e)
        {
            EntryPanel.Visibility = Visibility.Collapsed;
        }

        private async void SaveEntryButton_Click(object sender, RoutedEventArgs e)
        {
            // With no date picked, today is used. Date drops the time of day.
            var date = (EntryDatePicker.SelectedDate ?? ClinicClock.Today).Date;
            // Falls back to Present when no status item is selected or the item has no Tag.
            var status = (EntryStatusComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Present";

            if (!TryParseTime(EntryClockInBox.Text, out var clockIn) || !TryParseTime(EntryClockOutBox.Text, out var clockOut))
            {
                ToastService.Warning("ساعت را به شکل ۰۸:۳۰ وارد کنید");
                return;
            }
            // Checked only when both times are given. Equal times pass and give zero hours, and a
            // shift that runs past midnight is refused.
            if (clockIn.HasValue && clockOut.HasValue && clockOut < clockIn)
            {
                ToastService.Warning("ساعت خروج نمی‌تواند قبل از ساعت ورود باشد");
                return;
            }

            var attendance = new StaffAttendance
            {
                StaffId = _staffId,
                Date = date,
                Status = status,
                ClockIn = clockIn,
                ClockOut = clockOut,
                Notes = EntryNotesBox.Text.Trim()
            };

            // Hours follow the clock-out rule of the staff service: a full day is 8 hours
            // (Thursday 4) and the rest is overtime.
            if (clockIn.HasValue && clockOut.HasValue)
            {
                // For example, 08:30 to 18:00 on a Saturday is 9.5 hours: 8 worked and 1.5
                // overtime. On a Thursday, 08:00 to 13:00 gives 4 and 1. If either time is
                // missing, these hours are not set here.
                var worked = (decimal)(clockOut.Value - clockIn.Value).TotalHours;
                var standardHours = date.DayOfWeek == DayOfWeek.Thursday ? 4m : 8m;
                attendance.WorkedHours = Math.Min(worked, standardHours);
                attendance.OvertimeHours = Math.Max(0m, worked - standardHours);
            }

            try
            {
                await _staffService.SaveAttendanceAsync(attendance);
                ToastService.Success("حضور و غیاب ثبت شد");
                EntryPanel.Visibility = Visibility.Collapsed;
                // The reload shows the month on screen, so a row saved for a date in another month
                // appears only when that month is opened.
                await LoadMonthAsync();
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (AttendanceGrid.SelectedItem is not StaffAttendance row) return;

            if (MessageDialog.ShowConfirmResult("این ردیف حضور و غیاب حذف شود؟", "تأیید حذف") != MessageBoxResult.Yes)
                return;

            try
            {
                await _staffService.DeleteAttendanceAsync(row.Id);
                await LoadMonthAsync();
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>An empty box is no time; anything else must read as hours:minutes.</summary>
        private static bool TryParseTime(string text, out TimeSpan? time)
        {
            time = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            // TimeSpan.TryParse also accepts negative values and a bare number as days. The range
            // check keeps only a time of day, so "8" (eight days) is refused and "8:00" is
            // accepted.
            if (!TimeSpan.TryParse(JalaliDate.ToEnglishDigits(text.Trim()), CultureInfo.InvariantCulture, out var parsed)
                || parsed < TimeSpan.Zero || parsed >= TimeSpan.FromDays(1))
                return false;
            time = parsed;
            return true;
        }
    }
}
