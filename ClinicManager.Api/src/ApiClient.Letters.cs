/*
 * Covers three groups of server calls: letters with list, CRUD, archive and next-number routes;
 * internal letters between staff; and notifications. The plain letter and notification calls set
 * the auth header and use the shared _httpClient directly, with most reads returning empty or null
 * on failure and writes throwing. The internal-letter calls instead capture a credential
 * generation from CredentialSession and send through SendInSessionAsync with it. On a 401 they
 * call RefreshAccessTokenAsync for that same generation and retry once. A 401 left after that goes
 * to UnauthorizedAsync, and other failures become HttpRequestException.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;

namespace ClinicManager.Api;

/// <summary>
/// Letters API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Letters Methods

    public async Task<List<Letter>> GetLettersApiAsync(int? clientId = null, string? status = null)
    {
        SetAuthHeader();
        var url = "letters/";
        // sep starts as "?" and becomes "&" once a parameter is added, so the query is well formed
        // in every combination. For example, clientId 5 with status "draft" gives
        // letters/?client_id=5&status=draft, and status alone gives letters/?status=draft.
        var sep = "?";
        if (clientId.HasValue) { url += $"{sep}client_id={clientId}"; sep = "&"; }
        if (!string.IsNullOrEmpty(status)) url += $"{sep}status={status}";
        
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            var envelope = await response.Content.ReadFromJsonAsync<LetterListApiResponse>(_jsonOptions);
            // The server wraps the list in an envelope; a null envelope or null Items both give an
            // empty list.
            return envelope?.Items ?? [];
        }
        return [];
    }

    public async Task<Letter?> GetLetterApiAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"letters/{id}");
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<Letter>(_jsonOptions);
        return null;
    }

    public async Task<Letter> CreateLetterApiAsync(Letter letter)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("letters/", letter, _jsonOptions);
        response.EnsureSuccessStatusCode();
        // If the body is null, the letter passed in is returned instead.
        return await response.Content.ReadFromJsonAsync<Letter>(_jsonOptions) ?? letter;
    }

    public async Task<Letter> UpdateLetterApiAsync(Letter letter)
    {
        SetAuthHeader();
        // The route takes the id from the letter itself, so letter.Id must already name a stored
        // letter.
        var response = await _httpClient.PutAsJsonAsync($"letters/{letter.Id}", letter, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Letter>(_jsonOptions) ?? letter;
    }

    public async Task<bool> DeleteLetterApiAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"letters/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ArchiveLetterApiAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync($"letters/{id}/archive", null);
        return response.IsSuccessStatusCode;
    }

    // Asks the server for the next letter number for this letter type.
    // Returns the number or null if the API didn't answer.
    public async Task<string?> GetNextLetterNumberAsync(string letterType)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"letters/next-number?letter_type={letterType}");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<LetterNextNumberResponse>(_jsonOptions);
            return result?.LetterNumber;
        }
        return null;
    }

    // ── Internal letters ─────────────────────────────────

    public async Task<List<InternalLetterStaffItem>> GetInternalLetterStaffAsync()
    {
        // The generation is read once before the first send and passed to the refresh and the
        // retry, so all three refer to the same credential session.
        var generation = CredentialSession.Generation(_credentialStorage);
        var requestUri = "letters/internal/staff";
        var response = await SendInSessionAsync(HttpMethod.Get, requestUri, generation);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            if (await RefreshAccessTokenAsync(generation, CancellationToken.None))
            {
                // The first response is disposed only when a retry replaces it; otherwise it flows
                // on to the checks below.
                response.Dispose();
                response = await SendInSessionAsync(HttpMethod.Get, requestUri, generation);
            }
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw await UnauthorizedAsync(response);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is read before disposing so the message can report it, for example
            // "(500)".
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"خطا در دریافت فهرست پرسنل ({status})");
        }
        var result = await response.Content.ReadFromJsonAsync<List<InternalLetterStaffItem>>(_jsonOptions);
        response.Dispose();
        // A successful status with a null body yields an empty list rather than an error.
        return result ?? [];
    }

    public async Task<List<InternalLetter>> GetInternalLetterInboxAsync()
        => await GetInternalLetterResourceAsync<List<InternalLetter>>("letters/internal/inbox") ?? [];

    public async Task<List<InternalLetter>> GetSentInternalLettersAsync()
        => await GetInternalLetterResourceAsync<List<InternalLetter>>("letters/internal/sent") ?? [];

    public async Task<InternalLetter?> GetInternalLetterAsync(int id)
        => await GetInternalLetterResourceAsync<InternalLetter>($"letters/internal/{id}");

    /// <summary>
    /// Shared GET path for internal letters. It refreshes and retries once on a 401, then passes a
    /// remaining 401 to UnauthorizedAsync. A 403 becomes an HttpRequestException carrying Forbidden
    /// so callers can test StatusCode, and other failures go through EnsureSuccessStatusCode.
    /// </summary>
    private async Task<T?> GetInternalLetterResourceAsync<T>(string route)
    {
        var generation = CredentialSession.Generation(_credentialStorage);
        var response = await SendInSessionAsync(HttpMethod.Get, route, generation);
        try
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                && await RefreshAccessTokenAsync(generation, CancellationToken.None))
            {
                response.Dispose();
                response = await SendInSessionAsync(HttpMethod.Get, route, generation);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw await UnauthorizedAsync(response);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                throw new HttpRequestException(
                    "شما به نامه‌های داخلی دسترسی ندارید.",
                    null,
                    System.Net.HttpStatusCode.Forbidden);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions);
        }
        finally
        {
            // The finally block disposes whichever response is current, the retried one if a retry
            // happened; the first was already disposed before it was replaced.
            response.Dispose();
        }
    }

    public async Task<InternalLetter> SendInternalLetterAsync(InternalLetterCreateRequest request)
    {
        var generation = CredentialSession.Generation(_credentialStorage);
        var requestUri = "letters/internal";
        var response = await SendInSessionAsync(HttpMethod.Post, requestUri, generation, request);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            if (await RefreshAccessTokenAsync(generation, CancellationToken.None))
            {
                response.Dispose();
                // The same request object is passed again on retry, so it is serialized twice.
                response = await SendInSessionAsync(HttpMethod.Post, requestUri, generation, request);
            }
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw await UnauthorizedAsync(response);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"خطا در ارسال نامه ({status})");
        }
        var result = await response.Content.ReadFromJsonAsync<InternalLetter>(_jsonOptions);
        response.Dispose();
        // A successful status with a null body is treated as an invalid response and throws.
        return result
            ?? throw new InvalidOperationException("پاسخ ارسال نامه نامعتبر است.");
    }

    public async Task<List<ClinicNotification>> GetNotificationsAsync()
    {
        SetAuthHeader();
        // GetFromJsonAsync throws on a non-success status; only a null body becomes an empty list.
        return await _httpClient.GetFromJsonAsync<List<ClinicNotification>>("notifications/", _jsonOptions)
            ?? new List<ClinicNotification>();
    }

    public async Task MarkNotificationReadAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.PutAsync($"notifications/{id}/read", null);
        // Nothing is returned; a failed status surfaces only as the exception from
        // EnsureSuccessStatusCode.
        response.EnsureSuccessStatusCode();
    }

    #endregion
}
