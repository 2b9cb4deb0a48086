/*
 * Records a psychological test done at the clinic without creating an appointment. The user picks
 * a client, a priced test, an optional ordering therapist, a date and the charge, and the dialog
 * sends one request to PsychTestBillingService. LoadDataAsync fills clients, therapist choices and
 * the tariff on load and on retry, and is the only place that enables saving. Every edit goes
 * through FieldChanged, which hides old errors, applies the zero-amount payment rule and rebuilds
 * the summary. The _busy flag blocks reentry, retry and closing while a load or save runs.
 */
using ClinicManager.App.Controls;
using ClinicManager.App.Services;
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Time;
using ClinicManager.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClinicManager.App.Views.PsychTests;

public partial class RecordInClinicTestDialog : HandyControl.Controls.Window
{
    /// <summary>
    /// Row for one client in the search results. Id is the server id that Save_Click requires to be
    /// positive, and LocalId is sent alongside it.
    /// </summary>
    public sealed class ClientItem
    {
        public int Id { get; init; }
        public Guid LocalId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Meta { get; init; } = string.Empty;
        /// <summary>
        /// Name alone when there is no meta; otherwise the name followed by the file number and
        /// phone in parentheses.
        /// </summary>
        public string FullName => string.IsNullOrEmpty(Meta) ? Name : Name + " (" + Meta + ")";
        public int? TherapistId { get; init; }
        /// <summary>
        /// Normalized text searched by ClientSearch_Changed. It is built once per client in ToItem,
        /// so typing does not re-normalize the whole list.
        /// </summary>
        internal string SearchKey { get; init; } = string.Empty;
    }

    public sealed class TestOption
    {
        public string Key { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// Null means the tariff sets no price, which is not the same as zero (free). Each case
        /// gets its own label and its own amount hint.
        /// </summary>
        public decimal? Amount { get; init; }
        public string PriceLabel => Amount is null ? "بدون مبلغ" : Amount == 0m ? "رایگان" : TomanText.Grouped(Amount.Value) + " تومان";
    }

    public sealed class TherapistOption
    {
        /// <summary>
        /// Null marks the "none" entry, meaning the clinic itself ordered the test; UpdateSummary
        /// and the request both depend on this.
        /// </summary>
        public int? Id { get; init; }
        public Guid? LocalId { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// Tag is sent to the service as PaymentMethod, and Label is the visible combo text used in the
    /// summary. The first entry is preselected and is also the fallback tag in Save_Click.
    /// </summary>
    private static readonly (string Tag, string Label)[] PaymentMethods =
    {
        ("pos", "کارت‌خوان"),
        ("cash", "نقدی"),
        ("card", "کارت به کارت"),
        ("transfer", "واریز به حساب"),
        ("online", "آنلاین"),
    };

    /// <summary>
    /// Limits how many search hits are listed. The search takes one more than this so it can tell
    /// the user that further matches exist.
    /// </summary>
    private const int MaxClientResults = 8;
    private readonly PsychTestBillingService _billingService;
    private readonly int? _preselectedClientId;
    private readonly IClientService? _clientService;
    private readonly ITherapistService? _therapistService;
    /// <summary>
    /// Clients are fetched only while this list is empty, so it is kept across retries.
    /// </summary>
    private List<ClientItem> _clients = new();
    private List<TestOption> _tests = new();
    private ClientItem? _selectedClient;
    /// <summary>
    /// True while a load or save runs; it blocks retry, a second save and closing the window.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by a fully successful load and never reset, so saving stays possible once any load
    /// has succeeded.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Idempotency key sent with each save. It is regenerated only when the form content differs
    /// from the previous attempt, so retrying an unchanged form after a failure sends the same id.
    /// </summary>
    private Guid _requestId = Guid.NewGuid();
    /// <summary>
    /// Signature of the last attempted save; null until the first attempt.
    /// </summary>
    private string? _requestSignature;

    /// <summary>
    /// کادر «ثبت آزمون بدون ایجاد نوبت» در فرم پرونده. همان تعرفه و تسویه مسیر
    /// رزرو را می‌گیرد.
    /// </summary>
    public RecordInClinicTestDialog(PsychTestBillingService billingService, int? preselectedClientId = null,
        IClientService? clientService = null, ITherapistService? therapistService = null)
    {
        InitializeComponent();
        _billingService = billingService;
        _preselectedClientId = preselectedClientId;
        var app = Application.Current as App;
        // A passed-in service wins. Otherwise it is resolved from the application's service
        // provider, and it stays null when there is none, which leaves that list empty.
        _clientService = clientService ?? (app?.Services is null ? null : app.GetService<IClientService>());
        _therapistService = therapistService ?? (app?.Services is null ? null : app.GetService<ITherapistService>());

        // آزمون در حال انجام/ثبت است → تا امروز ثبت می‌شود، نه تخمین تاریخ.
        TestDatePick.SelectedDate = ClinicClock.Today;
        // A recorded test cannot lie in the future; Save_Click checks this again.
        TestDatePick.MaxDate = ClinicClock.Today;
        PaymentDatePick.SelectedDate = ClinicClock.Today;
        TestDatePick.DateSelected += (_, _) => FieldChanged();
        PaymentDatePick.DateSelected += (_, _) => FieldChanged();
        AmountBox.AmountChanged += (_, _) => FieldChanged();
        // Raw text changes are handled too, so clearing the box updates the summary and the zero
        // rule even though AmountEntered then reports no amount.
        AmountBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => FieldChanged()));

        foreach (var method in PaymentMethods)
            PaymentMethodCombo.Items.Add(new ComboBoxItem { Tag = method.Tag, Content = method.Label });
        PaymentMethodCombo.SelectedIndex = 0;

        UpdateSummary();

        // Data is fetched only once the window is shown.
        Loaded += async (_, _) => await LoadDataAsync();
        Closing += (_, e) =>
        {
            // Keeps the window open until the running load or save finishes.
            if (_busy) e.Cancel = true;
        };
    }

    private async Task LoadDataAsync()
    {
        _busy = true;
        SaveButton.IsEnabled = false;
        // موفقیت‌آمیز شدن همین واکشی تنها جایی است که دکمهٔ ثبت باز می‌شود
        // (پایان متد) — پس خطای واکشی قبلی نباید باقی بماند.
        LoadErrorBox.Visibility = Visibility.Collapsed;
        // Retry stays disabled during the fetch and is re-enabled in finally, whatever the
        // outcome.
        RetryLoadButton.IsEnabled = false;
        try
        {
            // Skipped when clients are already held, so a retry after a therapist or price failure
            // does not refetch them.
            if (_clientService is not null && _clients.Count == 0)
            {
                var patients = await _clientService.GetAllAsync(0, int.MaxValue);
                _clients = patients.Select(ToItem).ToList();
            }

            // انتخاب مشاور اختیاری است؛ «هیچ‌کدام» = مسئولیت کلینیک.
            var therapistOptions = new List<TherapistOption> { new() { Id = null, Name = "هیچ‌کدام — آزمون از طرف کلینیک" } };
            if (_therapistService is not null)
            {
                foreach (var t in await _therapistService.GetActiveAsync())
                    therapistOptions.Add(new TherapistOption { Id = t.Id, LocalId = t.LocalId, Name = t.FullName });
            }
            // The therapist list is rebuilt on each load. The old choice is saved first, "none" is
            // set as the default, and then the old value is applied again.
            var therapistKeep = TherapistCombo.SelectedValue;
            TherapistCombo.ItemsSource = therapistOptions;
            TherapistCombo.SelectedIndex = 0;
            if (therapistKeep is not null) TherapistCombo.SelectedValue = therapistKeep;

            // اگر از فرم پرونده همان مراجع باز شده بود،
            // همان انتخاب می‌شود و فقط آزمون پرسیده می‌شود. حالت جستجو
            // فقط وقتی دیده می‌شود که مراجعی انتخاب نشده.
            if (_selectedClient is null && _preselectedClientId is int preid)
            {
                var preselected = _clients.FirstOrDefault(c => c.Id == preid);
                if (preselected is not null) SelectClient(preselected);
            }
            if (_selectedClient is null) ShowClientSearch();

            // Prices load last. If they fail, _loaded stays false even though clients and
            // therapists were refreshed.
            var prices = await _billingService.PricesAsync();
            // فهرست را از نو می‌سازیم — نباید آزمونی که
            // کلینیک از تعرفه برداشته در فهرست مانده باشد. اگر آزمون
            // قبلاً انتخاب شده، همان انتخاب هم اگر هنوز هست حفظ می‌شود.
            var keepTestKey = TestCombo.SelectedValue as string;
            _tests = prices.Items.Select(p => new TestOption { Key = p.Key, Title = p.Title, Amount = p.Amount }).ToList();
            TestCombo.ItemsSource = _tests;
            if (keepTestKey is not null) TestCombo.SelectedValue = keepTestKey;
            _loaded = true;
        }
        catch (Exception ex)
        {
            // The fixed lead text is followed by HumanError's rendering of the exception.
            LoadErrorText.Text = "فهرست آزمون‌ها یا مشاوران خوانده نشد. " + TestBillingDialog.HumanError(ex);
            LoadErrorBox.Visibility = Visibility.Visible;
        }
        finally
        {
            _busy = false;
            RetryLoadButton.IsEnabled = true;
            // A later failed retry leaves saving enabled when an earlier load succeeded.
            SaveButton.IsEnabled = _loaded;
            UpdateSummary();
        }
    }

    private async void RetryLoad_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await LoadDataAsync();
    }

    /// <summary>
    /// Meta joins the non-blank file number and phone, each converted to Persian digits. The search
    /// key covers the full name, salutation name, file number and phone.
    /// </summary>
    private static ClientItem ToItem(Client c)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.FileNumber)) meta.Add("پرونده " + JalaliDate.ToPersianDigits(c.FileNumber));
        if (!string.IsNullOrWhiteSpace(c.Phone)) meta.Add("تلفن " + JalaliDate.ToPersianDigits(c.Phone));
        return new ClientItem
        {
            Id = c.Id,
            LocalId = c.LocalId,
            Name = c.SalutationName,
            Meta = string.Join("، ", meta),
            TherapistId = c.TherapistId,
            SearchKey = Normalize($"{c.FullName} {c.SalutationName} {c.FileNumber} {c.Phone}"),
        };
    }

    /// <summary>
    /// Brings stored keys and queries to one form, so matching ignores digit script, the Arabic
    /// versus Persian forms of yeh and kaf, zero-width non-joiners (which become spaces) and letter
    /// case.
    /// </summary>
    private static string Normalize(string text) =>
        JalaliDate.ToEnglishDigits(text ?? string.Empty).Replace('ي', 'ی').Replace('ك', 'ک')
            .Replace("\u200c", " ").ToLowerInvariant();

    private void ClientSearch_Changed(object sender, TextChangedEventArgs e)
    {
        ClientSearchPlaceholder.Visibility = string.IsNullOrEmpty(ClientSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        var query = Normalize(ClientSearch.Text).Trim();
        // An empty or all-space query hides the list and restores the instruction hint.
        if (query.Length == 0)
        {
            ClientResults.ItemsSource = null;
            ClientResults.Visibility = Visibility.Collapsed;
            ClientSearchHint.Text = "چند حرف از نام یا شماره پرونده را بنویسید و مراجع را از فهرست انتخاب کنید.";
            return;
        }

        // واژه‌ها جدا جدا (AND) در کلید جست‌وجوی مراجع پیدا می‌شوند.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word must occur in the key, in any order: the query "ali 12" matches only keys
        // containing both. Nine hits are taken so that more than MaxClientResults (8) means
        // further matches exist, but only eight are shown.
        var results = _clients.Where(c => words.All(w => c.SearchKey.Contains(w, StringComparison.Ordinal))).Take(9).ToList();
        ClientResults.ItemsSource = results.Take(MaxClientResults).ToList();
        ClientResults.Visibility = results.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ClientSearchHint.Text = results.Count == 0
            ? (_clients.Count == 0 ? "فهرست مراجعان این رایانه خالی است." : "مراجعی با این نام یا شماره پیدا نشد.")
            : (results.Count > MaxClientResults ? "نتیجه‌های بیشتری هست؛ برای پیدا کردن سریع‌تر، بیشتر بنویسید." : "روی نام مراجع بزنید.");
    }

    private void ClientResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern skips the null selection that ShowClientSearch causes when it clears the
        // list.
        if (ClientResults.SelectedItem is ClientItem item) SelectClient(item);
    }

    private void SelectClient(ClientItem item)
    {
        _selectedClient = item;
        SelectedClientName.Text = item.Name;
        SelectedClientMeta.Text = item.Meta;
        SelectedClientMeta.Visibility = string.IsNullOrEmpty(item.Meta) ? Visibility.Collapsed : Visibility.Visible;
        SelectedClientCard.Visibility = Visibility.Visible;
        ClientSearchPanel.Visibility = Visibility.Collapsed;
        // مشاور پیش‌فرض از پرونده می‌آید؛ اگر مراجع مشاوری ندارد، گزینهٔ اول انتخاب می‌شود.
        if (TherapistCombo.ItemsSource is IEnumerable<TherapistOption> opts
            && item.TherapistId is int tid && opts.Any(o => o.Id == tid))
            TherapistCombo.SelectedValue = tid;
        else if (TherapistCombo.Items.Count > 0)
            TherapistCombo.SelectedIndex = 0;
        FieldChanged();
    }

    private void ChangeClient_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the selection sends the dialog back to search mode, and the summary shows the
        // client as missing.
        _selectedClient = null;
        ShowClientSearch();
        ClientSearch.Focus();
        FieldChanged();
    }

    private void ShowClientSearch()
    {
        SelectedClientCard.Visibility = Visibility.Collapsed;
        ClientSearchPanel.Visibility = Visibility.Visible;
        // Clearing the selection lets the same client be picked again and still raise
        // SelectionChanged.
        ClientResults.SelectedItem = null;
    }

    private void TestCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        TestPlaceholder.Visibility = TestCombo.SelectedItem is null ? Visibility.Visible : Visibility.Collapsed;
        if (TestCombo.SelectedItem is not TestOption test)
        {
            AmountHint.Text = "اول آزمون را انتخاب کنید؛ مبلغ تعرفه خودش نوشته می‌شود.";
            FieldChanged();
            return;
        }

        // مبلغ همان تعرفه است؛ دستی فقط برای تخفیف.
        AmountBox.ShowZero = test.Amount == 0m;
        AmountBox.Amount = test.Amount ?? 0m;
        AmountHint.Text = test.Amount is null
            ? "برای این آزمون مبلغی تعیین نشده؛ مبلغی را که گرفته‌اید یا باید بگیرید بنویسید. اگر رایگان بوده، صفر بنویسید."
            : test.Amount == 0m
                ? "این آزمون در تعرفه کلینیک رایگان است. اگر پولی گرفته‌اید، مبلغ را بنویسید."
                : "مبلغ تعرفه (" + TomanText.Grouped(test.Amount.Value) + " تومان) نوشته شد. اگر تخفیف داده‌اید، عوضش کنید.";
        FieldChanged();
    }

    private void ImmediatePayment_Changed(object sender, RoutedEventArgs e)
    {
        // Payment fields and the "added to debt" hint are shown alternately.
        PaymentFields.Visibility = ImmediatePaymentCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PaymentHint.Visibility = ImmediatePaymentCheck.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        FieldChanged();
    }

    /// <summary>
    /// Shared SelectionChanged handler for combos that only need the summary refreshed.
    /// </summary>
    private void AnyField_Changed(object sender, SelectionChangedEventArgs e) => FieldChanged();

    /// <summary>
    /// Blank text counts as not entered, which the summary and Save_Click treat differently from an
    /// entered zero.
    /// </summary>
    private bool AmountEntered => !string.IsNullOrWhiteSpace(AmountBox.Text);

    private void FieldChanged()
    {
        // These named elements may still be null while InitializeComponent raises events for
        // controls created earlier.
        if (ErrorBox is not null) ErrorBox.Visibility = Visibility.Collapsed;
        if (SummaryText is null) return;
        // A free test takes no payment. Typing 0 disables the checkbox and unticks it, while an
        // empty box leaves it enabled.
        var zero = AmountEntered && AmountBox.Amount == 0m;
        ImmediatePaymentCheck.IsEnabled = !zero;
        if (zero && ImmediatePaymentCheck.IsChecked == true) ImmediatePaymentCheck.IsChecked = false;
        UpdateSummary();
    }

    /// <summary>
    /// Picks the payment sentence in this order: amount missing, zero, paid now, otherwise added to
    /// the client's debt.
    /// </summary>
    private void UpdateSummary()
    {
        if (SummaryText is null) return;
        var who = _selectedClient?.Name ?? "(مراجع انتخاب نشده)";
        var testTitle = (TestCombo.SelectedItem as TestOption)?.Title ?? "(آزمون انتخاب نشده)";
        var date = TestDatePick.SelectedDate is null ? "(روز انتخاب نشده)" : JalaliDate.DayMonthYear(TestDatePick.SelectedDate.Value);
        // Only a therapist with an id counts as the orderer; the "none" entry reads as ordered by
        // the clinic.
        var orderedBy = (TherapistCombo.SelectedItem as TherapistOption) is { Id: not null } t ? "به دستور " + t.Name : "از طرف کلینیک";
        string paid;
        if (!AmountEntered) paid = "مبلغ هنوز نوشته نشده.";
        else if (AmountBox.Amount == 0m) paid = "آزمون رایگان ثبت می‌شود.";
        else if (ImmediatePaymentCheck.IsChecked == true)
        {
            var method = (PaymentMethodCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            paid = $"مبلغ {TomanText.Grouped(AmountBox.Amount)} تومان {method} گرفته شد و بدهی نمی‌ماند.";
        }
        else paid = "مبلغ " + TomanText.Grouped(AmountBox.Amount) + " تومان به بدهی مراجع اضافه می‌شود.";
        SummaryText.Text = $"آزمون «{testTitle}» برای {who}، روز {date}، {orderedBy}. {paid}";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
        // Layout is updated first so BringIntoView scrolls to the newly shown box at its real
        // size.
        UpdateLayout();
        ErrorBox.BringIntoView();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        SaveButton.IsEnabled = CancelButton.IsEnabled = false;
        SaveButton.Content = "در حال ثبت…";
        ErrorBox.Visibility = Visibility.Collapsed;
        try
        {
            var client = _selectedClient;
            // Validation throws, and the catch block shows the message; the step numbers in the
            // messages refer to the form's steps.
            if (client is null || client.Id <= 0) throw new InvalidOperationException("مراجع را انتخاب کنید (گام ۱).");
            if (TestCombo.SelectedItem is not TestOption test || string.IsNullOrWhiteSpace(test.Key)) throw new InvalidOperationException("آزمون را انتخاب کنید (گام ۲).");
            if (TestDatePick.SelectedDate is null) throw new InvalidOperationException("روز انجام آزمون را انتخاب کنید (گام ۴).");
            // MaxDate limits only the picker, so the future-date rule is enforced here as well.
            if (TestDatePick.SelectedDate.Value.Date > ClinicClock.Today.Date) throw new InvalidOperationException("روز آزمون نمی‌تواند بعد از امروز باشد.");

            var amount = AmountBox.Amount;
            if (!AmountEntered) throw new InvalidOperationException("مبلغ آزمون را بنویسید. برای آزمون رایگان صفر بنویسید.");
            // Amounts must be whole tomans from 0 to 100,000,000,000, which also keeps the later
            // cast to long exact.
            if (amount < 0 || amount > 100_000_000_000m || amount != decimal.Truncate(amount))
                throw new InvalidOperationException("مبلغ آزمون نامعتبر است.");

            var date = TestDatePick.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The "none" entry yields null here, so the test is sent without a therapist.
            var therapistId = TherapistCombo.SelectedValue as int?;
            var immediate = ImmediatePaymentCheck.IsChecked == true;
            if (immediate && amount == 0m) throw new InvalidOperationException("آزمون رایگان پولی ندارد؛ تیک دریافت هزینه را بردارید.");
            // "pos" is sent even without immediate payment; payDate then stays null.
            var method = "pos";
            string? payDate = null;
            if (immediate)
            {
                if (PaymentDatePick.SelectedDate is null) throw new InvalidOperationException("روز پرداخت را انتخاب کنید.");
                payDate = PaymentDatePick.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                method = (PaymentMethodCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pos";
            }

            // کلید مرجع: هر تغییر فرم = درخواست تازه.
            var signature = $"{client.Id}|{test.Key}|{therapistId}|{date}|{amount}|{immediate}|{method}|{payDate}";
            // The first attempt keeps the id made at construction. Changing the amount from 500000
            // to 450000 alters the signature and draws a new Guid, while an identical retry reuses
            // the id.
            if (_requestSignature is not null && _requestSignature != signature) _requestId = Guid.NewGuid();
            _requestSignature = signature;

            var request = new InClinicTestRequestDto
            {
                ClientId = client.Id,
                ClientLocalId = client.LocalId,
                DefinitionKey = test.Key,
                TherapistId = therapistId,
                TherapistLocalId = (TherapistCombo.SelectedItem as TherapistOption)?.LocalId,
                TestDate = date,
                Amount = (long)amount,
                ImmediatePayment = immediate,
                PaymentMethod = method,
                PaymentDate = payDate,
                RequestId = _requestId,
            };

            await _billingService.RecordInClinicAsync(request);
            // Cleared before DialogResult is set, because closing runs the Closing handler, which
            // would cancel the close while busy.
            _busy = false;
            ToastService.Success($"آزمون «{test.Title}» برای {client.Name} ثبت شد.", Owner);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Messages containing an Arabic-script character (U+0600 to U+06FF), such as the
            // validation messages above, are shown as they are; others go through HumanError.
            ShowError(ex.Message.Any(c => c >= '؀' && c <= 'ۿ') ? ex.Message : TestBillingDialog.HumanError(ex));
        }
        finally
        {
            // Runs on success as well, while the window is closing, and restores the buttons after
            // a failure.
            _busy = false;
            SaveButton.Content = "ثبت آزمون";
            SaveButton.IsEnabled = CancelButton.IsEnabled = true;
        }
    }
}
