/*
 * A WPF dialog that sends one SMS text to a set of phone numbers tied to a workshop and shows past
 * SMS sent to known participants. The scope radio buttons pick one participant, this workshop's
 * participants, or every participant in the clinic directory. CurrentRecipients turns the chosen
 * scope into a distinct phone list, and both the counter and Send use it. The clinic-wide list and
 * the history tab are each fetched lazily on first need. The _loaded flag keeps event handlers
 * idle until the constructor has filled the controls. After a send, Summary holds the service
 * result, and DialogResult is true only if at least one message went out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Workshops;

/// <summary>دیالوگ پنل پیامک کارگاه: حلقه پیام، جمعیت دریافت‌کننده و تاریخچه.</summary>
public partial class WorkshopSmsDialog : Window
{
    private readonly IWorkshopService _workshopService;
    private readonly ISmsService _smsService;
    private readonly Workshop _workshop;
    /// <summary>
    /// The list is kept by reference, and deleted or phoneless entries are filtered out at each use
    /// rather than once here.
    /// </summary>
    private readonly List<WorkshopParticipant> _workshopParticipants;
    /// <summary>
    /// Set before the history fetch starts so repeated tab changes do not start a second load, and
    /// cleared again when the fetch fails.
    /// </summary>
    private bool _historyLoaded;

    /// <summary>خروجی: نتیجه کامل ارسال.</summary>
    public SmsSendSummary? Summary { get; private set; }

    public WorkshopSmsDialog(
        IWorkshopService workshopService,
        ISmsService smsService,
        Workshop workshop,
        List<WorkshopParticipant> workshopParticipants,
        string initialMessage)
    {
        InitializeComponent();
        _workshopService = workshopService;
        _smsService = smsService;
        _workshop = workshop;
        _workshopParticipants = workshopParticipants;
        // MessageBox here is the named message text box from the XAML, not the WPF message box
        // class.
        MessageBox.Text = initialMessage;

        // Only non-deleted participants with a phone appear, and the stored Phone is trimmed so
        // later comparisons see the same string.
        CmbSingleRecipient.ItemsSource = workshopParticipants
            .Where(p => !p.IsDeleted && !string.IsNullOrWhiteSpace(p.Phone))
            .Select(p => new RecipientOption { Display = p.DisplayName + " — " + p.Phone, Phone = p.Phone!.Trim() })
            .ToList();

        // Set only after the combo is filled, so scope and selection events raised while the XAML
        // is built do nothing.
        _loaded = true;
        RefreshScope();
        UpdateCounter();
        // Credit is read once the window has loaded, and any failure is swallowed inside
        // LoadCreditAsync.
        Loaded += async (_, _) => await LoadCreditAsync();
    }

    private bool _loaded;
    /// <summary>
    /// The null-conditional guards against reads before the radio buttons are assigned.
    /// </summary>
    private bool IsSingle => RbScopeOne?.IsChecked == true;
    private bool IsAllWorkshops => RbScopeAll?.IsChecked == true;

    private void Scope_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        RefreshScope();
    }

    private void SingleRecipient_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        UpdateCounter();
    }

    /// <summary>لیست همه شرکت‌کنندگان کلینیک (برای حالت «همه کارگاه‌ها») — یک‌بار پس از نیاز.</summary>
    private List<RecipientOption> _allWorkshopsRecipients = new();

    /// <summary>
    /// Because the directory fetch is awaited, the summary and counter refresh only after the
    /// clinic-wide list arrives.
    /// </summary>
    private async void RefreshScope()
    {
        CmbSingleRecipient.Visibility = IsSingle ? Visibility.Visible : Visibility.Collapsed;
        ScopeSummary.Visibility = IsSingle ? Visibility.Collapsed : Visibility.Visible;

        if (IsAllWorkshops && _allWorkshopsRecipients.Count == 0)
        {
            try
            {
                var all = await _workshopService.SearchParticipantDirectoryAsync(null, excludeWorkshopId: 0);
                _allWorkshopsRecipients = all
                    .Where(p => !string.IsNullOrWhiteSpace(p.Phone))
                    .Select(p => new RecipientOption { Display = p.FullName, Phone = p.Phone!.Trim() })
                    .ToList();
            }
            catch (Exception ex)
            {
                StatusText.Text = "خواندن فهرست شرکت‌کنندگان ناموفق بود: " + ex.Message;
            }
        }

        UpdateScopeSummary();
        UpdateCounter();
    }

    private void UpdateScopeSummary()
    {
        if (IsSingle) return;
        var recipients = CurrentRecipients().Count;
        ScopeSummaryText.Text = IsAllWorkshops
            ? "پیام به " + PersianCalendarHelper.ToPersianDigits(recipients.ToString()) + " شرکت‌کننده در همه کارگاه‌های کلینیک ارسال می‌شود (شماره‌های تکراری یک‌بار)."
            : $"پیام به {PersianCalendarHelper.ToPersianDigits(recipients.ToString())} شرکت‌کننده کارگاه «{_workshop.Title}» ارسال می‌شود.";
    }

    /// <summary>گیرنده فعلی بر اساس محدوده انتخاب‌شده.</summary>
    private List<string> CurrentRecipients()
    {
        if (IsSingle)
        {
            var item = CmbSingleRecipient.SelectedItem as RecipientOption;
            return item == null ? new List<string>() : new List<string> { item.Phone };
        }

        // Clinic-wide phones were already trimmed when the list was fetched.
        var source = IsAllWorkshops
            ? _allWorkshopsRecipients.Select(r => r.Phone)
            : _workshopParticipants
                .Where(p => !p.IsDeleted && !string.IsNullOrWhiteSpace(p.Phone))
                .Select(p => p.Phone!.Trim());

        // Distinct compares exact strings, so "09121234567" and "+989121234567" count as two
        // recipients.
        return source.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
    }

    private void MessageBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateCounter();

    private void UpdateCounter()
    {
        // Guards calls made before the named counter control exists.
        if (CounterText == null) return;
        var text = MessageBox.Text ?? "";
        var chars = text.Length;
        // A text of up to 70 characters is one part, and longer text uses 67 characters per part,
        // rounded up: 71 gives (71+66)/67 = 2, 134 gives 2, and 135 gives 3.
        var parts = chars == 0 ? 0 : (chars <= 70 ? 1 : (chars + 66) / 67);
        var recipients = CurrentRecipients().Count;
        CounterText.Text =
            $"{PersianCalendarHelper.ToPersianDigits(chars.ToString())} کاراکتر · " +
            $"{PersianCalendarHelper.ToPersianDigits(parts.ToString())} بخش × " +
            $"{PersianCalendarHelper.ToPersianDigits(recipients.ToString())} گیرنده = " +
            $"{PersianCalendarHelper.ToPersianDigits((parts * recipients).ToString())} پیامک";
        // The length counts untrimmed text, so whitespace alone enables Send, and Send_Click
        // rejects it after trimming.
        if (SendButton != null) SendButton.IsEnabled = chars > 0 && recipients > 0;
    }

    private async Task LoadCreditAsync()
    {
        try
        {
            var credit = await _smsService.GetClinicCreditAsync();
            // A null credit leaves the label unchanged, and the empty catch lets the dialog work
            // without showing a balance.
            if (credit != null)
                CreditText.Text = "اعتبار کلینیک: " + PersianCalendarHelper.ToPersianDigits(credit.BalanceDisplay);
        }
        catch { }
    }

    private async void Tabs_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_loaded || _historyLoaded) return;
        // Index 1 is the history tab, and switching to any other tab does not trigger a load.
        if (SmsTabs.SelectedIndex != 1) return;
        await LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        _historyLoaded = true;
        try
        {
            var all = await _workshopService.SearchParticipantDirectoryAsync(null, excludeWorkshopId: 0);
            // For each normalized phone, the first directory entry's name wins; the workshop loop
            // below then overwrites it with DisplayName, including for deleted participants.
            var nameByPhone = new Dictionary<string, string>();
            foreach (var p in all)
            {
                var norm = NormalizePhone(p.Phone);
                if (!string.IsNullOrEmpty(norm) && !nameByPhone.ContainsKey(norm))
                    nameByPhone[norm] = p.FullName;
            }
            // نام جاری کارگاه روی همان شماره را هم اضافه کن
            foreach (var p in _workshopParticipants)
            {
                var norm = NormalizePhone(p.Phone);
                if (!string.IsNullOrEmpty(norm)) nameByPhone[norm] = p.DisplayName;
            }

            // Logs come from one GetLogsPagedAsync call with 0, 200 and null. Only entries whose
            // normalized number is in the name map are kept, newest first.
            var logs = await _smsService.GetLogsPagedAsync(0, 200, null);
            var rows = logs
                .Where(l => nameByPhone.ContainsKey(NormalizePhone(l.PhoneNumber)))
                .OrderByDescending(l => l.SentAt)
                .Select(l => new HistoryRow
                {
                    Who = nameByPhone[NormalizePhone(l.PhoneNumber)] + " — " + l.PhoneNumber,
                    When = JalaliDate.Short(l.SentAt) + " · " + l.StatusDisplay,
                    Body = l.Message
                })
                .ToList();
            HistoryList.ItemsSource = rows;
            HistoryEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            HistoryList.ItemsSource = null;
            HistoryEmpty.Text = "خواندن تاریخچه ناموفق بود: " + ex.Message;
            HistoryEmpty.Visibility = Visibility.Visible;
            // اجازۀ تلاش مجدد
            _historyLoaded = false;
        }
    }

    private static string NormalizePhone(string? phone)
    {
        // Persian digits are converted to English and every non-digit is dropped.
        var digits = new string((PersianCalendarHelper.ToEnglishDigits(phone ?? "")).Where(char.IsDigit).ToArray());
        // "+98 912 123 4567" becomes "989121234567" (12 digits), which becomes "09121234567"; a
        // bare "9121234567" gets the leading 0 on the next line.
        if (digits.StartsWith("98") && digits.Length == 12) digits = "0" + digits[2..];
        if (digits.Length == 10 && digits.StartsWith("9")) digits = "0" + digits;
        return digits;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Recipients are recomputed at click time from the current scope.
        var recipients = CurrentRecipients();
        if (recipients.Count == 0)
        {
            StatusText.Text = IsSingle ? "ابتدا گیرنده را انتخاب کنید." : "هیچ شرکت‌کننده‌ای شماره تلفن معتبر ندارد.";
            return;
        }
        // The trimmed text is what gets sent, while the counter shows the untrimmed length.
        var message = MessageBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            StatusText.Text = "متن پیامک خالی است.";
            SmsTabs.SelectedIndex = 0;
            return;
        }

        SendButton.IsEnabled = false;
        StatusText.Text = "در حال ارسال…";
        try
        {
            // Summary is kept even on failure, so the caller can read it after the dialog is
            // closed by Cancel.
            Summary = await _smsService.SendBulkWithSummaryAsync(recipients, message);
            // Zero sent counts as failure even when IsSuccess is true. The dialog stays open and
            // Send is re-enabled for another try.
            if (!Summary.IsSuccess || Summary.SentCount == 0)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(Summary.Message)
                    ? $"ارسال ناموفق بود؛ {Summary.FailedCount} گیرنده ارسال نشد."
                    : "ارسال ناموفق بود: " + Summary.Message;
                SendButton.IsEnabled = true;
                return;
            }

            // DialogResult becomes true only on this path, with at least one message sent.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "ارسال ناموفق بود: " + ex.Message;
            SendButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Lets the user drag the window by its header.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    /// <summary>گزینه گیرنده منفرد در کمبوی پیامک.</summary>
    public sealed class RecipientOption
    {
        public string Display { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
    }

    /// <summary>ردیف تاریخچه نمایش‌داده‌شده در دیالوگ.</summary>
    public sealed class HistoryRow
    {
        public string Who { get; init; } = string.Empty;
        public string When { get; init; } = string.Empty;
        public string Body { get; init; } = string.Empty;
    }
}
