/*
 * Answers read-side expense queries over an inclusive calendar-date range: a full list, a grand
 * total and totals per category. Each method truncates both bounds to their dates, opens its own
 * short-lived context, and skips soft-deleted rows.
 */
using ClinicManager.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

// Read/analytics half of ClinicExpenseService.
public partial class ClinicExpenseService
{
    public async Task<List<ClinicExpense>> GetByDateRangeAsync(DateTime from, DateTime to)
    {
        // Inclusive calendar-date range: ExpenseDate already holds a date.
        var lo = from.Date;
        var hi = to.Date;
        await using var db = _dbFactory.CreateDbContext();
        return await db.ClinicExpenses
            .Where(e => !e.IsDeleted && e.ExpenseDate >= lo && e.ExpenseDate <= hi)
            .OrderByDescending(e => e.ExpenseDate)
            .ThenByDescending(e => e.Id)
            .ToListAsync();
    }

    public async Task<decimal> GetTotalAsync(DateTime from, DateTime to)
    {
        var lo = from.Date;
        var hi = to.Date;
        await using var db = _dbFactory.CreateDbContext();
        var rows = await db.ClinicExpenses
            .Where(e => !e.IsDeleted && e.ExpenseDate >= lo && e.ExpenseDate <= hi)
            .Select(e => e.Amount)
            .ToListAsync();
        // The amounts are summed in memory; an empty range yields 0.
        return rows.Sum();
    }

    // Per-category totals for the same date range, summed in memory so the
    // aggregate has no provider dependency.
    public async Task<Dictionary<string, decimal>> GetTotalsByCategoryAsync(DateTime from, DateTime to)
    {
        var lo = from.Date;
        var hi = to.Date;
        await using var db = _dbFactory.CreateDbContext();
        var rows = await db.ClinicExpenses
            .Where(e => !e.IsDeleted && e.ExpenseDate >= lo && e.ExpenseDate <= hi)
            .Select(e => new { e.Category, e.Amount })
            .ToListAsync();
        // Only categories that have at least one row in the range appear as keys; a missing
        // category means no spending, not zero recorded.
        return rows
            .GroupBy(r => r.Category)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
    }
}
