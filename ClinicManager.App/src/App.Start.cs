using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Logging;
using ClinicManager.App.Services;
using ClinicManager.App.Themes;
using ClinicManager.App.Views;
using ClinicManager.App.Views.License;
using ClinicManager.App.Views.Setup;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Installation;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using ClinicManager.Infrastructure.Services;
using ClinicManager.Services.Pos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ClinicManager.App;

/// <summary>The start sequence and the session's background work.</summary>
public partial class App
{
    private const string AfterExitArgument = "--after-exit=";

    private SingleInstanceManager? _singleInstance;
    private FileLoggerProvider? _fileLogger;
    private Microsoft.Extensions.Logging.ILogger? _logger;
    private LicenseRefresher? _licenseRefresher;
    private LicenseExpiryWatchdog? _licenseWatchdog;
    private TokenRefreshBackgroundService? _tokenRefresh;
    private ISessionTimeoutService? _sessionTimeout;

    /// <summary>
    /// async void: the licence and setup steps await services; ShutdownMode stays
    /// OnExplicitShutdown until LoginWindow is open, so closing a licence or setup dialog does
    /// not end the program by itself.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The uninstall command Windows runs for this program (registered by the installer) opens
        // only the uninstall window; the program ends when it closes.
        if (e.Args.Contains(UninstallEntry.Argument))
        {
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new UninstallWindow().Show();
            return;
        }

        // A restart (ClinicSwitchService.Restart) passes the old process id; the old process
        // still holds the single-instance mutex until it exits.
        WaitForPreviousProcess(e.Args);

        _singleInstance = new SingleInstanceManager();
        if (!_singleInstance.TryAcquire())
        {
            var uri = e.Args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            if (uri is null || !SingleInstanceManager.ForwardToPrimary(uri))
                MessageDialog.ShowInfo("برنامه هم‌اکنون باز است.", "مدیریت کلینیک");
            Shutdown();
            return;
        }
        _singleInstance.UriReceived += _ => Dispatcher.BeginInvoke(BringMainWindowToFront);
        _singleInstance.StartListener();

        var logDir = Path.Combine(ClinicWorkspace.Root!, "logs");
        BindingErrorTraceListener.Install(logDir);
        _fileLogger = new FileLoggerProvider(logDir);
        _logger = _fileLogger.CreateLogger(typeof(App).FullName!);
        // A handler's exception (e.g. a save the service refused) is shown and the program goes on.
        DispatcherUnhandledException += (_, args) =>
        {
            _logger.LogError(args.Exception, "Unhandled UI exception");
            MessageDialog.ShowError(UserFacingError.Safe(args.Exception));
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _logger.LogCritical(args.ExceptionObject as Exception, "Unhandled exception");

        try
        {
            // A pending clinic switch moves database files, so it runs before anything opens the
            // database; then the live database is created or migrated and repaired.
            var switchOutcome = ClinicDatabase.OpenWorkspace();
            if (switchOutcome is not null)
                _logger.LogInformation("Clinic workspace switched from {From} to {To} (restored: {Restored})",
                    switchOutcome.From, switchOutcome.To, switchOutcome.RestoredExisting);

            Services = ConfigureServices(_fileLogger);

            if (switchOutcome is not null)
                ClinicSwitchService.CompleteSwitch(GetService<ICredentialStorage>(), switchOutcome);

            ThemeManager.LoadSavedTheme();

            if (!await PassLicenseGateAsync() || !await RunFirstSetupAsync())
            {
                Shutdown();
                return;
            }

            StartBackgroundWork();

            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new LoginWindow().Show();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Start failed");
            MessageDialog.ShowError(UserFacingError.Safe(ex, "برنامه باز نشد. جزئیات در پوشه گزارش‌ها ثبت شد."), "خطا در شروع برنامه");
            Shutdown(1);
        }
    }

    /// <summary>
    /// The licence gate. Returns true only when the licence service holds a valid licence.
    /// </summary>
    private async Task<bool> PassLicenseGateAsync()
    {
        var licenseService = GetService<ILicenseService>();
        _licenseRefresher = new LicenseRefresher(licenseService);

        // Loads the saved licence (true only when it is valid); a saved but expired licence is
        // still loaded into CurrentLicense.
        await licenseService.LoadSavedLicenseAsync();
        // A saved licence is refreshed from the server once, bounded so a dead server cannot
        // stall the start.
        if (licenseService.CurrentLicense is not null)
            await _licenseRefresher.RefreshOnceAsync();

        while (!licenseService.IsLicenseValid)
        {
            var passed = licenseService.CurrentLicense is { IsExpired: true } expired
                ? OfferLicenseRenewal(licenseService, expired, owner: null)
                : ActivateLicense(licenseService);
            if (!passed) return false;
        }
        return true;
    }

    /// <summary>
    /// No licence on this PC: the start page, then the licence file. Returns false when the
    /// user closes either, or when a clinic switch restarts the program.
    /// </summary>
    private static bool ActivateLicense(ILicenseService licenseService)
    {
        while (true)
        {
            var start = new LicenseStartView();
            start.ShowDialog();
            if (start.Result != LicenseStartView.StartResult.ActivateLicense) return false;

            var keyView = new LicenseKeyView(licenseService);
            if (keyView.ShowDialog() == true && keyView.ActivationResult is { } result)
            {
                // A licence of another clinic opens that clinic's data: the program restarts.
                if (ClinicSwitchService.OfferSwitchIfDifferentClinic(
                        result.License?.ClinicId, result.License?.ClinicName, null, true))
                    return false;

                // The licence came with a generated admin account: show its sign-in details.
                if (result.DefaultAdmin is { } admin)
                    new CredentialsDialog(admin.Username, admin.TempPassword).ShowDialog();
                return true;
            }
            if (!keyView.WentBack) return false;
        }
    }

    /// <summary>
    /// The licence (or trial) has expired: buy, enter a new licence, or leave. Returns true
    /// only when a new licence was activated.
    /// </summary>
    private static bool OfferLicenseRenewal(ILicenseService licenseService, LicenseInfo expired, Window? owner)
    {
        while (true)
        {
            var dialog = new LicenseExpiredDialog(expired.IsTrialMode, expired.ClinicName);
            if (owner is not null) dialog.Owner = owner;
            dialog.ShowDialog();

            switch (dialog.Result)
            {
                case LicenseExpiredDialog.Choice.Buy:
                    var buy = new BuyLicenseDialog();
                    if (owner is not null) buy.Owner = owner;
                    buy.ShowDialog();
                    continue;
                case LicenseExpiredDialog.Choice.EnterLicense:
                    var enter = new EnterLicenseDialog();
                    if (owner is not null) enter.Owner = owner;
                    if (enter.ShowDialog() != true || !enter.LicenseActivatedSuccessfully) continue;
                    if (ClinicSwitchService.OfferSwitchIfDifferentClinic(
                            enter.ActivatedLicense?.ClinicId, enter.ActivatedLicense?.ClinicName, owner, true))
                        return false;
                    if (licenseService.IsLicenseValid) return true;
                    continue;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// First run on this PC: the admin password when no admin exists yet, then the clinic and its
    /// rooms when the clinic is not set up. Returns false when the user leaves a required step.
    /// </summary>
    private async Task<bool> RunFirstSetupAsync()
    {
        var authService = GetService<IAuthService>();
        var licenseService = GetService<ILicenseService>();
        if (!await authService.HasAdminUserAsync())
        {
            var passwordSetup = new PasswordSetupView(authService, licenseService.CurrentLicense!);
            if (passwordSetup.ShowDialog() != true || !passwordSetup.SetupCompleted) return false;
        }

        var clinicService = GetService<IClinicService>();
        if (!await clinicService.IsClinicSetupCompleteAsync())
        {
            var clinicSetup = new ClinicSetupView(clinicService);
            if (clinicSetup.ShowDialog() != true || !clinicSetup.SetupCompleted) return false;

            // Rooms can be skipped (the view reports success then).
            new RoomSetupView(GetService<IRoomService>()).ShowDialog();
        }
        return true;
    }

    /// <summary>
    /// Work that runs for the whole session: licence refresh and expiry lock, token refresh, the
    /// inactivity timeout and the card reader. Sync, notifications and session-expiry recovery
    /// are started by MainWindow itself.
    /// </summary>
    private void StartBackgroundWork()
    {
        var licenseService = GetService<ILicenseService>();
        _licenseRefresher!.Start();
        _licenseWatchdog = new LicenseExpiryWatchdog(licenseService, OnLicenseExpired);
        _licenseWatchdog.Start();

        _tokenRefresh = new TokenRefreshBackgroundService(
            GetService<ITokenRefreshService>(), GetService<ICredentialStorage>());
        _tokenRefresh.Start();

        // The timeout only counts while someone is signed in (it checks for an access token),
        // and any key or mouse press in any window counts as activity.
        _sessionTimeout = GetService<ISessionTimeoutService>();
        _sessionTimeout.TimeoutWarning += (_, args) => Dispatcher.BeginInvoke(() =>
            ToastService.Warning($"به دلیل عدم فعالیت، تا {Math.Ceiling(args.TimeRemaining.TotalMinutes)} دقیقه دیگر از حساب خارج می‌شوید."));
        _sessionTimeout.SessionTimedOut += (_, _) => Dispatcher.BeginInvoke(OnSessionTimedOut);
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, _) => RegisterUserActivity()));
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, _) => RegisterUserActivity()));
        _sessionTimeout.Start();

        _ = StartPosAsync();
    }

    /// <summary>
    /// Connects the card reader from the saved settings; without one, or when it cannot be
    /// reached, the program runs without it.
    /// </summary>
    private async Task StartPosAsync()
    {
        try
        {
            var settings = await GetService<ISettingsService>().LoadAsync();
            await PosBootstrapper.ConfigureAndMaybeStartAsync(GetService<IPosService>(), settings, _logger);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "POS start skipped");
        }
    }

    /// <summary>A timeout stops the service; the next activity (at sign-in) starts it again.</summary>
    private void RegisterUserActivity()
    {
        if (_sessionTimeout is null) return;
        if (_sessionTimeout.IsRunning) _sessionTimeout.RegisterActivity();
        else _sessionTimeout.Start();
    }

    /// <summary>
    /// The timeout already cleared the stored session; sign out and return to the login window,
    /// which is shown before the main window closes so the program stays open.
    /// </summary>
    private void OnSessionTimedOut()
    {
        var mainWindow = Windows.OfType<MainWindow>().FirstOrDefault();
        if (mainWindow is null) return;
        GetService<IAuthService>().Logout();
        new LoginWindow("به دلیل عدم فعالیت از حساب خارج شدید. دوباره وارد شوید.").Show();
        mainWindow.Close();
    }

    /// <summary>
    /// The licence expired while the program was open: the expiry dialog over the open window; the
    /// program closes unless a new licence is activated.
    /// </summary>
    private void OnLicenseExpired()
    {
        var licenseService = GetService<ILicenseService>();
        var owner = Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? MainWindow;
        if (licenseService.CurrentLicense is { } expired && OfferLicenseRenewal(licenseService, expired, owner))
        {
            _licenseWatchdog?.Rearm();
            return;
        }
        Shutdown();
    }

    private void BringMainWindowToFront()
    {
        var window = Windows.OfType<MainWindow>().FirstOrDefault()
                     ?? Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static void WaitForPreviousProcess(string[] args)
    {
        var arg = args.FirstOrDefault(a => a.StartsWith(AfterExitArgument, StringComparison.Ordinal));
        if (arg is null || !int.TryParse(arg[AfterExitArgument.Length..], out var pid)) return;
        try
        {
            using var previous = Process.GetProcessById(pid);
            previous.WaitForExit(TimeSpan.FromSeconds(15));
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _licenseWatchdog?.Stop();
        _licenseRefresher?.Stop();
        _tokenRefresh?.Dispose();
        (Services as IDisposable)?.Dispose();
        _fileLogger?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
