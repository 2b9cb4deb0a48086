/*
 * A WPF window for viewing and changing one workshop participant's installment plan, with every
 * read and write going through the online service. LoadAsync fetches a context, which may or may
 * not hold a plan, and Render rebuilds the whole body from `_plan`, falling back to the context
 * when there is no plan. Saving the schedule, recording a payment and voiding a receipt all go
 * through PerformAsync. PerformAsync swaps in the plan the server returns and renders again. The
 * shared `_busy` flag blocks new actions and closing the window while any request is running.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.Api;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Services;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// Online installment editing/payment/receipts with preserved optimistic versions
/// and fail-closed unknown-result handling.
/// </summary>
public sealed class WorkshopInstallmentsDialog : Window
{
    private readonly WorkshopInstallmentService _service;
    private readonly Core.Models.WorkshopParticipant _participant;
    private readonly decimal _fee;
    private WorkshopInstallmentPlanDto? _plan;
    private WorkshopInstallmentContextDto? _context;
    private bool _busy;
    /// <summary>
    /// Editable schedule rows that Render rebuilds each time. The id is the server's installment
    /// id, or a new Guid for a row added here; saving reads these controls rather than `_plan`.
    /// </summary>
    private readonly List<(Guid id, PersianDatePicker date, MoneyBox amount)> _entries = new();
    private readonly StackPanel _body = new(), _schedulePanel = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) };
    /// <summary>
    /// Kept across failed attempts so that a retry with identical payment details sends the same
    /// request id; it is cleared only after ReceiveAsync succeeds.
    /// </summary>
    private Guid? _requestId;
    private string? _requestFingerprint;
    /// <summary>
    /// Replaced on every Render; the save closure reads these fields, so it always sees the
    /// controls currently on screen.
    /// </summary>
    private CheckBox _enabled = new(), _due = new();
    private TextBox _before = new(), _hour = new();

    public WorkshopInstallmentsDialog(WorkshopInstallmentService service, Core.Models.WorkshopParticipant participant, decimal fee)
    {
        _service = service; _participant = participant; _fee = fee;
        Title = "اقساط کارگاه"; Width = 690; Height = 740; MinWidth = 520; MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "SurfaceBrush"); SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        var root = new DockPanel { Margin = new Thickness(20) };
        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(new TextBlock { Text = "اقساط · " + participant.DisplayName, FontSize = 20, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = "فقط آنلاین: مالی و اقساط کارگاه به اتصال اینترنت و ورود آنلاین نیاز دارند.", TextWrapping = TextWrapping.Wrap });
        head.Children.Add(_status); head.Children.Add(Action("تازه‌سازی", async () => await LoadAsync())); root.Children.Add(head);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Content = root;
        // Cancelling the close while busy keeps the window alive until the pending call finishes
        // and its result is shown.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        Loaded += async (_, _) => await LoadAsync();
    }
    private Button Action(string title, Func<Task> action)
    {
        var b = new Button { Content = title, Padding = new Thickness(12,6,12,6), Margin = new Thickness(0,5,6,5) };
        // Clicks are ignored while `_busy`, so a double click cannot start a second request before
        // the first returns.
        b.Click += async (_, _) => { if (!_busy) await action(); }; return b;
    }
    private void Label(string text) => _body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,6) });
    private string Money(decimal value) => PersianCalendarHelper.ToPersianDigits(value.ToString("N0")) + " تومان";
    /// <summary>
    /// On failure the previous body and `_plan` stay as they were and only the error text is shown.
    /// </summary>
    private async Task LoadAsync()
    {
        _busy = true; _status.Text = "در حال دریافت اقساط…"; _body.IsEnabled = false;
        try
        {
            _context = await _service.GetContextAsync(_participant.LocalId);
            _plan = _context.Plan;
            Render(); _status.Text = "";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; _body.IsEnabled = true; }
    }
    /// <summary>
    /// If the call throws, `_plan` and the UI are left unchanged, because the server outcome is
    /// unknown; the user is told to refresh to see the real state.
    /// </summary>
    private async Task PerformAsync(Func<Task<WorkshopInstallmentPlanDto>> work)
    {
        _busy = true; _body.IsEnabled = false; _status.Text = "در حال ثبت…";
        try { _plan = await work(); Render(); _status.Text = "ثبت شد."; }
        catch (Exception ex) { _status.Text = ex.Message + " برای بررسی وضعیت از تازه‌سازی استفاده کنید."; }
        finally { _busy = false; _body.IsEnabled = true; }
    }
    /// <summary>
    /// Rows with any amount paid get disabled date and amount fields and no remove button. They
    /// still join `_entries`, so a save sends them back unchanged.
    /// </summary>
    private void AddEntry(Guid id, DateTime date, decimal amount, decimal paid = 0, bool overdue = false)
    {
        var section = new StackPanel { Margin = new Thickness(0,6,0,6) };
        section.Children.Add(new TextBlock { Text = "سررسید و مبلغ قسط" + (overdue ? " · سررسید گذشته" : ""), Margin = new Thickness(0,0,0,5) });
        var d = new PersianDatePicker { SelectedDate = date, IsEnabled = paid == 0 };
        var a = new MoneyBox { Amount = amount, IsEnabled = paid == 0, Margin = new Thickness(0,5,0,5) };
        section.Children.Add(d); section.Children.Add(a);
        if (paid > 0) section.Children.Add(new TextBlock { Text = "دریافت‌شده: " + Money(paid) + " · مانده: " + Money(amount - paid) });
        _entries.Add((id, d, a));
        // Removes the row by id from both the list and the panel; `section` is captured so the
        // right visual is removed.
        if (paid == 0) section.Children.Add(Action("حذف این قسط", () => { _entries.RemoveAll(e => e.id == id); _schedulePanel.Children.Remove(section); return Task.CompletedTask; }));
        _schedulePanel.Children.Add(section);
    }
    private void Render()
    {
        _body.Children.Clear(); _schedulePanel.Children.Clear(); _entries.Clear();
        // With no plan, the figures come from the context. For example, principal 10,000,000 and
        // 2,000,000 already paid leaves 8,000,000 to schedule.
        var principal = _plan?.Principal ?? _context!.Principal; var opening = _plan?.OpeningPaid ?? _context!.AmountPaid;
        Label("دریافت‌شده: " + Money(_plan?.Collected ?? opening) + " · مانده: " + Money(_plan?.Remaining ?? principal - opening));
        Label("برنامه پرداخت — قسط دارای دریافت قابل حذف یا تغییر نیست."); _body.Children.Add(_schedulePanel);
        if (_plan != null)
            foreach (var entry in _plan.Installments)
                AddEntry(entry.Id, entry.DueDate, entry.Amount, entry.Paid, entry.Overdue);
        else AddEntry(Guid.NewGuid(), Core.Time.ClinicClock.Today, Math.Max(0, principal - opening));
        // Adding rows stops silently at 120 entries.
        _body.Children.Add(Action("افزودن قسط", () => { if (_entries.Count < 120) AddEntry(Guid.NewGuid(), Core.Time.ClinicClock.Today, 0); return Task.CompletedTask; }));
        _enabled = new CheckBox { Content = "یادآوری پیامکی اقساط", IsChecked = _plan?.RemindersEnabled == true, Margin = new Thickness(0,12,0,8) };
        _body.Children.Add(_enabled); Label("تعداد روز قبل از سررسید (۰ تا ۳۰)");
        _before = new TextBox { Text = (_plan?.ReminderDaysBefore ?? 1).ToString() }; _body.Children.Add(_before);
        Label("ساعت ارسال به وقت تهران (۰ تا ۲۳)"); _hour = new TextBox { Text = (_plan?.ReminderHour ?? 10).ToString() }; _body.Children.Add(_hour);
        // A null plan or null RemindOnDue leaves this box checked; only an explicit false clears
        // it.
        _due = new CheckBox { Content = "روز سررسید هم یادآوری شود", IsChecked = _plan?.RemindOnDue != false, Margin = new Thickness(0,8,0,8) }; _body.Children.Add(_due);
        Label("هزینه پیامک از اعتبار پیامکی کلینیک کسر می‌شود.");
        var save = Action("ذخیره برنامه و یادآورها", async () =>
        {
            var entries = _entries.Select(e => e.amount.Amount).ToArray();
            // The rows, paid ones included, must add up exactly to principal minus opening, as
            // captured at render time. For example, 5,000,000 + 3,000,000 passes for a remaining
            // 8,000,000, but any zero row, missing date or extra toman fails.
            if (_entries.Count == 0 || entries.Sum() != principal - opening || _entries.Any(e => e.amount.Amount <= 0 || !e.date.SelectedDate.HasValue)) { _status.Text = "جمع اقساط باید دقیقاً برابر مانده قرارداد باشد و تاریخ همه اقساط مشخص باشد."; return; }
            // Persian digits are converted before parsing; the allowed ranges are 0–30 days and
            // hours 0–23.
            if (!int.TryParse(PersianCalendarHelper.ToEnglishDigits(_before.Text), out var daysBefore) || daysBefore < 0 || daysBefore > 30 || !int.TryParse(PersianCalendarHelper.ToEnglishDigits(_hour.Text), out var hour) || hour < 0 || hour > 23) { _status.Text = "روز و ساعت یادآوری را بررسی کنید."; return; }
            // The version comes from the last loaded plan, or from the participant when no plan
            // exists yet.
            var payload = new { version = _plan?.Version ?? _context!.ParticipantVersion, entries = _entries.Select(e => new { id = e.id, dueDate = WireDate.ToWireDate(e.date.SelectedDate!.Value), amount = e.amount.Amount }).ToArray(), remindersEnabled = _enabled.IsChecked == true, reminderDaysBefore = daysBefore, reminderHour = hour, remindOnDue = _due.IsChecked == true };
            await PerformAsync(() => _service.SaveAsync(_participant.LocalId, payload));
        }); save.IsEnabled = _context?.CanConfigure != false; _body.Children.Add(save);
        // Payments and receipts need an existing plan, so the rest is skipped until the first
        // save.
        if (_plan == null) return;
        Label("ثبت دریافت وجه"); var amount = new MoneyBox(); _body.Children.Add(amount);
        // MaxDate stops a payment from being dated in the future.
        var date = new PersianDatePicker { SelectedDate = Core.Time.ClinicClock.Today, MaxDate = Core.Time.ClinicClock.Today }; _body.Children.Add(date);
        var method = new ComboBox { Margin = new Thickness(0,6,0,6), SelectedIndex = 0 };
        foreach (var item in new[] { ("cash","نقدی"),("card","کارت به کارت"),("pos","کارتخوان"),("transfer","حواله"),("online","آنلاین") }) method.Items.Add(new ComboBoxItem { Tag = item.Item1, Content = item.Item2 });
        _body.Children.Add(method);
        var allocation = new ComboBox { Margin = new Thickness(0,6,0,6), SelectedIndex = 0 };
        // The first choice sends a null target, so no specific installment is named.
        allocation.Items.Add(new ComboBoxItem { Content = "از قدیمی‌ترین قسط پرداخت‌نشده", Tag = (Guid?)null });
        foreach (var entry in _plan.Installments.Where(e => e.Remaining > 0)) allocation.Items.Add(new ComboBoxItem { Content = PersianCalendarHelper.FormatShortDate(entry.DueDate) + " · " + Money(entry.Remaining), Tag = entry.Id });
        _body.Children.Add(allocation);
        var pay = Action("ثبت رسید پرداخت", async () =>
        {
            var value = amount.Amount; var paymentDate = date.SelectedDate;
            // The amount cannot exceed the plan's remaining total; a per-installment limit is not
            // checked here.
            if (value <= 0 || value > _plan.Remaining || !paymentDate.HasValue) { _status.Text = "مبلغ یا تاریخ دریافت معتبر نیست."; return; }
            // Declining the confirmation for a small amount abandons the payment without sending
            // anything.
            if (Core.Money.TomanText.IsSmallPaymentAmount(value) && !MessageDialog.ShowConfirm(Core.Money.TomanText.SmallPaymentConfirmationMessage(value), "تایید مبلغ کمتر از ۱٬۰۰۰ تومان", "بله", "خیر", this)) return;
            var m = (method.SelectedItem as ComboBoxItem)?.Tag as string ?? "cash";
            var target = (allocation.SelectedItem as ComboBoxItem)?.Tag as Guid?;
            // Invariant formatting keeps the key stable across cultures. For example, resending
            // 500000, the same date, "cash" and the same target reuses the old request id, while
            // changing any part creates a new one.
            var fingerprint = FormattableString.Invariant($"{value}:{WireDate.ToWireDate(paymentDate.Value)}:{m}:{target}");
            if (_requestFingerprint != fingerprint) { _requestFingerprint = fingerprint; _requestId = Guid.NewGuid(); }
            var payload = new { version = _plan.Version, requestId = _requestId, amount = value, paidOn = WireDate.ToWireDate(paymentDate.Value), method = m, targetInstallmentId = target };
            // The request id is cleared inside the work delegate, so it is reset only when
            // ReceiveAsync returns and survives an exception.
            await PerformAsync(async () => { var result = await _service.ReceiveAsync(_participant.LocalId, payload); _requestId = null; _requestFingerprint = null; return result; });
        });
        // Disabled once nothing remains, or when the context explicitly forbids receiving.
        pay.IsEnabled = (_context?.CanReceive != false) && _plan.Remaining > 0; _body.Children.Add(pay);
        Label("رسیدهای ثبت‌شده");
        foreach (var receipt in _plan.Receipts)
        {
            Label(Money(receipt.Amount) + " · " + PersianCalendarHelper.FormatShortDate(receipt.PaidOn) + (receipt.IsVoid ? " · باطل‌شده: " + receipt.VoidReason : ""));
            if (receipt.IsVoid) continue;
            // Voiding controls appear only for roles passing CanDeleteWorkshop; with no current
            // user, an empty role is checked.
            if (!Core.Models.RoleAccess.CanDeleteWorkshop(App.Current.GetService<Core.Interfaces.IAuthService>().GetCurrentUser()?.Role ?? "")) continue;
            var reason = new TextBox { MaxLength = 500, ToolTip = "دلیل ابطال رسید اشتباه" }; _body.Children.Add(reason);
            _body.Children.Add(Action("اصلاح رسید اشتباه", async () =>
            {
                if (string.IsNullOrWhiteSpace(reason.Text)) { _status.Text = "دلیل ابطال رسید را وارد کنید."; return; }
                if (!MessageDialog.ShowConfirm("رسید باطل می‌شود؛ این عملیات عودت بانکی وجه انجام نمی‌دهد. ادامه می‌دهید؟", "اصلاح رسید", "بله", "خیر", this)) return;
                // The version is read from `_plan` when clicked, which is the plan this receipt
                // list was rendered from.
                await PerformAsync(() => _service.VoidAsync(_participant.LocalId, receipt.Id, new { version = _plan!.Version, reason = reason.Text.Trim() }));
            }));
        }
        // Reminders carrying an error message are listed as plain labels at the end.
        foreach (var reminder in _plan.Reminders.Where(r => !string.IsNullOrEmpty(r.Error))) Label(reminder.Error!);
    }
}
