/*
 * Manages cancellation policies. Reads use a short-lived context from the factory, and every write
 * goes through the offline-first service, which saves the entity and queues a sync operation.
 * Before a policy is saved as default, ClearDefaultFlagAsync removes the flag from the other
 * policies and saves that change on its own. GetDefaultAsync falls back to
 * EnsureDefaultPolicyExistsAsync when no active default is found, then reads again. Refund math is
 * left to the policy model.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// سرویس مدیریت سیاست\u200Cهای لغو جلسه
/// </summary>
public class CancellationPolicyService : ICancellationPolicyService
{
    /// <summary>
    /// Each operation creates its own context from this factory and disposes it when the operation
    /// ends.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// Wraps the read, modify and save batch inside ClearDefaultFlagAsync.
    /// </summary>
    private readonly IDbWriteGate _writeGate;

    public CancellationPolicyService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        IDbWriteGate writeGate)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
    }

    /// <summary>
    /// دریافت همه سیاست\u200Cهای لغو
    /// </summary>
    public async Task<List<CancellationPolicy>> GetAllAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Sorting IsDefault descending puts the default first, because true sorts after false.
        // Soft-deleted rows are excluded, but inactive ones are kept.
        return await db.CancellationPolicies
            .Where(p => !p.IsDeleted)
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>
    /// دریافت سیاست با شناسه
    /// </summary>
    public async Task<CancellationPolicy?> GetByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        // Returns null for a missing or soft-deleted id; an inactive policy is still returned.
        return await db.CancellationPolicies
            .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
    }

    /// <summary>
    /// دریافت سیاست پیش\u200Cفرض
    /// </summary>
    public async Task<CancellationPolicy?> GetDefaultAsync()
    {
        // This first context is disposed before EnsureDefaultPolicyExistsAsync runs, so the second
        // read sees its insert through a fresh context.
        using (var db = _dbFactory.CreateDbContext())
        {
            var defaultPolicy = await db.CancellationPolicies
                .FirstOrDefaultAsync(p => p.IsDefault && p.IsActive && !p.IsDeleted);

            if (defaultPolicy != null)
                return defaultPolicy;
        }

        // اگر سیاست پیش\u200Cفرض وجود ندارد، یکی ایجاد کن
        await EnsureDefaultPolicyExistsAsync();

        // EnsureDefaultPolicyExistsAsync does not check IsActive, so when the only default is
        // inactive it creates nothing and this query returns null.
        using var db2 = _dbFactory.CreateDbContext();
        return await db2.CancellationPolicies
            .FirstOrDefaultAsync(p => p.IsDefault && p.IsActive && !p.IsDeleted);
    }

    /// <summary>
    /// دریافت سیاست\u200Cهای فعال
    /// </summary>
    public async Task<List<CancellationPolicy>> GetActiveAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Same ordering as GetAllAsync, but inactive policies are left out.
        return await db.CancellationPolicies
            .Where(p => p.IsActive && !p.IsDeleted)
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>
    /// ایجاد سیاست جدید
    /// </summary>
    public async Task<CancellationPolicy> CreateAsync(CancellationPolicy policy)
    {
        // Any LocalId the caller passes is replaced, and Version always starts at 1 for a new
        // policy.
        policy.LocalId = Guid.NewGuid();
        policy.SyncStatus = SyncStatus.Pending;
        policy.CreatedAt = ClinicClock.Now;
        policy.UpdatedAt = ClinicClock.Now;
        policy.Version = 1;

        // اگر این سیاست پیش\u200Cفرض است، بقیه را از حالت پیش\u200Cفرض خارج کن.
        if (policy.IsDefault)
        {
            // With no exceptId every current default loses its flag, and that change is saved in
            // its own transaction before SaveAndQueueAsync saves the new policy.
            await ClearDefaultFlagAsync();
        }

        await _offlineFirst.SaveAndQueueAsync(policy, OperationType.Create);
        return policy;
    }

    /// <summary>
    /// به\u200Cروزرسانی سیاست
    /// </summary>
    public async Task<CancellationPolicy> UpdateAsync(CancellationPolicy policy)
    {
        // LocalId و نسخه از رکورد ذخیره\u200Cشده حفظ می\u200Cشوند.
        using (var db = _dbFactory.CreateDbContext())
        {
            // This lookup ignores IsDeleted, so a soft-deleted row still supplies LocalId and
            // Version. When no row matches, the caller's values are kept.
            var existing = await db.CancellationPolicies
                .FirstOrDefaultAsync(p => p.Id == policy.Id);
            if (existing != null)
            {
                policy.LocalId = existing.LocalId;
                policy.Version = existing.Version;
            }
        }

        // CreatedAt and SyncStatus stay as the caller passed them.
        policy.UpdatedAt = ClinicClock.Now;

        if (policy.IsDefault)
        {
            // Passing this policy's own id leaves its stored row out of the clear, so only the
            // other defaults are reset.
            await ClearDefaultFlagAsync(policy.Id);
        }

        await _offlineFirst.SaveAndQueueAsync(policy, OperationType.Update);
        return policy;
    }

    /// <summary>
    /// حذف سیاست
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        CancellationPolicy? policy;
        using (var db = _dbFactory.CreateDbContext())
        {
            // The lookup includes soft-deleted rows, so an already deleted id is found again,
            // returns true and queues another Delete.
            policy = await db.CancellationPolicies.FirstOrDefaultAsync(p => p.Id == id);
        }
        if (policy == null) return false;

        // سیاست پیش\u200Cفرض قابل حذف نیست
        if (policy.IsDefault)
            throw new InvalidOperationException("سیاست پیش\u200Cفرض قابل حذف نیست. ابتدا سیاست دیگری را به عنوان پیش\u200Cفرض انتخاب کنید.");

        // A soft delete keeps the row with IsDeleted set and hands it to the offline-first service
        // as a Delete operation.
        policy.IsDeleted = true;
        policy.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(policy, OperationType.Delete);
        return true;
    }

    /// <summary>
    /// تنظیم سیاست به عنوان پیش\u200Cفرض
    /// </summary>
    public async Task<CancellationPolicy> SetAsDefaultAsync(int id)
    {
        CancellationPolicy? policy;
        using (var db = _dbFactory.CreateDbContext())
        {
            // Neither IsDeleted nor IsActive is checked, so a deleted or inactive policy can be
            // made the default.
            policy = await db.CancellationPolicies.FirstOrDefaultAsync(p => p.Id == id);
        }

        if (policy == null)
            throw new InvalidOperationException("سیاست یافت نشد.");

        // Excluding this id means the clear step never rewrites the chosen row. Its flag is then
        // set on this detached copy and saved as an Update.
        await ClearDefaultFlagAsync(id);

        policy.IsDefault = true;
        policy.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(policy, OperationType.Update);
        return policy;
    }

    /// <summary>
    /// محاسبه بازپرداخت بر اساس سیاست
    /// </summary>
    public RefundCalculation CalculateRefund(
        CancellationPolicy policy,
        DateTime sessionDateTime,
        DateTime cancellationTime,
        decimal sessionFee,
        decimal? depositAmount = null)
    {
        // Pure pass-through with no database access; depositAmount may be null.
        return policy.CalculateRefund(sessionDateTime, cancellationTime, sessionFee, depositAmount);
    }

    /// <summary>
    /// اطمینان از وجود سیاست پیش\u200Cفرض
    /// </summary>
    public async Task EnsureDefaultPolicyExistsAsync()
    {
        bool hasDefault;
        using (var db = _dbFactory.CreateDbContext())
        {
            // Only IsDefault and not-deleted are checked, so an inactive default counts as
            // existing.
            hasDefault = await db.CancellationPolicies
                .AnyAsync(p => p.IsDefault && !p.IsDeleted);
        }

        if (!hasDefault)
        {
            // Seeds a policy that allows free cancellation up to 24 hours before with a full
            // refund, a 100% same-day penalty with the deposit kept, and a 100% no-show penalty
            // deducted from packages.
            var defaultPolicy = new CancellationPolicy
            {
                Name = "سیاست پیش\u200Cفرض",
                Description = "سیاست استاندارد لغو جلسات: لغو تا ۲۴ ساعت قبل رایگان، روز جلسه با جریمه کامل",
                IsActive = true,
                IsDefault = true,
                FreeHoursBeforeSession = 24,
                FreeRefundPercent = 100,
                SameDayPenaltyPercent = 100,
                KeepDepositOnSameDay = true,
                MinimumPenaltyAmount = 0,
                MaximumPenaltyAmount = null,
                PackageUnusedRefundPercent = 100,
                IncludePackageDiscountInRefund = false,
                MaxUsedSessionsForFullPackageRefund = 2,
                NoShowPenaltyPercent = 100,
                DeductNoShowFromPackage = true,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now,
                Version = 1
            };

            await _offlineFirst.SaveAndQueueAsync(defaultPolicy, OperationType.Create);
        }
    }

    /// <summary>
    /// When exceptId is null every default is cleared; otherwise that id keeps its flag. For
    /// example, with defaults 3 and 7 and exceptId 7, only 3 is reset.
    /// </summary>
    private async Task ClearDefaultFlagAsync(int? exceptId = null)
    {
        // Clears the default flag of the other policies under the write gate,
        // queues an update for each and saves them in a single SaveChangesAsync.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();

            // These entities are tracked by this context, so the edits below are picked up by its
            // SaveChangesAsync.
            var policies = await db.CancellationPolicies
                .Where(p => p.IsDefault && !p.IsDeleted)
                .ToListAsync();
            var changed = false;
            foreach (var existing in policies)
            {
                if (!exceptId.HasValue || existing.Id != exceptId.Value)
                {
                    existing.IsDefault = false;
                    existing.UpdatedAt = ClinicClock.Now;
                    if (existing.LocalId == Guid.Empty)
                    {
                        existing.LocalId = Guid.NewGuid();
                    }
                    existing.SyncStatus = SyncStatus.Pending;
                    // Unlike CreateAsync and UpdateAsync, which set or copy Version, this path
                    // increments it for every cleared row.
                    existing.Version++;

                    // The same context is passed so each queued operation commits in the single
                    // SaveChangesAsync together with the flag changes. A completed task is used
                    // when the service is null.
                    await (_offlineFirst?.QueueOperationOnlyAsync(db, existing, OperationType.Update) ?? Task.CompletedTask);
                    changed = true;
                }
            }

            // No save is made when nothing was cleared.
            if (changed)
            {
                await db.SaveChangesAsync();
            }
        });
    }
}
