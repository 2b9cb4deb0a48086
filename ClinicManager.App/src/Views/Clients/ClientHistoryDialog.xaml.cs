/*
 * Shows one client's full history in a single window: a record tab with the client's details,
 * financial balance, psychological tests, intake form and clinical file, plus appointment and
 * session tabs. The constructor shows or hides controls by the current user's role and defers all
 * loading to the Loaded event. LoadDataAsync fetches the bookings first, then fills each card in
 * turn, then works out which bookings are unpaid and draws the booking cards. Several fields are
 * shared across the flows: the sorted booking lists, the unpaid-ID sets, a cached test result that
 * printing reuses, and the latest intake form that the resend and revoke buttons act on. A
 * payments-changed event redraws the booking cards while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Appointments;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Events;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Views.Clients
{
    public partial class ClientHistoryDialog : Window
    {
        /// <summary>
        /// The client whose history is shown; its Id keys every service query, and the object
        /// itself is passed to the child dialogs and services.
        /// </summary>
        private readonly Client _client;
        private readonly IAppointmentService _appointmentService;
        private readonly ISessionService _sessionService;
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// Replaced as a whole by LoadBookingsAsync; RefreshBookingCardsAsync and the render
        /// methods read it, so it must be loaded before unpaid status is computed.
        /// </summary>
        private List<Appointment> _appointments = new();
        private List<Session> _sessions = new();
        /// <summary>
        /// Recomputed on every refresh. Cards read these sets once when they are created, so the
        /// sets must be filled before RenderAppointments and RenderSessions run.
        /// </summary>
        private HashSet<int> _unpaidAppointmentIds = new();
        private HashSet<int> _unpaidSessionIds = new();
        /// <summary>
        /// Key of the visible tab: "record" or "appointments"; any other value is treated as
        /// sessions. It survives reloads because LoadDataAsync ends with ShowTab(_activeTab).
        /// </summary>
        private string _activeTab = "record";
        /// <summary>
        /// Cached result of the last test fetch. Null means it has not been loaded or was
        /// invalidated after an action; PrintRecord_Click reuses it when it is present.
        /// </summary>
        private PsychTestFetchResult? _psychTests;
        /// <summary>
        /// The first form returned by the intake service, set by RenderIntakeFormAsync. The resend
        /// and revoke handlers do nothing while it is null.
        /// </summary>
        private IntakeFormRecord? _latestIntakeForm;

        /// <summary>
        /// Resolves the services from the application container once. No data is read here; loading
        /// waits for Loaded, so the named controls already exist when they are filled.
        /// </summary>
        public ClientHistoryDialog(Client client)
        {
            InitializeComponent();
            _client = client;
            _appointmentService = App.Current.GetService<IAppointmentService>();
            _sessionService = App.Current.GetService<ISessionService>();
            _paymentService = App.Current.GetService<IPaymentService>();

            ClientNameText.Text = client.FullName;
            // The "?" fallback keeps the avatar from being blank when the client has no initial.
            ClientInitial.Text = client.Initial ?? "?";

            // اصلاح مبلغ، چاپ پرونده و دیدن شماره تلفن بسته به نقش کاربر.
            var role = App.Current.GetService<IAuthService>()?.GetCurrentUser()?.Role ?? "";
            // The role is an empty string when there is no auth service or no signed-in user, and
            // every RoleAccess check below then receives that empty string.
            TestFeeButton.Visibility = RoleAccess.CanCorrectBookingMoney(role)
                ? Visibility.Visible : Visibility.Collapsed;
            PrintRecordButton.Visibility = RoleAccess.CanPrintClinicalRecord(role)
                ? Visibility.Visible : Visibility.Collapsed;
            PhonePanel.Visibility = RoleAccess.CanSeeClientPhone(role)
                ? Visibility.Visible : Visibility.Collapsed;

            // تصاویر بالینی و ارزیابی‌ها فقط برای نقش‌های دارای دسترسی به پرونده پزشکی.
            if (RoleAccess.CanViewMedicalRecords(role))
            {
                // The images panel is only created for permitted roles, so other users never
                // construct it and never load images.
                ClinicalImagesHost.Visibility = Visibility.Visible;
                ClinicalImagesHost.Child = new Controls.ClinicalImagesPanel(client);
                AssessmentButton.Visibility = Visibility.Visible;
                AdoptionCaseButton.Visibility = Visibility.Visible;
            }
            // RenderPsychTestsAsync reads this button's visibility to decide whether to add a "you
            // can still send a new test" hint to its error text.
            AssignPsychTestButton.Visibility = RoleAccess.CanAssignPsychTests(role)
                ? Visibility.Visible : Visibility.Collapsed;

            // The async lambda awaits LoadDataAsync, which catches its own exceptions and reports
            // them in a dialog.
            Loaded += async (_, _) => await LoadDataAsync();
            // Subscribing on Loaded and unsubscribing on Closed ties the static event's reference
            // to this window's lifetime, so a closed window no longer receives payment
            // notifications.
            Loaded += (_, _) => ClinicDataEvents.PaymentsChanged += OnPaymentsChanged;
            Closed += (_, _) => ClinicDataEvents.PaymentsChanged -= OnPaymentsChanged;
        }

        /// <summary>
        /// The event may be raised from any thread, so the refresh is marshalled onto the window's
        /// dispatcher. The IsLoaded check skips windows that closed between the raise and the
        /// dispatch. Failures are only traced, so a background payment change never produces a
        /// dialog.
        /// </summary>
        private void OnPaymentsChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(async () =>
            {
                if (!IsLoaded) return;
                try
                {
                    await RefreshBookingCardsAsync();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("Client history payment refresh failed: {0}", ex);
                }
            });
        }

        /// <summary>
        /// Refreshes only payment state; the booking lists are not refetched. A context created
        /// from the factory is disposed when the method ends. Both sets are loaded before anything
        /// is drawn, so every card sees the new values.
        /// </summary>
        private async Task RefreshBookingCardsAsync()
        {
            using var db = App.Current.GetService<IDbContextFactory<ClinicDbContext>>()
                .CreateDbContext();

            _unpaidAppointmentIds = await UnpaidAppointmentEvaluator
                .LoadUnpaidAppointmentIdsAsync(db, _appointments);
            _unpaidSessionIds = await UnpaidAppointmentEvaluator
                .LoadUnpaidSessionIdsAsync(db, _sessions);

            RenderAppointments();
            RenderSessions();
        }

        /// <summary>
        /// Sorts appointments with scheduled ones first (key 1 ranks above 0 when descending), then
        /// newest date first. For example, a scheduled appointment on day 1 is listed above a
        /// completed one on day 5.
        /// </summary>
        private async Task LoadBookingsAsync()
        {
            var appointments = await _appointmentService.GetByClientAsync(_client.Id);
            _appointments = appointments
                .OrderByDescending(a => a.Status == "scheduled" ? 1 : 0)
                .ThenByDescending(a => a.AppointmentDate)
                .ToList();

            var sessions = await _sessionService.GetByClientAsync(_client.Id);
            // Sessions are ordered newest first only; status does not affect their order.
            _sessions = sessions.OrderByDescending(s => s.SessionDate).ToList();
        }

        private void AssessmentButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and owned by this window, so it stays centred over the window
            // and blocks it until it closes.
            var dialog = new ClientAssessmentDialog(_client) { Owner = this };
            dialog.ShowDialog();
        }

        private void AdoptionCaseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AdoptionCaseDialog(_client) { Owner = this };
            dialog.ShowDialog();
        }

        private void Section1Button_Click(object sender, RoutedEventArgs e)
        {
            // The client service is resolved at click time and handed to the dialog along with the
            // client.
            var clientService = App.Current.GetService<IClientService>();
            var dialog       = new ClientSection1Dialog(_client, clientService) { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The print permission is checked again at click time, even though the button is already
        /// hidden for other roles. includeConfidential decides whether tests, the assessment and
        /// session notes are fetched at all. Any exception during fetching, building or printing
        /// ends in one error dialog.
        /// </summary>
        private async void PrintRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var role = App.Current.GetService<IAuthService>()?.GetCurrentUser()?.Role ?? "";
                if (!RoleAccess.CanPrintClinicalRecord(role))
                {
                    ToastService.Warning("شما مجوز چاپ پرونده را ندارید.");
                    return;
                }
                var includeConfidential = RoleAccess.CanViewMedicalRecords(role);

                // A default name is used when there is no clinic service, no clinic, or the clinic
                // name is blank; the logo stays null in the first two cases.
                var clinicName = "کلینیک";
                byte[]? logo = null;
                var clinicService = App.Current.GetService<IClinicService>();
                var clinic = clinicService != null
                    ? await clinicService.GetClinicAsync()
                    : null;
                if (clinic != null)
                {
                    if (!string.IsNullOrWhiteSpace(clinic.Name)) clinicName = clinic.Name;
                    logo = clinic.LogoData;
                }

                // آخرین ارزیابی بالینی (اگر ثبت شده باشد).
                ClientAssessment? assessment = null;
                // یادداشت‌های جلسات: سرتیتر هر جلسه همراه با فیلدهای ثبت‌شده.
                var soap = new List<SoapEntry>();
                // Without confidential access the report receives a not-permitted test result
                // instead of data.
                var psychTests = PsychTestFetchResult.NotPermitted();
                if (includeConfidential)
                {
                    // Reuses the result that RenderPsychTestsAsync already fetched. Otherwise
                    // LoadPsychTestsAsync fetches it and also fills the cache.
                    psychTests = _psychTests ?? await LoadPsychTestsAsync();
                    var assessmentService = App.Current.GetService<IClientAssessmentService>();
                    assessment = assessmentService != null
                        ? await assessmentService.GetByClientAsync(_client.Id)
                        : null;

                    var noteSvc = App.Current.GetService<ISessionNoteService>();
                    var notes = new Dictionary<int, SessionNote>();
                    // Notes are requested one session at a time, and deleted sessions are skipped.
                    // The timeline is then built from the full session list plus the note map.
                    foreach (var s in _sessions.Where(x => !x.IsDeleted))
                    {
                        var note = await noteSvc.GetBySessionAsync(s.Id);
                        if (note != null) notes[s.Id] = note;
                    }
                    var timeline = ClinicalFileTimeline.Build(_sessions, notes);
                    foreach (var entry in timeline)
                    {
                        // Header shape: session number in Persian digits, short date, author, and
                        // a draft suffix when the note is a draft.
                        var header = $"جلسه {PersianCalendarHelper.ToPersianDigits(entry.SessionNumber)} — {PersianCalendarHelper.FormatShortDate(entry.SessionDate)} — {entry.AuthorName}" + (entry.IsDraft ? " (پیش‌نویس)" : "");
                        soap.Add(new SoapEntry(header, entry.Fields));
                    }
                }

                // The cast below to IDocumentPaginatorSource shows the returned document is
                // paginated for the print dialog.
                var doc = StandardRecordReport.Build(_client, clinicName, logo, assessment, soap, psychTests, includeConfidential);

                var dlg = new System.Windows.Controls.PrintDialog();
                // ShowDialog returns a nullable bool; only true prints, and a cancel returns
                // quietly.
                if (dlg.ShowDialog() == true)
                {
                    // The page size is set to the printer's printable area so pagination matches
                    // the chosen printer.
                    doc.PageHeight = dlg.PrintableAreaHeight;
                    doc.PageWidth = dlg.PrintableAreaWidth;
                    dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "پرونده استاندارد");
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("خطا در چاپ پرونده: " + ex.Message, "خطا");
            }
        }

        /// <summary>
        /// Runs on the first load and again after an appointment detail dialog reports an action.
        /// The spinner is shown and all three tab panels are hidden until the sequence finishes.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                RecordPanel.Visibility = Visibility.Collapsed;
                AppointmentsPanel.Visibility = Visibility.Collapsed;
                SessionsPanel.Visibility = Visibility.Collapsed;

                await LoadBookingsAsync();

                // The count badges are only made visible and given text when the count is above
                // zero.
                if (_appointments.Count > 0)
                {
                    AppointmentCountText.Text = PersianCalendarHelper.ToPersianDigits(_appointments.Count.ToString());
                    AppointmentCountBadge.Visibility = Visibility.Visible;
                }
                if (_sessions.Count > 0)
                {
                    SessionCountText.Text = PersianCalendarHelper.ToPersianDigits(_sessions.Count.ToString());
                    SessionCountBadge.Visibility = Visibility.Visible;
                }

                // Populate record tab with client data
                PopulateRecordTab();
                // These steps run one after another. An exception that escapes any of them jumps
                // to the catch below, so the remaining steps and ShowTab are skipped.
                await LoadFinancialSummaryAsync();
                await RenderPsychTestsAsync();
                await RenderIntakeFormAsync();
                await RenderClinicalFileAsync();

                // This must follow LoadBookingsAsync because the unpaid sets are computed from the
                // freshly loaded lists.
                await RefreshBookingCardsAsync();

                LoadingPanel.Visibility = Visibility.Collapsed;
                // Restores the tab the user was on before a reload instead of always returning to
                // the record tab.
                ShowTab(_activeTab);
            }
            catch (Exception ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                MessageDialog.ShowError($"خطا در بارگذاری: {ex.Message}", "خطا");
            }
        }

        /// <summary>
        /// Blank text fields get a placeholder instead of an empty line. Identifiers and the phone
        /// number have their digits converted to Persian; free-text notes are shown unchanged.
        /// </summary>
        private void PopulateRecordTab()
        {
            RecordFullName.Text = _client.FullName;
            RecordPhone.Text = !string.IsNullOrWhiteSpace(_client.Phone) ? PersianCalendarHelper.ToPersianDigits(_client.Phone) : "ثبت نشده";
            RecordNationalId.Text = !string.IsNullOrWhiteSpace(_client.NationalId) ? PersianCalendarHelper.ToPersianDigits(_client.NationalId) : "ثبت نشده";
            RecordFileNumber.Text = !string.IsNullOrWhiteSpace(_client.FileNumber) ? PersianCalendarHelper.ToPersianDigits(_client.FileNumber) : "ثبت نشده";
            RecordTherapist.Text = _client.Therapist?.FullName ?? "تعیین نشده";
            RecordRegistrationDate.Text = PersianCalendarHelper.FormatFullDate(_client.CreatedAt);
            RecordNotes.Text = !string.IsNullOrWhiteSpace(_client.Notes) ? _client.Notes : "بدون یادداشت";
        }

        /// <summary>
        /// Always overwrites the cache. Any exception, including a missing service that makes the
        /// call fail, is turned into a Failed result, so callers get a result object instead of an
        /// exception.
        /// </summary>
        private async Task<PsychTestFetchResult> LoadPsychTestsAsync()
        {
            try
            {
                _psychTests = await App.Current
                    .GetService<IPsychTestService>()
                    .GetForClientAsync(_client);
            }
            catch (Exception)
            {
                _psychTests = PsychTestFetchResult.Failed("سرویس آزمون‌های روان‌سنجی در دسترس نیست.");
            }

            return _psychTests;
        }

        /// <summary>
        /// Always fetches fresh data rather than reading the cache, which keeps the list current
        /// after each action. The list is cleared and a "loading" status is shown while the fetch
        /// runs.
        /// </summary>
        private async Task RenderPsychTestsAsync()
        {
            var role = App.Current.GetService<IAuthService>()
                           ?.GetCurrentUser()?.Role ?? "";
            if (!RoleAccess.CanViewMedicalRecords(role))
            {
                PsychTestCard.Visibility = Visibility.Collapsed;
                return;
            }

            PsychTestCard.Visibility = Visibility.Visible;
            PsychTestList.Children.Clear();
            PsychTestStatusText.Text = "در حال خواندن…";

            var result = await LoadPsychTestsAsync();
            if (!result.IsOk)
            {
                // The error text gets a hint appended only when the user can assign tests, which
                // is read from the assign button's visibility.
                PsychTestStatusText.Text =
                    (result.ErrorMessage ?? "خواندن آزمون‌ها ممکن نشد.")
                    + (AssignPsychTestButton.Visibility == Visibility.Visible
                        ? " ارسال آزمون تازه همچنان ممکن است."
                        : "");
                // A resource reference follows theme changes; the local brush assigned on the
                // success path below replaces it.
                PsychTestStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "WarningTextBrush");
                return;
            }

            PsychTestStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");
            // An empty but successful result shows a "no tests recorded" message and draws no
            // cards.
            if (result.Tests.Count == 0)
            {
                PsychTestStatusText.Text =
                    "آزمونی برای این مراجع ثبت نشده است.";
                return;
            }
            PsychTestStatusText.Text =
                $"{PersianCalendarHelper.ToPersianDigits(result.Tests.Count.ToString())} آزمون ثبت شده است.";
            foreach (var test in result.Tests)
                PsychTestList.Children.Add(CreatePsychTestCard(test));
        }

        /// <summary>
        /// Collapses the card when there is no intake service. Before fetching, it resets the link
        /// text, the action panel and the send button, so a rerun never shows leftovers from an
        /// earlier result. A NotPermitted result hides the card; other failures show the service's
        /// error text.
        /// </summary>
        private async Task RenderIntakeFormAsync()
        {
            var intakeService = App.Current.GetService<IIntakeFormService>();
            if (intakeService == null)
            {
                IntakeFormCard.Visibility = Visibility.Collapsed;
                return;
            }

            var role = App.Current.GetService<IAuthService>()?
                           .GetCurrentUser()?.Role ?? "";
            // Only roles that may edit the client see the send, resend and revoke controls.
            var canManage = RoleAccess.CanEditClient(role);

            IntakeFormCard.Visibility = Visibility.Visible;
            IntakeLinkText.Visibility = Visibility.Collapsed;
            IntakeActionsPanel.Visibility = Visibility.Collapsed;
            SendIntakeButton.Visibility = Visibility.Collapsed;
            IntakeStatusText.Foreground =
                (Brush)FindResource("TextSecondaryBrush");
            IntakeStatusText.Text = "در حال خواندن…";

            var result = await intakeService.GetForClientAsync(_client);
            if (!result.IsOk)
            {
                if (result.Status == IntakeOperationStatus.NotPermitted)
                {
                    // کاربر حق دیدن این اطلاعات را ندارد — کارت پنهان می‌شود.
                    IntakeFormCard.Visibility = Visibility.Collapsed;
                    return;
                }
                IntakeStatusText.Text =
                    result.ErrorMessage ?? "خواندن وضعیت فرم پذیرش ممکن نشد.";
                IntakeStatusText.Foreground = ThemeBrush.Get(
                    "ErrorTextBrush", 0xE7000B);
                return;
            }

            // The first entry in Forms is treated as the latest form; an empty list leaves the
            // field null.
            _latestIntakeForm = result.Forms.Count > 0 ? result.Forms[0] : null;
            if (_latestIntakeForm == null)
            {
                // With no form yet, the send button is offered only to roles that may manage
                // intake.
                IntakeStatusText.Text = "هنوز لینکی برای این مراجع فرستاده نشده.";
                SendIntakeButton.Visibility = canManage
                    ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            var form = _latestIntakeForm;
            var lines = new List<string> { form.StatusDisplay };
            if (form.SentAt.HasValue)
                lines.Add("ساخت لینک: " + PersianCalendarHelper
                    .FormatShortDate(form.SentAt.Value));
            // The deadline is only listed while the form is still incomplete.
            if (form.ExpiresAt.HasValue && !form.IsCompleted)
                lines.Add("مهلت: " + PersianCalendarHelper
                    .FormatShortDate(form.ExpiresAt.Value));
            // Produces one line such as "status  •  link created: date  •  deadline: date", with
            // the date parts left out when they do not apply.
            IntakeStatusText.Text = string.Join("  •  ", lines);
            // Resend and revoke are offered only to managing roles and only while the form is
            // incomplete.
            IntakeActionsPanel.Visibility = canManage && !form.IsCompleted
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The neutral brush is used only when the action succeeded and the SMS went out. A success
        /// without an SMS is shown with the error brush, and in that case any returned URL is
        /// displayed in IntakeLinkText.
        /// </summary>
        private void ShowIntakeOutcome(IntakeOperationResult result)
        {
            IntakeStatusText.Text = result.Message;
            IntakeStatusText.Foreground = result.IsSuccess && result.SmsSent
                ? (Brush)FindResource("TextSecondaryBrush")
                : ThemeBrush.Get("ErrorTextBrush", 0xE7000B);

            if (!string.IsNullOrWhiteSpace(result.PublicUrl) && !result.SmsSent)
            {
                IntakeLinkText.Text = result.PublicUrl;
                IntakeLinkText.Visibility = Visibility.Visible;
            }
            else
            {
                IntakeLinkText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The button is disabled for the duration of the call, and the finally block re-enables it
        /// even when the call throws.
        /// </summary>
        private async void SendIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = App.Current.GetService<IIntakeFormService>();
            if (service == null) return;

            SendIntakeButton.IsEnabled = false;
            try
            {
                var result = await service.SendAsync(_client);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                SendIntakeButton.IsEnabled = true;
            }
        }

        private async void ResendIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = App.Current.GetService<IIntakeFormService>();
            // Resend needs an existing form, since it acts on the latest form's Id.
            if (service == null || _latestIntakeForm == null) return;

            ResendIntakeButton.IsEnabled = false;
            try
            {
                var result = await service.ResendAsync(_latestIntakeForm.Id);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                ResendIntakeButton.IsEnabled = true;
            }
        }

        private async void RevokeIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = App.Current.GetService<IIntakeFormService>();
            if (service == null || _latestIntakeForm == null) return;

            // Any answer other than Yes cancels before the service is called.
            if (MessageDialog.ShowConfirmResult(
                    "لینک فعلی بلافاصله از کار می‌افتد. اگر لازم شد می‌توانید دوباره لینک تازه بفرستید.\n\nادامه می‌دهید؟",
                    "باطل‌کردن لینک فرم پذیرش") != MessageBoxResult.Yes)
                return;

            RevokeIntakeButton.IsEnabled = false;
            try
            {
                var result = await service.RevokeAsync(_latestIntakeForm.Id);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                RevokeIntakeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// RenderIntakeFormAsync resets the status text, its brush and the link visibility, so all
        /// three are saved first and restored afterwards. The action buttons and panel keep the
        /// state the re-render gave them.
        /// </summary>
        private async Task RefreshIntakeAfterActionAsync()
        {
            // بازخوانی وضعیت فرم متن نتیجه عملیات را بازنویسی می‌کند؛
            // همان خلاصه عملیات را نگه می‌داریم و فقط داده‌های فرم را تازه می‌کنیم.
            var message = IntakeStatusText.Text;
            var brush = IntakeStatusText.Foreground;
            var linkVisible = IntakeLinkText.Visibility;

            await RenderIntakeFormAsync();

            IntakeStatusText.Text = message;
            IntakeStatusText.Foreground = brush;
            IntakeLinkText.Visibility = linkVisible;
        }

        /// <summary>
        /// خلاصه گزارش‌های ثبت‌شده جلسات مراجع؛ هر جلسه نام نویسنده را هم دارد.
        /// </summary>
        private async Task RenderClinicalFileAsync()
        {
            // Non-medical roles never fetch session notes; the card is simply collapsed.
            var role = App.Current.GetService<IAuthService>()?
                           .GetCurrentUser()?.Role ?? "";
            if (!RoleAccess.CanViewMedicalRecords(role))
            {
                ClinicalFileCard.Visibility = Visibility.Collapsed;
                return;
            }

            ClinicalFileCard.Visibility = Visibility.Visible;
            ClinicalFileList.Children.Clear();
            ClinicalFileStatusText.Foreground =
                (Brush)FindResource("TextSecondaryBrush");
            ClinicalFileStatusText.Text = "در حال خواندن…";

            // With no note service the map stays empty and the timeline is built from sessions
            // alone. The per-session fetches run one after another, and the first exception shows
            // its message on the card and stops the render.
            var noteSvc = App.Current.GetService<ISessionNoteService>();
            var notes = new Dictionary<int, SessionNote>();
            try
            {
                if (noteSvc != null)
                {
                    foreach (var session in _sessions.Where(s => !s.IsDeleted))
                    {
                        var note = await noteSvc.GetBySessionAsync(session.Id);
                        if (note != null) notes[session.Id] = note;
                    }
                }
            }
            catch (Exception ex)
            {
                ClinicalFileStatusText.Text =
                    "خواندن گزارش‌های جلسه ممکن نشد: " + ex.Message;
                ClinicalFileStatusText.Foreground = ThemeBrush.Get(
                    "ErrorTextBrush", 0xE7000B);
                return;
            }

            // An empty timeline shows a "no details recorded yet" message instead of a list.
            var timeline = ClinicalFileTimeline.Build(_sessions, notes);
            if (timeline.Count == 0)
            {
                ClinicalFileStatusText.Text = "هنوز جزئیاتی در هیچ جلسه‌ای ثبت نشده.";
                return;
            }

            ClinicalFileStatusText.Text =
                $"{PersianCalendarHelper.ToPersianDigits(timeline.Count.ToString())} جلسه دارای جزئیات ثبت‌شده است.";
            foreach (var entry in timeline)
                ClinicalFileList.Children.Add(CreateClinicalEntryCard(entry));
        }

        /// <summary>
        /// Builds a card with a bold header line, then a small label followed by a wrapped value
        /// for each recorded field. The left-only border thickness draws a single accent stripe.
        /// </summary>
        private Border CreateClinicalEntryCard(ClinicalFileTimeline.Entry entry)
        {
            var panel = new StackPanel();

            var sessionHeader = $"جلسه {PersianCalendarHelper.ToPersianDigits(entry.SessionNumber)} — {PersianCalendarHelper.FormatShortDate(entry.SessionDate)} — نوشته {entry.AuthorName}" + (entry.IsDraft ? "  (پیش‌نویس)" : string.Empty);
            panel.Children.Add(new TextBlock
            {
                Text = sessionHeader,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6),
            });

            foreach (var field in entry.Fields)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = field.Label,
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextTertiaryBrush"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
                panel.Children.Add(new TextBlock
                {
                    Text = field.Value,
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                });
            }

            return new Border
            {
                Background = ThemeBrush
                    .Get("MutedBrush", 0xF1F4F7),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = ThemeBrush
                    .Get("AccentBrush", 0x8F63F6),
                Child = panel
            };
        }

        private Border CreatePsychTestCard(PsychTestRecord test)
        {
            // Maps the test status to a background and accent colour pair; any status not listed
            // falls through to the default pair.
            var (background, accent) = test.Status switch
            {
                "completed" => ("#F0FDFA", "#0F766E"),
                "in_progress" => ("#FFF4D6", "#B45309"),
                "expired" => ("#FAFAFA", "#9E9E9E"),
                _ => ("#F5F5F5", "#0069A8"),
            };

            var border = new Border
            {
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(background)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(accent)),
            };
            var panel = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = test.TitleWithVersion,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
            });
            titleRow.Children.Add(new TextBlock
            {
                Text = "  •  " + test.StatusDisplay,
                FontSize = 12,
                Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(accent)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(titleRow);

            // CompletedAt is converted from UTC to clinic time before formatting.
            if (test.CompletedAt is { } completedAt)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "تاریخ تکمیل: " + PersianCalendarHelper
                        .FormatFullDate(ClinicClock.FromUtc(completedAt)),
                    FontSize = 11.5,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }

            // An incomplete test gets only a "no result yet" line and, for assigning roles, a
            // send-link button. The method then returns early, so the report, sharing and print
            // buttons exist only on completed tests.
            if (!test.IsCompleted)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "هنوز تکمیل نشده — نتیجه‌ای ندارد.",
                    FontSize = 12,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
                // The role is read again for each card, so a card reflects the role at the time it
                // was built.
                var testRole = App.Current.GetService<IAuthService>()
                                   ?.GetCurrentUser()?.Role ?? "";
                if (RoleAccess.CanAssignPsychTests(testRole))
                {
                    // ارسال لینک آزمون فقط برای نقش‌هایی که اجازه تخصیص آزمون دارند.
                    var sendButton = CreatePsychActionButton(
                        "ارسال لینک", "#0069A8");
                    // On success the cache is cleared and the whole list is redrawn, which
                    // replaces this card, so the button is never re-enabled. On failure it is
                    // enabled again so the user can retry.
                    sendButton.Click += async (_, _) =>
                    {
                        sendButton.IsEnabled = false;
                        var outcome = await App.Current
                            .GetService<IPsychTestService>()
                            .SendLinkAsync(test.Id);
                        ShowPsychTestOperation(outcome);
                        if (outcome.IsSuccess)
                        {
                            _psychTests = null;
                            await RenderPsychTestsAsync();
                        }
                        else
                        {
                            sendButton.IsEnabled = true;
                        }
                    };
                    panel.Children.Add(sendButton);
                }
                border.Child = panel;
                return border;
            }

            // This passes the raw role, which can be null, rather than the empty-string fallback
            // used elsewhere.
            if (PsychReportPresentation.CanRead(
                    App.Current.GetService<IAuthService>()?.GetCurrentUser()?.Role))
            {
                var viewButton = new Button
                {
                    Content = "مشاهده گزارش و تفسیر آزمون",
                    Margin = new Thickness(0, 10, 0, 0),
                    Padding = new Thickness(14, 8, 14, 8),
                };
                viewButton.SetResourceReference(
                    Button.StyleProperty, "ButtonSecondary");
                viewButton.Click += async (_, _) =>
                {
                    viewButton.IsEnabled = false;
                    // The button is re-enabled in finally, whether the report opens or throws.
                    try { await PsychTestResultReport.ShowAsync(_client, test); }
                    finally { viewButton.IsEnabled = true; }
                };
                panel.Children.Add(viewButton);
            }

            // Shows when the result was released to the client, or that it has not been released.
            panel.Children.Add(new TextBlock
            {
                Text = test.SharedWithClientAt is { } sharedAt
                    ? "نتیجه برای مراجع آزاد شده — " + PersianCalendarHelper.FormatShortDate(sharedAt)
                    : "نتیجه برای مراجع آزاد نشده است.",
                FontSize = 11.5,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                Margin = new Thickness(0, 6, 0, 0),
            });

            var role = App.Current.GetService<IAuthService>()?
                           .GetCurrentUser()?.Role ?? "";
            // Controlling roles get a send-result button, whose label switches to "send again"
            // once the result has been shared, and a sharing toggle.
            if (RoleAccess.CanControlPsychTestResults(role))
            {
                // ارسال لینک نتیجه به مراجع و آزادکردن یا لغو نمایش نتیجه.
                var sendResultButton = CreatePsychActionButton(
                    test.SharedWithClientAt is null
                        ? "📨 ارسال نتیجه به مراجع"
                        : "📨 ارسال دوباره نتیجه به مراجع",
                    "#0F766E");
                sendResultButton.Click += async (_, _) =>
                {
                    sendResultButton.IsEnabled = false;
                    var outcome = await App.Current
                        .GetService<IPsychTestService>()
                        .SendResultAsync(test.Id);
                    ShowPsychTestOperation(outcome);
                    if (outcome.IsSuccess)
                    {
                        _psychTests = null;
                        await RenderPsychTestsAsync();
                    }
                    else
                    {
                        sendResultButton.IsEnabled = true;
                    }
                };
                panel.Children.Add(sendResultButton);

                // Captured when the card is built: true when the result has not been shared, so
                // the button releases it; false when it has, so the button revokes it. The redraw
                // after success builds a new card with the flipped value.
                var share = test.SharedWithClientAt is null;
                var shareButton = CreatePsychActionButton(
                    share ? "فقط آزادکردن (بدون پیامک)" : "لغو نمایش نتیجه",
                    "#6B7280");
                shareButton.Click += async (_, _) =>
                {
                    shareButton.IsEnabled = false;
                    var outcome = await App.Current.GetService<IPsychTestService>()
                        .SetSharingAsync(test.Id, share);
                    ShowPsychTestOperation(outcome);
                    if (outcome.IsSuccess)
                    {
                        _psychTests = null;
                        await RenderPsychTestsAsync();
                    }
                    else
                    {
                        shareButton.IsEnabled = true;
                    }
                };
                panel.Children.Add(shareButton);
            }

            // Printing a single test's clinical report uses the same permission as printing the
            // whole record.
            if (RoleAccess.CanPrintClinicalRecord(
                App.Current.GetService<IAuthService>()?.GetCurrentUser()?.Role ?? ""))
            {
                var printButton = CreatePsychActionButton(
                    "چاپ گزارش بالینی آزمون", "#334155");
                printButton.Click += async (_, _) =>
                {
                    printButton.IsEnabled = false;
                    try { await PrintPsychTestResultAsync(test); }
                    finally { printButton.IsEnabled = true; }
                };
                panel.Children.Add(printButton);
            }
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Delegates to the report class with this window's client.
        /// </summary>
        private Task PrintPsychTestResultAsync(PsychTestRecord test)
            => PsychTestResultReport.PrintAsync(_client, test);

        /// <summary>
        /// Only a dialog closed with true counts as an assignment; the cache is then cleared and
        /// the list refetched.
        /// </summary>
        private async void AssignPsychTestButton_Click(object sender, RoutedEventArgs e)
        {
            var service = App.Current.GetService<IPsychTestService>();
            var dialog = new PsychTestAssignDialog(_client, service) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _psychTests = null;
                await RenderPsychTestsAsync();
            }
        }

        /// <summary>
        /// The hex colour string is parsed into a solid background; the text uses the themed
        /// on-primary brush, and the button is right-aligned under the card content.
        /// </summary>
        private Button CreatePsychActionButton(string text, string color)
        {
            var button = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(color)),
                Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            return button;
        }

        /// <summary>
        /// When the action succeeded but no SMS was sent and a URL came back, the URL is copied to
        /// the clipboard. Clipboard access can throw when another process holds it, and the catch
        /// then puts the URL in the message instead, so the user always gets the link.
        /// </summary>
        private void ShowPsychTestOperation(PsychTestOperationResult result)
        {
            var message = result.Message;
            if (result.IsSuccess && !result.SmsSent && !string.IsNullOrWhiteSpace(result.PublicUrl))
            {
                // پیامک نرفته: لینک در کلیپ‌بورد کپی می‌شود.
                try
                {
                    Clipboard.SetText(result.PublicUrl);
                    message += "\nلینک در کلیپ‌بورد کپی شد.";
                }
                catch
                {
                    message += "\nلینک: " + result.PublicUrl;
                }
            }
            ToastService.Info(message);
        }

        private async Task LoadFinancialSummaryAsync()
        {
            try
            {
                // "Total charged" is session fees plus test fees. The balance uses the summary's
                // own TotalDebt rather than recomputing it.
                var summary = await _paymentService.GetClientFinancialSummaryAsync(_client.Id);
                // N0 gives whole numbers with the current culture's group separators before the
                // digits are converted; for example 1500000 becomes "1,500,000" in Persian digits.
                TotalDebtText.Text = PersianCalendarHelper.ToPersianDigits((summary.TotalSessionFees + summary.TotalTestFees).ToString("N0")) + " تومان";
                TotalPaidText.Text = PersianCalendarHelper.ToPersianDigits(summary.TotalPayments.ToString("N0")) + " تومان";

                var totalDebt = summary.TotalDebt;
                BalanceText.Text = PersianCalendarHelper.ToPersianDigits(totalDebt.ToString("N0")) + " تومان";

                // A zero or negative balance, meaning nothing is owed, uses the success colours;
                // any positive debt uses the error colours.
                if (totalDebt <= 0)
                {
                    BalanceBg.Color = ThemeBrush.GetColor("SuccessLightColor", 0xE7F8EF);
                    BalanceFg.Color = ThemeBrush.GetColor("SuccessTextColor", 0x008746);
                    BalanceValueFg.Color = ThemeBrush.GetColor("SuccessTextColor", 0x008746);
                }
                else
                {
                    BalanceBg.Color = ThemeBrush.GetColor("ErrorLightColor", 0xFEE9EA);
                    BalanceFg.Color = ThemeBrush.GetColor("ErrorTextColor", 0xE7000B);
                    BalanceValueFg.Color = ThemeBrush.GetColor("ErrorTextColor", 0xE7000B);
                }
            }
            catch (Exception)
            {
                // On failure all three amounts show dashes; the balance colours stay as they were.
                TotalDebtText.Text = "---";
                TotalPaidText.Text = "---";
                BalanceText.Text = "---";
            }
        }

        /// <summary>
        /// ثبت و اصلاح هزینه آزمون‌های این مراجع؛ پس از بستن پنجره
        /// خلاصه مالی دوباره خوانده می‌شود.
        /// </summary>
        private async void OnTestFee(object sender, RoutedEventArgs e)
        {
            // The billing dialog opens in client mode for this client. The summary is reloaded
            // however the dialog was closed, so any fee change shows up at once.
            var billing = App.Current.GetService<ClinicManager.Services.PsychTestBillingService>();
            var dialog = new ClinicManager.App.Views.PsychTests.TestBillingDialog(
                billing, prices: false, clientId: _client.Id);
            dialog.Owner = this;
            dialog.ShowDialog();
            await LoadFinancialSummaryAsync();
        }
        /// <summary>
        /// Resets all three tabs and panels, then activates only the requested one. Any key other
        /// than "record" or "appointments" selects sessions.
        /// </summary>
        private void ShowTab(string tab)
        {
            _activeTab = tab;

            // Update tab buttons
            var activeBrush = new LinearGradientBrush(
                ThemeBrush.GetColor("PrimaryColor", 0x0069A8),
                ThemeBrush.GetColor("PrimaryDarkColor", 0x00598A), 0);
            var inactiveBrush = (Brush)FindResource("TextSecondaryBrush");

            // Reset all tabs
            TabRecord.Background = Brushes.Transparent;
            TabAppointments.Background = Brushes.Transparent;
            TabSessions.Background = Brushes.Transparent;
            TabRecordIcon.Foreground = inactiveBrush;
            TabRecordLabel.Foreground = inactiveBrush;
            TabAppointmentsIcon.Foreground = inactiveBrush;
            TabAppointmentsLabel.Foreground = inactiveBrush;
            TabSessionsIcon.Foreground = inactiveBrush;
            TabSessionsLabel.Foreground = inactiveBrush;

            // Hide all panels
            RecordPanel.Visibility = Visibility.Collapsed;
            AppointmentsPanel.Visibility = Visibility.Collapsed;
            SessionsPanel.Visibility = Visibility.Collapsed;

            if (tab == "record")
            {
                TabRecord.Background = activeBrush;
                TabRecordIcon.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                TabRecordLabel.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                RecordPanel.Visibility = Visibility.Visible;
            }
            else if (tab == "appointments")
            {
                TabAppointments.Background = activeBrush;
                TabAppointmentsIcon.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                TabAppointmentsLabel.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                AppointmentsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                TabSessions.Background = activeBrush;
                TabSessionsIcon.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                TabSessionsLabel.Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF);
                SessionsPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clear also removes the empty-state placeholder, so it is added back first. Each card is
        /// then inserted just before the last child, which keeps the placeholder at the end and the
        /// cards in list order: [Empty] becomes [A, Empty], then [A, B, Empty].
        /// </summary>
        private void RenderAppointments()
        {
            AppointmentsList.Children.Clear();
            AppointmentsList.Children.Add(EmptyAppointments);
            if (_appointments.Count == 0)
            {
                EmptyAppointments.Visibility = Visibility.Visible;
                return;
            }
            EmptyAppointments.Visibility = Visibility.Collapsed;
            foreach (var a in _appointments)
            {
                var card = CreateAppointmentCard(a);
                AppointmentsList.Children.Insert(AppointmentsList.Children.Count - 1, card);
            }
        }

        /// <summary>
        /// Same placeholder-at-end scheme as RenderAppointments, applied to sessions.
        /// </summary>
        private void RenderSessions()
        {
            SessionsList.Children.Clear();
            SessionsList.Children.Add(EmptySessions);
            if (_sessions.Count == 0)
            {
                EmptySessions.Visibility = Visibility.Visible;
                return;
            }
            EmptySessions.Visibility = Visibility.Collapsed;
            foreach (var s in _sessions)
            {
                var card = CreateSessionCard(s);
                SessionsList.Children.Insert(SessionsList.Children.Count - 1, card);
            }
        }

        private Border CreateAppointmentCard(Appointment appointment)
        {
            // An unpaid booking replaces the status colour with the unpaid colour on the border
            // and the date icon.
            var unpaid = _unpaidAppointmentIds.Contains(appointment.Id);
            var statusBrush = unpaid
                ? StatusPalette.UnpaidFill()
                : StatusPalette.Fill(appointment.Status);

            var card = new Border
            {
                Background = (Brush)FindResource("CardBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = statusBrush
            };

            card.MouseEnter += (s, e) => card.Opacity = 0.85;
            card.MouseLeave += (s, e) => card.Opacity = 1;
            // Opens the detail dialog modally. If the dialog reports an action, the whole window
            // reloads; the returned task is discarded because LoadDataAsync handles its own
            // errors.
            card.MouseLeftButtonDown += (s, e) =>
            {
                // Marks the click handled so it does not bubble to parent elements.
                e.Handled = true;
                var detailDialog = new AppointmentDetailDialog(appointment) { Owner = this };
                detailDialog.ShowDialog();
                if (detailDialog.ActionTaken != null)
                {
                    _ = LoadDataAsync();
                }
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var content = new StackPanel();
            // تاریخ — خطِ اصلی کارت
            var dateLine = new StackPanel { Orientation = Orientation.Horizontal };
            dateLine.Children.Add(new TextBlock
            {
                Text = "\uE787",
                FontFamily = AppIcons.Font,
                FontSize = 13,
                Foreground = statusBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            dateLine.Children.Add(new TextBlock
            {
                Text = PersianCalendarHelper.FormatFullDate(appointment.AppointmentDate),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimaryBrush")
            });
            content.Children.Add(dateLine);

            // خط دوم: ساعت • درمانگر
            var timeSp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // Each part is padded to two digits before conversion, so a 9:05 start time shows as
            // "09:05" in Persian digits.
            var timeStr = PersianCalendarHelper.ToPersianDigits(appointment.StartTime.Hours.ToString("D2")) + ":" + PersianCalendarHelper.ToPersianDigits(appointment.StartTime.Minutes.ToString("D2"));
            timeSp.Children.Add(new TextBlock { Text = timeStr, FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") });
            if (appointment.Therapist != null)
            {
                timeSp.Children.Add(new TextBlock { Text = " • ", FontSize = 12, Foreground = (Brush)FindResource("TextTertiaryBrush") });
                timeSp.Children.Add(new TextBlock { Text = appointment.Therapist.FullName, FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") });
            }
            content.Children.Add(timeSp);

            // Column 0 is star-sized for the text; column 1 is auto-sized and receives the status
            // badges from AddHistoryStatus.
            Grid.SetColumn(content, 0);
            grid.Children.Add(content);

            AddHistoryStatus(grid, appointment.Status, appointment.StatusDisplay, unpaid);
            card.Child = grid;
            return card;
        }

        private Border CreateSessionCard(Session session)
        {
            var unpaid = _unpaidSessionIds.Contains(session.Id);
            var statusBrush = unpaid
                ? StatusPalette.UnpaidFill()
                : StatusPalette.Fill(session.Status);

            // The session object is kept in Tag so the shared click handler can recover it without
            // a closure.
            var card = new Border
            {
                Background = (Brush)FindResource("CardBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = statusBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = session
            };
            card.MouseLeftButtonDown += SessionCard_Click;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var content = new StackPanel();
            // خط اول: شماره جلسه + تاریخ
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            titleLine.Children.Add(new TextBlock
            {
                Text = "\uE9D5",
                FontFamily = AppIcons.Font,
                FontSize = 13,
                Foreground = statusBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            titleLine.Children.Add(new TextBlock
            {
                Text = "جلسه " + PersianCalendarHelper.ToPersianDigits(session.SessionNumber.ToString()),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimaryBrush")
            });
            titleLine.Children.Add(new TextBlock { Text = " • ", FontSize = 13, Foreground = (Brush)FindResource("TextTertiaryBrush") });
            titleLine.Children.Add(new TextBlock { Text = PersianCalendarHelper.FormatFullDate(session.SessionDate), FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(titleLine);

            var infoLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            if (session.Therapist != null)
            {
                infoLine.Children.Add(new TextBlock { Text = session.Therapist.FullName, FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") });
            }
            // The cost appears only when it is above zero, and the separator only when a therapist
            // name comes before it. The info line is added only if it ended up with any content.
            if (session.FinalCost > 0)
            {
                if (session.Therapist != null)
                    infoLine.Children.Add(new TextBlock { Text = " • ", FontSize = 12, Foreground = (Brush)FindResource("TextTertiaryBrush") });
                infoLine.Children.Add(new TextBlock { Text = PersianCalendarHelper.ToPersianDigits(session.FinalCost.ToString("N0")) + " تومان", FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") });
            }
            if (infoLine.Children.Count > 0) content.Children.Add(infoLine);

            Grid.SetColumn(content, 0);
            grid.Children.Add(content);

            AddHistoryStatus(grid, session.Status, session.StatusDisplay, unpaid);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// وضعیت حضور و نشانگر بدهکاری بدون واریزی.
        /// </summary>
        private static void AddHistoryStatus(Grid grid, string status, string label, bool unpaid)
        {
            var statusPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            statusPanel.Children.Add(HistoryBadge(
                label, StatusPalette.OnFill(), StatusPalette.Fill(status)));
            if (unpaid)
            {
                statusPanel.Children.Add(HistoryBadge(
                    "بدون واریزی", StatusPalette.UnpaidText(), StatusPalette.UnpaidLight()));
            }
            Grid.SetColumn(statusPanel, 1);
            grid.Children.Add(statusPanel);
        }

        /// <summary>
        /// Builds a small rounded pill with centred semibold text in the given colours.
        /// </summary>
        private static Border HistoryBadge(
            string text, Brush foreground, Brush background)
        {
            var border = new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(3, 2, 3, 2)
            };
            border.Child = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center
            };
            return border;
        }

        /// <summary>
        /// The pattern match ignores clicks from anything that is not a card carrying a Session.
        /// The details are shown in a toast; a missing display label falls back to the raw status,
        /// and blank notes get a placeholder.
        /// </summary>
        private void SessionCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border card && card.Tag is Session session)
            {
                var statusLabel = session.StatusDisplay ?? session.Status;
                var therapist = session.Therapist?.FullName ?? "نامشخص";
                var date = PersianCalendarHelper.FormatFullDate(session.SessionDate);
                var cost = PersianCalendarHelper.ToPersianDigits(session.FinalCost.ToString("N0")) + " تومان";
                var notes = string.IsNullOrWhiteSpace(session.Notes) ? "بدون یادداشت" : session.Notes;

                ToastService.Info($"جلسه {PersianCalendarHelper.ToPersianDigits(session.SessionNumber.ToString())}\n\n" +
                    $"تاریخ: {date}\n" +
                    $"درمانگر: {therapist}\n" +
                    $"هزینه: {cost}\n" +
                    $"وضعیت: {statusLabel}\n" +
                    $"یادداشت: {notes}");
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is pressed, so the state is checked first.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// These keys must match the strings ShowTab compares against; any other string opens the
        /// sessions tab.
        /// </summary>
        private void TabRecord_Click(object sender, MouseButtonEventArgs e) => ShowTab("record");
        private void TabAppointments_Click(object sender, MouseButtonEventArgs e) => ShowTab("appointments");
        private void TabSessions_Click(object sender, MouseButtonEventArgs e) => ShowTab("sessions");

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
