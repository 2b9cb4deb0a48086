/*
 * Hosts the application shell: a sidebar of role-filtered navigation buttons that load pages into
 * a single frame, a top bar showing sync health, trial status, clock and notifications, and entry
 * points to help, feedback and a clinic assistant window. On load it fills in user and clinic
 * details, configures the menu for the current role and workspace, picks a start page, then starts
 * the sync service and the timers that keep the status bar and notification list current. Sync
 * completion events feed back into the window by refreshing the open page when pulled data changed
 * and by sending queued feedback. Session expiry from the API client and invalidation from the
 * view model both lead into one recovery path that logs out, opens the login window and closes
 * this one. Closing stops the timers, detaches the event handlers and shuts the application down
 * when no other window remains visible.
 */
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Themes;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Data;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Api;
using ClinicManager.Core.Help;
using ClinicManager.Core.Enums;

namespace ClinicManager.App.Views
{
    public partial class MainWindow : Window
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Stack of page hints pushed by open views through PushAssistantPage; the most recently
        /// pushed entry supplies the assistant's page context, and the shell's own page is used
        /// when the stack is empty.
        /// </summary>
        private readonly List<Views.Shared.AssistantPageHint> _assistantPages = new();
        /// <summary>
        /// Help key of the page last opened from the sidebar. HelpDialog, the feedback dialog and
        /// the assistant's fallback context all read it, so every navigation method sets it
        /// alongside the page title.
        /// </summary>
        private HelpPageKey _currentHelpPage = HelpPageKey.Dashboard;
        private readonly ISyncService _syncService;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Optional service, resolved by a lookup that yields null when it is not registered;
        /// without it the held-changes badge and its periodic recount are simply skipped.
        /// </summary>
        private readonly IHeldChangesService? _heldChangesService;
        private readonly DispatcherTimer _clockTimer;
        /// <summary>
        /// Created during startup, so it is null until then; the shutdown paths stop it with
        /// null-conditional calls.
        /// </summary>
        private DispatcherTimer? _syncStatusTimer;
        private DispatcherTimer? _notificationTimer;
        private DispatcherTimer? _syncedConfirmTimer;
        /// <summary>
        /// Earliest UTC time at which CheckSyncStatusAsync may ask the held-changes service to
        /// recount. Starting at MinValue makes the first status check recount immediately, and each
        /// recount moves it one minute ahead.
        /// </summary>
        private DateTime _nextHeldChangesRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Set while LoadNotificationsAsync waits on the API, so a timer tick or panel open that
        /// overlaps it does not start a second fetch.
        /// </summary>
        private bool _notificationsLoading;
        /// <summary>
        /// Latches once session recovery has begun, so further expiry or invalidation events queued
        /// behind it do nothing.
        /// </summary>
        private bool _sessionRecoveryPending;
        /// <summary>
        /// Sidebar button currently styled as active. It starts as the dashboard button so the
        /// first SetActiveNav call resets that button's style.
        /// </summary>
        private Button? _activeNavButton;
        /// <summary>
        /// The single assistant window, if one is open; cleared when it closes or when this window
        /// closes it.
        /// </summary>
        private Views.Shared.AssistantWindow? _assistantWindow;
        /// <summary>
        /// Placement callback handed to each new AssistantWindow; null when the window is built
        /// through the public parameterless constructor.
        /// </summary>
        private readonly System.Action<Window>? _attachAssistantPlacement;

        /// <summary>
        /// Used where no assistant placement callback is needed; delegates to the internal
        /// constructor with null.
        /// </summary>
        public MainWindow() : this(null) { }

        internal MainWindow(System.Action<Window>? attachAssistantPlacement)
        {
            // InitializeComponent must run first because the lines below use named elements such
            // as NavDashboard, MainFrame and GlobalSearch.
            InitializeComponent();
            _attachAssistantPlacement = attachAssistantPlacement;
            WorkAreaMaximize.Attach(this);
            _authService = App.Current.GetService<IAuthService>();
            _syncService = App.Current.GetService<ISyncService>();
            _apiClient = App.Current.GetService<IApiClient>();
            _heldChangesService = App.Current.Services?.GetService(typeof(IHeldChangesService)) as IHeldChangesService;
            if (_heldChangesService is { } heldChanges)
            {
                // The count is posted through the dispatcher so the badge is only touched on the
                // UI thread, whichever thread raises the event. The handler is kept in a variable
                // so the Closed subscription removes exactly the same delegate.
                EventHandler<int> updateBadge = (_, count) => Dispatcher.BeginInvoke(() => UpdateHeldChangesBadge(count));
                heldChanges.HeldCountChanged += updateBadge;
                Closed += (_, _) => heldChanges.HeldCountChanged -= updateBadge;
            }
            // Expired sessions reported by the API client go to HandleSessionExpired; OnClosing
            // removes this subscription once closing is not cancelled.
            _apiClient.OnSessionExpired += HandleSessionExpired;

            // The view model receives the auth, sync, update and offline services. Its
            // OnSessionInvalidated event joins the same recovery path as API expiry, and OnClosing
            // detaches it and disposes the view model.
            DataContext = new ViewModels.MainViewModel(_authService, _syncService, App.Current.GetService<IAutoUpdateService>(), App.Current.GetService<IOfflineFirstService>());
            ((ViewModels.MainViewModel)DataContext).OnSessionInvalidated += HandleSessionInvalidated;

            // Any left press that reaches the window unhandled starts a window drag. DragMove
            // throws unless the left button is down, which is why the button state is checked
            // first.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    DragMove();
            };

            // Ticks every second so the displayed HH:mm changes within a second of each new
            // minute.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (s, e) => UpdateClock();
            _clockTimer.Start();

            // Loading the user, menu, services and timers waits for Loaded, once the visual tree
            // exists.
            Loaded += OnLoaded;

            _activeNavButton = NavDashboard;

            // Every frame navigation, including journal back and forward moves, refreshes the
            // assistant's page context.
            MainFrame.Navigated += (_, _) => UpdateAssistantContext();

            // Ctrl+K opens the global search over the window; a chosen result opens its page.
            var search = new ViewModels.GlobalSearchViewModel(
                App.Current.GetService<IClientService>(), App.Current.GetService<IAppointmentService>(),
                App.Current.GetService<ISessionService>(), _authService);
            GlobalSearch.DataContext = search;
            // A selected client opens the clients list, an appointment opens the calendar, and
            // every other result type falls back to the sessions page. NavigateTo reuses the
            // sidebar handlers, so the active button, title and help key follow.
            search.ResultSelected += (_, result) => NavigateTo(result.Type switch
            {
                ViewModels.SearchResultType.Client => AppPage.Clients,
                ViewModels.SearchResultType.Appointment => AppPage.Calendar,
                _ => AppPage.Sessions,
            });
            CommandBindings.Add(new CommandBinding(ClinicManager.App.Commands.GlobalCommands.GlobalSearch, (_, _) => search.Open()));
        }

        /// <summary>
        /// Runs the startup sequence in a fixed order: the user is shown and the menu configured
        /// before the start page is chosen, and sync starts after the first page is open. Any
        /// exception ends the sequence silently, so later steps such as the notification timer are
        /// not reached.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadUserInfoAsync();

                // Shows a modal dialog when a password change is required, so the remaining steps
                // wait until it is closed.
                PromptDefaultPasswordChangeIfNeeded();

                ConfigureMenuForRole();

                await LoadClinicNameAsync();

                CheckTrialMode();

                // License status can change later; each change is posted to the dispatcher to
                // re-evaluate the trial banner, and the handler is detached when the window
                // closes.
                var licenseEvents = App.Current.GetService<ILicenseService>();
                if (licenseEvents != null)
                {
                    EventHandler<LicenseStatusChangedEventArgs> onLicense = (_, _) =>
                        Dispatcher.BeginInvoke(CheckTrialMode);
                    licenseEvents.OnLicenseStatusChanged += onLicense;
                    Closed += (_, _) => licenseEvents.OnLicenseStatusChanged -= onLicense;
                }

                NavigateToDefaultPage();

                // Awaited so the status bar holds a real state before the clock, version and theme
                // icon are filled in.
                await StartSyncService();

                UpdateClock();

                UpdateVersionDisplay();

                UpdateThemeIcon();
                // Keeps the theme icon in step whenever the theme is changed from anywhere.
                ThemeManager.ThemeChanged += (s, isDark) => UpdateThemeIcon();

                // Started without awaiting; the panel fills in whenever the API call returns.
                _ = LoadNotificationsAsync();

                // The timer is created only once, and its handler is removed before being added,
                // so a repeated Loaded event leaves one subscription and one timer polling every
                // 60 seconds.
                if (_notificationTimer == null)
                {
                    _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                }
                _notificationTimer.Tick -= OnNotificationTimer;
                _notificationTimer.Tick += OnNotificationTimer;
                _notificationTimer.Start();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Decides whether the trial banner shows. When a current license exists, its IsTrialMode
        /// flag decides; only when no license is available does the static
        /// ClinicDbContext.IsTrialMode flag apply.
        /// </summary>
        private void CheckTrialMode()
        {
            try
            {
                var licenseInfo = App.Current.GetService<ILicenseService>()?.CurrentLicense;
                var isTrialMode = licenseInfo?.IsTrialMode ?? false;

                if (licenseInfo != null ? isTrialMode : ClinicDbContext.IsTrialMode)
                {
                    // نمایش بنر حالت آزمایشی
                    TrialModeBanner.Visibility = Visibility.Visible;

                    if (licenseInfo != null && licenseInfo.IsTrialMode)
                    {
                        // Hours of zero or less mean the trial has ended, at least one whole day
                        // shows the day count, and otherwise hours are shown. For example,
                        // DaysRemaining 0 with HoursRemaining 5 shows five hours, while
                        // DaysRemaining 2 shows two days whatever the hours.
                        int days = licenseInfo.DaysRemaining;
                        int hours = licenseInfo.HoursRemaining;
                        if (hours <= 0)
                            TrialTimeRemaining.Text = "| به پایان رسیده";
                        else if (days >= 1)
                            TrialTimeRemaining.Text = $"| {days} روز باقی مانده";
                        else
                            TrialTimeRemaining.Text = $"| {hours} ساعت باقی مانده";
                    }
                    else
                    {
                        // The database-flag path has no expiry data, so the banner shows without a
                        // remaining-time suffix.
                        TrialTimeRemaining.Text = "";
                    }
                }
                else
                {
                    // پنهان کردن بنر
                    TrialModeBanner.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // A failure while reading the license hides the banner rather than leaving a stale
                // one visible.
                TrialModeBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void BuyLicense_Click(object sender, RoutedEventArgs e)
        {
            // Modal purchase dialog owned by this window; its result is not used here.
            var dialog = new Views.License.BuyLicenseDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void EnterLicense_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Views.License.EnterLicenseDialog
            {
                Owner = this
            };

            var result = dialog.ShowDialog();
            // Only a confirmed dialog with a successful activation goes on. The clinic switch
            // offer runs first; when it returns true this handler stops, and otherwise the
            // application restarts to pick up the new license.
            if (result == true && dialog.LicenseActivatedSuccessfully)
            {
                if (ClinicManager.App.Services.ClinicSwitchService.OfferSwitchIfDifferentClinic(
                    dialog.ActivatedLicense?.ClinicId, dialog.ActivatedLicense?.ClinicName, this, true))
                {
                    return;
                }

                RestartApplication();
            }
        }

        /// <summary>
        /// Starts a new copy of the running executable and shuts this process down. When the
        /// executable path cannot be found, or starting it throws, a toast asks the user to restart
        /// by hand instead.
        /// </summary>
        private void RestartApplication()
        {
            try
            {
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        // The new process waits for this one to exit, which still holds the
                        // single-instance lock (as ClinicSwitchService.Restart does).
                        Arguments = $"--after-exit={Environment.ProcessId}",
                        UseShellExecute = true
                    });
                    _clockTimer.Stop();
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    ClinicManager.App.Services.ToastService.Success(
                        "لایسنس با موفقیت فعال شد. لطفاً برنامه را به صورت دستی ریستارت کنید.", null);
                }
            }
            catch (Exception ex)
            {
                ClinicManager.App.Services.ToastService.Warning(
                    "لایسنس فعال شد ولی خطا در ریستارت: " + ex.Message +
                    "\nلطفاً برنامه را به صورت دستی ریستارت کنید.", null);
            }
        }

        /// <summary>
        /// Tries three sources in turn and stops at the first usable name: the clinic service (the
        /// name must contain non-whitespace), the saved settings, then the settings view model.
        /// Each hit also sets the tooltip. If no source has a name the label keeps its previous
        /// text; any exception sets a fixed fallback text without a tooltip.
        /// </summary>
        private async Task LoadClinicNameAsync()
        {
            try
            {
                // ابتدا سعی می‌کنیم از سرویس کلینیک بخوانیم
                var clinicService = App.Current.GetService<IClinicService>();

                if (clinicService != null)
                {
                    var clinic = await clinicService.GetClinicAsync();
                    if (!string.IsNullOrWhiteSpace(clinic?.Name))
                    {
                        ClinicNameText.Text = clinic.Name;
                        ClinicNameText.ToolTip = clinic.Name;
                        return;
                    }
                }

                // اگر در سرویس نبود، از SettingsService بخواانیم
                var settingsService = App.Current.GetService<ISettingsService>();

                if (settingsService != null)
                {
                    var settings = await settingsService.LoadAsync();
                    if (!string.IsNullOrEmpty(settings?.ClinicName))
                    {
                        ClinicNameText.Text = settings.ClinicName;
                        ClinicNameText.ToolTip = settings.ClinicName;
                        return;
                    }
                }

                // اگر باز هم نبود، از SettingsViewModel بخواانیم (حالت قدیمی)
                var settingsViewModel = App.Current.GetService<ViewModels.SettingsViewModel>();
                if (settingsViewModel != null && !string.IsNullOrEmpty(settingsViewModel.ClinicName))
                {
                    ClinicNameText.Text = settingsViewModel.ClinicName;
                    ClinicNameText.ToolTip = settingsViewModel.ClinicName;
                }
            }
            catch
            {
                ClinicNameText.Text = "lanneza";
            }
        }

        /// <summary>
        /// Synchronous despite returning a Task; callers await it. Shows the full name, a
        /// one-character initial and the role's display name. With an empty first name the initial
        /// falls back to a fixed letter and the displayed name begins with a space.
        /// </summary>
        private Task LoadUserInfoAsync()
        {
            var user = _authService.GetCurrentUser();
            if (user != null)
            {
                UserName.Text = $"{user.FirstName} {user.LastName}";
                UserInitial.Text = string.IsNullOrEmpty(user.FirstName) ? "ک" : user.FirstName[0].ToString();
                UserRole.Text = GetRoleDisplayName(user.Role);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// وقتی حساب کاربر هنوز با رمز پیش فرض وارد شده (MustChangePassword=true)،
        /// بعد از ورود یک پیام به کاربر نشان می دهیم و فرم تغییر رمز را باز می کنیم.
        /// </summary>
        private void PromptDefaultPasswordChangeIfNeeded()
        {
            try
            {
                var user = _authService.GetCurrentUser();
                if (user == null || !user.MustChangePassword)
                    return;

                // The toast appears before the modal password dialog; when no IUserService can be
                // resolved, only the toast is shown.
                ClinicManager.App.Services.ToastService.Info(
                    "درمانگر و پرسنل گرامی، لطفاً رمز عبور خود را از حالت پیش فرض تغییر دهید.",
                    null);

                var userService = App.Current.GetService<ClinicManager.Core.Interfaces.IUserService>();
                if (userService == null)
                    return;

                new ClinicManager.App.Views.Shared.ForcedPasswordChangeDialog(user, userService)
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception)
            {
                // خطا در نمایش پیام نباید باعث کرش صفحه شود.
            }
        }

        /// <summary>
        /// Lets a license owner flip between the admin and therapist workspaces. The button is
        /// disabled for the duration so switches cannot overlap, and finally re-enables it on every
        /// path, including the early return when SwitchWorkspace refuses.
        /// </summary>
        private async void OwnerWorkspaceButton_Click(object sender, RoutedEventArgs e)
        {
            OwnerWorkspaceButton.IsEnabled = false;
            try
            {
                // Every workspace value other than therapist switches to therapist, so only
                // therapist leads to admin.
                var target = _authService.Workspace == "therapist" ? "admin" : "therapist";
                if (!_authService.SwitchWorkspace(target))
                    return;

                // The frame content and its back journal are cleared so pages opened in the
                // previous workspace cannot be reached with back navigation.
                MainFrame.Content = null;
                while (MainFrame.CanGoBack)
                    MainFrame.RemoveBackEntry();

                if (DataContext is ViewModels.MainViewModel viewModel)
                {
                    // The view model's user is replaced so its bindings reflect the user after the
                    // switch; labels, menu and start page are then rebuilt in that order.
                    viewModel.CurrentUser = _authService.GetCurrentUser();
                }

                await LoadUserInfoAsync();
                ConfigureMenuForRole();

                NavigateToDefaultPage();
            }
            catch (Exception ex)
            {
                Views.Shared.MessageDialog.ShowError(ex.Message, "تغییر محیط کاری", this);
            }
            finally
            {
                OwnerWorkspaceButton.IsEnabled = true;
            }
        }

        private static string GetRoleDisplayName(string role)
        {
            return UserRoleLabels.Display(role);
        }

        /// <summary>
        /// Shows or hides each sidebar entry for the current user's role and does nothing when no
        /// user is signed in. Most entries use RoleAccess.HasMenuAccess with a menu key, while
        /// packages, finance, gateway and held changes use their own checks.
        /// </summary>
        private void ConfigureMenuForRole()
        {
            var currentUser = _authService.GetCurrentUser();
            if (currentUser == null)
                return;

            var role = currentUser.Role;

            // The workspace button is only for license owners and is labelled with the workspace
            // it would switch to.
            OwnerWorkspaceButton.Visibility = currentUser.IsLicenseOwner
                ? Visibility.Visible
                : Visibility.Collapsed;
            OwnerWorkspaceButton.Content = _authService.Workspace == "therapist" ? "محیط مدیریت" : "محیط درمانگر";

            NavDashboard.Visibility = RoleAccess.HasMenuAccess(role, "Dashboard") ? Visibility.Visible : Visibility.Collapsed;
            NavClients.Visibility = RoleAccess.HasMenuAccess(role, "Clients") ? Visibility.Visible : Visibility.Collapsed;
            NavClinicalFiles.Visibility = RoleAccess.HasMenuAccess(role, "ClinicalFiles") ? Visibility.Visible : Visibility.Collapsed;
            NavSessions.Visibility = RoleAccess.HasMenuAccess(role, "Sessions") ? Visibility.Visible : Visibility.Collapsed;
            // Packages are limited to manager or reception roles; NavPackages_Click repeats the
            // same check so callers that skip the button cannot open the page.
            NavPackages.Visibility = (RoleAccess.IsManagerRole(role) || RoleAccess.IsReceptionRole(role))
                ? Visibility.Visible
                : Visibility.Collapsed;
            NavCalendar.Visibility = RoleAccess.HasMenuAccess(role, "Calendar") ? Visibility.Visible : Visibility.Collapsed;
            NavPayments.Visibility = RoleAccess.HasMenuAccess(role, "Debtors") ? Visibility.Visible : Visibility.Collapsed;
            NavFinancial.Visibility = RoleAccess.CanAccessFinancialSection(role) ? Visibility.Visible : Visibility.Collapsed;
            // The payment gateway follows the financial entry's visibility rather than having a
            // check of its own.
            NavGateway.Visibility = NavFinancial.Visibility;
            NavTherapists.Visibility = RoleAccess.HasMenuAccess(role, "Therapists") ? Visibility.Visible : Visibility.Collapsed;
            NavPersonnel.Visibility = RoleAccess.HasMenuAccess(role, "Personnel") ? Visibility.Visible : Visibility.Collapsed;
            NavSurveys.Visibility = RoleAccess.HasMenuAccess(role, "Surveys") ? Visibility.Visible : Visibility.Collapsed;
            NavPsychTests.Visibility = RoleAccess.HasMenuAccess(role, "PsychTests") ? Visibility.Visible : Visibility.Collapsed;
            NavServices.Visibility = RoleAccess.HasMenuAccess(role, "Services") ? Visibility.Visible : Visibility.Collapsed;
            NavWorkshops.Visibility = RoleAccess.HasMenuAccess(role, "Workshops") ? Visibility.Visible : Visibility.Collapsed;
            NavCampaigns.Visibility = RoleAccess.HasMenuAccess(role, "Campaigns") ? Visibility.Visible : Visibility.Collapsed;
            NavLetters.Visibility = RoleAccess.HasMenuAccess(role, "Letters") ? Visibility.Visible : Visibility.Collapsed;
            // NavHeldChanges_Click repeats this check, so the page stays closed to other roles
            // even when reached through NavigateTo.
            NavHeldChanges.Visibility = RoleAccess.CanViewHeldChanges(role)
                ? Visibility.Visible
                : Visibility.Collapsed;
            NavMyAccount.Visibility = RoleAccess.HasMenuAccess(role, "MyAccount") ? Visibility.Visible : Visibility.Collapsed;
            NavSettings.Visibility = RoleAccess.HasMenuAccess(role, "Settings") ? Visibility.Visible : Visibility.Collapsed;

            // Assistant access also requires the admin workspace, so switching to the therapist
            // workspace hides the button and closes any open assistant window.
            var assistantAvailable = CanOpenAssistant();
            ClinicAssistantButton.Visibility = assistantAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (!assistantAvailable)
                CloseAssistantWindow();
        }

        /// <summary>
        /// Starts background sync and wires the status bar. Both completion handlers are removed
        /// before being added, so repeated calls keep one subscription each. After StartAsync
        /// succeeds the bar shows synced at once, and a background task waits two seconds, shows
        /// syncing, runs SyncAsync, recomputes health and briefly shows a confirmation. If
        /// StartAsync throws, the bar shows offline instead. Either way a ten-second timer then
        /// keeps re-evaluating health.
        /// </summary>
        private async Task StartSyncService()
        {
            try
            {
                _syncService.OnSyncCompleted -= OnSyncCompletedRefreshOpenPage;
                _syncService.OnSyncCompleted += OnSyncCompletedRefreshOpenPage;
                _syncService.OnSyncCompleted -= OnSyncCompletedFlushFeedback;
                _syncService.OnSyncCompleted += OnSyncCompletedFlushFeedback;

                await _syncService.StartAsync();

                UpdateSyncStatusDisplay(SyncStatusType.Synced);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2));

                        // Dispatcher.Invoke is needed because this code runs on a thread-pool
                        // thread while the indicator belongs to the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            UpdateSyncStatusDisplay(SyncStatusType.Syncing);
                        });

                        await _syncService.SyncAsync();

                        await CheckSyncStatusAsync();

                        ShowSyncedConfirmation();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch
            {
                UpdateSyncStatusDisplay(SyncStatusType.Offline);
            }

            _syncStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // The async tick handler catches every error, so a failed check never escapes from the
            // timer callback.
            _syncStatusTimer.Tick += async (s, e) =>
            {
                try
                {
                    await CheckSyncStatusAsync();
                }
                catch (Exception)
                {
                }
            };
            _syncStatusTimer.Start();

            // One immediate check so the bar does not wait ten seconds for the first tick.
            await CheckSyncStatusAsync();
        }

        /// <summary>
        /// Runs on each sync completion. A positive LinkedDiscountRepairs count raises a toast that
        /// shows the count in Persian digits. Then, if the sync succeeded with applied rows, or the
        /// assistant's mirror refresh is confirmed, the open page is refreshed when it implements
        /// IRefreshableView. UI work is posted through the dispatcher so it runs on the UI thread.
        /// </summary>
        private void OnSyncCompletedRefreshOpenPage(object? sender, SyncCompletedEventArgs e)
        {
            if (e.LinkedDiscountRepairs > 0)
            {
                var repairCount = PersianCalendarHelper.ToPersianDigits(e.LinkedDiscountRepairs.ToString());
                Dispatcher.BeginInvoke(() => ToastService.Info(
                    "تخفیف " + repairCount + " جلسه در این دستگاه با تخفیف نوبت هماهنگ شد. " +
                    "وضعیت تأیید سرور را در همگام‌سازی بررسی کنید.", this));
            }

            IOfflineFirstService offlineFirst;
            try
            {
                // If the offline-first service cannot be resolved, the refresh step is skipped
                // entirely.
                offlineFirst = App.Current.GetService<IOfflineFirstService>();
            }
            catch
            {
                return;
            }

            // The applied count is read now, at event time, rather than when the dispatcher later
            // runs the callback.
            var applied = offlineFirst.LastPullAppliedCount;
            Dispatcher.BeginInvoke(async () =>
            {
                var mirrorConfirmed = await ConfirmAssistantMirrorAsync(offlineFirst);
                if ((e.Success && applied > 0) || mirrorConfirmed)
                {
                    if (MainFrame?.Content is IRefreshableView view)
                    {
                        try
                        {
                            await view.RefreshAsync();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when an assistant window is open, a completed pull exists, that pull's
        /// session generation matches the current credential session, and the assistant's view
        /// model accepts the pull's start and latest deferred times through CompleteMirrorRefresh.
        /// After that, each open EditPaymentDialog is asked to check itself against the stored
        /// payment.
        /// </summary>
        private async Task<bool> ConfirmAssistantMirrorAsync(IOfflineFirstService offlineFirst)
        {
            var window = _assistantWindow;
            if (window is null ||
                offlineFirst.LastCompletedPull is not { } pull ||
                pull.SessionGeneration != CredentialSession.Generation(App.Current.GetService<ICredentialStorage>()) ||
                !window.ViewModel.CompleteMirrorRefresh(
                    pull.StartedAt,
                    pull.LatestDeferredAt))
                return false;

            var paymentDialogs = System.Windows.Application.Current.Windows
                .OfType<ClinicManager.App.Views.Payments.EditPaymentDialog>()
                .ToArray();
            if (paymentDialogs.Length == 0)
                return true;

            try
            {
                // One short-lived context serves all open payment dialogs and is disposed after
                // the loop. Reads use AsNoTracking, and FirstOrDefaultAsync yields null for a
                // payment id that no longer exists.
                using var db = App.Current.GetService<IDbContextFactory<ClinicDbContext>>()
                    .CreateDbContext();
                foreach (var dialog in paymentDialogs)
                    await dialog.CheckMirrorAsync(id =>
                        db.Payments.AsNoTracking()
                            .FirstOrDefaultAsync(p => p.Id == id));
            }
            catch (Exception)
            {
            }
            // The mirror confirmation above stands even when a dialog check throws, so true is
            // still returned.
            return true;
        }

        /// <summary>
        /// After each successful sync, sends queued feedback on a thread-pool thread when any is
        /// pending; a failed sync or an empty queue does nothing.
        /// </summary>
        private void OnSyncCompletedFlushFeedback(object? sender, SyncCompletedEventArgs e)
        {
            if (!e.Success)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var feedback = App.Current.GetService<IFeedbackService>();
                    if (feedback.PendingCount == 0)
                        return;

                    await feedback.FlushPendingAsync();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Reads queue counts and connectivity from the offline-first service on a thread-pool
        /// thread. SyncHealthPresenter turns them into a status view and an optional
        /// blocking-banner text, and both are applied on the UI thread. A null banner hides the
        /// bar, and the update button inside it shows only when sync is blocked by a required
        /// update. Any exception marks the status offline.
        /// </summary>
        private async Task CheckSyncStatusAsync()
        {
            await Task.Run(async () =>
            {
                try
                {
                    var offlineFirst = App.Current.GetService<IOfflineFirstService>();

                    var pendingCount = offlineFirst.PendingCount;
                    var failedCount = offlineFirst.FailedCount;
                    var rejectedCount = offlineFirst.RejectedCount;
                    var conflictCount = offlineFirst.ConflictCount;
                    // The token check reads the stored credentials. Its result feeds the health
                    // view, and the banner's online test, which requires being online and holding
                    // a real token.
                    var hasRealOnlineToken = HasRealOnlineToken();
                    var heldOnServerCount = offlineFirst.HeldOnServerCount;
                    var blockedByUpdate = offlineFirst.SyncBlockedByUpdate;

                    var view = SyncHealthPresenter.Describe(
                        pendingCount, failedCount, rejectedCount, conflictCount,
                        offlineFirst.IsOnline, hasRealOnlineToken,
                        offlineFirst.LastSyncTime, ClinicManager.Core.Time.ClinicClock.Now,
                        offlineFirst.LastPullError,
                        offlineFirst.OnlineLoginRequired,
                        heldOnServerCount,
                        blockedByUpdate,
                        offlineFirst.PullBusyRetryPending);
                    var banner = SyncHealthPresenter.DescribeBlockingBanner(
                        blockedByUpdate, pendingCount,
                        offlineFirst.IsOnline && hasRealOnlineToken,
                        offlineFirst.LastSyncTime, ClinicManager.Core.Time.ClinicClock.Now);

                    Dispatcher.Invoke(() =>
                    {
                        SyncBlockedBanner.Visibility = banner == null
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                        SyncBlockedText.Text = banner ?? string.Empty;
                        SyncBlockedUpdateButton.Visibility = blockedByUpdate
                            ? Visibility.Visible
                            : Visibility.Collapsed;

                        // The count text is only rewritten while pending items exist; with none,
                        // the panel is simply hidden.
                        PendingChangesPanel.Visibility = pendingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                        if (pendingCount > 0)
                        {
                            PendingChangesCount.Text = ToPersianDigits(pendingCount.ToString());
                        }

                        ApplySyncHealth(view);
                    });

                    // Held-change recounts are throttled to at most one per minute, although this
                    // method runs every ten seconds and after other events. For example, checks at
                    // 0s, 10s and 50s trigger one recount, and the next happens at the first check
                    // after 60s.
                    var heldChanges = _heldChangesService;
                    if (heldChanges != null && DateTime.UtcNow >= _nextHeldChangesRefreshUtc)
                    {
                        _nextHeldChangesRefreshUtc = DateTime.UtcNow.AddMinutes(1);
                        await heldChanges.RefreshBadgeCountAsync();
                    }
                }
                catch
                {
                    Dispatcher.Invoke(() =>
                    {
                        UpdateSyncStatusDisplay(SyncStatusType.Offline);
                    });
                }
            });
        }

        /// <summary>
        /// When the service needs an online login, clicking the status goes straight to session
        /// recovery instead of the issues dialog. Otherwise it opens the sync issues dialog and
        /// re-checks status once Show returns. Passing EventArgs.Empty means no expiry record is
        /// compared, so recovery proceeds whenever a user is logged in.
        /// </summary>
        private void SyncStatus_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var offlineFirst = App.Current.GetService<IOfflineFirstService>();
                if (offlineFirst.OnlineLoginRequired)
                {
                    HandleSessionExpired(this, EventArgs.Empty);
                    return;
                }

                Views.Shared.SyncIssuesDialog.Show(offlineFirst, this);

                _ = CheckSyncStatusAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>کلیک دکمه «دریافت نسخهٔ جدید» داخل نوار قفل همگام‌سازی (همان مسیر
        /// دکمهٔ بروزرسانی کنار نام برنامه).</summary>
        private void SyncBlockedUpdate_Click(object sender, RoutedEventArgs e)
        {
            // CanExecute is checked first so the banner button obeys the same enablement rules as
            // the command's other trigger.
            if (DataContext is not ViewModels.MainViewModel vm)
                return;
            if (!vm.ShowUpdateDialogCommand.CanExecute(null))
                return;
            vm.ShowUpdateDialogCommand.Execute(null);
        }

        /// <summary>نمایش وضعیت همگام‌سازی در نوار وضعیت و نشان بالای پنجره.</summary>
        private void ApplySyncHealth(SyncHealthView view)
        {
            // Each status color is looked up by theme key with a built-in fallback value, so the
            // indicator follows the active theme.
            var successColor = ThemeBrush.GetColor("SuccessColor", 0x24A965u);
            var warningColor = ThemeBrush.GetColor("WarningTextColor", 0xAB6400u);
            var errorColor = ThemeBrush.GetColor("ErrorColor", 0xC62828u);
            var offlineColor = ThemeBrush.GetColor("Gray500Color", 0x9E9E9Eu);

            // Attention uses the error color only when the last sync is stale. Attention that is
            // not stale, and any level not listed, use the warning color.
            var mapped = view.Level switch
            {
                SyncHealthLevel.Synced => successColor,
                SyncHealthLevel.Offline => offlineColor,
                SyncHealthLevel.Attention => view.LastSyncIsStale ? errorColor : warningColor,
                _ => warningColor,
            };

            SyncStatusIndicator.Background = new SolidColorBrush(mapped);
            SyncStatusText.Text = view.StatusText;
            SyncStatusIndicator.ToolTip = view.Tooltip;
            SyncStatusText.ToolTip = view.Tooltip;
            // The top badge gets the same color, with the view's short badge text and tooltip.
            UpdateTopBadge(mapped, view.BadgeText, view.Tooltip);

            LastSyncTime.Text = view.LastSyncText;
            // A stale last-sync time is painted with the fixed error color. Otherwise the
            // foreground is bound to the theme resource, so it follows later theme switches
            // instead of keeping a fixed brush.
            if (view.LastSyncIsStale)
            {
                LastSyncTime.Foreground = new SolidColorBrush(errorColor);
            }
            else
            {
                LastSyncTime.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            }
        }

        /// <summary>
        /// Sets the status bar and top badge from a coarse local state where no SyncHealthView is
        /// available: at startup, while the first sync runs, and on failures. Only the offline and
        /// online-not-hydrated states give the badge a tooltip; the other states clear it by
        /// passing null. Unlike ApplySyncHealth, it leaves the last-sync text and the status text's
        /// tooltip unchanged.
        /// </summary>
        private void UpdateSyncStatusDisplay(SyncStatusType status)
        {
            var successColor = ThemeBrush.GetColor("SuccessColor", 0x24A965u);
            var warningColor = ThemeBrush.GetColor("WarningTextColor", 0xAB6400u);
            var infoColor = ThemeBrush.GetColor("InfoColor", 0x0084D1u);
            var offlineColor = ThemeBrush.GetColor("Gray500Color", 0x9E9E9Eu);

            Color color;
            string text, badge, tooltip;
            string? badgeTooltip = null;

            switch (status)
            {
                case SyncStatusType.Synced:
                    color = successColor;
                    text = "همگام";
                    tooltip = "همگام‌سازی شده";
                    badge = "آنلاین";
                    break;

                case SyncStatusType.Pending:
                    color = warningColor;
                    text = "در صف";
                    tooltip = "تغییراتی در انتظار همگام‌سازی هستند";
                    badge = "آنلاین";
                    break;

                case SyncStatusType.Syncing:
                    color = infoColor;
                    text = "در حال همگام‌سازی...";
                    tooltip = "در حال همگام‌سازی با سرور";
                    badge = "در حال همگام‌سازی…";
                    break;

                case SyncStatusType.OnlineNotHydrated:
                    color = warningColor;
                    text = "همگام‌سازی نشده";
                    tooltip = "به سرور متصل است ولی هنوز اطلاعات کلینیک دریافت نشده";
                    badge = "آنلاین – همگام‌سازی نشده";
                    badgeTooltip = tooltip;
                    break;

                default:
                    color = offlineColor;
                    text = "آفلاین";
                    tooltip = "اتصال به سرور برقرار نیست";
                    badge = "آفلاین";
                    badgeTooltip = tooltip;
                    break;
            }

            SyncStatusIndicator.Background = new SolidColorBrush(color);
            SyncStatusText.Text = text;
            SyncStatusIndicator.ToolTip = tooltip;
            UpdateTopBadge(color, badge, badgeTooltip);
        }

        /// <summary>
        /// True only when the stored access token passes AuthTokens.IsRealOnlineToken; a failure to
        /// resolve the storage or read the token counts as no token.
        /// </summary>
        private static bool HasRealOnlineToken()
        {
            try
            {
                var credentialStorage = App.Current.GetService<ICredentialStorage>();
                return AuthTokens.IsRealOnlineToken(credentialStorage?.GetAccessToken());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Colors the badge dot and text with the status color, and tints the border background
        /// with the same color at alpha 34 of 255, roughly 13 percent opacity. Each element is
        /// checked for null before use, and any error is ignored.
        /// </summary>
        private void UpdateTopBadge(Color color, string text, string? tooltip)
        {
            try
            {
                var brush = new SolidColorBrush(color);
                if (SyncStatusBadgeDot != null) SyncStatusBadgeDot.Fill = brush;
                if (SyncStatusBadgeText != null)
                {
                    SyncStatusBadgeText.Text = text;
                    SyncStatusBadgeText.Foreground = brush;
                }
                if (SyncStatusBorder != null)
                {
                    SyncStatusBorder.ToolTip = tooltip;
                    SyncStatusBorder.Background = new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B));
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from a thread-pool thread, hence Dispatcher.Invoke. Shows a success text only
        /// when nothing is pending and the service is online. Any earlier confirmation timer is
        /// stopped so only the newest one fires; three seconds later CheckSyncStatusAsync
        /// recomputes the normal status, which replaces the confirmation text.
        /// </summary>
        private void ShowSyncedConfirmation()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    var offlineFirst = App.Current.GetService<IOfflineFirstService>();
                    if (offlineFirst.PendingCount > 0 || !offlineFirst.IsOnline)
                        return;

                    SyncStatusIndicator.Background = (System.Windows.Media.Brush)ThemeBrush.Get("SuccessBrush", 0x24A965u);
                    SyncStatusText.Text = "همگام شد ✓";
                    SyncStatusIndicator.ToolTip = "همگام‌سازی با موفقیت انجام شد";

                    _syncedConfirmTimer?.Stop();
                    _syncedConfirmTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(3)
                    };
                    _syncedConfirmTimer.Tick += (s, e) =>
                    {
                        _syncedConfirmTimer?.Stop();
                        _ = CheckSyncStatusAsync();
                    };
                    _syncedConfirmTimer.Start();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the Major.Minor.Build parts of the executing assembly's version and drops the
        /// fourth, revision part; a null version leaves the text unchanged.
        /// </summary>
        private void UpdateVersionDisplay()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    AppVersionText.Text = $"نسخه {version.Major}.{version.Minor}.{version.Build}";
                }
            }
            catch
            {
            }
        }

        private void UpdateClock()
        {
            CurrentTime.Text = ToPersianTime(ClinicManager.Core.Time.ClinicClock.Now);
        }

        /// <summary>
        /// Formats hours and minutes in 24-hour form, then converts the digits, so 09:05 keeps its
        /// shape with Persian digits.
        /// </summary>
        private static string ToPersianTime(DateTime dt)
        {
            return ToPersianDigits(dt.ToString("HH:mm"));
        }

        /// <summary>
        /// Builds year/month/day in the Persian calendar, with a four-digit year and two-digit
        /// month and day, followed by 24-hour time, all in Persian digits; for example, a month of
        /// 3 is written as 03.
        /// </summary>
        private static string FormatPersianDateTime(DateTime value)
        {
            var persian = new System.Globalization.PersianCalendar();
            var date = $"{persian.GetYear(value):0000}/{persian.GetMonth(value):00}/{persian.GetDayOfMonth(value):00}";
            return ToPersianDigits($"{date} {value:HH:mm}");
        }

        /// <summary>
        /// Replaces each digit by indexing the Persian digit table with its offset from '0' and
        /// copies all other characters unchanged; in 12:30, the character 1 maps to index 1 and the
        /// colon is kept as it is.
        /// </summary>
        private static string ToPersianDigits(string input)
        {
            var persianDigits = new[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            var chars = input.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsDigit(chars[i]))
                {
                    chars[i] = persianDigits[chars[i] - '0'];
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Picks the start page from the role string. Therapist, Secretary and TechnicalManager
        /// open the calendar, and every other role opens the dashboard. With no current user the
        /// role counts as Admin, which also leads to the dashboard. The chosen handler sets the
        /// active button and title just as a click would.
        /// </summary>
        private void NavigateToDefaultPage()
        {
            var role = _authService.GetCurrentUser()?.Role ?? "Admin";

            switch (role)
            {
                case "Therapist":
                    NavCalendar_Click(this, new RoutedEventArgs());
                    break;
                case "Secretary":
                case "TechnicalManager":
                    NavCalendar_Click(this, new RoutedEventArgs());
                    break;
                default:
                    NavigateToDashboard();
                    break;
            }
        }

        /// <summary>
        /// Restores the plain sidebar style on the previous button and applies the active style to
        /// the new one; FindResource throws if either style key is missing.
        /// </summary>
        private void SetActiveNav(Button button)
        {
            if (_activeNavButton != null)
            {
                _activeNavButton.Style = (Style)FindResource("ButtonSidebar");
            }

            button.Style = (Style)FindResource("ButtonSidebarActive");
            _activeNavButton = button;
        }

        /// <summary>
        /// Each navigation method follows the same pattern: mark the sidebar button, set the help
        /// key used by help, feedback and the assistant, set the title and subtitle, then navigate
        /// the frame to a newly created view, so every sidebar visit builds a new view instance.
        /// </summary>
        private void NavigateToDashboard()
        {
            SetActiveNav(NavDashboard);
            _currentHelpPage = HelpPageKey.Dashboard;
            PageTitle.Text = "داشبورد";
            PageSubtitle.Text = "خوش آمدید";
            MainFrame.Navigate(new Views.Clients.DashboardView());
        }

        private void NavDashboard_Click(object sender, RoutedEventArgs e)
        {
            NavigateToDashboard();
        }

        private void NavClients_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavClients);
            _currentHelpPage = HelpPageKey.Clients;
            PageTitle.Text = "مراجعین";
            PageSubtitle.Text = "مدیریت پرونده مراجعین";
            MainFrame.Navigate(new Views.Clients.ClientsView());
        }

        private void NavClinicalFiles_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavClinicalFiles);
            _currentHelpPage = HelpPageKey.ClinicalFiles;
            PageTitle.Text = "پرونده‌ها";
            PageSubtitle.Text = "پرونده بالینی مراجعین";
            MainFrame.Navigate(new Views.Clients.ClinicalFilesView());
        }

        private void NavSessions_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavSessions);
            _currentHelpPage = HelpPageKey.Sessions;
            PageTitle.Text = "جلسات";
            PageSubtitle.Text = "سوابق جلسات درمانی";
            MainFrame.Navigate(new Views.Sessions.SessionHistoryView());
        }

        private void NavCalendar_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavCalendar);
            _currentHelpPage = HelpPageKey.Calendar;
            PageTitle.Text = "تقویم";
            PageSubtitle.Text = "نوبت‌دهی و زمان‌بندی";
            MainFrame.Navigate(new Views.Appointments.CalendarView());
        }

        private void NavPackages_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here because NavigateTo and other callers reach this method without
            // going through the button, which may be hidden.
            var role = _authService.GetCurrentUser()?.Role ?? "";
            if (!RoleAccess.IsManagerRole(role) && !RoleAccess.IsReceptionRole(role))
                return;

            SetActiveNav(NavPackages);
            _currentHelpPage = HelpPageKey.Packages;
            PageTitle.Text = "پکیج جلسات";
            PageSubtitle.Text = "فروش پکیج، قالب‌ها و جلسه‌های هر پکیج";
            MainFrame.Navigate(new Views.Payments.PackagesView());
        }

        private void NavPayments_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavPayments);
            // The debtors entry is backed by PaymentView and uses the Debtors help key.
            _currentHelpPage = HelpPageKey.Debtors;
            PageTitle.Text = "بدهکاران";
            PageSubtitle.Text = "لیست بدهکاران";
            MainFrame.Navigate(new Views.Payments.PaymentView());
        }

        private void NavFinancial_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavFinancial);
            _currentHelpPage = HelpPageKey.Financial;
            PageTitle.Text = "مالی";
            PageSubtitle.Text = "درآمد، هزینه و خالص";
            MainFrame.Navigate(new Views.Financial.FinancialView());
        }

        private void NavGateway_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavGateway);
            // The gateway page shares the financial help key, so help and feedback show the
            // financial article there.
            _currentHelpPage = HelpPageKey.Financial;
            PageTitle.Text = "درگاه پرداخت";
            PageSubtitle.Text = "پرداخت آنلاین و تراکنش‌ها";
            MainFrame.Navigate(new Views.Gateway.PaymentGatewayView());
        }

        private void NavTherapists_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavTherapists);
            _currentHelpPage = HelpPageKey.Therapists;
            PageTitle.Text = "درمانگرها";
            PageSubtitle.Text = "مدیریت روانشناسان و درمانگرها";
            MainFrame.Navigate(new Views.Therapists.TherapistsView());
        }

        private void NavPersonnel_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavPersonnel);
            _currentHelpPage = HelpPageKey.Personnel;
            PageTitle.Text = "پرسنل";
            PageSubtitle.Text = "مدیریت پرسنل و حقوق";
            MainFrame.Navigate(new Views.Personnel.PersonnelView());
        }

        private void NavSurveys_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavSurveys);
            _currentHelpPage = HelpPageKey.Surveys;
            PageTitle.Text = "نظرسنجی";
            PageSubtitle.Text = "ساخت، ارسال و تحلیل نظرسنجی‌های مراجعین";
            MainFrame.Navigate(new Views.Surveys.SurveysView());
        }

        private void NavPsychTests_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavPsychTests);
            _currentHelpPage = HelpPageKey.PsychTests;
            PageTitle.Text = "آزمون‌های روان‌شناسی";
            PageSubtitle.Text = "کاتالوگ آزمون‌ها، ارسال به مراجع، تاریخچه و آمار";
            MainFrame.Navigate(new Views.PsychTests.PsychTestsView());
        }

        private void NavServices_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavServices);
            _currentHelpPage = HelpPageKey.Services;
            PageTitle.Text = "خدمات کلینیک";
            PageSubtitle.Text = "مدیریت خدمات، تعرفه‌ها و تجهیزات تخصصی کلینیک";
            MainFrame.Navigate(new Views.ClinicServices.ServicesView());
        }

        private void NavWorkshops_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavWorkshops);
            _currentHelpPage = HelpPageKey.Workshops;
            PageTitle.Text = "کارگاه‌ها";
            PageSubtitle.Text = "مدیریت کارگاه‌ها و دوره‌های آموزشی";
            MainFrame.Navigate(new Views.Workshops.WorkshopsView());
        }

        private void NavCampaigns_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavCampaigns);
            _currentHelpPage = HelpPageKey.Campaigns;
            PageTitle.Text = "کمپین‌ها";
            PageSubtitle.Text = "پیگیری بازاریابی، پیوندهای عمومی و مدیریت متقاضیان";
            MainFrame.Navigate(new Views.Campaigns.CampaignsView());
        }

        private void NavLetters_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavLetters);
            _currentHelpPage = HelpPageKey.Letters;
            PageTitle.Text = "نامه‌نگاری";
            PageSubtitle.Text = "مدیریت مکاتبات و نامه‌ها";
            MainFrame.Navigate(new Views.Letters.LettersView());
        }

        private void NavHeldChanges_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as the menu visibility: without CanViewHeldChanges the call is ignored.
            var role = _authService.GetCurrentUser()?.Role ?? "";
            if (!RoleAccess.CanViewHeldChanges(role)) return;

            SetActiveNav(NavHeldChanges);
            _currentHelpPage = HelpPageKey.HeldChanges;
            PageTitle.Text = "تغییرات نگه‌داشته روی سرور";
            PageSubtitle.Text = "بررسی، اصلاح یا کنار گذاشتن تغییرهای معطل";
            MainFrame.Navigate(new Views.Shared.HeldChangesView());
        }

        /// <summary>
        /// Receives counts posted from the held-changes event. A positive count is shown in Persian
        /// digits, zero or less hides the badge, and nothing happens if the badge elements are
        /// missing.
        /// </summary>
        private void UpdateHeldChangesBadge(int count)
        {
            if (NavHeldChangesBadge == null || NavHeldChangesCount == null) return;
            if (count > 0)
            {
                NavHeldChangesCount.Text = ToPersianDigits(count.ToString());
                NavHeldChangesBadge.Visibility = Visibility.Visible;
            }
            else
            {
                NavHeldChangesBadge.Visibility = Visibility.Collapsed;
            }
        }

        private void NavMyAccount_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavMyAccount);
            _currentHelpPage = HelpPageKey.MyAccount;
            PageTitle.Text = "حساب من";
            PageSubtitle.Text = "اطلاعات کاربری و صورت حساب";
            MainFrame.Navigate(new Views.Account.MyAccountView());
        }

        private void NavSettings_Click(object sender, RoutedEventArgs e)
        {
            SetActiveNav(NavSettings);
            _currentHelpPage = HelpPageKey.Settings;
            PageTitle.Text = "تنظیمات";
            PageSubtitle.Text = "پیکربندی سیستم";
            MainFrame.Navigate(new Views.Settings.SettingsView());
        }

        /// <summary>
        /// هدایت به صفحه متناظر با یک AppPage؛ برای مقصدی که case ندارد خطا پرتاب می شود.
        /// </summary>
        public void NavigateTo(AppPage page)
        {
            // Routes through the sidebar handlers rather than building views directly. This way
            // the role guards on packages and held changes, and the active-button styling, apply
            // to every caller, including search results and notifications.
            switch (page)
            {
                case AppPage.Dashboard:
                    NavigateToDashboard();
                    break;
                case AppPage.Clients:
                    NavClients_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Sessions:
                    NavSessions_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Calendar:
                    NavCalendar_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Packages:
                    NavPackages_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Debtors:
                    NavPayments_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Financial:
                    NavFinancial_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Therapists:
                    NavTherapists_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Personnel:
                    NavPersonnel_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Surveys:
                    NavSurveys_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.PsychTests:
                    NavPsychTests_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Workshops:
                    NavWorkshops_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Services:
                    NavServices_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Campaigns:
                    NavCampaigns_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Letters:
                    NavLetters_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.HeldChanges:
                    NavHeldChanges_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.Settings:
                    NavSettings_Click(this, new RoutedEventArgs());
                    break;
                case AppPage.MyAccount:
                    NavMyAccount_Click(this, new RoutedEventArgs());
                    break;
                default:
                    throw new NotSupportedException(
                        $"NavigateTo(AppPage.{page}) — این مقصد در MainWindow.NavigateTo هیچ " +
                        $"caseی ندارد. دقیقاً همان کلاس باگ WIN-4 (دکمه «گزارش‌ها»ی مرده).");
            }
        }

        /// <summary>
        /// Opens settings the same way NavSettings_Click does, then selects a panel by index.
        /// ShowPanel is deferred to the new view's Loaded event.
        /// </summary>
        public void NavigateToSettingsTab(int tabIndex)
        {

            SetActiveNav(NavSettings);
            _currentHelpPage = HelpPageKey.Settings;
            PageTitle.Text = "تنظیمات";
            PageSubtitle.Text = "پیکربندی سیستم";

            var settingsView = new Views.Settings.SettingsView();
            MainFrame.Navigate(settingsView);

            settingsView.Loaded += (s, e) =>
            {
                settingsView.ShowPanel(tabIndex);
            };
        }

        /// <summary>
        /// Opens help for the current help key and role as a modal dialog; if feedback was
        /// requested from it, the feedback dialog opens once help is closed. Any failure shows a
        /// generic error message.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var role = _authService.GetCurrentUser()?.Role;
                var dialog = new Views.Shared.HelpDialog(_currentHelpPage, role)
                {
                    Owner = this
                };
                new Views.Shared.AssistantPageHint(
                    _currentHelpPage,
                    "راهنمای lanneza",
                    "help").Track(dialog);
                dialog.ShowDialog();
                if (dialog.FeedbackRequested)
                    OpenFeedbackDialog();
            }
            catch (Exception)
            {
                Views.Shared.MessageDialog.ShowError(
                    "باز کردن راهنما ممکن نشد. لطفا دوباره تلاش کنید.", "راهنما", this);
            }
        }

        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFeedbackDialog();
        }

        /// <summary>
        /// Feedback needs IFeedbackService; if it cannot be resolved, an error is shown and no
        /// dialog opens. The dialog receives the help key, the help article's title, the type name
        /// of the frame's current page (or the help key when the frame is empty), and UI
        /// diagnostics.
        /// </summary>
        private void OpenFeedbackDialog()
        {
            IFeedbackService? feedbackService;
            try
            {
                feedbackService = App.Current.GetService<IFeedbackService>();
            }
            catch (Exception)
            {
                feedbackService = null;
            }

            if (feedbackService == null)
            {
                Views.Shared.MessageDialog.ShowError(
                    "ثبت بازخورد در این لحظه در دسترس نیست. لطفا بعدا تلاش کنید.",
                    "بازخورد", this);
                return;
            }

            var helpArticle = HelpContent.For(_currentHelpPage, _authService.GetCurrentUser()?.Role);
            var currentPageName = MainFrame?.Content?.GetType().Name ?? _currentHelpPage.ToString();
            var diagnostics = CollectUiDiagnostics();

            var dialog = new Views.Shared.FeedbackDialog(
                feedbackService,
                _currentHelpPage.ToString(),
                helpArticle.Title,
                currentPageName,
                diagnostics)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // A null result ends quietly. A rejected submission shows the returned message as an
            // error, an immediate send shows success, and any other accepted result is reported
            // under a saved title.
            var result = dialog.Result;
            if (result == null) return;

            if (!result.Accepted)
            {
                Views.Shared.MessageDialog.ShowError(result.Message, "ثبت بازخورد", this);
                return;
            }

            if (result.SentNow)
            {
                Views.Shared.MessageDialog.ShowSuccess(result.Message, "سپاسگزاریم", this);
                return;
            }

            Views.Shared.MessageDialog.ShowInfo(result.Message, "بازخورد ذخیره شد", this);
        }

        /// <summary>
        /// Collects the page title, window size, primary screen size and theme as labelled strings.
        /// Sizes are truncated to whole units, so a width of 1366.7 becomes 1366. If any read
        /// throws, the entries gathered so far are still returned.
        /// </summary>
        private Dictionary<string, string> CollectUiDiagnostics()
        {
            var diagnostics = new Dictionary<string, string>();

            try
            {
                diagnostics["صفحه"] = PageTitle?.Text ?? "-";
                diagnostics["اندازه پنجره"] = $"{(int)ActualWidth} x {(int)ActualHeight}";
                diagnostics["اندازه صفحه نمایش"] =
                    $"{(int)SystemParameters.PrimaryScreenWidth} x {(int)SystemParameters.PrimaryScreenHeight}";
                diagnostics["تم"] = ThemeManager.IsDarkMode ? "تاریک" : "روشن";
            }
            catch (Exception)
            {
            }

            return diagnostics;
        }

        /// <summary>
        /// Opens or refocuses the single assistant window, and hides the button instead when access
        /// has been lost. An existing window is restored from minimized, updated with page context,
        /// activated and focused. Otherwise a new one is created and given context before it is
        /// shown.
        /// </summary>
        private void ClinicAssistantButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanOpenAssistant())
            {
                ClinicAssistantButton.Visibility = Visibility.Collapsed;
                return;
            }

            if (_assistantWindow != null)
            {
                if (_assistantWindow.WindowState == WindowState.Minimized)
                    _assistantWindow.WindowState = WindowState.Normal;
                UpdateAssistantContext();
                _assistantWindow.Activate();
                _assistantWindow.FocusComposer();
                return;
            }

            var assistant = App.Current.GetService<IClinicAssistantService>();
            var window = new Views.Shared.AssistantWindow(
                assistant,
                this,
                _attachAssistantPlacement);
            window.CardMutationApplied += OnAssistantCardMutationApplied;
            window.Closed += (_, _) =>
            {
                window.CardMutationApplied -= OnAssistantCardMutationApplied;
                // The field is cleared only when it still points at this window, so closing an
                // older window cannot drop a newer one.
                if (ReferenceEquals(_assistantWindow, window))
                    _assistantWindow = null;
                if (!CanOpenAssistant())
                    ClinicAssistantButton.Visibility = Visibility.Collapsed;
            };
            _assistantWindow = window;
            UpdateAssistantContext();
            window.Show();
            window.Activate();
            window.FocusComposer();
        }

        private bool CanOpenAssistant()
        {
            var user = _authService.GetCurrentUser();
            // Requires an active user who can log in, a role allowed to use the assistant, and the
            // admin workspace, compared without regard to case; a null user fails the pattern.
            return user is { IsActive: true, CanLogin: true } &&
                   RoleAccess.CanUseClinicAssistant(user.Role) &&
                   string.Equals(
                       _authService.Workspace,
                       "admin",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Views register context hints here, and the newest pushed hint wins. The returned handle
        /// removes its hint on disposal and recomputes the context, falling back to the previous
        /// hint or to the shell page. KeepAssistantAvailable is applied when a window exists and,
        /// after a removal, only while hints remain.
        /// </summary>
        internal IDisposable PushAssistantPage(Views.Shared.AssistantPageHint hint)
        {
            _assistantPages.Add(hint);
            UpdateAssistantContext();
            if (_assistantWindow is not null)
                Views.Shared.AssistantPageHint.KeepAssistantAvailable(_assistantWindow);
            return new AssistantPageRegistration(() =>
            {
                // List.Remove deletes the first equal entry, so a hint pushed twice needs two
                // disposals to leave the stack.
                _assistantPages.Remove(hint);
                UpdateAssistantContext();
                if (_assistantPages.Count > 0 && _assistantWindow is not null)
                    Views.Shared.AssistantPageHint.KeepAssistantAvailable(_assistantWindow);
            });
        }

        /// <summary>
        /// Sends the top hint's key, title, entity id and page to the open assistant. With no hints
        /// it sends the shell's help key and page title with no entity. Nothing happens when no
        /// window is open.
        /// </summary>
        private void UpdateAssistantContext()
        {
            var page = _assistantPages.LastOrDefault();
            if (page is not null)
            {
                _assistantWindow?.UpdatePageContext(
                    page.Key, page.Title, page.EntityId, page.Page);
            }
            else
            {
                _assistantWindow?.UpdatePageContext(
                    _currentHelpPage, PageTitle?.Text, null, null);
            }
        }

        /// <summary>
        /// Disposable handle returned by PushAssistantPage; each Dispose call runs the removal
        /// callback.
        /// </summary>
        private sealed class AssistantPageRegistration : IDisposable
        {
            private readonly Action _close;
            public AssistantPageRegistration(Action close) => _close = close;
            public void Dispose() => _close();
        }

        /// <summary>
        /// The field is cleared before closing, so the window's Closed handler no longer sees it as
        /// current; exceptions from Close are ignored.
        /// </summary>
        private void CloseAssistantWindow()
        {
            var window = _assistantWindow;
            _assistantWindow = null;
            if (window is null)
                return;

            try
            {
                window.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// After the assistant applies a change, runs a delta sync when online. The open page is
        /// refreshed if the assistant's mirror is confirmed, or if the newest completed pull
        /// applied rows and differs from the pull seen before syncing. The handler stops after the
        /// await if this window has been replaced or assistant access was lost meanwhile, and it
        /// ends by recomputing the status bar.
        /// </summary>
        private async void OnAssistantCardMutationApplied(
            object? sender,
            AssistantCardDto card)
        {
            if (sender is not Views.Shared.AssistantWindow window)
                return;

            try
            {
                var offlineFirst = App.Current.GetService<IOfflineFirstService>();
                if (!offlineFirst.IsOnline)
                    return;

                var previous = offlineFirst.LastCompletedPull;
                await offlineFirst.DeltaSyncAsync();
                if (!ReferenceEquals(_assistantWindow, window) || !CanOpenAssistant())
                    return;
                if (await ConfirmAssistantMirrorAsync(offlineFirst) ||
                    (offlineFirst.LastCompletedPull is { AppliedCount: > 0 } current &&
                     current != previous))
                {
                    if (MainFrame?.Content is IRefreshableView view)
                        await view.RefreshAsync();
                }
                await CheckSyncStatusAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The animation starts before the theme flips, then the icon is switched to match the new
        /// theme.
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            PlayThemeToggleAnimation();
            ThemeManager.ToggleTheme();
            UpdateThemeIcon();
        }

        private void PlayThemeToggleAnimation()
        {
            try
            {
                // Plays the RotateIn storyboard from the button's resources when it exists;
                // otherwise nothing happens.
                if (ThemeToggleButton.Resources["RotateIn"] is Storyboard storyboard)
                {
                    storyboard.Begin();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateThemeIcon()
        {
            if (ThemeManager.IsDarkMode)
            {
                ThemeIconLight.Visibility = Visibility.Collapsed;
                ThemeIconDark.Visibility = Visibility.Visible;
            }
            else
            {
                ThemeIconLight.Visibility = Visibility.Visible;
                ThemeIconDark.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cached notifications from the last successful fetch; filters, read marks and local
        /// deletions all work on this list.
        /// </summary>
        private List<NotificationItem> _allNotifications = new List<NotificationItem>();
        /// <summary>
        /// One of all, unread or important. It decides which filter tab is highlighted and which
        /// items are rendered after each reload.
        /// </summary>
        private string _currentFilter = "all";

        private void NotificationButton_Click(object sender, RoutedEventArgs e)
        {
            NotificationPanel.Visibility = NotificationPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;

            // Opening the panel triggers a fresh load; closing it does not.
            if (NotificationPanel.Visibility == Visibility.Visible)
            {
                _ = LoadNotificationsAsync();
            }
        }

        private void CloseNotificationPanel_Click(object sender, RoutedEventArgs e)
        {
            NotificationPanel.Visibility = Visibility.Collapsed;
        }

        private void FilterAll_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = "all";
            UpdateFilterUI();
            RenderNotifications(_allNotifications);
        }

        private void FilterUnread_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = "unread";
            UpdateFilterUI();
            RenderNotifications(_allNotifications.Where(n => !n.IsRead).ToList());
        }

        private void FilterImportant_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = "important";
            UpdateFilterUI();
            RenderNotifications(_allNotifications.Where(n => n.IsImportant).ToList());
        }

        /// <summary>
        /// Clears all three tab backgrounds before highlighting the current one; an unknown filter
        /// value leaves no tab highlighted.
        /// </summary>
        private void UpdateFilterUI()
        {

            FilterAll.Background = System.Windows.Media.Brushes.Transparent;
            FilterUnread.Background = System.Windows.Media.Brushes.Transparent;
            FilterImportant.Background = System.Windows.Media.Brushes.Transparent;

            var activeBrush = (System.Windows.Media.Brush)FindResource("PrimaryExtraLightBrush");
            switch (_currentFilter)
            {
                case "all":
                    FilterAll.Background = activeBrush;
                    break;
                case "unread":
                    FilterUnread.Background = activeBrush;
                    break;
                case "important":
                    FilterImportant.Background = activeBrush;
                    break;
            }
        }

        /// <summary>
        /// Marks every cached item read, then refreshes the counters and the list.
        /// </summary>
        private void MarkAllAsRead_Click(object sender, RoutedEventArgs e)
        {
            foreach (var notification in _allNotifications)
            {
                notification.IsRead = true;
            }
            UpdateNotificationSummary();
            RenderNotifications(_allNotifications);
        }

        private void NotificationSettings_Click(object sender, RoutedEventArgs e)
        {
            // Closes the panel and opens settings through the same handler the sidebar uses.
            NotificationPanel.Visibility = Visibility.Collapsed;
            NavSettings_Click(sender, e);
        }

        /// <summary>
        /// Fetches notifications from the API and rebuilds the cache, counters and list. The
        /// loading flag drops overlapping calls, and finally clears it on every path. The cache is
        /// cleared only after the call returns, so a failed fetch keeps the previous list on
        /// screen.
        /// </summary>
        private async Task LoadNotificationsAsync()
        {
            if (_notificationsLoading)
                return;

            _notificationsLoading = true;
            try
            {
                var notifications = await _apiClient.GetNotificationsAsync();
                _allNotifications.Clear();
                // Priority 2 or lower counts as important, so priorities 1 and 2 are flagged and 3
                // is not. Creation time is converted from UTC to the clinic clock and shown in the
                // Persian calendar, or left empty when missing. Appointment-related items open the
                // sessions page when clicked.
                _allNotifications.AddRange(notifications.Select(item => new NotificationItem
                {
                    Id = item.Id.ToString(),
                    Title = item.Title,
                    Message = item.Message,
                    Type = item.NotificationType,
                    IsRead = item.IsRead,
                    IsImportant = item.Priority <= 2,
                    Time = item.CreatedAt.HasValue ? FormatPersianDateTime(ClinicManager.Core.Time.ClinicClock.FromUtc(item.CreatedAt.Value)) : string.Empty,
                    ActionText = item.ActionLabel ?? string.Empty,
                    ActionPage = item.RelatedEntityType == "appointment" ? AppPage.Sessions : null,
                    RelatedEntityType = item.RelatedEntityType,
                    RelatedEntityId = item.RelatedEntityId,
                }));

                var unreadCount = _allNotifications.Count(n => !n.IsRead);
                NotificationCount.Text = ToPersianDigits(unreadCount.ToString());
                NotificationBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;

                UnreadCount.Text = ToPersianDigits(unreadCount.ToString());
                UnreadBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateNotificationSummary();

                // Re-applies the current filter so a background reload keeps the tab the user
                // picked; the all case passes the cache list itself.
                var filtered = _currentFilter switch
                {
                    "unread" => _allNotifications.Where(n => !n.IsRead).ToList(),
                    "important" => _allNotifications.Where(n => n.IsImportant).ToList(),
                    _ => _allNotifications
                };

                RenderNotifications(filtered);
            }
            catch (Exception)
            {
            }
            finally
            {
                _notificationsLoading = false;
            }
        }

        private void OnNotificationTimer(object? sender, EventArgs e)
        {
            _ = LoadNotificationsAsync();
        }

        /// <summary>
        /// Derives every unread indicator from the cache: the summary line, the header badge and
        /// the filter-tab badge, each hidden at zero.
        /// </summary>
        private void UpdateNotificationSummary()
        {
            var unreadCount = _allNotifications.Count(n => !n.IsRead);
            if (unreadCount > 0)
            {
                NotificationSummary.Text = ToPersianDigits(unreadCount.ToString()) + " پیام خوانده نشده";
            }
            else
            {
                NotificationSummary.Text = "پیام جدیدی ندارید";
            }

            NotificationCount.Text = ToPersianDigits(unreadCount.ToString());
            NotificationBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;

            UnreadCount.Text = ToPersianDigits(unreadCount.ToString());
            UnreadBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the list with the EmptyNotifications placeholder kept as the last child,
        /// inserting each item just before it so the display order matches the input. For three
        /// items the children end up as first, second, third, placeholder.
        /// </summary>
        private void RenderNotifications(List<NotificationItem> notifications)
        {
            NotificationsList.Children.Clear();
            NotificationsList.Children.Add(EmptyNotifications);

            if (notifications.Count == 0)
            {
                EmptyNotifications.Visibility = Visibility.Visible;
                return;
            }

            EmptyNotifications.Visibility = Visibility.Collapsed;

            foreach (var notification in notifications)
            {
                var element = CreateNotificationElement(notification);
                NotificationsList.Children.Insert(NotificationsList.Children.Count - 1, element);
            }
        }

        /// <summary>
        /// Builds one clickable card with an icon, title, message, time footer and delete button.
        /// The notification type selects a set of theme brush keys, and unknown types use the info
        /// set.
        /// </summary>
        private Border CreateNotificationElement(NotificationItem notification)
        {
            string bgBrush, iconBg, iconColor, actionColor;
            switch (notification.Type)
            {
                case "warning":
                    bgBrush = "WarningLightBrush";
                    iconBg = "WarningLightBrush";
                    iconColor = "WarningTextBrush";
                    actionColor = "WarningBrush";
                    break;
                case "error":
                    bgBrush = "ErrorLightBrush";
                    iconBg = "ErrorLightBrush";
                    iconColor = "ErrorTextBrush";
                    actionColor = "ErrorBrush";
                    break;
                case "success":
                    bgBrush = "SuccessLightBrush";
                    iconBg = "SuccessLightBrush";
                    iconColor = "SuccessTextBrush";
                    actionColor = "SuccessBrush";
                    break;
                default:
                    bgBrush = "InfoLightBrush";
                    iconBg = "InfoLightBrush";
                    iconColor = "InfoTextBrush";
                    actionColor = "PrimaryBrush";
                    break;
            }

            System.Windows.Media.Brush GetBrush(string key)
            {
                return (System.Windows.Media.Brush)FindResource(key);
            }

            var backgroundBrush = GetBrush(bgBrush);
            var iconBgBrush = GetBrush(iconBg);

            // The 3-unit left border uses the action color for items unread at render time and is
            // transparent for read ones.
            var mainBorder = new Border
            {
                Background = backgroundBrush,
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = notification.IsRead ? Brushes.Transparent : GetBrush(actionColor)
            };

            // Hover switches to the icon background brush, and leaving restores the card
            // background.
            mainBorder.MouseEnter += (s, e) => mainBorder.Background = iconBgBrush;
            mainBorder.MouseLeave += (s, e) => mainBorder.Background = backgroundBrush;

            // A click marks the item read locally and, when its id is numeric, asks the server to
            // mark it read without waiting. Internal letters then open their detail dialog, items
            // with a target page navigate there, and everything else opens a generic detail
            // dialog; the panel is closed in each case.
            mainBorder.MouseLeftButtonUp += (s, e) =>
            {
                notification.IsRead = true;
                UpdateNotificationSummary();

                if (int.TryParse(notification.Id, out var notificationId))
                {
                    Views.Shared.NotificationInteraction.MarkReadBestEffortAsync(
                        notificationId, () => _apiClient.MarkNotificationReadAsync(notificationId));
                }

                if (notification.RelatedEntityType == "internal_letter" && notification.RelatedEntityId.HasValue)
                {
                    NotificationPanel.Visibility = Visibility.Collapsed;
                    new ClinicManager.App.Views.Letters.InternalLetterDetailDialog(_apiClient, notification.RelatedEntityId.Value)
                    {
                        Owner = this
                    }.ShowDialog();
                    return;
                }

                if (notification.ActionPage.HasValue)
                {
                    NotificationPanel.Visibility = Visibility.Collapsed;
                    NavigateTo(notification.ActionPage.Value);
                    return;
                }

                NotificationPanel.Visibility = Visibility.Collapsed;
                new ClinicManager.App.Views.Shared.NotificationDetailDialog(
                    notification.Title,
                    notification.Message,
                    notification.Time,
                    notification.Type,
                    notification.IsImportant)
                {
                    Owner = this
                }.ShowDialog();
            };

            // Three columns: the icon sized to its content, the text taking the remaining width,
            // and the delete button sized to its content.
            var grid = new Grid
            {
                Margin = new Thickness(14, 12, 14, 12)
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = iconBgBrush,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top
            };

            var iconText = new TextBlock
            {
                Text = notification.Icon,
                FontFamily = AppIcons.Font,
                FontSize = 20,
                Foreground = GetBrush(iconColor),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = iconText;
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            var contentPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var titlePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            titlePanel.Children.Add(new TextBlock
            {
                Text = notification.Title,
                FontSize = 14,
                FontWeight = notification.IsRead ? FontWeights.Normal : FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush")
            });

            // Important items get an extra icon after the title, in a fixed color that does not
            // follow the theme.
            if (notification.IsImportant)
            {
                titlePanel.Children.Add(new TextBlock
                {
                    Text = "\uE735",
                    FontFamily = AppIcons.Font,
                    FontSize = 12,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AB6400")),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            contentPanel.Children.Add(titlePanel);

            contentPanel.Children.Add(new TextBlock
            {
                Text = notification.Message,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            var footerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            footerPanel.Children.Add(new TextBlock
            {
                Text = notification.Time,
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush")
            });

            // The separator and action label appear only when the item has action text.
            if (!string.IsNullOrEmpty(notification.ActionText))
            {
                footerPanel.Children.Add(new TextBlock
                {
                    Text = " • ",
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush")
                });
                footerPanel.Children.Add(new TextBlock
                {
                    Text = notification.ActionText,
                    FontSize = 11,
                    Foreground = GetBrush(actionColor),
                    FontWeight = FontWeights.Medium
                });
            }
            contentPanel.Children.Add(footerPanel);

            Grid.SetColumn(contentPanel, 1);
            grid.Children.Add(contentPanel);

            var actionBtn = new Button
            {
                Width = 28,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "حذف"
            };
            actionBtn.Content = new TextBlock
            {
                Text = "\uE894",
                FontFamily = AppIcons.Font,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Deletion removes the item from the cache only, updates the counters and re-renders
            // with the current filter; the routed Click is marked handled.
            actionBtn.Click += (s, e) =>
            {
                e.Handled = true;
                _allNotifications.Remove(notification);
                UpdateNotificationSummary();
                var filtered = _currentFilter switch
                {
                    "unread" => _allNotifications.Where(n => !n.IsRead).ToList(),
                    "important" => _allNotifications.Where(n => n.IsImportant).ToList(),
                    _ => _allNotifications
                };
                RenderNotifications(filtered);
            };
            Grid.SetColumn(actionBtn, 2);
            grid.Children.Add(actionBtn);

            mainBorder.Child = grid;

            return mainBorder;
        }

        /// <summary>
        /// Sets the header badge alone and touches neither the cache nor the other counters, so the
        /// next load or summary update overwrites it.
        /// </summary>
        public void UpdateNotificationCount(int count)
        {
            NotificationCount.Text = ToPersianDigits(count.ToString());
            NotificationBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation, stops the clock and status timers. Outside tests it shuts the
            // whole application down; under tests it only closes this window.
            var result = Views.Shared.MessageDialog.ShowConfirmResult(
                "آیا می‌خواهید از برنامه خارج شوید؟",
                "خروج",
                null);

            if (result == MessageBoxResult.Yes)
            {
                _clockTimer.Stop();
                _syncStatusTimer?.Stop();
                if (!IsTestEnvironment())
                    System.Windows.Application.Current?.Shutdown();
                else
                    Close();
            }
        }

        /// <summary>
        /// Closes the assistant and stops the timers before calling the base, then returns early if
        /// closing was cancelled. Otherwise it detaches the API, sync and view-model handlers,
        /// disposes the view model, and shuts the application down when no other visible window
        /// remains and it is not running under tests.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            CloseAssistantWindow();
            _notificationTimer?.Stop();
            try
            {
                _clockTimer?.Stop();
                _syncStatusTimer?.Stop();
            }
            catch
            {
            }

            base.OnClosing(e);

            if (e.Cancel)
                return;

            _apiClient.OnSessionExpired -= HandleSessionExpired;
            _syncService.OnSyncCompleted -= OnSyncCompletedRefreshOpenPage;
            _syncService.OnSyncCompleted -= OnSyncCompletedFlushFeedback;
            if (DataContext is ViewModels.MainViewModel mainVm)
            {
                mainVm.OnSessionInvalidated -= HandleSessionInvalidated;
                mainVm.Dispose();
            }

            try
            {
                // A login window shown just before Close counts as visible, so logout and session
                // recovery keep the application running, while a plain close with nothing else
                // open ends it.
                var anotherOpenWindow =
                    System.Windows.Application.Current?.Windows.OfType<Window>().Any(w => w != this && w.IsVisible) ==
                    true;
                if (!anotherOpenWindow && !IsTestEnvironment())
                    System.Windows.Application.Current?.Shutdown();
            }
            catch
            {
            }
        }

        private static bool IsTestEnvironment()
        {
            // Detects a test host by any loaded assembly whose full name starts with xunit,
            // ignoring case.
            return AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                a.FullName?.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) == true);
        }

        private void HandleSessionExpired(object? sender, EventArgs e)
        {
            // Passes the event arguments on only when they are CredentialSessionExpiredEventArgs;
            // for plain EventArgs the expiry record is null and no session comparison is made.
            RecoverSession(
                invalidated: false,
                expiration: e as CredentialSessionExpiredEventArgs);
        }

        private void HandleSessionInvalidated(object? sender, EventArgs e)
        {
            RecoverSession(invalidated: true);
        }

        /// <summary>
        /// Single recovery path for expiry and invalidation, posted to the dispatcher so it runs on
        /// the UI thread whatever raised it. It returns without effect when recovery has already
        /// begun, when an expiry arrives while nobody is logged in, or when IsCurrent reports that
        /// the expiry does not match the stored credentials. Otherwise it latches the flag, closes
        /// the assistant, logs out, shows the login window with a message and closes this window.
        /// </summary>
        private void RecoverSession(
            bool invalidated,
            CredentialSessionExpiredEventArgs? expiration = null)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_sessionRecoveryPending ||
                    (!invalidated && !_authService.IsLoggedIn) ||
                    (expiration is not null &&
                     !expiration.IsCurrent(App.Current.GetService<ICredentialStorage>())))
                    return;

                _sessionRecoveryPending = true;
                CloseAssistantWindow();
                _authService.Logout();
                new LoginWindow(
                    "نشست ورود شما منقضی یا باطل شده است. دوباره وارد شوید؛ تغییرات همگام‌نشده روی این دستگاه محفوظ‌اند.").Show();
                Close();
            });
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation, closes the assistant and logs out before opening a new login
            // window and closing this one, the same order session recovery uses.
            var result = Views.Shared.MessageDialog.ShowConfirmResult(
                "آیا می‌خواهید از حساب کاربری خارج شوید؟",
                "خروج از حساب",
                null);

            if (result == MessageBoxResult.Yes)
            {
                CloseAssistantWindow();
                _authService.Logout();

                var loginWindow = new LoginWindow();
                loginWindow.Show();
                Close();
            }
        }

        /// <summary>
        /// Local states for UpdateSyncStatusDisplay; every value without its own case, including
        /// Offline, takes the offline branch.
        /// </summary>
        private enum SyncStatusType
        {
            Synced = 0,
            Pending = 1,
            Syncing = 2,
            Offline = 3,
            OnlineNotHydrated = 4,
        }
    }
}
