/*
 * Reads and drives psychological test records on the server. It covers per-client lists, single
 * results, the test catalog, history pages and statistics, plus assigning a test, sending its link
 * or result, and toggling sharing. Every call sets the auth header first, and all except
 * assignment throw from EnsureSuccessStatusCode on a failed status. Assignment instead reads the
 * error body and raises an HttpRequestException carrying the server's detail text and status code.
 * Send results throw when the body is null, lists fall back to empty, and single records may be
 * null.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Psych tests API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Psych Tests Methods

    public async Task<List<PsychTestRecord>> GetPsychTestsByClientApiAsync(int clientId)
    {
        SetAuthHeader();
        var r = await _httpClient.GetAsync($"psych-tests/by-client/{clientId}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<PsychTestRecord>>(_jsonOptions) ?? new();
    }

    public async Task<PsychTestRecord?> GetPsychTestResultApiAsync(int instanceId)
    {
        SetAuthHeader();
        var r = await _httpClient.GetAsync($"psych-tests/{instanceId}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestRecord>(_jsonOptions);
    }

    public async Task<List<PsychTestCatalogItem>> GetPsychTestCatalogApiAsync()
    {
        SetAuthHeader();
        var r = await _httpClient.GetAsync("psych-tests/catalog");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<PsychTestCatalogItem>>(_jsonOptions) ?? new();
    }

    public async Task<PsychTestHistoryPage> GetPsychTestHistoryApiAsync(int limit = 100, string? testKey = null)
    {
        SetAuthHeader();
        var q = $"psych-tests/history?limit={limit}";
        // Blank or whitespace keys are left out, and a given key is escaped. For example, limit 50
        // with key "phq 9" gives psych-tests/history?limit=50&test_key=phq%209.
        if (!string.IsNullOrWhiteSpace(testKey)) q += "&test_key=" + Uri.EscapeDataString(testKey);
        var r = await _httpClient.GetAsync(q);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestHistoryPage>(_jsonOptions) ?? new();
    }

    public async Task<PsychTestStatistics?> GetPsychTestStatisticsApiAsync(string period = "month")
    {
        SetAuthHeader();
        // The period is escaped into the query, and the default asks for "month".
        var r = await _httpClient.GetAsync("psych-tests/statistics?period=" + Uri.EscapeDataString(period));
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestStatistics>(_jsonOptions);
    }

    /// <summary>
    /// This overload forwards to the full one with no therapist, so both share one request path.
    /// </summary>
    public Task<PsychTestSendResult> AssignPsychTestApiAsync(int clientId, int definitionId, bool sendSms)
        => AssignPsychTestApiAsync(clientId, definitionId, sendSms, therapistId: null);

    public async Task<PsychTestSendResult> AssignPsychTestApiAsync(
        int clientId, int definitionId, bool sendSms, int? therapistId)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("psych-tests/", new
        {
            client_id = clientId,
            definition_id = definitionId,
            send_sms = sendSms,
            therapist_id = therapistId
        }, _jsonOptions);

        if (!response.IsSuccessStatusCode)
        {
            // Surface the API's reason instead of a bare
            // "Response status code does not indicate success: 404".
            var body = await response.Content.ReadAsStringAsync();
            // detail stays null when the body is not JSON, has no detail property, or holds a
            // non-string detail (GetString throws then). The empty catch swallows those errors.
            string? detail = null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("detail", out var d)) detail = d.GetString();
            }
            catch { }
            // With no usable detail, the message falls back to the status line, for example "HTTP
            // 404: Not Found". The status code travels in the exception so callers can branch on
            // StatusCode.
            throw new HttpRequestException(
                string.IsNullOrWhiteSpace(detail) ? $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}" : detail,
                null, response.StatusCode);
        }

        // A successful status with a null body is also an error here, not a default result.
        return await response.Content.ReadFromJsonAsync<PsychTestSendResult>(_jsonOptions)
            ?? throw new HttpRequestException("Psych-test assignment returned an empty response.");
    }

    public async Task<PsychTestSendResult> SendPsychTestLinkApiAsync(int instanceId)
    {
        SetAuthHeader();
        var r = await _httpClient.PostAsync($"psych-tests/{instanceId}/send", null);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestSendResult>(_jsonOptions)
            ?? throw new HttpRequestException("Psych-test send returned an empty response.");
    }

    public async Task<PsychTestSendResult> SendPsychTestResultApiAsync(int instanceId)
    {
        SetAuthHeader();
        var r = await _httpClient.PostAsync($"psych-tests/{instanceId}/send-result", null);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestSendResult>(_jsonOptions)
            ?? throw new HttpRequestException("Psych-test result send returned an empty response.");
    }

    public async Task<PsychTestRecord?> SetPsychTestSharingApiAsync(int instanceId, bool share)
    {
        SetAuthHeader();
        // No _jsonOptions are passed for this body, which holds only the share flag.
        var r = await _httpClient.PostAsJsonAsync($"psych-tests/{instanceId}/share",
            new { share = share });
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<PsychTestRecord>(_jsonOptions);
    }

    #endregion
}
