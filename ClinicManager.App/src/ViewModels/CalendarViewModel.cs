/*
 * Shows one seven-day week of appointments, starting on the date found by subtracting
 * JalaliDate.DayOfWeekIndex from a given day. The previous, next and today commands move
 * CurrentWeekStart and then start LoadWeekAsync without awaiting it. LoadWeekAsync fetches the
 * range from CurrentWeekStart to six days later, refills WeekAppointments in place and rebuilds
 * WeekTitle. GetAppointmentsForDay only filters what is already loaded, so it reflects the last
 * completed load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.ViewModels;

public partial class CalendarViewModel : ViewModelBase
{
    private readonly IAppointmentService _appointmentService;

    [ObservableProperty]
    private DateTime _currentWeekStart;

    [ObservableProperty]
    private ObservableCollection<Appointment> _weekAppointments = new();

    [ObservableProperty]
    private string _weekTitle = string.Empty;

    public CalendarViewModel(IAppointmentService appointmentService)
    {
        _appointmentService = appointmentService;
        // The backing field is set directly, so no change notification fires, and no appointments
        // are fetched until LoadWeekAsync runs.
        _currentWeekStart = GetSaturdayOfWeek(ClinicClock.Today);
    }

    [RelayCommand]
    private async Task LoadWeekAsync()
    {
        await ExecuteAsync(async () =>
        {
            // Adding 6 rather than 7 gives the week's last day, so start and end span seven
            // calendar days.
            var endDate = CurrentWeekStart.AddDays(6);
            var appointments = await _appointmentService.GetByDateRangeAsync(CurrentWeekStart, endDate);
            
            // Clearing and re-adding keeps the same collection instance, so views bound to it see
            // the change without the property being replaced.
            WeekAppointments.Clear();
            foreach (var appointment in appointments)
            {
                WeekAppointments.Add(appointment);
            }
            
            UpdateWeekTitle();
        }, "خطا در بارگذاری تقویم");
    }

    [RelayCommand]
    private void GoToToday()
    {
        CurrentWeekStart = GetSaturdayOfWeek(ClinicClock.Today);
        // The reload is not awaited, so the command returns before WeekAppointments holds the new
        // week.
        _ = LoadWeekAsync();
    }

    [RelayCommand]
    private void GoToPreviousWeek()
    {
        CurrentWeekStart = CurrentWeekStart.AddDays(-7);
        _ = LoadWeekAsync();
    }

    [RelayCommand]
    private void GoToNextWeek()
    {
        CurrentWeekStart = CurrentWeekStart.AddDays(7);
        _ = LoadWeekAsync();
    }

    private void UpdateWeekTitle()
    {
        // Both ends are converted separately because a week can cross a Jalali month boundary,
        // giving two different month names in the title.
        var start = JalaliDate.ToParts(CurrentWeekStart);
        var end = JalaliDate.ToParts(CurrentWeekStart.AddDays(6));
        var startDay = JalaliDate.ToPersianDigits(start.Day.ToString());
        var endDay = JalaliDate.ToPersianDigits(end.Day.ToString());
        var startMonth = JalaliDate.MonthName(start.Month);
        var endMonth = JalaliDate.MonthName(end.Month);
        WeekTitle = $"هفته {startDay} {startMonth} تا {endDay} {endMonth}";
    }

    /// <summary>
    /// Date drops the time of day; for example, a day index of 3 moves the result back three days
    /// to midnight.
    /// </summary>
    private static DateTime GetSaturdayOfWeek(DateTime date) =>
        date.Date.AddDays(-JalaliDate.DayOfWeekIndex(date));

    public IEnumerable<Appointment> GetAppointmentsForDay(int dayIndex)
    {
        // Index 0 is the week start and 6 the last day; comparing only Date parts ignores
        // appointment times.
        var date = CurrentWeekStart.AddDays(dayIndex);
        return WeekAppointments.Where(a => a.AppointmentDate.Date == date.Date);
    }
}
