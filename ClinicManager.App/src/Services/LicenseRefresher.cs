using System.Windows.Threading;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Services;

/// <summary>
/// Keeps the license status fresh while the app is open.
///
/// RefreshOnceAsync pulls the newest status from the license service
/// (bounded by <see cref="StartupTimeout"/> so a dead or unreachable server
/// can never stall startup), and Start() schedules the same refresh on a
/// repeating timer for the whole session.
/// </summary>
public sealed class LicenseRefresher
{
    /// <summary>Default interval between scheduled refreshes.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(3);

    /// <summary>Default bound for a single refresh attempt.</summary>
    public static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(6);

    private readonly ILicenseService _licenseService;
    private DispatcherTimer? _timer;
    private bool _running;

    public LicenseRefresher(ILicenseService licenseService)
    {
        _licenseService = licenseService;
    }

    /// <summary>
    /// One refresh attempt, bounded by <paramref name="timeout" /> (or
    /// <see cref="StartupTimeout"/>) so a dead server never blocks.
    /// Re-entrancy guarded — an attempt already in flight returns false
    /// immediately instead of stacking requests. Returns whether the refresh
    /// itself succeeded; the caller decides what to do with that.
    /// </summary>
    public async Task<bool> RefreshOnceAsync(TimeSpan? timeout = null)
    {
        // The flag is only read and written on the dispatcher thread that calls in, so a plain
        // bool is enough; a concurrent call sees true and returns false without queuing a second
        // server request.
        if (_running)
            return false;

        _running = true;
        try
        {
            var refresh = _licenseService.RefreshFromServerAsync();
            // A timeout only stops the wait: the abandoned refresh task keeps running, but
            // _running is cleared in finally, so a later call can start a second request alongside
            // it.
            return await Task.WhenAny(refresh, Task.Delay(timeout ?? StartupTimeout))
                == refresh && await refresh;
        }
        catch
        {
            // An exception escaping here would crash the app; failure means
            // "keep current".
            return false;
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Runs <see cref="RefreshOnceAsync"/> every <paramref name="interval" />
    /// (or <see cref="DefaultInterval"/>) until <see cref="Stop"/>. Does nothing
    /// if the timer is already running.
    /// </summary>
    public void Start(TimeSpan? interval = null)
    {
        // Calling Start again after Stop creates a fresh timer because Stop nulls the field.
        if (_timer is not null)
            return;

        _timer = new DispatcherTimer { Interval = interval ?? DefaultInterval };
        // Scheduled ticks allow 30 seconds rather than the six-second startup bound, since nothing
        // waits on them; the result is discarded and RefreshOnceAsync never throws.
        _timer.Tick += async (_, _) => await RefreshOnceAsync(TimeSpan.FromSeconds(30));
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }
}
