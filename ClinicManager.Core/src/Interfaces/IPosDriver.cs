namespace ClinicManager.Core.Interfaces;

/// <summary>
/// One implementation per supported POS protocol/bank.
/// </summary>
public interface IPosDriver
{
    /// <summary>
    /// Identifies which protocol or bank this driver serves.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Charges the customer's card.
    /// </summary>
    Task<PosDriverResult> RequestPaymentAsync(long amountRials, string? invoiceNumber = null, CancellationToken ct = default);

    /// <summary>
    /// Reverses a prior payment identified by the original sale's reference number.
    /// </summary>
    Task<PosDriverResult> RefundAsync(long amountRials, string originalReferenceNumber, CancellationToken ct = default);

    /// <summary>
    /// Whether the device/service is reachable right now.
    /// </summary>
    Task<bool> PingAsync(CancellationToken ct = default);

    /// <summary>
    /// Cancels an in-flight transaction — NOT "reverses a completed one" (that's
    /// <see cref="RefundAsync"/>'s job).
    /// </summary>
    Task<bool> CancelAsync(CancellationToken ct = default);
}
