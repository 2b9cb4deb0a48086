using System.Windows.Threading;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Services;

/// <summary>
/// Locks the app once when the current licence is expired. A null licence never triggers the lock.
/// </summary>
public sealed class LicenseExpiryWatchdog
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(15);

    private readonly ILicenseService _licenseService;
    private readonly Action _onExpired;
    private DispatcherTimer? _timer;

    
    public bool HasFired { get; private set; }

    public LicenseExpiryWatchdog(ILicenseService licenseService, Action onExpired)
    {
        _licenseService = licenseService;
        _onExpired = onExpired;
    }

    
    public bool ShouldLock()
    {
        // After firing, it stays silent until Rearm, so onExpired runs at most once per arming.
        if (HasFired) return false;
        var lic = _licenseService.CurrentLicense;
        return lic != null && lic.IsExpired;
    }

    
    public bool CheckNow()
    {
        if (!ShouldLock()) return false;
        HasFired = true;
        _onExpired();
        return true;
    }

    
    public void Start(TimeSpan? interval = null)
    {
        // Start is idempotent while a timer exists. If the immediate check locks, no timer is
        // created, and Rearm can start it later.
        if (_timer is not null) return;

        // چک فوری هم می‌زنیم تا لایسنسی که همان وقت منقضی می‌شود همین حالا قفل شود
        if (CheckNow()) return;

        _timer = new DispatcherTimer { Interval = interval ?? DefaultInterval };
        // The timer stops itself after the first lock. Ticks run on the UI thread through the
        // dispatcher.
        _timer.Tick += (_, _) => { if (CheckNow()) Stop(); };
        _timer.Start();
    }

    
    public void Rearm()
    {
        HasFired = false;
        if (_timer is null) Start(); // قبلاً منقضی بود و واچ‌داگ برنگشته بود
        // اگر تایمر هنوز فعال است چیزی لازم نیست: چک بعدی خودش HasFired را می‌بیند
    }

    
    public void Stop()
    {
        if (_timer is null) return;
        _timer.Stop();
        _timer = null;
    }
}
