/*
 * Wraps the clinic server's evaluation, survey, finance, psych-test billing and
 * professional-document endpoints as typed async calls on the shared `_httpClient`, serialising
 * with `_jsonOptions` in both directions. Every request path calls `SetAuthHeader` before it sends
 * anything. Read calls for evaluations and survey listings return a freshly constructed empty
 * object when the body deserialises to null, while survey admin, finance and test-billing calls
 * throw `InvalidOperationException` instead. Failed statuses are handled in one of three ways:
 * `GetFromJsonAsync` or `EnsureSuccessStatusCode` raise `HttpRequestException`, finance and
 * test-billing responses go through `ThrowIfLetterWorkflowFailedAsync`, and uploads go through
 * `ExtractDetail`. Payout and billing writes share two private senders that take the HTTP method,
 * a path suffix and an untyped payload object.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClinicManager.Core.Models;

using ClinicManager.Core.Helpers;
namespace ClinicManager.Api
{
    public partial class ApiClient : IClinicAssistantApiClient, IApiClient, IDisposable
    {
        public async Task<List<EvaluationCriterion>> GetEvaluationCriteriaAsync()
        {
            SetAuthHeader();
            // `GetFromJsonAsync` throws on a non-success status, so the `??` fallback only applies
            // when the server answers successfully with a JSON `null` body.
            return await _httpClient.GetFromJsonAsync<List<EvaluationCriterion>>("evaluations/criteria", _jsonOptions)
                ?? new List<EvaluationCriterion>();
        }

        public async Task<EvaluationLockStatus> GetEvaluationLockStatusAsync(int therapistId)
        {
            SetAuthHeader();
            // A null body yields a default-constructed status, so callers always get an object,
            // whatever its default lock fields are.
            return await _httpClient.GetFromJsonAsync<EvaluationLockStatus>($"evaluations/therapist/{therapistId}/lock-status", _jsonOptions)
                ?? new EvaluationLockStatus();
        }
        public async Task<List<EvaluationColleague>> GetEvaluationColleaguesAsync()
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<List<EvaluationColleague>>("evaluations/colleagues", _jsonOptions)
                ?? new List<EvaluationColleague>();
        }

        public async Task<EvaluationLockStatus> GetEvaluationLockStatusForUserAsync(int userId)
        {
            SetAuthHeader();
            // This is the same lock-status shape as the therapist variant, but it is keyed by user
            // id on a separate route.
            return await _httpClient.GetFromJsonAsync<EvaluationLockStatus>($"evaluations/user/{userId}/lock-status", _jsonOptions)
                ?? new EvaluationLockStatus();
        }

        public async Task<SelfEvaluationSummary> GetMyEvaluationSummaryAsync()
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<SelfEvaluationSummary>("evaluations/me/summary", _jsonOptions)
                ?? new SelfEvaluationSummary();
        }

        public async Task<SelfEvaluationDetail> GetMyEvaluationDetailAsync()
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<SelfEvaluationDetail>("evaluations/me/evaluations", _jsonOptions)
                ?? new SelfEvaluationDetail();
        }

        public async Task<List<TherapistEvaluation>> GetTherapistEvaluationsAsync(int therapistId)
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<List<TherapistEvaluation>>($"evaluations/therapist/{therapistId}", _jsonOptions)
                ?? new List<TherapistEvaluation>();
        }

        /// <summary>
        /// With the default argument the query becomes `months=12`. Both overloads build only the
        /// query string and share `ReadEvaluationReportAsync` for the request itself.
        /// </summary>
        public Task<EvaluationReport> GetEvaluationReportAsync(int months = 12)
            => ReadEvaluationReportAsync($"months={months}");

        /// <summary>
        /// Dates are formatted through `WireDate.ToWireDate`, so the wire format is decided there
        /// and not by the current culture.
        /// </summary>
        public Task<EvaluationReport> GetEvaluationReportAsync(DateTime from, DateTime to)
            => ReadEvaluationReportAsync($"from_date={WireDate.ToWireDate(from)}&to_date={WireDate.ToWireDate(to)}");

        /// <summary>
        /// The query must be supplied without a leading `?`, because this method adds it after
        /// `evaluations/report`.
        /// </summary>
        private async Task<EvaluationReport> ReadEvaluationReportAsync(string query)
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<EvaluationReport>($"evaluations/report?{query}", _jsonOptions)
                ?? new EvaluationReport();
        }
        public async Task<SurveyComparisonReport> GetSurveyTherapistComparisonAsync(
            int periods = 12,
            string interval = "monthly",
            int? surveyId = null)
        {
            SetAuthHeader();
            // Only `interval` is escaped, because it is free text; `periods` is an int and goes in
            // as digits.
            var path = $"website/pwa/clinic/surveys/analytics/therapist-comparison?periods={periods}&interval={Uri.EscapeDataString(interval)}";
            // A null, zero or negative `surveyId` leaves the filter out entirely. For example,
            // `surveyId` 0 requests all surveys and 7 adds `&survey_id=7`.
            if (surveyId is > 0)
                path += $"&survey_id={surveyId.Value}";
            return await _httpClient.GetFromJsonAsync<SurveyComparisonReport>(path, _jsonOptions)
                ?? new SurveyComparisonReport();
        }

        public async Task<List<TherapistSurveyResponse>> GetTherapistSurveyResponsesAsync(int therapistId)
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<List<TherapistSurveyResponse>>(
                $"website/pwa/clinic/surveys/therapists/{therapistId}/responses",
                _jsonOptions) ?? new List<TherapistSurveyResponse>();
        }
        public async Task<List<SurveyAdminItem>> GetSurveysAsync()
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<List<SurveyAdminItem>>(
                SurveyAdminRoot, _jsonOptions) ?? new List<SurveyAdminItem>();
        }

        public async Task<SurveyAdminDetail> GetSurveyAsync(int surveyId)
        {
            SetAuthHeader();
            // Unlike the list getters, a single survey has no sensible empty default, so a null
            // body raises an exception.
            return await _httpClient.GetFromJsonAsync<SurveyAdminDetail>(
                $"{SurveyAdminRoot}/{surveyId}", _jsonOptions)
                ?? throw new InvalidOperationException("نظرسنجی از سرور دریافت نشد.");
        }

        public async Task<SurveyAdminDetail> CreateSurveyAsync(string titleFa)
        {
            SetAuthHeader();
            // The anonymous object's `title_fa` property name is what gets serialised as the
            // request field name.
            var response = await _httpClient.PostAsJsonAsync(
                SurveyAdminRoot, new { title_fa = titleFa }, _jsonOptions);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SurveyAdminDetail>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ ساخت نظرسنجی خالی بود.");
        }

        public async Task<SurveyAdminDetail> UpdateSurveyAsync(int surveyId, SurveyAdminUpdate update)
        {
            SetAuthHeader();
            // PATCH sends the whole `SurveyAdminUpdate` object; which fields count as changed
            // depends on how `_jsonOptions` serialises that type's nulls.
            var response = await _httpClient.PatchAsJsonAsync(
                $"{SurveyAdminRoot}/{surveyId}", update, _jsonOptions);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SurveyAdminDetail>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ ویرایش نظرسنجی خالی بود.");
        }

        public async Task DeleteSurveyAsync(int surveyId)
        {
            SetAuthHeader();
            // The body is never read, so disposing the response right after the status check
            // releases the connection.
            using var response = await _httpClient.DeleteAsync(
                $"{SurveyAdminRoot}/{surveyId}");
            response.EnsureSuccessStatusCode();
        }

        public async Task<SurveyAdminQuestion> AddSurveyQuestionAsync(
            int surveyId, SurveyAdminQuestionCreate question)
        {
            SetAuthHeader();
            var response = await _httpClient.PostAsJsonAsync(
                $"{SurveyAdminRoot}/{surveyId}/questions", question, _jsonOptions);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SurveyAdminQuestion>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ افزودن سؤال خالی بود.");
        }

        public async Task DeleteSurveyQuestionAsync(int surveyId, int questionId)
        {
            SetAuthHeader();
            using var response = await _httpClient.DeleteAsync(
                $"{SurveyAdminRoot}/{surveyId}/questions/{questionId}");
            response.EnsureSuccessStatusCode();
        }

        public async Task<List<SurveyAdminResponse>> GetSurveyResponsesAsync(int surveyId)
        {
            SetAuthHeader();
            return await _httpClient.GetFromJsonAsync<List<SurveyAdminResponse>>(
                $"{SurveyAdminRoot}/{surveyId}/responses",
                _jsonOptions) ?? new List<SurveyAdminResponse>();
        }

        public async Task<SurveyAdminResponse> ScheduleSurveyResponseAsync(
            int surveyId, int clientId, int? therapistId)
        {
            SetAuthHeader();
            // A null `therapistId` is passed through in the payload instead of being dropped here.
            var response = await _httpClient.PostAsJsonAsync(
                $"{SurveyAdminRoot}/{surveyId}/responses",
                new { client_id = clientId, therapist_id = therapistId },
                _jsonOptions);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SurveyAdminResponse>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ ارسال نظرسنجی خالی بود.");
        }

        public async Task<SurveyAdminBatchResult> ScheduleSurveyResponsesBatchAsync(
            int surveyId, SurveyAdminBatchRequest request)
        {
            SetAuthHeader();
            // The request's properties are copied one by one into snake_case fields. A member
            // added to `SurveyAdminBatchRequest` is not sent until it is also added here.
            var response = await _httpClient.PostAsJsonAsync(
                $"{SurveyAdminRoot}/{surveyId}/responses/batch",
                new
                {
                    mode = request.Mode,
                    client_ids = request.ClientIds,
                    therapist_ids = request.TherapistIds,
                    subject_therapist_id = request.SubjectTherapistId,
                    duplicate_window_hours = request.DuplicateWindowHours,
                },
                _jsonOptions);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SurveyAdminBatchResult>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ ارسال دسته‌ای نظرسنجی خالی بود.");
        }

        public async Task<FinancialMonthDto> GetFinancialMonthAsync(string month)
        {
            SetAuthHeader();
            // The month string is escaped because it forms a path segment; a value containing `/`
            // would otherwise change the route.
            using var response = await _httpClient.GetAsync($"website/pwa/clinic/financial/months/{Uri.EscapeDataString(month)}");
            // The status check runs before reading, so an error body is never deserialised as a
            // `FinancialMonthDto`.
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<FinancialMonthDto>(_jsonOptions)
                ?? throw new InvalidOperationException("گزارش ماهانه دریافت نشد.");
        }

        public async Task<FinancialMonthDto> CloseFinancialMonthAsync(string month, string note)
        {
            SetAuthHeader();
            // The note travels in the JSON body, and the month being closed is identified only by
            // the path.
            using var response = await _httpClient.PostAsJsonAsync(
                $"website/pwa/clinic/financial/months/{Uri.EscapeDataString(month)}/close", new { note = note }, _jsonOptions);
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<FinancialMonthDto>(_jsonOptions)
                ?? throw new InvalidOperationException("بستن ماه ناموفق بود.");
        }
        public async Task<TherapistOwedMonthsDto> GetTherapistOwedMonthsAsync(int therapistId)
        {
            SetAuthHeader();
            // `TherapistMonthsRoot` is shared with the payout writers below, so balances, the
            // monthly report and payouts all sit under one route prefix.
            using var response = await _httpClient.GetAsync($"{TherapistMonthsRoot}/balances/{therapistId}");
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<TherapistOwedMonthsDto>(_jsonOptions)
                ?? throw new InvalidOperationException("ماه‌های دارای مانده دریافت نشد.");
        }

        public async Task<TherapistMonthlyReportDto> GetTherapistMonthlyReportAsync(string month)
        {
            SetAuthHeader();
            // Here the month goes in the query string, not in a path segment as the
            // financial-month calls do.
            using var response = await _httpClient.GetAsync($"{TherapistMonthsRoot}?month={Uri.EscapeDataString(month)}");
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<TherapistMonthlyReportDto>(_jsonOptions)
                ?? throw new InvalidOperationException("گزارش ماهانه دریافت نشد.");
        }

        public async Task<ShareReportDto> GetShareReportAsync(
            string month,
            DateTime? fromDate,
            DateTime? toDate,
            Guid? therapistLocalId,
            string contractType,
            int itemOffset,
            int? itemLimit)
        {
            SetAuthHeader();
            var queryParams = new List<string>();
            // An explicit range needs both dates; otherwise it falls back to `month`. If only
            // `fromDate` is set and `month` is blank, no period parameter is sent at all.
            if (fromDate != null && toDate != null)
            {
                queryParams.Add($"from_date={WireDate.ToWireDate(fromDate.Value)}");
                queryParams.Add($"to_date={WireDate.ToWireDate(toDate.Value)}");
            }
            else if (!string.IsNullOrWhiteSpace(month))
            {
                queryParams.Add($"month={Uri.EscapeDataString(month)}");
            }
            if (therapistLocalId is not null)
                queryParams.Add($"therapist_local_id={therapistLocalId.Value:D}");
            // An empty `contractType` is still sent as `contract_type=`; only null omits it.
            if (contractType is not null)
                queryParams.Add($"contract_type={Uri.EscapeDataString(contractType)}");
            // Paging is opt-in: `itemOffset` is ignored unless `itemLimit` has a value. For
            // example, offset 50 with limit 25 adds `item_offset=50&item_limit=25`.
            if (itemLimit is not null)
            {
                queryParams.Add(FormattableString.Invariant($"item_offset={itemOffset}"));
                queryParams.Add(FormattableString.Invariant($"item_limit={itemLimit.Value}"));
            }
            // With no parameters the path has no trailing `?`. With two, they are joined as
            // `?a=1&b=2`.
            var queryStr = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";
            using var response = await _httpClient.GetAsync(
                $"{TestBillingRoot}/financial/share-report{queryStr}");
            // 401 and 403 are turned into `UnauthorizedAccessException` before any generic
            // handling, so callers can tell a permission failure from other errors.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException("گزارش تفکیک سهم فقط برای مدیر مجاز است.");
            // Gateway and unavailable statuses (502, 503, 504) throw `HttpRequestException` here
            // and never reach `ThrowIfLetterWorkflowFailedAsync`, so they surface as
            // transport-style failures.
            if (response.StatusCode == HttpStatusCode.BadGateway ||
                response.StatusCode == HttpStatusCode.ServiceUnavailable ||
                response.StatusCode == HttpStatusCode.GatewayTimeout)
                response.EnsureSuccessStatusCode();
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<ShareReportDto>(_jsonOptions)
                ?? throw new InvalidOperationException("گزارش تفکیک سهم دریافت نشد.");
        }
        /// <summary>
        /// This is the shared sender for payout create, reallocate and cancel. Building an
        /// `HttpRequestMessage` lets one method serve both POST and PUT with a JSON body.
        /// </summary>
        private async Task<TherapistMonthlyPayoutResultDto> TherapistMonthlyWriteAsync(HttpMethod method, string path, object payload, bool preserveConflict = false)
        {
            SetAuthHeader();
            using var request = new HttpRequestMessage(method, TherapistMonthsRoot + path)
            {
                Content = JsonContent.Create(payload, options: _jsonOptions),
            };
            using var response = await _httpClient.SendAsync(request);
            // Only the cancel call sets `preserveConflict`. On 409, an `InvalidOperationException`
            // from the helper is rethrown as `TherapistMonthlyCancellationConflictException`,
            // keeping its message and the original as the inner exception.
            if (preserveConflict && response.StatusCode == HttpStatusCode.Conflict)
            {
                try { await ThrowIfLetterWorkflowFailedAsync(response); }
                catch (InvalidOperationException ex) { throw new TherapistMonthlyCancellationConflictException(ex.Message, ex); }
            }
            // For non-conflict statuses, and when `preserveConflict` is false, errors surface in
            // whatever form this helper throws.
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<TherapistMonthlyPayoutResultDto>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ ثبت واریز دریافت نشد.");
        }

        /// <summary>
        /// Creation posts to `/payouts` and uses default conflict handling, so a 409 here is not
        /// wrapped.
        /// </summary>
        public Task<TherapistMonthlyPayoutResultDto> CreateTherapistMonthlyPayoutAsync(object payload)
            => TherapistMonthlyWriteAsync(HttpMethod.Post, "/payouts", payload);

        /// <summary>
        /// Reallocation replaces the payout's allocations with PUT, and its result has the same
        /// shape as creation.
        /// </summary>
        public Task<TherapistMonthlyPayoutResultDto> ReallocateTherapistPayoutAsync(int payoutId, object payload)
            => TherapistMonthlyWriteAsync(HttpMethod.Put, $"/payouts/{payoutId}/allocations", payload);

        /// <summary>
        /// Cancellation is a POST to a sub-route instead of DELETE, and it carries a payload.
        /// </summary>
        public Task<TherapistMonthlyPayoutResultDto> CancelTherapistMonthlyPayoutAsync(int payoutId, object payload)
            => TherapistMonthlyWriteAsync(HttpMethod.Post, $"/payouts/{payoutId}/cancel", payload, preserveConflict: true);
        public async Task<List<ProfessionalDocumentDto>> GetProfessionalDocumentsAsync(int therapistId)
        {
            SetAuthHeader();
            using var response = await _httpClient.GetAsync($"website/pwa/clinic/therapists/{therapistId}/documents");
            // The document list checks status with `EnsureSuccessStatusCode`, not the billing
            // helper, so failures arrive as `HttpRequestException`.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<List<ProfessionalDocumentDto>>(_jsonOptions)
                ?? new List<ProfessionalDocumentDto>();
        }

        public async Task<TestPriceListDto> GetTestPricesAsync()
        {
            SetAuthHeader();
            using var response = await _httpClient.GetAsync($"{TestBillingRoot}/psych-test-prices");
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<TestPriceListDto>(_jsonOptions)
                ?? throw new InvalidOperationException("تعرفه آزمون دریافت نشد.");
        }

        public async Task<RecentTestListDto> GetRecentTestsAsync(int page = 1, int? clientId = null)
        {
            SetAuthHeader();
            // `page` is sent unchecked. `clientId` is appended only when it has a value, for
            // example `?page=2&client_id=15`.
            using var response = await _httpClient.GetAsync($"{TestBillingRoot}/recent-tests?page={page}" + (clientId is null ? "" : $"&client_id={clientId.Value}"));
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<RecentTestListDto>(_jsonOptions)
                ?? throw new InvalidOperationException("آزمون‌های اخیر دریافت نشد.");
        }

        /// <summary>
        /// The billing writes return nothing, so success means only that
        /// `ThrowIfLetterWorkflowFailedAsync` did not throw.
        /// </summary>
        private async Task TestBillingWriteAsync(HttpMethod method, string path, object payload)
        {
            SetAuthHeader();
            using var request = new HttpRequestMessage(method, TestBillingRoot + path) { Content = JsonContent.Create(payload, options: _jsonOptions) };
            using var response = await _httpClient.SendAsync(request);
            await ThrowIfLetterWorkflowFailedAsync(response);
        }

        /// <summary>
        /// The price key is escaped so that spaces or slashes in it stay inside one path segment.
        /// </summary>
        public Task SetTestPriceAsync(string key, object payload) => TestBillingWriteAsync(HttpMethod.Put, "/psych-test-prices/" + Uri.EscapeDataString(key), payload);

        public Task ReceiveTestPaymentAsync(int instanceId, object payload) => TestBillingWriteAsync(HttpMethod.Post, $"/recent-tests/{instanceId}/payments", payload);

        public async Task<ApplyTariffResponseDto> ApplyPsychTestTariffAsync(int instanceId)
        {
            SetAuthHeader();
            // A null content sends the POST with no body; the instance id in the path is the only
            // input.
            using var response = await _httpClient.PostAsync(TestBillingRoot + $"/recent-tests/{instanceId}/apply-tariff", null);
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<ApplyTariffResponseDto>(_jsonOptions)
                ?? throw new InvalidOperationException("پاسخ اعمال تعرفه نامعتبر است.");
        }

        public async Task<InClinicTestResponseDto> RecordInClinicTestAsync(object payload)
        {
            SetAuthHeader();
            // This builds its own request, unlike `TestBillingWriteAsync`, because it needs the
            // response body deserialised as `InClinicTestResponseDto`.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{TestBillingRoot}/in-clinic-tests")
            { Content = JsonContent.Create(payload, options: _jsonOptions) };
            using var response = await _httpClient.SendAsync(request);
            await ThrowIfLetterWorkflowFailedAsync(response);
            return await response.Content.ReadFromJsonAsync<InClinicTestResponseDto>(_jsonOptions)
                ?? throw new InvalidOperationException("ثبت آزمون حضوری با خطا مواجه شد.");
        }

        public async Task<ProfessionalDocumentDto> UploadProfessionalDocumentAsync(
            int therapistId, string filePath, string fileType)
        {
            SetAuthHeader();
            // `File.OpenRead` throws on a missing or unreadable path before any request is made,
            // and `await using` closes the file on every exit path, including the validation
            // throws below.
            await using var stream = File.OpenRead(filePath);
            // Valid sizes are 1 to 10,485,760 bytes (10 × 1024 × 1024), so an empty file and one
            // byte over 10 MiB are both rejected locally.
            if (stream.Length == 0 || stream.Length > 10 * 1024 * 1024)
                throw new InvalidOperationException("حجم فایل باید بین یک بایت و ۱۰ مگابایت باشد.");
            // The extension is lowercased first, so `.PDF` and `.Jpeg` match. Any other extension
            // throws before the upload starts.
            var mimeType = Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => throw new InvalidOperationException("فقط PDF و تصویر مجاز است.")
            };
            using var form = new MultipartFormDataContent();
            // The stream content is handed to `form`, and disposing the multipart form disposes
            // the parts added to it.
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            // The field name is `file`, and only the file name without its directory is sent as
            // the upload's file name.
            form.Add(content, "file", Path.GetFileName(filePath));
            using var response = await _httpClient.PostAsync(
                $"website/pwa/clinic/therapists/{therapistId}/documents?file_type={Uri.EscapeDataString(fileType)}", form);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ExtractDetail(await response.Content.ReadAsStringAsync()) ?? "بارگذاری مدرک ممکن نشد.");
            var document = await response.Content.ReadFromJsonAsync<ProfessionalDocumentDto>(_jsonOptions);
            return document ?? throw new InvalidOperationException("پاسخ خالی است.");
        }

        public async Task<byte[]> DownloadProfessionalDocumentAsync(int therapistId, int documentId)
        {
            SetAuthHeader();
            using var response = await _httpClient.GetAsync($"website/pwa/clinic/therapists/{therapistId}/documents/{documentId}/download");
            response.EnsureSuccessStatusCode();
            // The whole document is buffered into memory as one byte array, so large files are
            // fully loaded before returning.
            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task DeleteProfessionalDocumentAsync(int therapistId, int documentId)
        {
            SetAuthHeader();
            using var response = await _httpClient.DeleteAsync($"website/pwa/clinic/therapists/{therapistId}/documents/{documentId}");
            // A successful delete returns nothing; a non-success status throws
            // `HttpRequestException` with no server detail attached.
            response.EnsureSuccessStatusCode();
        }
    }
}
