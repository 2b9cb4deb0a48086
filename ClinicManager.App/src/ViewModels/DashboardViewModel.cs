/*
 * Backs a clinic dashboard. The command generated from LoadDataAsync runs five loaders at once
 * through Task.WhenAll inside the base class's ExecuteAsync, and each loader fills its own
 * properties from the injected services. It produces counts, revenue totals for today, the week
 * and the month, a short list of today's appointments, admin to-dos for missing setup or pending
 * payments, and a merged feed of the last 24 hours. Collections are cleared and refilled in place,
 * not replaced. Static helpers turn numbers into Persian-digit text and elapsed time into relative
 * labels.
 */
using System.Collections.ObjectModel;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClinicManager.App.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// These services are set once by the constructor and only read by the loaders afterwards.
    /// </summary>
    private readonly IClientService _clientService;
    private readonly IAppointmentService _appointmentService;
    private readonly IPaymentService _paymentService;
    private readonly ITherapistService _therapistService;
    private readonly IRoomService _roomService;
    private readonly ISessionService _sessionService;

    /// <summary>
    /// The toolkit generates a public property from each of these fields, such as
    /// TodayAppointmentsCount from _todayAppointmentsCount, that raises change notifications when
    /// set. The loaders assign through those properties.
    /// </summary>
    [ObservableProperty]
    private int _todayAppointmentsCount;

    [ObservableProperty]
    private int _totalClientsCount;

    [ObservableProperty]
    private decimal _todayRevenue;

    [ObservableProperty]
    private decimal _weekRevenue;

    [ObservableProperty]
    private decimal _monthRevenue;

    [ObservableProperty]
    private int _pendingPaymentsCount;

    [ObservableProperty]
    private int _todaySessionsCount;

    [ObservableProperty]
    private ObservableCollection<Appointment> _todayAppointments = [];

    [ObservableProperty]
    private ObservableCollection<ActivityItem> _recentActivities = [];

    [ObservableProperty]
    private ObservableCollection<AdminTask> _adminTasks = [];

    [ObservableProperty]
    private bool _hasAdminTasks;

    [ObservableProperty]
    private int _therapistsCount;

    [ObservableProperty]
    private int _roomsCount;

    public DashboardViewModel(
        IClientService clientService,
        IAppointmentService appointmentService,
        IPaymentService paymentService,
        ITherapistService therapistService,
        IRoomService roomService,
        ISessionService sessionService)
    {
        _clientService = clientService;
        _appointmentService = appointmentService;
        _paymentService = paymentService;
        _therapistService = therapistService;
        _roomService = roomService;
        _sessionService = sessionService;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // The loaders start together, and no property is set by more than one of them, so their
        // order of completion does not matter. The Persian text is the message handed to
        // ExecuteAsync.
        await ExecuteAsync(async () =>
        {
            await Task.WhenAll(
                LoadClientsCountAsync(),
                LoadTodayAppointmentsAsync(),
                LoadRevenueAsync(),
                LoadAdminTasksAsync(),
                LoadRecentActivitiesAsync());
        }, "خطا در بارگذاری داشبورد");
    }

    private async Task LoadClientsCountAsync()
    {
        TotalClientsCount = await _clientService.GetCountAsync();
    }

    private async Task LoadTodayAppointmentsAsync()
    {
        var appointments = await _appointmentService.GetTodayAsync();
        // The count covers every appointment today, but the shown list keeps only the eight
        // earliest by StartTime. With 12 appointments, the count is 12 and the list holds 8.
        TodayAppointmentsCount = appointments.Count;

        TodayAppointments.Clear();
        foreach (var appt in appointments.OrderBy(a => a.StartTime).Take(8))
            TodayAppointments.Add(appt);

        var sessions = await _sessionService.GetTodayAsync();
        TodaySessionsCount = sessions.Count;
    }

    private async Task LoadRevenueAsync()
    {
        var today = ClinicClock.Today;
        var weekStart = ClinicPeriod.WeekStart(today);
        var monthStart = ClinicPeriod.MonthStart(today);

        // Each range ends at today, and the single-day total passes today as both ends. The three
        // queries run one after another.
        TodayRevenue = await _paymentService.GetTotalByDateRangeAsync(today, today);
        WeekRevenue = await _paymentService.GetTotalByDateRangeAsync(weekStart, today);
        MonthRevenue = await _paymentService.GetTotalByDateRangeAsync(monthStart, today);
    }

    private async Task LoadAdminTasksAsync()
    {
        // The list is rebuilt from empty on every load, so it holds at most three tasks: two
        // high-priority setup gaps and one medium-priority payment reminder.
        AdminTasks.Clear();

        var therapists = await _therapistService.GetActiveAsync();
        TherapistsCount = therapists.Count;
        if (!therapists.Any())
        {
            AdminTasks.Add(new AdminTask
            {
                Title = "تعریف درمانگر",
                Description = "هیچ درمانگری تعریف نشده است",
                Icon = "🩺",
                NavigateTo = "Settings",
                Priority = AdminTaskPriority.High
            });
        }

        var rooms = await _roomService.GetAllAsync();
        RoomsCount = rooms.Count;
        if (!rooms.Any())
        {
            AdminTasks.Add(new AdminTask
            {
                Title = "تعریف اتاق",
                Description = "هیچ اتاقی تعریف نشده است",
                Icon = "🚪",
                NavigateTo = "Settings",
                Priority = AdminTaskPriority.High
            });
        }

        // The pending count is fetched here, not by LoadRevenueAsync, which runs alongside this
        // method in LoadDataAsync, so the check never reads a count that is not yet stored.
        PendingPaymentsCount = (await _paymentService.GetPendingPaymentsAsync()).Count;
        if (PendingPaymentsCount > 0)
        {
            AdminTasks.Add(new AdminTask
            {
                Title = "پرداخت‌های معوقه",
                Description = $"{ToPersianNumber(PendingPaymentsCount)} پرداخت در انتظار تأیید",
                Icon = "💰",
                NavigateTo = "Debtors",
                Priority = AdminTaskPriority.Medium
            });
        }

        // This is set after every possible Add, so it reflects the final list.
        HasAdminTasks = AdminTasks.Any();
    }

    private async Task LoadRecentActivitiesAsync()
    {
        RecentActivities.Clear();

        // The query covers yesterday and today by date, and the filter below narrows it to the 24
        // hours before now. An appointment created 30 hours ago with yesterday's date is fetched
        // but then dropped.
        var recentDate = ClinicClock.Today.AddDays(-1);
        var recentAppointments = await _appointmentService.GetByDateRangeAsync(recentDate, ClinicClock.Today);
        foreach (var appt in recentAppointments
            .Where(a => a.CreatedAt >= ClinicClock.Now.AddHours(-24))
            .OrderByDescending(a => a.CreatedAt)
            .Take(3))
        {
            RecentActivities.Add(new ActivityItem
            {
                Description = $"نوبت جدید برای {appt.Client?.FullName ?? "مراجع"} ثبت شد",
                TimeAgo = GetTimeAgo(appt.CreatedAt),
                Icon = "📅",
                SortTime = appt.CreatedAt
            });
        }

        var recentPayments = await _paymentService.GetByDateRangeAsync(recentDate, ClinicClock.Today);
        // Only completed payments with a positive amount that are not write-offs, debts or refunds
        // count as activity.
        foreach (var payment in recentPayments
            .Where(p => p.Status == "completed" && p.CreatedAt >= ClinicClock.Now.AddHours(-24) && p.PaymentType != "write_off" && p.PaymentType != "debt" && p.PaymentType != "refund" && p.Amount > 0)
            .OrderByDescending(p => p.CreatedAt)
            .Take(3))
        {
            RecentActivities.Add(new ActivityItem
            {
                Description = $"پرداخت {FormatCurrency(payment.Amount)} از {payment.Client?.FullName ?? "مراجع"}",
                TimeAgo = GetTimeAgo(payment.CreatedAt),
                Icon = "💳",
                SortTime = payment.CreatedAt
            });
        }

        // Up to three appointments and three payments, six items in all, are merged, ordered
        // newest first by SortTime and cut to five. The collection is then refilled so the view
        // sees the final order.
        var sorted = RecentActivities
            .OrderByDescending(a => a.SortTime)
            .Take(5)
            .ToList();

        RecentActivities.Clear();
        foreach (var a in sorted)
            RecentActivities.Add(a);

        if (!RecentActivities.Any())
        {
            // This placeholder keeps the feed from being empty. Its TimeAgo is blank, and its
            // SortTime keeps the default.
            RecentActivities.Add(new ActivityItem
            {
                Description = "هنوز فعالیتی ثبت نشده است",
                TimeAgo = "",
                Icon = "📝"
            });
        }
    }

    /// <summary>
    /// Labels truncate rather than round. A gap of 90 minutes fails the under-60-minutes test, and
    /// its TotalHours of 1.5 is cast to 1 hour. Seven days or more falls back to the helper's short
    /// date.
    /// </summary>
    private static string GetTimeAgo(DateTime dateTime)
    {
        var diff = ClinicClock.Now - dateTime;
        if (diff.TotalMinutes < 1) return "همین الان";
        if (diff.TotalMinutes < 60) return $"{ToPersianNumber((int)diff.TotalMinutes)} دقیقه پیش";
        if (diff.TotalHours < 24) return $"{ToPersianNumber((int)diff.TotalHours)} ساعت پیش";
        if (diff.TotalDays < 7) return $"{ToPersianNumber((int)diff.TotalDays)} روز پیش";
        return Helpers.PersianCalendarHelper.FormatShortDate(dateTime);
    }

    private static string FormatCurrency(decimal amount)
        => ToPersianNumber(amount.ToString("N0")) + " تومان";

    private static string ToPersianNumber(int number)
        => ToPersianNumber(number.ToString());

    private static string ToPersianNumber(string input)
    {
        var persian = new[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
        // Each digit character is mapped into the table by its offset from '0'. All other
        // characters pass through unchanged.
        return new string(input.Select(c => char.IsDigit(c) ? persian[c - '0'] : c).ToArray());
    }

    /// <summary>
    /// These are computed from the current revenue values each time they are read.
    /// </summary>
    public string TodayRevenueFormatted => FormatCurrency(TodayRevenue);
    public string WeekRevenueFormatted => FormatCurrency(WeekRevenue);
    public string MonthRevenueFormatted => FormatCurrency(MonthRevenue);
}

public class ActivityItem
{
    public string Description { get; set; } = string.Empty;
    public string TimeAgo { get; set; } = string.Empty;
    public string Icon { get; set; } = "📌";
    /// <summary>
    /// This defaults to the moment the item is built, so an item created without a SortTime sorts
    /// as the newest.
    /// </summary>
    public DateTime SortTime { get; set; } = ClinicClock.Now;
}

public class AdminTask
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = "⚠️";
    public string NavigateTo { get; set; } = string.Empty;
    public AdminTaskPriority Priority { get; set; }
}
