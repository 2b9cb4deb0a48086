/*
 * Starts online payments and reads back gateway transactions from the server, using the shared
 * _httpClient and _jsonOptions after SetAuthHeader. RequestPaymentAsync posts an anonymous object
 * and copies the server's answer into a PaymentRequestResult. The transaction list and
 * single-transaction reads return an empty list or null when the status is not successful, instead
 * of throwing.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Payment gateway API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Payment Gateway Methods

    public async Task<PaymentRequestResult> RequestPaymentAsync(long amount, string redirectUrl,
        int? clientId = null, string? clientName = null, string? description = null)
    {
        SetAuthHeader();
        // Explicit names such as redirect_url and client_id fix those JSON keys, while amount and
        // description keep the parameter names.
        var request = new
        {
            amount,
            redirect_url = redirectUrl,
            client_id = clientId,
            client_name = clientName,
            description
        };

        var response = await _httpClient.PostAsJsonAsync("payment-gateway/request", request, _jsonOptions);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<PaymentRequestApiResponse>(_jsonOptions);
            // A failed status and a null body end the same way: Success false with the fixed error
            // message below.
            if (result != null)
            {
                return new PaymentRequestResult
                {
                    Success = true,
                    TransactionId = result.TransactionId,
                    GatewayUrl = result.GatewayUrl,
                    FactorId = result.FactorId
                };
            }
        }

        return new PaymentRequestResult { Success = false, Error = "خطا در درخواست پرداخت" };
    }

    public async Task<GatewayTransactionListResponse> GetGatewayTransactionsAsync(
        string? status = null, int page = 1, int pageSize = 20)
    {
        SetAuthHeader();
        var url = $"payment-gateway/?page={page}&page_size={pageSize}";
        // The status filter is appended only when given. For example, status "paid" with the
        // defaults gives payment-gateway/?page=1&page_size=20&status=paid.
        if (!string.IsNullOrEmpty(status))
            url += $"&status={status}";

        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<GatewayTransactionListResponse>(_jsonOptions)
                ?? new GatewayTransactionListResponse();
        }
        return new GatewayTransactionListResponse();
    }

    public async Task<GatewayTransaction?> GetGatewayTransactionAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"payment-gateway/{id}");
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<GatewayTransaction>(_jsonOptions);
        // Any non-success status, including one for an unknown id, returns null.
        return null;
    }

    #endregion
}
