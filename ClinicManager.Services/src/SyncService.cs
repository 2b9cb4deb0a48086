using ClinicManager.Api;
using ClinicManager.Core.Exceptions;
using ClinicManager.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// Periodic push/pull sync with adaptive backoff; reports each cycle through OnSyncCompleted and
/// connection changes through OnConnectionStatusChanged.
/// </summary>
public class SyncService : ISyncService
{
    private readonly IApiClient _apiClient;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IClinicalImageService? _clinicalImages;
    private readonly ILogger<SyncService>? _logger;
    private System.Threading.Timer? _syncTimer;
    private System.Threading.Timer? _connectionCheckTimer;
    private readonly TimeSpan _connectionCheckInterval = TimeSpan.FromSeconds(30);

    // Adaptive backoff: while everything is fine we push fast (30 s); each
    // consecutive failure slows the cycle towards 5 min so a dead server is
    // not hammered. The first success snaps back to MinInterval.
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MidInterval = TimeSpan.FromSeconds(120); // 2 min
    private static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(300); // 5 min
    private int _consecutiveFailures = 0;

    /// <summary>
    /// Worked example: failures 0–1 give 30 s, 2–3 give 120 s, 4 and above give 300 s; the counter
    /// is capped at 10, so it never wraps.
    /// </summary>
    private TimeSpan CurrentInterval => _consecutiveFailures switch
    {
        0 or 1 => MinInterval,
        2 or 3 => MidInterval,
        _ => MaxInterval,
    };

    // Cached connection flag, updated by the periodic ping (CheckConnectionAsync),
    // the sync cycle and the offline-first service's status event.
    private bool _isOnline;

    public event EventHandler<bool>? OnConnectionStatusChanged;
    public event EventHandler<SyncCompletedEventArgs>? OnSyncCompleted;

    /// <summary>
    /// This reads the offline-first service's flag, not the cached _isOnline that the ping and the
    /// event handler maintain, so the two can differ between probes.
    /// </summary>
    public bool IsOnline => _offlineFirst.IsOnline;
    public DateTime? LastSyncTime => _offlineFirst.LastSyncTime;
    public int PendingOperationsCount => _offlineFirst.PendingCount;

    public SyncService(
        IApiClient apiClient,
        IOfflineFirstService offlineFirst,
        ILogger<SyncService>? logger = null,
        IClinicalImageService? clinicalImages = null)
    {
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _logger = logger;
        _clinicalImages = clinicalImages;

        // The change check stops a repeated status from the offline-first service raising a
        // duplicate event for subscribers.
        _offlineFirst.OnConnectionStatusChanged += (_, isOnline) =>
        {
            if (_isOnline != isOnline)
            {
                _isOnline = isOnline;
                OnConnectionStatusChanged?.Invoke(this, _isOnline);
            }
        };
    }

    public async Task StartAsync()
    {
        _logger?.LogInformation("Starting sync service...");

        // The first ping runs immediately (zero due time), so the cached connection flag is set
        // before the first sync at 10 s.
        _connectionCheckTimer = new System.Threading.Timer(
            async _ => await CheckConnectionAsync(),
            null,
            TimeSpan.Zero,
            _connectionCheckInterval);

        // The timer fires once; the callback reschedules it after every cycle, so later runs
        // follow CurrentInterval.
        _syncTimer = new System.Threading.Timer(
            async _ => { await TrySyncAsync(); RescheduleSyncTimer(); },
            null,
            TimeSpan.FromSeconds(10),
            System.Threading.Timeout.InfiniteTimeSpan);

        // Re-enqueue stranded queue rows before the first sync cycle, so
        // already-stuck changes are retried once the connection allows.
        try
        {
            // A failure here is logged and swallowed so startup still completes; the timers are
            // already running and the sync cycle also recovers rows while offline.
            await _offlineFirst.RecoverMissingQueueRowsAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Startup queue recovery will retry on the next sync cycle");
        }
    }

    /// <summary>
    /// Reschedules the periodic timer to the current adaptive interval so the
    /// cycle actually slows while the server keeps failing and snaps back to the
    /// 30 s fast path on recovery.
    /// </summary>
    private void RescheduleSyncTimer()
    {
        var interval = CurrentInterval;
        try
        {
            // The due time is set to the new interval with no period, so the next cycle waits a full
            // interval from the end of this one.
            _syncTimer?.Change(interval, System.Threading.Timeout.InfiniteTimeSpan);
            _logger?.LogDebug("Sync timer re-scheduled. Failures={F}, Interval={I}s",
                _consecutiveFailures, (int)interval.TotalSeconds);
        }
        catch (ObjectDisposedException) { /* timer torn down during shutdown */ }
    }

    public void Stop()
    {
        _logger?.LogInformation("Stopping sync service...");
        // Disposing does not wait for a callback already running; a cycle in progress can still
        // finish and raise OnSyncCompleted.
        _syncTimer?.Dispose();
        _syncTimer = null;
        _connectionCheckTimer?.Dispose();
        _connectionCheckTimer = null;
    }

    public async Task SyncAsync()
    {
        try
        {
            _logger?.LogInformation("Starting sync...");

            await _offlineFirst.RefreshConnectionAsync();

            if (!_offlineFirst.IsOnline)
            {
                // Best-effort: re-enqueue any stranded local rows while we
                // can't push, so they're already in the queue the moment
                // connectivity returns.
                await _offlineFirst.RecoverMissingQueueRowsAsync();

                _isOnline = false;
                OnSyncCompleted?.Invoke(this, new SyncCompletedEventArgs
                {
                    Success = false,
                    Error = "آفلاین هستید",
                    SyncedCount = 0
                });
                _logger?.LogInformation("Sync aborted: offline");
                return;
            }

            // ── Per-leg, failure-isolated sync ──
            // Push (queue) and pull (delta) are independent. A failure in one
            // leg must NOT suppress the other. A DbBusyException means the local
            // database writer was busy; the operations stay queued and the next
            // cycle picks them up. Anything else is treated as a real failure.
            var pendingBefore = _offlineFirst.PendingCount;
            var unsyncedBefore = _offlineFirst.UnsyncedCount;

            Exception? pushError = null;
            Exception? pullError = null;

            // ── PUSH: deferred outbox drain + clinical image queue ──
            try
            {
                await _offlineFirst.ProcessQueueAsync();

                if (_clinicalImages is not null)
                    await _clinicalImages.ReconcileAsync();
            }
            catch (Exception ex)
            {
                pushError = ex;
                _logger?.LogError(ex, "Push (queue processing) failed; continuing to pull");
            }

            // ── PULL: delta sync ──
            try
            {
                await _offlineFirst.DeltaSyncAsync();
            }
            catch (Exception ex)
            {
                pullError = ex;
                _logger?.LogError(ex, "Pull (delta sync) failed");
            }

            var pendingAfter = _offlineFirst.PendingCount;

            // ── Did the push leg make no progress? ──
            // Operations were unsynced before the drain and the count did not
            // shrink, even though the drain itself did not throw.
            var outcome = _offlineFirst.LastPushOutcome;
            // A drain that returns normally can still leave rejected, conflicted or failed writes;
            // these make the cycle count as a failure.
            var conflicted = outcome is not null && outcome.AnythingLeftBehind;

            // Stalled means nothing left the unsynced set even though the drain did not throw;
            // with zero unsynced before, this is never true.
            var pushStalled = pushError is null
                && unsyncedBefore > 0
                && _offlineFirst.UnsyncedCount >= unsyncedBefore;

            // SUCCESS = both legs cleanly done AND the attempt left nothing
            // behind (rejected, conflicted or failed writes count as failure).
            var syncSucceeded = pushError is null
                && pullError is null
                && !pushStalled
                && !conflicted;

            // A busy local writer on any leg is transient contention, not a
            // server failure, so it does not raise the failure counter — but only
            // while the push is making progress and left nothing behind.
            var transientBusy = !syncSucceeded
                && (pushError is DbBusyException || pullError is DbBusyException)
                && (pushError is null or DbBusyException)
                && (pullError is null or DbBusyException)
                && !pushStalled
                && !conflicted;

            if (syncSucceeded || transientBusy)
            {
                _consecutiveFailures = 0;
            }
            else
            {
                // Capped at 10; any value of 4 or more already gives MaxInterval, so the cap only
                // keeps the counter bounded.
                _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 10);
            }

            // Delivery work performed: the count reported by the drain, or the
            // shrink of the pending queue when no outcome is available. The event
            // fires on failed cycles too, so listeners can still refresh.
            var synced = outcome?.Succeeded ?? Math.Max(0, pendingBefore - pendingAfter);

            // Must be built before the notification below and after the counter update, since it
            // reads the same error and stall flags.
            var errorMessage = BuildSyncErrorMessage(pushError, pullError, pushStalled, pendingAfter, outcome);

            OnSyncCompleted?.Invoke(this, new SyncCompletedEventArgs
            {
                Success = syncSucceeded,
                Error = errorMessage,
                SyncedCount = Math.Max(0, synced),
                // Discount links repaired during this cycle are handed to the
                // listeners with the notification.
                LinkedDiscountRepairs = _offlineFirst.ConsumeDiscountRepairs()
            });

            if (syncSucceeded)
                _logger?.LogInformation("Sync completed. Synced {Count} items", synced);
            else
                _logger?.LogWarning("Sync finished WITH FAILURES: {Error} (pending before={Before}, after={After})",
                    errorMessage, pendingBefore, pendingAfter);
        }
        catch (Exception ex)
        {
            // This catch covers failures outside the isolated legs, such as the connection refresh
            // or the offline recovery.
            _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 10);
            _logger?.LogError(ex, "Sync failed (consecutive failures: {N}, next interval: {S}s)",
                _consecutiveFailures, (int)CurrentInterval.TotalSeconds);

            OnSyncCompleted?.Invoke(this, new SyncCompletedEventArgs
            {
                Success = false,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Builds a clear status for the user, classifying WHY something ended up
    /// not-yet-delivered: a local busy retry is reported as in progress rather
    /// than as a server fault.
    /// </summary>
    private static string? BuildSyncErrorMessage(
        Exception? pushError, Exception? pullError, bool pushStalled, int pendingAfter,
        PushOutcome? outcome)
    {
        var pushBusy = pushError is DbBusyException;
        var pullBusy = pullError is DbBusyException;

        // Transient local contention on the attempted leg(s): the operation is
        // still queued and will go out next cycle. Only reported this way while
        // the push did not stall and left nothing behind.
        var genuinelyBusy = (pushError is null or DbBusyException)
                            && (pullError is null or DbBusyException)
                            && (pushBusy || pullBusy);
        // The busy message is used only when nothing else went wrong, so a stall or left-behind
        // writes are never hidden as "in progress".
        if (genuinelyBusy && !pushStalled && outcome is not { AnythingLeftBehind: true })
        {
            return "ثبت اطلاعات در حال انجام است؛ همگام‌سازی خودکار دوباره تلاش می‌کند.";
        }

        // Busy noise is dropped so the real cause is reported.
        if (pushBusy) pushError = null;
        if (pullBusy) pullError = null;

        if (pushError is not null && pullError is not null)
            return $"ارسال و دریافت هر دو ناموفق بود ({pendingAfter} مورد در صف مانده).";
        if (pushError is not null)
            return $"ارسال تغییرات محلی ناموفق بود ({pendingAfter} مورد در صف مانده).";
        if (pullError is not null)
            return "دریافت تغییرات سرور ناموفق بود.";
        if (outcome is { AnythingLeftBehind: true })
        {
            // Both legs ran but the server answered some writes with a rejection
            // or a version conflict. Say so instead of reporting a clean pass.
            var parts = new List<string>();
            if (outcome.Rejected > 0) parts.Add($"{outcome.Rejected} مورد به‌دلیل نداشتن دسترسی رد شد");
            if (outcome.Conflicted > 0) parts.Add($"{outcome.Conflicted} مورد تعارض نسخه داشت");
            if (outcome.Failed > 0) parts.Add($"{outcome.Failed} مورد ناموفق ماند");
            // Worked example: 10 attempted, 7 succeeded, 2 conflicted and 1 failed gives one
            // message listing the conflict part and the failure part.
            return $"از {outcome.Attempted} تغییر، {outcome.Succeeded} مورد ثبت شد و " +
                   string.Join("، ", parts) + ".";
        }
        if (pushStalled)
            return $"هیچ‌کدام از {pendingAfter} مورد در صف ارسال نشد — سرور آن‌ها را نپذیرفت.";
        return null;
    }

    /// <summary>
    /// Catches anything that would otherwise escape an async void timer callback and crash the
    /// process.
    /// </summary>
    private async Task TrySyncAsync()
    {
        try
        {
            await SyncAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Auto sync failed");
        }
    }

    private async Task CheckConnectionAsync()
    {
        try
        {
            var isOnline = await _apiClient.PingAsync();

            // Keep the cached flag in sync with the remote probe and notify
            // subscribers when it changes; a switch to online triggers a sync.
            if (isOnline != _isOnline)
            {
                _isOnline = isOnline;
                OnConnectionStatusChanged?.Invoke(this, _isOnline);
                _logger?.LogInformation("Connection status: {Status}", _isOnline ? "Online" : "Offline");

                if (_isOnline)
                {
                    _logger?.LogInformation("Connection restored - triggering sync");
                    // Started without awaiting so the ping callback returns at once; it can
                    // overlap with a timer-driven cycle.
                    _ = Task.Run(() => SyncAsync());
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from the ping counts as offline, but the event is raised only on a
            // change from online.
            if (_isOnline)
            {
                _isOnline = false;
                OnConnectionStatusChanged?.Invoke(this, false);
                _logger?.LogWarning(ex, "Connection check failed - going offline");
            }
        }
    }
}
