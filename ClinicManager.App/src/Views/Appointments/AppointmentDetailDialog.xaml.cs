/*
 * Shows one appointment in a modal window with Details, Status and Edit tabs, loads its money
 * picture, and writes the user's changes back. The constructor resolves the services and sets role
 * flags in ConfigureForRole. It then fills the static fields in LoadAppointmentData and starts
 * LoadFinancialInfoAsync, which collects the linked payments, refunds and session, may overwrite
 * the status with the session's, and primes the payment, overtime and refund panels. Save_Click
 * validates the chosen status, then runs one of the cancelled, no_show or other branches inside
 * RunInTransactionAsync. A failed save restores every appointment property. EditSave_Click
 * separately rewrites date, time, room, therapist, service contract and invoice. The
 * _isUpdatingStatus guard stops programmatic control changes from counting as user edits, and
 * ActionTaken plus DialogResult report how the window closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;
using ClinicManager.Services;

namespace ClinicManager.App.Views.Appointments
{
    public partial class AppointmentDetailDialog : Window
    {
        /// <summary>
        /// Chooses which tab the constructor checks on opening. Details has no case in that switch,
        /// so it keeps whatever tab the markup checks by default.
        /// </summary>
        public enum Tab
        {
            Details,
            Status,
            Edit
        }

        /// <summary>
        /// The one appointment instance that Save_Click and EditSave_Click mutate in place before
        /// calling UpdateAsync. Save_Click snapshots its writable properties first so a failure can
        /// put them back.
        /// </summary>
        private readonly Appointment _appointment;
        /// <summary>
        /// The gross time fee, set in LoadAppointmentData from CustomFee, else the service
        /// contract's fee for the scheduled duration, else the therapist default, else 0. It caps
        /// the discount and scales overtime, and new sessions use it as BaseFee.
        /// </summary>
        private decimal _sessionFee;
        /// <summary>
        /// The gross the edit invoice showed when the tab was populated. ApplyEditInvoice compares
        /// against it to tell a real price edit from an untouched box, and restores it when the
        /// price box is disabled.
        /// </summary>
        private decimal _editInvoiceInitialGross;
        /// <summary>
        /// The deposit and total paid are both derived by AppointmentMoney from the payments linked
        /// to this appointment or its session. They stay 0 until LoadFinancialInfoAsync finishes.
        /// </summary>
        private decimal _depositPaid;
        private decimal _totalPaid;
        /// <summary>
        /// The booked length in minutes. It is the baseline for overtime, the fallback for an empty
        /// or invalid actual-duration box, and the denominator of OvertimeFor.
        /// </summary>
        private int _scheduledDuration;
        /// <summary>
        /// The session found for this appointment during LoadFinancialInfoAsync, or null.
        /// PrimeActualDuration and CurrentOvertimeCharge read it to prefer recorded values over
        /// computed ones.
        /// </summary>
        private Session? _loadedSession;
        /// <summary>
        /// The refund already recorded for this visit. SaveRefundIfNeededAsync updates this object
        /// instead of creating a second one. The catch in Save_Click clears it so the reload looks
        /// it up again.
        /// </summary>
        private Refund? _existingRefund;
        /// <summary>
        /// Set around programmatic changes to radios, text boxes and numerics. While it is true,
        /// MarkChanged, StatusRadio_Checked and StatusCombo_SelectionChanged do nothing, so loading
        /// data never enables Save or flips panels.
        /// </summary>
        private bool _isUpdatingStatus;
        /// <summary>
        /// Turned on in the constructor right after the edit pickers are wired. Until then,
        /// MarkChanged, StatusRadio_Checked and ActualDuration_TextChanged return early, so events
        /// raised by InitializeComponent are ignored.
        /// </summary>
        private bool _isInitialized;
        private bool _hasChanges;
        private bool _isTherapistRole;
        private bool _canEditFinancials;
        private bool _canEditClinicalNotes;
        /// <summary>
        /// Set by CheckEditWindow when a therapist opens a session more than two months old. It
        /// hides Reopen in UpdateUIForStatus and disables saving on the Edit tab.
        /// </summary>
        private bool _isEditExpired;
        /// <summary>
        /// The presence schedule used to sort and label therapists on the Edit tab. While it is
        /// null, RefreshEditPresence returns at once.
        /// </summary>
        private ClinicManager.App.Helpers.LocalPresenceSchedule? _editPresence;
        /// <summary>
        /// Set while a delete is awaited, so a second click on the delete button returns before
        /// asking again.
        /// </summary>
        private bool _correctionBusy;
        private bool _isTherapistFormExpanded;
        /// <summary>
        /// Set while the service combo's source is replaced, so
        /// EditTherapyServiceCombo_SelectionChanged does not overwrite the duration box during that
        /// swap.
        /// </summary>
        private bool _loadingEditTherapyServices;
        /// <summary>
        /// Set while RefreshEditPresence swaps the therapist list.
        /// EditTherapistCombo_SelectionChanged then skips reloading the service catalog for that
        /// artificial selection change.
        /// </summary>
        private bool _reorderingEditTherapists;
        private TherapyServiceDefinition? _selectedEditTherapyService;
        /// <summary>
        /// The status when the dialog opened, or the session's status after
        /// ReconcileStatusToSession. Save_Click compares against it to detect a newly cancelled or
        /// no_show visit. GetSelectedStatus returns it when no radio is checked.
        /// </summary>
        private string _initialStatus = "";

        private readonly IAppointmentService _appointmentService;
        private readonly ISessionService _sessionService;
        private readonly IPaymentService _paymentService;
        private readonly IAuthService _authService;

        /// <summary>
        /// Set only just before a successful close, to "deleted", "edited" or the saved status
        /// string. It stays null when the window is closed through Close_Click.
        /// </summary>
        public string? ActionTaken { get; private set; }

        /// <summary>
        /// Opens on the Details tab by delegating to the two-argument constructor.
        /// </summary>
        public AppointmentDetailDialog(Appointment appointment) : this(appointment, Tab.Details) { }

        /// <summary>
        /// The order of steps matters. Controls exist only after InitializeComponent, and role
        /// flags must be set before LoadAppointmentData, because UpdateUIForStatus reads them. The
        /// status captured before loading may later be replaced by the session's status.
        /// </summary>
        public AppointmentDetailDialog(Appointment appointment, Tab initialTab)
        {
            _appointment = appointment;

            // The ! only silences nullability. An unregistered service would not fail here but at
            // its first use.
            _appointmentService = App.Current.GetService<IAppointmentService>()!;
            _sessionService = App.Current.GetService<ISessionService>()!;
            _paymentService = App.Current.GetService<IPaymentService>()!;
            _authService = App.Current.GetService<IAuthService>()!;

            InitializeComponent();
            // Registers an assistant hint for this window, tied to the calendar help page and the
            // appointment's server id.
            new ClinicManager.App.Views.Shared.AssistantPageHint(
                    Core.Help.HelpPageKey.Calendar, "جزئیات نوبت", "appointments",
                    ClinicManager.App.Views.Shared.AssistantPageHint.ConfirmedServerId(appointment))
                .Track(this);

            // A new date can change every therapist's presence, so the list is reordered. Time and
            // duration changes only refresh the warning text for the selected therapist.
            EditDatePicker.DateSelected += (_, _) =>
            {
                RefreshEditPresence(true);
            };
            EditTimePicker.TimeSelected += (_, _) => RefreshEditPresence(false);
            EditDurationBox.TextChanged += (_, _) => RefreshEditPresence(false);
            // Turned on before the discount bearer's Changed handler is attached, so that
            // handler's own check lets later user changes through MarkChanged.
            _isInitialized = true;

            DiscountBearerChoice.Value = appointment.DiscountBearer;
            DiscountBearerChoice.Changed += (_, _) => { if (_isInitialized) MarkChanged(); };

            // Not awaited. The bearer rate arrives after the window is shown, and any failure
            // inside is swallowed, leaving the control's default percent.
            _ = LoadDiscountBearerRateAsync();

            ConfigureForRole();

            // Captured before LoadFinancialInfoAsync runs, because that call may overwrite both
            // the appointment status and this field from the session.
            _initialStatus = _appointment.Status;
            try
            {
                // Only the synchronous part can throw into this catch. The two async loads started
                // here report their own failures (or none), and the window still opens with
                // whatever was filled.
                LoadAppointmentData();
                _ = LoadFinancialInfoAsync();

                _ = InitializeExtrasAsync();
            }
            catch (Exception) { }

            // A closed visit starts with Save disabled. MarkChanged re-enables it as soon as the
            // user changes anything, such as choosing Reopen.
            if (_initialStatus is "completed" or "no_show" or "cancelled")
            {
                BtnSave.IsEnabled = false;
            }

            switch (initialTab)
            {
                case Tab.Status: TabStatus.IsChecked = true; break;
                case Tab.Edit: TabEdit.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Deletes the booking together with its session and dependent money after a confirmation.
        /// The role is checked again even though ConfigureForRole hides the button for other roles.
        /// A false result from DeleteAsync becomes an exception, so the same error dialog covers
        /// "not found" and failures. On success the window closes with ActionTaken "deleted".
        /// </summary>
        private async void DeleteBooking_Click(object sender, RoutedEventArgs e)
        {
            if (_correctionBusy || !RoleAccess.CanCorrectBookingMoney(_authService.GetCurrentUser()?.Role ?? ""))
                return;
            if (!ClinicManager.App.Views.Shared.MessageDialog.ShowConfirm(
                    "این نوبت، جلسه و دریافت‌ها و عودت‌های وابسته برای اصلاح ثبت اشتباه حذف می‌شوند.\n" +
                    "درآمد، بدهی و سهم درمانگر به‌روز می‌شوند. این کار واریز بانکی انجام نمی‌دهد و رد اصلاح برای مدیر باقی می‌ماند.",
                    "حذف ثبت اشتباه", "حذف نوبت و محاسبات", "انصراف"))
                return;
            _correctionBusy = true;
            BtnDeleteBooking.IsEnabled = false;
            // Save may already have been disabled for a closed status, so its state is remembered
            // and restored in the finally block rather than forced on.
            bool couldSave = BtnSave.IsEnabled;
            BtnSave.IsEnabled = false;
            try
            {
                if (!await _appointmentService.DeleteAsync(_appointment.Id, true))
                    throw new InvalidOperationException("نوبت یافت نشد؛ صفحه را تازه کنید.");
                ActionTaken = "deleted";
                DialogResult = true;
                Close();
            }
            catch (Exception error)
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowError(
                    ClinicManager.App.Infrastructure.UserFacingError.Safe(error, "حذف ناموفق بود؛ دوباره تلاش کنید."),
                    "خطا در حذف");
            }
            finally
            {
                _correctionBusy = false;
                BtnDeleteBooking.IsEnabled = true;
                BtnSave.IsEnabled = couldSave;
            }
        }

        /// <summary>
        /// Sets the role flags that gate what UpdateUIForStatus and the save paths may show or
        /// write. With no current user it returns at once, leaving every flag false. That hides
        /// payment and clinical panels and skips writing financial fields.
        /// </summary>
        private void ConfigureForRole()
        {
            var user = _authService.GetCurrentUser();
            if (user == null) return;

            _isTherapistRole = RoleAccess.IsTherapistRole(user.Role);
            _canEditFinancials = RoleAccess.CanEditSessionFinancials(user.Role);
            _canEditClinicalNotes = RoleAccess.CanEditSessionClinicalNotes(user.Role);
            // Only roles allowed to correct booking money see the delete button.
            BtnDeleteBooking.Visibility = RoleAccess.CanCorrectBookingMoney(user.Role)
                ? Visibility.Visible : Visibility.Collapsed;

            if (!_canEditFinancials)
            {
                BtnReassignClient.Visibility = Visibility.Collapsed;
                FeePanel.Visibility = Visibility.Collapsed;
                FinancialSummarySection.Visibility = Visibility.Collapsed;
            }

            if (!_canEditClinicalNotes)
            {
                TherapistFormPanel.Visibility = Visibility.Collapsed;
            }

            // The clinical report button follows medical-record rights, independent of the
            // financial and note flags above.
            SoapNoteButton.Visibility = RoleAccess.CanViewMedicalRecords(user.Role)
                ? Visibility.Visible : Visibility.Collapsed;

            if (_isTherapistRole)
            {
                // Started without awaiting. The two-month lock applies only to therapist roles and
                // arrives after the window opens.
                CheckEditWindow();
            }
        }

        /// <summary>
        /// Opens the clinical note editor for this appointment's session. It requires
        /// medical-record rights and an existing session. A therapist is additionally bound by the
        /// time and finalisation rules in SessionConfidentiality. Other permitted roles open the
        /// note without that check.
        /// </summary>
        private async void SoapNote_Click(object sender, RoutedEventArgs e)
        {
            var user = _authService.GetCurrentUser();
            if (user == null || !RoleAccess.CanViewMedicalRecords(user.Role))
            {
                ToastService.Warning("شما دسترسی مشاهده یا ویرایش گزارش بالینی (محرمانه) را ندارید.");
                return;
            }

            try
            {
                var session = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                if (session == null)
                {
                    ToastService.Info("برای این نوبت هنوز جلسه‌ای ثبت نشده است. ابتدا وضعیت نوبت را «انجام شد» کنید و ذخیره بزنید، سپس گزارش بالینی را ثبت کنید.");
                    return;
                }

                // A therapist's access to the report depends on the session
                // time and whether the note has been finalised.
                var soapService = App.Current.GetService<ISessionNoteService>()!;
                var existing = await soapService.GetBySessionAsync(session.Id);
                if (_isTherapistRole)
                {
                    // The session start is rebuilt from the appointment date plus start time, not
                    // taken from the session. Evaluate compares it and the note's finalised time
                    // against the clinic clock. Any result other than Editable shows its reason
                    // and stops.
                    var sessionStart = _appointment.AppointmentDate.Date.Add(_appointment.StartTime);
                    var access = Core.Helpers.SessionConfidentiality.Evaluate(sessionStart, existing?.FinalizedAt, Core.Time.ClinicClock.Now);
                    if (access != Core.Helpers.SessionConfidentiality.AccessResult.Editable)
                    {
                        ToastService.Info(Core.Helpers.SessionConfidentiality.PersianReason(access, sessionStart));
                        return;
                    }
                }
                new ClinicManager.App.Views.Therapists.SessionNoteDialog(soapService, session, existing) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("بازکردن گزارش بالینی ممکن نشد: " + ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید."), "خطا");
            }
        }

        /// <summary>
        /// Locks clinical fields, status radios, Save and Reopen when the linked session is more
        /// than two months old. For example, a session two months and a day back is locked, while
        /// one two months minus a day back is not. With no session, or on any error, nothing is
        /// locked.
        /// </summary>
        private async void CheckEditWindow()
        {
            try
            {
                var session = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                if (session != null)
                {
                    if (session.SessionDate.AddMonths(2) < Core.Time.ClinicClock.Now)
                    {
                        _isEditExpired = true;
                        Dispatcher.Invoke(() =>
                        {
                            EditExpiredWarning.Visibility = Visibility.Visible;
                            MainTopicsTextBox.IsReadOnly = true;
                            SessionNotesTextBox.IsReadOnly = true;
                            HomeworkTextBox.IsReadOnly = true;
                            NextGoalsTextBox.IsReadOnly = true;
                            MoodCombo.IsEnabled = false;
                            ActualDurationBox.IsEnabled = false;
                            StatusScheduled.IsEnabled = false;
                            StatusConfirmed.IsEnabled = false;
                            StatusCompleted.IsEnabled = false;
                            StatusNoShow.IsEnabled = false;
                            StatusCancelled.IsEnabled = false;
                            
                            // Hiding rather than disabling Save means MarkChanged cannot bring the
                            // button back for these sessions.
                            BtnSave.Visibility = Visibility.Collapsed;
                            BtnReopen.Visibility = Visibility.Collapsed;
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        #region Financial Logic

        /// <summary>
        /// Recomputes every money figure for the visit and pushes them to the UI. It loads the
        /// package if any, filters the client's payments down to this appointment or session, and
        /// finds an existing refund. It then derives the cost and remaining amount, and refreshes
        /// the panels on the dispatcher. The constructor starts it, and Save_Click awaits it after
        /// a failed save. Any exception leaves the fields as they were.
        /// </summary>
        private async Task LoadFinancialInfoAsync()
        {
            try
            {
                // The package is fetched to learn whether it bills per session. For such a package
                // only a manager may change the discount, so the discount controls are locked for
                // everyone else.
                if (_appointment.SessionPackageId.HasValue)
                {
                    _appointment.SessionPackage = await App.Current.GetService<ClinicManager.Core.Interfaces.ISessionPackageService>()
                        !.GetByIdAsync(_appointment.SessionPackageId.Value);
                    // A package session carries its own discount decision;
                    // only a manager may change it here.
                    if (_appointment.SessionPackage?.IsPerSession == true &&
                        !ClinicManager.Core.Models.RoleAccess.IsManagerRole(_authService.GetCurrentUser()?.Role ?? ""))
                    {
                        DiscountMoneyBox.IsEnabled = false;
                        DiscountBearerChoice.IsEnabled = false;
                        DiscountReasonCombo.IsEnabled = false;
                        DiscountReasonTextBox.IsReadOnly = true;
                    }
                }

                var allPayments = await _paymentService.GetByClientAsync(_appointment.ClientId);

                var existingSession = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                _loadedSession = existingSession;

                // All payments of the client are fetched, then narrowed by
                // AppointmentMoney.Linked. The session id is included because receipts can point
                // at the session rather than the appointment.
                var relevantPayments = Core.Helpers.AppointmentMoney.Linked(allPayments, _appointment.Id, existingSession?.Id, _appointment.ClientId);

                _depositPaid = Core.Helpers.AppointmentMoney.DepositPaid(relevantPayments);
                _totalPaid = Core.Helpers.AppointmentMoney.Paid(relevantPayments);

                // The amount that can be returned if the visit is cancelled. UpdateRefundFullLink
                // shows it, and a new refund's OriginalAmount uses it.
                _refundableOnCancel = Core.Helpers.AppointmentMoney.RefundableOnCancel(relevantPayments);

                // Refunds are looked up only when a session exists. A visit that was never closed
                // has no refund to edit, and a lookup failure just leaves _existingRefund null.
                if (existingSession != null)
                {
                    try
                    {
                        var allRefunds = await App.Current.GetService<IRefundService>()!.GetByClientAsync(_appointment.ClientId);
                        
                        // By default the refund is the first non-deleted one tied to this session.
                        _existingRefund = allRefunds.FirstOrDefault(r => !r.IsDeleted && 
                            r.SessionId == existingSession.Id);

                        // Per-session rows are settled on the row: only a
                        // cancellation refund on this row's own receipts
                        // counts, and its amount is the settled total.
                        if (_appointment.SessionPackage?.IsPerSession == true)
                        {
                            // For a per-session package the refund is found through this row's own
                            // receipts instead. Its amount is replaced in memory by the sum of
                            // completed or paid cancellation refunds, and that sum is added back
                            // to the refundable amount. For example, refunds of 100,000 and 50,000
                            // against 300,000 still refundable show 150,000 refunded out of
                            // 450,000. SaveRefundIfNeededAsync sends per-session rows to the
                            // package service, so this summed object is not written back.
                            var paymentIds = relevantPayments.Select(p => p.Id).ToHashSet();
                            _existingRefund = allRefunds
                                .Where(r => !r.IsDeleted && r.PaymentId.HasValue
                                            && paymentIds.Contains(r.PaymentId.Value)
                                            && r.RefundType == "session_cancellation")
                                .FirstOrDefault();
                            if (_existingRefund != null)
                            {
                                _existingRefund.RefundAmount = allRefunds
                                    .Where(r => !r.IsDeleted && r.PaymentId.HasValue
                                                && paymentIds.Contains(r.PaymentId.Value)
                                                && r.RefundType == "session_cancellation"
                                                && r.Status is "completed" or "paid")
                                    .Sum(r => r.RefundAmount);
                                _refundableOnCancel += _existingRefund.RefundAmount;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // With a session the stored effective cost wins. Otherwise the cost is the fee
                // minus the appointment discount, floored at 0. For example, a fee of 500,000 with
                // a 100,000 discount and 300,000 paid leaves 100,000 remaining. Overpayment shows
                // 0 rather than a negative amount.
                decimal sessionTotalCost = existingSession != null
                    ? existingSession.EffectiveCost(_appointment)
                    : Math.Max(0, _sessionFee - _appointment.DiscountAmount);
                var remaining = Math.Max(0, sessionTotalCost - _totalPaid);
                Dispatcher.Invoke(() =>
                {
                    // The session's status overrides the appointment's when they differ, so the
                    // radios, panels and Save button follow what was actually recorded.
                    if (existingSession != null && !string.IsNullOrWhiteSpace(existingSession.Status)
                        && existingSession.Status != _appointment.Status)
                    {
                        ReconcileStatusToSession(existingSession.Status!);
                    }

                    if (existingSession != null)
                    {
                        // The note fields are filled under the guard so their change handlers do
                        // not mark the form changed.
                        _isUpdatingStatus = true;
                        MainTopicsTextBox.Text = existingSession.MainTopics ?? "";
                        SessionNotesTextBox.Text = existingSession.Notes ?? "";
                        HomeworkTextBox.Text = existingSession.Homework ?? "";
                        NextGoalsTextBox.Text = existingSession.NextSessionGoals ?? "";

                        if (!string.IsNullOrEmpty(existingSession.MoodRating))
                        {
                            foreach (var item in MoodCombo.Items)
                            {
                                if (item is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag?.ToString() == existingSession.MoodRating)
                                {
                                    MoodCombo.SelectedItem = cbi;
                                    break;
                                }
                            }
                        }
                        _isUpdatingStatus = false;
                    }

                    ShowInvoiceLines(existingSession, sessionTotalCost);

                    DepositAmountText.Text = _depositPaid.ToString("N0").ToPersianDigits() + " تومان";
                    TotalPaidText.Text = _totalPaid.ToString("N0").ToPersianDigits() + " تومان";
                    RemainingAmountText.Text = remaining.ToString("N0").ToPersianDigits() + " تومان";

                    if (DepositPaidText != null)
                        DepositPaidText.Text = _depositPaid.ToString("N0").ToPersianDigits() + " تومان";

                    if (NoShowDepositText != null && _depositPaid > 0)
                        NoShowDepositText.Text = "مبلغ بیعانه: " + _depositPaid.ToString("N0").ToPersianDigits() + " تومان";

                    UpdateRefundFullLink();

                    // The refund field is set under the guard so loading an existing refund does
                    // not enable Save.
                    if (_existingRefund != null && RefundAmountNumeric != null)
                    {
                        _isUpdatingStatus = true;
                        RefundAmountNumeric.Value = (double)_existingRefund.RefundAmount;
                        _isUpdatingStatus = false;
                    }

                    // The timing panel may already be showing the scheduled length. Now that
                    // _loadedSession is known, the actual duration and overtime are primed again
                    // from the recorded values.
                    if (TimingPanel.Visibility == Visibility.Visible)
                    {
                        PrimeActualDuration();
                        UpdateOvertimeDisplay();
                    }

                    RenderRecordedDuration(existingSession);

                    LoadPaymentHistory(relevantPayments);
                    UpdatePaymentDisplay();
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lists at most the ten newest linked receipts, and hides the panel when there are none.
        /// </summary>
        private void LoadPaymentHistory(List<Payment> relevantPayments)
        {
            var payments = relevantPayments
                    .OrderByDescending(p => p.PaymentDate)
                    .Take(10)
                    .Select(p => new PaymentDisplayItem
                    {
                        TypeDisplay = p.PaymentTypeDisplay,
                        DateDisplay = p.PaymentDate.FormatShortDate(),
                        MethodDisplay = p.PaymentMethodDisplay,
                        AmountDisplay = p.FinalAmount.ToString("N0").ToPersianDigits() + " تومان"
                    })
                    .ToList();

            if (payments.Any())
            {
                PaymentHistoryPanel.Visibility = Visibility.Visible;
                PaymentHistoryList.ItemsSource = payments;
            }
            else
            {
                PaymentHistoryPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills the Details tab from the appointment alone, with no service calls. It derives
        /// _scheduledDuration and _sessionFee, which later money calculations rely on. It ends by
        /// selecting the status radio under the guard and laying out the panels for that status.
        /// </summary>
        private void LoadAppointmentData()
        {
            StatusText.Text = _appointment.StatusDisplay;
            ClientNameText.Text = _appointment.Client?.FullName ?? "نامشخص";
            ClientPhoneText.Text = _appointment.Client?.Phone ?? "";
            ClientInitial.Text = _appointment.Client?.Initial ?? "?";

            DateText.Text = _appointment.AppointmentDate.FormatFullDate();
            TimeText.Text = $"{_appointment.StartTime.Hours:D2}:{_appointment.StartTime.Minutes:D2}".ToPersianDigits() + " - " +
                            $"{_appointment.EndTime.Hours:D2}:{_appointment.EndTime.Minutes:D2}".ToPersianDigits();

            TherapistText.Text = _appointment.Therapist?.FullName ?? "تعیین نشده";
            var contractService = ClinicManager.Core.Models.TherapyServiceDefinition.ReadContract(
                _appointment.TherapyServiceContract);
            TherapyServiceNameText.Text = contractService?.Name ?? "";
            TherapyServiceNameText.Visibility = contractService == null
                ? Visibility.Collapsed : Visibility.Visible;
            RoomText.Text = _appointment.Room?.Name ?? "تعیین نشده";

            _scheduledDuration = _appointment.DurationMinutes;
            // The fee fallback chain runs as follows. An explicit CustomFee wins. Otherwise the
            // booked service contract prices the scheduled duration, then the therapist's default
            // applies, and finally 0, which the save path treats as a zero-fee visit needing
            // confirmation.
            _sessionFee = _appointment.CustomFee ?? contractService?.FeeFor(_scheduledDuration)
                ?? _appointment.Therapist?.DefaultSessionFee ?? 0;

            DurationText.Text = _scheduledDuration.ToString().ToPersianDigits() + " دقیقه";

            // The discount summary appears twice, in the info panel and the bearer summary, and
            // both hide together when there is no discount.
            if (_appointment.HasDiscount)
            {
                var reason = _appointment.DiscountReasonDisplay;
                var amount = _appointment.DiscountAmount.ToString("N0").ToPersianDigits();
                DiscountInfoText.Text = string.IsNullOrWhiteSpace(reason) ? amount + " تومان" : amount + " تومان — " + reason;
                DiscountInfoText.Text += " · تخفیف از سهم " + _appointment.DiscountBearerDisplay;
                DiscountInfoPanel.Visibility = Visibility.Visible;
                DiscountBearerSummaryText.Text = "تخفیف " + amount + " تومان از سهم " + _appointment.DiscountBearerDisplay;
                DiscountBearerSummaryPanel.Visibility = Visibility.Visible;
            }
            else
            {
                DiscountInfoPanel.Visibility = Visibility.Collapsed;
                DiscountBearerSummaryPanel.Visibility = Visibility.Collapsed;
            }

            FeeText.Text = _sessionFee > 0 ? _sessionFee.ToString("N0").ToPersianDigits() + " تومان" : "تعیین نشده";

            if (!string.IsNullOrWhiteSpace(_appointment.Notes))
            {
                NotesText.Text = _appointment.Notes;
                NotesPanel.Visibility = Visibility.Visible;
            }

            // The radio is set under the guard so its Checked handler does not treat loading as a
            // user change.
            _isUpdatingStatus = true;
            SetStatusRadioSelection(_appointment.Status);
            _isUpdatingStatus = false;

            UpdateUIForStatus(_appointment.Status);
        }

        /// <summary>
        /// Checks the radio for a known status. For any other value it clears all radios, so
        /// GetSelectedStatus falls back to _initialStatus. The status combo is kept in step either
        /// way.
        /// </summary>
        private void SetStatusRadioSelection(string status)
        {
            switch (status)
            {
                case "scheduled": StatusScheduled.IsChecked = true; break;
                case "confirmed": StatusConfirmed.IsChecked = true; break;
                case "completed": StatusCompleted.IsChecked = true; break;
                case "no_show": StatusNoShow.IsChecked = true; break;
                case "cancelled": StatusCancelled.IsChecked = true; break;
                default: UnselectAllStatusRadios(); break;
            }
            SetStatusComboSelection(status);
        }

        private void UnselectAllStatusRadios()
        {
            StatusScheduled.IsChecked = false;
            StatusConfirmed.IsChecked = false;
            StatusCompleted.IsChecked = false;
            StatusNoShow.IsChecked = false;
            StatusCancelled.IsChecked = false;
        }

        /// <summary>
        /// Matches the combo entry by its Tag. When no entry matches, the previous selection is
        /// left in place.
        /// </summary>
        private void SetStatusComboSelection(string status)
        {
            for (int i = 0; i < StatusCombo.Items.Count; i++)
            {
                if (StatusCombo.Items[i] is System.Windows.Controls.ComboBoxItem item)
                {
                    if (item.Tag?.ToString() == status)
                    {
                        StatusCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the radios in a fixed order and returns the first that is checked. With none
        /// checked it returns the status the dialog treats as current, so Save keeps it.
        /// </summary>
        private string GetSelectedStatus()
        {
            if (StatusConfirmed.IsChecked == true) return "confirmed";
            if (StatusCompleted.IsChecked == true) return "completed";
            if (StatusNoShow.IsChecked == true) return "no_show";
            if (StatusCancelled.IsChecked == true) return "cancelled";
            if (StatusScheduled.IsChecked == true) return "scheduled";
            return _initialStatus;
        }

        /// <summary>
        /// Adopts the session's status on the in-memory appointment and as the initial status. A
        /// later Save therefore treats it as unchanged, not as newly cancelled or newly no-show. It
        /// is not written to storage here.
        /// </summary>
        private void ReconcileStatusToSession(string sessionStatus)
        {
            _appointment.Status = sessionStatus;
            _initialStatus = sessionStatus;
            _isUpdatingStatus = true;
            SetStatusRadioSelection(sessionStatus);
            _isUpdatingStatus = false;

            StatusText.Text = sessionStatus switch
            {
                "scheduled" => "رزرو شده",
                "confirmed" => "تأیید شده",
                "completed" => "تکمیل شده",
                "no_show" => "عدم حضور",
                "cancelled" => "لغو شده",
                _ => _appointment.StatusDisplay
            };

            UpdateUIForStatus(sessionStatus);

            if (sessionStatus is "completed" or "no_show" or "cancelled")
            {
                BtnSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows or hides each status panel for a given status and the role flags. Timing, extras
        /// and clinical notes appear only for completed. Payment appears only for completed with
        /// financial rights. Refund appears for cancelled or no_show with financial rights. Reopen
        /// appears for any closed status unless the edit window has expired.
        /// </summary>
        private void UpdateUIForStatus(string status)
        {
            bool isCompleted = status == "completed";
            bool isTerminal = status == "completed" || status == "no_show" || status == "cancelled";

            TimingPanel.Visibility = isCompleted ? Visibility.Visible : Visibility.Collapsed;
            ExtrasPanel.Visibility = isCompleted ? Visibility.Visible : Visibility.Collapsed;
            if (isCompleted)
            {
                // The duration and overtime are primed each time completed is shown, so switching
                // back to completed restores a consistent duration and charge.
                PrimeActualDuration();
                UpdateOvertimeDisplay();
            }
            PaymentPanel.Visibility = isCompleted && _canEditFinancials ? Visibility.Visible : Visibility.Collapsed;
            if (isCompleted && _canEditFinancials)
            {
                PrimeDiscountBox();
                UpdatePaymentDisplay();
            }
            if (!_canEditFinancials) OvertimeChargePanel.Visibility = Visibility.Collapsed;
            TherapistFormPanel.Visibility = isCompleted && _canEditClinicalNotes ? Visibility.Visible : Visibility.Collapsed;
            NoShowPanel.Visibility = status == "no_show" ? Visibility.Visible : Visibility.Collapsed;
            if (status == "no_show" && !_canEditFinancials)
                NoShowDepositText.Visibility = Visibility.Collapsed;
            CancelledPanel.Visibility = status == "cancelled" ? Visibility.Visible : Visibility.Collapsed;
            bool cancelledOrNoShow = status == "cancelled" || status == "no_show";
            RefundPanel.Visibility = cancelledOrNoShow && _canEditFinancials ? Visibility.Visible : Visibility.Collapsed;
            if (cancelledOrNoShow && _canEditFinancials) UpdateRefundFullLink();

            BtnReopen.Visibility = isTerminal && !_isEditExpired ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the scheduled-duration line with the recorded one when a session recorded a
        /// different positive length. For example, 60 recorded against 45 scheduled with no stored
        /// overtime shows 15 minutes of overtime. The charge appears only with financial rights and
        /// a positive stored amount. 40 against 45 shows 5 minutes short.
        /// </summary>
        private void RenderRecordedDuration(Session? session)
        {
            if (DurationText == null || DurationLabel == null || RecordedOvertimeText == null) return;

            int recordedMinutes = session?.ActualDurationMinutes ?? 0;
            if (session == null || recordedMinutes <= 0 || recordedMinutes == _scheduledDuration)
            {
                DurationLabel.Text = "⏱️ مدت برنامه‌ریزی شده";
                DurationText.Text = _scheduledDuration.ToString().ToPersianDigits() + " دقیقه";
                RecordedOvertimeText.Visibility = Visibility.Collapsed;
                return;
            }

            DurationLabel.Text = "⏱️ مدت ثبت‌شده";
            DurationText.Text = recordedMinutes.ToString().ToPersianDigits() + " دقیقه";

            var parts = new List<string> { "برنامه‌ریزی‌شده: " + _scheduledDuration.ToString().ToPersianDigits() + " دقیقه" };

            int overtime = session.OvertimeMinutes ?? (recordedMinutes - _scheduledDuration);
            if (overtime > 0)
            {
                parts.Add("اضافه‌وقت: " + overtime.ToString().ToPersianDigits() + " دقیقه");

                decimal overtimeCharge = session.OvertimeCharge ?? 0m;
                if (overtimeCharge > 0 && _canEditFinancials)
                    parts.Add("هزینه‌ی اضافه‌وقت: " + overtimeCharge.ToString("N0").ToPersianDigits() + " تومان");
            }
            else if (overtime < 0)
            {
                parts.Add("کمتر از برنامه: " + (-overtime).ToString().ToPersianDigits() + " دقیقه");
            }

            RecordedOvertimeText.Text = string.Join("  •  ", parts);
            RecordedOvertimeText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The first call fills the actual-duration box with the session's recorded length, or the
        /// scheduled one. Later calls replace it only while the user has not typed in it, so the
        /// late session load can correct the default without discarding user input.
        /// </summary>
        private void PrimeActualDuration()
        {
            if (ActualDurationBox == null) return;

            int recorded = _loadedSession?.ActualDurationMinutes is > 0
                ? _loadedSession.ActualDurationMinutes.Value
                : _scheduledDuration;

            if (_actualDurationPrimed)
            {
                if (!_actualDurationTouchedByUser && CurrentActualDuration() != recorded)
                    SetActualDurationSilently(recorded);
                return;
            }

            _actualDurationPrimed = true;
            SetActualDurationSilently(recorded);
        }

        private bool _actualDurationPrimed;
        private bool _actualDurationTouchedByUser;
        /// <summary>
        /// The extras amount added to the invoice total. It holds the draft total while extras are
        /// unsaved, otherwise the session's stored total.
        /// </summary>
        private decimal _extraTotal;

        /// <summary>
        /// The previous guard value is restored rather than reset to false, so a call made inside
        /// another guarded block leaves that block still guarded.
        /// </summary>
        private void SetActualDurationSilently(int minutes)
        {
            bool wasUpdating = _isUpdatingStatus;
            _isUpdatingStatus = true;
            try
            {
                ActualDurationBox.Text = minutes.ToPersianDigits();
            }
            finally
            {
                _isUpdatingStatus = wasUpdating;
            }
        }

        /// <summary>
        /// An empty or unparsable box counts as the scheduled duration, so overtime and totals
        /// never see an invalid number.
        /// </summary>
        private int CurrentActualDuration()
        {
            return Core.Helpers.ActualDurationInput.Parse(ActualDurationBox?.Text, _scheduledDuration).Minutes ?? _scheduledDuration;
        }

        /// <summary>
        /// Returns true when Save must stop. That happens when the duration is invalid, or when it
        /// is shorter than scheduled and the user declines to confirm. A disabled box, as in an
        /// expired edit window, is not checked at all.
        /// </summary>
        private bool RejectInvalidActualDuration()
        {
            if (ActualDurationBox == null || !ActualDurationBox.IsEnabled)
                return false;
            var parsed = Core.Helpers.ActualDurationInput.Parse(ActualDurationBox.Text, _scheduledDuration);
            if (!parsed.IsValid)
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowWarning(parsed.Error!, "مدت واقعی جلسه");
                ActualDurationBox.Focus();
                ActualDurationBox.SelectAll();
                return true;
            }
            string? question = Core.Helpers.ActualDurationInput.ShorterThanScheduledQuestion(parsed.Minutes!.Value, _scheduledDuration);
            if (question != null && !ClinicManager.App.Views.Shared.MessageDialog.ShowConfirm(question, "مدت واقعی جلسه", "بله", "خیر"))
            {
                ActualDurationBox.Focus();
                ActualDurationBox.SelectAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Charges overtime in proportion to the booked length, rounded to whole toman with halves
        /// away from zero. For example, a fee of 600,000 for 45 minutes with 10 extra minutes gives
        /// 133,333. A non-positive fee, length or overtime gives 0.
        /// </summary>
        private static decimal OvertimeFor(decimal fee, int scheduledMinutes, int overtimeMinutes)
        {
            if (scheduledMinutes <= 0 || overtimeMinutes <= 0 || fee <= 0m)
                return 0m;
            return Math.Round(fee * overtimeMinutes / scheduledMinutes, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reuses the stored charge while the overtime minutes match what was recorded, so a
        /// session closed earlier keeps its charge even if the fee has since changed. Any other
        /// minute count is recomputed from the current fee.
        /// </summary>
        private decimal CurrentOvertimeCharge(int overtimeMinutes)
        {
            if (_loadedSession?.OvertimeCharge is decimal stored &&
                _loadedSession.OvertimeMinutes == overtimeMinutes && overtimeMinutes > 0)
            {
                return stored;
            }
            return OvertimeFor(_sessionFee, _scheduledDuration, overtimeMinutes);
        }

        /// <summary>
        /// Shows overtime minutes and their charge. The charge is hidden when there is no overtime,
        /// or when there is no fee or length to scale by.
        /// </summary>
        private void UpdateOvertimeDisplay()
        {
            if (ActualDurationBox == null || OvertimeText == null) return;

            int actualDuration = CurrentActualDuration();
            var overtimeMinutes = actualDuration - _scheduledDuration;

            if (overtimeMinutes > 0)
            {
                OvertimeText.Text = overtimeMinutes.ToString().ToPersianDigits() + " دقیقه";

                if (_sessionFee > 0 && _scheduledDuration > 0)
                {
                    decimal overtimeCharge = CurrentOvertimeCharge(overtimeMinutes);
                    OvertimeChargeText.Text = overtimeCharge.ToString("N0").ToPersianDigits() + " تومان";
                    OvertimeChargePanel.Visibility = Visibility.Visible;
                }
                else
                {
                    OvertimeChargePanel.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                OvertimeText.Text = "ندارد";
                OvertimeChargePanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Works out what share a discount would take from the clinic. It prices a Payment that
        /// this method does not save, and lets the payment service compute the commission for the
        /// booking's origin, with "clinic" when none is set. A booking without a clinic service
        /// uses the contract rate for that origin, falling back to the computed share. A clinic
        /// service takes 100 percent. The edit invoice bearer is given the same percent.
        /// </summary>
        private async Task LoadDiscountBearerRateAsync()
        {
            try
            {
                var fee = _appointment.CustomFee ?? _appointment.Therapist?.DefaultSessionFee ?? 0;
                DiscountBearerChoice.Gross = fee;
                var payment = new Payment
                {
                    ClientId = _appointment.ClientId,
                    Amount = fee,
                    FinalAmount = fee,
                    PaymentDate = _appointment.AppointmentDate,
                };
                await _paymentService.CalculateCommissionForOriginAsync(
                    payment,
                    _appointment.TherapistId,
                    _appointment.RegisteredBy ?? "clinic");
                // A booking of a clinic service quotes the clinic's full share.
                DiscountBearerChoice.Percent = _appointment.ServiceId == null
                    ? ClinicManager.Core.Models.TherapyServiceDefinition.ReadContract(_appointment.TherapyServiceContract)
                        ?.RateFor(_appointment.RegisteredBy ?? "clinic") ?? payment.ClinicSharePercent
                    : 100m;
                EditInvoiceBearer.Percent = DiscountBearerChoice.Percent;
            }
            catch { }
        }

        /// <summary>
        /// Runs once per dialog. It caps the discount box at the session fee and fills the reason
        /// list and text from the appointment. The stored amount is set silently so priming does
        /// not count as an edit.
        /// </summary>
        private void PrimeDiscountBox()
        {
            if (DiscountMoneyBox == null || _discountPrimed) return;
            _discountPrimed = true;
            DiscountMoneyBox.Maximum = _sessionFee > 0 ? _sessionFee : 0;
            DiscountBearerChoice.Gross = _sessionFee > 0 ? _sessionFee : 0;
            if (DiscountReasonCombo != null)
            {
                DiscountReasonCombo.ItemsSource = ClinicManager.Core.Enums.DiscountReasons.All;
                DiscountReasonCombo.SelectedValue = ClinicManager.Core.Enums.DiscountReasons.IsValid(_appointment.DiscountReasonCode)
                    ? _appointment.DiscountReasonCode : null;
            }
            if (DiscountReasonTextBox != null)
                DiscountReasonTextBox.Text = _appointment.DiscountReasonText ?? string.Empty;
            if (_appointment.DiscountAmount > 0)
                DiscountMoneyBox.SetAmountSilently(_appointment.DiscountAmount);
            UpdateDiscountReasonVisibility();
        }

        private bool _discountPrimed;

        #region Extra Services
        /// <summary>
        /// Wires the extras panel and loads it. A completed session loads its saved extras.
        /// Otherwise a draft starts that Save_Click later saves against the session id. Extra
        /// charges are allowed only for roles that may correct booking money.
        /// </summary>
        private async Task InitializeExtrasAsync()
        {
            try
            {
                var existingSession = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                var canCharge = RoleAccess.CanCorrectBookingMoney(_authService.GetCurrentUser()?.Role ?? "");

                ExtrasPanel.Changed += async (_, _) =>
                {
                    // Each change re-reads the session. A draft uses the panel's own total. Saved
                    // extras use the stored total and redraw the invoice lines from the session's
                    // effective cost.
                    var session = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                    _extraTotal = ExtrasPanel.IsDraft ? ExtrasPanel.DraftTotal : session?.ExtraTotal ?? 0;
                    if (!ExtrasPanel.IsDraft && session != null)
                        ShowInvoiceLines(session, session.EffectiveCost(_appointment));
                    UpdatePaymentDisplay();
                    MarkChanged();
                };

                if (existingSession?.Status == "completed")
                {
                    _extraTotal = existingSession.ExtraTotal;
                    await ExtrasPanel.LoadAsync(
                        existingSession.Id,
                        canCharge,
                        App.Current.GetService<ClinicManager.Services.SessionExtraChargeService>());
                }
                else
                    ExtrasPanel.BeginDraft(canCharge);
            }
            catch (Exception error)
            {
                ExtrasPanel.ShowLoadError(error);
            }
        }

        /// <summary>
        /// The extras line appears only for a session with positive extras and financial rights.
        /// The final fee line appears only when the effective cost is positive and differs from the
        /// plain session fee.
        /// </summary>
        private void ShowInvoiceLines(Session? session, decimal sessionTotalCost)
        {
            var extraTotal = session?.ExtraTotal ?? 0;
            ExtrasInfoText.Text = extraTotal.ToString("N0").ToPersianDigits() + " تومان";
            ExtrasInfoPanel.Visibility = session != null && _canEditFinancials && extraTotal > 0 ? Visibility.Visible : Visibility.Collapsed;

            FinalFeeText.Text = sessionTotalCost.ToString("N0").ToPersianDigits() + " تومان";
            FinalFeePanel.Visibility = session != null && _canEditFinancials && sessionTotalCost > 0 && sessionTotalCost != _sessionFee
                ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Caps the typed discount at the session fee and returns 0 when there is no fee. For
        /// example, 700,000 typed against a 500,000 fee gives 500,000. Overtime is never
        /// discounted.
        /// </summary>
        private decimal CurrentDiscount(decimal grossFee)
        {
            if (DiscountMoneyBox == null) return 0;
            var amount = DiscountMoneyBox.Amount;
            if (amount <= 0) return 0;
            return _sessionFee > 0 ? Math.Min(amount, _sessionFee) : 0;
        }

        private void DiscountMoneyBox_AmountChanged(object sender, EventArgs e)
        {
            UpdateDiscountReasonVisibility();
            UpdatePaymentDisplay();
            MarkChanged();
        }

        private void DiscountReasonCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (DiscountReasonTextPanel == null) return;
            // Free text for the reason is shown only for the "other" code.
            bool isOther = DiscountReasonCombo.SelectedValue is string code && code == "other";
            DiscountReasonTextPanel.Visibility = isOther ? Visibility.Visible : Visibility.Collapsed;
            MarkChanged();
        }

        /// <summary>
        /// The reason panel follows whether any discount is typed. Clearing the discount also hides
        /// the free-text panel.
        /// </summary>
        private void UpdateDiscountReasonVisibility()
        {
            if (DiscountReasonPanel == null || DiscountMoneyBox == null) return;
            bool hasDiscount = DiscountMoneyBox.Amount > 0;
            DiscountReasonPanel.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
            if (!hasDiscount && DiscountReasonTextPanel != null)
                DiscountReasonTextPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true to block Save. The bearer choice is checked first against the typed amount.
        /// A positive discount then needs a valid reason code, and "other" also needs text.
        /// </summary>
        private bool RejectDiscountWithoutAReason()
        {
            var bearerIssue = DiscountBearerChoice.Error(DiscountMoneyBox!.Amount);
            if (bearerIssue != null)
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowError(bearerIssue, "تخفیف");
                return true;
            }
            if (DiscountMoneyBox == null || DiscountMoneyBox.Amount <= 0) return false;
            string? code = DiscountReasonCombo?.SelectedValue as string;
            if (!ClinicManager.Core.Enums.DiscountReasons.IsValid(code))
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("برای ثبت تخفیف، انتخاب دلیل الزامی است.", "دلیل تخفیف");
                return true;
            }
            if (code == "other" && string.IsNullOrWhiteSpace(DiscountReasonTextBox?.Text))
            {
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("برای دلیل «سایر»، نوشتن توضیح الزامی است.", "دلیل تخفیف");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the invoice shown on the Status tab. It takes the fee plus the overtime charge,
        /// subtracts the discount, and adds extras. For example, 500,000 for 45 minutes run to 55
        /// adds 111,111. With a 100,000 discount and 50,000 of extras the total is 561,111, and
        /// 200,000 paid leaves 361,111. For a prepaid package only the extras are owed.
        /// </summary>
        private void UpdatePaymentDisplay()
        {
            if (ActualDurationBox == null || PaymentAmountNumeric == null || TotalFeeText == null || DepositPaidText == null || RemainingText == null || PaymentAmountHintText == null) return;

            int actualDuration = CurrentActualDuration();
            int overtimeMinutes = Math.Max(0, actualDuration - _scheduledDuration);
            decimal fee = _sessionFee;

            if (overtimeMinutes > 0 && _sessionFee > 0 && _scheduledDuration > 0)
                fee += CurrentOvertimeCharge(overtimeMinutes);

            var discount = CurrentDiscount(fee);
            // One invoice for the visit: time fees and extras together, the
            // discount above applies to the time fees only.
            var total = Math.Max(0, fee - discount) + _extraTotal;
            TotalFeeText.Text = total.ToString("N0").ToPersianDigits() + " تومان";
            DepositPaidText.Text = _depositPaid.ToString("N0").ToPersianDigits() + " تومان";
            
            var remaining = Math.Max(0, total - _totalPaid);
            if (_appointment.SessionPackageId.HasValue && _appointment.SessionPackage?.IsPerSession != true)
                remaining = Math.Max(0, _extraTotal - _totalPaid);
            RemainingText.Text = remaining.ToString("N0").ToPersianDigits() + " تومان";
            
            // Only a visit being closed now gets the remaining amount pre-filled. Re-saving an
            // already completed visit starts at 0, so HandlePayment adds no receipt unless one is
            // typed.
            bool isNewlyCompleting = _initialStatus != "completed";
            PaymentAmountNumeric.Value = isNewlyCompleting ? (double)remaining : 0;

            PaymentAmountHintText.Text = _appointment.SessionPackageId.HasValue && _appointment.SessionPackage?.IsPerSession != true
                ? "این جلسه از پکیج پیش‌خرید شده است؛ پرداخت جداگانه لازم نیست (بدهی پکیج را از پنجره پکیج تسویه کنید)."
                : isNewlyCompleting && remaining > 0
                    ? "پیش‌فرض = مانده قابل‌پرداخت (" + remaining.ToString("N0").ToPersianDigits() + " تومان). در صورت پرداخت کمتر، ویرایش کنید."
                    : "";
        }
        #endregion

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Mirrors a user's radio choice into the header text and combo, re-lays out the panels,
        /// and enables Save. Nothing is written until Save_Click.
        /// </summary>
        private void StatusRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingStatus || !_isInitialized) return;
            
            if (sender is System.Windows.Controls.RadioButton radio && radio.Tag is string status)
            {
                StatusText.Text = status switch
                {
                    "scheduled" => "رزرو شده",
                    "confirmed" => "تأیید شده",
                    "completed" => "تکمیل شده",
                    "no_show" => "عدم حضور",
                    "cancelled" => "لغو شده",
                    _ => "نامشخص"
                };

                SetStatusComboSelection(status);
                UpdateUIForStatus(status);
                MarkChanged();
            }
        }

        /// <summary>
        /// The combo only re-lays out the panels. Save_Click reads the radios through
        /// GetSelectedStatus, so a combo choice alone does not change what is saved.
        /// </summary>
        private void StatusCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isUpdatingStatus) return;
            
            var combo = sender as System.Windows.Controls.ComboBox;
            if (combo?.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                var status = item.Tag?.ToString() ?? "scheduled";
                UpdateUIForStatus(status);
            }
        }

        /// <summary>
        /// Any user edit marks the box as touched, so later priming stops overwriting it.
        /// Programmatic sets still refresh overtime and totals.
        /// </summary>
        private void ActualDuration_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            if (!_isUpdatingStatus) _actualDurationTouchedByUser = true;
            UpdateOvertimeDisplay();
            UpdatePaymentDisplay();
            if (!_isUpdatingStatus) MarkChanged();
        }

        /// <summary>
        /// Blocks completing a visit whose date is after today. The comparison is by date only, so
        /// a visit later today can still be completed.
        /// </summary>
        private bool RejectCompletingAFutureSession(string newStatus)
        {
            if (newStatus != "completed")
                return false;
            if (_appointment.AppointmentDate.Date <= Core.Time.ClinicClock.Now.Date)
                return false;
            var sessionDate = _appointment.AppointmentDate.FormatFullDate();
            ClinicManager.App.Views.Shared.MessageDialog.ShowWarning(
                $"این نوبت برای {sessionDate} ثبت شده و هنوز نرسیده است.\n\n" +
                "«تکمیل شده» یعنی جلسه برگزار و ثبت مالی شد؛ برای روزی که نیامده معنا ندارد و گزارش مالی همان روز را جابه جا می کند.\n\n" +
                "تا آن روز می توانید وضعیت را روی «تایید شده» بگذارید. اگر لازم شد، «لغو شده» یا «عدم حضور» هم همین حالا قابل ثبت اند.",
                "هنوز زمان این جلسه نرسیده");
            return true;
        }

        /// <summary>
        /// Moves the visit and its linked money to another client after a picker and a
        /// confirmation. A failed result shows the service's message and changes nothing locally.
        /// On success the in-memory appointment and header are switched to the new client.
        /// </summary>
        private async void ReassignClient_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ClinicManager.App.Views.Shared.SelectClientDialog(_appointment.ClientId)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true || dialog.SelectedClient is not { } target)
                return;

            var confirm = ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
                $"مراجع این جلسه از «{_appointment.Client?.ListLabel ?? "نامشخص"}» به " +
                $"«{target.ListLabel}» تغییر کند؟\n\n" +
                "جلسه، پرداخت ها و استردادهای همین نوبت هم با آن منتقل می شوند. هیچ مبلغی کم یا زیاد نمی شود؛ فقط مشخص می شود این پول مال کدام پرونده است.",
                "اصلاح مراجع جلسه");
            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                // Hold the control until the move is done.
                BtnReassignClient.IsEnabled = false;
                var result = await App.Current.GetService<Core.Interfaces.ISessionClientReassignService>()!
                    .ReassignAsync(_appointment.Id, target.Id);
                if (!result.Success)
                {
                    ClinicManager.App.Views.Shared.MessageDialog.ShowWarning(result.Message, "اصلاح مراجع انجام نشد");
                    return;
                }
                _appointment.ClientId = target.Id;
                _appointment.Client = target;
                ClientNameText.Text = target.ListLabel;
                ClientPhoneText.Text = target.Phone;
                ClientInitial.Text = target.Initial;
                ClinicManager.App.Services.ToastService.Success(result.Message);
            }
            finally
            {
                BtnReassignClient.IsEnabled = true;
            }
        }

        /// <summary>
        /// Validates the chosen status, then writes everything for it in one transaction. The
        /// checks run in order: a future completion, the actual duration, confirming a new
        /// cancellation, confirming a zero fee, then the discount reason and a non-negative payment
        /// with a small-amount confirmation. Only then are the appointment values captured for
        /// rollback.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            string newStatus = GetSelectedStatus();
            if (RejectCompletingAFutureSession(newStatus))
                return;
            if (newStatus == "completed" && RejectInvalidActualDuration())
                return;

            if (newStatus == "cancelled" && newStatus != _initialStatus)
            {
                var confirm = ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
                    "آیا از لغو این نوبت مطمئن هستید؟", 
                    "تأیید لغو");
                if (confirm != MessageBoxResult.Yes) return;
            }

            // A zero fee is accepted (a visit counts even unpaid), but it also
            // leaves the receivables report empty for this therapist: warn, and
            // point at the two places that can give the session a real amount,
            // so the omission stays a decision rather than a silence.
            if (newStatus == "completed" && _sessionFee <= 0 && !ConfirmZeroFee())
                return;

            if (newStatus == "completed" && _canEditFinancials && RejectDiscountWithoutAReason())
                return;

            if (newStatus == "completed" && _canEditFinancials)
            {
                // The payment field is a numeric control holding a double, so it is converted to
                // decimal before the sign and small-amount checks.
                decimal paidNow = (decimal)PaymentAmountNumeric.Value;
                if (paidNow < 0)
                {
                    ClinicManager.App.Views.Shared.MessageDialog.ShowWarning(
                        "مبلغ پرداخت نمی‌تواند منفی باشد.", "مبلغ نامعتبر");
                    return;
                }
                if (ClinicManager.Core.Money.TomanText.IsSmallPaymentAmount(paidNow) &&
                    !ClinicManager.App.Views.Shared.MessageDialog.ShowConfirm(
                        ClinicManager.Core.Money.TomanText.SmallPaymentConfirmationMessage(paidNow),
                        "تایید مبلغ کمتر از ۱٬۰۰۰ تومان", "بله", "خیر", this))
                {
                    return;
                }
            }

            // A failed completion must change nothing: the appointment mutations
            // can apply before the session or payment write finishes, so remember
            // every value and hand the appointment back the way it was.
            var before = typeof(Appointment).GetProperties()
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Select(p => (Property: p, Value: p.GetValue(_appointment)))
                .ToList();
            // Replaced inside the transaction by the message for the branch that ran. It is shown
            // only after the transaction returns without throwing.
            string successMessage = "تغییرات ذخیره شد.";

            try
            {
                BtnSave.IsEnabled = false;

                // Every write of the chosen branch runs inside this delegate. Any exception from
                // the appointment, session, extras, payment, refund or package step propagates to
                // the catch below.
                await App.Current.GetService<Core.Interfaces.IOfflineFirstService>()!.RunInTransactionAsync(async () =>
                {
                // A visit already cancelled is not written again, but its session and refund are
                // still saved, so changing only the refund amount persists.
                if (newStatus == "cancelled")
                {
                    bool isNewlyCancelling = newStatus != _initialStatus;

                    if (isNewlyCancelling)
                    {
                        _appointment.Status = "cancelled";
                        _appointment.UpdatedAt = Core.Time.ClinicClock.Now;
                        await _appointmentService.UpdateAsync(_appointment);
                    }

                    int? cancelledSessionId = await CreateHistoricalSessionAsync("cancelled");
                    await SaveRefundIfNeededAsync(cancelledSessionId, "cancelled");

                    successMessage = isNewlyCancelling ? "نوبت با موفقیت لغو شد." : "تغییرات ذخیره شد.";
                }
                else if (newStatus == "no_show")
                {
                    // A no-show is always written, including the update time, even when the status
                    // was already no_show.
                    bool isNewlyNoShow = newStatus != _initialStatus;

                    _appointment.Status = newStatus;
                    _appointment.UpdatedAt = Core.Time.ClinicClock.Now;
                    await _appointmentService.UpdateAsync(_appointment);
                    
                    int? noShowSessionId = await CreateHistoricalSessionAsync("no_show");
                    await SaveRefundIfNeededAsync(noShowSessionId, "no_show");

                    if (!isNewlyNoShow)
                        successMessage = "تغییرات ذخیره شد.";
                    else if (_depositPaid > 0)
                        successMessage = "مبلغ بیعانه (" + _depositPaid.ToString("N0").ToPersianDigits() + " تومان) به عنوان جریمه عدم حضور کسر شد.";
                    else
                        successMessage = "عدم حضور با موفقیت ثبت شد.";
                }
                else
                {
                    // Completed, scheduled and confirmed share this path. The discount is copied
                    // from the form only when completing with financial rights. A zero discount
                    // also clears the reason code and text.
                    _appointment.Status = newStatus;
                    if (newStatus == "completed" && _canEditFinancials)
                    {
                        _appointment.DiscountAmount = CurrentDiscount(_sessionFee);
                        _appointment.DiscountBearer = DiscountBearerChoice.Value;
                        if (_appointment.DiscountAmount > 0)
                        {
                            _appointment.DiscountReasonCode = DiscountReasonCombo?.SelectedValue as string;
                            _appointment.DiscountReasonText = string.IsNullOrWhiteSpace(DiscountReasonTextBox?.Text)
                                ? null : DiscountReasonTextBox.Text.Trim();
                        }
                        else
                        {
                            _appointment.DiscountReasonCode = null;
                            _appointment.DiscountReasonText = null;
                        }
                    }
                    _appointment.UpdatedAt = Core.Time.ClinicClock.Now;
                    await _appointmentService.UpdateAsync(_appointment);

                    if (newStatus == "completed")
                    {
                        // The session is created on first completion and updated on later ones.
                        // Extras are saved against the resulting id before the payment, so both
                        // refer to the same session.
                        var existingSession = await _sessionService.GetByAppointmentIdAsync(_appointment.Id);
                        int sessionId;

                        if (existingSession == null)
                        {
                            sessionId = await CreateSessionRecord();
                        }
                        else
                        {
                            await UpdateExistingSession(existingSession);
                            sessionId = existingSession.Id;
                        }

                        await ExtrasPanel.SaveDraftAsync(
                            sessionId, App.Current.GetService<ClinicManager.Services.SessionExtraChargeService>());
                        if (_canEditFinancials)
                            await HandlePayment(sessionId);

                        successMessage = "جلسه با موفقیت تکمیل شد.";
                        // The package is consumed after the payment, and its note, if any, is
                        // appended to the success message.
                        var packageNote = await ConsumePackageSessionAsync(sessionId);
                        if (packageNote != null)
                            successMessage += "\n" + packageNote;
                    }
                    else
                    {
                        successMessage = "وضعیت نوبت با موفقیت تغییر کرد.";
                    }
                }
                });

                ClinicManager.App.Services.ToastService.Success(successMessage);
                ActionTaken = newStatus;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                string safe;
                foreach (var entry in before)
                    entry.Property.SetValue(_appointment, entry.Value);
                _existingRefund = null;
                await LoadFinancialInfoAsync();
                safe = ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.");
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("ذخیره انجام نشد.\n" + safe, "خطا");
                BtnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns true only when the user explicitly confirms saving a zero-fee visit.
        /// </summary>
        private static bool ConfirmZeroFee()
        {
            return ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
                    "مبلغ این جلسه ۰ تومان است.\n\n" +
                    "اگر این جلسه باید در لیست بدهکاران ظاهر شود، ابتدا برای درمانگر «هزینه پیش‌فرض جلسه» را تعیین کنید یا مبلغ خاص این نوبت را در فرم نوبت ست کنید.\n\n" +
                    "با مبلغ صفر ادامه بدهم؟",
                    "هزینه جلسه ۰") == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Creates the completed session from the appointment and the form. Its number is the
        /// client's session count plus one, and its fee is the session fee minus the appointment
        /// discount, floored at 0. The actual end is the start plus the actual duration, and
        /// clinical fields are filled only with note rights. Receipts of this appointment not yet
        /// tied to a session are then linked to it. A failure in that linking is ignored, and the
        /// new id is still returned.
        /// </summary>
        private async Task<int> CreateSessionRecord()
        {
            var sessionService = App.Current.GetService<ISessionService>()!;
            int sessionCount = await sessionService.GetClientSessionCountAsync(_appointment.ClientId);

            int actualDuration = CurrentActualDuration();
            int overtimeMinutes = Math.Max(0, actualDuration - _scheduledDuration);
            decimal overtimeCharge = 0m;

            if (overtimeMinutes > 0 && _sessionFee > 0 && _scheduledDuration > 0)
            {
                overtimeCharge = CurrentOvertimeCharge(overtimeMinutes);
            }

            string? moodRating = null;
            if (MoodCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag)) moodRating = tag;
            }

            var newSession = new Session
            {
                ClientId = _appointment.ClientId,
                TherapistId = _appointment.TherapistId,
                AppointmentId = _appointment.Id,
                SessionPackageId = _appointment.SessionPackageId,
                PackageSeq = _appointment.PackageSeq,
                SessionDate = _appointment.AppointmentDate,
                SessionNumber = sessionCount + 1,
                DurationMinutes = _scheduledDuration,
                SessionType = "individual",
                Fee = Math.Max(0, _sessionFee - _appointment.DiscountAmount),
                BaseFee = _sessionFee,
                DiscountAmount = _appointment.DiscountAmount,
                DiscountBearer = _appointment.DiscountBearer,
                DiscountPercent = _appointment.DiscountPercent,
                DiscountReasonCode = _appointment.DiscountReasonCode,
                DiscountReasonText = _appointment.DiscountReasonText,
                ServiceId = _appointment.ServiceId,
                Status = "completed",
                ActualStartTime = _appointment.AppointmentDate.Add(_appointment.StartTime),
                ActualEndTime = _appointment.AppointmentDate.Add(_appointment.StartTime).AddMinutes(actualDuration),
                ActualDurationMinutes = actualDuration,
                OvertimeMinutes = overtimeMinutes > 0 ? overtimeMinutes : null,
                OvertimeCharge = overtimeCharge > 0 ? overtimeCharge : null,
                MainTopics = _canEditClinicalNotes ? (string.IsNullOrWhiteSpace(MainTopicsTextBox.Text) ? null : MainTopicsTextBox.Text.Trim()) : null,
                Notes = _canEditClinicalNotes ? (string.IsNullOrWhiteSpace(SessionNotesTextBox.Text) ? null : SessionNotesTextBox.Text.Trim()) : null,
                Homework = _canEditClinicalNotes ? (string.IsNullOrWhiteSpace(HomeworkTextBox.Text) ? null : HomeworkTextBox.Text.Trim()) : null,
                NextSessionGoals = _canEditClinicalNotes ? (string.IsNullOrWhiteSpace(NextGoalsTextBox.Text) ? null : NextGoalsTextBox.Text.Trim()) : null,
                MoodRating = _canEditClinicalNotes ? moodRating : null,
                CanEditUntil = Core.Time.ClinicClock.Now.AddHours(24),
                CreatedAt = Core.Time.ClinicClock.Now,
                UpdatedAt = Core.Time.ClinicClock.Now
            };

            var createdSession = await sessionService.CreateAsync(newSession);

            try
            {
                var relevantPayments = (await _paymentService.GetByClientAsync(_appointment.ClientId))
                    .Where(p => !p.IsDeleted && p.SessionId == null && p.AppointmentId == _appointment.Id && p.ClientId == _appointment.ClientId)
                    .ToList();

                foreach (var payment in relevantPayments)
                {
                    payment.SessionId = createdSession.Id;
                    await _paymentService.UpdateAsync(payment);
                }
            }
            catch (Exception) { }

            return createdSession.Id;
        }

        /// <summary>
        /// Turns an existing session into a completed one with the current duration and overtime.
        /// Fee and discount fields are overwritten only with financial rights, and clinical fields
        /// only with note rights. ServiceId is replaced only when the appointment has one, so a
        /// missing value never clears the session's.
        /// </summary>
        private async Task UpdateExistingSession(Session existingSession)
        {
            int actualDuration = CurrentActualDuration();
            int overtimeMinutes = Math.Max(0, actualDuration - _scheduledDuration);
            decimal overtimeCharge = 0m;

            if (overtimeMinutes > 0 && _sessionFee > 0 && _scheduledDuration > 0)
            {
                overtimeCharge = CurrentOvertimeCharge(overtimeMinutes);
            }

            string? moodRating = null;
            if (MoodCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag)) moodRating = tag;
            }

            existingSession.Status = "completed";
            existingSession.ActualDurationMinutes = actualDuration;
            existingSession.OvertimeMinutes = overtimeMinutes > 0 ? overtimeMinutes : null;
            existingSession.OvertimeCharge = overtimeCharge > 0 ? overtimeCharge : null;
            if (_canEditFinancials)
            {
                existingSession.BaseFee = _sessionFee;
                existingSession.DiscountAmount = _appointment.DiscountAmount;
                existingSession.DiscountBearer = _appointment.DiscountBearer;
                existingSession.DiscountPercent = _appointment.DiscountPercent;
                existingSession.DiscountReasonCode = _appointment.DiscountReasonCode;
                existingSession.DiscountReasonText = _appointment.DiscountReasonText;
                existingSession.Fee = Math.Max(0, _sessionFee - _appointment.DiscountAmount);
            }
            if (_appointment.ServiceId != null) existingSession.ServiceId = _appointment.ServiceId;

            if (_canEditClinicalNotes)
            {
                existingSession.MainTopics = string.IsNullOrWhiteSpace(MainTopicsTextBox.Text) ? null : MainTopicsTextBox.Text.Trim();
                existingSession.Notes = string.IsNullOrWhiteSpace(SessionNotesTextBox.Text) ? null : SessionNotesTextBox.Text.Trim();
                existingSession.Homework = string.IsNullOrWhiteSpace(HomeworkTextBox.Text) ? null : HomeworkTextBox.Text.Trim();
                existingSession.NextSessionGoals = string.IsNullOrWhiteSpace(NextGoalsTextBox.Text) ? null : NextGoalsTextBox.Text.Trim();
                existingSession.MoodRating = moodRating;
            }

            existingSession.UpdatedAt = Core.Time.ClinicClock.Now;
            await _sessionService.UpdateAsync(existingSession);
        }

        /// <summary>
        /// Gives a cancelled or no-show visit a session record. An existing session only has its
        /// status changed. A new one gets number 0 and the full fee. The discount is carried over
        /// only when there is a positive one whose bearer is not "both".
        /// </summary>
        private async Task<int?> CreateHistoricalSessionAsync(string status)
        {
            try
            {
                var sessionService = App.Current.GetService<ISessionService>()!;

                var existingSession = await sessionService.GetByAppointmentIdAsync(_appointment.Id);
                if (existingSession != null)
                {
                    existingSession.Status = status;
                    existingSession.UpdatedAt = Core.Time.ClinicClock.Now;
                    await sessionService.UpdateAsync(existingSession);
                    return existingSession.Id;
                }

                var historicalSession = new Session
                {
                    ClientId = _appointment.ClientId,
                    TherapistId = _appointment.TherapistId,
                    ServiceId = _appointment.ServiceId,
                    AppointmentId = _appointment.Id,
                    SessionDate = _appointment.AppointmentDate,
                    DurationMinutes = _scheduledDuration,
                    SessionType = "individual",
                    Fee = _sessionFee,
                    Status = status,
                    SessionNumber = 0,
                    CreatedAt = Core.Time.ClinicClock.Now,
                    UpdatedAt = Core.Time.ClinicClock.Now
                };

                if (_appointment.DiscountBearer != "both" && _appointment.DiscountAmount > 0)
                {
                    historicalSession.BaseFee = _sessionFee;
                    historicalSession.Fee = Math.Max(0, _sessionFee - _appointment.DiscountAmount);
                    historicalSession.DiscountAmount = _appointment.DiscountAmount;
                    historicalSession.DiscountPercent = _appointment.DiscountPercent;
                    historicalSession.DiscountReasonCode = _appointment.DiscountReasonCode;
                    historicalSession.DiscountReasonText = _appointment.DiscountReasonText;
                    historicalSession.DiscountBearer = _appointment.DiscountBearer;
                }

                var createdSession = await sessionService.CreateAsync(historicalSession);
                return createdSession?.Id;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Writes the refund typed on the Status tab. It does nothing when there is no refund yet
        /// and the amount is 0. Per-session package rows go to the package plan service. An
        /// existing refund is updated, and a zero amount cancels it and clears its paid time.
        /// Otherwise a new completed cancellation refund is created against the first receipt of
        /// this visit with a settled amount.
        /// </summary>
        private async Task SaveRefundIfNeededAsync(int? sessionId, string appointmentStatus)
        {
            decimal refundAmount = (decimal)RefundAmountNumeric.Value;

            if (_existingRefund == null && refundAmount <= 0) return;

            try
            {
                var refundService = App.Current.GetService<IRefundService>()!;
                var user = _authService.GetCurrentUser();

                if (_appointment.SessionPackage?.IsPerSession == true)
                {
                    await App.Current.GetService<ClinicManager.Services.PackagePlanService>()!
                        .SetRowRefundAsync(_appointment.Id, refundAmount,
                            appointmentStatus == "no_show" ? "عودت پس از عدم حضور" : "عودت پس از لغو نوبت",
                            refundService);
                    return;
                }
                
                if (_existingRefund != null)
                {
                    _existingRefund.RefundAmount = refundAmount;
                    _existingRefund.Status = refundAmount > 0 ? "completed" : "cancelled";
                    _existingRefund.PaidAt = refundAmount > 0 ? Core.Time.ClinicClock.Now : (DateTime?)null;
                    _existingRefund.UpdatedAt = Core.Time.ClinicClock.Now;
                    await refundService.UpdateAsync(_existingRefund);
                }
                else
                {
                    var allPayments = await _paymentService.GetByClientAsync(_appointment.ClientId);
                    var settledPayment = allPayments.FirstOrDefault(p => (p.AppointmentId == _appointment.Id || (sessionId != null && p.SessionId == sessionId)) && PaymentSettlement.SettledAmount(p) > 0);
                    var newRefund = new Refund
                    {
                        PaymentId = settledPayment?.Id,
                        ClientId = _appointment.ClientId,
                        SessionId = sessionId,
                        RefundType = "session_cancellation",
                        OriginalAmount = RefundableOnCancel,
                        RefundAmount = refundAmount,
                        Reason = appointmentStatus == "no_show" ? "عودت بخشی/کامل پس از عدم حضور" : "عودت بخشی/کامل پس از لغو نوبت",
                        Status = "completed",
                        RequestedAt = Core.Time.ClinicClock.Now,
                        PaidAt = Core.Time.ClinicClock.Now,
                        CreatedById = user?.Id ?? 0,
                        CreatedAt = Core.Time.ClinicClock.Now,
                        UpdatedAt = Core.Time.ClinicClock.Now
                    };

                    var created = await refundService.CreateManualAsync(newRefund);
                    _existingRefund = created;
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// The income formula for a completion receipt: the recorded discount
        /// folds back into the gross amount, while the net the patient actually
        /// paid is returned untouched.
        /// </summary>
        internal static (decimal Amount, decimal FinalAmount) CompletionReceiptAmounts(decimal paidNet, decimal? recordedDiscount)
            => (paidNet + recordedDiscount.GetValueOrDefault(), paidNet);

        /// <summary>
        /// Returns null without a package. Otherwise it consumes one package session for the new
        /// session id and returns the consumption's note.
        /// </summary>
        private async Task<string?> ConsumePackageSessionAsync(int sessionId)
        {
            if (_appointment.SessionPackageId is not int packageId)
                return null;
            return await ClinicManager.Services.PackageConsumption.TryConsumeAsync(
                App.Current.GetService<ClinicManager.Core.Interfaces.ISessionPackageService>()!,
                packageId,
                sessionId);
        }

        /// <summary>
        /// Adds one receipt for the amount typed at completion, and adds none for zero. The method
        /// is transfer or POS when checked, else cash. The appointment discount is recorded on the
        /// first receipt only. For example, paying 400,000 after a 100,000 discount records 500,000
        /// gross and 400,000 net. Any later receipt records the same gross and net.
        /// </summary>
        private async Task HandlePayment(int sessionId)
        {
                decimal paymentAmount = (decimal)PaymentAmountNumeric.Value;
                if (paymentAmount <= 0) return;

                try
                {
                    var paymentMethod = MethodTransfer.IsChecked == true ? "transfer" : (MethodPos.IsChecked == true ? "pos" : "cash");
                    var allClientPayments = await _paymentService.GetByClientAsync(_appointment.ClientId);

                    var sessionPayments = allClientPayments
                        .Where(p => !p.IsDeleted && (p.AppointmentId == _appointment.Id || (p.SessionId == sessionId)))
                        .ToList();

                    decimal? recordedDiscount = sessionPayments.Any(p => p.DiscountAmount > 0) || _appointment.DiscountAmount <= 0
                        ? null
                        : _appointment.DiscountAmount;

                    var (receiptAmount, receiptFinal) = CompletionReceiptAmounts(paymentAmount, recordedDiscount);
                    var payment = new Payment
                    {
                        ClientId = _appointment.ClientId,
                        TherapistId = _appointment.TherapistId,
                        SessionId = sessionId,
                        AppointmentId = _appointment.Id,
                        ServiceId = _appointment.ServiceId,
                        Amount = receiptAmount,
                        FinalAmount = receiptFinal,
                        DiscountAmount = recordedDiscount,
                        DiscountPercent = recordedDiscount > 0 ? _appointment.DiscountPercent : null,
                        DiscountReasonCode = recordedDiscount > 0 ? _appointment.DiscountReasonCode : null,
                        DiscountReasonText = recordedDiscount > 0 ? _appointment.DiscountReasonText : null,
                        PaymentType = _appointment.ServiceId != null ? "service" : "session",
                        PaymentMethod = paymentMethod,
                        PaymentDate = Core.Time.ClinicClock.Now,
                        DiscountBearer = _appointment.DiscountBearer,
                        Notes = _appointment.ServiceId != null
                            ? "پرداخت خدمت " + (_appointment.ServiceName ?? "کلینیکی") + " - " + _appointment.AppointmentDate.FormatShortDate()
                            : "پرداخت جلسه " + _appointment.AppointmentDate.FormatShortDate(),
                        Status = "completed",
                        CreatedAt = Core.Time.ClinicClock.Now,
                        UpdatedAt = Core.Time.ClinicClock.Now
                    };

                    await _paymentService.CreateAsync(payment);
                }
                catch (Exception) { throw; }
        }

        /// <summary>
        /// Expands or collapses the clinical notes form and turns its arrow to match.
        /// </summary>
        private void TherapistFormToggle_Click(object sender, MouseButtonEventArgs e)
        {
            _isTherapistFormExpanded = !_isTherapistFormExpanded;
            TherapistFormContent.Visibility = _isTherapistFormExpanded ? Visibility.Visible : Visibility.Collapsed;
            ArrowRotation.Angle = _isTherapistFormExpanded ? 90 : 0;
        }

        /// <summary>
        /// Reopening only selects scheduled on screen and enables Save. The appointment is written
        /// as scheduled through the ordinary branch of Save_Click.
        /// </summary>
        private void Reopen_Click(object sender, RoutedEventArgs e)
        {
            _isUpdatingStatus = true;
            SetStatusRadioSelection("scheduled");
            _isUpdatingStatus = false;

            UpdateUIForStatus("scheduled");
            
            MarkChanged();
        }

        /// <summary>
        /// Checked can fire while the markup is still loading, before every panel exists. Opening
        /// the Edit tab repopulates it each time, so unsaved edits there are replaced by the stored
        /// values.
        /// </summary>
        private void DetailTab_Checked(object sender, RoutedEventArgs e)
        {
            if (DetailsTabPanel == null || StatusTabPanel == null || EditTabPanel == null) return;

            bool isStatusTab = sender == TabStatus;
            bool isEditTab = sender == TabEdit;

            DetailsTabPanel.Visibility = (!isStatusTab && !isEditTab) ? Visibility.Visible : Visibility.Collapsed;
            StatusTabPanel.Visibility = isStatusTab ? Visibility.Visible : Visibility.Collapsed;
            EditTabPanel.Visibility = isEditTab ? Visibility.Visible : Visibility.Collapsed;

            if (isEditTab)
                PopulateEditTab();
        }

        #region Edit Tab

        /// <summary>
        /// One therapist choice on the Edit tab. Model is null for the placeholder added when the
        /// booked therapist is missing from the service's list.
        /// </summary>
        private sealed record EditTherapistItem(int Id, string Label, Therapist? Model = null);

        private List<EditTherapistItem> _editTherapists = new();

        /// <summary>Pre-fill the edit form with this appointment's current values and load lookups.</summary>
        private void PopulateEditTab()
        {
            // Copies the appointment into the edit fields. A non-positive end minus start falls
            // back to 45 minutes, and the commission origin combo uses index 1 for therapist,
            // otherwise 0.
            var appt = _appointment;
            if (appt == null) return;

            EditDatePicker.SelectedDate = appt.AppointmentDate;
            EditTimePicker.SelectedTime = appt.StartTime;
            EditCommissionOriginCombo.SelectedIndex = CommissionRates.Normalize(appt.RegisteredBy) == "therapist" ? 1 : 0;
            var duration = (int)(appt.EndTime - appt.StartTime).TotalMinutes;
            EditDurationBox.Text = duration > 0 ? duration.ToString() : "45";

            // Only managers see the invoice panel. The gross is editable without a package or for
            // a prepaid one. For a per-session package it is frozen and a hint explains why.
            if (RoleAccess.IsManagerRole(_authService.GetCurrentUser()?.Role ?? ""))
            {
                EditInvoicePanel.Visibility = Visibility.Visible;
                // The gross can be edited only without a package or for a prepaid package. A
                // per-session package keeps its price.
                EditInvoiceGross.IsEnabled = appt.SessionPackageId == null || appt.SessionPackage?.IsPerSession == false;
                EditFrozenTariffHint.Visibility = EditInvoiceGross.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
                _editInvoiceInitialGross = appt.CustomFee ?? _sessionFee;
                EditInvoiceGross.SetAmountSilently(_editInvoiceInitialGross);
                EditInvoiceBearer.Gross = _editInvoiceInitialGross;
                // The handler is removed before it is added, because this method runs on every
                // visit to the tab and would otherwise stack duplicate handlers.
                EditInvoiceGross.AmountChanged -= EditInvoiceGross_AmountChanged;
                EditInvoiceGross.AmountChanged += EditInvoiceGross_AmountChanged;
                EditInvoiceDiscount.SetAmountSilently(appt.DiscountAmount);
                // The percent box starts empty, so the discount amount stays authoritative unless
                // the user types a percent.
                EditInvoicePercent.Text = "";
                EditInvoiceBearer.Value = appt.DiscountBearer;
                EditInvoiceReason.ItemsSource = ClinicManager.Core.Enums.DiscountReasons.All;
                EditInvoiceReason.SelectedValue = appt.DiscountReasonCode;
                EditInvoiceReasonText.Text = appt.DiscountReasonText ?? "";
            }

            LoadEditRooms();
            LoadEditTherapists();

            // An expired edit window blocks saving; otherwise clear any
            // message a previous attempt may have left behind.
            if (_isEditExpired)
            {
                EditSaveButton.IsEnabled = false;
                EditTabMessage.Text = "مهلت ویرایش این جلسه به پایان رسیده است.";
            }
            else
            {
                EditSaveButton.IsEnabled = true;
                EditTabMessage.Text = string.Empty;
            }
        }

        /// <summary>
        /// Fills the room combo and selects the booked room. A failure leaves the combo empty
        /// without blocking the edit.
        /// </summary>
        private async void LoadEditRooms()
        {
            try
            {
                var rooms = await App.Current.GetService<IRoomService>()!.GetAllAsync() ?? new List<Room>();
                EditRoomCombo.ItemsSource = rooms;
                EditRoomCombo.DisplayMemberPath = "Name";
                EditRoomCombo.SelectedItem = rooms.FirstOrDefault(r => r.Id == _appointment?.RoomId);
            }
            catch (Exception) { /* rooms are optional */ }
        }

        /// <summary>
        /// Fill the therapist dropdown. An archived therapist can still be the one
        /// bound to this old session, so they are included explicitly rather than
        /// trusting the list filter alone — otherwise saving would silently move
        /// the session to a different therapist.
        /// </summary>
        private async void LoadEditTherapists()
        {
            // The presence schedule is read through its own database context, disposed at the end
            // of that block. If loading fails, a note says so and the previous schedule value,
            // null at first, is kept.
            try
            {
                var all = await App.Current.GetService<ITherapistService>()!.GetAllAsync();
                var therapists = all ?? new List<Therapist>();
                try
                {
                    using var db = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicManager.Data.ClinicDbContext>>()!.CreateDbContext();
                    _editPresence = await ClinicManager.App.Helpers.LocalPresenceSchedule.LoadAsync(db);
                }
                catch { EditPresenceText.Text = "برنامه حضور در دسترس نیست؛ ثبت دستی نوبت امکان‌پذیر است."; }

                // Inactive therapists are dropped except the one booked on this appointment.
                _editTherapists = therapists
                    .Where(t => t.IsActive || t.Id == _appointment?.TherapistId)
                    .Select(t => new EditTherapistItem(t.Id, t.FullName, t))
                    .ToList();

                int currentId = _appointment?.TherapistId ?? 0;
                // If the booked therapist is still missing, for example deleted, a placeholder
                // with their id is put first, so saving without touching the combo keeps the same
                // therapist id.
                bool showWarning = currentId > 0 && _editTherapists.All(i => i.Id != currentId);
                if (showWarning)
                {
                    var deletedLabel = string.IsNullOrWhiteSpace(_appointment?.Therapist?.FullName)
                        ? "درمانگر حذف‌شده"
                        : _appointment!.Therapist!.FullName + " (حذف‌شده)";
                    _editTherapists.Insert(0, new EditTherapistItem(currentId, deletedLabel));
                }

                EditTherapistCombo.ItemsSource = _editTherapists;
                // Selecting the booked therapist raises SelectionChanged, which loads that
                // therapist's services.
                EditTherapistCombo.SelectedValue = currentId;
                RefreshEditPresence(true);
                EditTherapistWarning.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { /* the combo stays empty */ }
        }

        /// <summary>
        /// Updates the presence note for the selected therapist on the chosen date. With reorder
        /// set, the list is sorted by presence order and each label gets that day's presence. The
        /// guard flag keeps the swap from reloading the service catalog. The warning line appears
        /// when the chosen time plus duration falls outside presence. A duration that cannot be
        /// parsed counts as 45.
        /// </summary>
        private void RefreshEditPresence(bool reorder)
        {
            if (_editPresence == null || EditDatePicker.SelectedDate is not { } day || EditPresenceText == null) return;
            var selected = EditTherapistCombo.SelectedValue as int?;
            if (reorder)
            {
                _reorderingEditTherapists = true;
                try
                {
                    EditTherapistCombo.ItemsSource = _editTherapists
                        .OrderBy(t => _editPresence.For(t.Id, day).Order)
                        .Select(t => t with { Label = (t.Model?.FullName ?? t.Label) + " · " + _editPresence.For(t.Id, day).Label })
                        .ToList();
                    EditTherapistCombo.SelectedValue = selected;
                }
                finally { _reorderingEditTherapists = false; }
            }

            if (selected is not int therapist) return;
            var presence = _editPresence.For(therapist, day);
            var start = EditTimePicker.SelectedTime;
            var minutes = int.TryParse(Core.Helpers.InputParsing.ToLatinDigits(EditDurationBox.Text), out var parsed) ? parsed : 45;
            EditPresenceText.Text = "حضور در روز انتخاب‌شده: " + presence.Label + (presence.Outside(start, start.Add(TimeSpan.FromMinutes(minutes))) ? "\nزمان انتخاب‌شده خارج از برنامه حضور است؛ ثبت نوبت امکان‌پذیر است." : "");
        }

        /// <summary>
        /// Loads the selected therapist's service catalog with the current primary commission
        /// applied. For the booked therapist the contract stored on the appointment replaces the
        /// catalog entry with the same key, or is appended, so the booked price stays selectable.
        /// The service picker is shown only when there is more than one service. Choosing a
        /// different therapist copies the selected service's length into the duration box.
        /// </summary>
        private void EditTherapistCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_reorderingEditTherapists) return;
            RefreshEditPresence(false);
            if (EditTherapyServiceCombo == null || _appointment == null)
                return;
            try
            {
                var selected = EditTherapistCombo.SelectedItem as EditTherapistItem;
                var catalog = TherapyServiceDefinition.ParseCatalog(selected?.Model?.TherapyServicesJson);
                TherapyServiceDefinition.ApplyCurrentPrimaryCommission(
                    catalog,
                    CommissionRates.ActiveAt(selected?.Model?.Commissions, Core.Time.ClinicClock.Now));
                var historic = selected?.Id == _appointment.TherapistId
                    ? TherapyServiceDefinition.ReadContract(_appointment.TherapyServiceContract)
                    : null;
                if (historic != null)
                {
                    int at = catalog.FindIndex(s => s.Key == historic.Key);
                    if (at >= 0) catalog[at] = historic;
                    else catalog.Add(historic);
                }
                _loadingEditTherapyServices = true;
                try
                {
                    _selectedEditTherapyService = null;
                    EditTherapyServiceCombo.ItemsSource = catalog;
                    EditTherapyServicePanel.Visibility = catalog.Count > 1
                        ? Visibility.Visible : Visibility.Collapsed;
                    EditTherapyServiceCombo.SelectedItem = historic ?? catalog.FirstOrDefault();
                    _selectedEditTherapyService =
                        EditTherapyServiceCombo.SelectedItem as TherapyServiceDefinition;
                }
                finally { _loadingEditTherapyServices = false; }
                if (selected?.Id != _appointment.TherapistId && _selectedEditTherapyService != null)
                    EditDurationBox.Text = _selectedEditTherapyService.DurationMinutes.ToString();
            }
            catch (Exception ex)
            {
                EditTabMessage.Text = ex.Message;
                EditSaveButton.IsEnabled = false;
            }
        }

        private void EditTherapyServiceCombo_SelectionChanged(
            object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The duration follows a user's service choice, but not the selection made while the
            // catalog is being loaded.
            _selectedEditTherapyService =
                EditTherapyServiceCombo.SelectedItem as TherapyServiceDefinition;
            if (!_loadingEditTherapyServices && _selectedEditTherapyService != null)
                EditDurationBox.Text = _selectedEditTherapyService.DurationMinutes.ToString();
        }

        /// <summary>Recompute the editable fee for a moved or re-duration'd session; override stays untouched.</summary>
        private async Task RescaleFeeForEditAsync(int previousTherapistId, int previousDuration, int newDuration)
        {
            if (_appointment == null) return;

            try
            {
                var all = await App.Current.GetService<ITherapistService>()!.GetAllAsync() ?? new List<Therapist>();
                var previous = all.FirstOrDefault(t => t.Id == previousTherapistId); // may be archived; Id still matches
                var current = all.FirstOrDefault(t => t.Id == _appointment.TherapistId);
                if (current == null) return;

                // The custom fee is recomputed only when it is absent or equals what the previous
                // therapist's default rate would give for the old duration. Any other value is a
                // deliberate override and stays.
                int undurated = Core.Configuration.AppSettings.DefaultSessionDurationMinutes;

                // A custom fee that differs from the previous therapist's computed fee is an explicit override — never touch it.
                if (_appointment.CustomFee == null || (previous != null &&
                    _appointment.CustomFee == ClinicManager.Core.Helpers.SessionFeeCalculator.ComputeFee(
                        previous.DefaultSessionFee, previousDuration, Core.Scheduling.SessionDurations.Resolve(previous.DefaultSessionDurationMinutes, undurated))))
                {
                    var newRate = Core.Scheduling.SessionDurations.Resolve(current.DefaultSessionDurationMinutes, undurated);
                    var newFee = ClinicManager.Core.Helpers.SessionFeeCalculator.ComputeFee(current.DefaultSessionFee, newDuration, newRate);
                    // At the therapist's own rate the override adds nothing:
                    // keep the fee symbolic instead of pinning it silently.
                    _appointment.CustomFee = newDuration == newRate ? null : newFee;
                }
            }
            catch (Exception) { /* on any error, leave the stored fee alone */ }
        }

        /// <summary>
        /// Applies the Edit tab to the appointment and saves it. The date must be chosen and the
        /// duration must parse to at least 15 minutes. The fields are written to the in-memory
        /// appointment before UpdateAsync. An exception shows its message on the tab and re-enables
        /// the button.
        /// </summary>
        private async void EditSave_Click(object sender, RoutedEventArgs e)
        {
            if (_appointment == null) return;

            var editDate = EditDatePicker.SelectedDate;
            if (editDate == null)
            {
                EditTabMessage.Text = "تاریخ جلسه را انتخاب کنید.";
                return;
            }

            string durationText = EditDurationBox.Text?.Trim() ?? "";
            if (!int.TryParse(durationText, out int duration) || duration < 15)
            {
                EditTabMessage.Text = "مدت جلسه باید عددی و دستکم ۱۵ دقیقه باشد.";
                return;
            }

            var editStart = EditTimePicker.SelectedTime;

            try
            {
                EditSaveButton.IsEnabled = false;

                // The previous duration comes from DurationMinutes, or from end minus start when
                // that is not positive. Fee rescaling compares against it.
                int previousDuration = _appointment.DurationMinutes > 0
                    ? _appointment.DurationMinutes
                    : (int)(_appointment.EndTime - _appointment.StartTime).TotalMinutes;
                int previousTherapistId = _appointment.TherapistId;

                _appointment.AppointmentDate = editDate.Value.Date;
                _appointment.StartTime = editStart;
                _appointment.EndTime = editStart.Add(TimeSpan.FromMinutes(duration));
                _appointment.DurationMinutes = duration;
                _appointment.RoomId = (EditRoomCombo.SelectedItem as Room)?.Id;
                _appointment.RegisteredBy = (EditCommissionOriginCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "clinic";

                if (EditTherapistCombo.SelectedValue is int newTherapistId && newTherapistId > 0)
                    _appointment.TherapistId = newTherapistId;

                // A different therapist may mean a different catalog for
                // the same id; changing the duration alone keeps the
                // contract's identity and picks its matching fee.
                if (_selectedEditTherapyService != null)
                {
                    var contract = TherapyServiceDefinition.ReadContract(_appointment.TherapyServiceContract);
                    bool serviceChanged = previousTherapistId != _appointment.TherapistId
                        || contract?.Key != _selectedEditTherapyService.Key;
                    bool feeUntouched = contract == null
                        || _appointment.CustomFee == null
                        || _appointment.CustomFee == contract.FeeFor(previousDuration);
                    _appointment.TherapyServiceContract = _selectedEditTherapyService.ToContract();
                    if (_canEditFinancials && (serviceChanged || feeUntouched))
                        _appointment.CustomFee = _selectedEditTherapyService.FeeFor(duration);
                }
                else
                {
                    // A therapist without a catalog cannot carry the previous
                    // contract onto a completed session: a stale identity beside
                    // Fee = 0 is the worst of both worlds.
                    if (previousTherapistId != _appointment.TherapistId)
                        _appointment.TherapyServiceContract = null;
                    await RescaleFeeForEditAsync(previousTherapistId, previousDuration, duration);
                }

                // The invoice is applied only when the manager-only panel is showing. It can throw
                // a validation error that lands in the catch above before anything is saved.
                if (EditInvoicePanel.Visibility == Visibility.Visible)
                    ApplyEditInvoice(_appointment);

                await _appointmentService.UpdateAsync(_appointment);

                ClinicManager.App.Services.ToastService.Success("تغییرات جلسه ذخیره شد.");
                ActionTaken = "edited";
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                EditTabMessage.Text = ex.Message;
                EditSaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes the manager's invoice onto the appointment. A frozen price restores the initial
        /// gross, and an edited price becomes the custom fee. A typed percent replaces the amount:
        /// 15 percent of 600,000 gives 90,000. A changed positive discount needs a valid reason.
        /// The stored percent is recomputed only when the price is editable or the discount
        /// changed. A zero discount resets the bearer to "both".
        /// </summary>
        private void ApplyEditInvoice(Appointment appointment)
        {
            var editedPrice = EditInvoiceGross.Amount;
            var priceEditable = EditInvoiceGross.IsEnabled;
            if (!priceEditable)
            {
                appointment.CustomFee = _editInvoiceInitialGross;
            }
            else if (editedPrice != _editInvoiceInitialGross)
            {
                appointment.CustomFee = editedPrice;
            }

            var gross = appointment.CustomFee ?? _sessionFee;
            var discount = EditInvoiceDiscount.Amount;
            var percent = EditInvoicePercent.Text.Trim();
            if (percent.Length > 0)
            {
                // Persian digits and the Persian decimal mark are normalised first.
                // AllowDecimalPoint admits no sign, so a negative entry fails to parse and raises
                // the same range error as a value above 100.
                if (!decimal.TryParse(percent.ToEnglishDigits().Replace('٫', '.'),
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        System.Globalization.CultureInfo.InvariantCulture, out var p) || p > 100)
                    throw new InvalidOperationException("درصد تخفیف باید بین ۰ و ۱۰۰ باشد.");
                discount = Math.Round(gross * p / 100, 0, MidpointRounding.AwayFromZero);
            }
            if (discount > gross)
                throw new InvalidOperationException("حداکثر تخفیف " + gross.ToString("N0").ToPersianDigits() + " تومان است.");
            var code = EditInvoiceReason.SelectedValue as string;
            var reason = EditInvoiceReasonText.Text.Trim();
            if (discount > 0 && discount != appointment.DiscountAmount &&
                (!ClinicManager.Core.Enums.DiscountReasons.IsValid(code) ||
                 (code == "other" && reason.Length == 0)))
                throw new InvalidOperationException("دلیل تخفیف را وارد کنید.");
            if (priceEditable || discount != appointment.DiscountAmount)
                appointment.DiscountPercent = gross == 0
                    ? 0 : Math.Round(discount * 100 / gross, 2, MidpointRounding.AwayFromZero);
            appointment.DiscountAmount = discount;
            appointment.DiscountBearer = discount == 0 ? "both" : EditInvoiceBearer.Value;
            appointment.DiscountReasonCode = discount > 0 ? code : null;
            appointment.DiscountReasonText = discount > 0 && reason.Length > 0 ? reason : null;
        }

        /// <summary>
        /// Keeps the bearer control's gross equal to the edited price, so its share checks use the
        /// new amount.
        /// </summary>
        private void EditInvoiceGross_AmountChanged(object sender, EventArgs e) =>
            EditInvoiceBearer.Gross = EditInvoiceGross.Amount;

        #endregion

        /// <summary>
        /// Closes with a false result and leaves ActionTaken null.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Enables Save for a user edit. It ignores calls before the constructor's wiring is done
        /// and during any guarded programmatic update.
        /// </summary>
        private void MarkChanged()
        {
            if (!_isInitialized || _isUpdatingStatus) return;
            _hasChanges = true;
            BtnSave.IsEnabled = true;
        }

        private void FormTextBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => MarkChanged();
        private void FormField_Changed(object sender, HandyControl.Data.FunctionEventArgs<double> e) => MarkChanged();
        private void FormCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => MarkChanged();

        /// <summary>
        /// Filled by LoadFinancialInfoAsync, including, for per-session packages, refunds already
        /// made. It feeds the full-refund link and the OriginalAmount of a new refund.
        /// </summary>
        private decimal _refundableOnCancel;

        private decimal RefundableOnCancel => _refundableOnCancel;

        /// <summary>
        /// Shows the refundable amount, and the full-refund link only when that amount is positive.
        /// </summary>
        private void UpdateRefundFullLink()
        {
            if (RefundFullLinkPanel == null || RefundFullLinkText == null) return;
            if (RefundDepositRefText != null) RefundDepositRefText.Text = RefundableOnCancel.ToString("N0").ToPersianDigits() + " تومان";
            if (RefundableOnCancel <= 0)
            {
                RefundFullLinkPanel.Visibility = Visibility.Collapsed;
                return;
            }
            RefundFullLinkText.Text = "عودت کامل: " + RefundableOnCancel.ToString("N0").ToPersianDigits() + " تومان";
            RefundFullLinkPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies the full refundable amount into the refund field and enables Save.
        /// </summary>
        private void RefundFullLink_Click(object sender, RoutedEventArgs e)
        {
            if (RefundAmountNumeric == null || RefundableOnCancel <= 0) return;
            RefundAmountNumeric.Value = (double)RefundableOnCancel;
            MarkChanged();
        }
    }
}
