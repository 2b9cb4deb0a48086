using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for managing refunds
/// </summary>
public interface IRefundService
{
    // CRUD operations
    Task<List<Refund>> GetAllAsync(int skip = 0, int take = 100);
    /// <summary>
    /// Nullable: returns null when no refund has this id.
    /// </summary>
    Task<Refund?> GetByIdAsync(int id);
    Task<List<Refund>> GetByClientAsync(int clientId);
    Task<List<Refund>> GetPendingAsync();
    /// <summary>Approved but not yet paid out.</summary>
    Task<List<Refund>> GetApprovedUnpaidAsync();

    // Auto-calculate refund
    /// <summary>Null when no settled receipt is found for the session: nothing is refunded.</summary>
    Task<Refund?> CreateForSessionCancellationAsync(Session session, CancellationPolicy policy, string reason);
    /// <summary>
    /// Packages go through their own path because the refund depends on the whole package, not on
    /// one session.
    /// </summary>
    Task<Refund> CreateForPackageCancellationAsync(SessionPackage package, CancellationPolicy policy, string reason);
    Task<Refund> CreateManualAsync(Refund refund);

    // Update & delete
    Task<Refund> UpdateAsync(Refund refund);
    Task<bool> DeleteAsync(int id);

    // Approval workflow
    Task<Refund> ApproveAsync(int id, int approvedById, string? notes = null);
    Task<Refund> RejectAsync(int id, int rejectedById, string reason);
    /// <summary>
    /// The method is free text; the reference number is optional because not every payout method
    /// has one.
    /// </summary>
    Task<Refund> MarkAsPaidAsync(int id, string refundMethod, string? referenceNumber = null);
    /// <summary>Cancels a refund.</summary>
    Task<Refund> CancelAsync(int id, string reason);

    // Calculations
    Task<RefundCalculation> CalculateSessionRefundAsync(
        Session session, 
        DateTime cancellationTime,
        CancellationPolicy? policy = null);
    
    /// <summary>
    /// Unlike the session version, this takes no cancellation time, only the package and an
    /// optional policy.
    /// </summary>
    Task<PackageRefundCalculation> CalculatePackageRefundAsync(
        SessionPackage package,
        CancellationPolicy? policy = null);

    // Statistics
    Task<RefundStatistics> GetStatisticsAsync(DateTime? from = null, DateTime? to = null);
    /// <summary>
    /// Returns the raw rows for a period; GetStatisticsAsync returns the totals.
    /// </summary>
    Task<List<Refund>> GetByDateRangeAsync(DateTime startDate, DateTime endDate);
    
    // Migration
    /// <summary>
    /// Migrates records with Status = "Paid" to "Completed"
    /// </summary>
    Task<int> MigratePaidStatusToCompletedAsync();
}
