/*
 * Handles payment reads, searches and corrections, each call on its own short-lived database
 * context from the factory. Reads are local-first: a single payment is fetched from the API only
 * when it is missing locally and the app is online, and that server copy is then cached. Pending
 * payments work the other way round and prefer the API, falling back to local rows. Create,
 * update, delete and relink first pass a role check, then hand the write to the shared posting and
 * correction code together with the same write gate. Updates and successful deletes then raise the
 * payments-changed event.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    private readonly IApiClient _apiClient;
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// Caching writes run inside this gate, and the same gate is handed to BookingCorrections for
    /// updates, relinks and deletes.
    /// </summary>
    private readonly IDbWriteGate _writeGate;
    /// <summary>
    /// Optional; when null, API failures are swallowed without any log entry.
    /// </summary>
    private readonly ILogger<PaymentService>? _logger;
    private readonly ICurrentUserContext? _currentUser;
    // Audit snapshots: linked rows point back at the payment, so cycles are cut.
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions =
        new() { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles };

    public PaymentService(IApiClient apiClient, IDbContextFactory<ClinicDbContext> dbFactory, IOfflineFirstService offlineFirst, IDbWriteGate writeGate, ILogger<PaymentService>? logger = null, ICurrentUserContext? currentUser = null)
    {
        _apiClient = apiClient;
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
        _logger = logger;
        _currentUser = currentUser;
    }

    private async Task EnsurePeriodNotClosedAsync(DateTime date, int clinicId = 0)
    {
        // Uses a separate context, so the period check never shares tracked state with the
        // caller's context; clinicId defaults to 0 when omitted.
        using var db = _dbFactory.CreateDbContext();
        await AccountingPeriodLock.EnsureOpenAsync(db, clinicId, date);
    }

    public async Task<Payment?> GetByIdAsync(int id)
    {
        Payment? local;
        using (var db = _dbFactory.CreateDbContext())
        {
            // Soft-deleted rows are skipped here, so a deleted payment is never returned from the
            // local read.
            local = await db.Payments
                .Include(p => p.Client)
                .Include(p => p.Therapist)
                .Include(p => p.Session)
                .Include(p => p.SessionPackage)
                .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        }
        if (local != null) return local;
        // Remote only when the payment is not in the local database.
        try
        {
            if (_offlineFirst.IsOnline)
            {
                // If the API call or the caching step throws, the catch below logs it and the
                // method returns null, even when a remote copy was already fetched.
                var remote = await _apiClient.GetPaymentAsync(id);
                if (remote != null)
                {
                    await CachePaymentAsync(remote);
                    return remote;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }
        // Only reached with local still null, so this returns null when offline, not found
        // remotely, or failed.
        return local;
    }

    /// <summary>Stores a server copy locally; a row with local changes still waiting is left as it is.</summary>
    private Task CachePaymentAsync(Payment payment) =>
        _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // The lookup ignores IsDeleted, so a soft-deleted synced row with the same Id is
            // overwritten by the server copy.
            var existing = await db.Payments.FirstOrDefaultAsync(p => p.Id == payment.Id);
            if (existing is null)
            {
                // A server copy without a LocalId gets a fresh one so the local row always has a
                // non-empty sync key.
                if (payment.LocalId == Guid.Empty) payment.LocalId = Guid.NewGuid();
                payment.SyncStatus = SyncStatus.Synced;
                payment.LastSyncedAt = ClinicClock.Now;
                db.Payments.Add(payment);
            }
            else if (existing.SyncStatus == SyncStatus.Synced)
            {
                var localId = existing.LocalId;
                // SetValues copies every scalar property from the server copy, including LocalId,
                // so the local key is saved first and restored on the next line.
                db.Entry(existing).CurrentValues.SetValues(payment);
                existing.LocalId = localId;
                existing.LastSyncedAt = ClinicClock.Now;
            }
            // Rows in any status other than Synced fall through both branches untouched, so their
            // unsent local edits survive and this save writes nothing.
            await db.SaveChangesAsync();
        });

    public Task<Payment> CreateAsync(Payment payment)
        => CreatePaymentAsync(payment, null);

    /// <summary>
    /// Idempotent posting of a POS receipt's payment, keyed by the receipt id
    /// (<paramref name="receiptId"/> = Payment.LocalId): a replay returns the
    /// existing payment instead of inserting a duplicate.
    /// </summary>
    public async Task<Payment> CreateCapturedPosAsync(Payment payment, Guid receiptId)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanCreatePayment, "ثبت پرداخت");
        using var db = _dbFactory.CreateDbContext();
        // IgnoreQueryFilters makes filtered-out rows, such as soft-deleted ones, still count as an
        // earlier posting, so replaying that receipt never inserts a second row; SingleOrDefault
        // throws if two rows share the LocalId.
        var existing = await db.Payments.IgnoreQueryFilters()
            .SingleOrDefaultAsync(row => row.LocalId == receiptId);
        return existing ?? await CreatePaymentAsync(payment, receiptId);
    }

    public async Task<Payment> UpdateAsync(Payment payment)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanCorrectBookingMoney, "اصلاح پرداخت");
        var result = await BookingCorrections.UpdatePayment(
            _dbFactory, _offlineFirst, _writeGate, payment,
            _currentUser?.Current);
        // Raised only after the correction returns; a thrown exception skips the notification.
        ClinicManager.Core.Events.ClinicDataEvents.NotifyPaymentsChanged();
        return result;
    }

    /// <summary>
    /// Moves a payment to the given destination session (managers only).
    /// </summary>
    public async Task<Payment> RelinkAsync(Payment payment, Session destination)
    {
        RoleGuard.Require(_currentUser, RoleAccess.IsManagerRole, "انتقال دریافت به جلسه");
        // Passing the destination's LocalId is what turns the shared update into a move; unlike
        // UpdateAsync, no payments-changed event is raised here.
        return await BookingCorrections.UpdatePayment(
            _dbFactory, _offlineFirst, _writeGate, payment,
            _currentUser?.Current,
            destination.LocalId);
    }

    /// <summary>
    /// Candidate sessions for relinking a payment: sessions of the same client,
    /// other than the payment's current session, matching the payment's sale
    /// and package when those are known; newest first.
    /// </summary>
    public async Task<List<Session>> GetRelinkDestinationsAsync(Payment payment)
    {
        RoleGuard.Require(_currentUser, RoleAccess.IsManagerRole, "انتقال دریافت به جلسه");
        using var db = _dbFactory.CreateDbContext();

        var (anchor, anchorPackageId) = await BookingCorrections.RelinkAnchorsAsync(db, payment);
        // A null anchor or package drops that filter below. Example: payment on session 7 for
        // client 3, anchor Id 12, no package gives every live client-3 session except 7 whose
        // AppointmentId is 12, in any package.
        var saleId = anchor?.Id;
        var packageId = anchorPackageId;

        return await db.Sessions.AsNoTracking()
            .Where(s => !s.IsDeleted
                && s.ClientId == payment.ClientId
                && s.Id != payment.SessionId
                && (saleId == null || s.AppointmentId == saleId)
                && (packageId == null || s.SessionPackageId == packageId))
            .OrderByDescending(s => s.SessionDate).ThenByDescending(s => s.Id)
            .ToListAsync();
    }

    // Actual settled refunds on the live payment row.
    private async Task<decimal> LiveRefundTotalAsync(int paymentId)
    {
        // Unsaved payments (Id 0 or below) have no refunds, so the database is not queried.
        if (paymentId <= 0) return 0m;
        using var db = _dbFactory.CreateDbContext();
        // Only refunds with status "completed" or "paid" count; the sum is taken in memory after
        // loading, and no matching rows give 0.
        return (await db.Refunds
            .Where(r => r.PaymentId == paymentId && !r.IsDeleted
                        && (r.Status == "completed" || r.Status == "paid"))
            .Select(r => r.RefundAmount).ToListAsync()).Sum();
    }

    public async Task<bool> DeleteAsync(int id)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanCorrectBookingMoney, "حذف پرداخت اشتباه");
        var result = await BookingCorrections.DeletePayment(_dbFactory, _offlineFirst, _writeGate, id);
        // Listeners are told only when a row was actually deleted.
        if (result) ClinicManager.Core.Events.ClinicDataEvents.NotifyPaymentsChanged();
        return result;
    }

    /// <summary>
    /// Plain paging over live payments, newest first; the caller supplies skip and take.
    /// </summary>
    public async Task<List<Payment>> GetAllAsync(int skip = 0, int take = 50)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => !p.IsDeleted)
            .OrderByDescending(p => p.PaymentDate)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    public async Task<List<Payment>> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.ClientId == clientId && !p.IsDeleted)
            .OrderByDescending(p => p.PaymentDate)
            .ToListAsync();
    }

    public async Task<List<Payment>> GetTodayAsync()
    {
        // Passing the same day twice still covers the whole day because the range compares dates
        // only.
        return await GetByDateRangeAsync(ClinicManager.Core.Time.ClinicClock.Today, ClinicManager.Core.Time.ClinicClock.Today);
    }

    public async Task<List<Payment>> GetByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        // Both ends are inclusive by calendar date, so a payment late on the end day is returned
        // even if endDate carries an earlier time.
        return await db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.PaymentDate.Date >= startDate.Date &&
                       p.PaymentDate.Date <= endDate.Date &&
                       !p.IsDeleted)
            .OrderByDescending(p => p.PaymentDate)
            .ToListAsync();
    }

    public async Task<List<Payment>> GetByTherapistAsync(int therapistId, DateTime? from = null, DateTime? to = null)
    {
        using var db = _dbFactory.CreateDbContext();
        var query = db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.TherapistId == therapistId && !p.IsDeleted);

        // Each bound applies on its own; with neither, all of the therapist's live payments are
        // returned.
        if (from.HasValue)
            query = query.Where(p => p.PaymentDate.Date >= from.Value.Date);
        if (to.HasValue)
            query = query.Where(p => p.PaymentDate.Date <= to.Value.Date);

        return await query.OrderByDescending(p => p.PaymentDate).ToListAsync();
    }

    public async Task<List<Payment>> SearchAsync(PaymentSearchCriteria criteria)
    {
        using var db = _dbFactory.CreateDbContext();
        // Sharing BuildSearchQuery with GetSearchCountAsync keeps the total consistent with the
        // pages returned here.
        var query = BuildSearchQuery(db, criteria);

        return await query
            .OrderByDescending(p => p.PaymentDate)
            .Skip(criteria.Skip)
            .Take(criteria.Take)
            .ToListAsync();
    }

    public async Task<int> GetSearchCountAsync(PaymentSearchCriteria criteria)
    {
        using var db = _dbFactory.CreateDbContext();
        // Counts the full filtered set, ignoring Skip and Take.
        var query = BuildSearchQuery(db, criteria);
        return await query.CountAsync();
    }

    private IQueryable<Payment> BuildSearchQuery(ClinicDbContext db, PaymentSearchCriteria criteria)
    {
        // The query is only composed here and runs when the caller enumerates or counts it, while
        // the caller's context is still open.
        var query = db.Payments.Include(p => p.Client).Include(p => p.Therapist)
                                .Where(p => !p.IsDeleted)
                                .AsQueryable();

        // Every filter that is set is ANDed on; unset ids and dates and empty strings leave the
        // query unchanged.
        if (criteria.ClientId.HasValue)
            query = query.Where(p => p.ClientId == criteria.ClientId.Value);

        if (criteria.TherapistId.HasValue)
            query = query.Where(p => p.TherapistId == criteria.TherapistId.Value);

        if (criteria.FromDate.HasValue)
            query = query.Where(p => p.PaymentDate.Date >= criteria.FromDate.Value.Date);

        if (criteria.ToDate.HasValue)
            query = query.Where(p => p.PaymentDate.Date <= criteria.ToDate.Value.Date);

        if (!string.IsNullOrEmpty(criteria.PaymentType))
            query = query.Where(p => p.PaymentType == criteria.PaymentType);

        if (!string.IsNullOrEmpty(criteria.PaymentMethod))
            query = query.Where(p => p.PaymentMethod == criteria.PaymentMethod);

        if (!string.IsNullOrEmpty(criteria.Status))
            query = query.Where(p => p.Status == criteria.Status);

        if (!string.IsNullOrEmpty(criteria.SearchText))
        {
            // Both sides are lower-cased so the match does not depend on the database collation; a
            // payment matches if the text appears in "FirstName LastName", the reference number or
            // the notes.
            var searchText = criteria.SearchText.ToLower();
            query = query.Where(p =>
                (p.Client != null && (p.Client.FirstName + " " + p.Client.LastName).ToLower().Contains(searchText)) ||
                (p.ReferenceNumber != null && p.ReferenceNumber.ToLower().Contains(searchText)) ||
                (p.Notes != null && p.Notes.ToLower().Contains(searchText)));
        }

        return query;
    }

    public async Task<List<Payment>> GetPendingPaymentsAsync()
    {
        try
        {
            // When online, the API result is returned as-is: it is neither cached nor filtered for
            // soft deletion.
            if (_offlineFirst.IsOnline)
                return await _apiClient.GetPendingPaymentsAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        // Reached when offline or after an API failure; local pending rows come back oldest first,
        // the opposite of the other lists.
        using var db = _dbFactory.CreateDbContext();
        return await db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.Status == "pending" && !p.IsDeleted)
            .OrderBy(p => p.PaymentDate)
            .ToListAsync();
    }
}
