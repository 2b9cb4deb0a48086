/*
 * Shows a right-to-left dialog that either records a new therapist payout split across owed months
 * or changes how an existing payout is split across months. The constructor builds the form and
 * seeds it with one entry per existing allocation, or with a single suggested month and amount.
 * AddEntry builds the year, month and amount controls for one month and keeps them in _entries.
 * SaveAsync reads _entries back, checks them, and sends either a reallocation or a new payment
 * through the service, with _busy blocking clicks and closing while a call is running.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.App.Views.Financial;

public sealed class TherapistMonthlyPayoutDialog : Window
{
    private readonly TherapistMonthlyService _service;
    private readonly TherapistMonthlyRowDto _row;
    /// <summary>
    /// Null means a new payout is being recorded; otherwise this payout's months are being changed
    /// and its total must stay the same.
    /// </summary>
    private readonly TherapistMonthlyPayoutDto? _payout;
    private readonly StackPanel _body = new(), _allocations = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// One tuple per month entry. Amount and Replacement are both kept, but only one is shown,
    /// depending on whether the original amount is negative.
    /// </summary>
    private readonly List<(ComboBox Year,ComboBox Month,MoneyBox Amount,TextBox Replacement)> _entries = [];
    private readonly PersianDatePicker _date = new() { SelectedDate = ClinicClock.Today, MaxDate = ClinicClock.Today };
    private readonly ComboBox _method = new() { SelectedIndex = 0 };
    private readonly TextBox _reference = new() { MaxLength = 100 };
    /// <summary>
    /// _request and _fingerprint let a retry reuse the same request id as long as the payment
    /// details have not changed.
    /// </summary>
    private Guid? _request;
    private string? _fingerprint;
    private bool _busy;
    /// <summary>
    /// When set, its keys are "yyyy-MM" strings with zero padding, and they limit which years and
    /// months can be picked.
    /// </summary>
    private readonly IReadOnlyDictionary<string, decimal>? _owedMonths;
    public TherapistMonthlyPayoutDialog(TherapistMonthlyService service, string month,
        TherapistMonthlyRowDto row, TherapistMonthlyPayoutDto? payout = null,
        IReadOnlyDictionary<string, decimal>? owedMonths = null)
    {
        _service = service; _row = row; _payout = payout; _owedMonths = owedMonths;
        Title = (payout is null ? "ثبت واریز" : "اصلاح ماه‌های واریز") + " · " + row.Name;
        Width = 620; Height = 670; MinWidth = 480; MinHeight = 420;
        FlowDirection = FlowDirection.RightToLeft; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = Title, FontSize = 19, FontWeight = FontWeights.SemiBold });
        header.Children.Add(_status);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        _body.Children.Add(new TextBlock
        {
            Text = payout is null
                ? "این واریز بابت کدام ماه است؟ برای پرداخت چند ماه، ماه دیگری اضافه کنید."
                : "فقط انتساب به ماه‌های بدهی اصلاح می‌شود. مبلغ و تاریخ واقعی واریز حفظ می‌شوند.",
            TextWrapping = TextWrapping.Wrap
        });
        _body.Children.Add(_allocations);
        // Without existing allocations, the first entry uses the given month, or the first owed
        // month when the given month is not owed. Its amount is the smaller of the two balances,
        // floored at zero. For example, balances of 500 and 300 give 300, and -40 and 300 give 0.
        if (payout?.MonthlyAllocations is not null)
            foreach (var a in payout.MonthlyAllocations) AddEntry(a.Key, a.Value);
        else AddEntry(owedMonths is not null && !owedMonths.ContainsKey(month)
            ? owedMonths.Keys.First() : month,
            payout?.Amount ?? Math.Max(0m, Math.Min(row.Balance, row.OverallBalance)));
        _body.Children.Add(Action("افزودن ماه دیگر", () =>
        {
            // The number of entries is capped at 120.
            if (_entries.Count < 120)
            {
                // Taking day 1 of the last entry's month and stepping back one day gives the month
                // before it. For example, month 1 of 1403 becomes month 12 of 1402.
                var last = _entries[^1];
                AddEntry(MonthlySettlementAllocation.MonthKey(JalaliDate.FromParts(
                    (int)last.Year.SelectedValue!, (int)((ComboBoxItem)last.Month.SelectedItem).Tag!, 1).AddDays(-1)), 0);
            }
            return Task.CompletedTask;
        }));
        if (payout is null)
        {
            Label("تاریخ واقعی واریز"); _body.Children.Add(_date);
            foreach (var m in new[] { ("transfer", "حواله"), ("card", "کارت به کارت"),
                ("cash", "نقدی"), ("pos", "کارتخوان"), ("check", "چک") })
                _method.Items.Add(new ComboBoxItem { Tag = m.Item1, Content = m.Item2 });
            Label("روش واریز"); _body.Children.Add(_method);
            Label("شماره پیگیری"); _body.Children.Add(_reference);
        }
        else Label($"واریز اصلی: {OriginalAmount:N0} تومان · {PersianCalendarHelper.FormatShortDate(payout.PaidAt)}");
        _body.Children.Add(Action(payout is null ? "تأیید ثبت واریز" : "ذخیره تقسیم ماهانه", SaveAsync));
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }
    /// <summary>
    /// Uses the sum of the allocations if there are any, then the payout amount, then 0 for a new
    /// payout.
    /// </summary>
    private decimal OriginalAmount => _payout?.MonthlyAllocations?.Sum(v => (decimal)v.Value) ?? _payout?.Amount ?? 0m;
    private void Label(string text) => _body.Children.Add(new TextBlock
        { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) });
    private Button Action(string text, Func<Task> work)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 8, 0, 8) };
        // Clicks are ignored while a save is running.
        b.Click += async (_, _) => { if (!_busy) await work(); };
        return b;
    }
    private void AddEntry(string key, decimal value)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = "ماه بدهی و مبلغ سهم این ماه" });
        // If the requested month is not owed, the first owed month not already used by another
        // entry is taken instead. When every owed month is used, no entry is added.
        if (_owedMonths is not null && !_owedMonths.ContainsKey(key))
        {
            var used = _entries.Select(e => FormattableString.Invariant($"{(int)e.Year.SelectedValue!:0000}-{((ComboBoxItem)e.Month.SelectedItem).Tag!:00}"));
            key = _owedMonths.Keys.FirstOrDefault(m => !used.Contains(m)) ?? "";
            if (key.Length == 0) return;
        }
        var year = new ComboBox { Width = 95, SelectedValuePath = "Tag" };
        // Without owed months, the year list offers years 1000 through 1999.
        foreach (var y in _owedMonths?.Keys.Select(k => int.Parse(k[..4])).Distinct()
            ?? Enumerable.Range(1000, 1000))
            year.Items.Add(new ComboBoxItem { Content = PersianCalendarHelper.ToPersianDigits(y.ToString()), Tag = y });
        var month = new ComboBox { Width = 140 };
        // Choosing a year refills the month list, with only owed months when they are known, and
        // selects the first month.
        year.SelectionChanged += (_, _) => { if (year.SelectedValue is int y) { month.Items.Clear();
            for (var m = 1; m <= 12; m++) if (_owedMonths is null || _owedMonths.ContainsKey(FormattableString.Invariant($"{y:0000}-{m:00}")))
            month.Items.Add(new ComboBoxItem { Content = JalaliDate.MonthName(m), Tag = m }); month.SelectedIndex = 0; } };
        // Setting the year triggers the handler above, so the month list already exists when the
        // matching month is selected on the next line.
        var (jy, jm, _) = JalaliDate.ToParts(MonthlySettlementAllocation.Bounds(key).Start); year.SelectedValue = jy;
        month.SelectedItem = month.Items.Cast<ComboBoxItem>().Single(m => (int)m.Tag! == jm);
        row.Children.Add(month); row.Children.Add(year); panel.Children.Add(row);
        var amount = new MoneyBox { Amount = value, Margin = new Thickness(0, 6, 0, 6) };
        var replacement = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture), Margin = new Thickness(0, 6, 0, 6) };
        // A negative original amount is edited as signed text in a plain box. Otherwise a MoneyBox
        // is shown.
        panel.Children.Add(OriginalAmount < 0 ? replacement : amount);
        _entries.Add((year, month, amount, replacement));
        panel.Children.Add(Action("حذف این ماه", () =>
        {
            // At least one entry always remains. The entry to remove is found by its year ComboBox
            // instance.
            if (_entries.Count > 1) { _entries.RemoveAll(e => ReferenceEquals(e.Year, year));
                _allocations.Children.Remove(panel); }
            return Task.CompletedTask;
        }));
        _allocations.Children.Add(panel);
    }
    private async Task SaveAsync()
    {
        // Each validation failure writes a message to _status and returns without calling the
        // service.
        if (_busy) return;
        var allocations = new List<object>();
        var seen = new HashSet<string>();
        decimal total = 0;
        foreach (var entry in _entries)
        {
            var key = FormattableString.Invariant($"{(int)entry.Year.SelectedValue!:0000}-{((ComboBoxItem)entry.Month.SelectedItem).Tag!:00}");
            var amount = entry.Amount.Amount;
            // For a negative original amount, the typed text is converted from Persian to English
            // digits and parsed, and a leading sign is allowed.
            if (OriginalAmount < 0 && !decimal.TryParse(PersianCalendarHelper.ToEnglishDigits(entry.Replacement.Text),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount))
                { _status.Text = "مبلغ معتبر نیست."; return; }
            // Each entry is rejected if its month repeats, its amount is zero or fractional, or
            // its absolute value is above one trillion. Negative amounts are accepted only when
            // reallocating.
            if (!seen.Add(key) || amount == 0 || amount != decimal.Truncate(amount) ||
                Math.Abs(amount) > 1_000_000_000_000m || (_payout is null && amount < 0))
            { _status.Text = "ماه‌ها و مبالغ معتبر و بدون تکرار وارد شوند."; return; }
            total += amount; allocations.Add(new { Month = key, Amount = (long)amount });
        }
        // A reallocation has to add up exactly to the original total. For example, an original
        // total of 900 split as 400 and 500 passes, but 400 and 400 fails.
        if (_payout is not null && total != OriginalAmount)
        { _status.Text = "جمع تقسیم ماهانه باید برابر مبلغ واریز اصلی باشد."; return; }
        // A new payout needs a date that is set and not later than today.
        if (_payout is null && (!_date.SelectedDate.HasValue || _date.SelectedDate > ClinicClock.Today))
        { _status.Text = "تاریخ واقعی واریز معتبر نیست."; return; }
        // Disabling the body and setting _busy blocks edits, button clicks and closing until the
        // call finishes.
        _busy = true; _body.IsEnabled = false;
        try
        {
            if (_payout is not null)
                await _service.ReallocateAsync(_payout.Id, new { Version = _payout.Version, Allocations = allocations });
            else
            {
                var date = WireDate.ToWireDate(_date.SelectedDate!.Value);
                var method = (_method.SelectedItem as ComboBoxItem)?.Tag as string ?? "transfer";
                var reference = string.IsNullOrWhiteSpace(_reference.Text) ? null : _reference.Text.Trim();
                // The fingerprint covers every field that is sent except the request id.
                var fingerprint = JsonSerializer.Serialize(new { Therapist = _row.TherapistId, Date = date, Method = method,
                    Reference = reference, Allocations = allocations });
                // A new request id is created only when the details differ from the last attempt.
                // A retry after a failed call therefore sends the same id.
                if (_fingerprint != fingerprint) { _fingerprint = fingerprint; _request = Guid.NewGuid(); }
                await _service.PayAsync(new { RequestId = _request, TherapistId = _row.TherapistId,
                    Date = date, Method = method, Reference = reference, Allocations = allocations });
                // After a successful payment the id is cleared, so the next payment gets a fresh
                // one.
                _request = null; _fingerprint = null;
            }
            // _busy is cleared before DialogResult is set, because setting DialogResult closes the
            // window, and the Closing handler would cancel that while _busy is true.
            _busy = false; DialogResult = true;
        }
        catch (Exception ex) { _status.Text = UserFacingError.Safe(ex, "ثبت واریز ناموفق بود؛ وضعیت را تازه کنید."); }
        finally { _busy = false; _body.IsEnabled = true; }
    }
}
