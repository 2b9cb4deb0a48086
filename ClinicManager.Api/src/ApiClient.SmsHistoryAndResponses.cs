/*
 * Fetches SMS logs and templates from the clinic API, turns the wire items into core models, and
 * declares the response shapes the client deserializes into. Each fetch method calls SetAuthHeader
 * before its request. It returns an empty list on a non-success status or a null body, and
 * otherwise projects each item into an SmsHistory or SmsTemplate. The DTOs mostly mirror JSON
 * payloads. A few add JsonIgnore'd computed properties that derive a decision from a status code
 * or pick between fallback fields.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;

namespace ClinicManager.Api
{
    /// <summary>
    /// SMS history, logs and templates; the response types of the API follow the class.
    /// </summary>
    public partial class ApiClient : IClinicAssistantApiClient, IApiClient, IDisposable
    {
        /// <summary>
        /// The explicit JsonPropertyName pins the wire key to "items" whatever naming policy
        /// _jsonOptions applies to other properties.
        /// </summary>
        private sealed class HeldStatusResponse
        {
            [JsonPropertyName("items")]
            public List<HeldStatusItem> Items { get; set; } = new();
        }

        /// <summary>
        /// Like the class above, this one fixes its list key explicitly, here to "changes", so
        /// deserialization does not depend on the options' naming policy.
        /// </summary>
        private sealed class SettledConflictsResponse
        {
            [JsonPropertyName("changes")]
            public List<EntityChange> Changes { get; set; } = new();
        }

        /// <summary>
        /// Each date filter is appended only when it has a value, formatted through
        /// WireDate.ToWireDate. For example, a start date with no end gives
        /// "sms/logs?limit=100&amp;start_date=&lt;wire date&gt;".
        /// </summary>
        public async Task<List<SmsHistory>> GetSmsHistoryAsync(DateTime? startDate = null, DateTime? endDate = null)
        {
            SetAuthHeader();
            // Fixed to the first 100 entries of the range with no skip; use GetSmsLogsPagedAsync to page further.
            var response = await _httpClient.GetAsync("sms/logs?limit=100"
                + (startDate.HasValue ? "&start_date=" + ClinicManager.Core.Helpers.WireDate.ToWireDate(startDate.Value) : "")
                + (endDate.HasValue ? "&end_date=" + ClinicManager.Core.Helpers.WireDate.ToWireDate(endDate.Value) : ""));
            // A failed status yields an empty list instead of an exception, so callers see a
            // server error exactly as they would see a range with no messages.
            if (!response.IsSuccessStatusCode)
                return new List<SmsHistory>();

            var result = await response.Content.ReadFromJsonAsync<SmsLogsResponse>(_jsonOptions);
            // A null body or a null Items list falls through the ?? to an empty list. Ids become
            // strings and a missing number or text becomes an empty string. Status is always Sent
            // because SmsLogItem carries no status to map.
            return result?.Items?.Select(l => new SmsHistory
            {
                MessageId = l.Id.ToString(),
                PhoneNumber = l.MobileNumber ?? string.Empty,
                Message = l.MessageText ?? string.Empty,
                Status = SmsStatus.Sent,
                SentAt = l.CreatedAt
            }).ToList() ?? new List<SmsHistory>();
        }

        /// <summary>
        /// Both skip and limit are passed straight into the query. For example, skip=20 and
        /// limit=10 give "sms/logs?skip=20&amp;limit=10", the third page of ten. Any page size
        /// limit is applied by the server.
        /// </summary>
        public async Task<List<SmsHistory>> GetSmsLogsPagedAsync(int skip, int limit, string? status)
        {
            SetAuthHeader();
            var url = $"sms/logs?skip={skip}&limit={limit}";
            // A null or empty status adds no filter. Otherwise the value is escaped with
            // Uri.EscapeDataString, so spaces or ampersands cannot split the query. Even with a
            // filter, the mapped entries below still report Sent.
            if (!string.IsNullOrEmpty(status))
                url = url + "&status=" + Uri.EscapeDataString(status);

            var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return new List<SmsHistory>();

            var result = await response.Content.ReadFromJsonAsync<SmsLogsResponse>(_jsonOptions);
            return result?.Items?.Select(l => new SmsHistory
            {
                MessageId = l.Id.ToString(),
                PhoneNumber = l.MobileNumber ?? string.Empty,
                Message = l.MessageText ?? string.Empty,
                Status = SmsStatus.Sent,
                SentAt = l.CreatedAt
            }).ToList() ?? new List<SmsHistory>();
        }

        /// <summary>
        /// Templates are fetched in one unpaged request and copied field by field, with the same
        /// empty-list result on failure or a null Items.
        /// </summary>
        public async Task<List<SmsTemplate>> GetSmsTemplatesAsync()
        {
            SetAuthHeader();
            var response = await _httpClient.GetAsync("sms/templates");
            if (!response.IsSuccessStatusCode)
                return new List<SmsTemplate>();

            var result = await response.Content.ReadFromJsonAsync<SmsTemplatesApiResponse>(_jsonOptions);
            return result?.Items?.Select(t => new SmsTemplate
            {
                Id = t.Id,
                Name = t.Name,
                Content = t.Content
            }).ToList() ?? new List<SmsTemplate>();
        }
    }

    /// <summary>
    /// Only the properties without JsonIgnore come from the response body.
    /// </summary>
    public class LoginResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int? UserId { get; set; }
        public string? Username { get; set; }
        public string? Role { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? TokenType { get; set; }
        public int? ClinicId { get; set; }

        /// <summary>
        /// These values are never read from JSON. StatusCode stays 0 and RetryAfterSeconds stays
        /// null unless code sets them after deserialization, and the two flags below depend on
        /// them.
        /// </summary>
        [JsonIgnore] public int StatusCode { get; set; }
        [JsonIgnore] public int? RetryAfterSeconds { get; set; }

        /// <summary>
        /// Only 401 counts as bad credentials. With the default StatusCode of 0, both this flag and
        /// the one below are false.
        /// </summary>
        [JsonIgnore] public bool IsCredentialRejection => StatusCode == 401;

        /// <summary>
        /// Both 403 and 429 count as definitive. RetryAfterSeconds is the field that can carry the
        /// wait for the 429 case.
        /// </summary>
        [JsonIgnore] public bool IsDefinitiveServerRejection => StatusCode == 403 || StatusCode == 429;
    }

    public class CountResponse
    {
        public int Count { get; set; }
    }

    public class DebtResponse
    {
        public decimal Debt { get; set; }
    }

    public class AvailabilityResponse
    {
        public bool Available { get; set; }
    }

    public class CreditResponse
    {
        public decimal Credit { get; set; }
    }

    public class SmsStatusResponse
    {
        public SmsStatus Status { get; set; }
    }

    public class SmsSendResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Declared as object, so System.Text.Json stores whatever shape arrives here as a
        /// JsonElement rather than a typed model.
        /// </summary>
        public object? SmsirData { get; set; }
        public int? SentCount { get; set; }
        public int? FailedCount { get; set; }
    }

    public class SmsBalanceResponse
    {
        public decimal BalanceToman { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Has no status field, which is why the log mappers above fix every entry to SmsStatus.Sent.
    /// </summary>
    public class SmsLogItem
    {
        public int Id { get; set; }
        public string? MobileNumber { get; set; }
        public string? MessageText { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class SmsLogsResponse
    {
        public List<SmsLogItem>? Items { get; set; }
        /// <summary>
        /// Total is deserialized but not used by the mappers in this file; they return only the
        /// items of the requested page.
        /// </summary>
        public int Total { get; set; }
    }

    public class SmsConfigApiResponse
    {
        public int Id { get; set; }
        public int ClinicId { get; set; }
        public string ProviderName { get; set; } = string.Empty;
        public string? LineNumber { get; set; }
        public bool IsActive { get; set; }
        public bool HasApiKey { get; set; }
        public decimal? BalanceToman { get; set; }
        public DateTime? BalanceUpdatedAt { get; set; }
    }

    public class SmsStatsApiResponse
    {
        public int TotalSent { get; set; }
        public int TotalFailed { get; set; }
        public decimal? TotalCost { get; set; }
        public double? SuccessRate { get; set; }
    }

    public class SmsTemplateApiItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    public class SmsTemplatesApiResponse
    {
        public List<SmsTemplateApiItem>? Items { get; set; }
    }

    public class SmsCreditApiResponse
    {
        public int Balance { get; set; }
        public int AvailableBalance { get; set; }
        public int Reserved { get; set; }
        public DateTime? LastChargeAt { get; set; }
        public int? LastChargeAmount { get; set; }
        public bool IsLow { get; set; }
        /// <summary>
        /// The initializer gives a threshold of 50 whenever the payload omits the field.
        /// </summary>
        public int LowBalanceThreshold { get; set; } = 50;
    }

    public class LetterNextNumberResponse
    {
        public string? LetterNumber { get; set; }
        public int? Year { get; set; }
        public int? Sequence { get; set; }
    }

    public class SetupAdminResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public User? Admin { get; set; }
    }

    public class HasAdminResponse
    {
        public bool HasAdmin { get; set; }
    }

    public class ConflictCheckResult
    {
        [JsonPropertyName("has_conflict")]
        public bool HasConflict { get; set; }
        /// <summary>
        /// Nullable, so a payload without "check_complete" can be told apart from an explicit
        /// false.
        /// </summary>
        [JsonPropertyName("check_complete")]
        public bool? CheckComplete { get; set; }
        [JsonPropertyName("conflict_kind")]
        public string? ConflictKind { get; set; }
        [JsonPropertyName("detail")]
        public string? Detail { get; set; }
        public List<ConflictingAppointment>? ConflictingAppointments { get; set; }
        public string? Message { get; set; }

        /// <summary>
        /// Detail wins unless it is null, empty or whitespace. For example, Detail "  " with
        /// Message "Room taken" yields "Room taken", and if both are blank the result is Message as
        /// it stands.
        /// </summary>
        [JsonIgnore] public string? EffectiveDetail => string.IsNullOrWhiteSpace(Detail) ? Message : Detail;
    }

    public class ConflictingAppointment
    {
        public int Id { get; set; }
        public string? ClientName { get; set; }
        /// <summary>
        /// The start and end are TimeSpan values, so each holds only a time offset with no date
        /// part.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }

    public class NextSessionNumberResponse
    {
        public int NextNumber { get; set; }
    }

    public class RoomAvailabilityResponse
    {
        public bool IsAvailable { get; set; }
    }

    public class StaffStats
    {
        public int TotalStaff { get; set; }
        public int ActiveStaff { get; set; }
        public int Secretaries { get; set; }
        public int TechnicalManagers { get; set; }
        public decimal TotalMonthlySalary { get; set; }
        public int PendingLeaves { get; set; }
    }

    public class StaffAttendanceStats
    {
        public int PresentDays { get; set; }
        public int AbsentDays { get; set; }
        public int LeaveDays { get; set; }
        public decimal TotalWorkedHours { get; set; }
        public decimal TotalOvertimeHours { get; set; }
    }

    public class SessionPackageStats
    {
        public int TotalPackages { get; set; }
        public int ActivePackages { get; set; }
        public int CompletedPackages { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal PendingPayments { get; set; }
    }

    /// <summary>
    /// These classes carry no access modifier, so they are internal to the assembly, unlike the
    /// public DTOs around them.
    /// </summary>
    class PaymentRequestApiResponse
    {
        public int TransactionId { get; set; }
        public string? GatewayUrl { get; set; }
        public string? FactorId { get; set; }
    }

    class WorkshopListApiResponse
    {
        public List<Workshop> Items { get; set; } = new();
        public int Total { get; set; }
    }

    class LetterListApiResponse
    {
        public List<Letter> Items { get; set; } = new();
        public int Total { get; set; }
    }

    /// <summary>
    /// Earned and Cash map string keys to amounts. Both start as empty dictionaries, so a payload
    /// missing either still gives a non-null map. Close stays null when the payload has no close
    /// object.
    /// </summary>
    public sealed class FinancialMonthDto
    {
        public string Month { get; set; } = "";
        public Dictionary<string, decimal> Earned { get; set; } = new();
        public Dictionary<string, decimal> Cash { get; set; } = new();
        public FinancialMonthCloseDto? Close { get; set; }
    }

    public sealed class FinancialMonthCloseDto
    {
        public DateTime ClosedAt { get; set; }
        public decimal? CashIncomeAdjustment { get; set; }
        public decimal? IncomeAdjustment { get; set; }
        /// <summary>
        /// Snapshot values stay as raw JsonElement, so each consumer decides how to read each
        /// entry.
        /// </summary>
        public Dictionary<string, JsonElement> Snapshot { get; set; } = new();
        public string Note { get; set; } = "";
    }

    public sealed class TherapistOwedMonthsDto
    {
        /// <summary>
        /// Months starts as an empty list, so a payload without "months" gives zero entries instead
        /// of null.
        /// </summary>
        public List<TherapistOwedMonthDto> Months { get; set; } = new();
    }

    public sealed class TherapistOwedMonthDto
    {
        public string Month { get; set; } = "";
        public decimal Balance { get; set; }
    }
}
