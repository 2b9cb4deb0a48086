/*
 * Forwards payment requests and gateway transaction lookups to an injected API client, turning any
 * exception into a logged fallback value instead of letting it reach the caller. Each method makes
 * one awaited call and shares only the client and the optional logger.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// Wraps the payment gateway API calls.
/// </summary>
public class PaymentGatewayService : IPaymentGatewayService
{
    private readonly IApiClient _apiClient;
    /// <summary>
    /// Optional: with no logger the null-conditional calls below skip logging, and failures pass
    /// silently to the fallback return.
    /// </summary>
    private readonly ILogger<PaymentGatewayService>? _logger;

    public PaymentGatewayService(IApiClient apiClient, ILogger<PaymentGatewayService>? logger = null)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<PaymentRequestResult> RequestPaymentAsync(long amount, string redirectUrl, int? clientId = null, string? clientName = null, string? description = null)
    {
        try
        {
            // Awaiting inside the try is what lets faults from the asynchronous call be caught
            // here rather than surfacing to the caller.
            return await _apiClient.RequestPaymentAsync(amount, redirectUrl, clientId, clientName, description);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to request payment");
            // Callers must check Success, since the exception message only appears in Error.
            return new PaymentRequestResult { Success = false, Error = ex.Message };
        }
    }

    public async Task<GatewayTransactionListResponse> GetTransactionsAsync(string? status = null, int page = 1, int pageSize = 20)
    {
        try
        {
            return await _apiClient.GetGatewayTransactionsAsync(status, page, pageSize);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to fetch gateway transactions");
            // On failure a newly constructed default response comes back, not an exception.
            return new GatewayTransactionListResponse();
        }
    }

    public async Task<GatewayTransaction?> GetTransactionAsync(int id)
    {
        try
        {
            return await _apiClient.GetGatewayTransactionAsync(id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to fetch transaction {Id}", id);
            // Null on any exception, so callers must handle null even for an existing id.
            return null;
        }
    }
}
