/*
 * Shows the clinic's staff as filterable cards, a details panel for one selected person, and
 * actions that open dialogs or call the staff service to delete, clock in or clock out. Each load
 * fetches every staff member once into _allStaff. ApplyFilters then builds the displayed list in
 * memory from the search text and role filter, so typing never calls the service. Selecting a card
 * fills the panel from the Staff object, then fetches the current Persian month's attendance
 * summary and today's record. Search and role events do nothing until the first load has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Personnel;

public partial class PersonnelView : UserControl
{
    /// <summary>
    /// Resolved once in the constructor from the application's service container and used for every
    /// read and write below.
    /// </summary>
    private readonly IStaffService _staffService;
    /// <summary>
    /// Holds the result of the last successful load; each load replaces it as a whole.
    /// </summary>
    private List<Staff> _allStaff = new();
    /// <summary>
    /// The list bound to the cards. When no filter applies it is the same list instance as
    /// _allStaff, not a copy.
    /// </summary>
    private List<Staff> _filteredStaff = new();
    /// <summary>
    /// The person shown in the details panel, or null. Every action handler returns early when it
    /// is null.
    /// </summary>
    private Staff? _selectedStaff;
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Holds "all" or a role string compared directly with Staff.Role; it is set from the role
    /// combo box's index.
    /// </summary>
    private string _roleFilter = "all";
    /// <summary>
    /// Set only after the first load, so search and role events raised before that do nothing.
    /// </summary>
    private bool _isInitialized;

    public PersonnelView()
    {
        InitializeComponent();
        _staffService = App.Current.GetService<IStaffService>();
    }

    #region Load & Search

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
        // Set even when the load failed, because LoadDataAsync catches every exception itself.
        _isInitialized = true;
    }

    private async Task LoadDataAsync()
    {
        // A new load clears the banner of a previous failure.
        LoadErrorBanner.Visibility = Visibility.Collapsed;
        try
        {
            if (LoadingOverlay != null)
                LoadingOverlay.Visibility = Visibility.Visible;

            _allStaff = await _staffService.GetAllAsync();

            // Keep the open details panel in sync with a refresh:
            // drop the selection if that person disappeared, otherwise the
            // stale panel would point at a deleted/moved record.
            if (_selectedStaff != null && _allStaff.All(x => x.Id != _selectedStaff.Id))
                _selectedStaff = null;
            if (_selectedStaff == null && SelectedStaffPanel != null)
                SelectedStaffPanel.Visibility = Visibility.Collapsed;

            // The counts come from a separate service call, so they describe all staff and ignore
            // the active search and role filter.
            await UpdateStatisticsAsync();
            // Re-applies the current search and role filter, so a refresh keeps what the user
            // narrowed the list to.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // A visible, non-technical banner tells the operator the load
            // failed instead of leaving an unexplained empty grid.
            LoadErrorText.Text = Infrastructure.UserFacingError.Safe(
                ex, "بارگذاری اطلاعات پرسنل انجام نشد. لطفاً دوباره تلاش کنید.");
            LoadErrorBanner.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and failure alike, so the overlay never stays up after a load.
            if (LoadingOverlay != null)
                LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async Task UpdateStatisticsAsync()
    {
        try
        {
            // If this call throws, the empty catch leaves the previous counts on screen.
            var stats = await _staffService.GetStatisticsAsync();
            if (TotalCountText != null)
                TotalCountText.Text = ToPersianDigits(stats.TotalCount.ToString());
            if (ActiveCountText != null)
                ActiveCountText.Text = ToPersianDigits(stats.ActiveCount.ToString());
            if (SecretaryCountText != null)
                SecretaryCountText.Text = ToPersianDigits(stats.SecretaryCount.ToString());
            if (TechManagerCountText != null)
                TechManagerCountText.Text = ToPersianDigits(stats.TechnicalManagerCount.ToString());
        }
        catch { }
    }

    private void ApplyFilters()
    {
        // Returns without filtering while these named elements are not yet available.
        if (StaffItemsControl == null || EmptyState == null)
            return;

        _filteredStaff = _allStaff;

        // جستجو
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            // The query is trimmed and lowercased and matched against the lowercased full name,
            // while mobile and national ID are matched as stored; for example, " Ali " becomes
            // "ali" and matches the full name "Ali Rezaei". A person is kept if any one of the
            // three fields matches.
            var query = _searchQuery.Trim().ToLower();
            _filteredStaff = _filteredStaff.Where(s =>
                s.FullName.ToLower().Contains(query) ||
                s.Mobile.Contains(query) ||
                s.NationalId.Contains(query)).ToList();
        }

        // فیلتر سمت
        if (_roleFilter != "all")
        {
            // Uses exact, case-sensitive equality, so the strings chosen in the combo handler must
            // match the stored Role values.
            _filteredStaff = _filteredStaff.Where(s => s.Role == _roleFilter).ToList();
        }

        StaffItemsControl.ItemsSource = _filteredStaff;
        // The empty state also appears when the load returned no staff at all.
        EmptyState.Visibility = _filteredStaff.Any() ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInitialized) return;
        _searchQuery = SearchBox?.Text ?? string.Empty;
        ApplyFilters();
    }

    private void RoleFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized) return;

        // Maps the index to a role, so index 2 gives "TechnicalManager". Index 0, no selection
        // (-1) or any index above 4 gives "all".
        if (RoleFilterComboBox?.SelectedIndex == 0) _roleFilter = "all";
        else if (RoleFilterComboBox?.SelectedIndex == 1) _roleFilter = "Secretary";
        else if (RoleFilterComboBox?.SelectedIndex == 2) _roleFilter = "TechnicalManager";
        else if (RoleFilterComboBox?.SelectedIndex == 3) _roleFilter = "InternalManager";
        else if (RoleFilterComboBox?.SelectedIndex == 4) _roleFilter = "ServiceStaff";
        else _roleFilter = "all";

        ApplyFilters();
    }

    #endregion

    #region Card Click

    private void StaffCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Each card's Border has the bound Staff item as its DataContext; clicks from any other
        // sender are ignored.
        if (sender is Border border && border.DataContext is Staff staff)
        {
            SelectStaff(staff);
        }
    }

    /// <summary>
    /// Fills the panel synchronously from the object before the first await, so the details appear
    /// before the attendance data arrives.
    /// </summary>
    private async void SelectStaff(Staff staff)
    {
        _selectedStaff = staff;

        SelectedStaffPanel.Visibility = Visibility.Visible;
        NoSelectionPanel.Visibility = Visibility.Collapsed;

        SelectedInitial.Text = staff.Initial;
        SelectedFullName.Text = staff.FullName;
        SelectedRoleText.Text = staff.RoleDisplay;
        SelectedStatusText.Text = staff.IsActive ? "● فعال" : "● غیرفعال";
        SelectedMobile.Text = ToPersianDigits(staff.Mobile);
        SelectedNationalId.Text = ToPersianDigits(staff.NationalId);
        SelectedHireDate.Text = GetPersianDate(staff.HireDate);
        // N0 adds thousands separators with no decimals under the current culture. For example,
        // 15000000 becomes "15,000,000" before its digits are converted.
        SelectedBaseSalary.Text = $"{ToPersianDigits(staff.BaseSalary.ToString("N0"))} تومان";

        // Load salary info
        SalaryBaseSalaryText.Text = ToPersianDigits(staff.BaseSalary.ToString("N0"));
        SalaryHousingText.Text = ToPersianDigits(staff.HousingAllowance.ToString("N0"));
        SalaryTransportText.Text = ToPersianDigits(staff.TransportAllowance.ToString("N0"));
        SalaryTotalText.Text = ToPersianDigits(staff.TotalFixedSalary.ToString("N0"));

        // Load attendance summary
        await LoadAttendanceSummaryAsync(staff.Id);
    }

    private async Task LoadAttendanceSummaryAsync(int staffId)
    {
        try
        {
            var persianCalendar = new PersianCalendar();
            var now = ClinicClock.Now;
            // Year and month are taken in the Persian calendar from ClinicClock.Now and passed to
            // the service in that form.
            var year = persianCalendar.GetYear(now);
            var month = persianCalendar.GetMonth(now);

            var summary = await _staffService.GetAttendanceSummaryAsync(staffId, year, month);

            PresentDaysText.Text = ToPersianDigits(summary.PresentDays.ToString());
            AbsentDaysText.Text = ToPersianDigits(summary.AbsentDays.ToString());
            LeaveDaysText.Text = ToPersianDigits(summary.LeaveDays.ToString());
            // F1 always shows one decimal place, so 2 hours is displayed as "2.0".
            OvertimeHoursText.Text = ToPersianDigits(summary.TotalOvertimeHours.ToString("F1"));

            // Update clock button state
            var todayRecord = await _staffService.GetTodayAttendanceAsync(staffId);
            // An open record has a clock-in but no clock-out. This is the same test
            // ClockInButton_Click uses, so the label and colour match the action the next click
            // will perform.
            if (todayRecord != null && todayRecord.ClockIn != null && todayRecord.ClockOut == null)
            {
                ClockButtonText.Text = "ثبت خروج";
                ClockInButton.Background = FindResource("DangerBrush") as System.Windows.Media.Brush;
            }
            else
            {
                ClockButtonText.Text = "ثبت ورود";
                ClockInButton.Background = FindResource("SuccessBrush") as System.Windows.Media.Brush;
            }
        }
        catch { }
    }

    #endregion

    #region Actions

    private void AddStaffButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new StaffFormDialog();
        dialog.Owner = Window.GetWindow(this);
        // ShowDialog is modal and returns true only when the dialog reports success. The reload is
        // started without awaiting it.
        if (dialog.ShowDialog() == true)
        {
            _ = LoadDataAsync();
        }
    }

    private void EditStaffButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        var dialog = new StaffFormDialog(_selectedStaff);
        dialog.Owner = Window.GetWindow(this);
        if (dialog.ShowDialog() == true)
        {
            _ = LoadDataAsync();
            if (_selectedStaff != null)
                SelectStaff(_selectedStaff);
        }
    }

    private async void DeleteStaffButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        // Any result other than Yes cancels the delete.
        if (ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
            $"آیا از حذف «{_selectedStaff.FullName}» مطمئن هستید؟\nاین پرسنل از لیست حذف می‌شود.",
            "تأیید حذف پرسنل", null) != MessageBoxResult.Yes)
            return;

        try
        {
            await _staffService.DeleteAsync(_selectedStaff.Id);
            // Clearing the selection before reloading makes LoadDataAsync hide the details panel.
            _selectedStaff = null;
            await LoadDataAsync();
            ClinicManager.App.Services.ToastService.Success("پرسنل با موفقیت حذف شد.");
        }
        catch (Exception ex)
        {
            // On failure the selection and the list are left as they were.
            ClinicManager.App.Views.Shared.MessageDialog.ShowError("خطا در حذف پرسنل: " + ex.Message, "خطا", null);
        }
    }

    private void AttendanceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        var dialog = new AttendanceDialog(_selectedStaff.Id, _selectedStaff.FullName);
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
        // The summary is refreshed after the modal dialog closes, whatever its result, and is not
        // awaited.
        _ = LoadAttendanceSummaryAsync(_selectedStaff.Id);
    }

    private void SalaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        var dialog = new SalaryCalculationDialog(_selectedStaff.Id, _selectedStaff.FullName);
        dialog.Owner = Window.GetWindow(this);
        // Unlike the attendance and leave dialogs, nothing is refreshed after this one closes.
        dialog.ShowDialog();
    }

    private void LeaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        var dialog = new LeaveRequestDialog(_selectedStaff.Id, _selectedStaff.FullName);
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
        _ = LoadAttendanceSummaryAsync(_selectedStaff.Id);
    }

    private async void ClockInButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStaff == null) return;

        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            var todayRecord = await _staffService.GetTodayAttendanceAsync(_selectedStaff.Id);
            string message;

            // Toggles on today's record: an open record is closed with a clock-out, and anything
            // else starts a clock-in.
            if (todayRecord != null && todayRecord.ClockIn != null && todayRecord.ClockOut == null)
            {
                // Clock out
                await _staffService.ClockOutAsync(_selectedStaff.Id);
                message = "خروج با موفقیت ثبت شد";
            }
            else
            {
                // Clock in
                await _staffService.ClockInAsync(_selectedStaff.Id);
                message = "ورود با موفقیت ثبت شد";
            }

            // The overlay is hidden before the toast and the summary refresh, so the refresh runs
            // without it.
            LoadingOverlay.Visibility = Visibility.Collapsed;

            // Show success message
            ClinicManager.App.Services.ToastService.Info(message);

            // Refresh attendance summary
            await LoadAttendanceSummaryAsync(_selectedStaff.Id);
        }
        catch (Exception ex)
        {
            if (LoadingOverlay != null)
                LoadingOverlay.Visibility = Visibility.Collapsed;
            ClinicManager.App.Views.Shared.MessageDialog.ShowError("خطا: " + ex.Message, "خطا", null);
        }
    }

    #endregion

    #region Helper Methods

    private static string ToPersianDigits(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // Each ASCII digit is replaced by indexing this array with its offset from '0', and every
        // other character is kept. For example, "1,250" keeps its comma. A null or empty input is
        // returned unchanged.
        var persianDigits = new[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
        var chars = input.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
                chars[i] = persianDigits[chars[i] - '0'];
        }
        return new string(chars);
    }

    private static string GetPersianDate(DateTime date)
    {
        var pc = new PersianCalendar();
        var year = pc.GetYear(date);
        var month = pc.GetMonth(date);
        var day = pc.GetDayOfMonth(date);
        // Month and day are zero-padded, so year 1402, month 7, day 3 gives "1402/07/03" before
        // its digits are converted.
        return ToPersianDigits($"{year}/{month:00}/{day:00}");
    }

    #endregion
}
