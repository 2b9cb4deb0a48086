/*
 * Builds a right-to-left WPF panel that loads a therapist/clinic share report for either one
 * Jalali month or a custom date range. It renders summary cards, per-therapist cards, paged
 * session details and adjustments, and can export the same report to Excel or print it. Every load
 * goes through TherapistMonthlyService.ShareReportAsync: RefreshAsync starts a new report, while
 * paging, the contract filter, export and print reuse the scope of the report last passed to
 * RenderReport. RenderReport stores that report and its offline and pending-correction flags in
 * fields that the later actions read, so none of those actions does anything until a report has
 * been rendered. Details are paged by the service when the report carries an ItemCount and is not
 * flagged offline-local, and sliced in memory otherwise. A shared _busy flag, together with
 * disabling the whole control, keeps the toolbar, pager and exports from starting overlapping
 * loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using ClinicManager.Api;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Services;
using ClinicManager.Services.Export;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Financial;

public sealed class ShareReportPanel : UserControl
{
    /// <summary>
    /// Page size for session details. It is used both as the service limit and offset step, and as
    /// the in-memory slice size when the service does not page.
    /// </summary>
    const int ItemsPerPage = 25;
    /// <summary>
    /// Zero-based index of the detail page being shown. Service offsets are computed as _detailPage
    /// * ItemsPerPage, so page 2 starts at item 50.
    /// </summary>
    int _detailPage;
    /// <summary>
    /// Therapist filter captured when RefreshAsync runs. Paging and export reuse it so they keep
    /// the scope of the displayed report even if the combo has changed since.
    /// </summary>
    Guid? _appliedTherapistLocalId;
    readonly TherapistMonthlyService _service;
    readonly RadioButton _rbMonth, _rbRange;
    readonly ComboBox _year, _month;
    readonly PersianDatePicker _fromPicker, _toPicker;
    readonly ComboBox _therapistFilter;
    readonly ComboBox _contractFilter;
    readonly TextBlock _status;
    readonly StackPanel _body;
    /// <summary>
    /// Report last rendered. RefreshAsync clears it at the start of each load, so paging,
    /// filtering, export and print do nothing until a load succeeds.
    /// </summary>
    ShareReportDto? _currentReport;
    bool _isOfflineLocal;
    bool _hasPendingCorrections;
    /// <summary>
    /// Set while a service call is in flight. Action buttons and ChangeDetailPageAsync check it so
    /// a second click cannot start a parallel load.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Maps the "all" tag to null so the service receives no contract restriction. Any other tag is
    /// passed through as the contract type.
    /// </summary>
    string? ContractType => SelectedContractFilter == "all" ? null : SelectedContractFilter;

    public ShareReportPanel(TherapistMonthlyService service, bool autoLoad = true)
    {
        _rbMonth = new RadioButton { Content = "ماه شمسی", IsChecked = true, Margin = new Thickness(0, 0, 8, 0) };
        _rbRange = new RadioButton { Content = "بازه دلخواه", Margin = new Thickness(0, 0, 12, 0) };
        _year = new ComboBox { Width = 92, SelectedValuePath = "Tag", Margin = new Thickness(0, 0, 6, 0) };
        _month = new ComboBox { Width = 122, Margin = new Thickness(0, 0, 6, 0) };
        _fromPicker = new PersianDatePicker { Width = 160, Height = 36, Margin = new Thickness(0, 0, 6, 0), ToolTip = "از تاریخ" };
        _toPicker = new PersianDatePicker { Width = 160, Height = 36, Margin = new Thickness(0, 0, 6, 0), ToolTip = "تا تاریخ" };
        _therapistFilter = new ComboBox { Width = 175, SelectedValuePath = "Tag", Margin = new Thickness(0, 0, 6, 0) };
        _contractFilter = new ComboBox { Width = 150, SelectedValuePath = "Tag", Margin = new Thickness(0, 0, 6, 0) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) };
        _body = new StackPanel();
        _service = service;
        FlowDirection = FlowDirection.RightToLeft;
        var root = new DockPanel();
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = "گزارش تفکیک سهم درمانگر و کلینیک", FontSize = 19, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = "مبنای واحد با تسویه ماهانه: ناخالص، تخفیف به تفکیک پرداخت‌کننده، خالص، وصولی، مانده، سهم درمانگر و کلینیک همراه با توضیح محاسبه هر ردیف.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        });
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Year items show Persian digits but keep the integer year in Tag, which SelectedValuePath
        // exposes, so MonthKey can cast SelectedValue to int.
        for (var year = 1390; year <= 1450; year++)
            _year.Items.Add(new ComboBoxItem { Content = year.ToString().ToPersianDigits(), Tag = year });
        // Month items are in calendar order, so SelectedIndex + 1 is the month number used
        // throughout the panel.
        for (var month = 1; month <= 12; month++)
            _month.Items.Add(new ComboBoxItem { Content = JalaliDate.MonthName(month), Tag = month });
        var today = JalaliDate.ToParts(ClinicClock.Today);
        _year.SelectedValue = today.Year;
        _month.SelectedIndex = today.Month - 1;
        // Prefills the range pickers with the current month's bounds, so switching to range mode
        // starts from the same period the month mode shows.
        var bounds = MonthlySettlementAllocation.Bounds(FormattableString.Invariant($"{today.Year:0000}-{today.Month:00}"));
        _fromPicker.SelectedDate = bounds.StartEastern;
        _toPicker.SelectedDate = bounds.EndEastern;
        // Placeholder for "all therapists". Its Tag is not a Guid, so SelectedTherapistLocalId
        // reads it as null. SyncTherapistCombo replaces this list after each render.
        _therapistFilter.Items.Add(new ComboBoxItem { Content = "همه درمانگران", Tag = 0 });
        _therapistFilter.SelectedIndex = 0;
        foreach (var (tag, label) in new[]
        {
            ("all", "همه انواع"), ("percent", "قرارداد درصدی"), ("package", "پکیج"),
            ("co_therapy", "هم‌درمانی"), ("clinic_service", "خدمت کلینیک"), ("psych_test", "آزمون روان‌شناسی")
        })
            _contractFilter.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        _contractFilter.SelectedIndex = 0;
        // A new contract type changes what the service returns in paged mode, so that case
        // refetches page 0. Offline or unpaged reports already hold every item and are re-filtered
        // in RenderReport.
        _contractFilter.SelectionChanged += async (_, _) =>
        {
            _detailPage = 0;
            if (_currentReport is null) return;
            if (!_isOfflineLocal && _currentReport.ItemCount.HasValue)
                await ChangeDetailPageAsync(0);
            else
                RenderReport(_currentReport, _isOfflineLocal, _hasPendingCorrections);
        };
        _rbMonth.Checked += (_, _) => ApplyMode();
        _rbRange.Checked += (_, _) => ApplyMode();
        // Runs once here so the initial visibility of the month and range inputs matches the
        // default checked radio button.
        ApplyMode();
        tools.Children.Add(_rbMonth);
        tools.Children.Add(_rbRange);
        tools.Children.Add(_month);
        tools.Children.Add(_year);
        tools.Children.Add(_fromPicker);
        tools.Children.Add(_toPicker);
        tools.Children.Add(_therapistFilter);
        tools.Children.Add(_contractFilter);
        // Moves to the month before the selected one. The day before the month's start date (from
        // MonthlySettlementAllocation.Bounds) falls in the preceding month, so for month 1 its
        // parts also roll the year back by one.
        tools.Children.Add(Action("ماه قبل", async () =>
        {
            _rbMonth.IsChecked = true;
            var previous = JalaliDate.ToParts(MonthlySettlementAllocation.Bounds(MonthKey).StartEastern.AddDays(-1));
            _year.SelectedValue = previous.Year;
            _month.SelectedIndex = previous.Month - 1;
            await RefreshAsync();
        }));
        tools.Children.Add(Action("نمایش گزارش", RefreshAsync));
        tools.Children.Add(Action("خروجی اکسل", ExportExcelAsync));
        tools.Children.Add(Action("چاپ", PrintReportAsync));
        header.Children.Add(tools);
        header.Children.Add(_status);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // With autoLoad false nothing is fetched on load; a caller can supply a report through the
        // public RenderReport instead.
        if (autoLoad) Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Builds the "yyyy-MM" key from the combos using invariant formatting so the digits stay
    /// ASCII. For example, year 1403 with month index 6 gives "1403-07".
    /// </summary>
    public string MonthKey => FormattableString.Invariant($"{(int)_year.SelectedValue:0000}-{_month.SelectedIndex + 1:00}");
    /// <summary>
    /// Only items built by SyncTherapistCombo carry a Guid Tag. The placeholder item yields null,
    /// which the service call treats as no therapist filter.
    /// </summary>
    Guid? SelectedTherapistLocalId => (_therapistFilter.SelectedItem as ComboBoxItem)?.Tag is Guid id ? id : null;
    string SelectedContractFilter => (_contractFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";

    /// <summary>
    /// Wraps a toolbar or pager command. Clicks are ignored while _busy, so commands never overlap
    /// a running load.
    /// </summary>
    Button Action(string text, Func<Task> work)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(4) };
        button.Click += async (_, _) => { if (!_busy) await work(); };
        return button;
    }

    /// <summary>
    /// Null renders as a dash. A value is formatted with N0 (no decimals, current-culture
    /// grouping), converted to Persian digits, and given the currency suffix.
    /// </summary>
    static string Money(decimal? value) => value.HasValue ? value.Value.ToString("N0").ToPersianDigits() + " تومان" : "—";

    /// <summary>
    /// Loads page 0 of a fresh report for the selected month or range. On a validation failure or
    /// exception it clears the body and shows the message, leaving _currentReport null.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        _currentReport = null;
        IsEnabled = false;
        _status.Text = "در حال محاسبه تفکیک سهم‌ها…";
        try
        {
            // Captured before the call so later pages and exports request the same therapist as
            // this report.
            _appliedTherapistLocalId = SelectedTherapistLocalId;
            LocalShareReportService.ReportLoadResult result;
            if (_rbMonth.IsChecked == true)
            {
                result = await _service.ShareReportAsync(MonthKey, null, null, _appliedTherapistLocalId, ContractType, 0, ItemsPerPage, false);
            }
            else
            {
                var from = _fromPicker.SelectedDate;
                var to = _toPicker.SelectedDate;
                // Validate returns a message for an unusable range and null when the range can be
                // loaded. The early return still runs the finally block, which releases _busy.
                var validation = ReportRange.Validate(from, to);
                if (validation is not null)
                {
                    _body.Children.Clear();
                    _status.Text = validation;
                    return;
                }
                result = await _service.ShareReportAsync(null, from, to, _appliedTherapistLocalId, ContractType, 0, ItemsPerPage, false);
            }
            // A new report always starts at the first detail page, whatever page the previous
            // report showed.
            _detailPage = 0;
            RenderReport(result.Report, result.IsOfflineLocal, result.HasPendingCorrections);
        }
        catch (Exception ex)
        {
            _body.Children.Clear();
            _status.Text = UserFacingError.Safe(ex, "دریافت گزارش تفکیک سهم ناموفق بود.");
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Re-requests the scope of an already loaded report. Month reports send only the month key,
    /// and range reports send only the dates. The offset is page * ItemsPerPage, and a null limit
    /// asks for every item, which export uses.
    /// </summary>
    Task<ClinicManager.Services.LocalShareReportService.ReportLoadResult> ReadCurrentScopeAsync(ShareReportDto report, int page, int? limit) =>
        _service.ShareReportAsync(report.Month, report.Month is null ? report.FromDate : null, report.Month is null ? report.ToDate : null,
            _appliedTherapistLocalId, ContractType, page * ItemsPerPage, limit, false);

    /// <summary>
    /// Offline-local or unpaged reports already contain all items, so this only re-renders with the
    /// new page index. Otherwise it fetches the requested page from the service.
    /// </summary>
    async Task ChangeDetailPageAsync(int page)
    {
        if (_busy || _currentReport is not { } current) return;
        if (_isOfflineLocal || current.ItemCount is null)
        {
            _detailPage = page;
            RenderReport(current, _isOfflineLocal, _hasPendingCorrections);
            return;
        }
        _busy = true;
        IsEnabled = false;
        try
        {
            var loaded = await ReadCurrentScopeAsync(current, page, ItemsPerPage);
            // If a later page comes back empty (for example because the item count shrank since
            // the last load), it falls back to page 0 instead of showing an empty page.
            if (!loaded.IsOfflineLocal && page > 0 && loaded.Report.Items.Count == 0)
            {
                page = 0;
                loaded = await ReadCurrentScopeAsync(current, page, ItemsPerPage);
            }
            _detailPage = page;
            RenderReport(loaded.Report, loaded.IsOfflineLocal, loaded.HasPendingCorrections);
        }
        catch (Exception ex)
        {
            _status.Text = UserFacingError.Safe(ex, "دریافت صفحه گزارش ناموفق بود.");
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Stores the report and its flags for later paging, filtering and export, rebuilds the
    /// therapist combo, then rebuilds the entire body from scratch.
    /// </summary>
    public void RenderReport(ShareReportDto report, bool offlineLocal, bool hasPendingCorrections = false)
    {
        _currentReport = report;
        _isOfflineLocal = offlineLocal;
        _hasPendingCorrections = hasPendingCorrections;
        SyncTherapistCombo(report);
        _body.Children.Clear();
        // The status line always shows the report's date span, then appends notes for local data,
        // pending corrections, a blocked confirmation, and missing settlement figures.
        var scope = report.FromDate.FormatShortDate() + " تا " + report.ToDate.FormatShortDate();
        _status.Text = offlineLocal ? "بازه " + scope + " · داده محلی دستگاه" : "بازه " + scope + " · همگام با سرور";
        if (hasPendingCorrections) _status.Text += " · اصلاحیه در انتظار تأیید سرور";
        if (report.Confirmation == "blocked") _status.Text += " · تغییر مالی نگه داشته یا رد شده است. «تغییرات منتظر بررسی» را باز کنید.";
        // Settlement amounts and balances are only available for a full Jalali month, not for a
        // custom range.
        if (!report.SettlementAvailable) _status.Text += " · برای دیدن مبلغ و مانده تسویه، ماه شمسی کامل انتخاب کنید.";
        var totals = report.Totals;
        // Summary cards flow into four columns. The local Cell helper appends one card with a
        // title, a value and an optional hint line.
        var summaryGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 12) };
        void Cell(string title, string val, string? hint = null)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };
            var titleBlock = new TextBlock { Text = title, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(titleBlock);
            panel.Children.Add(new TextBlock { Text = val, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0) });
            if (!string.IsNullOrWhiteSpace(hint))
                panel.Children.Add(new TextBlock { Text = hint, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            var border = new Border { Child = panel, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(4) };
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            summaryGrid.Children.Add(border);
        }
        Cell("جمع ناخالص", Money(totals.Gross));
        Cell("تخفیف کل", Money(totals.DiscountTotal),
            $"هر دو: {Money(totals.DiscountBoth)} · کلینیک: {Money(totals.DiscountClinic)} · درمانگر: {Money(totals.DiscountTherapist)}");
        Cell("خدمات اضافه و اضافه‌وقت", Money(totals.ExtrasTotal + totals.OvertimeTotal));
        Cell("خالص قابل پرداخت", Money(totals.Net));
        Cell("دریافت‌شده واقعی", Money(totals.Received));
        Cell("مانده دریافت‌نشده", Money(totals.Outstanding));
        Cell("سهم درمانگران", Money(totals.TherapistShare));
        Cell("سهم کلینیک", Money(totals.ClinicShare), totals.ServiceIncome > 0
            ? "شامل خدمات ثابت کلینیک: " + Money(totals.ServiceIncome) : null);
        Cell("پرداخت‌شده به درمانگران", Money(totals.PaidAmount));
        Cell("مانده تسویه", Money(totals.Balance));
        // The post-correction settlable share is shown only when at least one adjustment is a
        // share journal entry.
        if (report.Adjustments.Any(a => a.Kind == "share_journal"))
            Cell("سهم قابل تسویه پس از اصلاحیه", Money(totals.AdjustedTherapistShare));
        _body.Children.Add(summaryGrid);

        if (report.UnassignedIncome > 0)
            _body.Children.Add(new TextBlock { Text = "دریافتی بدون تخصیص به درمانگر: " + Money(report.UnassignedIncome), TextWrapping = TextWrapping.Wrap });
        // Each reconciliation item becomes a warning line with its payment id and the reason from
        // the report.
        foreach (var item in report.ReconciliationItems)
            _body.Children.Add(new TextBlock { Text = "دریافت " + item.PaymentId.ToString().ToPersianDigits() + " نیاز به بررسی دارد. " + item.Reason, TextWrapping = TextWrapping.Wrap });

        _body.Children.Add(new TextBlock { Text = "تفکیک به ازای هر درمانگر", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 6) });
        if (report.Rows.Count == 0)
            _body.Children.Add(new TextBlock { Text = "داده‌ای برای درمانگران در این بازه ثبت نشده است." });
        foreach (var row in report.Rows)
        {
            var content = new StackPanel { Margin = new Thickness(12) };
            content.Children.Add(new TextBlock
            {
                Text = $"{row.Name}{(row.IsActive ? "" : " · غیرفعال")} — سهم درمانگر: {Money(row.TherapistShare)} · سهم کلینیک: {Money(row.ClinicShare)}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = $"تعداد جلسه: {row.SessionCount.ToString().ToPersianDigits()} · ناخالص: {Money(row.Gross)} · تخفیف: {Money(row.DiscountTotal)} · خالص: {Money(row.Net)} · وصولی: {Money(row.Received)} · مانده دریافت‌نشده: {Money(row.Outstanding)} · پرداخت‌شده: {Money(row.PaidAmount)} · مانده تسویه: {Money(row.Balance)}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4)
            });
            content.Children.Add(new TextBlock { Text = row.Explanation, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            PeriodContractRates.Render(content, row.ContractRates);
            var border = new Border { Child = content, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 4) };
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            _body.Children.Add(border);
        }

        var cFilter = SelectedContractFilter;
        // The contract filter is applied again locally. In paged mode the service already filtered
        // by ContractType, so this only matters for offline or unpaged reports.
        var visibleItems = report.Items.Where(i => cFilter == "all" || i.ContractType == cFilter).ToList();
        // Paged mode trusts the service's ItemCount for the total and shows the returned items as
        // they are. Otherwise the total is the filtered list count, and the page is cut locally:
        // with 60 items and _detailPage 1, Skip(25).Take(25) shows items 26 to 50.
        var paged = !offlineLocal && report.ItemCount.HasValue;
        var detailCount = paged ? report.ItemCount!.Value : visibleItems.Count;
        var detailRows = paged ? (IEnumerable<ShareReportItemDto>)visibleItems
            : visibleItems.Skip(_detailPage * ItemsPerPage).Take(ItemsPerPage);
        // The note explains that the contract filter narrows the details and the export while the
        // summary cards still cover every contract in the period.
        if (cFilter != "all")
            _body.Children.Add(new TextBlock { Text = "فیلتر نوع قرارداد روی جزئیات و خروجی اعمال می‌شود. خلاصه مبالغ همه قراردادهای این بازه و درمانگر را نشان می‌دهد.", TextWrapping = TextWrapping.Wrap });
        _body.Children.Add(new TextBlock
        {
            Text = "ریز جلسات و توضیح محاسبه (" + detailCount.ToString().ToPersianDigits() + ")",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 6)
        });
        if (detailCount == 0)
            _body.Children.Add(new TextBlock { Text = "جلسه یا دریافتی در این بازه وجود ندارد." });
        foreach (var item in detailRows)
        {
            var content = new StackPanel { Margin = new Thickness(12) };
            content.Children.Add(new TextBlock
            {
                Text = $"{item.Date.FormatShortDate()} · {item.ClientName} · {item.TherapistName} [{item.ContractTypeLabel} / {item.StatusLabel}]",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = $"ناخالص: {Money(item.Gross)} · تخفیف: {Money(item.DiscountTotal)} ({item.DiscountBearerLabel}) · خالص: {Money(item.Net)} · وصولی: {Money(item.Received)} · مانده: {Money(item.Outstanding)} · سهم درمانگر: {Money(item.TotalTherapistShare)} · سهم کلینیک: {Money(item.ClinicShare)}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4)
            });
            content.Children.Add(new TextBlock { Text = item.Explanation, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            if (item.PackageCovered > 0)
                content.Children.Add(new TextBlock { Text = "پوشش از خرید پکیج " + Money(item.PackageCovered) });
            // When the report is for one therapist, only receipts where that therapist is the
            // primary or the second therapist are listed. Otherwise every receipt is listed.
            var receipts = item.Receipts.Where(r => report.TherapistId is null ||
                r.TherapistId == report.TherapistId || r.SecondTherapistId == report.TherapistId).ToList();
            if (receipts.Count > 0)
            {
                var receiptPanel = new StackPanel();
                foreach (var receipt in receipts)
                {
                    var second = receipt.SecondTherapistName is null ? ""
                        : " · " + receipt.SecondTherapistName + " " + Money(receipt.SecondTherapistShare);
                    // The clinic contract percentage is appended only when the receipt carries a
                    // rate.
                    var contractRate = receipt.ClinicPercent is { } rate
                        ? " · سهم قرارداد کلینیک " + TherapistReceiptShare.FormatFaPercent(rate) + "٪" : "";
                    // The pre-refund split is shown only when something was refunded and the
                    // original clinic share is known. The second therapist's original share is
                    // added when there is a second therapist.
                    var originalBasis = receipt.RefundedAmount > 0 && receipt.OriginalClinicShare is not null
                        ? $" · سهم پیش از عودت: کلینیک {Money(receipt.OriginalClinicShare)}، {receipt.TherapistName} {Money(receipt.OriginalTherapistShare)}"
                          + (receipt.SecondTherapistName is null ? "" : "، " + receipt.SecondTherapistName + " " + Money(receipt.OriginalSecondShare))
                        : "";
                    receiptPanel.Children.Add(new TextBlock
                    {
                        Text = $"دریافت {receipt.PaymentId.ToString().ToPersianDigits()} · {receipt.PaymentDate.FormatShortDate()} · {receipt.SourceLabel}{contractRate} · دریافت اولیه {Money(receipt.OriginalReceived)} · عودت {Money(receipt.RefundedAmount)} · وصولی {Money(receipt.Received)}{originalBasis} · کلینیک {Money(receipt.ClinicShare)} · {receipt.TherapistName} {Money(receipt.TherapistShare)}{second}",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 4)
                    });
                }
                content.Children.Add(new Expander { Header = "مبنای سهم هر دریافت", Content = receiptPanel });
            }
            var border = new Border { Child = content, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 4) };
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            _body.Children.Add(border);
        }

        // The pager appears only when there is more than one page. The page count is rounded up,
        // so 60 items give (60 + 24) / 25 = 3 pages, and "next" is disabled on page index 2.
        if (detailCount > ItemsPerPage)
        {
            var pageCount = (detailCount + ItemsPerPage - 1) / ItemsPerPage;
            var pager = new WrapPanel();
            var previous = Action("صفحه قبل", () => ChangeDetailPageAsync(_detailPage - 1));
            var next = Action("صفحه بعد", () => ChangeDetailPageAsync(_detailPage + 1));
            previous.IsEnabled = _detailPage > 0;
            next.IsEnabled = _detailPage + 1 < pageCount;
            pager.Children.Add(previous);
            pager.Children.Add(new TextBlock { Text = $"{_detailPage + 1} از {pageCount}".ToPersianDigits(), VerticalAlignment = VerticalAlignment.Center });
            pager.Children.Add(next);
            _body.Children.Add(pager);
        }

        if (report.Adjustments.Count > 0)
        {
            _body.Children.Add(new TextBlock { Text = "تعدیلات و اصلاحات تسویه", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
            foreach (var adjustment in report.Adjustments)
                _body.Children.Add(new TextBlock { Text = FormatAdjustment(adjustment), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        }
    }

    /// <summary>
    /// Rebuilds the therapist list from the report, with an untagged "all" item first, and
    /// re-selects the previously chosen Guid. If that therapist is absent from the new report, or
    /// none was chosen, the selection falls back to index 0.
    /// </summary>
    void SyncTherapistCombo(ShareReportDto report)
    {
        var selected = SelectedTherapistLocalId;
        _therapistFilter.Items.Clear();
        _therapistFilter.Items.Add(new ComboBoxItem { Content = "همه درمانگران" });
        foreach (var therapist in report.Therapists)
            _therapistFilter.Items.Add(new ComboBoxItem { Content = therapist.Name, Tag = therapist.TherapistLocalId });
        foreach (ComboBoxItem item in _therapistFilter.Items)
            if (item.Tag is Guid id && id == selected)
            {
                _therapistFilter.SelectedItem = item;
                break;
            }
        if (_therapistFilter.SelectedIndex < 0) _therapistFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// Export and print need every detail item. A service-paged report is re-read from offset 0
    /// with no limit, while an offline or unpaged report is returned as it is. Returns null when no
    /// report has been loaded or the re-read fails; the failure message goes to the status line.
    /// </summary>
    async Task<ShareReportDto?> CompleteReportAsync()
    {
        if (_currentReport is not { } source) return null;
        if (!_isOfflineLocal && source.ItemCount.HasValue)
        {
            _busy = true;
            IsEnabled = false;
            try { return (await ReadCurrentScopeAsync(source, 0, null)).Report; }
            catch (Exception ex)
            {
                _status.Text = UserFacingError.Safe(ex, "آماده‌سازی خروجی کامل ناموفق بود.");
                return null;
            }
            finally { _busy = false; IsEnabled = true; }
        }
        return source;
    }

    async Task ExportExcelAsync()
    {
        if (_currentReport is null) return;
        // The default file name uses the month key for month reports and ReportRange.Slug of the
        // dates for range reports.
        var dlg = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = "share-report-" + (_currentReport.Month ?? ReportRange.Slug(_currentReport.FromDate, _currentReport.ToDate)) + ".xlsx" };
        // The dialog runs before the full report is fetched, so a cancelled dialog costs no
        // service call.
        if (dlg.ShowDialog() != true) return;
        var report = await CompleteReportAsync();
        if (report is null) return;
        // The current contract filter is passed so the workbook matches the filtered details shown
        // on screen.
        var bytes = ExcelExportService.ExportShareReport(report, "", SelectedContractFilter);
        System.IO.File.WriteAllBytes(dlg.FileName, bytes);
        _status.Text = "فایل اکسل ذخیره شد: " + dlg.FileName;
    }

    async Task PrintReportAsync()
    {
        var report = await CompleteReportAsync();
        if (report is null) return;
        var doc = new System.Windows.Documents.FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            PagePadding = new Thickness(32),
            FontSize = 12
        };
        var title = new System.Windows.Documents.Paragraph(
            new System.Windows.Documents.Run(
                $"گزارش تفکیک سهم درمانگر و کلینیک ({report.FromDate.FormatShortDate()} تا {report.ToDate.FormatShortDate()})"))
        { FontSize = 16, FontWeight = FontWeights.Bold };
        doc.Blocks.Add(title);
        // Print reuses the same table sections as the Excel export, so both outputs contain the
        // same data.
        foreach (var section in ExcelExportService.ShareReportTables(report, "", SelectedContractFilter))
        {
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(section.Title)) { FontWeight = FontWeights.Bold });
            var table = new System.Windows.Documents.Table { CellSpacing = 4 };
            // The label column takes one share of the width and the value column two.
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(2, GridUnitType.Star) });
            foreach (var values in section.Rows)
            {
                var group = new System.Windows.Documents.TableRowGroup();
                // The summary section's rows are already label/value pairs. Every other section is
                // printed record by record: one row per header with its value, then an empty
                // spacer row.
                if (section.Title == "خلاصه گزارش")
                    group.Rows.Add(PrintRow(values[0]?.ToString() ?? "", values[1]));
                else
                {
                    for (var col = 0; col < section.Headers.Length; col++)
                        group.Rows.Add(PrintRow(section.Headers[col], values[col]));
                    group.Rows.Add(PrintRow("", null));
                }
                table.RowGroups.Add(group);
            }
            // A section with no rows still prints its title, but no empty table is added.
            if (table.RowGroups.Count > 0)
                doc.Blocks.Add(table);
        }
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "گزارش تفکیک سهم " + ReportRange.Title(report.FromDate, report.ToDate));
    }

    /// <summary>
    /// Builds a two-cell row with a semibold label. Decimals keep up to two fractional digits, so
    /// 1500.5 prints as "1,500.5". Null prints as a dash, and all text is converted to Persian
    /// digits.
    /// </summary>
    static System.Windows.Documents.TableRow PrintRow(string label, object? value)
    {
        var row = new System.Windows.Documents.TableRow();
        var labelParagraph = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(label)) { FontWeight = FontWeights.SemiBold };
        row.Cells.Add(new System.Windows.Documents.TableCell(labelParagraph));
        var text = value switch
        {
            decimal amount => amount.ToString("#,##0.##").ToPersianDigits(),
            _ => (value?.ToString() ?? "—").ToPersianDigits()
        };
        row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text))));
        return row;
    }

    /// <summary>
    /// Formats the amount with TherapistMonthlyPanel.AdjustmentMoney, or a dash when it is null.
    /// The earning and settlement months are appended only when both are present.
    /// </summary>
    static string FormatAdjustment(ShareReportAdjustmentDto adjustment)
    {
        var money = adjustment.Amount is { } amount ? TherapistMonthlyPanel.AdjustmentMoney(amount) : Money(null);
        var text = $"{adjustment.Date.FormatShortDate()} · {adjustment.TherapistName} · {adjustment.KindLabel} · {money} · {adjustment.Notes}";
        if (adjustment.EarningMonth is not null && adjustment.SettlementMonth is not null)
            text += " · ماه کارکرد " + adjustment.EarningMonth.FormatMonthKey() + " · ماه تسویه " + adjustment.SettlementMonth.FormatMonthKey();
        return text;
    }

    async void ApplyFilter(object? _, SelectionChangedEventArgs __)
    {
        _detailPage = 0;
        if (_currentReport is null) return;
        if (!_isOfflineLocal && _currentReport.ItemCount.HasValue)
            await ChangeDetailPageAsync(0);
        else
            RenderReport(_currentReport, _isOfflineLocal, _hasPendingCorrections);
    }

    /// <summary>
    /// Shows only the month and year combos in month mode, or only the date pickers in range mode.
    /// RefreshAsync reads the same radio button to decide which inputs to send.
    /// </summary>
    void ApplyMode()
    {
        var month = _rbMonth.IsChecked == true;
        _year.Visibility = month ? Visibility.Visible : Visibility.Collapsed;
        _month.Visibility = month ? Visibility.Visible : Visibility.Collapsed;
        _fromPicker.Visibility = month ? Visibility.Collapsed : Visibility.Visible;
        _toPicker.Visibility = month ? Visibility.Collapsed : Visibility.Visible;
    }

    void ModeChanged(object? _, RoutedEventArgs __) => ApplyMode();

    void RangeModeChanged(object? _, RoutedEventArgs __) => ApplyMode();

    async Task PreviousMonthAsync()
    {
        _rbMonth.IsChecked = true;
        var previous = JalaliDate.ToParts(MonthlySettlementAllocation.Bounds(MonthKey).StartEastern.AddDays(-1));
        _year.SelectedValue = previous.Year;
        _month.SelectedIndex = previous.Month - 1;
        await RefreshAsync();
    }
    async void CurrentMonth(object? _, RoutedEventArgs __) => await RefreshAsync();
}
