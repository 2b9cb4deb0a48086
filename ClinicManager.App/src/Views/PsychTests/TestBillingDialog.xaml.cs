/*
 * Shows, in one of two modes chosen at construction, either a paged list of tests sent to or
 * recorded for clients with their payment state, or the clinic's tariff list where each test's
 * amount is edited and saved in place. The constructor toggles panels for the mode, and the Loaded
 * event starts LoadAsync. LoadAsync guards against overlap, shows the loading state, calls the
 * mode's loader, and turns failures into the error panel through HumanError. RecentRow and
 * PriceRow turn server records into display text and brushes; PriceRow raises change notifications
 * as the user types. Every action (receive, apply tariff, record in clinic, save price, paging)
 * calls the service and then reloads through LoadAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.App.Controls;
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Money;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.App.Views.PsychTests;

/// <summary>
/// فهرست آزمون‌های ارسالی به پرونده‌های مراجعان و دریافت هزینهٔ هر آزمون.
/// هر آزمون یک ردیف مستقل است: چه کسی، چه روزی فرستاده، چه مبلغی را باید
/// بپردازد و آیا پرداخت کرده یا رایگان است. در حالت تعرفه، مبلغ هر آزمون
/// همین‌جا تعیین می‌شود.
/// </summary>
public partial class TestBillingDialog : HandyControl.Controls.Window
{
    private readonly PsychTestBillingService _service;
    /// <summary>
    /// Fixed for the window's lifetime: true means tariff mode, false means the recent-tests list.
    /// </summary>
    private readonly bool _prices;
    /// <summary>
    /// When set, the recent list is limited to this client and the value is passed on to the
    /// in-clinic recording dialog; null means all clients.
    /// </summary>
    private readonly int? _client;
    /// <summary>
    /// Every tariff row from the last load; ApplyPriceFilter derives the shown subset from it, so
    /// searching never calls the server again.
    /// </summary>
    private readonly List<PriceRow> _allPrices = new();
    /// <summary>
    /// One-based page of the recent list, sent to RecentAsync; it has no meaning in tariff mode.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set while a load is running; a second LoadAsync call during that time returns at once and is
    /// not queued.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// متنی که وقتی اطلاعات این رایانه هنوز تازه نشده است روی نوار وضعیت
    /// نشان داده می‌شود.
    /// </summary>
    internal const string SavedElsewhereNote =
        "ثبت شد. اطلاعات این رایانه هنوز تازه نشده؛ کمی بعد دوباره این پنجره را باز کنید.";

    public TestBillingDialog(PsychTestBillingService service, bool prices = false, int? clientId = null)
    {
        InitializeComponent();
        _service = service;
        _prices = prices;
        _client = clientId;
        Title = prices ? "تعرفه آزمون‌های کلینیک" : "آزمون‌های اخیر";

        HeaderTitle.Text = prices ? "تعرفه آزمون‌های کلینیک" : "آزمون‌های اخیر و دریافت هزینه";
        HeaderIcon.Text = prices ? "🏷" : "🧾";
        HeaderSubtitle.Text = prices
            ? "مبلغی که مراجع برای هر آزمون می‌پردازد."
            : "هر ردیف: چه کسی دستور آزمون را داد، مبلغ آزمون و اینکه پولش گرفته شده یا نه.";

        PricesHint.Visibility = prices ? Visibility.Visible : Visibility.Collapsed;
        RecentHelp.Visibility = prices ? Visibility.Collapsed : Visibility.Visible;
        SearchBox.Visibility = prices ? Visibility.Visible : Visibility.Collapsed;
        Pager.Visibility = prices ? Visibility.Collapsed : Visibility.Visible;
        ActionRow.Visibility = prices ? Visibility.Collapsed : Visibility.Visible;

        // The handler is async void, but LoadAsync catches its own exceptions, so a failed first
        // load ends in the error panel rather than an unhandled exception.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        // All four buttons are disabled for the load. The finally block re-enables only Reload and
        // Retry; Previous and Next come back only when LoadRecentAsync succeeds, so they stay off
        // after an error and in tariff mode.
        ReloadButton.IsEnabled = RetryButton.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = false;
        LoadingState.Visibility = Visibility.Visible;
        EmptyState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        ShowStatus(null);
        try
        {
            if (_prices) await LoadPricesAsync();
            else await LoadRecentAsync();
            // The note is shown only after a successful load, and only when the service reports a
            // pending mirror refresh.
            if (_service.MirrorRefreshPending) ShowStatus(SavedElsewhereNote);
        }
        catch (Exception ex)
        {
            // Both lists are cleared so that rows from an earlier load do not stay visible under
            // the error panel.
            RecentList.ItemsSource = null;
            PriceList.ItemsSource = null;
            ErrorTitle.Text = _prices ? "فهرست تعرفه‌ها خوانده نشد" : "فهرست آزمون‌ها خوانده نشد";
            ErrorText.Text = HumanError(ex);
            ErrorState.Visibility = Visibility.Visible;
        }
        finally
        {
            LoadingState.Visibility = Visibility.Collapsed;
            ReloadButton.IsEnabled = RetryButton.IsEnabled = true;
            _busy = false;
        }
    }

    /// <summary>
    /// خطایی که پیغام فارسی داشته باشد همان نمایش داده می‌شود؛ خطای بدون
    /// متن فارسی به پیغام عمومی می‌رسد.
    /// </summary>
    internal static string HumanError(Exception ex)
    {
        // A message with no character from the Arabic-script block, for example an English network
        // exception text, is replaced by the generic connection message.
        var text = string.IsNullOrWhiteSpace(ex.Message) || !ContainsPersian(ex.Message)
            ? "ارتباط با سرور برقرار نشد."
            : ex.Message.Trim();

        // برای نبودِ دسترسی، پیشنهاد بررسی اینترنت گمراه‌کننده است.
        if (ex is UnauthorizedAccessException)
            return text + " اگر لازم است، از مدیر کلینیک بخواهید.";

        // The internet advice is appended unless the text already mentions the internet, so the
        // same hint is never shown twice.
        return text.Contains("اینترنت") ? text : text + " اینترنت را بررسی کنید و «دوباره تلاش کن» را بزنید.";
    }

    /// <summary>
    /// The range U+0600–U+06FF is the Arabic Unicode block, which contains the Persian letters.
    /// </summary>
    private static bool ContainsPersian(string text) => text.Any(c => c >= '\u0600' && c <= '\u06FF');

    private async Task LoadRecentAsync()
    {
        var data = await _service.RecentAsync(_page, _client);

        // برای آزمون‌های بدون مبلغ، تعرفهٔ فعلی هر آزمون هم خوانده می‌شود تا
        // در ردیف نشان داده شود.
        IReadOnlyDictionary<string, decimal?> tariffs = new Dictionary<string, decimal?>();
        // The tariff list is fetched only when at least one row on this page has no amount.
        // Otherwise tariffs stays empty, which RecentRow treats as hasTariff false.
        if (data.Items.Any(i => !i.Amount.HasValue))
        {
            try
            {
                var prices = await _service.PricesAsync();
                // Grouping by key keeps the first amount for a duplicated key; a plain
                // ToDictionary would throw on a duplicate and drop every tariff.
                tariffs = prices.Items
                    .GroupBy(p => p.Key)
                    .ToDictionary(g => g.Key, g => g.First().Amount);
            }
            catch { /* تعرفه کمکی است؛ خراب‌شدنش فهرست اصلی را متوقف نمی‌کند. */ }
        }

        RecentList.ItemsSource = data.Items.Select(r => new RecentRow(r, this, tariffs)).ToList();
        // اندازهٔ صفحه دست‌کم ۱ گرفته می‌شود و همان عدد در دکمهٔ بعد و در «N از M» به کار می‌رود.
        var pageSize = Math.Max(1, data.PageSize);
        // Example: Total 45 and PageSize 20 give ceil(2.25) = 3 pages. Total 0 still gives 1, so
        // the label never reads "of 0".
        var pages = Math.Max(1, (int)Math.Ceiling(data.Total / (double)pageSize));
        PreviousButton.IsEnabled = _page > 1;
        // Continuing the example, page 2 enables Next because 40 < 45, and page 3 disables it
        // because 60 ≥ 45. Next_Click itself has no upper bound and relies on this flag.
        NextButton.IsEnabled = _page * pageSize < data.Total;
        PageText.Text = $"صفحه {Fa(_page)} از {Fa(pages)}";

        if (data.Items.Count == 0)
        {
            EmptyText.Text = _client.HasValue
                ? "برای این مراجع هنوز آزمونی فرستاده یا ثبت نشده است."
                : "هنوز آزمونی برای مراجعان فرستاده یا ثبت نشده است. آزمونی که روی کاغذ داده شده را با «ثبت آزمون حضوری یا گذشته» وارد کنید.";
            EmptyState.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadPricesAsync()
    {
        var list = await _service.PricesAsync();
        _allPrices.Clear();
        _allPrices.AddRange(list.Items.Select(p => new PriceRow(p, this)));
        // Counts tests that have no stored amount yet, for the summary line.
        var missing = _allPrices.Count(p => !p.Dto.Amount.HasValue);
        PriceSummary.Text = missing == 0
            ? Fa(_allPrices.Count) + " آزمون، همه مبلغ دارند"
            : Fa(_allPrices.Count) + " آزمون، " + Fa(missing) + " آزمون بدون مبلغ";
        // Filtering after each reload keeps whatever search text the user already typed.
        ApplyPriceFilter();
    }

    private void ApplyPriceFilter()
    {
        var query = SearchInput.Text.Trim();
        // Matching is a case-insensitive substring search on the title; a blank or whitespace-only
        // query shows every row.
        var shown = query.Length == 0 ? _allPrices.ToList() : _allPrices.Where(p => p.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        PriceList.ItemsSource = shown;
        // The empty text tells apart "no tariffs at all" from "no title matched the search".
        EmptyText.Text = _allPrices.Count == 0 ? "آزمونی برای تعیین مبلغ پیدا نشد." : "آزمونی با این نام پیدا نشد.";
        // The empty panel is suppressed while the error panel is visible, so the two never show
        // together.
        EmptyState.Visibility = shown.Count == 0 && ErrorState.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // The placeholder follows the text in both modes, but filtering happens only in tariff
        // mode.
        SearchPlaceholder.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_prices) ApplyPriceFilter();
    }

    private void ShowStatus(string? text)
    {
        // Null, empty or whitespace text hides the status box entirely.
        StatusBox.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = text ?? string.Empty;
    }

    /// <summary>
    /// دریافت مبلغ ماندهٔ یک آزمون از مراجع؛ پس از ثبت، فهرست تازه می‌شود.
    /// </summary>
    private async void Receive_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row it belongs to; any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not RecentRow row) return;
        var dialog = new TestReceiptDialog(_service, row.Dto) { Owner = this };
        // The list reloads only when the receipt dialog returns true; cancelling leaves it
        // unchanged.
        if (dialog.ShowDialog() == true) await LoadAsync();
    }

    /// <summary>
    /// ثبت هزینه برای آزمون انجام‌شده‌ای که هزینه‌اش هنوز ثبت نشده است.
    /// </summary>
    private async void ApplyTariff_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RecentRow row) return;
        ShowStatus(null);
        try
        {
            // Only the test instance id is sent; the rows on screen are refreshed by the reload
            // that follows. A service failure goes to the status box and leaves the current list
            // in place.
            await _service.ApplyTariffAsync(row.Dto.InstanceId);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowStatus(HumanError(ex));
        }
    }

    /// <summary>
    /// ثبت آزمونی که حضوری یا روی کاغذ انجام شده است.
    /// </summary>
    private async void RecordInClinic_Click(object sender, RoutedEventArgs e)
    {
        // The current client filter, or null, is handed to the dialog, and the list reloads only
        // on a true result.
        var dialog = new RecordInClinicTestDialog(_service, _client) { Owner = this };
        if (dialog.ShowDialog() == true) await LoadAsync();
    }

    /// <summary>
    /// کادر مبلغ آزمونِ رایگان صفر را نشان می‌دهد و تغییر متن آن، نوشته‌شدن
    /// یا پاک‌شدن مبلغ را به ردیف خبر می‌دهد.
    /// </summary>
    private void PriceBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not MoneyBox box || box.DataContext is not PriceRow row) return;
        if (row.Dto.Amount == 0m) box.ShowZero = true;
        // The handler is removed before it is added, so a box that raises Loaded again, for
        // example after it is re-templated, still has one handler and not two. PriceTextChanged is
        // a single static instance, so the remove matches the earlier add.
        box.RemoveHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, PriceTextChanged);
        box.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, PriceTextChanged);
    }

    /// <summary>
    /// ذخیرهٔ مبلغ این آزمون — فقط وقتی مبلغ جدید با مبلغ ثبت‌شده تفاوت داشته باشد.
    /// </summary>
    private async void SavePrice_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while this row is saving or when CanSave is false, so a double click
        // sends at most one request.
        if ((sender as FrameworkElement)?.Tag is not PriceRow row || row.Saving || !row.CanSave) return;
        row.Saving = true;
        ShowStatus(null);
        try
        {
            // The original DTO and the edited amount are passed together.
            await _service.SetPriceAsync(row.Dto, row.Amount);
            await LoadAsync();
            // The reload replaces every PriceRow, so the clicked row object is stale. The new row
            // with the same key is found and marked saved. Saving is not reset on success because
            // that row is discarded.
            _allPrices.FirstOrDefault(p => p.Key == row.Key)?.MarkSaved();
        }
        catch (Exception ex)
        {
            ShowStatus(HumanError(ex));
            // On failure the same row stays in the list, so Saving is reset to re-enable its
            // button.
            row.Saving = false;
        }
    }

    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        // Guard for page one, where the button should already be disabled.
        if (_page <= 1) return;
        _page--;
        await LoadAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        _page++;
        await LoadAsync();
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// FindResource throws when the key is missing, so each brush name used by the rows must exist
    /// in the window's resources.
    /// </summary>
    internal Brush BrushOf(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Used for amounts and also for counts and page numbers in the summary and pager text.
    /// </summary>
    internal static string Fa(decimal n) => TomanText.Grouped(n);
    /// <summary>
    /// Server times are in UTC; they are moved to the clinic's clock before being formatted as a
    /// Jalali day.
    /// </summary>
    private static string Day(DateTime utc) => JalaliDate.DayMonthYear(ClinicClock.FromUtc(utc));

    /// <summary>
    /// ردیف فهرست آزمون‌های اخیر — همان رکورد سرور با متن‌های فارسی و
    /// رنگ‌های آماده برای نمایش.
    /// </summary>
    public sealed class RecentRow
    {
        public RecentRow(RecentTestDto dto, TestBillingDialog owner, IReadOnlyDictionary<string, decimal?>? tariffs = null)
        {
            Dto = dto;
            ClientName = dto.ClientName;
            Title = dto.Title;
            // A blank therapist name falls back to a label for a clinic-ordered test.
            OrderedBy = string.IsNullOrWhiteSpace(dto.TherapistName) ? "کلینیک (بدون مشاور)" : dto.TherapistName;

            var details = new List<string>();
            // In-clinic records show only the test day. Sent tests show the sent day and, once
            // completed, the completion day.
            if (dto.RecordedInClinic)
            {
                if (dto.CompletedAt.HasValue) details.Add("روز آزمون: " + Day(dto.CompletedAt.Value));
            }
            else
            {
                if (dto.CreatedAt.HasValue) details.Add("فرستاده: " + Day(dto.CreatedAt.Value));
                if (dto.Completed && dto.CompletedAt.HasValue) details.Add("انجام: " + Day(dto.CompletedAt.Value));
            }
            if (!string.IsNullOrWhiteSpace(dto.AssignedByName)) details.Add("ثبت‌کننده: " + dto.AssignedByName);
            DetailLine = string.Join("،   ", details);

            DoneText = dto.RecordedInClinic ? "✓ ثبت حضوری" : dto.Completed ? "✓ انجام شده" : "منتظر پاسخ مراجع";
            // The badge colour follows Completed, not RecordedInClinic, so an in-clinic record
            // with Completed false gets the warning colours.
            DoneBack = owner.BrushOf(dto.Completed ? "SuccessLightBrush" : "WarningLightBrush");
            DoneFore = owner.BrushOf(dto.Completed ? "SuccessTextBrush" : "WarningTextBrush");

            // A tariff is looked up only for rows without an amount and with a definition key. A
            // missing key, an empty dictionary or a failed lookup all leave it null.
            decimal? tariff = null;
            if (!dto.Amount.HasValue && dto.DefinitionKey is { } defKey
                && tariffs != null && tariffs.TryGetValue(defKey, out var t))
                tariff = t;

            if (dto.Amount.HasValue)
            {
                AmountText = dto.Amount.Value == 0m ? "رایگان" : Fa(dto.Amount.Value) + " تومان";
                (string PayStateTextV, string PayStateKeyV) state;
                // The checks run in order: zero amount (free), paid, something still due, not yet
                // completed, and then settled or not yet charged depending on ChargeId. Example:
                // amount 500,000, received 200,000, due 300,000 and not paid gives the two-line
                // received/remaining text in the error colour.
                if (dto is { Amount: 0m }) state = ("پولی گرفته نمی‌شود", "TextSecondaryBrush");
                else if (dto.Paid) state = ("✓ پرداخت شد", "SuccessTextBrush");
                else if (dto.Due > 0m)
                {
                    // گرفته‌شدهٔ نسبی هم نشان داده می‌شود تا مانده در همین ردیف روشن باشد.
                    state = dto.Received > 0m
                        ? ($"گرفته شده: {Fa(dto.Received)} تومان\nمانده: {Fa(dto.Due)} تومان", "ErrorTextBrush")
                        : ("مانده: " + Fa(dto.Due) + " تومان", "ErrorTextBrush");
                }
                else if (!dto.Completed) state = ("پس از انجام آزمون گرفته می‌شود", "InfoTextBrush");
                else state = dto.ChargeId == null ? ("هزینه هنوز ثبت نشده", "WarningTextBrush") : ("✓ تسویه شده", "SuccessTextBrush");
                PayText = state.PayStateTextV;
                PayFore = owner.BrushOf(state.PayStateKeyV);
            }
            else
            {
                // Without a stored amount, the tariff decides the text. A positive tariff on a
                // completed test shows today's tariff; on a pending test it shows what will be
                // charged on completion. A zero tariff means free, and null means no amount at
                // all.
                AmountText = "بدون مبلغ";
                (string PayStateTextV, string PayStateKeyV) state = tariff switch
                {
                    > 0m when dto.Completed => ("تعرفه امروز: " + Fa(tariff!.Value) + " تومان", "WarningTextBrush"),
                    > 0m => ("هنگام انجام، " + Fa(tariff!.Value) + " تومان حساب می‌شود", "InfoTextBrush"),
                    0m => ("این آزمون رایگان شده است", "TextSecondaryBrush"),
                    _ => ("این آزمون هنوز مبلغ ندارد", "WarningTextBrush"),
                };
                PayText = state.PayStateTextV;
                PayFore = owner.BrushOf(state.PayStateKeyV);
            }

            // The receive button appears only when something is still due.
            ReceiveVisibility = dto.Due > 0m ? Visibility.Visible : Visibility.Collapsed;

            // False both when no row on the page lacked an amount and when the tariff lookup
            // failed.
            var hasTariff = tariffs is { Count: > 0 };
            // Shown for a completed test with a positive stored amount and no charge yet. It is
            // also shown for a completed test with no amount, when tariffs are unavailable or this
            // test's tariff is positive. A zero tariff, or a key absent from loaded tariffs, hides
            // it.
            var amountForRecord = dto.Amount.HasValue && dto.Amount.GetValueOrDefault() > 0m && dto.Completed && dto.ChargeId == null;
            var applyRightNow = amountForRecord
                || (dto is { Amount: null, Completed: true }
                    && (!hasTariff || (tariff.HasValue && tariff.GetValueOrDefault() > 0m)));
            ApplyTariffVisibility = applyRightNow ? Visibility.Visible : Visibility.Collapsed;
            // The label uses the stored amount when that case applies and otherwise the tariff; a
            // null or zero value leaves the label without a number.
            var recordAmount = amountForRecord ? dto.Amount : tariff;
            ApplyTariffText = recordAmount is > 0m
                ? "ثبت هزینه " + Fa(recordAmount.Value)
                : "ثبت هزینه";

            // The hint appears only when tariffs did load but none was found for this test.
            ActionHint = dto is { Amount: null } && hasTariff && !tariff.HasValue
                ? "مدیر کلینیک در «تعرفه آزمون‌ها» برای این آزمون مبلغ بگذارد."
                : string.Empty;
            ActionHintVisibility = ActionHint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public RecentTestDto Dto { get; }
        public string ClientName { get; }
        public string Title { get; }
        public string OrderedBy { get; }
        public string DetailLine { get; }
        public string DoneText { get; }
        public Brush DoneBack { get; }
        public Brush DoneFore { get; }
        public string AmountText { get; }
        public string PayText { get; }
        public Brush PayFore { get; }
        public Visibility ReceiveVisibility { get; }
        public Visibility ApplyTariffVisibility { get; }
        public string ApplyTariffText { get; }
        public string ActionHint { get; }
        public Visibility ActionHintVisibility { get; }
    }

    /// <summary>
    /// ردیف یک آزمون در فهرست تعرفه — مبلغ همان‌جا تنظیم و ذخیره می‌شود.
    /// </summary>
    public sealed class PriceRow : INotifyPropertyChanged
    {
        private readonly TestBillingDialog _owner;
        /// <summary>
        /// The amount being edited; it starts at the stored amount, or zero when there is none.
        /// </summary>
        private decimal _amount;
        private bool _saving;
        /// <summary>
        /// Set by MarkSaved after a reload and cleared by any later edit, so "saved" shows only
        /// until the user types again.
        /// </summary>
        private bool _justSaved;
        /// <summary>
        /// Whether the amount box holds text; it starts true only when an amount is already stored.
        /// </summary>
        private bool _hasEntry;

        public PriceRow(TestPriceDto dto, TestBillingDialog owner)
        {
            Dto = dto;
            _owner = owner;
            _amount = dto.Amount ?? 0m;
            _hasEntry = dto.Amount.HasValue;
        }

        public TestPriceDto Dto { get; }
        public string Key => Dto.Key;
        public string Title => Dto.Title;

        /// <summary>مبلغ جدیدی که قرار است ثبت شود.</summary>
        public decimal Amount
        {
            get => _amount;
            // Setting the same value does nothing. A real change clears the saved mark and
            // refreshes every bound property.
            set { if (_amount == value) return; _amount = value; _justSaved = false; Changed(); }
        }

        /// <summary>
        /// آیا کاربر در کادر مبلغ این ردیف چیزی نوشته است.
        /// </summary>
        public bool HasEntry
        {
            get => _hasEntry;
            set { if (_hasEntry == value) return; _hasEntry = value; _justSaved = false; Changed(); }
        }

        /// <summary>
        /// Unlike the other setters, this one always notifies, even when the value is unchanged.
        /// </summary>
        public bool Saving { get => _saving; set { _saving = value; Changed(); } }

        /// <summary>
        /// With a stored amount, the row is dirty only when the box is non-empty and its value
        /// differs; clearing the box is not a change. Example: stored 200,000, typing 250,000 makes
        /// it dirty. With no stored amount, any entry counts, including 0, which makes the test
        /// free.
        /// </summary>
        private bool Dirty => Dto.Amount.HasValue ? Dto.Amount.Value != _amount && _hasEntry : _hasEntry;

        /// <summary>
        /// دکمهٔ ذخیره فقط وقتی مبلغ واقعاً تغییر کرده باشد فعال می‌شود.
        /// </summary>
        public bool CanSave => !_saving && Dirty;

        public string SaveText => _saving ? "در حال ذخیره…" : Dto.Amount.HasValue ? "ذخیره" : "تعیین مبلغ";

        /// <summary>وضعیت زنده ردیف: هنوز مبلغ ندارد / تغییر ذخیره‌نشده / رایگان.</summary>
        public string StateText
        {
            get
            {
                if (_justSaved) return "✓ ذخیره شد";
                // A cleared box on a row that has a stored amount asks for a value, ahead of the
                // dirty check.
                if (Dto.Amount.HasValue && !_hasEntry) return "مبلغ را بنویسید؛ برای رایگان صفر بنویسید";
                if (Dirty) return _amount == 0m ? "رایگان می‌شود — «ذخیره» را بزنید" : "تغییر ذخیره نشده — «ذخیره» را بزنید";
                if (!Dto.Amount.HasValue) return "هنوز مبلغ ندارد — تا مبلغ نگذارید پولی از مراجع گرفته نمی‌شود";
                return Dto.Amount == 0m ? "رایگان" : "مبلغ فعلی: " + Fa(Dto.Amount.Value) + " تومان";
            }
        }

        /// <summary>
        /// The secondary colour is used only for a stored, unchanged, non-empty amount; every other
        /// unsaved state uses the warning colour.
        /// </summary>
        public Brush StateFore => _owner.BrushOf(_justSaved ? "SuccessTextBrush" : Dto.Amount.HasValue && !Dirty && _hasEntry ? "TextSecondaryBrush" : "WarningTextBrush");

        public void MarkSaved()
        {
            _justSaved = true;
            Changed();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null)
        {
            // The caller's name is ignored: every call raises all seven properties, because
            // CanSave, SaveText, StateText and StateFore each depend on several fields.
            foreach (var p in new[] { "Amount", "HasEntry", "Saving", "CanSave", "SaveText", "StateText", "StateFore" }) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }

    /// <summary>
    /// A single static delegate lets PriceBox_Loaded remove and re-add the same handler; a new
    /// lambda on each call would never match the one already attached.
    /// </summary>
    private static readonly TextChangedEventHandler PriceTextChanged = (sender, _) =>
    {
        // Only HasEntry is set here, from whether the box holds non-whitespace text.
        if (sender is MoneyBox b && b.DataContext is PriceRow r) r.HasEntry = !string.IsNullOrWhiteSpace(b.Text);
    };
}
