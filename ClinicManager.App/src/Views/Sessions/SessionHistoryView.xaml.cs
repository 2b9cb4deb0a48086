using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using ClinicManager.Core.Models;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Appointments;
using ClinicManager.App.Views.Sessions;
using System.Timers;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Sessions
{
    public partial class SessionHistoryView : Page, ClinicManager.App.Infrastructure.IRefreshableView
    {
        private readonly ISessionService _sessionService;
        private readonly IClientService _clientService;
        private readonly ITherapistService _therapistService;
        private readonly IAppointmentService _appointmentService;
        private readonly IRoomService _roomService;
        private readonly IClinicService _clinicService;
        private readonly IAuthService _authService;
        private readonly IOfflineFirstService _offlineFirst;
        private readonly ISyncService _syncService;
        private System.Timers.Timer? _searchTimer;

        /// <summary>
        /// The range query fetches this much history BEYOND the range start, so an unresolved
        /// session/appointment whose date fell out of the range before it was resolved (e.g. a
        /// session worked on this morning, dated yesterday) can still be reclassified as overdue.
        /// This is a query-fetch concern, not business data: it never appears as a stored range
        /// start. Far larger than any realistic overdue staleness, so nothing is missed.
        /// </summary>
        private static readonly TimeSpan TriageLookback = TimeSpan.FromDays(365);

        // Date range state (persian picker)
        private DateTime _dateFrom;
        private DateTime _dateTo;
        /// <summary>
        /// Tracks an invalid from/to combination produced by a picker event. While it is set,
        /// no reload or filtering runs; the next valid picker change clears it and reloads.
        /// </summary>
        private string? _rangeProblem;

        private int _rangeLoadVersion;
        private bool _rangeChosenByUser = false;
        /// <summary>
        /// Whether to include overdue session/appointment rows that fall OUTSIDE the
        /// chosen range. The range filter otherwise hides them, so an unresolved past visit
        /// would vanish from the list. A banner under the date-range picker offers the choice.
        /// </summary>
        private bool _showOverdueOutsideRange;

        private List<Session> _allSessions = new List<Session>();
        private List<Appointment> _upcomingAppointments = new List<Appointment>();
        private List<Session> _overdueSessions = new();
        private List<Appointment> _overdueAppointments = new();
        private HashSet<int> _unpaidAppointmentIds = new();
        private HashSet<int> _unpaidSessionIds = new();
        private List<Client> _clients = new();
        private List<Therapist> _therapists = new();
        private bool _isTherapistView = false;
        private int? _currentTherapistId;
        private string _statusFilter = "upcoming";

        /// <summary>
        /// آیا کاربر فعلی نقش مدیریتی دارد.
        /// </summary>
        public bool ManagementCanEditSessions =>
            ClinicManager.Core.Models.RoleAccess.IsManagerRole(_authService?.GetCurrentUser()?.Role ?? "");

        /// <summary>A session is "unresolved" until someone decides its
        /// outcome: completed, cancelled and no_show are resolved.</summary>
        private static bool IsUnresolved(string? status)
            => status is not ("completed" or "cancelled" or "no_show");

        public SessionHistoryView()
        {
            InitializeComponent();
            _sessionService = App.Current.GetService<ISessionService>();
            _clientService = App.Current.GetService<IClientService>();
            _therapistService = App.Current.GetService<ITherapistService>();
            _appointmentService = App.Current.GetService<IAppointmentService>();
            _roomService = App.Current.GetService<IRoomService>();
            _clinicService = App.Current.GetService<IClinicService>();
            _authService = App.Current.GetService<IAuthService>();
            _offlineFirst = App.Current.GetService<IOfflineFirstService>();
            _syncService = App.Current.GetService<ISyncService>();

            (_dateFrom, _dateTo) = DefaultRange(Core.Time.ClinicClock.Today);

            // پرداخت‌ها در این صفحه نمایش داده می‌شوند: باید رویداد تغییر پرداخت را بشنویم، وگرنه
            // ردیف جلسه تا دفعه بعدی باز کردن صفحه به‌روز نمی‌شود.
            Loaded += (_, _) => Core.Events.ClinicDataEvents.PaymentsChanged += OnPaymentsChanged;
            Loaded += OnLoaded;
            Unloaded += (_, _) => Core.Events.ClinicDataEvents.PaymentsChanged -= OnPaymentsChanged;
        }

        private void OnPaymentsChanged(object? sender, EventArgs e)
            => Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await LoadSessionsAsync(); } catch { }
            }));

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Clear any load error left by the previous visit before reloading.
            LoadErrorBanner.Visibility = Visibility.Collapsed;
            await ConfigureForRoleAsync();
            DateFromPicker.SelectedDate = _dateFrom;
            DateToPicker.SelectedDate = _dateTo;
            await LoadFiltersAsync();
            await LoadSessionsAsync();
        }

        private async Task ConfigureForRoleAsync()
        {
            var user = _authService.GetCurrentUser();
            if (user == null) return;

            // Roles that cannot view all sessions see only their own sessions/clients, and are not
            // offered the therapist filter.
            _isTherapistView = !ClinicManager.Core.Models.RoleAccess.CanViewAllSessions(user.Role);

            _currentTherapistId = _isTherapistView
                ? await _therapistService.ResolveTherapistIdForUserAsync(user)
                : null;

            _addSessionAccess = ResolveAddSessionAccess(user.Role, _currentTherapistId);
            var addVisibility = _addSessionAccess.Allowed ? Visibility.Visible : Visibility.Collapsed;
            AddSessionButton.Visibility = addVisibility;
            EmptyStateAddButton.Visibility = addVisibility;

            if (_isTherapistView)
            {
                TherapistFilterComboBox.Visibility = Visibility.Collapsed;
                // The revenue KPI is not shown in the therapist view.
                RevenueStatCard.Visibility = Visibility.Collapsed;
            }

            // The list's Tag tells the row template whether the delete button is shown.
            SessionsList.Tag = ClinicManager.Core.Models.RoleAccess.CanDeleteSession(user.Role);
        }

        private async Task LoadFiltersAsync()
        {
            try
            {
                // Load clients
                _clients = _isTherapistView && _currentTherapistId.HasValue
                    ? await _clientService.GetByTherapistAsync(_currentTherapistId.Value)
                    : _isTherapistView
                        ? new List<Client>() // therapist whose account isn't linked yet: none resolvable
                        : await _clientService.GetAllAsync(0, 500);


                var clients = new List<Client>
                {
                    new Client { Id = 0, FirstName = "همه", LastName = "مراجعین" }
                };
                clients.AddRange(_clients.Where(c => c.IsActive).OrderBy(c => c.FullName));
                ClientFilterComboBox.ItemsSource = clients;
                ClientFilterComboBox.SelectedIndex = 0;

                // Load therapists (not for therapist view)
                if (!_isTherapistView)
                {
                    _therapists = await _therapistService.GetAllAsync();
                    var therapists = new List<Therapist>
                    {
                        new Therapist { Id = 0, FirstName = "همه", LastName = "درمانگران" }
                    };
                    therapists.AddRange(_therapists.Where(t => t.IsActive).OrderBy(t => t.FullName));
                    TherapistFilterComboBox.ItemsSource = therapists;
                    TherapistFilterComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                LoadErrorText.Text = Infrastructure.UserFacingError.Safe(ex, "بارگذاری فیلترهای جلسات انجام نشد. لطفاً دوباره تلاش کنید.");
                LoadErrorBanner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Default range: start of the current month to 90 days ahead.</summary>
        internal static (DateTime From, DateTime To) DefaultRange(DateTime today)
            => (ClinicManager.Core.Helpers.ClinicPeriod.MonthStart(today), today.Date.AddDays(90));

        /// <summary>
        /// Normalises a from/to pair from the Persian picker to whole dates, as the session
        /// query consumes it.
        /// </summary>
        internal static (DateTime From, DateTime To) NormalizeRange(DateTime from, DateTime to)
            => (from.Date, to.Date);

        /// <summary>
        /// After a range change, "upcoming" switches to "all"; any other status filter stays.
        /// </summary>
        internal static string StatusFilterAfterRangeChange(string current)
            => current == "upcoming" ? "all" : current;

        /// <summary>
        /// Stats caption naming the range and explaining that the session amount sums the
        /// completed sessions, not the money received.
        /// </summary>
        internal static string StatsRangeCaption(DateTime from, DateTime to)
            => $"آمار جلسه‌های {Core.Helpers.JalaliDate.Full(from)} تا {Core.Helpers.JalaliDate.Full(to)} · «مبلغ جلسات» جمع مبلغ جلسه‌های تکمیل‌شده است، نه پول دریافتی (پول دریافتی در «مالی»)";

        private void ShowOverdueOutsideRange_Click(object sender, RoutedEventArgs e)
        {
            _showOverdueOutsideRange = true;
            ApplyFilters();
        }

        private async void DateRange_DateSelected(object sender, DateTime date)
        {
            if (!IsLoaded) return;
            var fromPick = DateFromPicker.SelectedDate;
            var toPick = DateToPicker.SelectedDate;

            _rangeProblem = Core.Helpers.ReportRange.Validate(fromPick, toPick);
            if (_rangeProblem != null)
            {
                // Bumping the version here discards any load still in flight, so it cannot repaint
                // the list over the range problem.
                _rangeLoadVersion++;
                // Problem goes INTO the UI already here, because if the combination is invalid
                // there will be no reload which could write it.
                StatsRangeText.Text = _rangeProblem;
                TotalSessionsCount.Text = CompletedSessionsCount.Text = TotalRevenueText.Text = ThisWeekCount.Text = "—";
                SessionsList.Visibility = EmptyState.Visibility = LoadingPanel.Visibility =
                    OverdueOutsideRangeBar.Visibility = Visibility.Collapsed;
                return;
            }

            var normalized = NormalizeRange(fromPick!.Value, toPick!.Value);
            _dateFrom = normalized.From;
            _dateTo = normalized.To;

            // From now on overdue rows outside the range appear only through the banner.
            _rangeChosenByUser = true;
            // A different range is a different decision about the overdue banner - asking once
            // in the broadest range must not leak into every later one.
            _showOverdueOutsideRange = false;

            // Upcoming becomes "all" so a newly chosen past range shows its resolved sessions
            // instead of an almost empty list.
            _statusFilter = StatusFilterAfterRangeChange(_statusFilter);
            MarkActiveStatusButton();
            await LoadSessionsAsync();
        }

        /// <summary>
        /// نتیجه بررسی مجوز دکمه ثبت نوبت: مجاز بودن، شناسه درمانگر قفل‌شده و نبودن شناسه درمانگر.
        /// </summary>
        internal readonly record struct AddSessionAccessDecision(
            bool Allowed,
            int? LockedTherapistId,
            bool TherapistIdMissing);

        internal static AddSessionAccessDecision ResolveAddSessionAccess(string? role, int? currentTherapistId)
        {
            var normalized = role ?? string.Empty;

            // نقشی که اجازه ثبت نوبت دارد، درمانگر را آزادانه انتخاب می‌کند.
            if (ClinicManager.Core.Models.RoleAccess.CanCreateAppointment(normalized))
                return new AddSessionAccessDecision(true, null, false);

            if (ClinicManager.Core.Models.RoleAccess.CanCreateOwnAppointment(normalized))
            {
                // نقشی که فقط برای خودش نوبت ثبت می‌کند، روی شناسه درمانگر خودش قفل می‌شود.
                if (currentTherapistId == null)
                    return new AddSessionAccessDecision(false, null, true);

                return new AddSessionAccessDecision(true, currentTherapistId.Value, false);
            }

            return new AddSessionAccessDecision(false, null, false);
        }

        private AddSessionAccessDecision _addSessionAccess;

        private async void AddSession_Click(object sender, RoutedEventArgs e)
        {
            // Before ConfigureForRoleAsync runs, the default decision has Allowed false, so clicks
            // are refused silently.
            if (!_addSessionAccess.Allowed)
            {
                // دلیل رد وقتی معنادار است که مجوز با شناسه درمانگر خالی قفل شده باشد.
                if (_addSessionAccess.TherapistIdMissing)
                    ToastService.Warning(
                        "امکان ثبت نوبت وجود ندارد؛ اطلاعات درمانگر شما یافت نشد. لطفاً با مدیر کلینیک تماس بگیرید.");
                return;
            }

            var lockedTherapistId = _addSessionAccess.LockedTherapistId;

            var dialog = new Views.Appointments.NewAppointmentDialog(
                _appointmentService,
                _clientService,
                _roomService,
                _clinicService,
                null,
                null,
                null,
                null,
                null,
                lockedTherapistId,   // برای درمانگر و همکار درمانی قفل می‌شود
                false)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && dialog.CreatedAppointment != null)
            {
                var createdName = dialog.CreatedAppointment.Client?.FullName ?? "مراجع";
                var createdDate = Helpers.PersianCalendarHelper.FormatShortDate(dialog.CreatedAppointment.AppointmentDate);
                var createdTime = Helpers.PersianCalendarHelper.ToPersianDigits(
                    $"{dialog.CreatedAppointment.StartTime.Hours:D2}:{dialog.CreatedAppointment.StartTime.Minutes:D2}");
                ToastService.Success($"نوبت برای «{createdName}» در تاریخ {createdDate} ساعت {createdTime} با موفقیت ثبت شد.");
                await LoadSessionsAsync();
            }
        }

        private void ViewSession_Click(object sender, RoutedEventArgs e)
        {
            // Set Handled so the card's own click doesn't also fire and open the session dialog.
            e.Handled = true;
            Session? sessionToView = null;
            if (sender is Button button)
            {
                sessionToView = button.Tag as Session ?? button.DataContext as Session;
            }
            if (sessionToView != null)
            {
                ShowSessionDetails(sessionToView);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke replaces the timer, so filtering runs once, 300 ms after the last
            // change.
            _searchTimer?.Stop();
            _searchTimer?.Dispose();

            _searchTimer = new System.Timers.Timer(300);
            _searchTimer.Elapsed += (s, e) =>
            {
                // Elapsed fires on a thread-pool thread; the work is marshalled to the dispatcher
                // because ApplyFilters touches controls.
                Dispatcher.InvokeAsync(() => ApplyFilters());
            };
            _searchTimer.AutoReset = false;
            _searchTimer.Start();
        }

        private void ClientFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while LoadFiltersAsync fills the combo boxes before load
            // are skipped; OnLoaded reloads afterwards.
            if (IsLoaded) ApplyFilters();
        }

        private void TherapistFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) ApplyFilters();
        }

        private void StatusFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button == FilterUpcoming) _statusFilter = "upcoming";
                else if (button == FilterCompleted) _statusFilter = "completed";
                else if (button == FilterCancelled) _statusFilter = "cancelled";
                else if (button == FilterNoShow) _statusFilter = "no_show";
                else if (button == FilterAll) _statusFilter = "all";

                MarkActiveStatusButton();
                ApplyFilters();
            }
        }

        private void MarkActiveStatusButton()
        {
            FilterUpcoming.Tag = _statusFilter == "upcoming" ? "active" : null;
            FilterCompleted.Tag = _statusFilter == "completed" ? "active" : null;
            FilterCancelled.Tag = _statusFilter == "cancelled" ? "active" : null;
            FilterNoShow.Tag = _statusFilter == "no_show" ? "active" : null;
            FilterAll.Tag = _statusFilter == "all" ? "active" : null;
        }

        private async Task LoadSessionsAsync()
        {
            // An invalid chosen range stays where DateRange_DateSelected put it: no reload and
            // no query against that combination.
            if (_rangeProblem != null) return;

            // Only the newest reload is allowed to write UI. Two reloads running at the same
            // time (a picker change which fires while another load is in flight) land their
            // writes in arbitrary order and the table shows a mix of two ranges.
            var version = ++_rangeLoadVersion;

            var from = _dateFrom;
            var to = _dateTo;

            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                SessionsList.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Collapsed;

                // The query reaches TriageLookback (365 days) before the range start, so a range
                // starting 1 March also fetches sessions back to about 1 March of the year before;
                // only rows with SessionDate >= from feed the list and statistics, and the older
                // ones are used solely for overdue triage.
                var queryFrom = from - TriageLookback;
                var fetchedSessions = await _sessionService.GetByDateRangeAsync(queryFrom, to);
                // Checked after every await: if a newer reload or an invalid picker change has
                // bumped the version, this load drops its results instead of overwriting the newer
                // state.
                if (version != _rangeLoadVersion) return;
                var allSessions = fetchedSessions
                    .Where(s => s.SessionDate >= from)
                    .ToList();

                // Unresolved session dated before the range must STILL prompt a decision rather
                // than vanish. Kept apart from _allSessions so it does not feed the statistics.
                _overdueSessions = fetchedSessions
                    .Where(s => s.SessionDate < from && !s.IsDeleted && IsUnresolved(s.Status))
                    .ToList();

                // Scheduled/confirmed appointments without an attached session are shown as rows:
                // those in the range as upcoming, older ones as overdue.
                try
                {
                    var upcomingAppointments = await _appointmentService.GetByDateRangeAsync(queryFrom, to);
                    if (version != _rangeLoadVersion) return;
                    // Built from the fetched sessions including the lookback, so an appointment is
                    // hidden as soon as any fetched session points at it, even one dated before
                    // the range.
                    var sessionAppointmentIds = fetchedSessions
                        .Where(s => s.AppointmentId.HasValue)
                        .Select(s => s.AppointmentId!.Value)
                        .ToHashSet();

                    // An appointment becomes a row only while it has no session and is still
                    // scheduled or confirmed; any other status, or a deleted appointment, never
                    // shows as a row.
                    bool UnsessionedUpcoming(Appointment a) =>
                        !a.IsDeleted &&
                        !sessionAppointmentIds.Contains(a.Id) &&
                        (a.Status == "scheduled" || a.Status == "confirmed");

                    _upcomingAppointments = upcomingAppointments.Where(a => a.AppointmentDate >= from && UnsessionedUpcoming(a)).ToList();
                    _overdueAppointments = upcomingAppointments.Where(a => a.AppointmentDate < from && UnsessionedUpcoming(a)).ToList();
                }
                catch (Exception)
                {
                    // A failed appointment query is not fatal: sessions still render, with no
                    // appointment rows and no overdue appointments.
                    if (version != _rangeLoadVersion) return;
                    _upcomingAppointments = new List<Appointment>();
                    _overdueAppointments = new List<Appointment>();
                }

                // Filter by therapist if applicable. A therapist whose account isn't linked to a
                // Therapist profile resolves to no id, so we scope to "none" (an empty list)
                // rather than falling through to the unfiltered page — which would expose every
                // client's sessions and appointments. The LoadFiltersAsync guard skips lookups
                // for the same case.
                if (_isTherapistView && !_currentTherapistId.HasValue)
                {
                    _allSessions = new List<Session>();
                    _upcomingAppointments = new List<Appointment>();
                    _overdueAppointments = new List<Appointment>();
                    _overdueSessions = new List<Session>();
                }
                else if (_isTherapistView)
                {
                    // Therapist sees only their own sessions, for clients who have HAD at least
                    // one of them in the last 2 months.
                    var twoMonthsAgo = Core.Time.ClinicClock.Now.AddMonths(-2);

                    // Activity is computed from in-range sessions only; a client seen solely in
                    // the lookback window and with no upcoming appointment is excluded even if
                    // overdue rows exist for them.
                    var activeClientIds = allSessions
                        .Where(s => s.TherapistId == _currentTherapistId.Value)
                        .GroupBy(s => s.ClientId)
                        .Where(g => g.Max(s => s.SessionDate) >= twoMonthsAgo)
                        .Select(g => g.Key)
                        .ToHashSet();

                    // Also include clients with upcoming appointments with this therapist.
                    var upcomingClientIds = _upcomingAppointments
                        .Where(a => a.TherapistId == _currentTherapistId.Value)
                        .Select(a => a.ClientId)
                        .ToHashSet();
                    activeClientIds.UnionWith(upcomingClientIds);

                    _allSessions = allSessions
                        .Where(s => s.TherapistId == _currentTherapistId.Value &&
                                    activeClientIds.Contains(s.ClientId))
                        .ToList();

                    _upcomingAppointments = _upcomingAppointments
                        .Where(a => a.TherapistId == _currentTherapistId.Value &&
                                   activeClientIds.Contains(a.ClientId))
                        .ToList();

                    _overdueAppointments = _overdueAppointments
                        .Where(a => a.TherapistId == _currentTherapistId.Value &&
                                   activeClientIds.Contains(a.ClientId))
                        .ToList();

                    // Overdue sessions follow the same therapist and client scope.
                    _overdueSessions = _overdueSessions
                        .Where(x => x.TherapistId == _currentTherapistId.Value &&
                                  activeClientIds.Contains(x.ClientId))
                        .ToList();
                }
                else
                {
                    _allSessions = allSessions;
                }

                // Must run after the therapist scoping above, because it reads the scoped lists;
                // ApplyFilters then reads the sets it produces.
                await ComputeUnpaidIndicatorsAsync();

                ApplyFilters();
                UpdateStatistics();
            }
            catch (Exception ex)
            {
                if (version != _rangeLoadVersion) return;
                LoadErrorText.Text = Infrastructure.UserFacingError.Safe(ex, "بارگذاری جلسات انجام نشد. لطفاً دوباره تلاش کنید.");
                LoadErrorBanner.Visibility = Visibility.Visible;
            }
            finally
            {
                // Only the newest load hides the spinner; an older one finishing late would
                // otherwise hide it while the newer one is still loading.
                if (version == _rangeLoadVersion)
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Builds the list rows from in-range sessions, overdue sessions and appointments
        /// without a session (shown as session-shaped rows with a negative Id), applying the
        /// client, therapist, status and search filters.
        /// </summary>
        internal static List<Session> ComposeRows(
            IEnumerable<Session> inRange,
            IEnumerable<Session> overdueSessions,
            IEnumerable<Appointment> upcoming,
            IEnumerable<Appointment> overdueAppointments,
            string statusFilter,
            int? clientId,
            int? therapistId,
            string? search,
            bool includeOverdue,
            DateTime today)
        {
            IEnumerable<Session> Filter(IEnumerable<Session> source)
            {
                if (clientId.HasValue) source = source.Where(x => x.ClientId == clientId.Value);
                if (therapistId.HasValue) source = source.Where(x => x.TherapistId == therapistId.Value);
                return source;
            }

            var sessions = Filter(inRange);
            // Overdue rows ride along only when the caller asks for them.
            var overdueSource = includeOverdue ? Filter(overdueSessions) : Enumerable.Empty<Session>();

            // Overdue appointments follow the same rule as overdue sessions.
            IEnumerable<Appointment> triageAppointments =
                includeOverdue ? upcoming.Concat(overdueAppointments) : upcoming;

            var bookBacks = new List<Session>();
            foreach (var a in triageAppointments)
            {
                if (clientId.HasValue && a.ClientId != clientId.Value) continue;
                if (therapistId.HasValue && a.TherapistId != therapistId.Value) continue;
                // Appointment rows are shaped as sessions with Id = -appointment Id, e.g.
                // appointment 42 becomes row -42. Real session ids are therefore taken to be
                // positive, and every handler tells the two apart by the sign.
                bookBacks.Add(new Session
                {
                    Id = -a.Id,
                    ClientId = a.ClientId,
                    Client = a.Client,
                    TherapistId = a.TherapistId,
                    Therapist = a.Therapist,
                    AppointmentId = a.Id,
                    SessionPackageId = a.SessionPackageId,
                    SessionPackage = a.SessionPackage,
                    // Appointment-first first-session discount snapshot, mirrored as-is.
                    PackageSeq = a.PackageSeq,
                    DiscountAmount = a.DiscountAmount,
                    DiscountBearer = a.DiscountBearer,
                    DiscountPercent = a.DiscountPercent,
                    DiscountReasonCode = a.DiscountReasonCode,
                    SessionDate = a.AppointmentDate,
                    DurationMinutes = a.DurationMinutes,
                    SessionType = "individual",
                    Fee = Math.Max(0, (a.CustomFee ?? a.Therapist?.DefaultSessionFee ?? 0)
                                      - ((a.SessionPackage?.IsPerSession == true) ? a.DiscountAmount : 0m)),
                    Status = "scheduled",
                    SessionNumber = 0,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt,
                    SyncStatus = a.SyncStatus
                });
            }

            IEnumerable<Session> combined;
            if (statusFilter == "upcoming")
            {
                // "Upcoming" means unresolved, not merely dated today-or-later. An unresolved
                // session from an earlier day is still open work and belongs here too.
                combined = sessions.Where(x => IsUnresolved(x.Status))
                             .Concat(overdueSource)
                             .Concat(bookBacks);
            }
            else if (statusFilter == "all")
            {
                combined = sessions.Concat(overdueSource).Concat(bookBacks);
            }
            else
            {
                // Appointment rows always carry status "scheduled", so the completed, cancelled
                // and no_show filters never show them.
                combined = sessions.Concat(overdueSource).Concat(bookBacks).Where(s => s.Status == statusFilter);
            }

            var query = search?.Trim();
            // A search of one character, after trimming, is ignored and the list stays unfiltered.
            if (!string.IsNullOrEmpty(query) && query!.Length >= 2)
            {
                combined = combined.Where(s =>
                    (s.Client?.FullName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (s.MainTopics?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (s.Notes?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    s.SessionNumber.ToString().Contains(query));
            }

            // Unresolved sessions first (oldest due first, so nothing overdue is buried under
            // tomorrow), then resolved newest-first for reference.
            return statusFilter == "upcoming"
                ? combined.OrderByDescending(x => x.SessionDate.Date < today)
                          .ThenBy(x => x.SessionDate)
                          .ToList()
                : combined.OrderByDescending(s => s.SessionDate).ToList();
        }

        /// <summary>
        /// Builds the unpaid indicator sets from whatever is already loaded:
        /// <c>_allSessions</c>, <c>_overdueSessions</c>, <c>_upcomingAppointments</c> and
        /// <c>_overdueAppointments</c>. On failure both sets are reset to empty, so they are
        /// never null.
        /// </summary>
        private async Task ComputeUnpaidIndicatorsAsync()
        {
            try
            {
                var factory = App.Current.GetService<IDbContextFactory<ClinicDbContext>>();
                if (factory == null)
                {
                    _unpaidAppointmentIds = new HashSet<int>();
                    _unpaidSessionIds = new HashSet<int>();
                    return;
                }
                // A short-lived context is created for this lookup only and disposed when the
                // method returns.
                using var db = factory.CreateDbContext();

                var appointments = _upcomingAppointments.Concat(_overdueAppointments).ToList();
                var sessions = _allSessions.Concat(_overdueSessions).ToList();

                var apptIds = await ClinicManager.Services.UnpaidAppointmentEvaluator.LoadUnpaidAppointmentIdsAsync(db, appointments);
                var sessionIds = await ClinicManager.Services.UnpaidAppointmentEvaluator.LoadUnpaidSessionIdsAsync(db, sessions);

                _unpaidAppointmentIds = apptIds;
                _unpaidSessionIds = sessionIds;
            }
            catch
            {
                _unpaidAppointmentIds = new HashSet<int>();
                _unpaidSessionIds = new HashSet<int>();
            }
        }

        private void ApplyFilters()
        {
            // Never render rows while the chosen range is invalid.
            if (_rangeProblem != null) return;

            int? clientId = ClientFilterComboBox.SelectedValue is int id && id > 0 ? id : null;
            int? therapistId = TherapistFilterComboBox.SelectedValue is int tId && tId > 0 ? tId : null;
            // Overdue rows are pulled in with the default range, or when the user asked for
            // them at the banner. Once the user has picked a range, it means "just that range".
            var includeOverdue = !_rangeChosenByUser || _showOverdueOutsideRange;

            var filtered = ComposeRows(_allSessions, _overdueSessions, _upcomingAppointments, _overdueAppointments,
                _statusFilter, clientId, therapistId, SearchBox.Text, includeOverdue, Core.Time.ClinicClock.Today);

            foreach (var item in filtered)
            {
                // Negative rows look up the appointment id (the negated row id), positive rows the
                // session id.
                item.IsUnpaid = item.Id < 0
                    ? _unpaidAppointmentIds.Contains(-item.Id)
                    : _unpaidSessionIds.Contains(item.Id);
            }

            // Count of overdue items hidden by the user-chosen range, shown in the banner.
            var overdueOutsideRange = (_rangeChosenByUser && !_showOverdueOutsideRange)
                ? ComposeRows(
                    new List<Session>(),
                    _overdueSessions,
                    new List<Appointment>(),
                    _overdueAppointments,
                    _statusFilter,
                    clientId,
                    therapistId,
                    SearchBox.Text,
                    includeOverdue: true,
                    Core.Time.ClinicClock.Today).Count
                : 0;
            OverdueOutsideRangeText.Text = overdueOutsideRange > 0
                ? $"{Helpers.PersianCalendarHelper.ToPersianDigits(overdueOutsideRange)} جلسه/نوبت تعیین‌تکلیف‌نشده پیش از این بازه هست."
                : string.Empty;
            OverdueOutsideRangeBar.Visibility = overdueOutsideRange > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (filtered.Count > 0)
            {
                SessionsList.ItemsSource = filtered;
                SessionsList.Visibility = Visibility.Visible;
                EmptyState.Visibility = Visibility.Collapsed;
                return;
            }

            // Two empty states are told apart: "no sessions at all" and "not synced yet".
            // Clinic data lives on the server, so a brand-new install is empty until its first
            // sync.
            var clinicEmpty = _allSessions.Count == 0
                && _upcomingAppointments.Count == 0
                && _overdueSessions.Count == 0
                && _overdueAppointments.Count == 0;
            ApplyEmptyState(IsHydrated() || !clinicEmpty);
            SessionsList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
        }

        private bool IsHydrated()
            => _offlineFirst == null ? true : _offlineFirst.LastSyncTime != null;

        private void ApplyEmptyState(bool hydrated)
        {
            if (!hydrated)
            {
                EmptyStateIcon.Text = "☁\uFE0F";
                EmptyStateTitle.Text = "هنوز همگام‌سازی نشده";
                EmptyStateSubtitle.Text = "اطلاعات کلینیک شما روی سرور است و هنوز دریافت نشده.";
                EmptyStateAddButton.Visibility = Visibility.Collapsed;
                EmptyStateSyncButton.Visibility = _syncService == null ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            EmptyStateIcon.Text = "📋";
            EmptyStateTitle.Text = "هیچ جلسه‌ای یافت نشد";
            EmptyStateSubtitle.Text = "با ثبت اولین جلسه، سوابق درمانی مراجعین را پیگیری کنید";
            EmptyStateAddButton.Visibility = Visibility.Visible;
            EmptyStateSyncButton.Visibility = Visibility.Collapsed;
        }

        private async void EmptyStateSyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (_syncService == null) return;
            try
            {
                EmptyStateSyncButton.IsEnabled = false;
                EmptyStateSubtitle.Text = "در حال دریافت اطلاعات از سرور…";
                await _syncService.SyncAsync();
                await LoadSessionsAsync();
            }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError("خطا در همگام‌سازی: " + Infrastructure.UserFacingError.Safe(ex));
            }
            finally
            {
                EmptyStateSyncButton.IsEnabled = true;
            }
        }

        private void UpdateStatistics()
        {
            var totalSessions = _allSessions.Count;
            var completedSessions = _allSessions.Where(s => s.Status == "completed").ToList();
            // Revenue sums FinalCost of completed in-range sessions, not the Fee shown on rows and
            // not money received.
            var totalRevenue = completedSessions.Sum(s => s.FinalCost);
            var startOfWeek = Core.Helpers.ClinicPeriod.WeekStart(Core.Time.ClinicClock.Today);
            // Counts in-range sessions of any status dated on or after the week start, including
            // future ones.
            var thisWeekSessions = _allSessions.Count(s => s.SessionDate >= startOfWeek);

            StatsRangeText.Text = StatsRangeCaption(_dateFrom, _dateTo);
            TotalSessionsCount.Text = Converters.PersianNumberFormatConverter.Format(totalSessions);
            CompletedSessionsCount.Text = Converters.PersianNumberFormatConverter.Format(completedSessions.Count);
            TotalRevenueText.Text = Converters.PersianNumberFormatConverter.Format(totalRevenue);
            ThisWeekCount.Text = Converters.PersianNumberFormatConverter.Format(thisWeekSessions);
        }

        private async void EditSession_Click(object sender, RoutedEventArgs e)
        {
            // Mark the click handled so the enclosing card doesn't also open the details dialog.
            if (sender is Button) e.Handled = true;
            Session? session = null;
            if (sender is Button button)
            {
                session = button.Tag as Session ?? button.DataContext as Session;
            }

            if (session == null) return;

            // A row backed by an appointment is edited in the appointment dialog.
            if (await TryOpenAppointmentDialogAsync(session, AppointmentDetailDialog.Tab.Details))
                return;

            // Reached for an appointment row only when its appointment could not be loaded.
            if (session.Id < 0)
            {
                var appointmentId = -session.Id;
                if (Views.Shared.MessageDialog.ShowConfirmResult("این نوبت هنوز به جلسه تبدیل نشده است.\nآیا می‌خواهید جلسه جدیدی از این نوبت ایجاد کنید؟", "ایجاد جلسه") != MessageBoxResult.Yes)
                    return;

                try
                {
                    // Create session first
                    var createdSession = new Session
                    {
                        ClientId = session.ClientId,
                        TherapistId = session.TherapistId,
                        AppointmentId = appointmentId,
                        SessionDate = session.SessionDate,
                        DurationMinutes = session.DurationMinutes,
                        SessionType = session.SessionType ?? "individual",
                        Fee = session.Fee,
                        Status = "scheduled"
                    };

                    // The session is created before payments move; if moving fails the session
                    // still exists and the payments stay on the appointment.
                    var created = await _sessionService.CreateAsync(createdSession);

                    // Move payments recorded on the appointment onto the new session
                    try
                    {
                        var paymentService = App.Current.GetService<IPaymentService>();
                        var payments = (await paymentService.GetByClientAsync(session.ClientId))
                            .Where(p => !p.IsDeleted && (p.SessionId == null && p.AppointmentId == appointmentId))
                            .ToList();

                        foreach (var p in payments)
                        {
                            p.SessionId = created.Id;
                            await paymentService.UpdateAsync(p);
                        }
                    }
                    catch
                    {
                        // Ignore payment update failures — session was created successfully for the appointment
                    }

                    session = created;
                }
                catch (Exception ex)
                {
                    Views.Shared.MessageDialog.ShowError("خطا در ایجاد جلسه: " + Infrastructure.UserFacingError.Safe(ex));
                    return;
                }
            }

            var dialog = new SessionFormDialog(_sessionService, _clientService, session)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                await LoadSessionsAsync();
            }
        }

        private async void DeleteSession_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Session? session = null;
            if (sender is Button button)
            {
                session = button.Tag as Session ?? button.DataContext as Session;
            }

            if (session == null) return;

            // An appointment row is NOT a session. Appointments are removed inside their own
            // dialog.
            if (session.Id < 0)
            {
                if (!await TryOpenAppointmentDialogAsync(session, AppointmentDetailDialog.Tab.Status))
                    ToastService.Info("این نوبت یافت نشد. صفحه را تازه کنید و دوباره تلاش کنید.");
                return;
            }

            var role = _authService.GetCurrentUser()?.Role ?? string.Empty;
            if (!ClinicManager.Core.Models.RoleAccess.CanDeleteSession(role))
            {
                ToastService.Info("حذف جلسه در اختیار مدیر و مسئول پذیرش است.");
                return;
            }

            // Deleting a session with linked payments removes them too; the confirmation names
            // what will go so that it is never a surprise.
            SessionLinkedMoney money;
            // The linked money is read before the confirmation so the dialog can name the payment
            // and refund totals.
            try { money = await _sessionService.GetLinkedMoneyAsync(session.Id); }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError("خطا در بررسی پرداخت‌های جلسه: " + Infrastructure.UserFacingError.Safe(ex));
                return;
            }

            var confirmed = Views.Shared.MessageDialog.ShowConfirm(
                DeleteConfirmationText(session, money),
                money.Any ? "حذف جلسه و پرداخت‌هایش" : "تأیید حذف",
                money.Any ? "حذف جلسه و پرداخت‌ها" : "حذف جلسه");
            if (!confirmed)
                return;

            try
            {
                // The second argument is true only when linked money exists, matching what the
                // confirmation told the user.
                await _sessionService.DeleteAsync(session.Id, money.Any);
                await LoadSessionsAsync();
                ToastService.Success(
                    money.Any ? "جلسه و پرداخت‌هایش حذف شد؛ درآمد به‌روز شد." : "جلسه با موفقیت حذف شد.");
            }
            catch (InvalidOperationException ex)
            {
                ToastService.Warning(ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                ToastService.Info("حذف جلسه در اختیار مدیر و مسئول پذیرش است.");
            }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError("خطا در حذف جلسه: " + Infrastructure.UserFacingError.Safe(ex));
            }
        }

        /// <summary>
        /// متن تأیید حذف جلسه: بدون پرداخت، فقط پرسش حذف؛ با پرداخت، مجموع مبالغ هم در متن
        /// نمایش داده می‌شود تا اپراتور بداند با حذف جلسه چه چیزی هم حذف می‌شود.
        /// </summary>
        public static string DeleteConfirmationText(Session session, SessionLinkedMoney money)
        {
            var name = session.Client?.FullName;
            var head = string.IsNullOrWhiteSpace(name)
                ? "جلسه شماره " + Helpers.PersianCalendarHelper.ToPersianDigits(session.SessionNumber.ToString()) + " حذف شود؟"
                : $"جلسه شماره {Helpers.PersianCalendarHelper.ToPersianDigits(session.SessionNumber.ToString())} برای «{name}» حذف شود؟";

            if (!money.Any)
                return head + "\n\nاین کار قابل بازگشت نیست.";

            var lines = new List<string> { head, "" };
            if (money.PaymentCount > 0)
                lines.Add($"این جلسه {Helpers.PersianCalendarHelper.ToPersianDigits(money.PaymentCount.ToString())} پرداخت به مبلغ {Helpers.PersianCalendarHelper.ToPersianDigits(money.PaymentTotal.ToString("N0"))} تومان دارد.");
            if (money.RefundCount > 0)
                lines.Add($"و {Helpers.PersianCalendarHelper.ToPersianDigits(money.RefundCount.ToString())} عودت وجه به مبلغ {Helpers.PersianCalendarHelper.ToPersianDigits(money.RefundTotal.ToString("N0"))} تومان.");
            lines.Add("با حذف جلسه، این مبالغ هم باطل می‌شوند و دیگر در درآمد و سهم درمانگر حساب نمی‌شوند.");
            lines.Add("");
            lines.Add("این حذف در «فعالیت‌ها» ثبت می‌شود و قابل بازگشت نیست.");
            return string.Join("\n", lines);
        }

        private void SessionCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignore mouse-downs that came from a button inside the card.
            if (Helpers.ClickTargets.CameFromButton(e.OriginalSource, sender as DependencyObject)) return;

            if (sender is Border border && border.Tag is Session session)
            {
                ShowSessionDetails(session);
            }
        }

        /// <summary>
        /// اگر ردیف به یک نوبت منبع اشاره دارد، پنجره همان نوبت (با تب درخواست‌شده) باز می‌شود و
        /// true برمی‌گردد؛ در غیر این صورت false تا پنجره‌های جلسه استفاده شوند.
        /// </summary>
        private async Task<bool> TryOpenAppointmentDialogAsync(
            Session session,
            AppointmentDetailDialog.Tab initialTab = AppointmentDetailDialog.Tab.Details)
        {
            if (session.AppointmentId == null)
            {
                return false;
            }

            // Appointment row: resolve by the appointment's own id.
            var stagingRow = session.Id < 0;
            Appointment? appointment;
            try
            {
                appointment = await _appointmentService.GetByIdIncludeDeletedAsync(
                    stagingRow ? -session.Id : session.AppointmentId.Value);
            }
            catch
            {
                appointment = null;
            }

            if (appointment == null)
            {
                return false;
            }

            var dialog = new AppointmentDetailDialog(appointment, initialTab) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
            // The list is reloaded after the dialog closes whether or not anything changed there.
            await LoadSessionsAsync();
            return true;
        }

        private async void ShowSessionDetails(Session session)
        {
            if (await TryOpenAppointmentDialogAsync(session))
            {
                return;
            }

            var dialog = new SessionDetailDialog(session) { Owner = Window.GetWindow(this) };
            var accepted = dialog.ShowDialog() == true;
            if (accepted && dialog.ActionTaken == "edit")
            {
                // When dialog indicates edit, open edit through the same handler
                var btn = new Button { Tag = session };
                EditSession_Click(btn, new RoutedEventArgs());
            }
            else if (accepted && dialog.ActionTaken == "complete")
            {
                await CompleteSession(session);
            }
            else if (accepted && dialog.ActionTaken == "delete")
            {
                var btn = new Button { Tag = session };
                DeleteSession_Click(btn, new RoutedEventArgs());
            }
            else if (accepted && dialog.ActionTaken == "cancel")
            {
                CancelSession(session);
            }
            else if (dialog.DataChanged)
            {
                await LoadSessionsAsync();
            }
        }

        /// <summary>
        /// Completes a session. Appointment-backed rows (negative Id) are first materialised
        /// into a completed session.
        /// </summary>
        private async Task CompleteSession(Session session)
        {
            // Rows here arrive from the details dialog only when no appointment dialog opened, so
            // a negative id means its appointment could not be loaded.
            if (session.Id < 0)
            {
                try
                {
                    var appointmentId = -session.Id;
                    var newSession = new Session
                    {
                        ClientId = session.ClientId,
                        TherapistId = session.TherapistId,
                        AppointmentId = appointmentId,
                        SessionDate = session.SessionDate,
                        DurationMinutes = session.DurationMinutes,
                        SessionType = session.SessionType ?? "individual",
                        Fee = session.Fee,
                        Status = "completed",
                    };
                    var created = await _sessionService.CreateAsync(newSession);

                    // Move payments recorded on the appointment onto the new session.
                    try
                    {
                        var paymentService = App.Current.GetService<IPaymentService>();
                        var payments = (await paymentService.GetByClientAsync(session.ClientId))
                            .Where(p => !p.IsDeleted && (p.SessionId == null && p.AppointmentId == appointmentId))
                            .ToList();
                        foreach (var p in payments)
                        {
                            p.SessionId = created.Id;
                            await paymentService.UpdateAsync(p);
                        }
                    }
                    catch { }

                    await LoadSessionsAsync();
                    // Offered only after the reload, so the list already shows the completed
                    // session when the payment dialog opens.
                    await OfferPaymentAfterCompleteAsync(session.ClientId);
                }
                catch (Exception ex)
                {
                    Views.Shared.MessageDialog.ShowError("خطا در تکمیل جلسه: " + Infrastructure.UserFacingError.Safe(ex));
                }
                return;
            }

            try
            {
                await _sessionService.CompleteAsync(session.Id);
                await LoadSessionsAsync();
                await OfferPaymentAfterCompleteAsync(session.ClientId);
            }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError("خطا در تکمیل جلسه: " + Infrastructure.UserFacingError.Safe(ex));
            }
        }

        private async Task OfferPaymentAfterCompleteAsync(int clientId)
        {
            ToastService.Success("جلسه با موفقیت ثبت شد.\nحالا می‌توانید پرداخت را وارد کنید.");
            try
            {
                var client = await _clientService.GetByIdAsync(clientId);
                if (client == null) return;
                var dialog = new Payments.AdvancedPaymentDialog(client)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
            catch (Exception)
            {
                // ignore to avoid blocking the flow after session complete
            }
        }

        private async void CancelSession(Session session)
        {
            // An appointment row is not a session; appointments are cancelled from the calendar.
            if (session.Id < 0)
            {
                ToastService.Info("این نوبت هنوز به جلسه تبدیل نشده است.\nبرای لغو نوبت، از بخش تقویم اقدام کنید.");
                return;
            }

            try
            {
                var policyService = App.Current.GetService<ICancellationPolicyService>();
                var refundService = App.Current.GetService<IRefundService>();
                var packageService = App.Current.GetService<ISessionPackageService>();
                var dialog = new SessionCancellationDialog(_sessionService, policyService, refundService, packageService, session)
                {
                    Owner = Window.GetWindow(this),
                };

                if (dialog.ShowDialog() == true && dialog.WasCancelled)
                {
                    await LoadSessionsAsync();
                    var msg = "جلسه با موفقیت لغو شد.";
                    if (dialog.CreatedRefund != null)
                    {
                        msg += $"\n\nمبلغ قابل استرداد: {dialog.CreatedRefund.RefundAmount:N0} تومان";
                        if (dialog.CreatedRefund.PenaltyAmount > 0)
                            msg += $"\nجریمه کسر شده: {dialog.CreatedRefund.PenaltyAmount:N0} تومان";
                    }
                    ToastService.Info(msg);
                }
            }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError("خطا در لغو جلسه: " + Infrastructure.UserFacingError.Safe(ex));
            }
        }

        public async Task RefreshAsync()
        {
            // Errors are swallowed; LoadSessionsAsync reports its own load failures in the banner.
            try { await LoadSessionsAsync(); } catch { }
        }
    }
}
