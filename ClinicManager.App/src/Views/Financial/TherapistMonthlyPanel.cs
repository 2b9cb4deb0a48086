/*
 * Shows one Jalali month's clinic finances and per-therapist settlement in a right-to-left WPF
 * control that builds its whole layout in code. The year and month combo boxes produce the
 * "yyyy-MM" key that every service call uses. RefreshAsync fetches the server report and the
 * financial month, then rebuilds the summary grid, the month-close area, the status line and one
 * card per therapist. If that fails, it falls back to a local-only share report shown read-only. A
 * shared _busy flag stops buttons and refreshes from overlapping, and the payout and cancellation
 * dialogs call RefreshAsync again after they close.
 */
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;
using ClinicManager.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfBorder = System.Windows.Controls.Border;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;

namespace ClinicManager.App.Views.Financial;

public sealed class TherapistMonthlyPanel : System.Windows.Controls.UserControl
{
    private readonly TherapistMonthlyService _service;
    /// <summary>
    /// Container for everything below the toolbar: the summary grid, notes, the close area and the
    /// therapist cards. The caller clears it before each rebuild.
    /// </summary>
    private readonly System.Windows.Controls.StackPanel _rows = new();
    private readonly System.Windows.Controls.TextBlock _status = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    /// <summary>
    /// The year items carry the numeric year in Tag, and SelectedValuePath is Tag, so SelectedValue
    /// is an int. The month's SelectedIndex runs 0–11 for months 1–12.
    /// </summary>
    private readonly WpfComboBox _year = new() { Width = 95, SelectedValuePath = "Tag" }, _month = new() { Width = 125 };
    /// <summary>
    /// Reentrancy guard shared by RefreshAsync, the close-month action and every button made by
    /// Action.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Time of the last fully successful server fetch, quoted in the error text when a later fetch
    /// fails.
    /// </summary>
    private DateTime? _lastReceived;

    public TherapistMonthlyPanel(TherapistMonthlyService service)
    {
        _service = service;
        FlowDirection = System.Windows.FlowDirection.RightToLeft;
        var root = new System.Windows.Controls.DockPanel();
        var top = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        top.Children.Add(new System.Windows.Controls.TextBlock { Text = "مالی ماهانه", FontSize = 19, FontWeight = System.Windows.FontWeights.SemiBold });
        top.Children.Add(new System.Windows.Controls.TextBlock { Text = "ثبت واریز و بستن ماه فقط آنلاین است. با قطع اینترنت، کارکرد و اصلاحیه‌های همگام‌شده همین دستگاه دیده می‌شوند.", TextWrapping = System.Windows.TextWrapping.Wrap });
        top.Children.Add(new System.Windows.Controls.TextBlock { Text = "سهم قابل پرداخت از دریافت‌های واقعی باقی‌مانده محاسبه می‌شود. ماه بدهی و تاریخ واریز جدا هستند.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 10) });
        top.Children.Add(new Controls.FinanceHintBar { Screen = "settlement", Margin = new System.Windows.Thickness(0, 0, 0, 10) });
        var controls = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Offers Jalali years 1000 to 1999 with Persian-digit labels; Tag keeps the plain int that
        // Month reads back.
        for (var year = 1000; year <= 1999; year++) _year.Items.Add(new WpfComboBoxItem { Content = PersianCalendarHelper.ToPersianDigits(year.ToString()), Tag = year });
        for (var m = 1; m <= 12; m++) _month.Items.Add(new WpfComboBoxItem { Content = JalaliDate.MonthName(m), Tag = m });
        // Starts on the clinic clock's current Jalali month, using the same year/index mapping as
        // the navigation buttons.
        var today = JalaliDate.ToParts(ClinicClock.Today);
        _year.SelectedValue = today.Year;
        _month.SelectedIndex = today.Month - 1;
        controls.Children.Add(_month);
        controls.Children.Add(_year);
        // Stepping one day before the selected month's Start yields a date whose Jalali parts give
        // the previous month, year change included.
        controls.Children.Add(Action("ماه قبل", async () => { var first = MonthlySettlementAllocation.Bounds(Month).Start; var previous = JalaliDate.ToParts(first.AddDays(-1)); _year.SelectedValue = previous.Year; _month.SelectedIndex = previous.Month - 1; await RefreshAsync(); }));
        // Stepping one day past EndExclusive yields a date in the following month, and its parts
        // reselect both combo boxes.
        controls.Children.Add(Action("ماه بعد", async () => { var last = MonthlySettlementAllocation.Bounds(Month).EndExclusive; var next = JalaliDate.ToParts(last.AddDays(1)); _year.SelectedValue = next.Year; _month.SelectedIndex = next.Month - 1; await RefreshAsync(); }));
        controls.Children.Add(Action("ماه جاری", async () => { var now = JalaliDate.ToParts(ClinicClock.Today); _year.SelectedValue = now.Year; _month.SelectedIndex = now.Month - 1; await RefreshAsync(); }));
        controls.Children.Add(Action("نمایش گزارش", RefreshAsync));
        top.Children.Add(controls);
        top.Children.Add(_status);
        root.Children.Add(top);
        root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = _rows, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        Content = root;
        // Fetches the report each time the control is loaded, not only once at construction.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Builds the month key from the combo boxes with invariant formatting, so digits stay ASCII.
    /// For example, year 1403 with index 4 gives "1403-05".
    /// </summary>
    public string Month => FormattableString.Invariant($"{(int)_year.SelectedValue:0000}-{_month.SelectedIndex + 1:00}");

    /// <summary>
    /// Makes a toolbar-style button. A click is ignored while _busy is set, so a refresh or close
    /// in progress cannot be started again.
    /// </summary>
    private WpfButton Action(string text, Func<Task> work)
    {
        var button = new WpfButton { Content = text, Padding = new System.Windows.Thickness(12, 7, 12, 7), Margin = new System.Windows.Thickness(5) };
        button.Click += async (_, _) => { if (!_busy) await work(); };
        return button;
    }

    /// <summary>
    /// Formats an amount in whole units (N0, current culture grouping) with Persian digits and a
    /// toman suffix. Null gives a fixed message instead of an amount.
    /// </summary>
    internal static string Money(decimal? value)
    {
        if (value is null) return "مبلغ زمان بستن در دسترس نیست";
        return PersianCalendarHelper.ToPersianDigits(value.Value.ToString("N0")) + " تومان";
    }

    /// <summary>
    /// Renders a label followed by a signed amount. The amount block is forced left-to-right so the
    /// sign stays before the digits inside this right-to-left control.
    /// </summary>
    private static System.Windows.Controls.WrapPanel AdjustmentLine(string label, decimal amount)
    {
        var panel = new System.Windows.Controls.WrapPanel
        {
            Children = { new System.Windows.Controls.TextBlock { Text = label, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 8, 0) } }
        };
        var ltr = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        ltr.Children.Add(new System.Windows.Controls.TextBlock { Text = AdjustmentAmount(amount), FlowDirection = System.Windows.FlowDirection.LeftToRight });
        ltr.Children.Add(new System.Windows.Controls.TextBlock { Text = " تومان" });
        panel.Children.Add(ltr);
        return panel;
    }

    /// <summary>
    /// Same output as AdjustmentAmount.
    /// </summary>
    internal static string AdjustmentMoney(decimal value)
        => AdjustmentAmount(value);

    /// <summary>
    /// Formats the absolute value with invariant grouping, swaps commas for the Arabic thousands
    /// separator and converts the digits. It then prefixes "−" for negatives, "+" for positives and
    /// nothing for zero. For example, -1500 becomes "−" followed by 1٬500 in Persian digits.
    /// </summary>
    internal static string AdjustmentAmount(decimal value)
    {
        var amount = PersianCalendarHelper.ToPersianDigits(Math.Abs(value)
            .ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', '٬'));
        return (value < 0 ? "−" : value > 0 ? "+" : "") + amount;
    }

    public async Task RefreshAsync()
    {
        // A refresh already running wins, and this call returns without doing anything.
        if (_busy) return;
        _busy = true; IsEnabled = false; _status.Text = "در حال دریافت گزارش…";
        try
        {
            // Both fetches must succeed before the old content is cleared, so a failure here
            // leaves the catch block to decide what is shown.
            var report = await _service.ReportAsync(Month);
            var finance = await _service.FinancialMonthAsync(Month);
            _rows.Children.Clear();
            _lastReceived = ClinicClock.Now;
            var columns = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(10) };
            // A three-column grid: row 0 holds the headers, and rows 1–4 hold the category rows
            // defined below.
            for (var c = 0; c < 3; c++) columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            string[] headers = ["عنوان", "مال این ماه", "پرداخت‌شده در این ماه"];
            columns.RowDefinitions.Add(new());
            for (var c = 0; c < headers.Length; c++) Cell(headers[c], 0, c);
            (string Title, string EarnedKey, string CashKey)[] rows =
            [
                ("درآمد", "income", "income"),
                ("هزینه‌ها", "expenses", "total_expenses"),
                ("حقوق پرسنل", "salaries", "salaries"),
                ("سهم درمانگران", "therapist_share", "settlements")
            ];
            // Each category reads its earned figure and its cash figure under separate keys,
            // because some names differ between the two dictionaries (for example "expenses" vs
            // "total_expenses"). A missing key falls back to the dictionary's default value.
            for (var r = 0; r < rows.Length; r++)
            {
                columns.RowDefinitions.Add(new());
                Cell(rows[r].Title, r + 1, 0);
                Cell(Money(finance.Earned.GetValueOrDefault(rows[r].EarnedKey)), r + 1, 1);
                Cell(Money(finance.Cash.GetValueOrDefault(rows[r].CashKey)), r + 1, 2);
            }
            _rows.Children.Add(columns);
            _rows.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "حقوق متعلق به ماه، پرداخت‌شده: " + Money(finance.Earned.GetValueOrDefault("salaries_paid"))
                    + " · مانده: " + Money(finance.Earned.GetValueOrDefault("salaries_remaining")),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            // A closed month shows its stored close snapshot and adjustments. An open month
            // instead offers a note box and a close action.
            if (finance.Close is { } close)
            {
                // The outstanding debt comes from the snapshot's "outstanding_debt" entry and
                // falls back to 0 when absent.
                var debt = close.Snapshot.TryGetValue("outstanding_debt", out var value) ? value.GetDecimal() : 0m;
                _rows.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"بسته‌شده در {PersianCalendarHelper.FormatShortDate(close.ClosedAt)} · تغییر درآمد متعلق به ماه نسبت به بستن: {Money(close.IncomeAdjustment)} · تغییر دریافت نقدی نسبت به بستن: {Money(close.CashIncomeAdjustment)} · مانده بدهی در زمان بستن: {Money(debt)} · {close.Note}",
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
            }
            else
            {
                var note = new System.Windows.Controls.TextBox { MaxLength = 2000 };
                var closePanel = new System.Windows.Controls.StackPanel();
                closePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "یادداشت ماه (اختیاری)" });
                closePanel.Children.Add(note);
                closePanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "پس از بستن، گزارش این لحظه نگه داشته می‌شود و ثبت یا تغییر پرداخت و هزینه در تاریخ‌های این ماه ممکن نیست. بدهی مراجع باقی می‌ماند و می‌توان آن را در تاریخ تازه دریافت کرد.",
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                closePanel.Children.Add(Action("بستن ماه", async () =>
                {
                    // Sets the guard manually, because this action runs inside a card rather than
                    // through RefreshAsync's own guard.
                    _busy = true; IsEnabled = false;
                    // The finally block clears _busy before the refresh below, since RefreshAsync
                    // returns immediately while _busy is true. On failure the error is shown and
                    // no refresh follows.
                    try { await _service.CloseMonthAsync(Month, note.Text); } catch (Exception ex) { _status.Text = UserFacingError.Safe(ex, "بستن ماه ناموفق بود."); return; } finally { _busy = false; IsEnabled = true; }
                    await RefreshAsync();
                }));
                _rows.Children.Add(new System.Windows.Controls.Expander { Header = "یادداشت / بستن ماه (اختیاری)", Content = closePanel });
            }

            // The status line totals come from the report, while the grid above comes from the
            // financial-month data.
            _status.Text = $"سهم درمانگران: {Money(report.Totals.GetValueOrDefault("therapist_share"))} · سهم کلینیک: {Money(report.Totals.GetValueOrDefault("clinic_share"))} · مانده این ماه: {Money(report.Totals.GetValueOrDefault("balance"))}";
            if (_service.MirrorRefreshPending)
                _status.Text += " · تغییر واریز در سرور ثبت شد؛ تازه‌سازی گزارش‌های محلی منتظر همگام‌سازی است.";
            // Server data is editable, so each card gets its pay button.
            RenderTherapists(report.Rows, readOnly: false);

            // Local function that places one wrapped text cell into the grid's given row and
            // column. It can be called above because local functions are usable before their
            // declaration.
            void Cell(string text, int row, int column)
            {
                var cell = new System.Windows.Controls.TextBlock { Text = text, Margin = new System.Windows.Thickness(6), TextWrapping = System.Windows.TextWrapping.Wrap };
                System.Windows.Controls.Grid.SetRow(cell, row); System.Windows.Controls.Grid.SetColumn(cell, column);
                columns.Children.Add(cell);
            }
        }
        catch (Exception ex)
        {
            // Any rows added before the failure are dropped so partial server output is not shown.
            _rows.Children.Clear();
            _status.Text = UserFacingError.Safe(ex, "دریافت گزارش ناموفق بود.")
                + (_lastReceived is { } received
                    ? $" آخرین دریافت موفق: {PersianCalendarHelper.FormatShortDate(received)} {received:HH:mm}. گزارش تازه با اتصال اینترنت دریافت می‌شود."
                    : " این گزارش با اتصال اینترنت دریافت می‌شود.");
            try
            {
                // Fallback: reads this device's own synced data for the same month without
                // contacting the server.
                var local = await _service.ShareReportAsync(Month, null, null, null, null, localOnly: true);
                // Once local data loads, this replaces the error text with a message saying the
                // view is based on local device data.
                _status.Text = "مبنای گزارش: داده محلی دستگاه. گزارش تازه سرور با اتصال اینترنت دریافت می‌شود.";
                if (local.HasPendingCorrections) _status.Text += " · اصلاحیه در انتظار تأیید سرور";
                if (local.Report.Confirmation == "blocked") _status.Text += " · تغییر مالی نگه داشته یا رد شده است.";
                // Only "share_journal" entries become adjustments, grouped by therapist. The
                // lookup returns an empty sequence for a therapist with none.
                var entries = local.Report.Adjustments.Where(a => a.Kind == "share_journal").ToLookup(a => a.TherapistId);
                // Maps local rows into the server row shape so RenderTherapists can be reused. A
                // null paid amount or balance becomes 0, and missing months become empty strings,
                // which MonthLabel shows as unknown.
                RenderTherapists(local.Report.Rows.Select(row => new TherapistMonthlyRowDto
                {
                    TherapistId = row.TherapistId,
                    Name = row.Name,
                    IsActive = row.IsActive,
                    SessionCount = row.SessionCount,
                    TotalRevenue = row.TotalRevenue,
                    ClinicShare = row.ClinicShare,
                    TherapistShare = row.TherapistShare,
                    PaidAmount = row.PaidAmount ?? 0m,
                    Balance = row.Balance ?? 0m,
                    OverallBalance = row.OverallBalance,
                    ContractRates = row.ContractRates,
                    AdjustmentTotal = row.JournalAdjustmentTotal,
                    AdjustedTherapistShare = row.AdjustedTherapistShare,
                    Adjustments = entries[row.TherapistId].Select(entry => new MonthlyShareAdjustmentDto
                    {
                        Reason = entry.Notes,
                        Amount = entry.Amount ?? 0m,
                        EarningMonth = entry.EarningMonth ?? "",
                        SettlementMonth = entry.SettlementMonth ?? ""
                    }).ToList()
                }).ToList(), readOnly: true);
            }
            catch (Exception localEx) { _status.Text += " · " + UserFacingError.Safe(localEx, "اصلاحیه‌های دستگاه در دسترس نیست."); }
        }
        finally { _busy = false; IsEnabled = true; }
    }

    /// <summary>
    /// Non-breaking spaces keep each "month of work"/"month of settlement" phrase on one line when
    /// the caption wraps.
    /// </summary>
    private static string AdjustmentCaption(string reason, string earning, string settlement)
        => $"{reason} · ماه\u00A0کارکرد\u00A0{MonthLabel(earning)} · ماه\u00A0تسویه\u00A0{MonthLabel(settlement)}";

    /// <summary>
    /// Parses a "yyyy-MM" key into the month name and Persian-digit year. For example, "1403-05"
    /// gives the fifth month's name and ۱۴۰۳. A malformed key, year ≤ 0 or month outside 1–12
    /// returns the "unknown" text.
    /// </summary>
    internal static string MonthLabel(string key)
    {
        var parts = key.Split('-');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var year)
            || year <= 0 || !int.TryParse(parts[1], out var month) || month is < 1 or > 12)
            return "نامشخص";
        return JalaliDate.MonthName(month) + "\u00A0" + PersianCalendarHelper.ToPersianDigits(year);
    }

    /// <summary>
    /// Appends one bordered card per therapist to _rows. It does not clear _rows, so callers clear
    /// it first.
    /// </summary>
    private void RenderTherapists(IReadOnlyList<TherapistMonthlyRowDto> rows, bool readOnly)
    {
        foreach (var row in rows)
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = row.Name + (row.IsActive ? "" : " · غیرفعال"), FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"جلسات تکمیل‌شده: {PersianCalendarHelper.ToPersianDigits(row.SessionCount.ToString())} · دریافت مربوط به ماه: {Money(row.TotalRevenue)}", TextWrapping = System.Windows.TextWrapping.Wrap });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"سهم درمانگر: {Money(row.TherapistShare)} · سهم کلینیک: {Money(row.ClinicShare)} · پرداخت‌شده: {Money(row.PaidAmount)} · مانده ماه: {Money(row.Balance)} · مانده کل: {Money(row.OverallBalance)}", TextWrapping = System.Windows.TextWrapping.Wrap });
            PeriodContractRates.Render(panel, row.ContractRates);
            // The adjusted-share line and the expanded adjustment list appear only for therapists
            // with at least one adjustment.
            if (row.Adjustments.Count > 0)
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "سهم قابل تسویه پس از اصلاحیه: " + Money(row.AdjustedTherapistShare),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                var adjustmentPanel = new System.Windows.Controls.StackPanel();
                foreach (var adjustment in row.Adjustments)
                    adjustmentPanel.Children.Add(AdjustmentLine(AdjustmentCaption(
                        adjustment.Reason, adjustment.EarningMonth, adjustment.SettlementMonth),
                        adjustment.Amount));
                panel.Children.Add(new System.Windows.Controls.Expander
                {
                    Header = AdjustmentLine("اصلاحیه", row.AdjustmentTotal),
                    Content = adjustmentPanel,
                    IsExpanded = true
                });
            }
            // Read-only (local) data gets no pay button. Server rows still disable it when CanPay
            // is false.
            if (!readOnly)
            {
                var pay = Action("ثبت واریز", () => EditAsync(row));
                pay.IsEnabled = row.CanPay;
                panel.Children.Add(pay);
            }
            // Each payout without assigned months gets its own button that opens the payout dialog
            // for that payout. Each foreach iteration captures its own payout.
            foreach (var payout in row.UnallocatedPayouts)
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"واریز قبلی {Money(payout.Amount)} در {PersianCalendarHelper.FormatShortDate(payout.PaidAt)}: ماه‌های بدهی مشخص نیست.", TextWrapping = System.Windows.TextWrapping.Wrap });
                panel.Children.Add(Action("تعیین ماه‌های واریز", () => EditAsync(row, payout)));
            }
            var receiptPanel = new System.Windows.Controls.StackPanel();
            foreach (var payout in row.Payouts)
            {
                receiptPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{Money(payout.Amount)} · تاریخ واقعی واریز: {PersianCalendarHelper.FormatShortDate(payout.PaidAt)} · پیگیری: {payout.ReferenceNumber}",
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                receiptPanel.Children.Add(Action("اصلاح ماه‌های واریز", () => EditAsync(row, payout)));
                // The cancel button appears only when the payout allows cancelling its
                // registration.
                if (payout.CanCancelRegistration)
                    receiptPanel.Children.Add(Action("لغو ثبت واریز", () => CancelAsync(row, payout)));
            }
            // The payouts expander is added only when there is at least one payout to list.
            if (row.Payouts.Count > 0)
                panel.Children.Add(new System.Windows.Controls.Expander
                {
                    Header = "واریزهای مربوط به ماه",
                    Content = receiptPanel
                });
            // A cancelled entry shows its original cash amount when available, otherwise its share
            // amount, next to this month's share.
            if (row.CancelledPayouts.Count > 0)
            {
                var cancelled = new System.Windows.Controls.StackPanel();
                foreach (var payout in row.CancelledPayouts)
                    cancelled.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = $"لغو ثبت شده · مبلغ اصلی: {Money(payout.CashAmount ?? payout.Amount)} · سهم این ماه: {Money(payout.Amount)} · تاریخ واقعی واریز: {PersianCalendarHelper.FormatShortDate(payout.PaidAt)} · پیگیری: {payout.ReferenceNumber}",
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    });
                panel.Children.Add(new System.Windows.Controls.Expander { Header = "ثبت‌های لغو شده", Content = cancelled });
            }
            var card = new WpfBorder { Child = panel, CornerRadius = new System.Windows.CornerRadius(12), BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 8, 0, 4) };
            // Resource references rather than fixed brushes let the card follow theme resources
            // that change at runtime.
            card.SetResourceReference(WpfBorder.BorderBrushProperty, "BorderBrush");
            card.SetResourceReference(WpfBorder.BackgroundProperty, "CardBrush");
            _rows.Children.Add(card);
        }
        // An empty list still yields a visible message rather than a blank area.
        if (rows.Count == 0) _rows.Children.Add(new System.Windows.Controls.TextBlock { Text = "درمانگری در این ماه وجود ندارد." });
    }

    /// <summary>
    /// With no payout, this registers a new payment and first loads the therapist's owed months as
    /// month→balance. With a payout, it edits that payout's month assignment and passes owed as
    /// null.
    /// </summary>
    private async Task EditAsync(TherapistMonthlyRowDto row, TherapistMonthlyPayoutDto? payout = null)
    {
        Dictionary<string, decimal>? owed = null;
        if (payout is null)
        {
            try
            {
                // Duplicate month keys would make ToDictionary throw here, and that is reported as
                // the same fetch failure.
                owed = (await _service.OwedMonthsAsync(row.TherapistId)).Months
                    .ToDictionary(m => m.Month, m => m.Balance);
            }
            catch (Exception ex)
            {
                _status.Text = UserFacingError.Safe(ex, "ماه‌های دارای مانده دریافت نشد.");
                return;
            }
            // Stops before opening the dialog when no month has a balance left to pay.
            if (owed.Count == 0) { _status.Text = "ماه دارای مانده‌ای برای واریز وجود ندارد؛ گزارش را تازه کنید."; return; }
        }
        var dialog = new TherapistMonthlyPayoutDialog(_service, Month, row, payout, owed)
        { Owner = System.Windows.Window.GetWindow(this) };
        // The report is refetched only when the dialog returns true.
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    /// <summary>
    /// Refreshes after the dialog closes whatever its result, so the list always reflects the
    /// server state afterwards.
    /// </summary>
    private async Task CancelAsync(TherapistMonthlyRowDto row, TherapistMonthlyPayoutDto payout)
    {
        var dialog = new TherapistMonthlyCancellationDialog(_service, row.Name, payout)
        { Owner = System.Windows.Window.GetWindow(this) };
        dialog.ShowDialog();
        await RefreshAsync();
    }

    /// <summary>
    /// Same steps as the constructor's previous-month button: moves one day before the month start
    /// and reloads.
    /// </summary>
    private async Task OnPreviousMonth()
    {
        var first = MonthlySettlementAllocation.Bounds(Month).Start;
        var previous = JalaliDate.ToParts(first.AddDays(-1));
        _year.SelectedValue = previous.Year;
        _month.SelectedIndex = previous.Month - 1;
        await RefreshAsync();
    }

    /// <summary>
    /// Moves one day past the month's EndExclusive and reloads, mirroring the next-month button.
    /// </summary>
    private async Task OnNextMonth()
    {
        var last = MonthlySettlementAllocation.Bounds(Month).EndExclusive;
        var next = JalaliDate.ToParts(last.AddDays(1));
        _year.SelectedValue = next.Year;
        _month.SelectedIndex = next.Month - 1;
        await RefreshAsync();
    }

    /// <summary>
    /// Jumps back to the clinic clock's current Jalali month and reloads.
    /// </summary>
    private async Task OnCurrentMonth()
    {
        var today = JalaliDate.ToParts(ClinicClock.Today);
        _year.SelectedValue = today.Year;
        _month.SelectedIndex = today.Month - 1;
        await RefreshAsync();
    }

    /// <summary>
    /// Routed-event signature around RefreshAsync. It is async void because WPF event handlers must
    /// return void.
    /// </summary>
    private async void OnRefresh(object sender, System.Windows.RoutedEventArgs e) => await RefreshAsync();
}
