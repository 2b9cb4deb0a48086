/*
 * Checks manager access and connectivity, then passes monthly therapist reports, month closing and
 * payout calls through to the server, and builds a share breakdown from either the server or the
 * local database. Each server-bound call first runs ReadyAsync, which flushes the offline queue
 * and refuses to go on while any financial operation is unfinished. Calls that change payouts then
 * run a sync so the local mirror catches up, and MirrorRefreshPending records whether that worked.
 * The share report prefers the server and falls back to a local build labelled with how far its
 * data can be relied on.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public sealed class TherapistMonthlyService
{
    /// <summary>
    /// Entity types whose unfinished pending operations would make server totals disagree with this
    /// device. ReadyAsync and both share-report checks use this list.
    /// </summary>
    private static readonly string[] FinancialEntities = ["Payment", "Session", "Appointment", "Refund", "TherapistSettlement", "SessionPackagePayment", "SessionPackage", "SessionPackageUsage", "SessionExtraCharge", "TherapistCommission", "Therapist"];
    private readonly IApiClient _api;
    private readonly IOfflineFirstService _offline;
    private readonly IAuthService _auth;
    private readonly IDbContextFactory<ClinicDbContext> _factory;
    private readonly ISyncService _sync;
    private readonly ILogger<TherapistMonthlyService>? _logger;
    /// <summary>
    /// Set true when a refresh starts and cleared only by a successful sync-completed event raised
    /// during that refresh. It stays true if the sync throws or reports failure.
    /// </summary>
    public bool MirrorRefreshPending { get; private set; }
    public TherapistMonthlyService(IApiClient api, IOfflineFirstService offline, IAuthService auth, IDbContextFactory<ClinicDbContext> factory, ISyncService sync, ILogger<TherapistMonthlyService>? logger = null)
    { _api = api; _offline = offline; _auth = auth; _factory = factory; _sync = sync; _logger = logger; }
    /// <summary>
    /// Checks run in this order: role, then connectivity, then queue flush. The pending check comes
    /// after the flush, so operations that just synced do not block the call.
    /// </summary>
    private async Task ReadyAsync()
    {
        if (!RoleAccess.IsManagerRole(_auth.GetCurrentUser()?.Role ?? "")) throw new UnauthorizedAccessException("گزارش و پرداخت ماهانه فقط برای مدیر مجاز است.");
        if (!_offline.IsOnline) throw new InvalidOperationException("برای گزارش و پرداخت ماهانه اتصال اینترنت لازم است.");
        await _offline.ProcessQueueAsync();
        // Any status other than Completed counts, including Failed or Rejected. A stuck financial
        // operation therefore blocks every server call until it is resolved.
        var hasPendingFinancial = await _offline.RunDbGuardedAsync(async () => { await using var db = _factory.CreateDbContext(); return await db.PendingOperations.AnyAsync(p => p.Status != OperationStatus.Completed && FinancialEntities.Contains(p.EntityType)); });
        if (hasPendingFinancial)
            throw new InvalidOperationException("تغییرات مالی دستگاه هنوز همگام نشده‌اند؛ ابتدا خطای همگام‌سازی را رفع کنید.");
    }
    public async Task<TherapistMonthlyReportDto> ReportAsync(string month) { await ReadyAsync(); return await _api.GetTherapistMonthlyReportAsync(month); }
    /// <summary>
    /// Reads only local data and never checks connectivity, so it also works offline. The flag is
    /// true while a create for a session, appointment, payment or extra charge is still on its way.
    /// </summary>
    public async Task<(bool hasActiveFinancialOrWorklog, List<TherapistShareAdjustment> adjustments)> LocalAdjustmentsAsync(string month)
    {
        if (!RoleAccess.IsManagerRole(_auth.GetCurrentUser()?.Role ?? "")) throw new UnauthorizedAccessException("اصلاحیه‌های تسویه فقط برای مدیر قابل مشاهده است.");
        return await _offline.RunDbGuardedAsync(async () => { await using var db = _factory.CreateDbContext();
            var pending = await PendingOperationQueries.StillOnTheirWay(db.PendingOperations).AnyAsync(p => p.OperationType == OperationType.Create && (p.EntityType == "Session" || p.EntityType == "Appointment" || p.EntityType == "Payment" || p.EntityType == "SessionExtraCharge"));
            // Matching on either month lists an adjustment earned in one month and settled in
            // another under both months. Ordering by Id keeps the list stable.
            var adjustments = await db.TherapistShareAdjustments.AsNoTracking().Where(x => !x.IsDeleted && (x.EarningMonth == month || x.SettlementMonth == month)).OrderBy(x => x.Id).ToListAsync();
            return (pending, adjustments); });
    }
    public async Task<LocalShareReportService.ReportLoadResult> ShareReportAsync(string? month = null, DateTime? fromDate = null, DateTime? toDate = null, Guid? therapistLocalId = null, string? contractType = null, int itemOffset = 0, int? itemLimit = null, bool localOnly = false)
    {
        if (!RoleAccess.IsManagerRole(_auth.GetCurrentUser()?.Role ?? "")) throw new UnauthorizedAccessException("گزارش تفکیک سهم فقط برای مدیر مجاز است.");
        // The range is validated only when at least one date is given.
        if (fromDate.HasValue || toDate.HasValue) { var codeIssue = ReportRange.Validate(fromDate, toDate); if (codeIssue != null) throw new ArgumentException(codeIssue); }
        // The server path is taken only when online and not localOnly. Pending financial
        // operations, or an HTTP failure or cancellation anywhere in the try, fall through to the
        // local build. Any other exception propagates.
        if (!localOnly && _offline.IsOnline)
            try { await _offline.ProcessQueueAsync();
                var hasPendingFinancial = await _offline.RunDbGuardedAsync(async () => { await using var db = _factory.CreateDbContext(); return await db.PendingOperations.AnyAsync(p => p.Status != OperationStatus.Completed && FinancialEntities.Contains(p.EntityType)); });
                if (!hasPendingFinancial) return new(await _api.GetShareReportAsync(month, fromDate, toDate, therapistLocalId, contractType, itemOffset, itemLimit), false, false); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { _logger?.LogWarning(ex, "Online share report failed; falling back to local mirror"); }
        DateTime start, end; string? activeMonth = null;
        // Both dates are needed for an explicit range. With only fromDate set, for example, the
        // month path is used and the date is ignored. With an explicit range, activeMonth stays
        // null.
        if (fromDate.HasValue && toDate.HasValue) { start = fromDate.Value.Date; end = toDate.Value.Date; }
        else { activeMonth = string.IsNullOrWhiteSpace(month) ? MonthlySettlementAllocation.MonthKey(ClinicClock.Today) : month; var bounds = MonthlySettlementAllocation.Bounds(activeMonth); (start, end) = (bounds.Start, bounds.EndEastern); }
        return await _offline.RunDbGuardedAsync(async () =>
        { await using var db = _factory.CreateDbContext();
            // Maps the therapist's LocalId to the local integer Id. Throws KeyNotFoundException
            // when no row matches, and SingleOrDefault throws when several match.
            var therapistId = therapistLocalId.HasValue ? db.Therapists.Where(t => t.LocalId == therapistLocalId.Value).Select(t => (int?)t.Id).SingleOrDefault() ?? throw new KeyNotFoundException("درمانگر در داده محلی دستگاه یافت نشد.") : (int?)null;
            var unresolved = db.PendingOperations.Where(p => p.Status != OperationStatus.Completed && FinancialEntities.Contains(p.EntityType));
            // Pending and blocked are computed separately over the same unresolved set.
            var pending = await PendingOperationQueries.StillOnTheirWay(unresolved).AnyAsync();
            // Blocked covers operations that will not sync on their own: rejected, conflicting,
            // held on the server, or failed with retries used up.
            var blocked = await unresolved.AnyAsync(p => p.Status == OperationStatus.Rejected || p.Status == OperationStatus.Conflict || p.Status == OperationStatus.HeldOnServer || (p.Status == OperationStatus.Failed && p.RetryCount >= p.MaxRetries));
            // Blocked outranks pending, which outranks cached. For example, one rejected Payment
            // plus one queued Session gives "blocked".
            var report = LocalShareReportService.Build(db, start, end, activeMonth, therapistId); report.DataSource = "local"; report.Confirmation = blocked ? "blocked" : pending ? "pending" : "cached"; return new LocalShareReportService.ReportLoadResult(report, true, pending); });
    }
    public async Task<FinancialMonthDto> FinancialMonthAsync(string month) { await ReadyAsync(); return await _api.GetFinancialMonthAsync(month); }
    public async Task<FinancialMonthDto> CloseMonthAsync(string month, string? note) { await ReadyAsync(); return await _api.CloseFinancialMonthAsync(month, note); }
    public async Task<TherapistOwedMonthsDto> OwedMonthsAsync(int therapistId) { await ReadyAsync(); return await _api.GetTherapistOwedMonthsAsync(therapistId); }
    /// <summary>
    /// The refresh runs only after the server accepted the payout. A sync failure is only logged,
    /// so the server result is still returned.
    /// </summary>
    public async Task<TherapistMonthlyPayoutResultDto> PayAsync(object payload) { await ReadyAsync(); var result = await _api.CreateTherapistMonthlyPayoutAsync(payload); await RefreshMirrorAsync(); return result; }
    public async Task<TherapistMonthlyPayoutResultDto> ReallocateAsync(int id, object payload) { await ReadyAsync(); var result = await _api.ReallocateTherapistPayoutAsync(id, payload); await RefreshMirrorAsync(); return result; }
    public async Task<TherapistMonthlyPayoutResultDto> CancelAsync(int id, object payload) { await ReadyAsync();
        var result = await _api.CancelTherapistMonthlyPayoutAsync(id, payload); await RefreshMirrorAsync(); return result; }
    private async Task RefreshMirrorAsync()
    {
        MirrorRefreshPending = true;
        // The handler is attached only for this sync and removed in finally, so later syncs no
        // longer change the flag.
        EventHandler<SyncCompletedEventArgs> done = (_, result) => MirrorRefreshPending = !result.Success;
        _sync.OnSyncCompleted += done;
        try { await _sync.SyncAsync(); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Monthly payout accepted; local mirror will refresh on next sync"); }
        finally { _sync.OnSyncCompleted -= done; }
    }
}
