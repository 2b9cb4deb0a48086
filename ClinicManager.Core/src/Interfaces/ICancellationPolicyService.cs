/*
 * Declares create, read, update and delete operations for cancellation policies, plus
 * default-policy handling and a synchronous refund calculation.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface ICancellationPolicyService
{
    Task<List<CancellationPolicy>> GetAllAsync();

    Task<CancellationPolicy?> GetByIdAsync(int id);

    /// <summary>
    /// GetDefaultAsync returns a non-nullable policy, while GetByIdAsync can return null.
    /// </summary>
    Task<CancellationPolicy> GetDefaultAsync();

    Task<List<CancellationPolicy>> GetActiveAsync();

    Task<CancellationPolicy> CreateAsync(CancellationPolicy policy);

    Task<CancellationPolicy> UpdateAsync(CancellationPolicy policy);

    Task<bool> DeleteAsync(int id);

    Task<CancellationPolicy> SetAsDefaultAsync(int id);

    /// <summary>
    /// This method is synchronous and takes the policy as an argument, so it works from a policy
    /// already in hand. depositAmount is optional.
    /// </summary>
    RefundCalculation CalculateRefund(
        CancellationPolicy policy,
        DateTime sessionDateTime,
        DateTime cancellationTime,
        decimal sessionFee,
        decimal? depositAmount = null);

    Task EnsureDefaultPolicyExistsAsync();
}
