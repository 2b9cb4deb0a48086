/*
 * Wraps the clinic server's HTTP endpoints for clinical images, workshop installment plans, letter
 * attachments, survey seeding, therapist evaluations, letter workflow and signatures, and psych
 * report briefs. Each call first runs SetAuthHeader, or the session-bound send, and then goes
 * through the shared _httpClient, reading and writing JSON with _jsonOptions. Failures are handled
 * in three ways: a shared helper raises an exception using the server's string "detail" or a fixed
 * fallback message, EnsureSuccessStatusCode throws directly, or a status code is kept on an
 * HttpRequestException. Image uploads and removals each have a direct entry point and a queued one
 * that carries an operation id, and both funnel into one private sender.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using ClinicManager.Core;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

public partial class ApiClient : IClinicAssistantApiClient, IApiClient, IDisposable
{
    /// <summary>
    /// Throws if the request fails, using the server detail when there is one, and also throws if
    /// the JSON body deserializes to null.
    /// </summary>
    public async Task<List<ClinicalImageItem>> GetClinicalImagesAsync(int clientId, int? sessionId = null)
    {
        SetAuthHeader();
        // clientId appears in the route only when sessionId is null; for example clientId 7 gives
        // clients/7/images, while sessionId 12 gives sessions/12/images and clientId is ignored.
        var route = sessionId is null ? $"website/pwa/clinic/clients/{clientId}/images" : $"website/pwa/clinic/sessions/{sessionId}/images";
        using var response = await _httpClient.GetAsync(route);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ExtractDetail(await response.Content.ReadAsStringAsync()) ?? "دریافت تصاویر پرونده ممکن نشد.");
        return await response.Content.ReadFromJsonAsync<List<ClinicalImageItem>>(_jsonOptions) ?? throw new InvalidOperationException("پاسخ تصاویر پرونده خالی است.");
    }

    /// <summary>
    /// Shared sender for every installment endpoint. It appends suffix to the installments route
    /// and attaches a JSON body only when payload is non-null. Failures go through
    /// ThrowIfLetterWorkflowFailedAsync, and the result may be null; each public wrapper decides
    /// whether null is acceptable.
    /// </summary>
    private async Task<WorkshopInstallmentPlanDto?> WorkshopInstallmentsRequestAsync(int workshopId, int participantId, HttpMethod method, string suffix = "", object? payload = null)
    {
        SetAuthHeader();
        // For example, suffix "/receipts/5/void" produces
        // .../participants/{participantId}/installments/receipts/5/void.
        using var request = new HttpRequestMessage(method, $"website/pwa/clinic/workshops/{workshopId}/participants/{participantId}/installments{suffix}");
        if (payload is not null) request.Content = JsonContent.Create(payload, options: _jsonOptions);
        using var response = await _httpClient.SendAsync(request);
        await ThrowIfLetterWorkflowFailedAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkshopInstallmentPlanDto>(_jsonOptions);
    }
    /// <summary>
    /// This is the only installment wrapper that passes a null plan through to the caller; save,
    /// receive and void throw on null instead.
    /// </summary>
    public Task<WorkshopInstallmentPlanDto?> GetWorkshopInstallmentsAsync(int workshopId, int participantId) => WorkshopInstallmentsRequestAsync(workshopId, participantId, HttpMethod.Get);
    /// <summary>
    /// Uses the separate /installments/context route and throws when the body is null.
    /// </summary>
    public async Task<WorkshopInstallmentContextDto> GetWorkshopInstallmentContextAsync(int workshopId, int participantId)
    {
        SetAuthHeader();
        using var response = await _httpClient.GetAsync($"website/pwa/clinic/workshops/{workshopId}/participants/{participantId}/installments/context");
        await ThrowIfLetterWorkflowFailedAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkshopInstallmentContextDto>(_jsonOptions) ?? throw new InvalidOperationException("اطلاعات ثبت‌نام دریافت نشد.");
    }
    /// <summary>
    /// A PUT with the payload replaces the plan, and the updated plan is returned.
    /// </summary>
    public async Task<WorkshopInstallmentPlanDto> SaveWorkshopInstallmentsAsync(int workshopId, int participantId, object payload) => await WorkshopInstallmentsRequestAsync(workshopId, participantId, HttpMethod.Put, payload: payload) ?? throw new InvalidOperationException("پاسخ اقساط نامعتبر است.");
    /// <summary>
    /// A POST to /receipts records a payment, and the server returns the updated plan.
    /// </summary>
    public async Task<WorkshopInstallmentPlanDto> ReceiveWorkshopInstallmentAsync(int workshopId, int participantId, object payload) => await WorkshopInstallmentsRequestAsync(workshopId, participantId, HttpMethod.Post, "/receipts", payload) ?? throw new InvalidOperationException("پاسخ رسید نامعتبر است.");
    /// <summary>
    /// The receipt to void is identified by its id in the route, with the payload as the request
    /// body.
    /// </summary>
    public async Task<WorkshopInstallmentPlanDto> VoidWorkshopInstallmentAsync(int workshopId, int participantId, int receiptId, object payload) => await WorkshopInstallmentsRequestAsync(workshopId, participantId, HttpMethod.Post, $"/receipts/{receiptId}/void", payload) ?? throw new InvalidOperationException("پاسخ ابطال نامعتبر است.");

    /// <summary>
    /// The file stays open until the send completes. The upload filename and content type come from
    /// the path, and because no operation id is passed, failures surface as
    /// InvalidOperationException.
    /// </summary>
    public async Task<ClinicalImageItem> UploadClinicalImageAsync(int clientId, string filePath, string title, int? sessionId = null)
    {
        await using var stream = File.OpenRead(filePath);
        return await SendClinicalImageAsync(clientId, sessionId, title, stream, Path.GetFileName(filePath), GuessContentType(filePath));
    }

    /// <summary>
    /// Wraps the bytes in a read-only MemoryStream and sends them under a fixed name as
    /// octet-stream. The operation id, actor and session version become expected_* form fields, and
    /// failures keep their HTTP status code.
    /// </summary>
    public async Task<ClinicalImageItem> PushClinicalImageAsync(int clientId, int? sessionId, string title, byte[] bytes, Guid operationId, int actorId, int? sessionVersion)
    {
        using var stream = new MemoryStream(bytes, false);
        return await SendClinicalImageAsync(clientId, sessionId, title, stream, "clinical-image", "application/octet-stream", operationId, actorId, sessionVersion);
    }

    /// <summary>
    /// Checks the size before any network call, then builds a multipart form with the parts "file"
    /// and "title" and, only when each value is present, "session_id", "operation_id",
    /// "expected_actor_id" and "expected_session_version".
    /// </summary>
    private async Task<ClinicalImageItem> SendClinicalImageAsync(int clientId, int? sessionId, string title, Stream stream, string filename, string contentType, Guid? operationId = null, int? actorId = null, int? sessionVersion = null)
    {
        SetAuthHeader();
        using var form = new MultipartFormDataContent();
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes: exactly that size passes, one byte
        // more throws, and an empty stream is also rejected.
        if (stream.Length is <= 0 or > 10 * 1024 * 1024) throw new InvalidOperationException("تصویر باید بین ۱ بایت و ۱۰ مگابایت باشد.");
        var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(fileContent, "file", filename);
        form.Add(new StringContent(title), "title");
        // Numbers are formatted with the invariant culture so the form value never depends on the
        // device's locale.
        if (sessionId is not null) form.Add(new StringContent(sessionId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), "session_id");
        if (operationId is not null) form.Add(new StringContent(operationId.Value.ToString()), "operation_id");
        if (actorId is not null) form.Add(new StringContent(FormattableString.Invariant($"{actorId.Value}")), "expected_actor_id");
        if (sessionVersion is not null) form.Add(new StringContent(FormattableString.Invariant($"{sessionVersion.Value}")), "expected_session_version");
        using var response = await _httpClient.PostAsync($"website/pwa/clinic/clients/{clientId}/images", form);
        // A non-null operationId marks the request as queued, which changes the kind of exception
        // thrown on failure.
        await RequireClinicalImageSuccessAsync(response, operationId is not null, "بارگذاری تصویر ممکن نشد.");
        return await response.Content.ReadFromJsonAsync<ClinicalImageItem>(_jsonOptions) ?? throw new InvalidOperationException("پاسخ بارگذاری تصویر خالی است.");
    }
    /// <summary>
    /// Content and thumbnail share one helper, and the boolean only adds a query flag.
    /// </summary>
    public Task<byte[]> GetClinicalImageContentAsync(int clientId, int imageId) => GetClinicalImageBinaryAsync(clientId, imageId, false);
    public Task<byte[]> GetClinicalImageThumbnailAsync(int clientId, int imageId) => GetClinicalImageBinaryAsync(clientId, imageId, true);
    /// <summary>
    /// The direct removal sends only the expected version; the pushed variant below also sends the
    /// operation id and actor.
    /// </summary>
    public Task RemoveClinicalImageAsync(int clientId, int imageId, int expectedVersion) => SendClinicalImageRemovalAsync(clientId, imageId, expectedVersion);
    public Task PushClinicalImageRemovalAsync(int clientId, int imageId, int expectedVersion, Guid operationId, int actorId) => SendClinicalImageRemovalAsync(clientId, imageId, expectedVersion, operationId, actorId);

    /// <summary>
    /// Builds the query from left to right. For example, expectedVersion 3 gives
    /// "expected_version=3", and with an operation id and actor 9 it gives
    /// "expected_version=3&amp;operation_id={guid}&amp;expected_actor_id=9".
    /// </summary>
    private async Task SendClinicalImageRemovalAsync(int clientId, int imageId, int expectedVersion, Guid? operationId = null, int? actorId = null)
    {
        SetAuthHeader();
        var query = FormattableString.Invariant($"expected_version={expectedVersion}");
        if (operationId is not null) query += FormattableString.Invariant($"&operation_id={operationId.Value}&expected_actor_id={actorId}");
        using var response = await _httpClient.DeleteAsync($"website/pwa/clinic/clients/{clientId}/images/{imageId}?{query}");
        await RequireClinicalImageSuccessAsync(response, operationId is not null, "حذف تصویر ممکن نشد.");
    }

    /// <summary>
    /// A queued failure becomes an HttpRequestException that carries response.StatusCode, so
    /// callers can branch on the code. A direct failure becomes an InvalidOperationException that
    /// carries only the message.
    /// </summary>
    private static async Task RequireClinicalImageSuccessAsync(HttpResponseMessage response, bool queued, string fallback)
    {
        if (response.IsSuccessStatusCode) return;
        var detail = ExtractDetail(await response.Content.ReadAsStringAsync()) ?? fallback;
        if (queued) throw new HttpRequestException(detail, null, response.StatusCode);
        throw new InvalidOperationException(detail);
    }
    /// <summary>
    /// The whole image body is buffered into a byte array; the thumbnail variant adds
    /// ?thumbnail=true.
    /// </summary>
    private async Task<byte[]> GetClinicalImageBinaryAsync(int clientId, int imageId, bool thumbnail)
    {
        SetAuthHeader();
        using var response = await _httpClient.GetAsync($"website/pwa/clinic/clients/{clientId}/images/{imageId}/content{(thumbnail ? "?thumbnail=true" : "")}");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ExtractDetail(await response.Content.ReadAsStringAsync()) ?? "دریافت تصویر ممکن نشد.");
        return await response.Content.ReadAsByteArrayAsync();
    }

    // ------------------- Letter attachments -------------------

    public async Task<List<LetterAttachmentDto>> GetLetterAttachmentsAsync(int letterId)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status, while a null JSON
        // body becomes an empty list.
        SetAuthHeader();
        var url = $"{LetterAttachmentRoot}/{letterId}/attachments";
        return await _httpClient.GetFromJsonAsync<List<LetterAttachmentDto>>(url, _jsonOptions) 
               ?? new List<LetterAttachmentDto>();
    }

    /// <summary>
    /// The description part is sent only when it is not blank. A failure without a server detail
    /// produces a message that includes the numeric status code.
    /// </summary>
    public async Task<LetterAttachmentDto> UploadLetterAttachmentAsync(int letterId, string filePath, string? description = null)
    {
        SetAuthHeader();
        using var form = new MultipartFormDataContent();
        var fileName = Path.GetFileName(filePath);
        await using var stream = File.OpenRead(filePath);
        var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        form.Add(fileContent, "file", fileName);
        if (!string.IsNullOrWhiteSpace(description))
            form.Add(new StringContent(description), "description");

        var url = $"{LetterAttachmentRoot}/{letterId}/attachments";
        var response = await _httpClient.PostAsync(url, form);
        if (!response.IsSuccessStatusCode)
        {
            var detail = ExtractDetail(await response.Content.ReadAsStringAsync()) 
                         ?? $"بارگذاری پیوست ناموفق بود ({(int)response.StatusCode})";
            throw new InvalidOperationException(detail);
        }
        var dto = await response.Content.ReadFromJsonAsync<LetterAttachmentDto>(_jsonOptions);
        return dto ?? throw new InvalidOperationException("پاسخ بارگذاری پیوست خالی بود.");
    }

    /// <summary>
    /// ResponseHeadersRead lets the body stream to disk without being buffered first. The status is
    /// checked before File.Create, so a failed download never creates or truncates the destination
    /// file.
    /// </summary>
    public async Task DownloadLetterAttachmentAsync(int letterId, int attachmentId, string destinationPath)
    {
        SetAuthHeader();
        var url = $"{LetterAttachmentRoot}/{letterId}/attachments/{attachmentId}/download";
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync();
        // File.Create overwrites any existing file at destinationPath.
        await using var dest = File.Create(destinationPath);
        await source.CopyToAsync(dest);
    }

    public async Task DeleteLetterAttachmentAsync(int letterId, int attachmentId)
    {
        SetAuthHeader();
        var url = $"{LetterAttachmentRoot}/{letterId}/attachments/{attachmentId}";
        // Unlike the helper-based methods, a failure here throws HttpRequestException without
        // reading the server detail.
        var response = await _httpClient.DeleteAsync(url);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The extension is lowercased, so "Scan.JPG" maps to image/jpeg. A missing or unknown
    /// extension falls back to application/octet-stream.
    /// </summary>
    private static string GuessContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// Returns the root "detail" only when it is a string. An empty or non-JSON body, or a root
    /// that is not an object (TryGetProperty throws, and the catch handles it), all yield null so
    /// callers use their fallback text.
    /// </summary>
    private static string? ExtractDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString()
                : null;
        }
        catch { return null; }
    }

    // ------------------- Psychological survey -------------------

    /// <summary>Asks the server to seed the default psych report survey.</summary>
    public async Task<SurveyAdminDetail> SeedDefaultSurveyAsync()
    {
        SetAuthHeader();
        // A POST with no body; a failure status throws from EnsureSuccessStatusCode, and a null
        // JSON result throws afterwards.
        var r = await _httpClient.PostAsync("website/pwa/clinic/surveys/seed-default", null);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<SurveyAdminDetail>(_jsonOptions)
               ?? throw new InvalidOperationException("پاسخ ایجاد نظرسنجی پیش‌فرض خالی بود.");
    }

    /// <summary>Asks the server to seed the CSQ-8 satisfaction survey.
    /// Distinct from <see cref="SeedDefaultSurveyAsync"/>.</summary>
    public async Task<SurveyAdminDetail> SeedCsq8SurveyAsync()
    {
        SetAuthHeader();
        // Same flow as the default seed, but sent to the seed-csq8 route.
        var r = await _httpClient.PostAsync("website/pwa/clinic/surveys/seed-csq8", null);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<SurveyAdminDetail>(_jsonOptions)
               ?? throw new InvalidOperationException("پاسخ ایجاد CSQ-8 خالی بود.");
    }

    // ------------------- Therapist quality evaluation -------------------

    /// <summary>Records an evaluation. The request is bound to the credential
    /// generation read once up front; a 401 triggers one token refresh and
    /// retry, after which a remaining 401 is reported as unauthorized. Any
    /// other non-2xx response surfaces the payload's <c>detail</c> when
    /// present, otherwise the status code.</summary>
    public async Task<TherapistEvaluation> CreateTherapistEvaluationAsync(TherapistEvaluationCreateRequest request)
    {
        // The generation is captured once and passed to both sends and to the refresh, so the
        // retry is tied to the credential state that was current when the call began.
        var generation = ClinicManager.Core.Security.CredentialSession.Generation(_credentialStorage);
        var response = await SendInSessionAsync(HttpMethod.Post, "evaluations/", generation, request);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            && await RefreshAccessTokenAsync(generation, CancellationToken.None))
        {
            // The first response is disposed before the variable is reassigned to the retry's
            // response.
            response.Dispose();
            response = await SendInSessionAsync(HttpMethod.Post, "evaluations/", generation, request);
        }

        // This is reached either when the refresh returned false or when the retry still got 401.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw await UnauthorizedAsync(response);

        // 409: the therapist has already been evaluated within the lock period.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var conflictMsg = await ReadDetailMessageAsync(response)
                ?? "ارزیابی این درمانگر هنوز قفل است — یک ارزیابی در ماه اخیر برای او ثبت شده است.";
            response.Dispose();
            throw new HttpRequestException(conflictMsg, null, System.Net.HttpStatusCode.Conflict);
        }

        // A non-2xx must not reach ReadFromJsonAsync as a body.
        if (!response.IsSuccessStatusCode)
        {
            // Non-JSON bodies fall back to the bare code line.
            var detailMsg = await ReadDetailMessageAsync(response)
                ?? $"ثبت ارزیابی انجام نشد ({(int)response.StatusCode})";
            // The status code is copied out before the response is disposed so it can be attached
            // to the exception.
            var code = response.StatusCode;
            response.Dispose();
            throw new HttpRequestException(detailMsg, null, code);
        }

        // The body is read before disposal, and a null result throws InvalidOperationException.
        var value = await response.Content.ReadFromJsonAsync<TherapistEvaluation>(_jsonOptions);
        response.Dispose();
        if (value is null)
            throw new InvalidOperationException("پاسخ ثبت ارزیابی نامعتبر است.");
        return value;
    }

    /// <summary>Best-effort read of an error payload's `detail`
    /// field. Any failure (not JSON, no detail member) returns null so the
    /// caller falls back to its own message.</summary>
    private static async Task<string?> ReadDetailMessageAsync(HttpResponseMessage response)
    {
        // Unlike ExtractDetail, a non-string detail is returned as its raw JSON text. For example,
        // detail [{"msg":"x"}] comes back as that array text. This reader uses the default
        // serializer options, not _jsonOptions.
        try
        {
            var doc = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var d))
                return d.ValueKind == JsonValueKind.String ? d.GetString() : d.ToString();
        }
        catch { }
        return null;
    }

    // ------------------- Letter workflow (نامه — امضا و گردش کار) -------------------

    public async Task<LetterWorkflow> GetLetterWorkflowAsync(int letterId)
    {
        SetAuthHeader();
        // Failure statuses throw from GetFromJsonAsync, while a null body yields an empty workflow
        // with only LetterId set. Every workflow call below uses the same null fallback.
        var wf = await _httpClient.GetFromJsonAsync<LetterWorkflow>($"letters/{letterId}/workflow", _jsonOptions);
        return wf ?? new LetterWorkflow { LetterId = letterId };
    }

    public async Task<LetterWorkflow> ForwardLetterAsync(int letterId, LetterForwardRequest request)
    {
        SetAuthHeader();
        // The anonymous object spells its property names in snake_case directly, which fixes the
        // body's key names.
        var response = await _httpClient.PostAsJsonAsync($"letters/{letterId}/forward",
            new { to_user_id = request.ToUserId, sign = request.Sign,
                  printed_note = request.PrintedNote, private_note = request.PrivateNote }, _jsonOptions);
        await ThrowIfLetterWorkflowFailedAsync(response);
        var wf = await response.Content.ReadFromJsonAsync<LetterWorkflow>(_jsonOptions);
        return wf ?? new LetterWorkflow { LetterId = letterId };
    }

    public async Task<LetterWorkflow> SignLetterAsync(int letterId)
    {
        SetAuthHeader();
        // The POST has no body because the letter id in the route is the whole request.
        var response = await _httpClient.PostAsync($"letters/{letterId}/sign", null);
        await ThrowIfLetterWorkflowFailedAsync(response);
        var wf = await response.Content.ReadFromJsonAsync<LetterWorkflow>(_jsonOptions);
        return wf ?? new LetterWorkflow { LetterId = letterId };
    }

    public async Task<LetterWorkflow> AddLetterNoteAsync(int letterId, string text, bool printed)
    {
        SetAuthHeader();
        // The body carries the note text and whether it should be printed.
        var response = await _httpClient.PostAsJsonAsync($"letters/{letterId}/notes",
            new { text, printed }, _jsonOptions);
        await ThrowIfLetterWorkflowFailedAsync(response);
        var wf = await response.Content.ReadFromJsonAsync<LetterWorkflow>(_jsonOptions);
        return wf ?? new LetterWorkflow { LetterId = letterId };
    }

    public async Task<LetterWorkflow> MarkLetterPrintedAsync(int letterId)
    {
        SetAuthHeader();
        // A POST with no body records that the letter was printed, and the updated workflow is
        // returned.
        var response = await _httpClient.PostAsync($"letters/{letterId}/print", null);
        await ThrowIfLetterWorkflowFailedAsync(response);
        var wf = await response.Content.ReadFromJsonAsync<LetterWorkflow>(_jsonOptions);
        return wf ?? new LetterWorkflow { LetterId = letterId };
    }

    public async Task<UserSignatureState> GetMySignatureAsync()
    {
        SetAuthHeader();
        // A null body yields a default UserSignatureState instead of null.
        return await _httpClient.GetFromJsonAsync<UserSignatureState>("letters/me/signature", _jsonOptions)
            ?? new UserSignatureState();
    }

    public async Task<UserSignatureState> SetMySignatureAsync(string signatureDataUrl)
    {
        SetAuthHeader();
        // The signature is sent as a single data URL string in a PUT body.
        var response = await _httpClient.PutAsJsonAsync("letters/me/signature",
            new { signature_data_url = signatureDataUrl }, _jsonOptions);
        await ThrowIfLetterWorkflowFailedAsync(response);
        return await response.Content.ReadFromJsonAsync<UserSignatureState>(_jsonOptions)
            ?? new UserSignatureState();
    }

    public async Task<UserSignatureState> DeleteMySignatureAsync()
    {
        SetAuthHeader();
        // The server returns the resulting signature state after deletion, or a default state when
        // the body is null.
        var response = await _httpClient.DeleteAsync("letters/me/signature");
        await ThrowIfLetterWorkflowFailedAsync(response);
        return await response.Content.ReadFromJsonAsync<UserSignatureState>(_jsonOptions)
            ?? new UserSignatureState();
    }

    /// <summary>
    /// Used by the letter workflow, signature and installment calls. It always throws
    /// InvalidOperationException with no status code, and it uses a generic retry message when
    /// detail is missing, blank or the body is not JSON.
    /// </summary>
    private static async Task ThrowIfLetterWorkflowFailedAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        string? detail = null;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                detail = d.GetString();
        }
        catch { /* body was not JSON — fall through to generic message */ }
        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(detail) ? "درخواست انجام نشد. دوباره تلاش کنید." : detail);
    }

    // ------------------- Psych report: brief + review -------------------

    public async Task<PsychReportBrief> GetPsychReportBriefAsync(int instanceId)
    {
        // An id of zero or below is rejected before any request is made.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instanceId);
        SetAuthHeader();
        using var response = await _httpClient.GetAsync($"psych-tests/{instanceId}/brief");
        response.EnsureSuccessStatusCode();
        PsychReportBrief? brief;
        // Malformed JSON is rethrown as InvalidDataException, with the JsonException kept as the
        // inner exception.
        try { brief = await response.Content.ReadFromJsonAsync<PsychReportBrief>(_jsonOptions); }
        catch (JsonException ex) { throw new InvalidDataException("Invalid report response", ex); }
        // The brief must pass PsychReportContract.IsDisplayable, and its Id string must match the
        // requested id, for example 42 must come back as "42"; otherwise InvalidDataException is
        // thrown.
        if (!PsychReportContract.IsDisplayable(brief) ||
            brief!.Id != instanceId.ToString(System.Globalization.CultureInfo.InvariantCulture))
            throw new InvalidDataException("Incomplete report response");
        return brief;
    }

    public async Task<List<PsychReportQueueItem>> GetPsychReportQueueAsync()
    {
        SetAuthHeader();
        // A null queue body throws rather than becoming an empty list, unlike the letter
        // attachment listing.
        using var response = await _httpClient.GetAsync("psych-tests/reports/queue");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<PsychReportQueueItem>>(_jsonOptions)
               ?? throw new InvalidDataException("Missing review queue");
    }

    public async Task<byte[]> DownloadPsychReportAttachmentAsync(int attachmentId)
    {
        // An id of zero or below is rejected, and the whole attachment is buffered into memory.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attachmentId);
        SetAuthHeader();
        using var response = await _httpClient.GetAsync($"psych-tests/reports/attachments/{attachmentId}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }
}
