/*
 * Declares create, update and delete for clinic expenses, plus date-range queries that list
 * expenses, total them, or total them per category.
 */
using ClinicManager.Core.Models;
using System.Collections.Generic;

namespace ClinicManager.Core.Interfaces;

public interface IClinicExpenseService
{
    Task<ClinicExpense> CreateAsync(ClinicExpense expense);

    Task<ClinicExpense> UpdateAsync(ClinicExpense expense);

    Task DeleteAsync(ClinicExpense expense);

    Task<List<ClinicExpense>> GetByDateRangeAsync(DateTime from, DateTime to);

    Task<decimal> GetTotalAsync(DateTime from, DateTime to);

    /// <summary>
    /// Totals are returned keyed by category string.
    /// </summary>
    Task<Dictionary<string, decimal>> GetTotalsByCategoryAsync(DateTime from, DateTime to);
}
