/*
 * Compares the cash counted at the end of a day with the cash the system expects for that day, and
 * stores one close record per calendar day. Expected cash is recalculated on every save. Saving
 * either updates the newest close for that day or creates a new one, and both paths go through the
 * offline-first save-and-queue service. Each method opens its own short-lived DbContext from the
 * factory, so no context or tracked entity is shared between calls.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public class DailyCashCloseService : IDailyCashCloseService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ILogger<DailyCashCloseService>? _logger;

    public DailyCashCloseService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ILogger<DailyCashCloseService>? logger = null)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _logger = logger;
    }

    public async Task<decimal> GetExpectedCashAsync(DateTime date)
    {
        // The day window runs from midnight up to, but not including, the next midnight, so a time
        // such as 15:30 still selects the whole day and nothing from the next one.
        var lo = date.Date;
        var hi = lo.AddDays(1);
        using var db = _dbFactory.CreateDbContext();
        // Refund-style forgiveness payments are removed before summing. The sum runs in memory
        // after ToListAsync, so a day with no cash payments yields 0.
        var rows = await PaymentRevenueFilter.ExcludingForgiveness(db.Payments
            .Where(p => !p.IsDeleted && p.Status == "completed" && p.PaymentMethod == "cash"
                     && p.PaymentDate >= lo && p.PaymentDate < hi)).Select(p => p.FinalAmount).ToListAsync();
        return rows.Sum();
    }

    public async Task<DailyCashClose?> GetByDateAsync(DateTime date)
    {
        var lo = date.Date;
        var hi = lo.AddDays(1);
        using var db = _dbFactory.CreateDbContext();
        return await db.DailyCashCloses
            .Where(c => !c.IsDeleted && c.CloseDate >= lo && c.CloseDate < hi)
            .OrderByDescending(c => c.Id)
            .FirstOrDefaultAsync();
    }

    public async Task<DailyCashClose> SaveCloseAsync(DateTime date, decimal countedCash, string? note = null)
    {
        var day = date.Date;
        // Expected cash is recomputed here on every save, so saving a day again picks up cash
        // payments recorded since the earlier close.
        var expected = await GetExpectedCashAsync(day);
        var existing = await GetByDateAsync(day);
        // Reusing the existing row keeps a single close per day instead of adding a second record.
        if (existing != null)
        {
            existing.CountedCash = countedCash;
            existing.ExpectedCash = expected;
            existing.Note = note;
            existing.UpdatedAt = ClinicClock.Now;
            // Only the counted, expected, note and timestamp fields change; LocalId, CreatedAt and
            // ClinicId keep their original values.
            return await _offlineFirst.SaveAndQueueAsync(existing, OperationType.Update);
        }
        var entity = new DailyCashClose
        {
            CloseDate = day,
            CountedCash = countedCash,
            ExpectedCash = expected,
            Note = note,
            ClinicId = await GetClinicIdAsync(),
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            CreatedAt = ClinicClock.Now, UpdatedAt = ClinicClock.Now, Version = 1
        };
        return await _offlineFirst.SaveAndQueueAsync(entity, OperationType.Create);
    }

    public async Task<List<DailyCashClose>> GetByDateRangeAsync(DateTime from, DateTime to)
    {
        var lo = from.Date;
        // SaveCloseAsync stores CloseDate at midnight, so the inclusive upper bound takes in the
        // whole of the `to` day.
        var hi = to.Date;
        using var db = _dbFactory.CreateDbContext();
        return await db.DailyCashCloses
            .Where(c => !c.IsDeleted && c.CloseDate >= lo && c.CloseDate <= hi)
            .OrderByDescending(c => c.CloseDate)
            .ThenByDescending(c => c.Id)
            .ToListAsync();
    }

    private async Task<int> GetClinicIdAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Clinics.Select(c => c.Id).FirstOrDefaultAsync();
    }
}
