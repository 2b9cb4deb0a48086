/*
 * Shows one workshop in a modal window and lets staff act on it across seven tabs: overview,
 * sessions, participants, attendance, certificates, finance and leads. The window opens with only
 * a numeric workshop id. OnLoaded sets role-based visibility, loads the workshop through
 * IWorkshopService and shows the overview. _workshopId, _workshopLocalId and _workshop are the
 * shared state. Most writes first call EnsureWorkshopIdIsCurrentAsync, which re-resolves the
 * numeric id from the workshop's LocalId GUID so that a renumbered record is still found. Each tab
 * fills its panel when SwitchTab shows it, and finance figures and running expenses go through
 * IApiClient rather than the workshop service.
 */
using ClinicManager.App.Helpers;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClinicManager.App.Views.Workshops;

public partial class WorkshopDetailDialog : Window
{
    /// <summary>
    /// Data access for the workshop, its sessions, participants, attendance and certificates. The
    /// caller supplies it; it is not resolved from the container.
    /// </summary>
    private readonly IWorkshopService _workshopService;
    /// <summary>
    /// Resolved from the app's service container in the constructor. GetCurrentUser is called on
    /// every role check, so each check uses whoever is signed in when the button is pressed.
    /// </summary>
    private readonly IAuthService _authService;

    /// <summary>
    /// Numeric key for every service and API call. It can change after the first load, when
    /// LoadWorkshopAsync or EnsureWorkshopIdIsCurrentAsync resolves a renumbered record.
    /// </summary>
    private int _workshopId;
    /// <summary>
    /// Stable identity of the workshop. It stays Guid.Empty until the first successful load copies
    /// it from the loaded record, and it is then used to re-resolve _workshopId.
    /// </summary>
    private Guid _workshopLocalId;
    /// <summary>
    /// Null until LoadWorkshopAsync succeeds. Most handlers return early while it is null.
    /// </summary>
    private Workshop? _workshop;
    private string _activeTab = "Overview";

    /// <summary>Money lives on the participants (a workshop can waive); the UI consults this
    /// before exposing payment data or controls at all.</summary>
    public bool CanManageParticipantMoney =>
        RoleAccess.CanManageWorkshopMoney(_authService.GetCurrentUser()?.Role ?? "");

    /// <summary>
    /// Only stores dependencies and defers the loading to Loaded. The async load therefore runs
    /// once the window exists and can show errors or close itself.
    /// </summary>
    public WorkshopDetailDialog(IWorkshopService workshopService, int workshopId)
    {
        InitializeComponent();
        _workshopService = workshopService;
        // The auth service comes from the container, while the workshop service is passed in. The
        // ! asserts that the auth service is registered.
        _authService = App.Current.GetService<IAuthService>()!;
        _workshopId = workshopId;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Order matters here. Role visibility is set before any data arrives. SwitchTab runs after the
    /// load so that its id check has the loaded workshop's LocalId to resolve with.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ConfigureUIForRole();
        await LoadWorkshopAsync();
        SwitchTab("Overview");
    }

    private void ConfigureUIForRole()
    {
        var user = _authService.GetCurrentUser();
        // With no signed-in user, every control keeps its XAML visibility.
        if (user is null) return;
        // The edit, add-session, auto-sessions and certificate-settings buttons all share the
        // edit-workshop permission. Attendance, deletion, finance and leads each use their own
        // permission.
        BtnEdit.Visibility = RoleAccess.CanEditWorkshop(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        BtnDelete.Visibility = RoleAccess.CanDeleteWorkshop(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        BtnAddSession.Visibility = RoleAccess.CanEditWorkshop(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        BtnAutoSessions.Visibility = RoleAccess.CanEditWorkshop(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        BtnAddParticipant.Visibility = RoleAccess.CanManageWorkshopAttendance(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        BtnCertificateSettings.Visibility = RoleAccess.CanEditWorkshop(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        // Reception and marketers are deliberately excluded from money and lead data.
        TabFinance.Visibility = RoleAccess.CanViewFinancialReports(user.Role) ? Visibility.Visible : Visibility.Collapsed;
        TabLeads.Visibility = RoleAccess.CanManageCampaignLeads(user.Role) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fetches the workshop with its details by id. If that misses and a LocalId is already known,
    /// it asks the service to map the GUID to a current id and retries once. A workshop still
    /// missing after that shows an error and closes the window. On success it records the LocalId,
    /// fills the header and refreshes the overview.
    /// </summary>
    private async Task LoadWorkshopAsync()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            _workshop = await _workshopService.GetWorkshopWithDetailsAsync(_workshopId);
            // On the very first load _workshopLocalId is still Guid.Empty, so a missing id goes
            // straight to the not-found path. The resolve step only helps on later reloads.
            if (_workshop is null && _workshopLocalId != Guid.Empty)
            {
                var resolved = await _workshopService.ResolveWorkshopIdAsync(_workshopId, _workshopLocalId);
                // A resolved id equal to the current one would just refetch the same miss, so the
                // retry happens only when the id actually changed.
                if (resolved.HasValue && resolved.Value != _workshopId)
                {
                    _workshopId = resolved.Value;
                    _workshop = await _workshopService.GetWorkshopWithDetailsAsync(_workshopId);
                }
            }
            if (_workshop is null)
            {
                MessageDialog.ShowError("کارگاه یافت نشد.", "خطا");
                Close();
                return;
            }
            // Learning the LocalId here is what later lets EnsureWorkshopIdIsCurrentAsync track
            // the record by identity instead of by number.
            _workshopLocalId = _workshop.LocalId;
            TxtHeaderTitle.Text = _workshop.Title;
            TxtHeaderSubtitle.Text = $"{_workshop.TypeDisplay} | {_workshop.StatusDisplay}";
            PopulateOverview();
        }
        catch (Exception ex)
        {
            // Load errors are reported, but the window stays open with whatever it last showed.
            MessageDialog.ShowError($"خطا در بارگذاری: {ex.Message}", "خطا");
        }
        finally
        {
            // The loading panel is hidden on every path, including the not-found close and the
            // error path.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Confirms the workshop still exists on the DB we are about to write to, resolving it by
    /// its <see cref="Workshop.LocalId"/> and updating the kept Id when the record was renumbered.
    /// </summary>
    private async Task<bool> EnsureWorkshopIdIsCurrentAsync()
    {
        // A false result tells the caller to abandon its write. Every caller in this class returns
        // immediately on false.
        try
        {
            // Prefers the field set at load and falls back to the loaded workshop's LocalId. The
            // result is Guid.Empty when neither is known.
            var localId = _workshopLocalId != Guid.Empty ? _workshopLocalId : _workshop?.LocalId ?? Guid.Empty;

            if (localId == Guid.Empty)
            {
                // We only ever opened this dialog with an Id and never learned its identity.
                // Refusing to GUESS by Id is the whole point — that guess is how a session gets
                // written into another workshop.
                return _workshop is not null;
            }

            // The service receives both the current id and the GUID. A null result means no record
            // exists any more under that identity.
            var resolved = await _workshopService.ResolveWorkshopIdAsync(_workshopId, localId);
            if (!resolved.HasValue)
            {
                MessageDialog.ShowError(
                    "این کارگاه دیگر در پایگاه داده نیست (احتمالا حذف شده). پنجره را ببندید و فهرست کارگاه‌ها را تازه کنید.",
                    "کارگاه یافت نشد");
                return false;
            }
            // Example: the dialog was opened as id 12, and the service now reports 15 for the same
            // LocalId. Both the field and the in-memory workshop switch to 15, so later calls and
            // UpdateWorkshopAsync target the right row.
            if (resolved.Value != _workshopId)
            {
                _workshopId = resolved.Value;
                if (_workshop is not null) _workshop.Id = resolved.Value;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during the check blocks the write, rather than letting it go ahead
            // against an id that was not verified.
            MessageDialog.ShowError($"بررسی وضعیت کارگاه ممکن نشد: {ex.Message}", "خطا");
            return false;
        }
    }

    /// <summary>
    /// Copies the loaded workshop into the overview text blocks. LoadWorkshopAsync calls it, so
    /// every reload refreshes these fields.
    /// </summary>
    private void PopulateOverview()
    {
        if (_workshop is null) return;

        TxtOvTitle.Text = _workshop.Title;
        TxtOvType.Text = _workshop.TypeDisplay;
        TxtOvCategory.Text = _workshop.Category?.Name ?? "بدون دسته\u200Cبندی";
        TxtOvMode.Text = _workshop.ModeDisplay;
        TxtOvAudience.Text = _workshop.ClassificationDisplay;
        TxtOvStatus.Text = _workshop.StatusDisplay;
        // StatusColor is parsed as a colour string at runtime. A value that cannot be parsed
        // throws here, and LoadWorkshopAsync's catch reports it.
        TxtOvStatus.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_workshop.StatusColor));
        TxtOvFacilitator.Text = _workshop.FacilitatorDisplayName;
        // When Location is null, the text falls back to an online marker or a dash, depending on
        // IsOnline.
        TxtOvLocation.Text = _workshop.Location ?? (_workshop.IsOnline ? "آنلاین" : "-");
        TxtOvStartDate.Text = JalaliDate.Short(_workshop.StartDate);
        TxtOvEndDate.Text = _workshop.EndDate.HasValue ? JalaliDate.Short(_workshop.EndDate.Value) : "-";
        TxtOvSessions.Text = _workshop.TotalSessions.ToString();
        // Shows the current count over the maximum, for example 8 / 20.
        TxtOvCapacity.Text = $"{_workshop.CurrentParticipantCount} / {_workshop.MaxParticipants}";
        TxtOvFee.Text = $"{_workshop.Fee:N0} تومان";
        TxtOvDescription.Text = _workshop.Description ?? "بدون توضیحات";

        // Sums the per-participant fee, NOT Fee × Count — those disagree exactly when a
        // participant was waived or discounted, and the latter would then state profit the
        // workshop never earned.
        TxtOvRevenue.Text = $"{_workshop.Participants?.Where(p => !p.IsDeleted).Sum(p => p.AmountPaid) ?? 0M:N0} تومان";
        TxtCertificateThreshold.Text = "گواهی‌نامه برای هر شرکت‌کننده کارگاه قابل صدور است.";
    }

    // ═══ Sessions ═══

    private async Task LoadSessionsAsync()
    {
        // Needs a loaded workshop. The list and its empty placeholder are toggled so that only one
        // of them is visible.
        if (_workshop is null) return;
        try
        {
            var sessions = await _workshopService.GetSessionsByWorkshopAsync(_workshopId);
            if (sessions.Count == 0)
            {
                SessionsList.ItemsSource = null;
                SessionsList.Visibility = Visibility.Collapsed;
                SessionsEmpty.Visibility = Visibility.Visible;
            }
            else
            {
                SessionsList.ItemsSource = sessions;
                SessionsList.Visibility = Visibility.Visible;
                SessionsEmpty.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception) { }
    }

    private async void BtnAddSession_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        // Verifies the id before reading sessions, because both the numbering and the new row's
        // WorkshopId use _workshopId.
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        var existingSessions = await _workshopService.GetSessionsByWorkshopAsync(_workshopId);
        // The new number is the current session count plus one. For example, with three stored
        // sessions the new one is number 4.
        var nextNum = existingSessions.Count + 1;

        // Default values: the session starts at 10:00 and lasts SessionDurationMinutes, so 90
        // minutes gives 10:00 to 11:30. The date is today plus number minus one days, so session 4
        // falls three days from today.
        var session = new WorkshopSession
        {
            WorkshopId = _workshopId,
            SessionNumber = nextNum,
            Title = $"جلسه {nextNum}",
            SessionDate = Core.Time.ClinicClock.Today.AddDays(nextNum - 1),
            StartTime = TimeSpan.FromHours(10),
            EndTime = TimeSpan.FromHours(10).Add(TimeSpan.FromMinutes(_workshop.SessionDurationMinutes)),
            Status = WorkshopSessionStatus.Scheduled
        };

        try
        {
            await _workshopService.CreateSessionAsync(session);
            // Reloads from the service so that the list shows the session as it was stored.
            await LoadSessionsAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    private async void BtnAutoSessions_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        try
        {
            // Every generated session runs from 10:00 for the workshop's configured session
            // length.
            var dayStart = TimeSpan.FromHours(10);
            var dayEnd = dayStart.Add(TimeSpan.FromMinutes(_workshop.SessionDurationMinutes));
            // These weekdays are passed with StartDate and TotalSessions to the service, which
            // does the actual scheduling.
            var sessionDays = new[] { DayOfWeek.Saturday, DayOfWeek.Monday, DayOfWeek.Wednesday };

            await _workshopService.AutoGenerateSessionsAsync(
                _workshopId, _workshop.StartDate, _workshop.TotalSessions,
                dayStart, dayEnd, sessionDays);
            await LoadSessionsAsync();
            // The toast reports TotalSessions as the number created. That figure comes from the
            // request, not from anything the service returned.
            ClinicManager.App.Services.ToastService.Info(
                $"{_workshop.TotalSessions} جلسه به صورت خودکار ایجاد شد.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    private async void CompleteSession_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        // The role is rechecked on click because ConfigureUIForRole does not touch these per-row
        // buttons.
        if (user is null || !RoleAccess.CanEditWorkshop(user.Role)) return;
        // The row's session object arrives in the button's Tag. Its status is changed in place,
        // and the same object is then sent to UpdateSessionAsync.
        if (sender is Button btn && btn.Tag is WorkshopSession session)
        {
            session.Status = WorkshopSessionStatus.Completed;
            try
            {
                if (!await EnsureWorkshopIdIsCurrentAsync()) return;
                await _workshopService.UpdateSessionAsync(session);
                await LoadSessionsAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
            }
        }
    }

    private async void DeleteSession_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        if (user is null || !RoleAccess.CanEditWorkshop(user.Role)) return;
        if (sender is Button btn && btn.Tag is WorkshopSession session)
        {
            // Deletes by session id only after a Yes confirmation, then reloads the list from the
            // service.
            if (MessageDialog.ShowConfirmResult($"آیا از حذف جلسه {session.SessionNumber} مطمئن هستید؟", "تأیید حذف") == MessageBoxResult.Yes)
            {
                try
                {
                    await _workshopService.DeleteSessionAsync(session.Id);
                    await LoadSessionsAsync();
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
                }
            }
        }
    }

    // ═══ Participants ═══

    private async Task LoadParticipantsAsync()
    {
        try
        {
            // Participants are read by the current numeric id, so this relies on _workshopId
            // having been kept current.
            var participants = await _workshopService.GetParticipantsByWorkshopAsync(_workshopId);
            if (_workshop is not null)
            {
                // Attaches the already loaded workshop to each participant, so anything that reads
                // p.Workshop sees that record without another query.
                foreach (var p in participants)
                    p.Workshop = _workshop;
            }
            if (participants.Count == 0)
            {
                ParticipantsList.ItemsSource = null;
                ParticipantsList.Visibility = Visibility.Collapsed;
                ParticipantsEmpty.Visibility = Visibility.Visible;
            }
            else
            {
                ParticipantsList.ItemsSource = participants;
                ParticipantsList.Visibility = Visibility.Visible;
                ParticipantsEmpty.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception) { }
    }

    private async void BtnAddParticipant_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        // The form receives the verified id, the workshop's fee and its LocalId.
        var dlg = new WorkshopParticipantFormDialog(_workshopService, _workshopId, _workshop.Fee, _workshopLocalId)
        {
            Owner = this
        };

        // Both the list and the workshop are reloaded, because the overview's capacity and revenue
        // figures come from the workshop record.
        if (dlg.ShowDialog() == true)
        {
            await LoadParticipantsAsync();
            await LoadWorkshopAsync();
        }
    }

    private async void UpdatePayment_Click(object sender, RoutedEventArgs e)
    {
        // The participant arrives in the clicked button's Tag. Any other sender does nothing.
        if (sender is not Button button || button.Tag is not WorkshopParticipant participant) return;

        // A participant mid-way through a real payment plan is paid through its installments —
        // not through a one-shot "collect amount" that would just skip the records and drift.
        if (participant.HasInstallmentPlan)
        {
            // Hands over to the installments dialog with the same sender, so that handler reads
            // the same participant from the Tag.
            Installments_Click(sender, e);
            return;
        }

        // EffectiveFee receives the workshop fee, or 0 when no workshop is loaded, and gives the
        // amount this participant owes.
        var expected = participant.EffectiveFee(_workshop?.Fee ?? 0);
        // The dialog shows the expected and already-paid amounts, and its Amount holds only the
        // increment the user entered.
        var dialog = new PaymentInputDialog(participant.DisplayName, expected, participant.AmountPaid) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // The service receives the new absolute total paid.
        var newTotal = participant.AmountPaid + dialog.Amount;
        // Example: the fee is 2,000,000 and 500,000 is already paid. Entering 700,000 gives a
        // total of 1,200,000, which is Partial. Entering 1,500,000 reaches 2,000,000, which is
        // Paid. A total of 0 against a positive fee stays Pending.
        try
        {
            // A workshop that waived this participant owes them NOTHING, not the gross fee,
            // so an expected amount of 0 counts as Paid.
            var fullStatus = expected == 0 || newTotal >= expected
                ? ParticipantPaymentStatus.Paid
                : (newTotal > 0 ? ParticipantPaymentStatus.Partial : ParticipantPaymentStatus.Pending);
            // The id check runs after the amount has been entered, right before the write.
            if (!await EnsureWorkshopIdIsCurrentAsync()) return;
            // Passes the Version loaded with this row as expectedVersion, together with the new
            // absolute total and its status.
            await _workshopService.UpdatePaymentStatusAsync(
                participant.Id, fullStatus, newTotal,
                expectedVersion: participant.Version);
            await LoadParticipantsAsync();
            await LoadWorkshopAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    /// <summary>
    /// Opens the staged-payment plan for one participant; see
    /// <see cref="ClinicManager.Services.WorkshopInstallmentService"/> and
    /// <see cref="WorkshopInstallmentsDialog"/>.
    /// </summary>
    private async void Installments_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not WorkshopParticipant participant) return;

        // The installment service is resolved from the container on each click. The workshop fee,
        // or 0 when no workshop is loaded, is passed along with the participant.
        new WorkshopInstallmentsDialog(
            App.Current.GetService<ClinicManager.Services.WorkshopInstallmentService>()!,
            participant,
            _workshop?.Fee ?? 0) { Owner = this }.ShowDialog();

        // Refresh regardless: the list just needs to re-read the payment state.
        await LoadParticipantsAsync();
        // Reloading the workshop also recomputes the overview revenue from the updated participant
        // payments.
        await LoadWorkshopAsync();
    }

    private async void MoveParticipant_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        // A silent role check, since ConfigureUIForRole does not cover per-row buttons.
        if (user is null || !RoleAccess.CanEditWorkshop(user.Role)) return;
        if (sender is not Button button || button.Tag is not WorkshopParticipant participant) return;

        // The candidates are every non-deleted workshop other than the participant's current one,
        // sorted by title.
        var others = (await _workshopService.GetAllWorkshopsAsync())
            .Where(w => w.Id != participant.WorkshopId && !w.IsDeleted)
            .OrderBy(w => w.Title).ToList();

        // With no other workshop there is nowhere to move the participant, so an error is shown
        // instead of the picker.
        if (others.Count == 0)
        {
            MessageDialog.ShowError("کارگاه دیگری برای انتقال وجود ندارد.", "خطا");
            return;
        }

        var dlg = new WorkshopPickerDialog(participant.DisplayName, others) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedWorkshop is null) return;

        try
        {
            // Changing WorkshopId on the participant is what moves it. UpdateParticipantAsync then
            // saves the row under its new parent.
            participant.WorkshopId = dlg.SelectedWorkshop.Id;
            // This verifies the workshop shown in this dialog, not the target picked above.
            if (!await EnsureWorkshopIdIsCurrentAsync()) return;
            await _workshopService.UpdateParticipantAsync(participant);
            // After a move, the participant no longer appears in this workshop's list, and the
            // header counts are reloaded.
            await LoadParticipantsAsync();
            await LoadWorkshopAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"انتقال انجام نشد: {ex.Message}", "خطا");
        }
    }

    private async void RemoveParticipant_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        if (user is null || !RoleAccess.CanEditWorkshop(user.Role)) return;
        if (sender is not Button button || button.Tag is not WorkshopParticipant participant) return;

        // A participant who has money on the books (paid now, or mid plan) is CANCELLED, never
        // deleted — the installment history and the payment trail must stay attached to the row.
        var hasMoneyHistory = participant.HasInstallmentPlan || participant.AmountPaid > 0;
        // The confirmation wording switches between a cancel-registration verb and a delete verb,
        // matching the path that will run.
        var verb = hasMoneyHistory ? "لغو ثبت‌نام" : "حذف";

        if (MessageDialog.ShowConfirmResult($"آیا از {verb} {participant.DisplayName} مطمئن هستید؟", $"تأیید {verb}") == MessageBoxResult.Yes)
        {
            try
            {
                // Example: a participant with 0 paid and no plan is removed outright. One with any
                // payment or a plan keeps the row, with Cancelled status saved through
                // UpdateParticipantAsync.
                if (hasMoneyHistory)
                {
                    participant.Status = ParticipantStatus.Cancelled;
                    await _workshopService.UpdateParticipantAsync(participant);
                }
                else
                {
                    await _workshopService.RemoveParticipantAsync(participant.Id);
                }
                await LoadParticipantsAsync();
                await LoadWorkshopAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
            }
        }
    }

    // ═══ Attendance ═══

    private async Task LoadAttendanceAsync()
    {
        if (_workshop is null) return;
        try
        {
            var sessions = await _workshopService.GetSessionsByWorkshopAsync(_workshopId);
            // The combo is cleared before it is refilled, so repeated visits to the tab do not
            // duplicate sessions.
            CmbAttendanceSession.Items.Clear();

            // With no sessions, the save button is disabled because there is nothing to record
            // against.
            if (sessions.Count == 0)
            {
                AttendanceEmpty.Visibility = Visibility.Visible;
                AttendanceList.Visibility = Visibility.Collapsed;
                BtnSaveAttendance.IsEnabled = false;
                return;
            }

            foreach (var session in sessions)
            {
                // Each item carries the session id and a label built from the session number in
                // Persian digits and its short Jalali date.
                CmbAttendanceSession.Items.Add(new AttendanceSessionItem
                {
                    Id = session.Id,
                    Title = $"جلسه {JalaliDate.ToPersianDigits(session.SessionNumber.ToString())} - {JalaliDate.Short(session.SessionDate)}"
                });
            }

            AttendanceEmpty.Visibility = Visibility.Collapsed;
            BtnSaveAttendance.IsEnabled = true;

            // After Clear, nothing is selected, so selecting the first item raises the combo's
            // selection change. That handler is where the participant rows for a session are
            // built.
            if (CmbAttendanceSession.Items.Count > 0)
                CmbAttendanceSession.SelectedIndex = 0;
        }
        catch (Exception) { }
    }

    private async void CmbAttendanceSession_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CmbAttendanceSession.SelectedItem is not AttendanceSessionItem sessionItem) return;
        try
        {
            // Participants and existing attendance records are fetched fresh for each selected
            // session.
            var participants = await _workshopService.GetParticipantsByWorkshopAsync(_workshopId);
            var existingAttendance = await _workshopService.GetAttendanceBySessionAsync(sessionItem.Id);
            BtnSaveAttendance.IsEnabled = true;

            if (participants.Count == 0)
            {
                AttendanceList.ItemsSource = null;
                AttendanceList.Visibility = Visibility.Collapsed;
                AttendanceEmpty.Visibility = Visibility.Visible;
                return;
            }

            var attendance = participants.Select(p =>
            {
                // Each participant is matched to its stored record for this session. Without a
                // record, the status index defaults to 0, the first enum value.
                var record = existingAttendance.FirstOrDefault(a => a.ParticipantId == p.Id);
                return new AttendanceItem
                {
                    ParticipantId = p.Id,
                    ParticipantName = p.DisplayName,
                    StatusIndex = record != null ? (int)record.AttendanceStatus : 0
                };
            }).ToList();

            AttendanceList.ItemsSource = attendance;
            AttendanceList.Visibility = Visibility.Visible;
            AttendanceEmpty.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On failure the list is cleared and saving is disabled, so rows built for an earlier
            // session cannot be saved under the newly selected one.
            AttendanceList.ItemsSource = null;
            AttendanceList.Visibility = Visibility.Collapsed;
            BtnSaveAttendance.IsEnabled = false;
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    private async void BtnSaveAttendance_Click(object sender, RoutedEventArgs e)
    {
        if (CmbAttendanceSession.SelectedItem is not AttendanceSessionItem sessionItem) return;
        try
        {
            var records = new List<WorkshopAttendance>();
            // Only a List<AttendanceItem> source is turned into records. Any other source produces
            // an empty list.
            if (AttendanceList.ItemsSource is List<AttendanceItem> items)
            {
                foreach (var item in items)
                {
                    // Converts the stored integer back to WorkshopAttendanceStatus, so index n
                    // becomes the n-th enum value.
                    records.Add(new WorkshopAttendance
                    {
                        WorkshopSessionId = sessionItem.Id,
                        ParticipantId = item.ParticipantId,
                        AttendanceStatus = (WorkshopAttendanceStatus)item.StatusIndex
                    });
                }
            }

            // The whole session's attendance goes in one bulk call, keyed by the session id.
            await _workshopService.BulkRecordAttendanceAsync(sessionItem.Id, records);
            ClinicManager.App.Services.ToastService.Success("حضور و غیاب ذخیره شد.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    // ═══ Export & SMS ═══

    private async void BtnExportParticipants_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        try
        {
            var participants = await _workshopService.GetParticipantsByWorkshopAsync(_workshopId);
            if (participants.Count == 0)
            {
                ClinicManager.App.Services.ToastService.Info("شرکت‌کننده‌ای برای خروجی وجود ندارد.");
                return;
            }

            // Attendance rates are fetched one participant at a time and keyed by participant id
            // for the export.
            var rates = new Dictionary<int, double>();
            foreach (var p in participants)
                rates[p.Id] = await _workshopService.GetParticipantAttendanceRateAsync(p.Id);

            // The workbook bytes are built in memory before the save dialog opens, so cancelling
            // the dialog simply discards them.
            var bytes = ClinicManager.Services.Export.ExcelExportService.ExportWorkshopParticipants(_workshop.Title, participants, rates);
            // Splits the title on characters that are invalid in file names and rejoins the pieces
            // with underscores. A title containing a slash therefore becomes two parts joined by
            // _.
            var safeTitle = string.Join("_", _workshop.Title.Split(Path.GetInvalidFileNameChars()));
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"شرکت‌کنندگان_{safeTitle}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                await File.WriteAllBytesAsync(sfd.FileName, bytes);
                ClinicManager.App.Services.ToastService.Success($"لیست {participants.Count} شرکت‌کننده ذخیره شد.");
            }
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا در خروجی Excel: {ex.Message}", "خطا");
        }
    }

    private async void BtnNotifySms_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        try
        {
            // The SMS service is optional. Without it the user gets a warning and nothing is sent.
            var smsService = App.Current.GetService<ISmsService>();
            if (smsService is null)
            {
                ClinicManager.App.Services.ToastService.Warning("سرویس پیامک در دسترس نیست.");
                return;
            }

            var participants = await _workshopService.GetParticipantsByWorkshopAsync(_workshopId);
            // The default text is composed from the workshop, with null as the first argument, and
            // handed to the dialog.
            var defaultText = Core.Helpers.WorkshopSmsComposer.Build(null, _workshop);

            var dlg = new WorkshopSmsDialog(_workshopService, smsService, _workshop, participants, defaultText)
            {
                Owner = Window.GetWindow(this),
            };
            // Sending happens inside the dialog, and this method only reports its Summary. A
            // cancelled dialog or a null summary shows nothing.
            if (dlg.ShowDialog() != true || dlg.Summary is null) return;

            var s = dlg.Summary;
            // The summary's own message, if there is one, is appended on a new line after the sent
            // and failed counts.
            ClinicManager.App.Services.ToastService.Success(
                $"ارسال شد: {s.SentCount} موفق، {s.FailedCount} ناموفق.{(string.IsNullOrWhiteSpace(s.Message) ? "" : "\n" + s.Message)}");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا در ارسال پیامک: {ex.Message}", "خطا");
        }
    }

    // ═══ Certificates ═══

    private async Task LoadCertificatesAsync()
    {
        try
        {
            // Certificate rows are built from the participant list, so an empty workshop shows the
            // empty placeholder instead.
            var participants = await _workshopService.GetParticipantsByWorkshopAsync(_workshopId);

            if (participants.Count == 0)
            {
                CertificatesList.ItemsSource = null;
                CertificatesList.Visibility = Visibility.Collapsed;
                CertificatesEmpty.Visibility = Visibility.Visible;
                return;
            }

            var certItems = new List<CertificateItem>();
            foreach (var p in participants)
            {
                // Runs one attendance-rate query per participant, awaited in turn, for each row.
                var att = await _workshopService.GetParticipantAttendanceRateAsync(p.Id);
                // A certificate that is not yet issued is labelled as eligible instead of with its
                // own status text, matching the overview note that any participant may receive
                // one.
                certItems.Add(new CertificateItem
                {
                    Id = p.Id,
                    FullName = p.DisplayName,
                    AttendanceRate = att,
                    CertificateStatus = p.CertificateStatus,
                    CertificateStatusDisplay = p.CertificateStatus == CertificateStatus.NotIssued ? "واجد شرایط" : p.CertificateStatusDisplay,
                    CertificateNumber = p.CertificateNumber,
                    CertificateDate = p.CertificateDate
                });
            }

            CertificatesList.ItemsSource = certItems;
            CertificatesList.Visibility = Visibility.Visible;
            CertificatesEmpty.Visibility = Visibility.Collapsed;
        }
        catch (Exception) { }
    }

    private async void EditCertificateNumber_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not CertificateItem item) return;
        var user = _authService.GetCurrentUser();
        // Certificate actions explain a missing permission with a warning toast, rather than
        // returning without feedback.
        if (user is null || !RoleAccess.CanIssueCertificate(user.Role))
        {
            ClinicManager.App.Services.ToastService.Warning("شما دسترسی ویرایش گواهی ندارید.");
            return;
        }
        // The number and date exist only after issue, so editing is refused until the certificate
        // has been issued.
        if (item.CertificateStatus == CertificateStatus.NotIssued)
        {
            ClinicManager.App.Services.ToastService.Info("ابتدا گواهی را صادر کنید، سپس شماره و تاریخ را ویرایش کنید.");
            return;
        }

        var dlg = new CertificateNumberDialog(item.FullName, item.CertificateNumber, item.CertificateDate)
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Saves the number and date chosen in the dialog for this participant, then reloads
            // the certificate rows.
            await _workshopService.UpdateCertificateDetailsAsync(item.Id, dlg.CertificateNumber, dlg.CertificateDate);
            await LoadCertificatesAsync();
            ClinicManager.App.Services.ToastService.Info("شماره و تاریخ گواهی به‌روزرسانی شد.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError(ex.Message, "خطا");
        }
    }

    private async void IssueCertificate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not CertificateItem item) return;
        var user = _authService.GetCurrentUser();
        if (user is null || !RoleAccess.CanIssueCertificate(user.Role))
        {
            ClinicManager.App.Services.ToastService.Warning("شما دسترسی صدور گواهی ندارید.");
            return;
        }
        // An issued certificate is not issued again, and the toast repeats its existing number.
        if (item.CertificateStatus == CertificateStatus.Issued)
        {
            ClinicManager.App.Services.ToastService.Info($"گواهی {item.FullName} قبلا صادر شده است ({item.CertificateNumber}).");
            return;
        }

        try
        {
            // Issues by participant id. The reload then shows the new status, number and date.
            await _workshopService.IssueCertificateAsync(item.Id);
            await LoadCertificatesAsync();
            ClinicManager.App.Services.ToastService.Info($"گواهی برای {item.FullName} صادر شد.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
    }

    private async void SaveCertificateImage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not CertificateItem item || _workshop is null) return;

        try
        {
            // The certificate prefers the CLINIC name and logo over the generic ones.
            var clinicName = "کلینیک";
            // The clinic name falls back to a generic default when the clinic service is missing
            // or the name is blank. The logo stays null when there is no clinic service.
            byte[]? logo = null;
            var clinicService = App.Current.GetService<IClinicService>();
            if (clinicService != null)
            {
                var clinic = await clinicService.GetClinicAsync();
                if (!string.IsNullOrWhiteSpace(clinic?.Name)) clinicName = clinic!.Name!;
                logo = clinic?.LogoData;
            }

            // A certificate without a date is rendered with the current clinic time, and the
            // facilitator's display name is passed in as well.
            var sheet = WorkshopCertificateReport.Build(
                item.FullName, _workshop, clinicName, logo,
                item.CertificateNumber, item.CertificateDate ?? Core.Time.ClinicClock.Now,
                _workshop.FacilitatorDisplayName);

            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "ذخیره گواهی به‌صورت تصویر",
                Filter = "تصویر PNG|*.png",
                FileName = $"گواهی-{item.FullName}-{item.CertificateNumber ?? "پیش‌نمایش"}.png"
            };
            if (sfd.ShowDialog() != true) return;

            WorkshopCertificateRenderer.RenderToPng(sheet, sfd.FileName, 3);

            if (MessageDialog.ShowConfirmResult("تصویر گواهی با موفقیت ذخیره شد.\nآیا می‌خواهید همین حالا آن را باز کنید؟", "ذخیره شد") == MessageBoxResult.Yes)
            {
                // UseShellExecute makes the operating system open the PNG with its default viewer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا در ساخت تصویر گواهی: {ex.Message}", "خطا");
        }
    }

    private async void OpenCertificateSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        var user = _authService.GetCurrentUser();
        // A silent role check, as with the other edit-only actions.
        if (user is null || !RoleAccess.CanEditWorkshop(user.Role)) return;

        // Same clinic identity the certificate itself resolves at render time, so the preview
        // and the printed sheet cannot drift apart.
        var clinicName = "کلینیک";
        byte[]? logo = null;
        var clinicService = App.Current.GetService<IClinicService>();
        if (clinicService != null)
        {
            var clinic = await clinicService.GetClinicAsync();
            if (!string.IsNullOrWhiteSpace(clinic?.Name)) clinicName = clinic!.Name!;
            logo = clinic?.LogoData;
        }

        // The dialog receives the same clinic name, facilitator name and logo used when a
        // certificate is rendered.
        var dlg = new CertificateSettingsDialog(
            _workshop, clinicName, _workshop.FacilitatorDisplayName, logo)
        {
            Owner = this
        };
        if (dlg.ShowDialog() != true) return;

        // The chosen settings are copied onto the in-memory workshop, and then the whole workshop
        // is saved. The id check therefore runs just before that save, after the dialog closes.
        _workshop.CertificateVisualStyle = dlg.SelectedVisualStyle;
        _workshop.CertificateTemplate = dlg.CertificateTemplate;
        _workshop.CertificateSignatoriesJson = dlg.CertificateSignatoriesJson;
        _workshop.CertificateLanguage = dlg.CertificateLanguage;
        _workshop.CertificateLicenseNumber = dlg.CertificateLicenseNumber;
        _workshop.TitleEn = dlg.TitleEn;
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        await _workshopService.UpdateWorkshopAsync(_workshop);
        ClinicManager.App.Services.ToastService.Success("تنظیمات گواهی ذخیره شد.");
    }

    private async void RevokeCertificate_Click(object sender, RoutedEventArgs e)
    {
        var user = _authService.GetCurrentUser();
        if (user is null || !RoleAccess.CanIssueCertificate(user.Role)) return;
        if (sender is not Button btn || btn.Tag is not CertificateItem item) return;
        // Only issued certificates can be revoked. Anything else returns without a message.
        if (item.CertificateStatus != CertificateStatus.Issued) return;

        if (MessageDialog.ShowConfirmResult($"آیا از ابطال گواهی {item.FullName} مطمئن هستید؟", "تأیید ابطال") == MessageBoxResult.Yes)
        {
            try
            {
                await _workshopService.RevokeCertificateAsync(item.Id);
                await LoadCertificatesAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
            }
        }
    }

    // ═══ Tab Navigation ═══

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The tab name arrives in the clicked button's Tag as a string.
        if (sender is Button btn && btn.Tag is string tabName)
            SwitchTab(tabName);
    }

    private async void SwitchTab(string tabName)
    {
        // Every tab switch verifies the id first. If the workshop can no longer be found, the
        // current tab stays as it is.
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        _activeTab = tabName;

        // All panels are collapsed first, and only the chosen one is made visible further down.
        PanelOverview.Visibility = Visibility.Collapsed;
        PanelSessions.Visibility = Visibility.Collapsed;
        PanelParticipants.Visibility = Visibility.Collapsed;
        PanelAttendance.Visibility = Visibility.Collapsed;
        PanelCertificates.Visibility = Visibility.Collapsed;
        PanelFinance.Visibility = Visibility.Collapsed;
        PanelLeads.Visibility = Visibility.Collapsed;

        // Reset tab styles
        var tabs = new[] { TabOverview, TabSessions, TabParticipants, TabAttendance, TabCertificates, TabFinance, TabLeads };
        var inactiveColor = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
        var activeColor = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6366F1"));

        foreach (var t in tabs)
        {
            // ApplyTemplate ensures the template is built, so its named border can be found even
            // for a tab that has not been rendered yet.
            t.ApplyTemplate();
            var border = t.Template.FindName("border", t) as System.Windows.Controls.Border;
            if (border is not null)
            {
                // A tab is active when its Tag text equals tabName. The active tab gets the accent
                // border and semibold text; the others get a transparent border and normal text.
                var isActive = t.Tag?.ToString() == tabName;
                border.BorderBrush = isActive ? activeColor : System.Windows.Media.Brushes.Transparent;
                if (border.Child is ContentPresenter cp)
                {
                    cp.SetValue(TextBlock.ForegroundProperty, isActive ? activeColor : inactiveColor);
                    cp.SetValue(TextBlock.FontWeightProperty, isActive ? FontWeights.SemiBold : FontWeights.Normal);
                }
            }
        }

        // Every tab except the overview reloads its data each time it is shown. A name that
        // matches no case leaves all panels collapsed.
        switch (tabName)
        {
            case "Overview":
                PanelOverview.Visibility = Visibility.Visible;
                break;
            case "Sessions":
                PanelSessions.Visibility = Visibility.Visible;
                await LoadSessionsAsync();
                break;
            case "Participants":
                PanelParticipants.Visibility = Visibility.Visible;
                await LoadParticipantsAsync();
                break;
            case "Attendance":
                PanelAttendance.Visibility = Visibility.Visible;
                await LoadAttendanceAsync();
                break;
            case "Certificates":
                PanelCertificates.Visibility = Visibility.Visible;
                await LoadCertificatesAsync();
                break;
            case "Finance":
                PanelFinance.Visibility = Visibility.Visible;
                await LoadFinanceAsync();
                break;
            case "Leads":
                PanelLeads.Visibility = Visibility.Visible;
                await LoadLeadsAsync();
                break;
        }
    }

    // ═══ Leads ═══

    private ICampaignLeadService? Leads => App.Current.GetService<ICampaignLeadService>();

    private async void BtnRefreshLeads_Click(object sender, RoutedEventArgs e) => await LoadLeadsAsync();

    /// <summary>
    /// Loads only the pre-registration leads tied to this workshop.
    /// </summary>
    private async Task LoadLeadsAsync()
    {
        try
        {
            // Leads are fetched by _workshopId. The count line shows the total and how many
            // converted, for example 10 applicants with 3 final registrations.
            var leads = await Leads!.GetLeadsAsync(_workshopId);
            LeadsList.ItemsSource = leads;
            LeadsEmpty.Visibility = leads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtLeadsCount.Text = $"{leads.Count} متقاضی ({leads.Count(l => l.IsConverted)} ثبت‌نام قطعی)";
        }
        catch (Exception ex)
        {
            ClinicManager.App.Services.ToastService.Error($"خطا در بارگذاری پیش‌ثبت‌نام‌ها: {ex.Message}");
        }
    }

    private async void LeadContacted_Click(object sender, RoutedEventArgs e)
    {
        // The lead arrives in the clicked button's Tag. RunLeadActionAsync handles errors and the
        // reload.
        if (sender is not Button btn || btn.Tag is not ClinicManager.Core.Models.LandingLead lead) return;
        await RunLeadActionAsync(btn, async () =>
        {
            await Leads!.MarkContactedAsync(lead.Id);
            ClinicManager.App.Services.ToastService.Info("تماس با موفقیت ثبت شد.");
        });
    }

    private async void EditLeadFollowUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ClinicManager.Core.Models.LandingLead lead) return;
        // The follow-up dialog is seeded from the lead. Its status, notes and reminder are saved
        // only after the user confirms.
        var dlg = new LeadFollowUpDialog(lead) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        await RunLeadActionAsync(btn, async () =>
        {
            await Leads!.SaveFollowUpAsync(lead.Id, dlg.SelectedStatus, dlg.TodoNotes, dlg.ReminderAt);
            ClinicManager.App.Services.ToastService.Success("اطلاعات پیگیری متقاضی ذخیره شد.");
        });
    }

    private async void ConvertLead_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ClinicManager.Core.Models.LandingLead lead) return;
        // Refuses a second conversion of a lead that is already converted.
        if (lead.IsConverted)
        {
            ClinicManager.App.Services.ToastService.Info("این متقاضی قبلاً ثبت‌نام قطعی شده است.");
            return;
        }

        await RunLeadActionAsync(btn, async () =>
        {
            // Conversion is handed to the shared campaign helper, with this window as owner.
            // Participants and the workshop are reloaded because a conversion can change them.
            await ClinicManager.App.Views.Campaigns.CampaignLeadActions.ConvertToWorkshopAsync(this, Leads!, lead);
            await LoadParticipantsAsync();
            await LoadWorkshopAsync();
        });
    }

    /// <summary>Disables the row's action button while the action runs, then re-enables it
    /// and reloads the leads. Shared by every Leads-tab action.</summary>
    private async Task RunLeadActionAsync(Button button, Func<Task> action)
    {
        // Disabling the button first blocks a second click on the same row while the action is
        // awaited.
        button.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
        {
            // Argument and authorization exceptions show their message as a warning toast. Any
            // other exception gets an error dialog.
            ClinicManager.App.Services.ToastService.Warning(ex.Message);
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
        }
        finally
        {
            button.IsEnabled = true;
            // Leads are reloaded even after a failure, so the row reflects what is stored.
            await LoadLeadsAsync();
        }
    }

    // ═══ Window Actions ═══

    private async void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;
        // The edit dialog receives the in-memory workshop. A confirmed edit starts a reload
        // without awaiting it.
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        var dlg = new WorkshopFormDialog(_workshopService, _workshop) { Owner = this };
        if (dlg.ShowDialog() == true)
            _ = LoadWorkshopAsync();
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_workshop is null) return;

        if (MessageDialog.ShowConfirmResult($"آیا از حذف کارگاه «{_workshop.Title}» مطمئن هستید؟", "تأیید حذف") == MessageBoxResult.Yes)
        {
            try
            {
                // The check sits inside the confirmation, so a cancelled delete makes no service
                // call.
                if (!await EnsureWorkshopIdIsCurrentAsync()) return;
                await _workshopService.DeleteWorkshopAsync(_workshopId);
                // The window closes once the workshop is deleted, because there is nothing left to
                // show.
                Close();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}", "خطا");
            }
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ═══ Finance & workshop operating costs ═══

    private static string Money(int toman) => $"{toman:N0} تومان";

    // ── هزینه‌های اجرای کارگاه (goes through the API only — no local write) ──

    private sealed class ExpenseRow
    {
        /// <summary>
        /// A display-ready row for the expenses list. The amount and date are formatted once, when
        /// the row is built.
        /// </summary>
        public int Id { get; init; }
        public string Title { get; init; } = string.Empty;
        public string AmountDisplay { get; init; } = string.Empty;
        public string SpentOnDisplay { get; init; } = string.Empty;
    }

    private async Task LoadFinanceAsync()
    {
        // One page load: the financial truth from the API, then the running-costs ledger.
        LoadingPanel.Visibility = Visibility.Visible;
        try
        {
            // Finance figures and expenses come from the API client, not the workshop service.
            var api = App.Current.GetService<ClinicManager.Api.IApiClient>()!;
            var finance = await api.GetWorkshopFinanceAsync(_workshopId);
            var expenses = await api.GetWorkshopExpensesAsync(_workshopId);
            // A null from either call counts as offline: the offline notice is shown and the save
            // and add buttons are disabled.
            var offline = finance is null || expenses is null;

            FinanceOffline.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
            BtnSaveCosts.IsEnabled = !offline;
            BtnAddExpense.IsEnabled = !offline;

            // Example: instructor cost 3,000,000, other costs 500,000 and running expenses 700,000
            // show total costs of 4,200,000. Collected, expected and net profit are taken from the
            // API as they are.
            if (finance is not null)
            {
                TxtFinCollected.Text = Money(finance.Collected);
                TxtFinExpected.Text = Money(finance.ExpectedRevenue);
                TxtFinCosts.Text = Money(finance.InstructorCost + finance.OtherCosts + finance.RunningExpenses);
                TxtFinNet.Text = Money(finance.NetProfit);
                // The editable cost inputs are seeded with the stored values, so saving sends back
                // whatever the user changed.
                TxtInstructorCost.Amount = finance.InstructorCost;
                TxtOtherCosts.Amount = finance.OtherCosts;
            }

            // A null expense list becomes an empty one, so the list is cleared rather than left
            // stale.
            var rows = (expenses ?? new List<ClinicManager.Core.Models.WorkshopExpenseItem>())
                .Select(e => new ExpenseRow
                {
                    Id = e.Id,
                    Title = e.Title,
                    AmountDisplay = Money(e.Amount),
                    SpentOnDisplay = e.SpentOn is { } d ? JalaliDate.Short(d) : string.Empty,
                }).ToList();
            ExpensesList.ItemsSource = rows;
            // The empty-state hint appears only when online, so being offline is not mistaken for
            // having no expenses.
            ExpensesEmpty.Visibility = rows.Count == 0 && !offline
                ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void SaveWorkshopCosts_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        // Both inputs are cast to int before sending. A null response is treated as a failed save.
        var updated = await App.Current.GetService<ClinicManager.Api.IApiClient>()!
            .UpdateWorkshopCostsAsync(_workshopId, (int)TxtInstructorCost.Amount, (int)TxtOtherCosts.Amount);
        if (updated is null)
        {
            MessageDialog.ShowError("ثبت هزینه‌ها انجام نشد. اتصال اینترنت را بررسی کنید.", "خطا");
            return;
        }
        // Reloads finance so the totals and net profit reflect the new costs.
        await LoadFinanceAsync();
    }

    private async void AddWorkshopExpense_Click(object sender, RoutedEventArgs e)
    {
        // The title must be non-blank after trimming and the amount must be positive. Both are
        // checked before the id check and the API call.
        var title = (TxtExpenseTitle.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(title))
        {
            MessageDialog.ShowError("عنوان هزینه را وارد کنید.", "خطا");
            return;
        }
        var amount = (int)TxtExpenseAmount.Amount;
        if (amount <= 0)
        {
            MessageDialog.ShowError("مبلغ هزینه را وارد کنید.", "خطا");
            return;
        }
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        // The expense is dated with today's clinic date, and the last argument is passed as null.
        var created = await App.Current.GetService<ClinicManager.Api.IApiClient>()!
            .CreateWorkshopExpenseAsync(_workshopId, title, amount, Core.Time.ClinicClock.Today, null);
        if (created is null)
        {
            MessageDialog.ShowError("ثبت هزینه انجام نشد. اتصال اینترنت را بررسی کنید.", "خطا");
            return;
        }
        // The inputs are cleared only after the API returns the created item.
        TxtExpenseTitle.Text = string.Empty;
        TxtExpenseAmount.Amount = 0;
        await LoadFinanceAsync();
    }

    private async void DeleteWorkshopExpense_Click(object sender, RoutedEventArgs e)
    {
        // The expense id arrives in the button's Tag as an int. Any other Tag does nothing.
        if (sender is not Button btn || btn.Tag is not int expenseId) return;
        if (MessageDialog.ShowConfirmResult("این قلم هزینه حذف شود؟", "تأیید حذف") != MessageBoxResult.Yes)
            return;
        if (!await EnsureWorkshopIdIsCurrentAsync()) return;
        var ok = await App.Current.GetService<ClinicManager.Api.IApiClient>()!
            .DeleteWorkshopExpenseAsync(_workshopId, expenseId);
        // A false result is reported as a failed delete, and the list is left unchanged.
        if (!ok)
        {
            MessageDialog.ShowError("حذف هزینه انجام نشد. اتصال اینترنت را بررسی کنید.", "خطا");
            return;
        }
        await LoadFinanceAsync();
    }
}
