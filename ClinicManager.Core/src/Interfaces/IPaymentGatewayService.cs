/*
 * Declares requesting a gateway payment and reading gateway transactions, either as a paged list
 * or one by id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IPaymentGatewayService
{
    /// <summary>
    /// The amount is a long rather than a decimal. Client id, client name and description are
    /// optional.
    /// </summary>
    Task<PaymentRequestResult> RequestPaymentAsync(
        long amount,
        string redirectUrl,
        int? clientId = null,
        string? clientName = null,
        string? description = null);

    /// <summary>
    /// Paging starts at page 1 with 20 per page by default, and status is optional.
    /// </summary>
    Task<GatewayTransactionListResponse> GetTransactionsAsync(
        string? status = null,
        int page = 1,
        int pageSize = 20);

    /// <summary>
    /// Returns null when no transaction has that id.
    /// </summary>
    Task<GatewayTransaction?> GetTransactionAsync(int id);
}
