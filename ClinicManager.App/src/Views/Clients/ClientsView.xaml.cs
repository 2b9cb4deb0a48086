/*
 * Code-behind for the clients page: it loads clients through the client service, shows totals, a
 * list, an empty state or an error banner, and opens dialogs to add, edit, delete, book, view
 * history or sell packages. RoleAccess decides visibility flags once on load, and most action
 * handlers check the role again at click time. Roles that cannot view all clients get only the
 * clients for their linked therapist id, and that loaded set also limits their search hits and
 * clinical-file access. Other roles get 100 rows, or up to 5000 after choosing to show all, plus
 * server-side totals. Client change events, the sync button, saves, deletes and page refresh all
 * lead back into LoadClientsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Appointments;
using ClinicManager.App.Views.Payments;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Views.Clients
{
    public partial class ClientsView : Page, ClinicManager.App.Infrastructure.IRefreshableView
    {
        /// <summary>
        /// Resolved from the application container in the constructor. The auth service is asked
        /// for the current user inside each handler, so permission checks use whoever is signed in
        /// at click time.
        /// </summary>
        private readonly IClientService _clientService;
        private readonly IAuthService _authService;
        
        /// <summary>
        /// Offline-first read facade. Used here only for the first-run signal
        /// (<c>LastSyncTime</c>) so an empty client page on a never-synced install can
        /// offer a pull instead of a misleading "no clients". It never gates or
        /// overrides the counts/lists actually shown.
        /// </summary>
        private readonly IOfflineFirstService? _offlineFirst;
        /// <summary>
        /// Optional. When it is null, the never-synced empty state shows no pull button and the
        /// sync click handler returns immediately.
        /// </summary>
        private readonly ISyncService? _syncService;

        // Role-dependent permissions (hide actions the user may not perform)
        public bool CanEditClients { get; private set; }
        /// <summary>
        /// Like CanEditClients, these flags are assigned only in ConfigureUIForRole and stay false
        /// if no user was signed in when the page loaded.
        /// </summary>
        public bool CanDeleteClients { get; private set; }
        public bool CanBookAppointments { get; private set; }
        /// <summary>
        /// True only if the role may create appointments and at least one active, non-deleted
        /// clinic service existed when the page loaded.
        /// </summary>
        public bool CanBookServices { get; private set; }
        public bool CanManagePackages { get; private set; }
        public bool CanSeeClientPhoneColumn { get; private set; }
        
        /// <summary>
        /// The working set. In therapist view it is that therapist's whole caseload; otherwise it
        /// is the rows from GetAllAsync(0, limit). An empty search restores it, and
        /// therapist-scoped checks use it as the allowed set.
        /// </summary>
        private List<Client> _allClients = new();
        private readonly IEventAggregator? _eventAggregator;
        private IDisposable? _eventSubscription;
        /// <summary>
        /// Example: a clinic with 340 clients first loads 100. After Show All it loads up to 5000,
        /// which here is all 340.
        /// </summary>
        private const int InitialPageSize = 100;
        private const int ShowAllLimit = 5000;
        /// <summary>
        /// Once set by ShowAll_Click it is never cleared, so every later reload on this page uses
        /// ShowAllLimit.
        /// </summary>
        private bool _showingAll;
        /// <summary>
        /// Server totals, filled only outside therapist view. While they are 0, UpdateStats counts
        /// the loaded list instead.
        /// </summary>
        private int _totalClientCount;
        private int _totalActiveClientCount;
        /// <summary>
        /// Debounce timer that SearchBox_TextChanged replaces on each keystroke.
        /// </summary>
        private System.Timers.Timer? _searchTimer;
        /// <summary>
        /// Set in ConfigureUIForRole. It must be set before the first load because it picks both
        /// the query and the access rules.
        /// </summary>
        private bool _isTherapistView;
        private bool _hasActiveServices;

        public ClientsView()
        {
            InitializeComponent();
            _clientService = App.Current.GetService<IClientService>();
            _authService = App.Current.GetService<IAuthService>();
            _offlineFirst = App.Current.GetService<IOfflineFirstService>();
            _syncService = App.Current.GetService<ISyncService>();
            _eventAggregator = App.Current.GetService<IEventAggregator>();
            // The handle is kept so OnUnloaded can dispose it; after that, client change events no
            // longer reload this page.
            _eventSubscription = _eventAggregator?.Subscribe(
                DataEntityType.Client, OnDataChanged);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _eventSubscription?.Dispose();
            _searchTimer?.Dispose();
        }

        /// <summary>
        /// LoadClientsAsync catches its own exceptions and shows the banner, so nothing escapes
        /// this async void handler.
        /// </summary>
        private async void OnDataChanged(DataChangedEvent dataEvent)
        {
            // Marshal the reload onto the UI thread without blocking the caller.
            await Dispatcher.InvokeAsync(async () => await LoadClientsAsync());
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order matters: ConfigureUIForRole sets _isTherapistView, which LoadClientsAsync
            // reads. Loading first would run the all-clients query for every role.
            ConfigureUIForRole();
            await LoadClientsAsync();
        }

        /// <summary>
        /// Configure role-dependent UI visibility.
        /// Per-action permission grants come from the central <see cref="RoleAccess"/>.
        /// </summary>
        private void ConfigureUIForRole()
        {
            var user = _authService.GetCurrentUser();
            // With no signed-in user every flag keeps its default of false, _isTherapistView stays
            // false, and the add button keeps its XAML visibility.
            if (user == null) return;
            
            AddClientButton.Visibility = RoleAccess.CanCreateClient(user.Role)
                ? Visibility.Visible
                : Visibility.Collapsed;

            CanEditClients = RoleAccess.CanEditClient(user.Role);
            CanDeleteClients = RoleAccess.CanDeleteClient(user.Role);
            CanBookAppointments = RoleAccess.CanCreateAppointment(user.Role);

            // Synchronous database probe on the UI thread. Any failure counts as "no active
            // services", which hides service booking instead of stopping the page from loading.
            try
            {
                using var db = App.Current.GetService<IDbContextFactory<ClinicManager.Data.ClinicDbContext>>().CreateDbContext();
                _hasActiveServices = db.ClinicServices.AsNoTracking().Any(s => s.IsActive && !s.IsDeleted);
            }
            catch
            {
                _hasActiveServices = false;
            }

            CanBookServices = CanBookAppointments && _hasActiveServices;
            // Package management and the phone column both depend on role checks only; the phone
            // column also includes the technical manager role.
            CanManagePackages = RoleAccess.IsManagerRole(user.Role) || RoleAccess.IsReceptionRole(user.Role);
            CanSeeClientPhoneColumn = RoleAccess.IsManagerRole(user.Role)
                || RoleAccess.IsReceptionRole(user.Role)
                || RoleAccess.IsTechnicalManagerRole(user.Role);

            // Any role that RoleAccess does not allow to see all clients is treated as
            // therapist-scoped.
            _isTherapistView = !RoleAccess.CanViewAllClients(user.Role);
        }

        /// <summary>
        /// Chooses the data source by role, refreshes the stat tiles, then shows either the list or
        /// the empty state. The loading panel is hidden on every path, and any exception becomes a
        /// banner. Load, data events, sync, add, edit, delete, Show All and RefreshAsync all call
        /// it.
        /// </summary>
        private async Task LoadClientsAsync()
        {
            // Reset the error banner; any handled failure below sets it visible.
            LoadErrorBanner.Visibility = Visibility.Collapsed;
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ClientsList.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Collapsed;

                var user = _authService.GetCurrentUser();
                if (_isTherapistView)
                {
                    // The user's RefId serves as the therapist id. Without one, nothing is queried
                    // and the list is cleared, so the stats show 0.
                    var therapistId = user?.RefId;
                    if (!therapistId.HasValue)
                    {
                        _allClients = new List<Client>();
                        // An explicit banner rather than the empty state: the account is
                        // not linked to a therapist record.
                        LoadErrorText.Text = "حساب کاربری شما به هیچ پرونده درمانگری متصل نیست، بنابراین پرونده هیچ مراجعی نمایش داده نمی‌شود. لطفاً از مدیر کلینیک بخواهید حساب شما را به رکورد درمانگر متصل کند.";
                        LoadErrorBanner.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // No totals are fetched here, so _totalClientCount and
                        // _totalActiveClientCount keep their earlier values, normally 0.
                        _allClients = await _clientService.GetByTherapistAsync(therapistId.Value);
                    }
                }
                else
                {
                    // Example: with _showingAll false this requests rows 0 to 100; after Show All
                    // it requests up to 5000.
                    var limit = _showingAll ? ShowAllLimit : InitialPageSize;
                    _allClients = await _clientService.GetAllAsync(0, limit);
                    // The list and both totals are separate awaited calls. The totals describe the
                    // whole table, so they can exceed the loaded list.
                    _totalClientCount = await _clientService.GetCountAsync();
                    _totalActiveClientCount = await _clientService.GetActiveCountAsync();
                }
                
                // Runs before the empty check, so the tiles update even when nothing loaded.
                UpdateStats();

                if (_allClients.Count > 0)
                {
                    ClientsList.ItemsSource = _allClients;
                    ClientsList.Visibility = Visibility.Visible;
                    EmptyState.Visibility = Visibility.Collapsed;
                    // The Show All hint is recomputed only when rows exist; in the empty branch it
                    // keeps its previous visibility.
                    UpdateShowAllPanel();
                }
                else
                {
                    // Distinguish "never synced" (first run) from "synced but there
                    // really are no clients".
                    ApplyEmptyState(IsHydrated());
                    EmptyState.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Surface a banner instead of letting the fault escape the void handler.
                LoadErrorText.Text = UserFacingError.Safe(ex, "بارگذاری فهرست مراجعین انجام نشد. لطفاً دوباره تلاش کنید.");
                LoadErrorBanner.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs after both success and the caught failure, including the unlinked-therapist
                // branch.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateStats()
        {
            // Example: totals of 340 with 100 loaded show 340; in therapist view the totals are 0,
            // so a caseload of 12 shows 12. The active tile falls back the same way, counting
            // IsActive in the loaded list.
            TotalClientsCount.Text = (_totalClientCount > 0 ? _totalClientCount : _allClients.Count).ToString();
            ActiveClientsCount.Text = (_totalActiveClientCount > 0 ? _totalActiveClientCount : _allClients.Count(c => c.IsActive)).ToString();
        }

        /// <summary>
        /// True once this install has completed at least one sync cycle, i.e. local data
        /// reflects the server and an <b>empty</b> list is therefore genuine.
        /// Without an offline-first service the list is always treated as genuine.
        /// </summary>
        private bool IsHydrated()
        {
            // A null LastSyncTime means no sync cycle has finished yet, so an empty list may only
            // mean data has not been pulled.
            if (_offlineFirst != null) return _offlineFirst.LastSyncTime.HasValue;
            return true;
        }

        /// <summary>
        /// Swap the copy of the empty-state block between "first run / never synced"
        /// and a genuine empty list, and reveal the pull button only in the former case.
        /// </summary>
        private void ApplyEmptyState(bool hydrated)
        {
            // The hydrated case means a real empty list, with no pull button. The other case
            // offers a pull, but only if a sync service exists.
            if (hydrated)
            {
                EmptyStateIcon.Text = "👥";
                EmptyStateTitle.Text = "هیچ مراجعی یافت نشد";
                EmptyStateSubtitle.Text = "برای شروع، یک مراجع جدید ثبت کنید";
                EmptyStateSyncButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyStateIcon.Text = "☁️";
                EmptyStateTitle.Text = "هنوز همگام‌سازی نشده";
                EmptyStateSubtitle.Text = "اطلاعات کلینیک شما روی سرور است و هنوز دریافت نشده.";
                EmptyStateSyncButton.Visibility = _syncService != null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Primary action from the never-synced first-run surface.</summary>
        private async void EmptyStateSyncButton_Click(object sender, RoutedEventArgs e)
        {
            // The null check repeats the visibility rule in ApplyEmptyState, for the case where
            // the button is reached anyway.
            if (_syncService == null) return;
            try
            {
                // Disabled for the whole sync and reload so a second click cannot start a parallel
                // sync; the finally block re-enables it even after an error.
                EmptyStateSyncButton.IsEnabled = false;
                EmptyStateSubtitle.Text = "در حال دریافت اطلاعات از سرور…";
                await _syncService.SyncAsync();
                // Reloads after the pull so the list replaces the first-run state. If clients now
                // exist, LoadClientsAsync hides the empty state.
                await LoadClientsAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("خطا در همگام‌سازی: " + ex.Message);
            }
            finally
            {
                EmptyStateSyncButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each keystroke stops the pending timer and starts a fresh 300 ms one, so only the last
        /// keystroke's timer runs a search.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce 300ms.
            _searchTimer?.Stop();
            _searchTimer = new System.Timers.Timer(300);
            _searchTimer.Elapsed += async (s, args) =>
            {
                // System.Timers.Timer repeats by default, so it is stopped on its first tick. The
                // tick runs on a pool thread, which is why the search goes through the Dispatcher.
                _searchTimer?.Stop();
                await Dispatcher.InvokeAsync(async () => await SearchClientsAsync());
            };
            _searchTimer.Start();
        }

        /// <summary>
        /// An empty query restores the working set. Queries of one character leave the current
        /// results alone. Longer queries use the server search, or a local filter if that call
        /// throws.
        /// </summary>
        private async Task SearchClientsAsync()
        {
            var query = SearchBox.Text.Trim();

            if (string.IsNullOrEmpty(query))
            {
                ClientsList.ItemsSource = _allClients;
                // The empty-state copy is refreshed before being shown, so a never-synced install
                // still offers the pull after a search is cleared.
                ClientsList.Visibility = _allClients.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (_allClients.Count == 0)
                    ApplyEmptyState(IsHydrated());
                EmptyState.Visibility = _allClients.Count > 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                UpdateShowAllPanel();
                return;
            }

            // Any non-empty query hides the Show All hint, because search results are not a page
            // of the working set.
            ShowAllPanel.Visibility = Visibility.Collapsed;

            // Wait for at least two characters before searching.
            if (query.Length < 2) return;

            // Search server-side rather than filtering the local pool, which holds
            // only a limited working set.
            try
            {
                // Asks the server for at most 50 matches.
                var results = await _clientService.SearchAsync(query, 50);
                if (_isTherapistView)
                {
                    // A therapist may only see their own clients. The local pool holds
                    // only this therapist's clients, so restrict the hits to it.
                    var therapistClientIds = _allClients.Select(c => c.Id).ToHashSet();
                    // Example: if 50 hits come back and 3 of them are in this therapist's
                    // caseload, only those 3 are shown.
                    results = results.Where(c => therapistClientIds.Contains(c.Id)).ToList();
                }
                ClientsList.ItemsSource = results;
                if (results.Count == 0)
                {
                    // Forced to the hydrated copy: no matches for a search is a genuine empty
                    // result, so no pull button is offered.
                    ApplyEmptyState(hydrated: true);
                    EmptyState.Visibility = Visibility.Visible;
                    ClientsList.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyState.Visibility = Visibility.Collapsed;
                    ClientsList.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Fallback when the server search throws: a local match over the working set. The
                // name match ignores case; phone, national id and file number are plain substring
                // matches. A null national id or file number counts as no match.
                var filtered = _allClients.Where(c =>
                    c.FullName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    c.Phone.Contains(query) ||
                    (c.NationalId?.Contains(query) ?? false) ||
                    (c.FileNumber?.Contains(query) ?? false)).ToList();
                ClientsList.ItemsSource = filtered;
                ClientsList.Visibility = filtered.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (filtered.Count == 0)
                    ApplyEmptyState(hydrated: true);
                EmptyState.Visibility = filtered.Count > 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        private void AddClient_Click(object sender, RoutedEventArgs e)
        {
            // No role check is made here; the add button's visibility from ConfigureUIForRole is
            // the only gate.
            var dialog = new ClientFormDialog(_clientService)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true && dialog.SavedClient != null)
            {
                // The reload is started but not awaited, so the toast appears at once.
                // LoadClientsAsync reports its own errors through the banner.
                _ = LoadClientsAsync();
                ToastService.Success($"مراجع «{dialog.SavedClient.FullName}» با موفقیت ثبت شد.");
            }
        }

        private void EditClient_Click(object sender, RoutedEventArgs e)
        {
            // Check the permission up front as well as hiding the button.
            if (_authService.GetCurrentUser() is not { } user
                || !RoleAccess.CanEditClient(user.Role))
            {
                ToastService.Warning("شما دسترسی به ویرایش مراجع ندارید.");
                return;
            }

            // Resolve the row from the clicked button: Tag first, then DataContext.
            Client? client = null;
            if (sender is Button btn)
            {
                // The row's Client is taken from the button's Tag first, then its DataContext. If
                // neither is a Client, the handler returns silently.
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            var dialog = new ClientFormDialog(_clientService, client)
            {
                Owner = Window.GetWindow(this)
            };
            // Any positive dialog result triggers a reload, whether or not the client actually
            // changed.
            if (dialog.ShowDialog() == true)
            {
                _ = LoadClientsAsync();
            }
        }

        /// <summary>
        /// Booking does not reload the client list; only a created appointment produces the success
        /// toast.
        /// </summary>
        private void NewAppointment_Click(object sender, RoutedEventArgs e)
        {
            if (_authService.GetCurrentUser() is not { } apptUser
                || !RoleAccess.CanCreateAppointment(apptUser.Role))
            {
                ToastService.Warning("شما دسترسی به ایجاد نوبت جدید ندارید.");
                return;
            }

            Client? client = null;
            if (sender is Button btn)
            {
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            var appointmentService = App.Current.GetService<IAppointmentService>();
            var roomService = App.Current.GetService<IRoomService>();
            var clinicService = App.Current.GetService<IClinicService>();

            // Services are resolved at click time and passed to the dialog along with the chosen
            // client.
            var dialog = new NewAppointmentDialog(appointmentService, _clientService, roomService, clinicService, client)
            {
                Owner = Window.GetWindow(this)
            };
            var dialogResult = dialog.ShowDialog();
            if (dialogResult == true && dialog.CreatedAppointment != null)
            {
                ToastService.Success($"نوبت جدید برای {client.FullName} ثبت شد.");
            }
        }

        private void NewServiceAppointment_Click(object sender, RoutedEventArgs e)
        {
            // Only the appointment permission is checked here. The active-services condition in
            // CanBookServices affects only the button's visibility.
            if (_authService.GetCurrentUser() is not { } appointmentUser
                || !RoleAccess.CanCreateAppointment(appointmentUser.Role))
            {
                ToastService.Warning("شما دسترسی به ایجاد نوبت جدید ندارید.");
                return;
            }

            Client? client = null;
            if (sender is Button btn)
            {
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            var appointmentService = App.Current.GetService<IAppointmentService>();
            var roomService = App.Current.GetService<IRoomService>();
            var clinicService = App.Current.GetService<IClinicService>();

            // Same dialog as NewAppointment_Click, opened in service mode.
            var dialog = new NewAppointmentDialog(appointmentService, _clientService, roomService, clinicService, client, isServiceMode: true)
            {
                Owner = Window.GetWindow(this)
            };
            var dialogResult = dialog.ShowDialog();
            if (dialogResult == true && dialog.CreatedAppointment != null)
            {
                ToastService.Success($"جلسه خدمت برای {client.FullName} با موفقیت ثبت شد.");
            }
        }

        /// <summary>
        /// Non-therapist roles pass whenever a user is signed in. Therapist roles pass only if the
        /// client is in the loaded caseload. Example: a client with an empty LocalId and Id 42
        /// matches only by Id 42; with both empty and 0, it never matches.
        /// </summary>
        private bool CanOpenClinicalFile(Client client)
        {
            if (_authService.GetCurrentUser() is null)
                return false;
            if (!_isTherapistView)
                return true;

            // A therapist only sees clients in their own caseload (_allClients is
            // already that therapist-filtered set), so a membership check is the
            // local access test.
            return _allClients.Any(c =>
                (client.LocalId != Guid.Empty && c.LocalId == client.LocalId) ||
                (client.Id != 0 && c.Id == client.Id));
        }

        /// <summary>
        /// Shared denial toast for the card click and the history button.
        /// </summary>
        private void ShowClinicalFileDenied()
            => ToastService.Warning("شما فقط به پرونده مراجعینی دسترسی دارید که با شما جلسه یا نوبت داشته‌اند.");

        /// <summary>
        /// Users who may edit clients open the edit dialog from the card and return, so they never
        /// get the history view this way. Everyone else goes through CanOpenClinicalFile before
        /// seeing history.
        /// </summary>
        private void ClientCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Client comes only from the Border's Tag; clicks on anything else are
            // ignored.
            if (sender is not Border border || border.Tag is not Client client)
                return;

            var user = _authService.GetCurrentUser();
            if (user is not null && RoleAccess.CanEditClient(user.Role))
            {
                // Users who may edit clients open the edit dialog from the card.
                var dialog = new ClientFormDialog(_clientService, client)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dialog.ShowDialog() == true)
                {
                    _ = LoadClientsAsync();
                }
                return;
            }

            if (!CanOpenClinicalFile(client))
            {
                ShowClinicalFileDenied();
                return;
            }

            var historyDialog = new ClientHistoryDialog(client)
            {
                Owner = Window.GetWindow(this)
            };
            // History is read-only here, so the list is not reloaded afterwards.
            historyDialog.ShowDialog();
        }

        private void ClientHistory_Click(object sender, RoutedEventArgs e)
        {
            Client? client = null;
            if (sender is Button btn)
            {
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            // History needs no edit permission, only the caseload check, which non-therapist roles
            // always pass.
            if (!CanOpenClinicalFile(client))
            {
                ShowClinicalFileDenied();
                return;
            }

            var dialog = new ClientHistoryDialog(client)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        private void ClientPackages_Click(object sender, RoutedEventArgs e)
        {
            // Same manager-or-reception rule that sets CanManagePackages, checked again at click
            // time.
            if (_authService.GetCurrentUser() is not { } user
                || (!RoleAccess.IsManagerRole(user.Role) && !RoleAccess.IsReceptionRole(user.Role)))
            {
                ToastService.Warning("شما دسترسی به پکیج جلسات ندارید.");
                return;
            }

            Client? client = null;
            if (sender is Button btn)
            {
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            // Resolved as a concrete service type, not an interface, and passed to the sale dialog
            // with the client.
            var packagePlanService = App.Current.GetService<ClinicManager.Services.PackagePlanService>();

            var dialog = new ClinicManager.App.Views.Payments.PackageSaleDialog(packagePlanService, client)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Checks permission, finds the client, counts its pending appointments for the warning,
        /// asks for confirmation, deletes, then awaits the reload before showing the success toast.
        /// </summary>
        private async void DeleteClient_Click(object sender, RoutedEventArgs e)
        {
            var user = _authService.GetCurrentUser();
            if (user is null || !RoleAccess.CanDeleteClient(user.Role))
            {
                ToastService.Warning("شما دسترسی به حذف مراجع ندارید.");
                return;
            }

            Client? client = null;
            if (sender is Button btn)
            {
                client = btn.Tag as Client ?? btn.DataContext as Client;
            }
            if (client == null) return;

            // A failed count returns 0, so the prompt then says the client has no pending
            // appointments.
            var futureAppts = await CountUpcomingAppointmentsAsync(client.Id);
            var extra = futureAppts > 0
                ? $"{PersianCalendarHelper.ToPersianDigits(futureAppts.ToString())} نوبت برگزارنشده این مراجع هم حذف می شود.\n" +
                  "اگر نوبت متعلق به مراجع دیگری است، به جای حذف از «اصلاح مراجع این جلسه» استفاده کنید."
                : "این مراجع نوبت برگزارنشده ای ندارد.";
            // Any answer other than Yes, including closing the dialog, cancels the delete.
            if (MessageDialog.ShowConfirmResult(
                    $"مراجع «{client.ListLabel}» حذف شود؟\n\n{extra}",
                    "حذف مراجع") != MessageBoxResult.Yes)
                return;

            try
            {
                // A false result means the service did not delete; an exception shows its raw
                // message in an error dialog.
                var ok = await _clientService.DeleteAsync(client.Id);
                if (ok)
                {
                    await LoadClientsAsync();
                    ToastService.Success("مراجع حذف شد.");
                }
                else
                {
                    MessageDialog.ShowError("حذف مراجع انجام نشد.");
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError(ex.Message, "خطا در حذف مراجع");
            }
        }

        /// <summary>
        /// Counts the client's non-deleted appointments dated today or later that are not
        /// completed, cancelled or no-show. Example: a scheduled appointment today counts, a
        /// cancelled one tomorrow does not, and any appointment yesterday does not. Any failure
        /// returns 0.
        /// </summary>
        private async Task<int> CountUpcomingAppointmentsAsync(int clientId)
        {
            try
            {
                var appointmentService = App.Current.GetService<IAppointmentService>();
                var appointments = await appointmentService.GetByClientAsync(clientId);
                // "Today" comes from ClinicClock, and appointments are compared by date only, so
                // an earlier time today still counts.
                var today = ClinicClock.Now.Date;
                return appointments.Count(a =>
                    !a.IsDeleted &&
                    a.AppointmentDate.Date >= today &&
                    a.Status != "completed" &&
                    a.Status != "cancelled" &&
                    a.Status != "no_show");
            }
            catch
            {
                return 0;
            }
        }

        // Page-level refresh.
        public async Task RefreshAsync()
        {
            // Refresh entry point for IRefreshableView. LoadClientsAsync already handles its own
            // errors, and the outer catch keeps anything else from reaching the caller.
            try { await LoadClientsAsync(); }
            catch { /* page handles its own errors */ }
        }

        private void UpdateShowAllPanel()
        {
            // Example: 340 total and 100 loaded gives 240 remaining, so the hint shows 100 and 240
            // in Persian digits. In therapist view the total is 0, so the result is zero or
            // negative and the panel stays hidden.
            var remaining = _totalClientCount - _allClients.Count;
            if (_showingAll || remaining <= 0)
            {
                ShowAllPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ShowAllHint.Text =
                $"{ToPersianDigits(_allClients.Count.ToString())} مراجع اخیر نمایش داده شده — " +
                $"{ToPersianDigits(remaining.ToString())} مورد دیگر هست. " +
                "برای پیداکردن یک نفر، جست‌وجو سریع‌تر است.";
            ShowAllPanel.Visibility = Visibility.Visible;
        }

        private async void ShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Set before reloading so LoadClientsAsync picks ShowAllLimit. The panel is hidden at
            // once so it cannot be clicked twice.
            _showingAll = true;
            ShowAllPanel.Visibility = Visibility.Collapsed;
            await LoadClientsAsync();
        }

        /// <summary>
        /// Maps each ASCII digit to the Persian digit at the same offset and leaves other
        /// characters unchanged; for example, "240" becomes "۲۴۰".
        /// </summary>
        private static string ToPersianDigits(string value)
        {
            var digits = new[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
                sb.Append(c is >= '0' and <= '9' ? digits[c - '0'] : c);
            return sb.ToString();
        }
    }
}
