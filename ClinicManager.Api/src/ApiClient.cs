/*
 * Provides the desktop client's HTTP access to the clinic server: the clinic-assistant endpoints,
 * desktop login and token refresh, and a metrics-recording wrapper around the resilience pipeline.
 * Every request goes through one HttpClient whose handler chain is AuthRefreshHandler, then the
 * given transport or a new HttpClientHandler. AuthRefreshHandler gets RefreshAccessTokenAsync as
 * its refresh callback. Assistant calls stamp each request with the credential generation current
 * when it was built and compare it again after every await. A response that outlived a sign-in
 * change therefore surfaces as an Unauthorized AssistantApiException instead of data.
 * Session-expiry notifications are deduplicated through _expiredSession, which pairs a generation
 * with the access token seen at expiry.
 */
using ClinicManager.Api.Resilience;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Security;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ClinicManager.Api;

public partial class ApiClient : IClinicAssistantApiClient, IApiClient, IDisposable
{
    /// <summary>
    /// Shared by every call in this class. Its DefaultRequestHeaders are mutated by SetAuthHeader,
    /// so a header change affects all later requests.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Always ends in exactly one slash, so relative routes without a leading slash are appended
    /// below the base path.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Snake_case names, case-insensitive reads and numbers accepted as JSON strings. Used for
    /// assistant bodies and for reading login and refresh responses.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Only requests passed to ExecuteWithResilienceAsync go through this pipeline. The assistant,
    /// login and refresh calls call _httpClient directly.
    /// </summary>
    private readonly ApiResiliencePipeline _resiliencePipeline;
    private readonly ApiMetrics _metrics;
    private readonly ILogger? _logger;
    /// <summary>
    /// Makes Dispose idempotent; a second call returns before touching _httpClient.
    /// </summary>
    private bool _disposed;
    // At most one handled expiry notification per credential generation and access token.
    private (long Generation, string AccessToken)? _expiredSession;
    private Guid? _syncInstallationId;
    private Func<int>? _syncQueuePending;
    internal const int SyncGzipThresholdBytes = 32768;
    private const string SurveyAdminRoot = "website/pwa/clinic/surveys";
    private const string LetterAttachmentRoot = "website/pwa/clinic/letters";
    private const string TherapistMonthsRoot = "website/pwa/clinic/financial/therapist-months";
    private const string AssistantPrefix = "clinic-assistant";
    /// <summary>
    /// Unlike the roots above, this starts with a slash. Standard URI resolution therefore resolves
    /// it from the host root and ignores the path of BaseAddress.
    /// </summary>
    private const string TestBillingRoot = "/api/v1/website/pwa/clinic";

    public async Task<AssistantCapabilities?> GetAssistantCapabilitiesAsync(CancellationToken ct = default) =>
        await SendAssistantJsonAsync<AssistantCapabilities>(HttpMethod.Get, "clinic-assistant/capabilities", null, ct).ConfigureAwait(false);

    public async Task<AssistantConversationPage?> GetAssistantConversationsAsync(int limit = 20, string? before = null,
        CancellationToken ct = default)
    {
        // The page size is clamped to 1..50, so 0 becomes 1 and 200 becomes 50. The cursor is
        // escaped and added only when non-blank.
        var path = $"{AssistantPrefix}/conversations?limit={Math.Clamp(limit, 1, 50)}";
        if (!string.IsNullOrWhiteSpace(before))
            path += "&before=" + Uri.EscapeDataString(before);
        return await SendAssistantJsonAsync<AssistantConversationPage>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts an empty JSON object instead of null so SendAssistantJsonAsync attaches a JSON body; a
    /// null body sends no content.
    /// </summary>
    public async Task<AssistantConversation?> CreateAssistantConversationAsync(CancellationToken ct = default) =>
        await SendAssistantJsonAsync<AssistantConversation>(HttpMethod.Post, "clinic-assistant/conversations",
            new { }, ct).ConfigureAwait(false);

    public async Task<AssistantSendMessageResponse?> SendAssistantMessageAsync(
        string conversationRef, AssistantSendMessageRequest request, CancellationToken ct = default)
    {
        // Blank references are rejected locally with ArgumentException before any request is
        // built.
        if (string.IsNullOrWhiteSpace(conversationRef))
            throw new ArgumentException("شناسه گفتگو خالی است.", nameof(conversationRef));
        return await SendAssistantJsonAsync<AssistantSendMessageResponse>(HttpMethod.Post,
            "clinic-assistant/conversations/" + Uri.EscapeDataString(conversationRef) + "/messages",
            request, ct).ConfigureAwait(false);
    }

    public async Task<AssistantEventsPage?> GetAssistantEventsAsync(string conversationRef, long after = 0,
        int limit = 50, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(conversationRef))
            throw new ArgumentException("شناسه گفتگو خالی است.", nameof(conversationRef));
        // A negative cursor is raised to 0 and the limit is clamped to 1..100. For example,
        // after=-5 and limit=500 produce after=0&limit=100.
        var path = $"{AssistantPrefix}/conversations/{Uri.EscapeDataString(conversationRef)}/events?after={Math.Max(0, after)}&limit={Math.Clamp(limit, 1, 100)}";
        return await SendAssistantJsonAsync<AssistantEventsPage>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The default cap is 10485760 bytes (10 MiB), the same ceiling the size check below enforces.
    /// </summary>
    public Task<AssistantFileDto?> UploadAssistantFileAsync(string conversationRef, string filePath,
        CancellationToken ct = default) =>
        UploadAssistantFileAsync(conversationRef, filePath, 10485760L, ct);

    public async Task<AssistantFileDto?> UploadAssistantFileAsync(string conversationRef, string filePath,
        long maxBytes, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(conversationRef))
            throw new ArgumentException("شناسه گفتگو خالی است.", nameof(conversationRef));
        // A missing file is reported in the assistant's exception model with BadRequest, not as
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new AssistantApiException("فایل انتخاب شده پیدا نشد.", HttpStatusCode.BadRequest);

        try
        {
            // A null media type means the file type is not allowed. The first catch rethrows this
            // AssistantApiException unchanged.
            var media = AssistantCapabilities.UploadMediaType(filePath)
                ?? throw new AssistantApiException("نوع این فایل برای بارگذاری مجاز نیست.");
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The stream is read once and is not rewindable, so this call is never retried.
            if (stream.Length == 0 || stream.Length > Math.Min(maxBytes, 10485760L))
                throw new AssistantApiException("اندازه فایل برای بارگذاری مجاز نیست.");
            using var form = new MultipartFormDataContent();
            // The form owns this part and disposes it when the form is disposed; the FileStream is
            // also released by its own await using.
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(media);
            form.Add(content, "file", Path.GetFileName(filePath));
            using var request = CreateAssistantRequest(HttpMethod.Post,
                "clinic-assistant/conversations/" + Uri.EscapeDataString(conversationRef) + "/files", form);
            // Sent directly, not through the resilience pipeline. The request carries the
            // generation stamp set by CreateAssistantRequest.
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            return await ReadAssistantResponseAsync<AssistantFileDto>(request, response, ct).ConfigureAwait(false);
        }
        catch (AssistantApiException) { throw; }
        // A deliberate cancellation keeps its natural OperationCanceledException contract; only a genuine transport
        // failure becomes the assistant's exception model.
        catch (Exception ex) when (ex is HttpRequestException ||
                                   (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new AssistantApiException("ارتباط با سرور برای ارسال فایل برقرار نشد.", null, true, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new AssistantApiException("خواندن فایل انتخاب\u200Cشده ممکن نشد.", null, false, ex);
        }
    }

    public async Task<AssistantFileDto?> GetAssistantFileAsync(string fileRef, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(fileRef))
            throw new ArgumentException("شناسه فایل خالی است.", nameof(fileRef));
        return await SendAssistantJsonAsync<AssistantFileDto>(HttpMethod.Get,
            "clinic-assistant/files/" + Uri.EscapeDataString(fileRef), null, ct).ConfigureAwait(false);
    }

    public async Task<AssistantDownloadedFile?> DownloadAssistantFileAsync(string fileRef, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(fileRef))
            throw new ArgumentException("شناسه فایل خالی است.", nameof(fileRef));
        try
        {
            using var request = CreateAssistantRequest(HttpMethod.Get,
                "clinic-assistant/files/" + Uri.EscapeDataString(fileRef) + "/download");
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // Checked as soon as headers arrive, so a response for a replaced sign-in is dropped
            // before its body is read.
            CheckAssistantSession(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await BuildAssistantExceptionAsync(response, ct).ConfigureAwait(false);
                CheckAssistantSession(request, ct);
                throw error;
            }
            // The whole file is buffered in memory. Uploads are capped at 10 MiB, but no cap is
            // applied to downloads here.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            CheckAssistantSession(request, ct);
            // Prefers the RFC 5987 FileNameStar over FileName and strips surrounding quotes. If
            // neither is present, the file reference itself becomes the name.
            var disposition = response.Content.Headers.ContentDisposition;
            return new AssistantDownloadedFile
            {
                FileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"') ?? fileRef,
                Bytes = bytes
            };
        }
        catch (AssistantApiException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException ||
                                   (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new AssistantApiException("ارتباط با سرور برای دریافت فایل برقرار نشد.", null, true, ex);
        }
    }

    public async Task<AssistantCardDto?> DecideAssistantCardAsync(string cardRef,
        AssistantCardDecisionRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cardRef))
            throw new ArgumentException("شناسه کارت خالی است.", nameof(cardRef));
        return await SendAssistantJsonAsync<AssistantCardDto>(HttpMethod.Post,
            "clinic-assistant/cards/" + Uri.EscapeDataString(cardRef) + "/decisions", request, ct)
            .ConfigureAwait(false);
    }

    public async Task<AssistantTicketDto?> GetAssistantTicketAsync(string ticketRef, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ticketRef))
            throw new ArgumentException("شناسه پیگیری خالی است.", nameof(ticketRef));
        return await SendAssistantJsonAsync<AssistantTicketDto>(HttpMethod.Get,
            "clinic-assistant/tickets/" + Uri.EscapeDataString(ticketRef), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Common path for JSON assistant calls. Only HttpRequestException, and a cancellation the
    /// caller did not request, such as the HttpClient timeout, are wrapped with the flag true. A
    /// caller's own cancellation propagates as OperationCanceledException.
    /// </summary>
    private async Task<T?> SendAssistantJsonAsync<T>(HttpMethod method, string relativeUrl, object? body,
        CancellationToken ct)
    {
        try
        {
            using var request = CreateAssistantRequest(method, relativeUrl,
                body is null ? null : JsonContent.Create(body, options: _jsonOptions));
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            return await ReadAssistantResponseAsync<T>(request, response, ct).ConfigureAwait(false);
        }
        catch (AssistantApiException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException ||
                                   (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new AssistantApiException("ارتباط با سرور برقرار نشد.", null, true, ex);
        }
    }

    private HttpRequestMessage CreateAssistantRequest(HttpMethod method, string path, HttpContent? body = null)
    {
        // A request prepared for one credential generation is rejected before its response can become visible.
        var request = new HttpRequestMessage(method, path) { Content = body };
        // Uses the same SessionBoundary key that RefreshTokenAsync and SendInSessionAsync set,
        // with the generation read when the request is built.
        request.Options.Set(AuthRefreshHandler.SessionBoundary, CredentialSession.Generation(_credentialStorage));
        return request;
    }

    private void CheckAssistantSession(HttpRequestMessage request, CancellationToken ct)
    {
        // Cancellation is tested first, so a cancelled call surfaces as OperationCanceledException
        // rather than as a session error.
        ct.ThrowIfCancellationRequested();
        // A request with no stamp passes. A stamped request whose generation differs from
        // storage's current one throws Unauthorized.
        if (request.Options.TryGetValue(AuthRefreshHandler.SessionBoundary, out var boundary) &&
            boundary != CredentialSession.Generation(_credentialStorage))
            throw new AssistantApiException("نشست ورود دستیار تغییر کرده است.", HttpStatusCode.Unauthorized);
    }

    private async Task<T?> ReadAssistantResponseAsync<T>(HttpRequestMessage request,
        HttpResponseMessage response, CancellationToken ct)
    {
        // Checked at three points: before the status is examined, after the error body is read,
        // and after the JSON is read. Any of these awaits can span a sign-out or sign-in.
        CheckAssistantSession(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = await BuildAssistantExceptionAsync(response, ct).ConfigureAwait(false);
            CheckAssistantSession(request, ct);
            throw error;
        }
        var result = await ReadAssistantJsonAsync<T>(response, ct).ConfigureAwait(false);
        CheckAssistantSession(request, ct);
        return result;
    }

    private async Task<T?> ReadAssistantJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, ct).ConfigureAwait(false);
            // A JSON null body becomes an error, so a successful ReadAssistantResponseAsync never
            // returns null.
            return value ?? throw new AssistantApiException("پاسخ سرور خالی یا نامعتبر بود.",
                response.StatusCode);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            // Deserialization and content failures keep the response status and are flagged false,
            // separating them from transport failures.
            throw new AssistantApiException("پاسخ سرور دستیار قابل خواندن نبود.", response.StatusCode, false, ex);
        }
    }

    private static async Task<AssistantApiException> BuildAssistantExceptionAsync(HttpResponseMessage response,
        CancellationToken ct)
    {
        // A body is read only for statuses below 500 with a declared length of 0..65536. A 404
        // with a 120-byte body is inspected, while a 503 or a body without Content-Length is not.
        string raw = string.Empty;
        // Only bounded, complete error documents are inspected. Large bodies and transport failures still map to a
        // deterministic Persian message by status below.
        if ((int)response.StatusCode < 500 &&
            response.Content.Headers.ContentLength is >= 0 and <= 65536)
        {
            try { raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (IOException) { }
        }
        // A non-blank detail taken from the body wins over the status table below.
        var detail = ExtractDetail(raw);
        if (!string.IsNullOrWhiteSpace(detail))
            return new AssistantApiException(detail, response.StatusCode);

        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "نشست شما معتبر نیست. دوباره وارد حساب شوید.",
            HttpStatusCode.Forbidden => "دستیار کلینیک فقط برای مدیر کلینیک و مدیر داخلی در محیط مدیریت فعال است.",
            HttpStatusCode.NotFound => "مورد یا فایل درخواستی پیدا نشد یا منقضی شده است.",
            HttpStatusCode.Gone => "مدت نگهداری این فایل به پایان رسیده و حذف شده است.",
            HttpStatusCode.Conflict => "وضعیت این مورد همزمان تغییر کرده است. صفحه را تازه کنید.",
            HttpStatusCode.RequestEntityTooLarge => "حجم فایل از حد مجاز بیشتر است.",
            HttpStatusCode.UnprocessableEntity => "اطلاعات ارسالی معتبر نیست.",
            HttpStatusCode.ServiceUnavailable => "دستیار کلینیک موقتا در دسترس نیست. کمی بعد دوباره تلاش کنید.",
            _ => "خطای ارتباط با سرور (" + TomanText.ToPersianDigits(((int)response.StatusCode).ToString()) + ").",
        };
        return new AssistantApiException(message, response.StatusCode);
    }

    /// <summary>
    /// Raised only from NotifySessionExpired, with CredentialSessionExpiredEventArgs, at most once
    /// per generation and access-token pair.
    /// </summary>
    public event EventHandler? OnSessionExpired;
    /// <summary>
    /// Raised for each retry attempt reported by the resilience pipeline.
    /// </summary>
    public event EventHandler<RetryEventArgs>? OnRetry;
    /// <summary>
    /// Raised when the client-side circuit breaker changes state.
    /// </summary>
    public event EventHandler<CircuitBreakerEventArgs>? OnCircuitStateChanged;
    public ApiMetrics Metrics => _metrics;
    /// <summary>
    /// Asks the pipeline for its status on every read.
    /// </summary>
    public ResilienceStatus ResilienceStatus => _resiliencePipeline.GetStatus();

    public ApiClient(string baseUrl, ICredentialStorage credentialStorage,
                    ILogger? logger = null,
                    HttpMessageHandler? transport = null)
    {
        // Normalize to a single trailing slash so the relative URLs below resolve identically
        // whether the owner's URL is stored as ".../v1" or ".../v1/".
        _baseUrl = baseUrl.TrimEnd('/') + "/";
        _credentialStorage = credentialStorage;
        _logger = logger;

        // Up to 3 retries starting from a 1 s base delay. The breaker trips after 5 failures and
        // stays open for 30 s, with a 30 s timeout.
        var options = new ApiResilienceOptions
        {
            RetryCount = 3,
            RetryBaseDelaySeconds = 1.0,
            CircuitBreakerFailureThreshold = 5,
            CircuitBreakerBreakDurationSeconds = 30.0,
            TimeoutSeconds = 30.0
        };

        // AuthRefreshHandler receives RefreshAccessTokenAsync as its refresh callback. When no
        // transport is supplied, a new HttpClientHandler ends the chain.
        var authHandler = new AuthRefreshHandler(credentialStorage,
            RefreshAccessTokenAsync, logger)
        {
            InnerHandler = transport ?? new HttpClientHandler()
        };

        _httpClient = new HttpClient(authHandler)
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds * 2)
        };

        // Identify the desktop client to the server; without an entry assembly version only "windows" is sent.
        var clientVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Renmeren-Client",
            string.IsNullOrWhiteSpace(clientVersion) ? "windows" : "windows/" + clientVersion);

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        _resiliencePipeline = new ApiResiliencePipeline(options, logger);
        _metrics = new ApiMetrics();

        // Bridge ApiResiliencePipeline events to the owner's subscribers.
        _resiliencePipeline.OnRetry += (s, e) => OnRetry?.Invoke(this, e);
        _resiliencePipeline.OnCircuitStateChanged += (s, e) => OnCircuitStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Always disposes the response and returns, rather than throws, an HttpRequestException with
    /// status 401. Any read or parse failure is swallowed and leaves the default message.
    /// </summary>
    private static async Task<HttpRequestException> UnauthorizedAsync(HttpResponseMessage response)
    {
        string? detail = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("detail", out var d)
                    && d.ValueKind == JsonValueKind.String)
                {
                    detail = d.GetString();
                }
            }
        }
        catch { }
        finally
        {
            response.Dispose();
        }
        return new HttpRequestException(
            string.IsNullOrWhiteSpace(detail) ? "دسترسی از سوی سرور رد شد." : detail!,
            inner: null, statusCode: HttpStatusCode.Unauthorized);
    }

    /// <summary>
    /// Writes to the shared DefaultRequestHeaders, so the header applies to every later request
    /// until this runs again.
    /// </summary>
    private void SetAuthHeader()
    {
        var access = _credentialStorage.GetAccessToken();
        // "offline_*" tokens come from the offline-mode login path and are never valid against the server,
        // so the auth header is cleared for them.
        if (!string.IsNullOrEmpty(access)
            && !access.StartsWith("offline_"))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", access);
        }
        else
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }
    }

    // Wraps an API call with ApiResiliencePipeline and records the outcome in _metrics.
    private async Task<HttpResponseMessage> ExecuteWithResilienceAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> action,
        CancellationToken cancellationToken = default)
    {
        // Started before the pipeline runs, so the recorded duration includes every retry and
        // delay.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var result = await _resiliencePipeline.ExecuteAsync(action, cancellationToken);
            stopwatch.Stop();

            // Non-success HTTP responses are returned to the caller, not thrown; they only count
            // as failures in the metrics.
            if (result.IsSuccessStatusCode)
                _metrics.RecordSuccess(stopwatch.Elapsed);
            else
                _metrics.RecordFailure(stopwatch.Elapsed);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _metrics.RecordFailure(stopwatch.Elapsed);
            _logger?.LogError(ex, "API request failed after {Duration}ms", stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
        // The credential storage is not owned by the client and is left alone.
    }

    /// <summary>
    /// Sent without a session stamp and outside the resilience pipeline. Server errors return a
    /// failed LoginResponse instead of throwing.
    /// </summary>
    public async Task<LoginResponse?> LoginAsync(string mobile, string password, int? clinicId = null)
    {
        var response = await _httpClient.PostAsJsonAsync("auth/login/desktop",
            new { mobile, password, clinic_id = clinicId });

        if (response.IsSuccessStatusCode)
        {
            var login = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions);
            // A successful status with a null JSON body still yields Success=false.
            return login ?? new LoginResponse { Success = false, Message = "خطای پاسخ" };
        }

        var failed = new LoginResponse
        {
            Success = false,
            StatusCode = (int)response.StatusCode,
            RetryAfterSeconds = ReadRetryAfterSeconds(response)
        };
        var detail = await ReadProblemDetailAsync(response);
        // Any failure without a readable detail, including 429 or 500, gets the wrong-credentials
        // message. StatusCode and RetryAfterSeconds let the caller tell them apart.
        failed.Message = detail ?? "نام کاربری یا رمز عبور اشتباه است";
        return failed;
    }

    // Best-effort: returns the "detail" of a problem+json error body, or null when the body is empty,
    // not JSON, or carries no string detail. Never throws.
    private static async Task<string?> ReadProblemDetailAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body)) return null;
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    // Reads the Retry-After header: the delta form is seconds, the date form is turned into the remaining seconds.
    private static int? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null) return null;
        // Fractional seconds are truncated. A 90 s delta gives 90, a date two minutes ahead gives
        // about 120, and a past date gives 0.
        if (retryAfter.Delta is { } delta) return (int)delta.TotalSeconds;
        if (retryAfter.Date is { } date)
        {
            var seconds = (date - DateTimeOffset.UtcNow).TotalSeconds;
            return seconds > 0 ? (int)seconds : 0;
        }
        return null;
    }

    /// <summary>
    /// The public overload binds the refresh to the generation current at call time and cannot be
    /// cancelled.
    /// </summary>
    public Task<LoginResponse?> RefreshTokenAsync(string refreshToken)
        => RefreshTokenAsync(refreshToken, CredentialSession.Generation(_credentialStorage), CancellationToken.None);

    private async Task<LoginResponse?> RefreshTokenAsync(string refreshToken, long generation, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "auth/refresh/desktop")
        {
            Content = JsonContent.Create(new { refresh_token = refreshToken })
        };
        // Carries the caller's generation rather than the current one, so the handler chain sees
        // which sign-in this refresh belongs to.
        request.Options.Set(AuthRefreshHandler.SessionBoundary, generation);
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        // A failed status keeps StatusCode, which RefreshAccessTokenAsync inspects for 401. A
        // success with a null body returns Success=false and no status.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, ct).ConfigureAwait(false) ?? new LoginResponse { Success = false }
            : new LoginResponse { Success = false, StatusCode = (int)response.StatusCode };
    }

    /// <summary>
    /// Refresh callback for AuthRefreshHandler; it returns true only when CommitRefresh accepts the
    /// new tokens. If the generation is already stale, it returns false without reading storage or
    /// notifying.
    /// </summary>
    private async Task<bool> RefreshAccessTokenAsync(long generation, CancellationToken cancellationToken)
    {
        string? refreshToken = null;
        if (!CredentialSession.IfCurrent(_credentialStorage, generation,
            () => refreshToken = _credentialStorage.GetRefreshToken()))
            return false;
        // With no refresh token, the expiry is reported with that empty value, so
        // NotifySessionExpired compares it against storage's current refresh token.
        if (string.IsNullOrEmpty(refreshToken))
        {
            // No refresh token: this credential generation cannot be repaired.
            NotifySessionExpired(generation, refreshToken, cancellationToken);
            return false;
        }
        // This request goes through the same _httpClient and handler chain, stamped with the
        // generation being repaired.
        var refreshed = await RefreshTokenAsync(refreshToken!, generation, cancellationToken);
        if (string.IsNullOrEmpty(refreshed?.AccessToken))
        {
            // Only an explicit 401 rejection of the refresh reports an expired session; other failures
            // leave the user signed in.
            if (refreshed?.StatusCode == 401) NotifySessionExpired(generation, refreshToken, cancellationToken);
            return false;
        }
        // CommitRefresh receives the generation and the refresh token that was spent, along with
        // the new pair. Its result is the callback's result.
        return CredentialSession.CommitRefresh(_credentialStorage, generation, refreshToken!,
            refreshed!.AccessToken!, refreshed.RefreshToken, cancellationToken);
    }

    /// <summary>
    /// All checks run inside CredentialSession.IfCurrent, so a generation that is no longer current
    /// raises nothing.
    /// </summary>
    private void NotifySessionExpired(long generation, string? refreshUsed, CancellationToken ct)
    {
        CredentialSession.IfCurrent(_credentialStorage, generation, () =>
        {
            ct.ThrowIfCancellationRequested();
            // A refresh token rotated since this expiry means the session has already moved on.
            if (!string.Equals(_credentialStorage.GetRefreshToken(), refreshUsed, StringComparison.Ordinal))
                return;
            var current = _credentialStorage.GetAccessToken();
            // Access tokens that AuthTokens does not treat as real online tokens never raise the
            // event.
            if (string.IsNullOrEmpty(current) || !AuthTokens.IsRealOnlineToken(current))
                return;
            if (_expiredSession is { } observed && observed.Generation == generation &&
                string.Equals(observed.AccessToken, current, StringComparison.Ordinal))
                return; // one notification per expiry
            // Recorded before the handlers run, so a handler that triggers another expiry for the
            // same pair is deduplicated.
            _expiredSession = (generation, current);
            // Handler exceptions are logged as warnings and swallowed, so the refresh callback
            // still returns false normally.
            try { OnSessionExpired?.Invoke(this, new CredentialSessionExpiredEventArgs(generation, current)); }
            catch (Exception diagnostic) { _logger?.LogWarning(diagnostic, "Session recovery UI could not be notified"); }
        });
    }

    /// <summary>
    /// The caller owns and must dispose the returned response. If the generation changed while the
    /// request was in flight, the response is disposed here and a 401 HttpRequestException is
    /// thrown instead.
    /// </summary>
    private async Task<HttpResponseMessage> SendInSessionAsync(HttpMethod method, string route, long generation,
        object? body = null)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Options.Set(AuthRefreshHandler.SessionBoundary, generation);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: _jsonOptions);
        var response = await _httpClient.SendAsync(request);
        if (generation == CredentialSession.Generation(_credentialStorage))
            return response;
        response.Dispose();
        throw new HttpRequestException("The authenticated session changed.", null, HttpStatusCode.Unauthorized);
    }
}
