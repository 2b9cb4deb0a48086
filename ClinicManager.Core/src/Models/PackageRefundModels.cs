namespace ClinicManager.Core.Models;

/// <summary>
/// Price of a package before it is sold: sessions times price, less the discount percent, with a
/// suggested deposit of 30 percent of the final price.
/// </summary>
public class PackagePriceCalculation
{
    public int SessionCount { get; set; }
    public decimal PricePerSession { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal FinalPrice { get; set; }
    public decimal SuggestedDeposit { get; set; }
}

/// <summary>Packages created in a period, as stored.</summary>
public class PackageStatistics
{
    public int TotalPackages { get; set; }
    public int ActivePackages { get; set; }
    public int CompletedPackages { get; set; }
    public int CancelledPackages { get; set; }
    public int TotalSessionsSold { get; set; }
    public int TotalSessionsUsed { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal TotalDiscountGiven { get; set; }
    public decimal TotalDebt { get; set; }
    public decimal AveragePackageSize { get; set; }
    public decimal AverageDiscountPercent { get; set; }
}

/// <summary>
/// What cancelling a whole package gives back: the paid amount less the value of the sessions
/// used, at the policy's percent, and less the discount those sessions took when the policy says
/// so.
/// </summary>
public class PackageRefundCalculation
{
    public int PackageId { get; set; }
    public int TotalSessions { get; set; }
    public int UsedSessions { get; set; }
    public int UnusedSessions { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal PricePerSession { get; set; }

    /// <summary>The final price spread over all sessions of the package.</summary>
    public decimal EffectivePricePerSession { get; set; }
    public decimal UsedValue { get; set; }
    public decimal UnusedValue { get; set; }
    public decimal RefundPercent { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal PenaltyPercent { get; set; }
    public decimal PenaltyAmount { get; set; }

    /// <summary>"full_package_refund" or "partial_package_refund".</summary>
    public string PolicyApplied { get; set; } = string.Empty;
    public bool IncludesDiscountAdjustment { get; set; }
    public decimal DiscountAdjustment { get; set; }
}

/// <summary>
/// Refund requests of a period. A paid-out request also counts as approved; the averages are
/// over paid-out requests and stay 0 when there are none.
/// </summary>
public class RefundStatistics
{
    public int TotalRequests { get; set; }
    public int PendingRequests { get; set; }
    public int ApprovedRequests { get; set; }
    public int RejectedRequests { get; set; }
    public int PaidRequests { get; set; }
    public decimal TotalRequestedAmount { get; set; }
    public decimal TotalApprovedAmount { get; set; }
    public decimal TotalPaidAmount { get; set; }
    public decimal TotalPenaltyCollected { get; set; }
    public decimal AverageRefundAmount { get; set; }
    public decimal AveragePenaltyPercent { get; set; }
}
