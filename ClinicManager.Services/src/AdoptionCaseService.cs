/*
 * Reads, creates, updates and soft-deletes a client's adoption cases. Each public call first
 * checks the current user's role through RoleGuard. Writes run inside the write gate, and every
 * call opens its own short-lived DbContext from the factory. Saves and deletes stamp timestamps
 * and mark the record pending for sync. When an offline-first service is supplied, they also queue
 * a matching operation on the same context before SaveChangesAsync runs.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// ثبت و مدیریت پروندهٔ فرزندخواندگی یک مراجع.
/// </summary>
public sealed class AdoptionCaseService : IAdoptionCaseService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IDbWriteGate _writeGate;
    private readonly ICurrentUserContext? _currentUser;
    /// <summary>
    /// When this is null, writes are saved without queuing any sync operation.
    /// </summary>
    private readonly IOfflineFirstService? _offlineFirst;

    public AdoptionCaseService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        ICurrentUserContext? currentUser = null,
        IOfflineFirstService? offlineFirst = null)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _currentUser = currentUser;
        _offlineFirst = offlineFirst;
    }

    public async Task<IReadOnlyList<AdoptionCase>> GetByClientAsync(int clientId)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewMedicalRecords, "مشاهده پرونده فرزندخواندگی");
        await using var db = _dbFactory.CreateDbContext();
        // Results are untracked, and soft-deleted rows are left out. SaveAsync and DeleteAsync
        // later attach these objects with Update.
        return await db.AdoptionCases.AsNoTracking()
            .Where(x => x.ClientId == clientId && !x.IsDeleted)
            .OrderByDescending(x => x.OpenedAt)
            .ToListAsync();
    }

    public Task<AdoptionCase> SaveAsync(AdoptionCase adoptionCase)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanEditMedicalRecords, "ثبت پرونده فرزندخواندگی");
        return _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var now = ClinicClock.Now;

            // An Id of 0 marks a new case; any other Id is treated as an existing row and updated.
            if (adoptionCase.Id == 0)
            {
                var clientExists = await db.Clients
                    .AnyAsync(x => x.Id == adoptionCase.ClientId && !x.IsDeleted);
                if (!clientExists)
                {
                    throw new ArgumentException("مراجع یافت نشد.");
                }

                // A ClinicId of 0 takes whichever clinic id the query returns first. If no clinics
                // exist, FirstOrDefaultAsync yields 0.
                adoptionCase.ClinicId = adoptionCase.ClinicId == 0
                    ? await db.Clinics.Select(x => x.Id).FirstOrDefaultAsync()
                    : adoptionCase.ClinicId;
                // An empty LocalId gets a fresh Guid, while a caller-supplied one is kept.
                adoptionCase.LocalId = adoptionCase.LocalId == Guid.Empty
                    ? Guid.NewGuid()
                    : adoptionCase.LocalId;
                adoptionCase.CreatedAt = now;
                db.AdoptionCases.Add(adoptionCase);

                if (_offlineFirst is not null)
                {
                    await _offlineFirst.QueueOperationOnlyAsync(db, adoptionCase, OperationType.Create);
                }
            }
            else
            {
                db.AdoptionCases.Update(adoptionCase);
                // Update marks every property as modified, so the bumped value is written. For
                // example, a case at Version 3 is stored as 4.
                adoptionCase.Version++;
                if (_offlineFirst is not null)
                {
                    await _offlineFirst.QueueOperationOnlyAsync(db, adoptionCase, OperationType.Update);
                }
            }

            // Both branches reach this line with the same timestamp, so a new case has matching
            // CreatedAt and UpdatedAt.
            adoptionCase.UpdatedAt = now;
            adoptionCase.SyncStatus = SyncStatus.Pending;
            await db.SaveChangesAsync();
            return adoptionCase;
        });
    }

    public Task DeleteAsync(AdoptionCase adoptionCase)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanEditMedicalRecords, "حذف پرونده فرزندخواندگی");
        return _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            // The delete is soft: the row stays, and the flag hides it from GetByClientAsync.
            adoptionCase.IsDeleted = true;
            adoptionCase.UpdatedAt = ClinicClock.Now;
            adoptionCase.SyncStatus = SyncStatus.Pending;
            adoptionCase.Version++;
            db.AdoptionCases.Update(adoptionCase);

            if (_offlineFirst is not null)
            {
                await _offlineFirst.QueueOperationOnlyAsync(db, adoptionCase, OperationType.Delete);
            }

            await db.SaveChangesAsync();
        });
    }
}
