/*
 * Declares two computations over a from-to date range: a financial summary and receipt shares.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IFinancialService
{
    Task<FinancialSummary> ComputeSummaryAsync(DateTime from, DateTime to);

    Task<ReceiptShares> ComputeReceiptSharesAsync(DateTime from, DateTime to);
}
