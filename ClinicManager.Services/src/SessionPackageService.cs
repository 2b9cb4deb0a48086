/*
 * Manages session packages (bundles of sessions sold to a client for a therapist): reading,
 * creating, changing, deleting, paying for, suspending and reporting on them. Each method opens
 * and disposes its own context from the factory. Reads skip soft-deleted rows and, in most list
 * and detail reads, pass per-session packages through ProjectPerSessionAsync, which recomputes
 * UsedSessions and Status in memory from appointments and completed sessions. Writes stamp
 * timestamps and go through the offline-first service with an operation type instead of saving on
 * the context. Payment, usage and reversal work runs inside RunInTransactionAsync so that their
 * several queued writes share one transaction.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using ClinicManager.Core.Time;

namespace ClinicManager.Services;

public partial class SessionPackageService : ISessionPackageService
{
    /// <summary>
    /// Each method creates a short-lived context from this factory, so no tracked entities are
    /// shared between calls.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// Every write in this service is queued through here with Create, Update or Delete.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;

    public SessionPackageService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
    }

    /// <summary>
    /// Skip and Take apply in the database after ordering by CreatedAt, newest first; for example
    /// skip 100, take 100 returns the 101st to 200th newest packages.
    /// </summary>
    public async Task<List<SessionPackage>> GetAllAsync(int skip = 0, int take = 100)
    {
        using var db = _dbFactory.CreateDbContext();
        var packages = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => !p.IsDeleted)
            .OrderByDescending(p => p.CreatedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
        // The projection only changes the loaded objects in memory; nothing is saved here.
        await ProjectPerSessionAsync(db, packages);
        return packages;
    }

    public async Task<SessionPackage?> GetByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        // Unlike the list reads, this also loads usages with their sessions and payment links with
        // their payments; a soft-deleted package yields null.
        var package = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Include(p => p.Usages).ThenInclude(u => u.Session)
            .Include(p => p.Payments).ThenInclude(pp => pp.Payment)
            .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        if (package != null) await ProjectPerSessionAsync(db, [package]);
        return package;
    }

    public async Task<List<SessionPackage>> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        var packages = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.ClientId == clientId && !p.IsDeleted)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync();
        await ProjectPerSessionAsync(db, packages);
        return packages;
    }

    public async Task<List<SessionPackage>> GetByTherapistAsync(int therapistId)
    {
        using var db = _dbFactory.CreateDbContext();
        var packages = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.TherapistId == therapistId && !p.IsDeleted)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync();
        await ProjectPerSessionAsync(db, packages);
        return packages;
    }

    /// <summary>
    /// Per-session packages get derived values rather than stored ones; other packages are left
    /// untouched. Two queries cover all packages at once, using the id list as an IN filter.
    /// </summary>
    internal static async Task ProjectPerSessionAsync(
        ClinicDbContext db, IEnumerable<SessionPackage> packages)
    {
        var perSession = packages.Where(p => p.IsPerSession).ToList();
        // Returning early skips both queries when no package is per-session.
        if (perSession.Count == 0) return;

        var ids = perSession.Select(p => p.Id).ToList();
        var appointments = await db.Appointments.Where(a =>
            !a.IsDeleted && a.SessionPackageId != null &&
            ids.Contains(a.SessionPackageId.Value)).ToListAsync();
        var completedSessions = await db.Sessions.Where(s =>
            !s.IsDeleted && s.Status == "completed" &&
            s.SessionPackageId != null &&
            ids.Contains(s.SessionPackageId.Value))
            .Select(s => new { s.ClientId, s.SessionPackageId })
            .ToListAsync();

        // UsedSessions counts only completed, non-deleted sessions that match both the package id
        // and the package's client, so a session linked to the package under another client is not
        // counted.
        foreach (var package in perSession)
        {
            package.UsedSessions = completedSessions.Count(s =>
                s.SessionPackageId == package.Id && s.ClientId == package.ClientId);
            // Status is chosen in this order: cancelled if there are appointments and all are
            // cancelled; completed if UsedSessions reaches TotalSessions; active if any
            // appointment is scheduled, confirmed or in progress; otherwise completed. Example:
            // total 5, used 2, appointments completed and scheduled gives active; no appointments
            // at all gives completed.
            var own = appointments.Where(a =>
                a.SessionPackageId == package.Id &&
                a.ClientId == package.ClientId).ToList();
            package.Status = own.Count > 0 && own.All(a => a.Status == "cancelled")
                ? "cancelled"
                : package.UsedSessions >= package.TotalSessions
                    ? "completed"
                    : own.Any(a => a.Status is "scheduled" or "confirmed" or "in_progress")
                        ? "active"
                        : "completed";
        }
    }

    /// <summary>
    /// The database filter uses the stored status and expiry; after projection the list is filtered
    /// again, because a per-session package can receive a computed status other than active.
    /// </summary>
    public async Task<List<SessionPackage>> GetActiveByClientAsync(int clientId)
    {
        // Expiry must be strictly later than this instant, so a package expiring exactly now is
        // excluded.
        var now = ClinicClock.Now;
        using var db = _dbFactory.CreateDbContext();
        var packages = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.ClientId == clientId && !p.IsDeleted &&
                        p.Status == "active" &&
                        (p.ExpiryDate == null || p.ExpiryDate > now))
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync();
        await ProjectPerSessionAsync(db, packages);
        return packages.Where(p => p.Status == "active").ToList();
    }

    /// <summary>
    /// Any status passed in is overwritten with active, the version starts at 1, and prices are
    /// calculated on the model before queueing.
    /// </summary>
    public async Task<SessionPackage> CreateAsync(SessionPackage package)
    {
        package.LocalId = Guid.NewGuid();
        package.SyncStatus = SyncStatus.Pending;
        package.CreatedAt = ClinicClock.Now;
        package.UpdatedAt = ClinicClock.Now;
        package.Version = 1;
        package.Status = "active";
        package.CalculatePrices();

        return await _offlineFirst.SaveAndQueueAsync(package, OperationType.Create);
    }

    /// <summary>
    /// Per-session packages are rejected. For others, LocalId and Version are copied from the
    /// stored row so the caller cannot change them; if no row matches the id, the caller's values
    /// are kept and the update is still queued.
    /// </summary>
    public async Task<SessionPackage> UpdateAsync(SessionPackage package)
    {
        // The lookup context is disposed before queueing, so the loaded row is not tracked
        // alongside the incoming object.
        using (var db = _dbFactory.CreateDbContext())
        {
            var existing = await db.SessionPackages
                .FirstOrDefaultAsync(p => p.Id == package.Id);
            if (existing != null)
            {
                if (existing.IsPerSession)
                    throw new InvalidOperationException(
                        "مشخصات پکیج فروخته‌شده تغییر نمی‌کند؛ جلسه را جداگانه مدیریت کنید");
                package.LocalId = existing.LocalId;
                package.Version = existing.Version;
            }
        }

        package.UpdatedAt = ClinicClock.Now;
        package.CalculatePrices();

        return await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);
    }

    /// <summary>
    /// Returns false only when no row exists. It throws if money or a live appointment is attached,
    /// then if usages exist; otherwise it soft-deletes.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        SessionPackage? package;
        bool hasUsages;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == id);
            if (package is null) return false;

            // Appointment ids are gathered whether or not the appointment is deleted, so payments
            // on deleted appointments still count.
            var appointmentIds = await db.Appointments
                .Where(a => a.SessionPackageId == id)
                .Select(a => a.Id)
                .ToListAsync();
            // Only sessions of the package's own client are considered.
            var sessionIds = await db.Sessions
                .Where(s => s.SessionPackageId == id && s.ClientId == package.ClientId)
                .Select(s => s.Id)
                .ToListAsync();

            // For a package that is not per-session, a positive PaidAmount decides it without a
            // query. Otherwise it looks for any non-deleted payment of the same client tied to the
            // package, to one of its appointments or to one of its sessions.
            bool anyPaidFinance = (!package.IsPerSession &&
                                   package.PaidAmount > 0) ||
                                  await db.Payments.AnyAsync(p => !p.IsDeleted &&
                                      p.ClientId == package.ClientId &&
                                      (p.SessionPackageId == id ||
                                       (p.AppointmentId != null && appointmentIds.Contains(p.AppointmentId.Value)) ||
                                       (p.SessionId != null && sessionIds.Contains(p.SessionId.Value))));
            // Folding anyPaidFinance in lets one check raise the same exception for either cause;
            // an appointment counts unless it is deleted or cancelled.
            bool hasActiveAppointment = anyPaidFinance ||
                await db.Appointments.AnyAsync(a => !a.IsDeleted &&
                    a.SessionPackageId == id && a.Status != "cancelled");
            if (hasActiveAppointment)
                throw new InvalidOperationException(
                    "این پکیج پرداخت دارد؛ به‌جای حذف، لغو کنید");

            // This check must run before the context is disposed; the exception is raised after
            // the block.
            hasUsages = await db.SessionPackageUsages
                .AnyAsync(u => u.SessionPackageId == id && !u.IsDeleted);
        }

        if (hasUsages)
        {
            throw new InvalidOperationException(
                "پکیج دارای جلسات استفاده شده است و قابل حذف نیست.");
        }

        package.IsDeleted = true;
        package.UpdatedAt = ClinicClock.Now;

        // The row is not removed; the Delete operation carries the package with IsDeleted set.
        await _offlineFirst.SaveAndQueueAsync(package, OperationType.Delete);
        return true;
    }

    /// <summary>
    /// The lambda assigns result; the returned value relies on the callback having run.
    /// </summary>
    public async Task<SessionPackagePayment> AddPaymentAsync(
        int packageId, Payment payment, string paymentType)
    {
        SessionPackagePayment? result = null;
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            result = await AddPaymentInsideTransactionAsync(packageId, payment, paymentType);
        });
        return result!;
    }

    /// <summary>
    /// Order: load and check the package, save the payment, save the link row, then raise
    /// PaidAmount and queue the package update, all three writes inside the caller's transaction.
    /// </summary>
    private async Task<SessionPackagePayment> AddPaymentInsideTransactionAsync(
        int packageId, Payment payment, string paymentType)
    {
        SessionPackage? package;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == packageId);
        }
        if (package is null)
            throw new InvalidOperationException("پکیج یافت نشد.");
        if (package.IsPerSession)
            throw new InvalidOperationException(
                "پکیج هنگام فروش کامل پرداخت شده است؛ پرداخت تازه را برای همان جلسه ثبت کنید");

        // A SessionPackageId already set on the payment is kept.
        payment.SessionPackageId ??= packageId;
        var savedPayment = await _offlineFirst.SaveAndQueueAsync(payment, OperationType.Create);

        // PaymentId comes from the saved payment, so the first save must return the payment with
        // its id.
        var packagePayment = new SessionPackagePayment
        {
            SessionPackageId = packageId,
            PaymentId = savedPayment.Id,
            PaymentType = paymentType,
            Amount = savedPayment.FinalAmount,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now,
            Version = 1,
        };

        await _offlineFirst.SaveAndQueueAsync(packagePayment, OperationType.Create);

        package.PaidAmount += payment.FinalAmount;
        // Only a deposit sets the flag; other types leave it as it was.
        if (paymentType == "deposit")
            package.IsDepositPaid = true;
        package.UpdatedAt = ClinicClock.Now;
        await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);

        return packagePayment;
    }

    /// <summary>
    /// Same wrapper pattern as AddPaymentAsync, with the work done inside the transaction.
    /// </summary>
    public async Task<SessionPackageUsage> UseSessionAsync(int packageId, int sessionId)
    {
        SessionPackageUsage? result = null;
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            result = await UseSessionInsideTransactionAsync(packageId, sessionId);
        });
        return result!;
    }

    /// <summary>
    /// Result stays false unless the inner call sets it.
    /// </summary>
    public async Task<bool> ReverseSessionUsageAsync(int packageId, int sessionId)
    {
        bool result = false;
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            result = await ReverseSessionUsageInsideTransactionAsync(packageId, sessionId);
        });
        return result;
    }

    /// <summary>
    /// Pure arithmetic with no database access. Example: 10 sessions at 150 is 1500; 20% gives 300
    /// off, final 1200, suggested deposit 360. Math.Round uses banker's rounding, so a deposit of
    /// 2.5 rounds to 2.
    /// </summary>
    public PackagePriceCalculation CalculatePrice(int sessionCount, decimal pricePerSession, decimal discountPercent)
    {
        var totalPrice = sessionCount * pricePerSession;
        var discountAmount = totalPrice * discountPercent / 100;
        var finalPrice = totalPrice - discountAmount;
        var suggestedDeposit = Math.Round(finalPrice * 0.3m, 0);

        return new PackagePriceCalculation
        {
            SessionCount = sessionCount,
            PricePerSession = pricePerSession,
            TotalPrice = totalPrice,
            DiscountPercent = discountPercent,
            DiscountAmount = discountAmount,
            FinalPrice = finalPrice,
            SuggestedDeposit = suggestedDeposit,
        };
    }

    /// <summary>
    /// The window is after now and up to now plus daysAhead, soonest first; stored status is used
    /// because there is no projection.
    /// </summary>
    public async Task<List<SessionPackage>> GetExpiringPackagesAsync(int daysAhead = 7)
    {
        var now = ClinicClock.Now;
        var deadline = now.AddDays(daysAhead);
        using var db = _dbFactory.CreateDbContext();

        return await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => !p.IsDeleted && p.Status == "active" &&
                        p.ExpiryDate.HasValue &&
                        p.ExpiryDate > now &&
                        p.ExpiryDate <= deadline)
            .OrderBy(p => p.ExpiryDate)
            .ToListAsync();
    }

    /// <summary>
    /// The debt filter runs in the database; sorting by RemainingAmount happens in memory after
    /// loading, on stored status with no projection.
    /// </summary>
    public async Task<List<SessionPackage>> GetPackagesWithDebtAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        var packages = await db.SessionPackages
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => !p.IsDeleted &&
                        p.Status != "cancelled" &&
                        p.Status != "completed" && p.PaidAmount < p.FinalPrice)
            .ToListAsync();
        return packages.OrderByDescending(p => p.RemainingAmount).ToList();
    }

    public async Task<SessionPackage> ExtendExpiryAsync(int packageId, DateTime newExpiryDate)
    {
        SessionPackage? package;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages
                .FirstOrDefaultAsync(p => p.Id == packageId);
        }

        // Any new date is accepted; only an expired status is turned back to active, others stay.
        if (package is null)
            throw new InvalidOperationException("پکیج یافت نشد.");

        package.ExpiryDate = newExpiryDate;
        package.UpdatedAt = ClinicClock.Now;
        
        if (package.Status == "expired")
            package.Status = "active";

        await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);
        return package;
    }

    /// <summary>
    /// The reason is appended as a new line to Notes; if Notes is null, C# concatenation treats it
    /// as empty.
    /// </summary>
    public async Task<SessionPackage> SuspendAsync(int packageId, string reason)
    {
        SessionPackage? package;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages
                .FirstOrDefaultAsync(p => p.Id == packageId);
        }

        if (package is null)
            throw new InvalidOperationException("پکیج یافت نشد.");

        package.Status = "suspended";
        package.Notes += $"\n[تعلیق: {reason}]";
        package.UpdatedAt = ClinicClock.Now;
        
        await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);
        return package;
    }

    /// <summary>
    /// Requires RemainingSessions above zero, then sets active whatever the previous status or
    /// expiry.
    /// </summary>
    public async Task<SessionPackage> ReactivateAsync(int packageId)
    {
        SessionPackage? package;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages
                .FirstOrDefaultAsync(p => p.Id == packageId);
        }

        if (package is null)
            throw new InvalidOperationException("پکیج یافت نشد.");

        if (package.RemainingSessions <= 0)
            throw new InvalidOperationException("پکیج جلسه‌ای باقی نمانده است.");

        package.Status = "active";
        package.UpdatedAt = ClinicClock.Now;
        
        await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);
        return package;
    }

    /// <summary>
    /// Usages come in package order by SessionNumberInPackage, each with its session and that
    /// session's client.
    /// </summary>
    public async Task<List<SessionPackageUsage>> GetUsageHistoryAsync(int packageId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.SessionPackageUsages
            .Include(u => u.Session)
            .ThenInclude(s => s!.Client)
            .Where(u => u.SessionPackageId == packageId && !u.IsDeleted)
            .OrderBy(u => u.SessionNumberInPackage)
            .ToListAsync();
    }

    /// <summary>
    /// Links come oldest first, each with its payment.
    /// </summary>
    public async Task<List<SessionPackagePayment>> GetPaymentHistoryAsync(int packageId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.SessionPackagePayments
            .Include(pp => pp.Payment)
            .Where(pp => pp.SessionPackageId == packageId && !pp.IsDeleted)
            .OrderBy(pp => pp.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Optional bounds on CreatedAt are inclusive. All matching rows are loaded and aggregated in
    /// memory on stored values, without projection. Averages are guarded because Average throws on
    /// an empty sequence; packages of 10 and 5 sessions average 7.5.
    /// </summary>
    public async Task<PackageStatistics> GetStatisticsAsync(DateTime? from = null, DateTime? to = null)
    {
        using var db = _dbFactory.CreateDbContext();
        IQueryable<SessionPackage> query = db.SessionPackages.Where(p => !p.IsDeleted);

        if (from.HasValue)
            query = query.Where(p => p.CreatedAt >= from.Value);
        if (to.HasValue)
            query = query.Where(p => p.CreatedAt <= to.Value);

        var packages = await query.ToListAsync();

        return new PackageStatistics
        {
            TotalPackages = packages.Count,
            ActivePackages = packages.Count(p => p.Status == "active"),
            CompletedPackages = packages.Count(p => p.Status == "completed"),
            CancelledPackages = packages.Count(p => p.Status == "cancelled"),
            TotalSessionsSold = packages.Sum(p => p.TotalSessions),
            TotalSessionsUsed = packages.Sum(p => p.UsedSessions),
            TotalRevenue = packages.Sum(p => p.PaidAmount),
            TotalDiscountGiven = packages.Sum(p => p.DiscountAmount),
            TotalDebt = packages.Sum(p => p.RemainingAmount),
            AveragePackageSize = packages.Count > 0 ? (decimal)packages.Average(p => p.TotalSessions) : 0,
            AverageDiscountPercent = packages.Count > 0 ? packages.Average(p => p.DiscountPercent) : 0,
        };
    }
}
