/*
 * Adds to the shared API client the calls for template SMS sends, SMS stats, feedback, workshop
 * finances, full and delta sync, held changes, sync conflicts and licensing. Most methods call
 * SetAuthHeader, send JSON using the shared _jsonOptions, and turn failures into null, false, an
 * empty list or a failed result object. The held-change list, apply and discard calls are
 * different: they throw HttpRequestException carrying the DescribeFailureAsync text. Full sync,
 * delta sync and held-status requests are built by BuildSyncRequest, which reads the installation
 * id and queue callback stored by ConfigureSyncTelemetry. SyncAsync also records the outcome of
 * its last attempt in LastSyncFailureStatus and LastSyncFailureDetail.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO.Compression;
using System.Net;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Api
{
    /// <summary>
    /// Implementation of the HTTP API client for server communication
    /// </summary>
    public partial class ApiClient : IClinicAssistantApiClient
    {
        // ============== Renmeren Template SMS ==============

        private async Task<SmsResult> PostRenmerenTemplateAsync(string endpoint, object body, string mobile)
        {
            // This call sits outside the try, so only failures of the send and of the read become
            // a failed SmsResult.
            SetAuthHeader();
            try
            {
                // The endpoint suffix is appended under the sms/renmeren/ route, and the anonymous
                // body's property names become the wire field names.
                var response = await _httpClient.PostAsJsonAsync($"sms/renmeren/{endpoint}", body, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<SmsSendResponse>(_jsonOptions);
                    // A parsed body with success true gives Success true and Error null. A body
                    // with success false and message "x" gives Success false and Error "x". A null
                    // body gives Success false and Error null.
                    return new SmsResult { Success = result?.Success ?? false, PhoneNumber = mobile, Error = result?.Success == true ? null : result?.Message };
                }
                // For a non-success status, the raw response body becomes the error text as-is.
                var error = await response.Content.ReadAsStringAsync();
                return new SmsResult { Success = false, PhoneNumber = mobile, Error = error };
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including cancellation, and only its message is
                // kept.
                return new SmsResult { Success = false, PhoneNumber = mobile, Error = ex.Message };
            }
        }

        /// <summary>
        /// Each template sender only picks the endpoint and builds the body. The mobile number is
        /// also passed separately so the SmsResult echoes it back whatever the server returns.
        /// </summary>
        public Task<SmsResult> SendRenmerenWelcomeAsync(string mobile, string name, string? clinicName = null)
            => PostRenmerenTemplateAsync("send-welcome", new { mobile, name, clinic_name = clinicName }, mobile);

        public Task<SmsResult> SendRenmerenBirthdayAsync(string mobile, string name)
            => PostRenmerenTemplateAsync("send-birthday", new { mobile, name }, mobile);

        public Task<SmsResult> SendRenmerenReminderAsync(string mobile, string name, string date, string time, string therapist)
            => PostRenmerenTemplateAsync("send-reminder", new { mobile, name, date, time, therapist }, mobile);

        public Task<SmsResult> SendRenmerenSurveyAsync(string mobile, string name, string surveyLink)
            => PostRenmerenTemplateAsync("send-survey", new { mobile, name, survey_link = surveyLink }, mobile);

        public async Task<SmsStatsSummary?> GetSmsStatsAsync(int days = 30)
        {
            SetAuthHeader();
            // Nothing is caught here, so transport exceptions reach the caller. A non-success
            // status or a null body yields null.
            var response = await _httpClient.GetAsync($"sms/stats?days={days}");
            if (response.IsSuccessStatusCode)
            {
                var apiResult = await response.Content.ReadFromJsonAsync<SmsStatsApiResponse>(_jsonOptions);
                if (apiResult == null) return null;
                // Only these four totals are copied from the wire response into the summary
                // returned to callers.
                return new SmsStatsSummary
                {
                    TotalSent = apiResult.TotalSent,
                    TotalFailed = apiResult.TotalFailed,
                    TotalCost = apiResult.TotalCost,
                    SuccessRate = apiResult.SuccessRate
                };
            }
            return null;
        }

        public async Task<bool> SubmitFeedbackAsync(
            FeedbackReport report,
            CancellationToken cancellationToken = default)
        {
            // A null or invalid report returns false without sending anything, so false can mean
            // either rejected locally or refused by the server.
            if (report is null || !report.IsValid()) return false;
            SetAuthHeader();

            // SpecifyKind only relabels CreatedAtUtc as UTC without shifting the clock value. A
            // value of unspecified kind is therefore serialized as UTC rather than local time.
            var request = new
            {
                message = report.Message.Trim(),
                // Canonical wire value.
                category = FeedbackCategories.ToWire(report.Category),
                location_key = report.LocationKey,
                location_label = report.LocationLabel,
                route = report.Route,
                contact_phone = report.ContactPhone,
                dedupe_key = report.DedupeKey,
                app_version = report.AppVersion,
                created_at_utc = DateTime.SpecifyKind(report.CreatedAtUtc, DateTimeKind.Utc),
                diagnostics = report.Diagnostics,
            };

            // The cancellation token reaches only this POST. Transport exceptions are not caught
            // and reach the caller.
            var response = await _httpClient.PostAsJsonAsync(
                "feedback", request, _jsonOptions, cancellationToken);
            return response.IsSuccessStatusCode;
        }

        public async Task<WorkshopFinanceSummary?> GetWorkshopFinanceAsync(int workshopId)
        {
            // Each workshop call logs any exception as a warning and returns null or false, the
            // same result as a non-success status. Callers cannot tell a network error from a
            // server refusal.
            try
            {
                SetAuthHeader();
                var response = await _httpClient.GetAsync($"workshops/{workshopId}/finance");
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<WorkshopFinanceSummary>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "GetWorkshopFinance failed for {Id}", workshopId);
                return null;
            }
        }

        public async Task<List<WorkshopExpenseItem>?> GetWorkshopExpensesAsync(int workshopId)
        {
            try
            {
                SetAuthHeader();
                var response = await _httpClient.GetAsync($"workshops/{workshopId}/expenses");
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<List<WorkshopExpenseItem>>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "GetWorkshopExpenses failed for {Id}", workshopId);
                return null;
            }
        }

        public async Task<WorkshopExpenseItem?> CreateWorkshopExpenseAsync(
            int workshopId,
            string title,
            int amount,
            DateTime? spentOn,
            string? notes)
        {
            try
            {
                SetAuthHeader();
                // spent_on goes through WireDate only when a date is given. Otherwise null is
                // placed in the payload.
                var payload = new
                {
                    title,
                    amount,
                    spent_on = spentOn is null ? null : WireDate.ToWireDate(spentOn.Value),
                    notes
                };
                var response = await _httpClient.PostAsJsonAsync(
                    $"workshops/{workshopId}/expenses", payload, _jsonOptions);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<WorkshopExpenseItem>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "CreateWorkshopExpense failed for {Id}", workshopId);
                return null;
            }
        }

        public async Task<bool> DeleteWorkshopExpenseAsync(int workshopId, int expenseId)
        {
            try
            {
                SetAuthHeader();
                // The warning below logs the expense id, not the workshop id.
                var response = await _httpClient.DeleteAsync(
                    $"workshops/{workshopId}/expenses/{expenseId}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "DeleteWorkshopExpense failed for {Id}", expenseId);
                return false;
            }
        }

        public async Task<WorkshopFinanceSummary?> UpdateWorkshopCostsAsync(
            int workshopId, int instructorCost, int otherCosts)
        {
            try
            {
                SetAuthHeader();
                // Both cost fields are sent as whole integers under snake_case names. The updated
                // summary from the response is returned.
                var payload = new { instructor_cost = instructorCost, other_costs = otherCosts };
                var response = await _httpClient.PutAsJsonAsync(
                    $"workshops/{workshopId}/finance", payload, _jsonOptions);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<WorkshopFinanceSummary>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "UpdateWorkshopCosts failed for {Id}", workshopId);
                return null;
            }
        }

        /// <summary>
        /// Classification of the last failed sync attempt (null after a
        /// success). Falls back to an "HTTP {code}: {body}" description of
        /// an unclassified failure.
        /// </summary>
        public HttpStatusCode? LastSyncFailureStatus { get; private set; }

        /// <summary>
        /// SyncAsync fills this with the DescribeFailureAsync text on a failed status and clears it
        /// on success.
        /// </summary>
        public string? LastSyncFailureDetail { get; private set; }

        /// <summary>
        /// Enables the sync client to identify this installation and report
        /// its queue depth to the server (desynced-install detection). Safe
        /// to skip; plain calls stay header-free.
        /// </summary>
        public void ConfigureSyncTelemetry(Guid installationId, Func<int> queuePending)
        {
            // Both values are stored for BuildSyncRequest, which reads them each time it builds a
            // request. The callback runs once per built request, not once here.
            _syncInstallationId = installationId;
            _syncQueuePending = queuePending;
        }

        /// <summary>
        /// Builds a sync POST with per-endpoint handling: payloads
        /// over <see cref="SyncGzipThresholdBytes"/> are gzipped under
        /// server-accepted pins, and installation/queue headers power the
        /// server-side desync detector.
        /// Internal for testing.
        /// </summary>
        internal HttpRequestMessage BuildSyncRequest(string path, object body)
        {
            // Serializing with the runtime type keeps every property of an anonymous or derived
            // body. Serializing by the static type object would not do this.
            var json = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), _jsonOptions);

            HttpContent content;
            // The test is strictly greater than, so a payload exactly at the threshold is sent
            // uncompressed.
            if (json.Length > SyncGzipThresholdBytes)
            {
                using var compressed = new MemoryStream();
                // leaveOpen is true and the gzip stream is disposed before ToArray. Disposing
                // flushes the final compressed block, while the memory stream stays readable.
                using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, true))
                    gzip.Write(json, 0, json.Length);
                content = new ByteArrayContent(compressed.ToArray());
                // Content-Encoding gzip tells the server to decompress before parsing.
                // Content-Type below stays application/json in both branches.
                content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                content = new ByteArrayContent(json);
            }
            content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
            // The installation header is added only after ConfigureSyncTelemetry has stored an id.
            if (_syncInstallationId is { } installationId)
                request.Headers.TryAddWithoutValidation(
                    "X-Renmeren-Installation", installationId.ToString());
            if (_syncQueuePending is not null)
                try
                {
                    // The queue callback is invoked here. If it throws, the header is left out and
                    // the request is still returned.
                    request.Headers.TryAddWithoutValidation(
                        "X-Renmeren-Queue-Pending", _syncQueuePending().ToString());
                }
                catch
                {
                    // Telemetry must never break syncing.
                }

            return request;
        }

        public async Task<SyncResponse?> SyncAsync(SyncRequest request)
        {
            SetAuthHeader();
            // The lambda builds a new request message on every invocation. If
            // ExecuteWithResilienceAsync calls it again, it gets a fresh message, since an
            // HttpRequestMessage can be sent only once.
            var response = await ExecuteWithResilienceAsync(
                ct => _httpClient.SendAsync(BuildSyncRequest("sync/", request), ct));

            if (response.IsSuccessStatusCode)
            {
                // Both failure fields are cleared before the body is read. A success with an empty
                // body therefore returns null with no failure recorded.
                LastSyncFailureStatus = null;
                LastSyncFailureDetail = null;
                return await response.Content.ReadFromJsonAsync<SyncResponse>(_jsonOptions);
            }

            LastSyncFailureStatus = response.StatusCode;
            // The status is kept for classification, and the detail reads the response body for a
            // readable description.
            LastSyncFailureDetail = await DescribeFailureAsync(response);
            _logger?.LogError("Sync failed with status: {Status}", response.StatusCode);
            return null;
        }

        /// <summary>
        /// Detailed description of a failed response ("HTTP 422: …") so a
        /// rejected payload is identifiable.
        /// </summary>
        internal static async Task<string> DescribeFailureAsync(HttpResponseMessage response)
        {
            // The status is cast to int, so the text holds the numeric code, for example "HTTP
            // 422", not the enum name.
            var status = $"HTTP {(int)response.StatusCode}";
            try
            {
                var body = (await response.Content.ReadAsStringAsync()).Trim();
                // Example: a 422 with a 500-character body gives "HTTP 422: " plus the first 300
                // characters and "…". A blank or whitespace-only body gives just "HTTP 422".
                return body.Length == 0
                    ? status
                    : $"{status}: {(body.Length > 300 ? body[..300] + "…" : body)}";
            }
            catch
            {
                // If the body cannot be read, the result falls back to the status text alone.
                return status;
            }
        }

    public async Task<List<HeldStatusItem>> GetHeldStatusAsync(
        IReadOnlyCollection<(string EntityType, Guid LocalId)> items)
    {
        // An empty collection returns an empty list without a request or an auth header update.
        if (items.Count == 0)
        {
            return new();
        }

        SetAuthHeader();
        var request = new
        {
            items = items.Select(i => new { entity_type = i.EntityType, entity_id = i.LocalId })
                .ToList()
        };
        // This goes through BuildSyncRequest, so large bodies are gzipped and telemetry headers
        // are added. It is a single send without ExecuteWithResilienceAsync or a cancellation
        // token.
        var response = await _httpClient.SendAsync(BuildSyncRequest("sync/held/status", request));
        if (!response.IsSuccessStatusCode)
        {
            // Older server without the status endpoint; keep the offline
            // badge and let the next sync report the rejection.
            _logger?.LogInformation(
                "held status not available: {Status}",
                response.StatusCode);
            return new();
        }

        var result = await response.Content
            .ReadFromJsonAsync<HeldStatusResponse>(_jsonOptions);
        // A null body or a null Items list both come back as an empty list.
        return result?.Items ?? new();
    }

    public async Task<List<DesktopHeldChangeDto>> GetDesktopHeldChangesAsync(
        string status = "held",
        CancellationToken cancellationToken = default)
    {
        SetAuthHeader();
        // A null status falls back to "held" and is URL-escaped. The page size of 100 here must
        // match the check of page.Count below that ends the loop.
        var baseUrl = $"sync/held/changes?state={Uri.EscapeDataString(status ?? "held")}" +
                      $"&limit={100}";
        var all = new List<DesktopHeldChangeDto>();
        var url = baseUrl;
        while (true)
        {
            // Each page's response is disposed at the end of its loop pass, before the next page
            // is fetched.
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Unlike most calls in this client, a failed page throws with the HTTP status
                // attached. Pages already collected are discarded.
                throw new HttpRequestException(
                    await DescribeFailureAsync(response), null, response.StatusCode);
            }
            var page = await response.Content
                .ReadFromJsonAsync<List<DesktopHeldChangeDto>>(_jsonOptions, cancellationToken)
                ?? throw new JsonException("Missing held changes response.");
            all.AddRange(page);
            // Example: pages of 100 then 37 items make two requests and return 137. If exactly 100
            // items exist, a third request returns 0 items and ends the loop.
            if (page.Count < 100) break;
            // The Id of the last item on the current page becomes the before_id cursor for the
            // next request.
            url = $"{baseUrl}&before_id={page[^1].Id}";
        }
        return all;
    }

    public async Task<DesktopHeldChangeDto?> ApplyDesktopHeldChangeAsync(
        int heldId,
        DesktopHeldApplyRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        SetAuthHeader();
        // With no request given, a default DesktopHeldApplyRequest is posted so the server always
        // receives a body.
        var payload = request ?? new DesktopHeldApplyRequest();
        var response = await _httpClient.PostAsJsonAsync(
            $"sync/held/{heldId}/apply", payload, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                await DescribeFailureAsync(response), null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<DesktopHeldChangeDto>(
            _jsonOptions, cancellationToken);
    }

    public async Task<DesktopHeldChangeDto?> DiscardDesktopHeldChangeAsync(
        int heldId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        SetAuthHeader();
        // The reason is trimmed before sending. A null reason throws here, before any request is
        // made.
        var request = new { reason = reason.Trim() };
        var response = await _httpClient.PostAsJsonAsync(
            $"sync/held/{heldId}/discard", request, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                await DescribeFailureAsync(response), null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<DesktopHeldChangeDto>(
            _jsonOptions, cancellationToken);
    }

    public async Task<DeltaSyncResponse?> DeltaSyncAsync(DeltaSyncRequest request)
    {
        SetAuthHeader();
        // The retry and build path is the same as for SyncAsync, but delta sync leaves the
        // LastSyncFailure properties untouched.
        var response = await ExecuteWithResilienceAsync(
            ct => _httpClient.SendAsync(BuildSyncRequest("sync/delta", request), ct));

        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<DeltaSyncResponse>(_jsonOptions);

        _logger?.LogError("Delta sync failed with status: {Status}", response.StatusCode);
        return null;
    }

    public async Task<List<SyncConflictInfo>> GetSyncConflictsAsync(int clinicId, bool? resolved = null)
    {
        SetAuthHeader();
        var url = $"sync/conflicts?clinic_id={clinicId}";
        if (resolved.HasValue)
            url += $"&resolved={resolved.Value.ToString().ToLower()}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<SyncConflictInfo>>(_jsonOptions)
                   ?? new List<SyncConflictInfo>();
        }
        // A non-success status returns an empty list, the same as when the server reports no
        // conflicts.
        return new List<SyncConflictInfo>();
    }

    /// <summary>
    /// Pulls server-wins repairs that responsible coworkers already settled
    /// for items this device is holding.
    /// </summary>
    public async Task<List<EntityChange>> GetSettledConflictsAsync(
        IReadOnlyCollection<(string EntityType, Guid LocalId)> items)
    {
        // An empty collection returns immediately without contacting the server.
        if (items.Count == 0)
            return new List<EntityChange>();

        SetAuthHeader();
        // This is a plain JSON POST, not built by BuildSyncRequest. It is never gzipped and
        // carries no installation or queue headers.
        var response = await _httpClient.PostAsJsonAsync(
            "sync/conflicts/settled",
            new
            {
                items = items.Select(i => new { entity_type = i.EntityType, entity_id = i.LocalId }).ToList()
            },
            _jsonOptions);

        if (!response.IsSuccessStatusCode)
        {
            // Older server without the endpoint; the per-attempt
            // classification still names the conflicts then.
            _logger?.LogInformation(
                "settled conflicts not available: {Status}",
                response.StatusCode);
            return new List<EntityChange>();
        }

        var result = await response.Content
            .ReadFromJsonAsync<SettledConflictsResponse>(_jsonOptions);
        // A null body or a null Changes list both become an empty list.
        return result?.Changes ?? new List<EntityChange>();
    }

    public async Task<ConflictResolutionResponse?> ResolveConflictAsync(int conflictId, ConflictResolutionRequest request)
    {
        SetAuthHeader();
        // The conflict id goes in the path. Any non-success status yields null, and transport
        // exceptions are not caught.
        var response = await _httpClient.PostAsJsonAsync(
            $"sync/conflicts/{conflictId}/resolve",
            request,
            _jsonOptions);

        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ConflictResolutionResponse>(_jsonOptions);
        }
        return null;
    }


        /// <summary>
        /// Activates a license key on this device
        /// </summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, string hardwareId)
        {
            // The machine name is sent along with the key and hardware id. Transport exceptions
            // are not caught here.
            var response = await _httpClient.PostAsJsonAsync("licenses/activate", new
            {
                license_key = licenseKey,
                hardware_id = hardwareId,
                computer_name = Environment.MachineName
            }, _jsonOptions);

            if (response.IsSuccessStatusCode)
            {
                // A success with a null body gives Success false but leaves Error and Message
                // unset, unlike the non-success branch below.
                return await response.Content.ReadFromJsonAsync<LicenseActivationResult>(_jsonOptions) ?? new LicenseActivationResult { Success = false };
            }

            // خطاهای سرور - برگرداندن خطای نامشخص
            return new LicenseActivationResult
            {
                Success = false,
                Error = LicenseActivationError.ServerError,
                Message = "خطا در ارتباط با سرور"
            };
        }

        /// <summary>
        /// Registers a trial license
        /// </summary>
        public async Task<TrialRegistrationResult> RegisterTrialAsync(string hardwareId, string? clinicName = null, TrialSignupRequest? signup = null)
        {
            try
            {
                // An explicit clinicName wins over signup.ClinicName. The mobile, password and
                // owner name come only from signup and are null without it.
                var response = await _httpClient.PostAsJsonAsync("licenses/trial/register", new
                {
                    hardware_id = hardwareId,
                    clinic_name = clinicName ?? signup?.ClinicName,
                    mobile = signup?.Mobile,
                    password = signup?.Password,
                    owner_name = signup?.OwnerName
                }, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<TrialRegistrationResult>(_jsonOptions);
                    if (result != null)
                    {
                        // ServerReachable is set on the client side, only after a body was parsed
                        // from a success response.
                        result.ServerReachable = true;
                        return result;
                    }
                    // A success status with a null body is reported the same way as no server
                    // contact.
                    return new TrialRegistrationResult { ServerReachable = false };
                }
                else
                {
                    return new TrialRegistrationResult
                    {
                        ServerReachable = false,  // سرور در دسترس است اما خطا داده
                        Message = "خطا در ارتباط با سرور"
                    };
                }
            }
            catch
            {
                // Every exception, including timeouts, maps to ServerReachable false with no
                // message.
                return new TrialRegistrationResult { ServerReachable = false };
            }
        }

        /// <summary>
        /// Validates a license key
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, string hardwareId)
        {
            SetAuthHeader();

            // Transport exceptions are not caught here and reach the caller.
            var response = await _httpClient.PostAsJsonAsync("licenses/validate", new
            {
                license_key = licenseKey,
                hardware_id = hardwareId
            }, _jsonOptions);

            if (response.IsSuccessStatusCode)
            {
                // A null body gives IsValid false with no error code. Any non-success status,
                // including 4xx, is reported as NetworkError in the branch below.
                return await response.Content.ReadFromJsonAsync<LicenseValidationResult>(_jsonOptions)
                    ?? new LicenseValidationResult { IsValid = false };
            }

            // خطاهای سرور - برگرداندن خطای نامشخص
            return new LicenseValidationResult
            {
                IsValid = false,
                Error = LicenseValidationError.NetworkError,
                Message = "خطا در ارتباط با سرور"
            };
        }

        /// <summary>
        /// Gets just the signed license content (central refresh path): the
        /// raw JWT text, or null when unverified/unreachable so the caller
        /// keeps the cached copy. A 502/503 (key verification down) also
        /// returns null — the signature is already correct then, and the
        /// auto-refresh must not penalise the clinic for the server outage.
        /// </summary>
        public async Task<string?> GetLicenseFileAsync(string licenseKey)
        {
            try
            {
                // No auth header is set for this call; only the license key identifies the
                // request.
                var response = await _httpClient.PostAsJsonAsync("licenses/refresh-file",
                    new { license_key = licenseKey }, _jsonOptions);
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogInformation("license refresh-file not available: {Status}", response.StatusCode);
                    return null;
                }
                // The body is returned as raw text without parsing or trimming.
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only transport errors and timeouts or cancellation are turned into null; any
                // other exception reaches the caller.
                return null;
            }
        }


        /// <summary>
        /// Deactivates a license
        /// </summary>
        public async Task<bool> DeactivateLicenseAsync(string licenseKey, string hardwareId)
        {
            SetAuthHeader();

            var response = await _httpClient.PostAsJsonAsync("licenses/deactivate", new
            {
                license_key = licenseKey,
                hardware_id = hardwareId
            }, _jsonOptions);

            // True only for a success status. Transport exceptions are not caught and reach the
            // caller.
            return response.IsSuccessStatusCode;
        }
    }
}
