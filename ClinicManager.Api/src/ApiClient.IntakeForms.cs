/*
 * Lists, creates, resends and revokes client intake forms on the server. Each call sets the auth
 * header and throws through EnsureSuccessStatusCode on any non-success status. Create and resend
 * also throw when the body deserializes to null. Listing falls back to an empty list, and revoking
 * may return null.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Intake-forms API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Intake-Forms Methods

    public async Task<List<IntakeFormRecord>> GetIntakeFormsByClientApiAsync(int clientId)
    {
        SetAuthHeader();
        var r = await _httpClient.GetAsync($"intake-forms/by-client/{clientId}");
        r.EnsureSuccessStatusCode();
        // A null body becomes an empty list, so an empty result and a missing body look the same.
        return await r.Content.ReadFromJsonAsync<List<IntakeFormRecord>>(_jsonOptions) ?? new();
    }

    public async Task<IntakeSendResult> CreateIntakeFormApiAsync(int clientId)
    {
        SetAuthHeader();
        // The body carries only the client id, and no _jsonOptions are passed for this post.
        var r = await _httpClient.PostAsJsonAsync("intake-forms/", new { client_id = clientId });
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<IntakeSendResult>(_jsonOptions)
            ?? throw new HttpRequestException("Intake-form creation returned an empty response.");
    }

    public async Task<IntakeSendResult> ResendIntakeFormApiAsync(int intakeFormId)
    {
        SetAuthHeader();
        var r = await _httpClient.PostAsync($"intake-forms/{intakeFormId}/resend", null);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<IntakeSendResult>(_jsonOptions)
            ?? throw new HttpRequestException("Intake-form resend returned an empty response.");
    }

    public async Task<IntakeFormRecord?> RevokeIntakeFormApiAsync(int intakeFormId)
    {
        SetAuthHeader();
        var r = await _httpClient.PostAsync($"intake-forms/{intakeFormId}/revoke", null);
        r.EnsureSuccessStatusCode();
        // The revoked form is read back from the response; null means the body was empty.
        return await r.Content.ReadFromJsonAsync<IntakeFormRecord>(_jsonOptions);
    }

    #endregion
}
