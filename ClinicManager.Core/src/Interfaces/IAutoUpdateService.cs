/*
 * Declares the update workflow: checking for a newer version, downloading it with optional
 * progress and cancellation, and installing it. Events report availability, download progress,
 * state changes, readiness to install and errors. Callers can read State, HasUpdate,
 * IsReadyToInstall and DownloadProgress between calls. ResolvePendingUpdateOnStartup is
 * synchronous and returns an UpdateRecoveryDecision.
 */
using ClinicManager.Core.Updates;

namespace ClinicManager.Core.Interfaces;

public interface IAutoUpdateService
{
    string CurrentVersion { get; }

    string LatestVersion { get; }

    bool HasUpdate { get; }

    UpdateState State { get; }

    double DownloadProgress { get; }

    bool IsMandatoryUpdate { get; }

    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Progress can come through the optional IProgress argument, and the interface also declares
    /// an OnDownloadProgressChanged event.
    /// </summary>
    Task<UpdateDownloadResult> DownloadUpdateAsync(
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);

    Task<bool> InstallUpdateAsync();
    Task<UpdateDownloadResult> StartBackgroundDownloadAsync(CancellationToken ct = default);
    Task<bool> InstallUpdateOneClickAsync();
    bool IsReadyToInstall { get; }
    event EventHandler<UpdateCheckResult> OnUpdateReadyToInstall;
    Task<bool> IsDownloadedAndVerifiedAsync();

    /// <summary>
    /// DownloadPageUrl is nullable, so callers should check it before offering the browser route.
    /// </summary>
    string? DownloadPageUrl { get; }
    Task<bool> OpenDownloadInBrowserAsync();

    void CancelDownload();

    event EventHandler<UpdateCheckResult>? OnUpdateAvailable;
    event EventHandler<DownloadProgress>? OnDownloadProgressChanged;
    event EventHandler<UpdateState>? OnStateChanged;
    event EventHandler<string>? OnError;

    /// <summary>
    /// The interval is nullable, so auto-check can be switched on or off without giving an
    /// interval.
    /// </summary>
    void SetAutoCheck(bool enabled, TimeSpan? interval = null);

    Task<List<UpdateHistoryItem>> GetUpdateHistoryAsync();

    ClinicManager.Core.Updates.UpdateRecoveryDecision ResolvePendingUpdateOnStartup();
}
