/*
 * Drives the update dialog as a state machine over UpdateDialogState, fed both by user commands
 * and by events from IAutoUpdateService. The constructor subscribes to the service's progress,
 * error and state events. SetUpdateInfo fills in version and release data and may jump straight to
 * ReadyToInstall when a verified installer already exists. The Action command then downloads,
 * installs or retries depending on State, and the button text and enable flags are recomputed from
 * State through change notifications.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.Infrastructure;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.ViewModels;

/// <summary>
/// ViewModel for the update dialog
/// </summary>
public partial class UpdateDialogViewModel : ObservableObject
{
    private readonly IAutoUpdateService _updateService;
    /// <summary>
    /// Created fresh by each DownloadAsync call and cancelled by CancelDownload; it is null until
    /// the first download starts.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Raised only by Cancel, always with false.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty]
    private string _currentVersion = "1.0.0";

    [ObservableProperty]
    private string _newVersion = "1.0.0";

    [ObservableProperty]
    private long _fileSize;

    [ObservableProperty]
    private string? _releaseNotes;

    [ObservableProperty]
    private bool _isMandatory;

    /// <summary>
    /// Every setter raises change notifications for the listed computed properties.
    /// ShowWebsiteFallback also depends on HasTriedInstall, so it is notified from there as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(CanExecuteAction))]
    [NotifyPropertyChangedFor(nameof(IsDownloading))]
    [NotifyPropertyChangedFor(nameof(IsUpdating))]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyPropertyChangedFor(nameof(ShowWebsiteFallback))]
    private UpdateDialogState _state = UpdateDialogState.Ready;

    [ObservableProperty]
    private string _statusText = "آماده دانلود";

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private long _bytesDownloaded;

    [ObservableProperty]
    private double _downloadSpeed;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWebsiteFallback))]
    private bool _hasTriedInstall;

    public UpdateDialogViewModel(IAutoUpdateService updateService)
    {
        _updateService = updateService;
        CurrentVersion = updateService.CurrentVersion;

        // Hook up to update service events
        updateService.OnDownloadProgressChanged += (_, progress) =>
        {
            ProgressPercentage = progress.Percentage;
            BytesDownloaded = progress.BytesDownloaded;
            DownloadSpeed = progress.SpeedBytesPerSecond;
        };

        // An error that arrives while ReadyToInstall only records the message, so the Install
        // button stays available; in any other state it moves the dialog to Failed.
        updateService.OnError += (_, error) =>
        {
            ErrorMessage = error;

            // Keep ReadyToInstall state so user can retry Install
            if (State is UpdateDialogState.ReadyToInstall)
                return;

            State = UpdateDialogState.Failed;
            StatusText = "به‌روزرسانی کامل نشد. می‌توانید دوباره تلاش کنید یا از وب‌سایت دانلود کنید.";
        };

        // Service states without a mapping leave both State and StatusText unchanged. Failed keeps
        // the current StatusText, so a more specific message set by DownloadAsync or InstallAsync
        // survives.
        updateService.OnStateChanged += (_, state) =>
        {
            State = state switch
            {
                Core.Interfaces.UpdateState.Downloading => UpdateDialogState.Downloading,
                Core.Interfaces.UpdateState.Verifying => UpdateDialogState.Verifying,
                Core.Interfaces.UpdateState.ReadyToInstall => UpdateDialogState.ReadyToInstall,
                Core.Interfaces.UpdateState.Installing => UpdateDialogState.Installing,
                Core.Interfaces.UpdateState.Failed => UpdateDialogState.Failed,
                _ => State
            };

            StatusText = state switch
            {
                Core.Interfaces.UpdateState.Downloading => "در حال دانلود...",
                Core.Interfaces.UpdateState.Verifying => "در حال تایید...",
                Core.Interfaces.UpdateState.ReadyToInstall => "آماده نصب",
                Core.Interfaces.UpdateState.Installing => "در حال نصب...",
                Core.Interfaces.UpdateState.Failed => StatusText,
                _ => StatusText
            };
        };
    }

    /// <summary>
    /// Set update info from check result
    /// </summary>
    public void SetUpdateInfo(UpdateCheckResult result)
    {
        NewVersion = result.NewVersion ?? "نامشخص";
        FileSize = result.FileSize;
        ReleaseNotes = result.ReleaseNotesFa ?? result.ReleaseNotes;
        IsMandatory = result.IsMandatory;

        // Re-launch scenario: if the installer is already downloaded and verified,
        // jump straight to "Install" instead of forcing a re-download.
        _ = DetectAlreadyDownloadedAsync();
    }

    /// <summary>
    /// Acts only while State is still Ready, so it cannot overwrite a download that has already
    /// started or a state set by a service event. Any exception is swallowed and the dialog simply
    /// stays Ready.
    /// </summary>
    private async Task DetectAlreadyDownloadedAsync()
    {
        try
        {
            if (State != UpdateDialogState.Ready)
                return;

            var already = await _updateService.IsDownloadedAndVerifiedAsync();
            if (already)
            {
                State = UpdateDialogState.ReadyToInstall;
                StatusText = "آماده نصب";
            }
        }
        catch
        {
            // ignore — user can still click Download
        }
    }

    public string FileSizeFormatted => DownloadProgress.FormatBytes(FileSize);

    public bool HasReleaseNotes => !string.IsNullOrEmpty(ReleaseNotes);

    public bool IsDownloading => State == UpdateDialogState.Downloading;

    /// <summary>
    /// True for Downloading, Verifying, ReadyToInstall and Installing.
    /// </summary>
    public bool IsUpdating => State is not UpdateDialogState.Ready and not UpdateDialogState.Failed;

    /// <summary>
    /// A mandatory update can never be dismissed, and an optional one only before any work has
    /// started.
    /// </summary>
    public bool CanCancel => !IsMandatory && State == UpdateDialogState.Ready;

    /// <summary>
    /// Enabled in exactly the three states ActionAsync handles; in the other states the button is
    /// inert.
    /// </summary>
    public bool CanExecuteAction => State == UpdateDialogState.Ready || State == UpdateDialogState.ReadyToInstall || State == UpdateDialogState.Failed;

    /// <summary>
    /// Shown only after an install attempt has ended in Failed. A failed download without any
    /// install attempt does not show it.
    /// </summary>
    public bool ShowWebsiteFallback => State == UpdateDialogState.Failed && HasTriedInstall;

    public string DownloadPageUrl => _updateService.DownloadPageUrl;

    public string ActionButtonText => State switch
    {
        UpdateDialogState.Ready => "دانلود و نصب",
        UpdateDialogState.Downloading => "در حال دانلود...",
        UpdateDialogState.Verifying => "در حال تایید...",
        UpdateDialogState.ReadyToInstall => "نصب",
        UpdateDialogState.Installing => "در حال نصب...",
        UpdateDialogState.Failed => "تلاش مجدد",
        _ => "دانلود"
    };

    /// <summary>
    /// These two are plain computed properties with no generated notifications, so DownloadAsync
    /// raises their change events by hand.
    /// </summary>
    public string DownloadStatusText =>
        $"{DownloadProgress.FormatBytes(BytesDownloaded)} / {DownloadProgress.FormatBytes(FileSize)}";

    /// <summary>
    /// The speed is truncated to a whole number before formatting; for example, 1536.7 becomes 1536
    /// bytes.
    /// </summary>
    public string SpeedText =>
        $"سرعت: {DownloadProgress.FormatBytes((long)DownloadSpeed)}/ثانیه";

    [RelayCommand]
    private async Task ActionAsync()
    {
        // States not listed here do nothing, which matches CanExecuteAction being false for them.
        switch (State)
        {
            case UpdateDialogState.Ready:
                await DownloadAsync();
                break;
            case UpdateDialogState.ReadyToInstall:
                await InstallAsync();
                break;
            case UpdateDialogState.Failed:
                // If a verified installer already exists on disk, retry the
                // install directly instead of forcing a fresh download.
                if (await _updateService.IsDownloadedAndVerifiedAsync())
                    await InstallAsync();
                else
                    await DownloadAsync();
                break;
        }
    }

    private async Task DownloadAsync()
    {
        try
        {
            StatusText = "در حال دانلود...";
            _downloadCts = new CancellationTokenSource();
            
            // Progress<T> runs this callback on the synchronization context captured at
            // construction. It sets the same properties as the OnDownloadProgressChanged handler,
            // so both sources may update them.
            var progress = new Progress<DownloadProgress>(p =>
            {
                ProgressPercentage = p.Percentage;
                BytesDownloaded = p.BytesDownloaded;
                DownloadSpeed = p.SpeedBytesPerSecond;
                OnPropertyChanged(nameof(DownloadStatusText));
                OnPropertyChanged(nameof(SpeedText));
            });

            var result = await _updateService.DownloadUpdateAsync(progress, _downloadCts.Token);

            // A successful download flows straight into installing, so a single click both
            // downloads and installs. InstallAsync still refuses unless the service itself reports
            // ReadyToInstall.
            if (result.Success)
            {
                StatusText = "دانلود کامل شد. در حال نصب...";
                await InstallAsync();
            }
            else
            {
                State = UpdateDialogState.Failed;
                ErrorMessage = result.Error;
                StatusText = "دانلود کامل نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.";
            }
        }
        catch (OperationCanceledException)
        {
            State = UpdateDialogState.Ready;
            StatusText = "دانلود لغو شد";
        }
        catch (Exception ex)
        {
            State = UpdateDialogState.Failed;
            ErrorMessage = ex.Message;
            StatusText = "دانلود کامل نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.";
        }
        finally
        {
            // Refreshes the byte and speed texts on every exit path, including failure and
            // cancellation.
            OnPropertyChanged(nameof(DownloadStatusText));
            OnPropertyChanged(nameof(SpeedText));
        }
    }

    private async Task InstallAsync()
    {
        // Set before any check, so even an install that is rejected by the guard below enables the
        // website fallback once State is Failed.
        HasTriedInstall = true;
        try
        {
            StatusText = "در حال نصب... برنامه ریستارت می‌شود.";

            // Only install once the service reports a verified installer is ready.
            if (_updateService.State != Core.Interfaces.UpdateState.ReadyToInstall)
            {
                State = UpdateDialogState.Failed;
                StatusText = "نصب انجام نشد. می‌توانید دوباره تلاش کنید یا از وب‌سایت دانلود کنید.";
                return;
            }

            State = UpdateDialogState.Installing;

            // When this returns true, State stays Installing unless a later service event changes
            // it.
            var success = await _updateService.InstallUpdateAsync();

            if (!success)
            {
                State = UpdateDialogState.Failed;
                StatusText = "نصب انجام نشد. می‌توانید دوباره تلاش کنید یا از وب‌سایت دانلود کنید.";
            }
        }
        catch (Exception ex)
        {
            State = UpdateDialogState.Failed;
            ErrorMessage = ex.Message;
            StatusText = "نصب انجام نشد. می‌توانید دوباره تلاش کنید یا از وب‌سایت دانلود کنید.";
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        // Cancels both the local token and the service, then switches to Ready immediately without
        // waiting for DownloadAsync. If the download then ends with OperationCanceledException,
        // DownloadAsync sets the same state and text again.
        _downloadCts?.Cancel();
        _updateService.CancelDownload();
        State = UpdateDialogState.Ready;
        StatusText = "دانلود لغو شد";
    }

    [RelayCommand]
    private void Cancel()
    {
        // Outside Ready, or for a mandatory update, this does nothing, so the dialog cannot be
        // closed mid-update.
        if (CanCancel)
        {
            CloseRequested?.Invoke(this, false);
        }
    }
}
