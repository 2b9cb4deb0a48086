/*
 * Handles writes for clinic-level expenses. Each write first checks financial access, then the
 * accounting-period lock, then amount validity. It then stamps timestamps and hands the entity to
 * the offline-first service, which saves it locally and queues a sync operation of the matching
 * type. Deletion is soft: the row is flagged IsDeleted and queued as a Delete, which is why the
 * analytics queries filter that flag.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

// Clinic-level standalone expenses (persisted on the device and synced).
// Analytics half lives in ClinicExpenseService.Analytics.cs.
public partial class ClinicExpenseService : IClinicExpenseService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ILogger<ClinicExpenseService>? _logger;
    private readonly ICurrentUserContext? _currentUser;

    public ClinicExpenseService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ILogger<ClinicExpenseService>? logger = null,
        ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _logger = logger;
        _currentUser = currentUser;
    }

    // Financial role boundary enforced in the service itself, so a caller
    // without financial access cannot create, update, or delete clinic money.
    private void RequireFinancialAccess(string action)
        => Core.Models.RoleGuard.Require(_currentUser, Core.Models.RoleAccess.CanAccessFinancialSection, action);

    // Refuse a write dated inside a closed accounting period, and refuse an
    // edit or delete of an expense whose current (stored) date is in one.
    private async Task EnsurePeriodNotClosedAsync(ClinicExpense expense, bool existing = false)
    {
        // Uses a separate short-lived context that is disposed before the save, which goes through
        // the offline-first service.
        await using var db = _dbFactory.CreateDbContext();
        await AccountingPeriodLock.EnsureOpenAsync(db, expense.ClinicId, expense.ExpenseDate);
        // For edits and deletes, the stored date is also checked, so moving an expense out of a
        // closed period is refused as well as moving one into it. If no stored row is found, only
        // the incoming date is checked.
        if (existing)
        {
            var current = await db.ClinicExpenses.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == expense.Id);
            if (current is not null)
                await AccountingPeriodLock.EnsureOpenAsync(db, current.ClinicId, current.ExpenseDate);
        }
    }

    public async Task<ClinicExpense> CreateAsync(ClinicExpense expense)
    {
        RequireFinancialAccess("ثبت هزینه کلینیک");
        await EnsurePeriodNotClosedAsync(expense);
        if (expense.Amount < 0)
            throw new ArgumentException("مبلغ هزینه نمی‌تواند منفی باشد.");

        // A caller-supplied LocalId is kept, so a retried create keeps the same local identity;
        // Guid.Empty gets a fresh one.
        expense.LocalId = expense.LocalId == Guid.Empty ? Guid.NewGuid() : expense.LocalId;
        expense.SyncStatus = SyncStatus.Pending;
        expense.CreatedAt = ClinicClock.Now;
        expense.UpdatedAt = ClinicClock.Now;
        expense.Version = 1;
        // A blank or whitespace category is stored as "misc", so per-category totals never group
        // under an empty key from this path.
        if (string.IsNullOrWhiteSpace(expense.Category))
            expense.Category = "misc";

        // Ensure ClinicId is set (single clinic mode uses the first/default clinic).
        if (expense.ClinicId == 0)
        {
            await using var db = _dbFactory.CreateDbContext();
            expense.ClinicId = await db.Clinics.Select(c => c.Id).FirstOrDefaultAsync();
        }

        return await _offlineFirst.SaveAndQueueAsync(expense, OperationType.Create);
    }

    public async Task<ClinicExpense> UpdateAsync(ClinicExpense expense)
    {
        RequireFinancialAccess("ویرایش هزینه کلینیک");
        await EnsurePeriodNotClosedAsync(expense, existing: true);
        if (expense.Amount < 0)
            throw new ArgumentException("مبلغ هزینه نمی‌تواند منفی باشد.");

        // Only UpdatedAt is set here; Version, SyncStatus and LocalId stay as the caller passed
        // them.
        expense.UpdatedAt = ClinicClock.Now;
        return await _offlineFirst.SaveAndQueueAsync(expense, OperationType.Update);
    }

    public async Task DeleteAsync(ClinicExpense expense)
    {
        RequireFinancialAccess("حذف هزینه کلینیک");
        await EnsurePeriodNotClosedAsync(expense, existing: true);
        // The row is flagged rather than removed, so the Delete operation can still be queued and
        // synced.
        expense.IsDeleted = true;
        expense.UpdatedAt = ClinicClock.Now;
        await _offlineFirst.SaveAndQueueAsync(expense, OperationType.Delete);
    }
}
