using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for session package management
/// </summary>
public interface ISessionPackageService
{
    /// <summary>
    /// Gets all session packages with pagination
    /// </summary>
    /// <param name="skip">Number of records to skip</param>
    /// <param name="take">Number of records to take</param>
    Task<List<SessionPackage>> GetAllAsync(int skip = 0, int take = 100);
    /// <summary>
    /// Nullable: returns null when no package has this id.
    /// </summary>
    Task<SessionPackage?> GetByIdAsync(int id);
    Task<List<SessionPackage>> GetByClientAsync(int clientId);
    Task<List<SessionPackage>> GetByTherapistAsync(int therapistId);
    Task<List<SessionPackage>> GetActiveByClientAsync(int clientId);

    // Package operations
    Task<SessionPackage> CreateAsync(SessionPackage package);
    /// <summary>
    /// Takes the whole package; for expiry, suspension and payments use the dedicated methods.
    /// </summary>
    Task<SessionPackage> UpdateAsync(SessionPackage package);
    Task<bool> DeleteAsync(int id);

    // Payment operations
    Task<SessionPackagePayment> AddPaymentAsync(int packageId, Payment payment, string paymentType);
    
    // Session usage
    Task<SessionPackageUsage?> UseSessionAsync(int packageId, int sessionId);

    /// <summary>
    /// Reverses a session's usage of a package.
    /// </summary>
    Task<bool> ReverseSessionUsageAsync(int packageId, int sessionId);
    // Pricing
    PackagePriceCalculation CalculatePrice(int sessionCount, decimal pricePerSession, decimal discountPercent);
    
    // Supporting queries
    Task<List<SessionPackage>> GetExpiringPackagesAsync(int daysAhead = 7);
    /// <summary>
    /// Packages whose payments do not cover their price.
    /// </summary>
    Task<List<SessionPackage>> GetPackagesWithDebtAsync();
    /// <summary>
    /// Takes an absolute new date, not a number of days to add.
    /// </summary>
    Task<SessionPackage> ExtendExpiryAsync(int packageId, DateTime newExpiryDate);
    
    // Suspension
    Task<SessionPackage> SuspendAsync(int packageId, string reason);
    /// <summary>
    /// Reverses SuspendAsync.
    /// </summary>
    Task<SessionPackage> ReactivateAsync(int packageId);
    
    // Usage history
    Task<List<SessionPackageUsage>> GetUsageHistoryAsync(int packageId);
    Task<List<SessionPackagePayment>> GetPaymentHistoryAsync(int packageId);
    
    // Statistics
    Task<PackageStatistics> GetStatisticsAsync(DateTime? from = null, DateTime? to = null);
}
