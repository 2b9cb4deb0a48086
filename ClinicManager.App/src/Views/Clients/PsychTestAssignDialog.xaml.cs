/*
 * A WPF dialog that assigns one catalog test to the given client. The Loaded handler runs three
 * loads in order: the therapist picker, then the catalog (which builds the category chips and
 * applies the filter), then the tariff table. ApplyFilter rebuilds the visible list from _all and
 * picks a selection. That selection drives OnTestSelected, which fills the detail pane and calls
 * ShowPrice. OnSubmit locks the controls through the shared _submitting flag and awaits
 * AssignAsync. It then shows a failure, copies the link when no SMS went out, or closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Services;
using ClinicManager.Core.Sync;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// Assigns a psychological test from the catalog to a client. The test link is sent to
/// the client's phone by SMS, or copied so staff can send it themselves. The test price
/// is shown to users who may see booking money.
/// </summary>
public partial class PsychTestAssignDialog : Window
{
    private readonly Client _client;
    private readonly IPsychTestService _service;
    private readonly ITherapistService _therapistService;
    private readonly PsychTestBillingService _billing;
    /// <summary>
    /// Delegate used to put the public link on the clipboard. It defaults to Clipboard.SetText, and
    /// another action can be passed to the constructor in its place.
    /// </summary>
    private readonly Action<string> _copyLink;

    // tariff map from SERVER prices (client test key → amount in toman;
    // null = this test is put on the price list without a fixed amount).
    // Loading this table is a simple READ-ONLY download; without it the
    // price box simply stays hidden.
    private Dictionary<string, decimal?> _tariffs = new(StringComparer.Ordinal);
    /// <summary>
    /// Written only by SetSubmitting. It makes the Closing handler cancel, stops OnSubmit from
    /// running twice, keeps ClearFailure from hiding the busy panel and keeps OnTestSelected from
    /// re-enabling Submit mid-request.
    /// </summary>
    private bool _submitting;

    /// <summary>
    /// Full catalog as last fetched; it stays empty when the fetch fails. ApplyFilter always
    /// filters from this list, never from _visible.
    /// </summary>
    private IReadOnlyList<PsychTestCatalogItem> _all = Array.Empty<PsychTestCatalogItem>();
    /// <summary>
    /// After BuildChips runs, index 0 is always the “همه” chip with a null Value. OnCategoryToggled
    /// relies on that position.
    /// </summary>
    private readonly ObservableCollection<CategoryChip> _chips = new();
    private readonly ObservableCollection<PsychTestCatalogItem> _visible = new();

    public PsychTestAssignDialog(
        Client client,
        IPsychTestService service,
        ITherapistService? therapistService = null,
        PsychTestBillingService? billing = null,
        Action<string>? copyLink = null)
    {
        _client = client;
        _service = service;
        _copyLink = copyLink ?? Clipboard.SetText;
        var app = Application.Current as App;
        // therapist list: DI first (the service itself opens no connection), App.GetService as fallback
        _therapistService = therapistService
            ?? (app?.Services != null ? app.GetService<ITherapistService>() : null)!;
        // price registration is optional: without App.Services (design mode) the dialog
        // stays usable; without a finance role no price is shown at all.
        _billing = billing
            ?? (app?.Services != null ? TryResolveBilling(app) : null!)!;
        InitializeComponent();

        SubtitleText.Text = $"برای مراجع: {_client.SalutationName}";
        CategoryChips.ItemsSource = _chips;
        TestList.ItemsSource = _visible;
        ShowSmsHint();
        SendSmsCheck.Checked += (_, _) => ShowSmsHint();
        SendSmsCheck.Unchecked += (_, _) => ShowSmsHint();
        TherapistBox.SelectionChanged += (_, _) => ClearFailure();
        // Cancelling Closing while a request is in flight keeps the window open until AssignAsync
        // finishes; the Cancel button is also disabled then.
        Closing += (_, e) => { if (_submitting) e.Cancel = true; };

        // Tariffs load last, after ApplyFilter has already selected a test. The first ShowPrice
        // call therefore saw an empty table and hid the box. LoadTariffsAsync repeats the call for
        // the current selection once the table is in.
        Loaded += async (_, _) =>
        {
            await LoadTherapistsAsync();
            await LoadCatalogAsync();
            await LoadTariffsAsync();
        };
    }

    /// <summary>Test price registration; only users with finance/admin access are served.</summary>
    private static PsychTestBillingService? TryResolveBilling(App app)
    {
        try
        {
            var user = app.GetService<IAuthService>()?.GetCurrentUser();
            // A missing user is passed to the role check as an empty role string.
            if (!RoleAccess.CanCorrectBookingMoney(user?.Role ?? string.Empty))
                return null;
            return app.GetService<PsychTestBillingService>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the server tariff table. A read-only request; if it fails (no
    /// connection or a mistake at the other end) the dialog stays perfectly usable,
    /// only the price box is hidden.
    /// </summary>
    private async Task LoadTariffsAsync()
    {
        if (_billing is null) return;
        try
        {
            var table = await _billing.PricesAsync();
            // Grouping by key keeps the first amount when the server lists a key twice, so
            // ToDictionary cannot throw on a duplicate. For example, rows (K, 100000) and (K,
            // 120000) leave K → 100000.
            _tariffs = table.Items
                .GroupBy(p => p.Key)
                .ToDictionary(g => g.Key, g => g.First().Amount, StringComparer.Ordinal);
        }
        catch
        {
            // On failure the table becomes empty, which ShowPrice treats as "hide the price box".
            _tariffs = new Dictionary<string, decimal?>(StringComparer.Ordinal);
        }
        ShowPrice(TestList.SelectedItem as PsychTestCatalogItem);
    }

    /// <summary>
    /// Price note, with the server table in hand. Formatting comes from the amount
    /// the server itself returned — it is not computed, rounded or multiplied here.
    /// </summary>
    private void ShowPrice(PsychTestCatalogItem? item)
    {
        // An empty table hides the box for every test. That covers a failed download and a server
        // table with no rows alike.
        if (item is null || _tariffs.Count == 0)
        {
            PriceBox.Visibility = Visibility.Collapsed;
            return;
        }

        // A key missing from the table leaves amount null. It gets the same "no amount yet" note
        // as a key listed with a null amount.
        _tariffs.TryGetValue(item.Key, out var amount);
        // Three cases are handled here: no amount gives the warning note, exactly 0m gives the
        // free note, and any other value is shown grouped with the toman unit.
        PriceText.Text = !amount.HasValue
            ? "این آزمون هنوز مبلغ ندارد. اگر پیش از انجام آزمون در «تعرفه آزمون‌ها» مبلغ بگذارید، همان مبلغ حساب می‌شود."
            : amount.Value == 0m
                ? "این آزمون رایگان است."
                : $"مبلغ این آزمون: {TomanText.Grouped(amount.Value)} تومان. وقتی مراجع آزمون را انجام دهد به حساب او نوشته می‌شود.";
        // A resource reference rather than a fixed brush, so the colour follows the current
        // resources. Unpriced tests get the warning colour.
        PriceText.SetResourceReference(TextBlock.ForegroundProperty,
            amount.HasValue ? "TextPrimaryBrush" : "WarningTextBrush");
        PriceBox.Visibility = Visibility.Visible;
    }

    private void ShowSmsHint()
    {
        // A phone made only of whitespace counts as no phone, so the hint promises a copied link
        // instead of an SMS.
        var hasPhone = !string.IsNullOrWhiteSpace(_client.Phone);
        if (SendSmsCheck.IsChecked == true)
            SmsHint.Text = hasPhone
                ? $"پیامک به شماره {JalaliDate.ToPersianDigits(_client.Phone)} می‌رود."
                : "برای این مراجع شماره‌ای ثبت نشده؛ پس از ثبت، لینک آزمون کپی می‌شود تا خودتان بفرستید.";
        else
            SmsHint.Text = "پیامکی نمی‌رود؛ پس از ثبت، لینک آزمون کپی می‌شود تا خودتان بفرستید.";
    }

    private void ClearFailure()
    {
        // StatusBox also hosts the busy message. The _submitting check keeps that message visible
        // when selection changes fire during a submit.
        if (StatusBox.Visibility == Visibility.Visible && !_submitting)
            StatusBox.Visibility = Visibility.Collapsed;
    }

    private void ShowBusy()
    {
        StatusBox.SetResourceReference(Border.BackgroundProperty, "InfoLightBrush");
        StatusTitle.SetResourceReference(TextBlock.ForegroundProperty, "InfoTextBrush");
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "InfoTextBrush");
        StatusTitle.Text = "در حال ثبت و ارسال…";
        StatusText.Text = "چند لحظه صبر کنید.";
        StatusBox.Visibility = Visibility.Visible;
    }

    private void ShowFailure(PsychTestOperationResult result)
    {
        // Failed and any status not listed fall to the default guidance, which asks the user to
        // retry.
        var guidance = result.Status switch
        {
            PsychTestOperationStatus.Offline => "اینترنت را وصل کنید و دوباره «ثبت و ارسال آزمون» را بزنید.",
            PsychTestOperationStatus.NotPermitted => "این کار را مدیر کلینیک یا مشاور همین مراجع می‌تواند انجام دهد.",
            PsychTestOperationStatus.PendingSync => "اطلاعات این مراجع هنوز به سرور نرسیده؛ یک دقیقه بعد دوباره بزنید.",
            _ => "چند لحظه بعد دوباره «ثبت و ارسال آزمون» را بزنید. اگر باز هم نشد با پشتیبانی نیکاوا تماس بگیرید."
        };
        StatusBox.SetResourceReference(Border.BackgroundProperty, "ErrorLightBrush");
        StatusTitle.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
        // The service's own message follows the fixed title; a null message leaves just the title
        // text.
        StatusTitle.Text = $"آزمون ثبت نشد. {result.Message}";
        StatusText.Text = guidance;
        StatusBox.Visibility = Visibility.Visible;
    }

    private async Task LoadTherapistsAsync()
    {
        // neutral sentinel: Null never falls through to therapist_id=0
        var options = new List<TherapistOption>
        {
            new()
            {
                Id = null,
                Name = _client.TherapistId is null
                    ? "هیچ‌کدام — آزمون از طرف کلینیک"
                    : "مشاور پرونده این مراجع"
            }
        };

        // A null service or any exception from GetActiveAsync leaves only the sentinel in the
        // picker. Errors are swallowed, so the dialog still opens.
        if (_therapistService is not null)
        {
            try
            {
                // synced roster only: a local-only therapist has no therapist.id the server can execute
                foreach (var t in await _therapistService.GetActiveAsync())
                    if (t.SyncStatus == SyncStatus.Synced)
                        options.Add(new TherapistOption { Id = t.Id, Name = t.FullName });
            }
            catch
            {
            }
        }

        TherapistBox.ItemsSource = options;

        // the client's own therapist stays the picker default
        if (_client.TherapistId.HasValue
            && options.Any(o => o.Id == _client.TherapistId.Value))
            TherapistBox.SelectedValue = _client.TherapistId.Value;
        else
            TherapistBox.SelectedIndex = 0;
    }

    private async Task LoadCatalogAsync()
    {
        ListStatusText.Text = "در حال دریافت کاتالوگ…";
        var fetch = await _service.GetCatalogAsync();
        if (!fetch.IsOk)
        {
            // ApplyFilter runs first because it overwrites ListStatusText. The error text and
            // colour are set after it so they survive.
            _all = Array.Empty<PsychTestCatalogItem>();
            ApplyFilter();
            ListStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
            ListStatusText.Text = fetch.ErrorMessage ?? "دریافت کاتالوگ ممکن نشد.";
            return;
        }

        _all = fetch.Items;
        BuildChips();
        ApplyFilter();
    }

    private void BuildChips()
    {
        _chips.Clear();
        // Rebuilding the chips resets the filter to “همه”.
        _chips.Add(new CategoryChip { Label = "همه", Value = null, IsSelected = true });

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in _all)
            foreach (var category in item.DisplayCategories)
                counts[category] = counts.TryGetValue(category, out var n) ? n + 1 : 1;

        // Chips are ordered by how many tests carry each category, then by name for ties. Counts
        // A=5, B=5, C=2 give the order همه, A, B, C.
        foreach (var pair in counts.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal))
            _chips.Add(new CategoryChip { Label = pair.Key, Value = pair.Key });
    }

    private void ApplyFilter()
    {
        var query = SearchBox.Text;
        // With “همه” selected, no chip has both IsSelected and a non-null Value, so category is
        // null and no category filter applies.
        var category = _chips.FirstOrDefault(c => c.IsSelected && c.Value != null)?.Value;
        // Captured before _visible.Clear so the same test can be reselected if it still passes the
        // filter.
        var previous = TestList.SelectedItem as PsychTestCatalogItem;

        _visible.Clear();
        foreach (var item in _all)
        {
            if (!item.Matches(query)) continue;
            if (category != null && !item.DisplayCategories.Contains(category, StringComparer.Ordinal)) continue;
            _visible.Add(item);
        }

        ListStatusText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        if (_all.Count == 0)
            ListStatusText.Text = "آزمون فعالی در کاتالوگ وجود ندارد.";
        else if (_visible.Count == 0)
            ListStatusText.Text = "آزمونی با این جست‌وجو پیدا نشد.";
        else
            ListStatusText.Text = $"{JalaliDate.ToPersianDigits(_visible.Count.ToString())} آزمون";

        // Falls back to the first visible test. When nothing is visible, ShowEmptyDetail disables
        // Submit and hides the price box.
        if (previous is not null && _visible.Contains(previous))
            TestList.SelectedItem = previous;
        else if (_visible.Count > 0)
            TestList.SelectedIndex = 0;
        else
            ShowEmptyDetail();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        // Text changes before Loaded are not filtered; LoadCatalogAsync applies the filter itself
        // once the catalog arrives.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void OnCategoryToggled(object sender, RoutedEventArgs e)
    {
        if ((sender as ToggleButton)?.DataContext is not CategoryChip chip) return;
        // the toggle has already flipped IsSelected by the time Click arrives
        var wasSelected = !chip.IsSelected;
        foreach (var c in _chips) c.IsSelected = false;
        // After every click exactly one chip is selected. Clicking the current chip again, or
        // “همه”, returns to the unfiltered list.
        if (wasSelected || chip.Value == null)
            _chips[0].IsSelected = true;  // re-click or “همه” restores the full list
        else
            chip.IsSelected = true;
        ApplyFilter();
    }

    private void OnTestSelected(object sender, SelectionChangedEventArgs e)
    {
        if (TestList.SelectedItem is not PsychTestCatalogItem item)
        {
            ShowEmptyDetail();
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        DetailScroller.Visibility = Visibility.Visible;
        DetailScroller.ScrollToTop();
        // Submit stays disabled if a selection change arrives while a request is in flight.
        SubmitButton.IsEnabled = !_submitting;

        DetailTitle.Text = item.TitleFa;
        DetailCount.Text = item.QuestionCountDisplay;

        DetailCategories.Children.Clear();
        foreach (var category in item.DisplayCategories)
            DetailCategories.Children.Add(BuildCategoryBadge(category));

        // Summary and details are shown as received, newlines intact;
        // they are never trimmed or replaced here.
        DetailSummary.Text = string.IsNullOrWhiteSpace(item.DescriptionFa)
            ? "برای این آزمون خلاصه‌ای ثبت نشده است."
            : item.DescriptionFa;
        var hasDetails = !string.IsNullOrWhiteSpace(item.DetailsFa);
        DetailsHeading.Visibility = hasDetails ? Visibility.Visible : Visibility.Collapsed;
        DetailBody.Visibility = hasDetails ? Visibility.Visible : Visibility.Collapsed;
        // DetailsFa may be null; it is shown as empty while the heading stays collapsed.
        DetailBody.Text = item.DetailsFa ?? string.Empty;

        ShowPrice(item);
        ClearFailure();
    }

    private static Border BuildCategoryBadge(string label)
    {
        var text = new TextBlock { Text = label, FontSize = 12 };
        text.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
        var badge = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 6),
            Child = text
        };
        badge.SetResourceReference(Border.BackgroundProperty, "PrimaryExtraLightBrush");
        return badge;
    }

    private void ShowEmptyDetail()
    {
        EmptyState.Visibility = Visibility.Visible;
        DetailScroller.Visibility = Visibility.Collapsed;
        SubmitButton.IsEnabled = false;
        PriceBox.Visibility = Visibility.Collapsed;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Only the controls are locked while submitting.
    /// </summary>
    private void SetSubmitting(bool submitting)
    {
        _submitting = submitting;
        // Chained assignment, so all three controls get the same enabled state.
        SearchBox.IsEnabled = TestList.IsEnabled = CategoryChips.IsEnabled = !submitting;
        TherapistBox.IsEnabled = SendSmsCheck.IsEnabled = CancelButton.IsEnabled = !submitting;
        // Submit is enabled again only when a test is still selected.
        SubmitButton.IsEnabled = !submitting && TestList.SelectedItem is PsychTestCatalogItem;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Reads the SMS choice before locking, because the result handling below compares it with
        // what actually went out.
        if (_submitting || TestList.SelectedItem is not PsychTestCatalogItem item) return;
        var requestedSms = SendSmsCheck.IsChecked == true;

        SetSubmitting(true);
        ShowBusy();

        // Any SelectedValue that is not an int, the sentinel's null included, becomes null and
        // means no therapist is sent.
        var therapistId = TherapistBox.SelectedValue as int?;

        PsychTestOperationResult result;
        try
        {
            result = await _service.AssignAsync(_client, item.DefinitionId, requestedSms, therapistId);
        }
        catch (Exception)
        {
            // Any exception becomes a Failed result, so the user sees the normal failure panel
            // rather than an unhandled error.
            result = PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                "ارتباط با سرور برقرار نشد.");
        }
        finally
        {
            // Controls unlock before the result is handled, so a failure leaves the dialog ready
            // for another try.
            SetSubmitting(false);
        }

        if (!result.IsSuccess)
        {
            ShowFailure(result);
            return;
        }

        var confirmation = result.Message; // Persian server confirmation, shown verbatim
        // This branch handles both "no SMS requested" and "SMS requested but not sent". In either
        // case staff must send the link themselves.
        if (!requestedSms || !result.SmsSent)
        {
            // no SMS went out: the link is copied so staff can send it themselves
            var link = result.PublicUrl ?? string.Empty;
            var copied = false;
            try
            {
                // A blank link is not copied. A clipboard exception is swallowed and leaves copied
                // false, so the hint points to the client's test list instead.
                if (!string.IsNullOrWhiteSpace(link))
                {
                    _copyLink(link);
                    copied = true;
                }
            }
            catch
            {
            }
            var linkHint = copied
                ? "لینک کپی شد تا خودتان برای مراجع بفرستید."
                : "لینک را از فهرست آزمون‌های این مراجع کپی کنید و خودتان بفرستید.";

            // SMS was not requested, so this outcome is expected and gets a success toast rather
            // than a warning.
            if (!requestedSms)
            {
                ToastService.Success($"آزمون ثبت شد؛ پیامکی نرفت. {linkHint}");
                DialogResult = true;
                return;
            }

            // The server's message is reused as the reason. The fixed text covers a blank message.
            var reason = !string.IsNullOrWhiteSpace(result.Message)
                ? result.Message
                : "اعتبار پیامک کافی نیست یا پنل پیامک با خطا مواجه شد.";
            // The dialog is owned by this window and repeats the link itself when one exists, so
            // it can be copied by hand.
            MessageDialog.ShowWarning(
                $"آزمون ثبت شد، اما پیامک برای مراجع نرفت.\n\nعلت: {reason}\n\n{linkHint}"
                    + (!string.IsNullOrWhiteSpace(link) ? $"\n\n{link}" : string.Empty),
                "پیامک نرفت",
                this);
            ToastService.Warning($"پیامک نرفت. {linkHint}");
            DialogResult = true;
            return;
        }

        // Normal path: the SMS was requested and sent, and the server's confirmation is shown as
        // is.
        ToastService.Success(confirmation);
        DialogResult = true;
    }

    /// <summary>One choice in the therapist picker. Id is null only for the neutral sentinel.</summary>
    public sealed class TherapistOption
    {
        /// <summary>
        /// Bound through the picker; a null Id reaches AssignAsync as no therapist.
        /// </summary>
        public int? Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// One category filter chip. Lives on the UI thread only, so a plain change
    /// notification for IsSelected suffices.
    /// </summary>
    private sealed class CategoryChip : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Label { get; init; } = string.Empty;
        public string? Value { get; init; }   // null = “همه” (no filter)

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Change events are raised only on a real change. When OnCategoryToggled clears
                // every chip, only the chip that was selected notifies.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
