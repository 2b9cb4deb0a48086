/*
 * Guards and forwards psychological-test billing calls to the server API. Every public method
 * first passes ReadyAsync, which checks the caller's role and connectivity. For ordinary calls it
 * also drains the offline queue and refuses while financial changes are still pending. PricesAsync
 * skips that wait, and SetPriceAsync uses the manager check instead. The data-changing calls then
 * run RefreshAsync, whose result is exposed through MirrorRefreshPending.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;

namespace ClinicManager.Services;

public sealed class PsychTestBillingService
{
    private readonly IApiClient _api;
    private readonly IOfflineFirstService _offline;
    private readonly IAuthService _auth;
    private readonly IDbContextFactory<ClinicDbContext> _factory;
    private readonly ISyncService _sync;
    /// <summary>
    /// Set true when a refresh starts; it turns false only if the sync reports success, so a failed
    /// or thrown sync leaves it true.
    /// </summary>
    public bool MirrorRefreshPending { get; private set; }
    public PsychTestBillingService(IApiClient api, IOfflineFirstService offline, IAuthService auth, IDbContextFactory<ClinicDbContext> factory, ISyncService sync)
    { _api = api; _offline = offline; _auth = auth; _factory = factory; _sync = sync; }
    private async Task ReadyAsync(bool management = false, bool skipQueueWait = false)
    {
        var role = _auth.GetCurrentUser()?.Role ?? "";
        // The management flag picks the manager check over the booking-money check; with no
        // current user, an empty role is checked.
        if (!(management ? RoleAccess.IsManagerRole(role) : RoleAccess.CanCorrectBookingMoney(role)))
            throw new UnauthorizedAccessException("دسترسی مالی آزمون مجاز نیست.");
        if (!_offline.IsOnline)
            throw new InvalidOperationException("برای ثبت یا مشاهده دریافت آزمون، اینترنت لازم است. بدهی همگام‌شده در پرونده قابل مشاهده است.");
        // Management calls and PricesAsync stop here, so they neither process the queue nor look
        // at pending operations.
        if (management || skipQueueWait) return;
        await _offline.ProcessQueueAsync();
        if (await _offline.RunDbGuardedAsync(async () =>
        {
            using var db = _factory.CreateDbContext();
            // If any operation of these entity types is still pending after the queue was
            // processed, the call fails instead of reaching the server.
            string[] kinds = ["Payment", "Refund", "Client", "Session", "Appointment", "SessionPackage", "SessionPackagePayment", "TherapistSettlement", "Therapist", "TherapistCommission"];
            return await PendingOperationQueries.StillOnTheirWay(db.PendingOperations)
                .AnyAsync(p => kinds.Contains(p.EntityType));
        }))
            throw new InvalidOperationException("چند تغییر مالی این رایانه هنوز با سرور همگام نشده است؛ چند لحظه بعد «تازه‌سازی» را بزنید.");
    }
    public async Task<RecentTestListDto> RecentAsync(int page = 1, int? clientId = null) { await ReadyAsync(); return await _api.GetRecentTestsAsync(page, clientId); }
    public async Task<TestPriceListDto> PricesAsync() { await ReadyAsync(skipQueueWait: true); return await _api.GetTestPricesAsync(); }
    public async Task SetPriceAsync(TestPriceDto price, decimal amount)
    {
        await ReadyAsync(management: true);
        // Amounts must be whole numbers from 0 to 100000000000 inclusive: 12.5 fails because
        // Truncate gives 12, while 0 passes.
        if (amount < 0 || amount > 100000000000m || amount != decimal.Truncate(amount)) throw new ArgumentException("تعرفه معتبر وارد کنید.");
        await _api.SetTestPriceAsync(price.Key, new { amount, version = price.Version }); await RefreshAsync();
    }
    public async Task ReceiveAsync(int instanceId, object payload)
    {
        await ReadyAsync();
        await _api.ReceiveTestPaymentAsync(instanceId, payload);
        await RefreshAsync();
    }
    public async Task<InClinicTestResponseDto> RecordInClinicAsync(InClinicTestRequestDto payload)
    {
        await ReadyAsync();
        using (var db = _factory.CreateDbContext())
        {
            var c = await db.Clients.SingleOrDefaultAsync(x => x.LocalId == payload.ClientLocalId && !x.IsDeleted);
            // A missing client also fails here, because c?.SyncStatus is then null; this is why
            // c.Id below is never read from a null client.
            if (c?.SyncStatus != Core.Sync.SyncStatus.Synced) throw new InvalidOperationException("ثبت این مراجع هنوز به سرور نرسیده است؛ کمی بعد دوباره تلاش کنید.");
            payload.ClientId = c.Id;
        // Local GUIDs are swapped for server ids; with no therapist GUID, any TherapistId the
        // caller set is cleared.
        if (payload.TherapistLocalId is Guid tl)
        {
            var t = await db.Therapists.SingleOrDefaultAsync(x => x.LocalId == tl && !x.IsDeleted);
            if (t?.SyncStatus != Core.Sync.SyncStatus.Synced) throw new InvalidOperationException("ثبت این درمانگر هنوز به سرور نرسیده است؛ کمی بعد دوباره تلاش کنید.");
            payload.TherapistId = t.Id;
        }
        else payload.TherapistId = null;
    }
        // The server call runs after the context is disposed, and its errors propagate; only the
        // refresh below swallows failures.
        var res = await _api.RecordInClinicTestAsync(payload);
        await RefreshAsync();
      return res;
    }
    public async Task<ApplyTariffResponseDto> ApplyTariffAsync(int instanceId) { await ReadyAsync(); var res = await _api.ApplyPsychTestTariffAsync(instanceId); await RefreshAsync(); return res; }
    private async Task RefreshAsync()
    {
        MirrorRefreshPending = true;
        // The handler is attached only for this sync and removed in finally, so syncs started
        // elsewhere later cannot change the flag through it.
        void refresh(object s, SyncCompletedEventArgs e) => MirrorRefreshPending = !e.Success;
        _sync.OnSyncCompleted += refresh;
        // A thrown sync leaves MirrorRefreshPending true, so callers can tell the refresh did not
        // finish.
        try { await _sync.SyncAsync(); }
        catch { /* اصل ثبت پرداخت پیش‌تر موفق شده؛ همگام بعدی آن را تکمیل می‌کند. */ }
        finally { _sync.OnSyncCompleted -= refresh; }
    }
}
