/*
 * Runs the clinic's financial page: it takes a date range, asks the financial service for a
 * summary and fills headline figures, an outflow breakdown, an expense list of clinic expenses
 * plus paid salaries, and an income list of payments. The constructor resolves services, shows the
 * settlement tabs only for manager roles, applies the current month and defers the first load
 * until Loaded. Range changes, the refresh button, adding or deleting an expense, and RefreshAsync
 * all end in LoadAsync. LoadAsync stamps each run with a version number, so an older, slower run
 * stops writing to the screen once a newer one has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Services;
using WpfButton = System.Windows.Controls.Button;

namespace ClinicManager.App.Views.Financial;

public partial class FinancialView : Page, IRefreshableView
{
    private readonly IFinancialService _financial;
    private readonly IClinicExpenseService _expenses;
    private readonly IPaymentService _payments;
    private readonly IStaffService _staff;
    private readonly TherapistMonthlyPanel _monthly;
    private readonly ShareReportPanel _shareReport;
    /// <summary>
    /// _from and _to hold the last valid range as whole dates; they keep their values while a
    /// custom range is incomplete.
    /// </summary>
    private DateTime _from;
    private DateTime _to;
    /// <summary>
    /// Incremented at the start of every LoadAsync; each run compares its own copy after awaits to
    /// know whether it is still the newest.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Becomes false only when a custom range fails validation; LoadAsync then shows the
    /// invalid-range state instead of querying.
    /// </summary>
    private bool _rangeValid = true;

    private const string NotAvailable = "—";

    /// ردیف‌های جدول هزینه. فقط ردیف‌هایی که `Source` دارند قابل حذف‌اند.
    public class ExpenseRow
    {
        public string DateText { get; set; } = "";
        public string Category { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string AmountText { get; set; } = "";

        /// روی هزینه‌های کلینیک تنظیم می‌شود؛ حقوق پرسنل ندارد.
        public ClinicExpense? Source { get; set; }

        /// <summary>
        /// Salary rows never get a Source, so the delete button appears only on clinic expense
        /// rows, and DeleteExpense_Click expects a ClinicExpense in the button's Tag.
        /// </summary>
        public Visibility DeleteVisibility =>
            Source != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// ردیف‌های جدول دریافت‌ها.
    public class IncomeRow
    {
        public string DateText { get; set; } = "";
        public string Client { get; set; } = "";
        public string Method { get; set; } = "";
        public string AmountText { get; set; } = "";
    }

    public FinancialView()
    {
        InitializeComponent();

        // If resolving any service throws, the catch hides the settlement tabs; fields not yet
        // assigned stay null, and LoadAsync returns at once when _financial is null.
        try
        {
            _financial = App.Current.GetService<IFinancialService>();
            _expenses = App.Current.GetService<IClinicExpenseService>();
            _payments = App.Current.GetService<IPaymentService>();
            _staff = App.Current.GetService<IStaffService>();
            // A missing current user is treated as an empty role, which leaves the settlement tabs
            // hidden.
            bool canUseSettlements = RoleAccess.IsManagerRole(App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? "");
            TabMonthly.Visibility = canUseSettlements ? Visibility.Visible : Visibility.Collapsed;
            TabShareReport.Visibility = canUseSettlements ? Visibility.Visible : Visibility.Collapsed;
            // The quick settlement button is hidden for every role.
            QuickSettlementButton.Visibility = Visibility.Collapsed;

            if (canUseSettlements)
            {
                TherapistMonthlyService monthlyService = App.Current.GetService<TherapistMonthlyService>();
                _monthly = new TherapistMonthlyPanel(monthlyService);
                MonthlyHost.Content = _monthly;
                // Both settlement panels share the same TherapistMonthlyService instance.
                _shareReport = new ShareReportPanel(monthlyService, false);
                ShareReportHost.Content = _shareReport;
            }
            else
            {
                // Non-managers are moved to the overview tab so that a hidden settlement tab
                // cannot remain the selected section.
                TabOverview.IsChecked = true;
            }
        }
        catch
        {
            TabMonthly.Visibility = Visibility.Collapsed;
            TabShareReport.Visibility = Visibility.Collapsed;
            TabOverview.IsChecked = true;
        }

        /// پیش‌فرض عملیاتی: این ماه.
        ApplyRange("this_month");

        /// فقط انتخاب تاریخ معتبر بازه را عوض می‌کند. تا وقتی بازه ناقص است (فقط
        /// یک طرف انتخاب شده) تصمیمی نمی‌گیریم و همان بازه قبلی حفظ می‌شود.
        RangeFromPicker.DateSelected += async (_, _) => await OnCustomRangeChangedAsync();
        RangeToPicker.DateSelected += async (_, _) => await OnCustomRangeChangedAsync();

        // Applies panel visibility for whichever tab ended up checked above, including the
        // fallback in the catch.
        Section_Changed(this, new RoutedEventArgs());

        // The first load waits for Loaded, and the range handlers check IsLoaded, so no query
        // starts before the page is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// قالب مالی فارسی با کاما و «تومان».
    private static string Money(decimal value) => (value.ToString("N0")).ToPersianDigits() + " تومان";

    /// <summary>
    /// A null amount is shown as the dash instead of zero.
    /// </summary>
    private static string Money(decimal? value) => value is null ? NotAvailable : Money(value.Value);

    /// تاریخ کوتاه شمسی برای ستون‌های جدول این نما.
    private static string PersianShortDate(DateTime d)
    {
        var (year, month, day) = PersianCalendarHelper.ToPersianDate(d);
        // For example, year 1403, month 7, day 5 becomes "1403/07/05", which is then converted to
        // Persian digits.
        return $"{year}/{month:00}/{day:00}".ToPersianDigits();
    }

    /// <summary>
    /// Sets the range to the current month by the clinic clock; unlike ApplyRange it leaves the
    /// pickers, the title and _rangeValid unchanged.
    /// </summary>
    private void SetThisMonth()
    {
        (_from, _to) = ReportRange.Preset("this_month", ClinicManager.Core.Time.ClinicClock.Today);
    }

    /// بازه از تگ منو می‌آید؛ برای «سفارشی» بازنشانی تقویم نمونه نیست.
    private void ApplyRange(string tag)
    {
        if (tag == "custom")
        {
            CustomRangeBar.Visibility = Visibility.Visible;
            // The pickers are filled only when empty, so dates the user already chose survive a
            // switch back to the custom range.
            RangeFromPicker.SelectedDate ??= _from;
            RangeToPicker.SelectedDate ??= _to;
            string? message = ReportRange.Validate(RangeFromPicker.SelectedDate, RangeToPicker.SelectedDate);

            /// هر دو تاریخ باید باشند؛ وگرنه بازه خالی را به «همه تاریخ‌ها» تفسیر
            /// می‌کردیم. در این حالت بازه قبلی معتبر می‌ماند و به کاربر پیام می‌دهیم.
            _rangeValid = message == null;
            RangeMessageText.Text = message ?? "";
            RangeMessageText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
            // When validation fails, _from and _to keep the previous valid range, and only
            // _rangeValid marks the range as invalid.
            if (message == null)
            {
                _from = RangeFromPicker.SelectedDate!.Value.Date;
                _to = RangeToPicker.SelectedDate!.Value.Date;
            }
        }
        else
        {
            CustomRangeBar.Visibility = Visibility.Collapsed;
            RangeMessageText.Visibility = Visibility.Collapsed;
            _rangeValid = true;
            (_from, _to) = ReportRange.Preset(tag, ClinicManager.Core.Time.ClinicClock.Today);
            RangeFromPicker.SelectedDate = _from;
            RangeToPicker.SelectedDate = _to;
        }

        // While the range is invalid, the title is blank rather than naming the old range that is
        // no longer applied.
        RangeTitleText.Text = _rangeValid ? "بازه گزارش: " + ReportRange.Title(_from, _to) : "";
    }

    /// تغییر تاریخ روی بازه سفارشی نتیجه گزارش را همان لحظه عوض می‌کند.
    private async Task OnCustomRangeChangedAsync()
    {
        // Picker changes reload only after the page has loaded and while the combo's custom entry
        // is selected.
        if (!IsLoaded || SelectedRangeTag != "custom") return;
        ApplyRange("custom");
        await LoadAsync();
    }

    /// <summary>
    /// With no selection or no tag, the current month is used.
    /// </summary>
    private string SelectedRangeTag => (RangeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "this_month";

    private async Task LoadAsync()
    {
        if (_financial == null) return;
        // The version is taken before the range check, so even an invalid-range run makes any
        // pending load stale.
        int version = ++_loadVersion;

        if (!_rangeValid)
        {
            ShowRangeInvalid();
            return;
        }

        // Local copies keep every query in this run on the same range even if the fields change
        // during an await.
        DateTime from = _from;
        DateTime to = _to;
        // List queries stop at today: a range from the 1st to the 30th viewed on the 12th lists
        // items up to the 12th, while the summary still receives the full range.
        DateTime actualEnd = to > ClinicManager.Core.Time.ClinicClock.Today ? ClinicManager.Core.Time.ClinicClock.Today : to;

        FinancialSummary? summary;
        try
        {
            summary = await _financial.ComputeSummaryAsync(from, to);
        }
        catch (Exception ex)
        {
            // An error from a run that is no longer the newest is dropped without changing the
            // screen.
            if (version != _loadVersion) return;
            ShowSummaryUnavailable(UserFacingError.Safe(ex, "محاسبه گزارش مالی انجام نشد."));
            return;
        }

        if (version != _loadVersion) return;

        if (summary == null)
        {
            ShowSummaryUnavailable("گزارش مالی در دسترس نیست.");
            return;
        }

        // The banner is applied before the figures, so it always matches the summary being shown.
        ApplyPartialDataBanner(summary);

        IncomeText.Text = Money(summary.Income);
        ExpenseText.Text = Money(summary.TotalOut);
        NetText.Text = Money(summary.Net);
        // A net of zero or more is green, a negative net is red, and a missing net is neutral.
        NetText.Foreground = (Brush)FindResource(!summary.Net.HasValue
            ? "TextSecondaryBrush"
            : summary.Net.Value >= 0 ? "SuccessBrush" : "DangerBrush");
        NetHint.Text = summary.Net == null
            ? "با دسترسی شما قابل محاسبه نیست."
            : summary.Net.Value >= 0
                ? "این بازه سودده بوده است."
                : "این بازه زیان داشته است.";

        OvIncomeText.Text = Money(summary.Income);
        OvDiscountText.Text = Money(summary.TotalDiscount);
        OvExpenseText.Text = Money(summary.Expenses);
        OvSettlementsText.Text = Money(summary.Settlements);
        OvSalariesText.Text = Money(summary.Salaries);
        OvRefundsText.Text = Money(summary.Refunds);
        OvNetText.Text = Money(summary.Net);
        /// رنگ «خالص پول» یک خواندن بصری از همان عدد است، نه دستوری به کاربر.
        OvNetText.Foreground = (Brush)FindResource(!summary.Net.HasValue
            ? "TextSecondaryBrush"
            : summary.Net.Value >= 0 ? "SuccessBrush" : "DangerBrush");

        // Bar widths scale to a 260-pixel maximum: amounts 500 and 250 give widths 260 and 130,
        // and an all-zero breakdown gives width 0 instead of dividing by zero.
        decimal maxOut = summary.OutflowBreakdown.Count > 0
            ? summary.OutflowBreakdown.Max(l => l.Amount)
            : 0;
        var categoryRows = summary.OutflowBreakdown
            .Select(l => new
            {
                l.Label,
                Amount = Money(l.Amount),
                Width = maxOut > 0 ? (double)(l.Amount / maxOut) * 260 : 0
            })
            .ToList();
        CategoryList.ItemsSource = categoryRows;
        OverviewEmpty.Visibility = categoryRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is always set but is visible only when the breakdown has no rows.
        OverviewEmpty.Text = summary.IsPartial
            ? "بخشی از «پول بیرون» روی این دستگاه نیست، پس تفکیک کامل آن قابل نمایش نیست."
            : "در این بازه هزینه‌ای ثبت نشده — اعداد بالا کامل این بازه است.";

        if (_expenses != null)
        {
            // When the whole range lies in the future, actualEnd is before from and an empty list
            // is used without a query.
            var list = actualEnd >= from
                ? await _expenses.GetByDateRangeAsync(from, actualEnd)
                : new List<ClinicExpense>();
            var rows = list.Select(e => new ExpenseRow
            {
                DateText = PersianShortDate(e.ExpenseDate),
                Category = e.CategoryDisplay,
                Vendor = e.Vendor ?? "",
                AmountText = Money(e.Amount),
                Source = e
            }).ToList();

            // Paid salaries are listed only when the summary reports a salary figure, so they stay
            // out of the list whenever Salaries is null.
            if (_staff != null && summary.Salaries is decimal && actualEnd >= from)
            {
                var salaries = await _staff.GetPaidSalariesAsync(from, actualEnd);
                rows.AddRange((salaries ?? []).Select(s => new ExpenseRow
                {
                    DateText = PersianShortDate(s.PaidAt!.Value),
                    Category = "حقوق پرسنل",
                    Vendor = $"{s.Staff?.FullName} — {s.PeriodDisplay}",
                    AmountText = Money(s.NetSalary)
                }));
            }

            // Checked after both expense awaits so that a stale run leaves the list as the newer
            // run set it.
            if (version != _loadVersion) return;

            ExpensesList.ItemsSource = rows;
            ExpensesEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_payments != null)
        {
            var rows = actualEnd >= from ? await _payments.GetByDateRangeAsync(from, actualEnd) : new List<Payment>();
            if (version != _loadVersion) return;
            // Payments marked deleted are dropped before the PaymentSettlement and
            // PaymentRevenueFilter steps narrow the list, and the result is ordered newest first.
            var ordered = PaymentRevenueFilter.ExcludingWorkshopType(PaymentRevenueFilter.ExcludingForgiveness(PaymentSettlement.OnlyGrossIncome(rows.Where(p => !p.IsDeleted))))
                .OrderByDescending(p => p.PaymentDate).ToList();
            IncomeList.ItemsSource = ordered.Select(p => new IncomeRow
            {
                DateText = PersianShortDate(p.PaymentDate),
                Client = p.ClientName ?? "مراجع",
                Method = p.PaymentMethodDisplay,
                /// مبلغ ناخالص دریافتی، نه خالص بعد از تقسیم.
                AmountText = Money(PaymentSettlement.GrossIncomeAmount(p))
            }).ToList();
            // The total uses the same gross amount as each row, so it equals the sum of the listed
            // amounts.
            IncomeTotalText.Text = "جمع: " + Money(ordered.Sum(PaymentSettlement.GrossIncomeAmount));
            IncomeEmpty.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void RangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyRange(SelectedRangeTag);
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void AddExpense_Click(object sender, RoutedEventArgs e)
    {
        if (_expenses == null) return;
        var dialog = new ExpenseFormDialog(null) { Owner = Window.GetWindow(this) };
        // Nothing is saved unless the dialog returns true and has a result.
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            await _expenses.CreateAsync(dialog.Result);
            await LoadAsync();
        }
    }

    private async void AddSettlement_Click(object sender, RoutedEventArgs e)
    {
        // _monthly exists only for manager roles, so other roles return here.
        if (_monthly == null) return;
        // Switches to the monthly tab first, then refreshes that panel.
        TabMonthly.IsChecked = true;
        await _monthly.RefreshAsync();
    }

    /// حذف هزینه بعد از تأیید صریح کاربر.
    private async void DeleteExpense_Click(object sender, RoutedEventArgs e)
    {
        if (_expenses == null) return;
        // A click whose button Tag is not a ClinicExpense is ignored.
        if ((sender as WpfButton)?.Tag is not ClinicExpense expense) return;
        if (MessageDialog.ShowConfirmResult("این هزینه حذف شود؟", "حذف هزینه") != MessageBoxResult.Yes)
            return;
        await _expenses.DeleteAsync(expense);
        await LoadAsync();
    }

    /// <summary>
    /// Reloads the summary, then refreshes only the settlement panel whose tab is checked; the
    /// empty catch means a caller never receives an exception from this refresh.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            await LoadAsync();
            if (TabMonthly.IsChecked == true && _monthly != null) await _monthly.RefreshAsync();
            if (TabShareReport.IsChecked == true && _shareReport != null) await _shareReport.RefreshAsync();
        }
        catch
        {
        }
    }
}
