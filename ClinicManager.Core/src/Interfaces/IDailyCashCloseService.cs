/*
 * Declares recording a daily cash close from a counted amount and an optional note, reading closes
 * by date or range, and getting the expected cash for a date.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IDailyCashCloseService
{
    Task<DailyCashClose> SaveCloseAsync(DateTime date, decimal countedCash, string? note = null);

    /// <summary>
    /// Returns null when no close exists for that date.
    /// </summary>
    Task<DailyCashClose?> GetByDateAsync(DateTime date);

    Task<List<DailyCashClose>> GetByDateRangeAsync(DateTime from, DateTime to);

    Task<decimal> GetExpectedCashAsync(DateTime date);
}
