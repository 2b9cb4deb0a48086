/*
 * Shows one session's details in a modal window and hands the user's choice back to the caller
 * through ActionTaken and DialogResult, with DataChanged set when payments or extras were changed
 * here. The constructor resolves the signed-in role before rendering, because LoadSessionDetails
 * hides fees and clinical cards for therapists. It then starts async work without awaiting it:
 * extras for completed sessions, payment figures for non-therapists, or the confidentiality check
 * for therapists, which can change card and button visibility after the first render. Payment
 * edits and deletions reload the figures in place. Edit, delete, complete and cancel only close
 * the dialog and leave the work to the caller.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.App.Helpers;
using ClinicManager.App.Views.Shared;
using ClinicManager.App.Views.Appointments;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Services;
using ClinicManager.Core.Help;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;

namespace ClinicManager.App.Views.Sessions;

/// <summary>
/// Detail dialog for viewing session information
/// </summary>
public partial class SessionDetailDialog : Window
{
    /// <summary>
    /// The session being shown; the extras handler replaces its ExtraCharges and every re-render
    /// reads from it.
    /// </summary>
    private readonly Session _session;
    private readonly IAuthService _authService;
    /// <summary>
    /// Set only by ConfigureForRole; it stays false when nobody is signed in, so a missing user
    /// gets the non-therapist layout.
    /// </summary>
    private bool _isTherapistRole;
    
    /// <summary>
    /// Holds "edit", "delete", "complete" or "cancel" when a button closes the dialog with
    /// DialogResult true; it stays null when the window is closed any other way.
    /// </summary>
    public string? ActionTaken { get; private set; }
    
    public SessionDetailDialog(Session session)
    {
        InitializeComponent();

        _session = session;
        new AssistantPageHint(HelpPageKey.Sessions, "جزئیات جلسه", "sessions", AssistantPageHint.ConfirmedServerId(session)).Track(this);
        // Resolved before ConfigureForRole and every later role check, all of which read the
        // current user through it.
        _authService = App.Current.GetService<IAuthService>();
        
        // Must run before LoadSessionDetails, which branches on _isTherapistRole.
        ConfigureForRole();
        LoadSessionDetails();
        
        // Service extras are shown for completed sessions.
        if (_session.Status == "completed")
        {
            ExtrasPanel.Visibility = Visibility.Visible;
            ExtrasPanel.Changed += async (_, _) =>
                {
                    // Pull the recomputed extra charges onto the in-memory
                    // session and re-render the summary, so the fee label and
                    // balance reflect the change in this same open dialog.
                    var fresh = await App.Current.GetService<ISessionService>().GetByIdAsync(_session.Id);
                    // If the refetch returns null, the old extras are kept but the summary is
                    // still re-rendered and DataChanged is still set.
                    if (fresh != null)
                        _session.ExtraCharges = fresh.ExtraCharges;
                    DataChanged = true;
                    LoadSessionDetails();
                    await LoadFinancialInfoAsync();
                };
            // Not awaited; LoadExtrasAsync catches its own errors and reports them on the panel.
            _ = LoadExtrasAsync();
        }

        // Therapists never load payment figures, and LoadSessionDetails collapses the financial
        // card for them.
        if (!_isTherapistRole)
        {
            _ = LoadFinancialInfoAsync();
        }
        else
        {
            // Finishes after the synchronous render, so clinical cards and the edit, complete and
            // report buttons may change once the note and appointment lookups return.
            _ = ApplyTherapistConfidentialityAsync();
        }
    }

    private async System.Threading.Tasks.Task LoadExtrasAsync()
    {
        try
        {
            // The second argument is the CanCorrectBookingMoney result for the current role, the
            // same rule that gates payment edits and deletions; an empty role string is used when
            // nobody is signed in.
            await ExtrasPanel.LoadAsync(
                _session.Id,
                RoleAccess.CanCorrectBookingMoney(_authService.GetCurrentUser()?.Role ?? ""),
                App.Current.GetService<ClinicManager.Services.SessionExtraChargeService>());
        }
        catch (System.Exception ex)
        {
            ExtrasPanel.ShowLoadError(ex);
        }
    }

    private void ConfigureForRole()
    {
        var user = _authService.GetCurrentUser();
        // With no user, _isTherapistRole stays false and the report button keeps the visibility
        // declared in XAML.
        if (user == null) return;

        _isTherapistRole = RoleAccess.IsTherapistRole(user.Role);
        // Report is gated by the shared matrix, not in code.
        SoapNoteButton.Visibility = RoleAccess.CanViewMedicalRecords(user.Role)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    
    /// <summary>
    /// Called from the constructor, from the extras handler, and after a payment is edited or
    /// deleted, so the same labels and list are overwritten in place each time.
    /// </summary>
    private async System.Threading.Tasks.Task LoadFinancialInfoAsync()
    {
        try
        {
            var paymentService = App.Current.GetService<IPaymentService>();
            // Scope every figure to the payments linked to this session's
            // appointment (or the session itself).
            var paymentsByClient = await paymentService.GetByClientAsync(_session.ClientId);
            // A session without an appointment passes -1 in place of the appointment id, alongside
            // the session and client ids.
            var relevantPayments = AppointmentMoney.Linked(
                paymentsByClient,
                _session.AppointmentId ?? -1, _session.Id, _session.ClientId);
            var totalPaid = AppointmentMoney.Paid(relevantPayments);
            var depositPaid = AppointmentMoney.DepositPaid(relevantPayments);
            // The remaining balance comes from the service for this session rather than being
            // worked out from the filtered payments above.
            var remaining = await paymentService.GetSessionRemainingAsync(_session.Id);

            // Deleting a payment is a controlled correction, gated by
            // CanCorrectBookingMoney.
            var dlgRole = _authService.GetCurrentUser()?.Role;
            // Worked out once before the UI block, so every payment row gets the same delete
            // visibility.
            bool canDeletePayments = dlgRole != null
                && RoleAccess.CanCorrectBookingMoney(dlgRole);

            // Update UI on UI thread
            Dispatcher.Invoke(() =>
            {
                // "N0" gives group separators and no decimals, so 1500000 becomes 1,500,000
                // (separator per current culture) before its digits are converted to Persian.
                DepositAmountText.Text = $"{depositPaid.ToString("N0").ToPersianDigits()} تومان";
                TotalPaidText.Text = $"{totalPaid.ToString("N0").ToPersianDigits()} تومان";
                RemainingAmountText.Text = $"{remaining.ToString("N0").ToPersianDigits()} تومان";

                // Show payment history
                var paymentDisplayItems = relevantPayments
                    .OrderByDescending(p => p.PaymentDate)
                    .Take(10)
                    .Select(p => new PaymentDisplayItem
                    {
                        TypeDisplay = p.PaymentTypeDisplay,
                        DateDisplay = p.PaymentDate.FormatShortDate(),
                        MethodDisplay = p.PaymentMethodDisplay,
                        AmountDisplay = $"{p.FinalAmount.ToString("N0").ToPersianDigits()} تومان",
                        PaymentId = p.Id,
                        DeleteVisibility = canDeletePayments
                            ? Visibility.Visible : Visibility.Collapsed
                    })
                    .ToList();

                // An empty result collapses the panel and clears ItemsSource, so rows from an
                // earlier load do not linger after the last payment is deleted.
                if (paymentDisplayItems.Any())
                {
                    PaymentHistoryPanel.Visibility = Visibility.Visible;
                    PaymentHistoryList.ItemsSource = paymentDisplayItems;
                }
                else
                {
                    PaymentHistoryPanel.Visibility = Visibility.Collapsed;
                    PaymentHistoryList.ItemsSource = null;
                }
            });
        }
        catch (Exception ex)
        {
            // Silently fail - financial info is optional
            System.Diagnostics.Debug.WriteLine($"Error loading financial info: {ex.Message}");
        }
    }

    private async void EditPayment_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry the payment id as an int; anything else returns without a
        // message.
        if ((sender as Button)?.Tag is not int paymentId) return;
        var role = _authService.GetCurrentUser()?.Role ?? "";
        // The role is checked again here, so the handler refuses on its own whatever the button's
        // visibility.
        if (!RoleAccess.CanCorrectBookingMoney(role)) return;
        try
        {
            var paymentService = App.Current.GetService<IPaymentService>();
            var payment = await paymentService.GetByIdAsync(paymentId);
            // A payment that no longer exists returns quietly, without reloading the list.
            if (payment == null) return;
            var dialog = new Views.Payments.EditPaymentDialog(paymentService, payment) { Owner = this };
            // Only a confirmed edit reloads the figures; a cancelled dialog leaves them as they
            // were.
            if (dialog.ShowDialog() == true)
                await LoadFinancialInfoAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError(ex.Message, "اصلاح پرداخت", null);
        }
    }

    /// <summary>
    /// حذف پرداخت از صفحه جزئیات جلسه (مسیر اصلاح اشتباه).
    /// پس از حذف، اطلاعات مالی جلسه دوباره بارگذاری می‌شود.
    /// </summary>
    private async void DeletePayment_Click(object sender, RoutedEventArgs e)
    {
        // Ids of zero or below are rejected before any confirmation is shown.
        if (sender is not Button button || button.Tag is not int paymentId || paymentId <= 0)
            return;

        var confirmed = MessageDialog.ShowConfirm(
            "این پرداخت و عودت‌های وابسته برای اصلاح اشتباه حذف می‌شوند و مانده جلسه دوباره محاسبه می‌گردد.\nاین تغییر در اپ موبایل و پنل وب هم اعمال می شود.",
            "حذف پرداخت");
        // Declining the confirmation leaves everything untouched.
        if (!confirmed) return;

        try
        {
            // Disabled for the duration of the call so a second click cannot send a second delete;
            // finally re-enables it on every path.
            button.IsEnabled = false;
            var deleted = await App.Current.GetService<IPaymentService>().DeleteAsync(paymentId);
            // False means the service found nothing to delete; DataChanged is not set in that
            // case.
            if (!deleted)
            {
                ToastService.Warning("پرداخت یافت نشد.");
                return;
            }

            // Set before the reload, so the caller learns of the deletion even though
            // LoadFinancialInfoAsync swallows its own errors.
            DataChanged = true;
            await LoadFinancialInfoAsync();
            ToastService.Success("پرداخت حذف شد.");
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission refusals from the service are shown as warnings carrying its message; any
            // other failure shows as an error.
            ToastService.Warning(ex.Message);
        }
        catch (System.Exception ex)
        {
            ToastService.Error($"حذف پرداخت ناموفق بود: {ex.Message}");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// True once a payment was deleted or the extras changed in this dialog; it is independent of
    /// DialogResult, so a caller can refresh even after a plain close.
    /// </summary>
    public bool DataChanged { get; private set; }
    
    /// <summary>
    /// Runs at construction and again after extras change. It sets the shared fields first and then
    /// applies the role branch, whose visibility settings override the ones made above it.
    /// </summary>
    private void LoadSessionDetails()
    {
        HeaderSubtitle.Text = $"جلسه شماره {_session.SessionNumber.ToPersianDigits()}";
        
        // Status badge
        UpdateStatusBadge();
        
        // Basic info
        ClientNameText.Text = _session.Client?.FullName ?? "نامشخص";
        TherapistNameText.Text = _session.Therapist?.FullName ?? "نامشخص";
        DateText.Text = _session.SessionDate.FormatShortDate();
        DurationText.Text = $"{_session.DurationMinutes.ToPersianDigits()} دقیقه";
        SessionTypeText.Text = GetSessionTypeDisplay(_session.SessionType);
        
        // Fee. Show the full charged total (session plus extras); the extras
        // share is noted separately.
        FeeText.Text = $"{_session.FinalCost.ToString("N0").ToPersianDigits()} تومان";
        var extraTotal = _session.ExtraTotal;
        FeeExtrasNote.Text = extraTotal > 0
            ? $"شامل {extraTotal.ToString("N0").ToPersianDigits()} تومان خدمات اضافه"
            : "";
        FeeExtrasNote.Visibility = extraTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
        MoodText.Text = GetMoodDisplay(_session.MoodRating);
        SessionNumberText.Text = _session.SessionNumber.ToPersianDigits();
        
        // Overtime info
        if (_session.HasOvertime)
        {
            OvertimeCard.Visibility = Visibility.Visible;
            // A missing minutes or charge value is shown as 0.
            OvertimeMinutesText.Text = $"{_session.OvertimeMinutes.GetValueOrDefault().ToPersianDigits()} دقیقه";
            OvertimeChargeText.Text = $"{_session.OvertimeCharge.GetValueOrDefault().ToString("N0").ToPersianDigits()} تومان";
        }
        
        // Clinical records (conditional)
        if (!string.IsNullOrWhiteSpace(_session.MainTopics))
        {
            TopicsCard.Visibility = Visibility.Visible;
            TopicsText.Text = _session.MainTopics;
        }
        
        if (!string.IsNullOrWhiteSpace(_session.Notes))
        {
            NotesCard.Visibility = Visibility.Visible;
            NotesText.Text = _session.Notes;
        }
        
        if (!string.IsNullOrWhiteSpace(_session.Homework))
        {
            HomeworkCard.Visibility = Visibility.Visible;
            HomeworkText.Text = _session.Homework;
        }
        
        if (!string.IsNullOrWhiteSpace(_session.NextSessionGoals))
        {
            NextGoalsCard.Visibility = Visibility.Visible;
            NextGoalsText.Text = _session.NextSessionGoals;
        }
        
        // Cancellation reason
        if (_session.Status == "cancelled" && !string.IsNullOrWhiteSpace(_session.CancellationReason))
        {
            CancellationCard.Visibility = Visibility.Visible;
            CancellationText.Text = _session.CancellationReason;
        }
        
        // Therapist confidentiality
        if (_isTherapistRole)
        {
            // Hides the fee, overtime, financial and clinical cards even if they were made visible
            // above; ApplyTherapistConfidentialityAsync may later restore the clinical cards.
            FeePanel.Visibility = Visibility.Collapsed;
            OvertimeCard.Visibility = Visibility.Collapsed;
            FinancialCard.Visibility = Visibility.Collapsed;
            
            TopicsCard.Visibility = Visibility.Collapsed;
            NotesCard.Visibility = Visibility.Collapsed;
            HomeworkCard.Visibility = Visibility.Collapsed;
            NextGoalsCard.Visibility = Visibility.Collapsed;
            
            // Therapists may edit until two months after SessionDate at the same clock time;
            // AddMonths clamps to the end of a shorter month, so a session on the 31st reaches
            // only that month's last day.
            bool canEdit = _session.SessionDate.AddMonths(2) >= Core.Time.ClinicClock.Now;
            EditButton.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
            
            if (!canEdit)
            {
                EditWarning.Visibility = Visibility.Visible;
                EditWarningText.Text = "مهلت ویرایش این جلسه (۲ ماه) به پایان رسیده است";
            }

            DeleteButton.Visibility = Visibility.Collapsed;

            // Therapists can complete an editable open session but are never offered cancel here.
            if (canEdit && (_session.Status == "scheduled" || _session.Status == "in_progress"))
            {
                CompleteSessionButton.Visibility = Visibility.Visible;
                CancelSessionButton.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // An empty role string stands in for a missing user in the delete and manager checks
            // below.
            var dialogRole = _authService.GetCurrentUser()?.Role ?? "";
            EditButton.Visibility = Visibility.Visible;
            // Only roles allowed by the shared matrix may delete a session.
            DeleteButton.Visibility = RoleAccess.CanDeleteSession(dialogRole)
                ? Visibility.Visible : Visibility.Collapsed;

            // Managers see the edit hint for past or otherwise locked sessions.
            if (ClinicManager.Core.Models.RoleAccess.IsManagerRole(dialogRole))
            {
                // Compares dates only, so any session before today shows the hint, as does one the
                // model reports as not editable.
                if (_session.SessionDate.Date < ClinicManager.Core.Time.ClinicClock.Today
                    || !_session.CanEdit)
                {
                    ManagementEditHint.Visibility = Visibility.Visible;
                }
            }
            // A corrected session (version 2+) shows a pending-confirmation hint
            // to managers.
            if (ClinicManager.Core.Models.RoleAccess.IsManagerRole(dialogRole)
                && _session.Version > 1
                && _session.SyncStatus != Core.Sync.SyncStatus.Synced)
            {
                // Replaces the hint text for corrected sessions that are not yet synced; otherwise
                // the hint keeps its XAML text.
                ManagementEditHint.Text = "اصلاحیه در انتظار تأیید سرور";
                ManagementEditHint.Visibility = Visibility.Visible;
            }

            // Both open statuses offer complete and cancel; other statuses show neither from this
            // branch.
            if (_session.Status == "scheduled" || _session.Status == "in_progress")
            {
                CompleteSessionButton.Visibility = Visibility.Visible;
                CancelSessionButton.Visibility = Visibility.Visible;
            }
        }
    }
    
    private void UpdateStatusBadge()
    {
        // Statuses other than the four below keep the badge's default colours; a resource that is
        // not a Brush yields null through "as".
        StatusText.Text = _session.StatusDisplay;
        
        // Set colors based on status
        switch (_session.Status)
        {
            case "completed":
                StatusBadge.Background = FindResource("CompletedBg") as Brush;
                StatusText.Foreground = FindResource("CompletedFg") as Brush;
                break;
            case "scheduled":
                StatusBadge.Background = FindResource("ScheduledBg") as Brush;
                StatusText.Foreground = FindResource("ScheduledFg") as Brush;
                break;
            case "cancelled":
                StatusBadge.Background = FindResource("CancelledBg") as Brush;
                StatusText.Foreground = FindResource("CancelledFg") as Brush;
                break;
            case "no_show":
                StatusBadge.Background = FindResource("NoShowBg") as Brush;
                StatusText.Foreground = FindResource("NoShowFg") as Brush;
                break;
        }
    }
    
    private static string GetSessionTypeDisplay(string sessionType)
    {
        // Unknown types are shown as they are, and null falls through to the "unknown" label.
        return sessionType switch
        {
            "individual" => "جلسه فردی",
            "couple" => "جلسه زوجین",
            "family" => "جلسه خانواده",
            "group" => "جلسه گروهی",
            "phone" => "مشاوره تلفنی",
            "online" => "مشاوره آنلاین",
            "assessment" => "ارزیابی",
            _ => sessionType ?? "نامشخص"
        };
    }
    
    private static string GetMoodDisplay(string mood)
    {
        // Same fallback as the session type: unknown ratings appear as they are, null as
        // "unknown".
        return mood switch
        {
            "very_good" => "خیلی خوب",
            "good" => "خوب",
            "neutral" => "معمولی",
            "bad" => "بد",
            "very_bad" => "خیلی بد",
            _ => mood ?? "نامشخص"
        };
    }
    
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        ActionTaken = "edit";
        // Setting DialogResult closes the window and only works when it was opened with
        // ShowDialog.
        DialogResult = true;
        Close();
    }
    
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // No confirmation here; the caller receives "delete" and does the work.
        ActionTaken = "delete";
        DialogResult = true;
        Close();
    }
    
    private void CompleteSession_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes aborts and leaves ActionTaken unchanged.
        if (MessageDialog.ShowConfirmResult("آیا از تکمیل این جلسه اطمینان دارید؟", "تأیید تکمیل", null) != MessageBoxResult.Yes)
            return;

        ActionTaken = "complete";
        DialogResult = true;
        Close();
    }
    
    private void CancelSession_Click(object sender, RoutedEventArgs e)
    {
        // Unlike complete, cancel closes without asking first.
        ActionTaken = "cancel";
        DialogResult = true;
        Close();
    }

    // The Session Report (SOAP/SessionNote) is gated by the shared
    // medical-records matrix; therapists are additionally bound by the
    // confidentiality window.
    private async void SoapNote_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        // Shared matrix, not a client-side role literal: an unrecognised or
        // absent role is denied rather than silently excluded from a check.
        if (user == null || !RoleAccess.CanViewMedicalRecords(user.Role))
        {
            ToastService.Warning("شما دسترسی مشاهده یا ویرایش گزارش بالینی (محرمانه) را ندارید.");
            return;
        }

        try
        {
            var noteService = App.Current.GetService<ISessionNoteService>();
            // Fetched before the window check because its FinalizedAt feeds Evaluate; it is null
            // when no note exists yet.
            var existing = await noteService.GetBySessionAsync(_session.Id);

            // The confidentiality window applies to therapist roles only.
            if (RoleAccess.IsTherapistRole(user.Role))
            {
                var appointmentStart = await ResolveAppointmentStartAsync();
                var result = Core.Helpers.SessionConfidentiality.Evaluate(
                    appointmentStart, existing?.FinalizedAt, Core.Time.ClinicClock.Now);
                // Any result other than Editable blocks the therapist and shows the reason; other
                // permitted roles skip this check entirely.
                if (result != Core.Helpers.SessionConfidentiality.AccessResult.Editable)
                {
                    ToastService.Info(Core.Helpers.SessionConfidentiality.PersianReason(
                        result, appointmentStart));
                    return;
                }
            }

            var dlg = new ClinicManager.App.Views.Therapists.SessionNoteDialog(
                noteService, _session, existing) { Owner = this };
            // The note dialog's result is ignored, and DataChanged is left as it was.
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            // UserFacingError.Safe supplies the text shown, with the given retry message as the
            // fallback.
            MessageDialog.ShowError("خطا در بازکردن گزارش: " + UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید."), "خطا", null);
        }
    }

    /// <summary>
    /// For therapists: restores the clinical cards while the session is still
    /// editable, otherwise hides the report, edit and complete actions and
    /// shows the reason.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyTherapistConfidentialityAsync()
    {
        // Returns at once for non-therapists, matching the constructor's branch.
        if (!_isTherapistRole) return;
        try
        {
            var noteService = App.Current.GetService<ISessionNoteService>();
            var note = await noteService.GetBySessionAsync(_session.Id);
            var appointmentStart = await ResolveAppointmentStartAsync();
            var result = Core.Helpers.SessionConfidentiality.Evaluate(
                appointmentStart, note?.FinalizedAt, Core.Time.ClinicClock.Now);
            // Restores only the clinical cards with nonblank text, under the same conditions
            // LoadSessionDetails used; fee and financial cards stay hidden.
            if (result == Core.Helpers.SessionConfidentiality.AccessResult.Editable)
            {
                // It can still be corrected: restore only what was hidden.
                if (!string.IsNullOrWhiteSpace(_session.MainTopics)) TopicsCard.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(_session.Notes)) NotesCard.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(_session.Homework)) HomeworkCard.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(_session.NextSessionGoals)) NextGoalsCard.Visibility = Visibility.Visible;
            }
            else
            {
                // Overrides the report button visibility set by ConfigureForRole, and also removes
                // edit and complete even within the two-month window.
                SoapNoteButton.Visibility = Visibility.Collapsed;
                EditButton.Visibility = Visibility.Collapsed;
                CompleteSessionButton.Visibility = Visibility.Collapsed;
                EditWarning.Visibility = Visibility.Visible;
                EditWarningText.Text = Core.Helpers.SessionConfidentiality.PersianReason(result, appointmentStart);
            }
        }
        catch (Exception ex)
        {
            // On failure the first render stands: clinical cards hidden and editing governed by
            // the two-month rule alone.
            System.Diagnostics.Debug.WriteLine("ApplyTherapistConfidentialityAsync: " + ex.Message);
        }
    }

    /// <summary>
    /// The session's start: the actual start time when recorded, else the
    /// linked appointment's date+start, else the planned SessionDate.
    /// </summary>
    private async System.Threading.Tasks.Task<System.DateTime> ResolveAppointmentStartAsync()
    {
        // Prefer the real actual start; schedule may be corrected or late.
        if (_session.ActualStartTime.HasValue) return _session.ActualStartTime.Value;

        // Second choice after ActualStartTime. Date drops the appointment's time of day before
        // StartTime is added, so an appointment at any hour with a 09:30 start yields 09:30 on
        // that day.
        if (_session.AppointmentId.HasValue)
        {
            try
            {
                var apptService = App.Current.GetService<IAppointmentService>();
                var appt = await apptService.GetByIdAsync(_session.AppointmentId.Value);
                if (appt != null)
                    return appt.AppointmentDate.Date.Add(appt.StartTime);
            }
            catch { /* fall through to the session's own planned start */ }
        }

        // Reached when there is no appointment, the lookup returns null, or the lookup throws.
        return _session.SessionDate;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // A plain close leaves ActionTaken null, so the caller sees no action.
        DialogResult = false;
        Close();
    }
}
