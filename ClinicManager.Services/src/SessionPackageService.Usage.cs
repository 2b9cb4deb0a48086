/*
 * Deducts one session from a client's prepaid package and gives it back when the deduction is
 * reversed. Each method reads the rows it needs in a short-lived database context that is closed
 * before any change is made. It then edits those detached entities and hands every changed row, as
 * one batch, to the offline-first service, which saves them locally and queues them for sync.
 * Per-session packages are rejected by the deduction and skipped by the reversal. Their usage is
 * counted from completed sessions, not from usage rows.
 */
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Services;

public partial class SessionPackageService
{
    /// <summary>
    /// Deducts one session of the package for this session: the usage row and the package counter
    /// are queued together. A session already deducted returns its existing usage.
    /// </summary>
    private async Task<SessionPackageUsage> UseSessionInsideTransactionAsync(int packageId, int sessionId)
    {
        SessionPackage? package;
        Session? session;
        SessionPackageUsage? existing;
        // The context is disposed before validation, so the entities below are not tracked.
        // Changes are persisted only through SaveAndQueueBatchAsync, never through this context.
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted);
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId && !s.IsDeleted);
            existing = await db.SessionPackageUsages.FirstOrDefaultAsync(u =>
                u.SessionPackageId == packageId && u.SessionId == sessionId && !u.IsDeleted);
        }

        if (package is null)
            throw new InvalidOperationException("پکیج یافت نشد.");
        if (session is null)
            throw new InvalidOperationException("جلسه یافت نشد.");
        // This check runs before the status, balance and expiry checks. Repeating the call for an
        // already deducted session returns the same usage even if that deduction has since
        // completed or expired the package.
        if (existing != null) return existing;
        // Per-session packages count their use from the completed sessions themselves.
        if (package.IsPerSession)
            throw new InvalidOperationException("پکیج جلسه‌ای از روی جلسات تکمیل‌شده شمرده می‌شود");
        if (session.ClientId != package.ClientId)
            throw new InvalidOperationException("این جلسه متعلق به مراجع پکیج نیست.");
        if (package.Status != "active")
            throw new InvalidOperationException($"پکیج {package.StatusDisplay} است.");
        if (package.RemainingSessions <= 0)
            throw new InvalidOperationException("پکیج جلسه‌ای باقی نمانده است.");
        // Expiry is inclusive: a package whose ExpiryDate equals the current clinic time is
        // already expired.
        if (package.ExpiryDate.HasValue && package.ExpiryDate <= ClinicClock.Now)
            throw new InvalidOperationException("پکیج منقضی شده است.");

        package.UsedSessions++;
        // Example: with TotalSessions 10 and UsedSessions 9, the increment makes it 10, so the
        // package becomes completed and any further deduction fails the active-status check.
        if (package.UsedSessions >= package.TotalSessions)
            package.Status = "completed";
        package.UpdatedAt = ClinicClock.Now;

        // SessionNumberInPackage uses the session's own PackageSeq when it has one. Otherwise it
        // takes the counter just incremented, so the fourth deduction is numbered 4.
        var usage = new SessionPackageUsage
        {
            SessionPackageId = packageId,
            SessionId = sessionId,
            SessionNumberInPackage = session.PackageSeq ?? package.UsedSessions,
            UsedAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now,
            Version = 1,
        };

        var writes = new List<SyncWrite>
        {
            new(usage, OperationType.Create),
            new(package, OperationType.Update),
        };
        // The session is tied to the package it used, so cancelling it can give the session back.
        if (session.SessionPackageId != packageId)
        {
            session.SessionPackageId = packageId;
            session.UpdatedAt = ClinicClock.Now;
            writes.Add(new(session, OperationType.Update));
        }
        await _offlineFirst.SaveAndQueueBatchAsync(writes);
        return usage;
    }

    /// <summary>
    /// Gives a deducted session back to its package. Returns false when nothing was deducted for
    /// this session; per-session packages are never reversed here.
    /// </summary>
    private async Task<bool> ReverseSessionUsageInsideTransactionAsync(int packageId, int sessionId)
    {
        SessionPackage? package;
        SessionPackageUsage? usage;
        using (var db = _dbFactory.CreateDbContext())
        {
            package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted);
            usage = await db.SessionPackageUsages.FirstOrDefaultAsync(u =>
                u.SessionPackageId == packageId && u.SessionId == sessionId && !u.IsDeleted);
        }
        // A missing package, no usage row or a per-session package all give false. None of them
        // changes any data.
        if (package is null || usage is null || package.IsPerSession) return false;

        // This is a soft delete. The row stays, flagged and queued as a Delete, so the deletion
        // can sync to the server.
        usage.IsDeleted = true;
        usage.UpdatedAt = ClinicClock.Now;

        package.UsedSessions = Math.Max(0, package.UsedSessions - 1);
        // Only completed is turned back to active. Any other status, such as an expired or
        // cancelled one, is left as it is.
        if (package.Status == "completed") package.Status = "active";
        package.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueBatchAsync(new List<SyncWrite>
        {
            new(usage, OperationType.Delete),
            new(package, OperationType.Update),
        });
        return true;
    }
}
