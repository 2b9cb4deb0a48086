using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.Services;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    private readonly IAuthService _authService;
    private readonly ISyncService _syncService;
    private readonly IAutoUpdateService _updateService;
    private readonly IOfflineFirstService? _offlineFirst;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    /// <summary>
    /// Revalidation guard used with Interlocked: 0 means idle and 1 means a check is running. It is
    /// an int because Interlocked.CompareExchange has no bool overload.
    /// </summary>
    private int _revalidating;

    // Subscriptions to shared services — unsubscribed in Dispose so the services do not keep this ViewModel alive.
    private EventHandler<SyncConflictEventArgs>? _conflictHandler;
    private EventHandler<SyncRejectedEventArgs>? _rejectionHandler;
    private EventHandler<bool>? _connectionHandler;
    private EventHandler<SyncCompletedEventArgs>? _syncHandler;
    private EventHandler<UpdateCheckResult>? _availableHandler;
    private EventHandler<UpdateCheckResult>? _readyHandler;
    private EventHandler<UpdateState>? _stateHandler;
    private EventHandler<DownloadProgress>? _progressHandler;
    private EventHandler<string>? _errorHandler;

    public event EventHandler? OnSessionInvalidated;

    [ObservableProperty]
    private User? _currentUser;

    [ObservableProperty]
    private string _pageTitle = "داشبورد";

    [ObservableProperty]
    private string _pageSubtitle = "خوش آمدید";

    [ObservableProperty]
    private bool _isOnline;

    [ObservableProperty]
    private string _lastSyncTime = "-";

    [ObservableProperty]
    private bool _hasUpdate;

    [ObservableProperty]
    private string _latestVersion = string.Empty;

    [ObservableProperty]
    private bool _isMandatoryUpdate;

    [ObservableProperty]
    private bool _isUpdateReadyToInstall;

    [ObservableProperty]
    private string _headerUpdateText = "نسخه جدید آماده است (نصب با ۱ کلیک)";

    private UpdateCheckResult? _lastUpdateCheckResult;
    private string? _shownMandatoryVersion;
    private bool _isInstallingUpdate;

    public MainViewModel(
        IAuthService authService,
        ISyncService syncService,
        IAutoUpdateService updateService,
        IOfflineFirstService? offlineFirst = null)
    {
        _authService = authService;
        _syncService = syncService;
        _updateService = updateService;
        _offlineFirst = offlineFirst;

        // Optimistic-lock collisions (another device edited the same record first) are surfaced on
        // the device that lost the race so a clinician is never left wondering why their save
        // silently "didn't take".
        if (_offlineFirst != null)
        {
            _offlineFirst.OnConflictDetected += _conflictHandler = (_, args) =>
            {
                // Only conflicts that need a human choice and carry a Conflict object open the
                // dialog. Automatically resolved ones are ignored here.
                if (!args.RequiresManualResolution || args.Conflict == null) return;

                // Server rejections have no pair of values to choose between; they go down the
                // rejection path, never the "keep/discard your version" dialog.
                if (args.Conflict.IsServerRejection) return;
                // The event may be raised off the UI thread, and the dialog must be created on the
                // dispatcher. With no Application (shutdown), nothing is shown.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        ConflictResolutionDialog.Show(_offlineFirst, args.Conflict);
                    }
                    catch
                    {
                        // A broken resolution dialog must never take the main window down.
                    }
                });
            };

            // Changes the server refused, and changes that could not be sent, are told to the user
            // as notices on the UI thread.
            _offlineFirst.OnSyncRejected += _rejectionHandler = (_, args) =>
            {
                // An event with neither rejections nor terminal failures produces no toast.
                if (!args.HasAnything) return;

                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        ShowRejectionNotice(args);
                    }
                    catch
                    {
                        // A failed notification must never take the main window down.
                    }
                });
            };
        }

        _syncService.OnConnectionStatusChanged += _connectionHandler = (sender, online) =>
        {
            IsOnline = online;

            if (online)
            {
                // Reconnecting triggers an update check. The command method itself catches
                // failures, so the unawaited call cannot crash the handler.
                CheckForUpdatesAsync();
            }
        };

        _syncService.OnSyncCompleted += _syncHandler = (sender, args) =>
        {
            if (args.Success)
            {
                // This is clinic-local time formatted as hours and minutes, for example 14:05. It
                // is updated only when a sync succeeds, so a failed sync keeps the previous time.
                LastSyncTime = ClinicManager.Core.Time.ClinicClock.Now.ToString("HH:mm");

                // Recheck the session after every successful round trip, that is the moment the
                // server last spoke.
                _ = RevalidateSessionAsync();
            }
        };

        _updateService.OnUpdateAvailable += _availableHandler = (_, result) =>
        {
            DispatchUpdate(() =>
            {
                // A queued dispatch can run after Dispose, so a disposed instance must not touch
                // update state or open a dialog.
                if (_disposed) return;

                _lastUpdateCheckResult = result;
                RefreshUpdateHeader();

                // A mandatory build gets the dialog once per version; an optional one is
                // downloaded in the background.
                if (result.IsMandatory && _shownMandatoryVersion != result.NewVersion)
                {
                    _shownMandatoryVersion = result.NewVersion;
                    ShowUpdateDialogCommand.Execute(null);
                }
                else if (!result.IsMandatory)
                {
                    // Optional downloads run off the UI thread, and with CancellationToken.None
                    // they are not stopped by Dispose.
                    _ = Task.Run(async () =>
                    {
                        try { await _updateService.StartBackgroundDownloadAsync(CancellationToken.None); }
                        catch { /* failure state is reflected by the service */ }
                    });
                }
            });
        };

        _updateService.OnUpdateReadyToInstall += _readyHandler = (_, result) =>
        {
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                IsUpdateReadyToInstall = true;
                HeaderUpdateText = $"نسخه جدید آماده است (نسخه {result.NewVersion} - نصب با ۱ کلیک)";
            });
        };

        _updateService.OnStateChanged += _stateHandler = (_, _) =>
        {
            DispatchUpdate(RefreshUpdateHeader);
        };

        _updateService.OnDownloadProgressChanged += _progressHandler = (_, progress) =>
        {
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // Progress events queued before a state change can arrive late. Checking the state
                // stops them from overwriting a newer header such as ready-to-install.
                if (_updateService.State == UpdateState.Downloading)
                {
                    HeaderUpdateText = $"در حال دریافت نسخه جدید ({progress.Percentage:0}٪)";
                }
            });
        };

        _updateService.OnError += _errorHandler = (_, error) =>
        {
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                ToastService.Warning(error);
            });
        };

        LoadCurrentUser();
        RefreshUpdateHeader();

        // Settle any update left pending by an earlier run, then restore the ready-to-install
        // header if a verified download is already there.
        try { _updateService.ResolvePendingUpdateOnStartup(); } catch { /* a UI must never crash on it */ }
        _ = Task.Run(async () =>
        {
            try
            {
                if (!await _updateService.IsDownloadedAndVerifiedAsync())
                    return;

                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    IsUpdateReadyToInstall = true;
                    HeaderUpdateText = $"نسخه جدید آماده است (نسخه {_updateService.LatestVersion} - نصب با ۱ کلیک)";
                });
            }
            catch { /* best effort, the regular check below will retry */ }
        });

        _ = Task.Run(async () =>
        {
            // Give startup (first sync pull, view load) a head start before the first update check.
            try { await Task.Delay(TimeSpan.FromMinutes(2), _lifetime.Token); }
            catch (OperationCanceledException) { return; }

            try
            {
                var r = await _updateService.CheckForUpdatesAsync(_lifetime.Token);
                // Mandatory updates are not downloaded here. They go through the once-per-version
                // dialog raised by OnUpdateAvailable.
                if (r.HasUpdate && !r.CheckFailed && !r.IsMandatory)
                    await _updateService.StartBackgroundDownloadAsync(CancellationToken.None);
            }
            catch { /* never blocks startup */ }
        });

        // One startup check happens above. Keep checking while the app stays open, so an install
        // that never restarts still learns about new versions.
        _updateService.SetAutoCheck(true);
    }

    /// <summary>
    /// Builds the notice for changes the server refused because the user's role does not allow them.
    /// </summary>
    internal static string BuildRejectionMessage(IReadOnlyList<SyncRejection> rejections)
    {
        // Distinct is applied after formatting, so two rejections that describe the same way
        // appear once. An empty list gives only the header and footer text.
        var lines = rejections.Select(r => "• " + r.Describe()).Distinct().ToList();
        return "این تغییرات به سرور ثبت نشدند چون نقش کاربری شما اجازه آن‌ها را ندارد:\n\n"
            + string.Join("\n", lines)
            + "\n\nتلاش مجدد فایده‌ای ندارد؛ این تغییرات روی این دستگاه باقی می‌مانند ولی هرگز به سرور نمی‌روند. برای انجام این کارها با مدیر کلینیک هماهنگ کنید.";
    }

    internal static string BuildTerminalFailureMessage(IReadOnlyList<SyncRejection> failures)
    {
        var lines = failures.Select(r => "• " + r.Describe()).Distinct().ToList();
        return "این تغییرات روی سرور ثبت نشدند:\n\n"
            + string.Join("\n", lines)
            + "\n\nداده روی این دستگاه محفوظ است و خودکار دوباره فرستاده نمی‌شود. برای «تلاش دوباره» یا «دور انداختن»، روی نشانگر همگام‌سازی در نوار پایین پنجره کلیک کنید.";
    }

    private static void ShowRejectionNotice(SyncRejectedEventArgs args)
    {
        // Each non-empty list produces its own toast, so one event can show two warnings.
        if (args.Rejections.Count > 0) ToastService.Warning(BuildRejectionMessage(args.Rejections));
        if (args.TerminalFailures.Count > 0) ToastService.Warning(BuildTerminalFailureMessage(args.TerminalFailures));
    }

    private void LoadCurrentUser()
    {
        CurrentUser = _authService.GetCurrentUser();
    }

    /// <summary>Marshals onto the UI thread without swallowing the action when there is no dispatcher (tests / headless).</summary>
    private static void DispatchUpdate(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.InvokeAsync(action);
        else action();
    }

    /// <summary>Refreshes every header update indicator from the service's single source of truth.</summary>
    private void RefreshUpdateHeader()
    {
        HasUpdate = _updateService.HasUpdate;
        LatestVersion = _updateService.LatestVersion;
        IsMandatoryUpdate = _updateService.IsMandatoryUpdate;
        IsUpdateReadyToInstall = _updateService.IsReadyToInstall;

        // The cached dialog state belongs to the update being offered right now. Once that offer
        // goes away, keeping a stale copy around could reopen a dialog for something that no
        // longer exists here.
        if (!HasUpdate) _lastUpdateCheckResult = null;

        HeaderUpdateText = _updateService.State switch
        {
            UpdateState.ReadyToInstall => $"نسخه {LatestVersion} آماده نصب است (نصب با ۱ کلیک)",
            UpdateState.Downloading => "در حال دریافت نسخه جدید…",
            UpdateState.Verifying => "در حال بررسی فایل به‌روزرسانی…",
            UpdateState.Installing => "در حال آماده‌سازی و راه‌اندازی نصب…",
            UpdateState.Failed when HasUpdate => "دریافت نسخه جدید ناموفق بود؛ تلاش دوباره",
            _ => HasUpdate ? $"نسخه جدید {LatestVersion} موجود است" : string.Empty
        };
        // UpdateBadgeText is computed from HasUpdate and LatestVersion and has no change
        // notification of its own, so it is raised here after both are set.
        OnPropertyChanged(nameof(UpdateBadgeText));
    }

    [RelayCommand]
    private void Logout()
    {
        _authService.Logout();
    }

    [RelayCommand]
    private async Task SyncAsync()
    {
        await _syncService.SyncAsync();
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            // The early return leaves _lastUpdateCheckResult and the header untouched, so a
            // network failure does not hide an update that was already known.
            if (result.CheckFailed)
            {
                // A failed CHECK is not "no update available": keep whatever state was already
                // known and let the next trigger retry.
                LogUpdateCheckFailure(result.Error);
                return;
            }

            // The header indicator follows the result of this check too.
            DispatchUpdate(() =>
            {
                // A result is cached only when it offers an update. The dialog needs it, and a
                // no-update result would be cleared by RefreshUpdateHeader anyway.
                _lastUpdateCheckResult = result.HasUpdate ? result : null;
                RefreshUpdateHeader();
            });
        }
        catch (Exception ex)
        {
            LogUpdateCheckFailure(ex.Message);
        }
    }

    private static void LogUpdateCheckFailure(string? error)
    {
        // Intentionally silent: errors reported by the service already raise a toast through OnError.
    }

    [RelayCommand]
    private void ShowUpdateDialog()
    {
        // Without a current check result the dialog would have nothing to show.
        if (!HasUpdate || _lastUpdateCheckResult == null) return;

        // A fresh dialog view model is built on each open, filled from the cached check result.
        var updateVm = new UpdateDialogViewModel(_updateService);
        updateVm.SetUpdateInfo(_lastUpdateCheckResult);

        var dialog = new UpdateDialog(updateVm)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    [RelayCommand]
    private async Task InstallUpdateOneClickAsync()
    {
        // This is a re-entrancy guard for this instance. The command awaits, so a second
        // invocation can arrive before the first one finishes.
        if (_isInstallingUpdate) return;

        // A second request while a download, check or install is already running must not start
        // another one. Failed is deliberately NOT busy, so "تلاش دوباره" (which routes here)
        // restarts the download.
        if (_updateService.State is UpdateState.Downloading or UpdateState.Verifying
            or UpdateState.Installing) return;

        _isInstallingUpdate = true;
        // Captured before any change so that failure paths can restore the header exactly as the
        // user saw it.
        var previousText = HeaderUpdateText;
        try
        {
            if (!_updateService.IsReadyToInstall)
            {
                // Nothing verified yet (download still pending, or the check found an update but
                // never downloaded one). Starting the download here also recovers from a failed
                // earlier attempt; the header text tracks it through the same state changes.
                await _updateService.StartBackgroundDownloadAsync(_lifetime.Token);
                RefreshUpdateHeader();
                return;
            }

            HeaderUpdateText = "در حال آماده‌سازی و راه‌اندازی نصب...";
            var started = await _updateService.InstallUpdateOneClickAsync();
            // false means no installer was handed off. The ready flag is read back from the
            // service rather than assumed, because it may have changed.
            if (!started)
            {
                // Nothing was handed off: restore the header instead of leaving a false
                // "preparing" label.
                IsUpdateReadyToInstall = _updateService.IsReadyToInstall;
                HeaderUpdateText = previousText;
            }
        }
        catch (Exception ex)
        {
            // An unexpected failure must reach the user, never die in a fire-and-forget command.
            ToastService.Error($"خطا در آغاز نصب: {ex.Message}");
            IsUpdateReadyToInstall = _updateService.IsReadyToInstall;
            HeaderUpdateText = previousText;
        }
        finally
        {
            _isInstallingUpdate = false;
        }
    }

    public string UpdateBadgeText => HasUpdate ? $"نسخه جدید {LatestVersion} موجود است" : "";

    /// <summary>
    /// Re-checks the logged-in user and raises OnSessionInvalidated if the account is no longer valid.
    /// One check at a time: every sync completion fires this, and several can queue up.
    /// </summary>
    private async Task RevalidateSessionAsync()
    {
        if (_disposed || !_authService.IsLoggedIn) return;
        // Only one revalidation runs at a time: the CompareExchange sets the flag from 0 to 1, and
        // any call that finds it already at 1 returns at once instead of queuing. The finally
        // block always puts it back to 0, so a throwing revalidation cannot lock out later checks.
        if (Interlocked.CompareExchange(ref _revalidating, 1, 0) != 0) return;

        try
        {
            // The _disposed check is repeated after the await because Dispose may run while the
            // server call is in flight, and a disposed view model must not raise a logout.
            if (!await _authService.RevalidateCurrentUserAsync() && !_disposed)
                OnSessionInvalidated?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            Interlocked.Exchange(ref _revalidating, 0);
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent: a second call returns before unsubscribing or cancelling again.
        if (_disposed) return;
        _disposed = true;

        // Cancelling first stops the delayed startup check and any one-click download started with
        // the lifetime token.
        _lifetime.Cancel();

        _updateService.OnUpdateAvailable -= _availableHandler;
        _updateService.OnUpdateReadyToInstall -= _readyHandler;
        _updateService.OnStateChanged -= _stateHandler;
        _updateService.OnDownloadProgressChanged -= _progressHandler;
        _updateService.OnError -= _errorHandler;
        _syncService.OnConnectionStatusChanged -= _connectionHandler;
        _syncService.OnSyncCompleted -= _syncHandler;

        if (_offlineFirst != null)
        {
            _offlineFirst.OnConflictDetected -= _conflictHandler;
            _offlineFirst.OnSyncRejected -= _rejectionHandler;
        }

        // Automatic checking is turned off last, matching the SetAutoCheck(true) at the end of the
        // constructor.
        _updateService.SetAutoCheck(false);
    }

    public string UserDisplayName => CurrentUser?.FullName ?? "کاربر";
    public string UserInitial => CurrentUser?.Initial ?? "ک";
    public string UserRole => GetRoleDisplayName(CurrentUser?.Role);

    private static string GetRoleDisplayName(string? role) => ClinicManager.Core.Enums.UserRoleLabels.Display(role);
}
