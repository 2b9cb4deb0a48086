/*
 * Models a payment-gateway transaction with Persian status labels, badge colours and a rial amount
 * string, plus the result of requesting a payment and a list response that carries a separate
 * total. The display properties are computed on each read from the raw Status and Amount, so they
 * need no storage.
 */
namespace ClinicManager.Core.Models;

public class GatewayTransaction
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    public int? ClientId { get; set; }
    public long Amount { get; set; }
    public string FactorId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? GatewayId { get; set; }
    public string? TransId { get; set; }
    public string? CardNum { get; set; }
    public string? GatewayUrl { get; set; }
    public string? ClientName { get; set; }
    public string? ClientEmail { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Status is matched exactly and case-sensitively, so any value outside the four known ones is
    /// shown as its raw text.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "pending" => "در انتظار",
        "completed" => "موفق",
        "failed" => "ناموفق",
        "cancelled" => "لغو شده",
        _ => Status
    };

    /// <summary>
    /// Unknown statuses get the same grey as "cancelled".
    /// </summary>
    public string StatusColor => Status switch
    {
        "pending" => "#B45309",
        "completed" => "#10B981",
        "failed" => "#EF4444",
        "cancelled" => "#94A3B8",
        _ => "#94A3B8"
    };

    /// <summary>
    /// N0 groups digits by the current culture with no decimals, e.g. 1500000 becomes "1,500,000
    /// ریال" under a comma-grouping culture.
    /// </summary>
    public string AmountDisplay => $"{Amount:N0} ریال";
}

public class PaymentRequestResult
{
    public bool Success { get; set; }
    public int? TransactionId { get; set; }
    public string? GatewayUrl { get; set; }
    public string? FactorId { get; set; }
    public string? Error { get; set; }
}

public class GatewayTransactionListResponse
{
    /// <summary>
    /// Total is its own field, so it need not equal Items.Count.
    /// </summary>
    public int Total { get; set; }
    public List<GatewayTransaction> Items { get; set; } = new();
}
