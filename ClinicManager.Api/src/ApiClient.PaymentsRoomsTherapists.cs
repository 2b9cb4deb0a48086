/*
 * Wraps the clinic backend's REST endpoints for sessions, payments, rooms, therapists and SMS in
 * typed async methods. Every method that sends a request first calls SetAuthHeader, builds a
 * relative URL from the arguments (dates and times pass through WireDate), sends it on the shared
 * _httpClient, and reads the body with the shared _jsonOptions. Most reads turn a non-success
 * status into an empty list, null, zero or false, so failure and "nothing found" look the same to
 * callers. The create, update and stats methods call EnsureSuccessStatusCode and throw
 * HttpRequestException instead, and RelinkPaymentAsync throws InvalidOperationException carrying
 * the server's detail. SMS replies are folded into SmsResult or SmsSendSummary, with ToSendSummary
 * filling in counts the server leaves out.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Polly;
using Polly.Retry;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

public partial class ApiClient : IClinicAssistantApiClient
{
    /// <summary>
    /// Lists one therapist's sessions, optionally for a single day; a failed request returns an
    /// empty list rather than throwing.
    /// </summary>
    public async Task<List<ClinicManager.Core.Models.Session>> GetSessionsByTherapistAsync(int therapistId, DateTime? date = null)
    {
        SetAuthHeader();
        var url = $"sessions?therapist_id={therapistId}";
        if (date.HasValue)
            url += "&date=" + WireDate.ToWireDate(date.Value);
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            // The null-coalesce covers a body that deserializes to JSON null, so callers never
            // receive a null list.
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Session>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Session>();
        }
        return new List<ClinicManager.Core.Models.Session>();
    }

    public async Task<List<ClinicManager.Core.Models.Session>> GetTodaySessionsAsync(int? therapistId = null)
    {
        SetAuthHeader();
        var url = "sessions/today";
        // Unlike the by-therapist query, the base path has no query string yet, so the optional
        // filter opens with '?'.
        if (therapistId.HasValue)
            url += $"?therapist_id={therapistId}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Session>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Session>();
        }
        return new List<ClinicManager.Core.Models.Session>();
    }

    /// <summary>
    /// No user or therapist id is sent; the query carries only the optional date bounds, and either
    /// bound may be given alone.
    /// </summary>
    public async Task<List<ClinicManager.Core.Models.Session>> GetMySessionsAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        SetAuthHeader();
        // Only filters that are present are collected, so the join never leaves an empty or
        // dangling '&' and '?' is added only when at least one exists; passing only endDate gives
        // "sessions/my-sessions?end_date=..." and passing neither gives the bare path.
        var queryParts = new List<string>();

        if (startDate.HasValue)
            queryParts.Add($"start_date=" + WireDate.ToWireDate(startDate.Value));
        if (endDate.HasValue)
            queryParts.Add($"end_date=" + WireDate.ToWireDate(endDate.Value));

        var url = "sessions/my-sessions";
        if (queryParts.Count > 0)
            url += "?" + string.Join("&", queryParts);

        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Session>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Session>();
        }
        return new List<ClinicManager.Core.Models.Session>();
    }

    /// <summary>
    /// Count sessions server-side, optionally filtered by client and/or
    /// date range.
    /// </summary>
    public async Task<int> GetSessionsCountAsync(int? clientId = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        SetAuthHeader();
        // Same collect-then-join scheme as GetMySessionsAsync; clientId 5 with a startDate
        // produces "sessions/count?client_id=5&start_date=...".
        var queryParts = new List<string>();
        if (clientId.HasValue)
            queryParts.Add($"client_id={clientId}");
        if (startDate.HasValue)
            queryParts.Add($"start_date=" + WireDate.ToWireDate(startDate.Value));
        if (endDate.HasValue)
            queryParts.Add($"end_date=" + WireDate.ToWireDate(endDate.Value));

        var url = "sessions/count";
        if (queryParts.Count > 0)
            url += "?" + string.Join("&", queryParts);

        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<CountResponse>(_jsonOptions);
            // A failed request or a null body both yield 0, the same value as a genuine count of
            // zero.
            return result?.Count ?? 0;
        }
        return 0;
    }

    /// <summary>
    /// Returns null for any non-success status, so a missing session and a server error cannot be
    /// told apart here.
    /// </summary>
    public async Task<ClinicManager.Core.Models.Session?> GetSessionByAppointmentAsync(int appointmentId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"sessions/by-appointment/{appointmentId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Session>(_jsonOptions);
        }
        return null;
    }

    /// <summary>
    /// Server-side allocation of the next session number for a client.
    /// </summary>
    public async Task<int> GetNextSessionNumberAsync(int clientId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"sessions/next-number?client_id={clientId}");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<NextSessionNumberResponse>(_jsonOptions);
            // Falls back to 1 when the request fails or the body is null, which is the same number
            // returned for a client with no previous sessions.
            return result?.NextNumber ?? 1;
        }
        return 1;
    }

    public async Task<List<ClinicManager.Core.Models.Payment>> GetPaymentsByClientAsync(int clientId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"payments?client_id={clientId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Payment>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Payment>();
        }
        return new List<ClinicManager.Core.Models.Payment>();
    }

    /// <summary>
    /// Both bounds are required here and are formatted the same way through WireDate before being
    /// placed in the query.
    /// </summary>
    public async Task<List<ClinicManager.Core.Models.Payment>> GetPaymentsByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        SetAuthHeader();
        var startStr = WireDate.ToWireDate(startDate);
        var endStr = WireDate.ToWireDate(endDate);
        var response = await _httpClient.GetAsync($"payments?start_date={startStr}&end_date={endStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Payment>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Payment>();
        }
        return new List<ClinicManager.Core.Models.Payment>();
    }

    public async Task<ClinicManager.Core.Models.Payment?> GetPaymentAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"payments/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Payment>(_jsonOptions);
        }
        return null;
    }

    public async Task<ClinicManager.Core.Models.Payment> CreatePaymentAsync(ClinicManager.Core.Models.Payment payment)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("payments", payment, _jsonOptions);
        // EnsureSuccessStatusCode throws HttpRequestException on a non-success status, so the
        // method only returns after the server accepted the payment; if the body deserializes to
        // null, the argument object itself is returned.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Payment>(_jsonOptions) ?? payment;
    }

    public async Task<ClinicManager.Core.Models.Payment> UpdatePaymentAsync(ClinicManager.Core.Models.Payment payment)
    {
        SetAuthHeader();
        // The target comes from payment.Id while the whole payment is sent as the body; a null
        // reply body again falls back to the passed object.
        var response = await _httpClient.PutAsJsonAsync($"payments/{payment.Id}", payment, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Payment>(_jsonOptions) ?? payment;
    }

    public async Task RelinkPaymentAsync(ClinicManager.Core.Models.Payment payment, int sessionId)
    {
        SetAuthHeader();
        // Builds an explicit snake_case body instead of sending the Payment, with session_id
        // replaced by the new sessionId and the payment's current Version echoed back. A null
        // DiscountAmount is sent as 0, and the date is written as a four-digit year, month and day
        // joined by hyphens under the invariant culture, so the text does not change with the
        // machine's locale.
        var response = await _httpClient.PutAsJsonAsync($"payments/{payment.Id}", new
        {
            version = payment.Version,
            session_id = sessionId,
            amount = payment.Amount,
            discount_amount = payment.DiscountAmount ?? 0,
            payment_date = payment.PaymentDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            payment_method = payment.PaymentMethod,
            reference_number = payment.ReferenceNumber,
            notes = payment.Notes
        }, _jsonOptions);
        // Surface the server's detail string so the caller can tell a
        // rejected update apart from a clean success.
        using (response)
        {
            // On failure the raw body is handed to ExtractDetail; when that yields null, a fixed
            // fallback message is thrown instead. A successful reply is disposed without reading
            // its body, so nothing is returned.
            if (!response.IsSuccessStatusCode)
            {
                var message = ExtractDetail(await response.Content.ReadAsStringAsync()) ?? "انتقال دریافت ممکن نشد.";
                throw new InvalidOperationException(message);
            }
        }
    }

    public async Task<bool> DeletePaymentAsync(int id)
    {
        SetAuthHeader();
        // Reports failure as false instead of throwing, as do the confirm, reject and activate
        // helpers below.
        var response = await _httpClient.DeleteAsync($"payments/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<decimal> GetClientDebtAsync(int clientId)
    {
        SetAuthHeader();
        // A failed request or null body gives a debt of 0, indistinguishable from a client who
        // owes nothing.
        var response = await _httpClient.GetAsync($"clients/{clientId}/debt");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<DebtResponse>(_jsonOptions);
            return result?.Debt ?? 0;
        }
        return 0;
    }

    public async Task<List<ClinicManager.Core.Models.Payment>> GetPendingPaymentsAsync()
    {
        SetAuthHeader();
        // Pending payments are fetched from the same list endpoint, filtered by the status query
        // value.
        var response = await _httpClient.GetAsync("payments?status=pending");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Payment>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Payment>();
        }
        return new List<ClinicManager.Core.Models.Payment>();
    }

    public async Task<bool> ConfirmPaymentAsync(int id)
    {
        SetAuthHeader();
        // Posts with null content, so the request carries no body; the id in the path alone
        // selects the payment.
        var response = await _httpClient.PostAsync($"payments/{id}/confirm", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> RejectPaymentAsync(int id, string reason)
    {
        SetAuthHeader();
        // The reason travels wrapped in a one-property object, so the body is a JSON object rather
        // than a bare string.
        var response = await _httpClient.PostAsJsonAsync($"payments/{id}/reject", new { reason }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<List<ClinicManager.Core.Models.Room>> GetRoomsAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("rooms");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Room>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Room>();
        }
        return new List<ClinicManager.Core.Models.Room>();
    }

    public async Task<List<ClinicManager.Core.Models.Room>> GetActiveRoomsAsync()
    {
        SetAuthHeader();
        // Active rooms come from the general rooms endpoint with the is_active filter, and failure
        // yields an empty list just as GetRoomsAsync does.
        var response = await _httpClient.GetAsync("rooms?is_active=true");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Room>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Room>();
        }
        return new List<ClinicManager.Core.Models.Room>();
    }

    public async Task<ClinicManager.Core.Models.Room?> GetRoomAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"rooms/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Room>(_jsonOptions);
        }
        return null;
    }

    public async Task<ClinicManager.Core.Models.Room> CreateRoomAsync(ClinicManager.Core.Models.Room room)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("rooms", room, _jsonOptions);
        // As with payments, a non-success status throws HttpRequestException, and a null body
        // returns the room that was passed in.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Room>(_jsonOptions) ?? room;
    }

    public async Task<ClinicManager.Core.Models.Room> UpdateRoomAsync(ClinicManager.Core.Models.Room room)
    {
        SetAuthHeader();
        var response = await _httpClient.PutAsJsonAsync($"rooms/{room.Id}", room, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Room>(_jsonOptions) ?? room;
    }

    public async Task<bool> DeleteRoomAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"rooms/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<List<ClinicManager.Core.Models.Room>> GetAvailableRoomsAsync(DateTime date, TimeSpan startTime, TimeSpan endTime)
    {
        SetAuthHeader();
        var dateStr = WireDate.ToWireDate(date);
        // Reads the clinic id from credential storage under "clinic_id" and uses "1" when no value
        // is stored; only this room query sends a clinic id.
        var clinicId = _credentialStorage.GetValue("clinic_id") ?? "1";
        // Start and end times are sent through ToWireHourMinute, while the date goes in the
        // appointment_date parameter.
        var response = await _httpClient.GetAsync($"rooms/available?clinic_id={clinicId}&appointment_date={dateStr}&start_time={WireDate.ToWireHourMinute(startTime)}&end_time={WireDate.ToWireHourMinute(endTime)}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Room>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Room>();
        }
        return new List<ClinicManager.Core.Models.Room>();
    }

    public async Task<bool> IsRoomAvailableAsync(int roomId, DateTime date, TimeSpan startTime, TimeSpan endTime)
    {
        SetAuthHeader();
        var dateStr = WireDate.ToWireDate(date);
        // Checks one room for the given slot; a failed request or null body returns false, which
        // reads the same as "room taken".
        var response = await _httpClient.GetAsync($"rooms/{roomId}/available?appointment_date={dateStr}&start_time={WireDate.ToWireHourMinute(startTime)}&end_time={WireDate.ToWireHourMinute(endTime)}");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<RoomAvailabilityResponse>(_jsonOptions);
            return result?.IsAvailable ?? false;
        }
        return false;
    }

    public async Task<List<ClinicManager.Core.Interfaces.RoomScheduleSlot>> GetRoomScheduleAsync(int roomId, DateTime date)
    {
        SetAuthHeader();
        var dateStr = WireDate.ToWireDate(date);
        // The day goes in a parameter named schedule_date here, not appointment_date as in the
        // availability queries.
        var response = await _httpClient.GetAsync($"rooms/{roomId}/schedule?schedule_date={dateStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Interfaces.RoomScheduleSlot>>(_jsonOptions) ?? new List<ClinicManager.Core.Interfaces.RoomScheduleSlot>();
        }
        return new List<ClinicManager.Core.Interfaces.RoomScheduleSlot>();
    }

    public async Task<bool> SetRoomActiveAsync(int id, bool isActive)
    {
        SetAuthHeader();
        // The flag picks the endpoint: true posts to rooms/{id}/activate, false to
        // rooms/{id}/deactivate, each with an empty body.
        var endpoint = isActive ? $"rooms/{id}/activate" : $"rooms/{id}/deactivate";
        var response = await _httpClient.PostAsync(endpoint, null);
        return response.IsSuccessStatusCode;
    }

    public async Task<List<ClinicManager.Core.Models.Therapist>> GetTherapistsAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("therapists");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Therapist>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Therapist>();
        }
        return new List<ClinicManager.Core.Models.Therapist>();
    }

    public async Task<List<ClinicManager.Core.Models.Therapist>> GetActiveTherapistsAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("therapists?is_active=true");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Therapist>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Therapist>();
        }
        return new List<ClinicManager.Core.Models.Therapist>();
    }

    public async Task<ClinicManager.Core.Models.Therapist?> GetTherapistByIdAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"therapists/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Therapist>(_jsonOptions);
        }
        return null;
    }

    public async Task<List<ClinicManager.Core.Models.Therapist>> SearchTherapistsAsync(string query)
    {
        SetAuthHeader();
        // EscapeDataString percent-encodes the search text so spaces, '&' or '=' in it cannot
        // break the query string; a null query makes it throw ArgumentNullException before any
        // request is sent.
        var response = await _httpClient.GetAsync($"therapists/search?q={Uri.EscapeDataString(query)}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<ClinicManager.Core.Models.Therapist>>(_jsonOptions) ?? new List<ClinicManager.Core.Models.Therapist>();
        }
        return new List<ClinicManager.Core.Models.Therapist>();
    }

    public async Task<ClinicManager.Core.Models.Therapist> CreateTherapistAsync(ClinicManager.Core.Models.Therapist therapist)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("therapists", therapist, _jsonOptions);
        // Throws HttpRequestException on a non-success status; a null reply body returns the
        // passed therapist.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Therapist>(_jsonOptions) ?? therapist;
    }

    public async Task<ClinicManager.Core.Models.Therapist> UpdateTherapistAsync(ClinicManager.Core.Models.Therapist therapist)
    {
        SetAuthHeader();
        var response = await _httpClient.PutAsJsonAsync($"therapists/{therapist.Id}", therapist, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClinicManager.Core.Models.Therapist>(_jsonOptions) ?? therapist;
    }

    public async Task<bool> DeleteTherapistAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"therapists/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> SetTherapistActiveAsync(int id, bool isActive)
    {
        SetAuthHeader();
        // Same activate/deactivate switch as SetRoomActiveAsync, applied to the therapists path.
        var endpoint = isActive ? $"therapists/{id}/activate" : $"therapists/{id}/deactivate";
        var response = await _httpClient.PostAsync(endpoint, null);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Unlike the other reads, this method throws: a non-success status raises HttpRequestException
    /// through EnsureSuccessStatusCode, and a body that deserializes to null raises one explicitly,
    /// so callers always get real stats or an exception.
    /// </summary>
    public async Task<TherapistStats> GetTherapistStatsAsync(int therapistId, DateTime from, DateTime to)
    {
        SetAuthHeader();
        var fromStr = WireDate.ToWireDate(from);
        var toStr = WireDate.ToWireDate(to);
        var response = await _httpClient.GetAsync($"therapists/{therapistId}/stats?from={fromStr}&to={toStr}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TherapistStats>(_jsonOptions)
            ?? throw new HttpRequestException("Therapist stats returned an empty body.");
    }

    /// <summary>
    /// Sends the amount as amount_toman and returns the landing_url string from the reply, or null
    /// when the status is not a success or the property is absent. The body is parsed with
    /// JsonDocument, so a reply that is not valid JSON throws JsonException.
    /// </summary>
    public async Task<string?> CreateSmsTopupAsync(long amountToman)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("sms-billing/purchase", new { amount_toman = amountToman }, _jsonOptions);
        if (!response.IsSuccessStatusCode) return null;
        var body = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.TryGetProperty("landing_url", out var lu) ? lu.GetString() : null;
    }

    public async Task<SmsResult> SendSmsAsync(string phoneNumber, string message)
    {
        SetAuthHeader();
        // A single recipient is sent through the bulk endpoint as a one-element recipients array.
        var request = new { recipients = new[] { phoneNumber }, message = message };
        var response = await _httpClient.PostAsJsonAsync("sms/send/bulk", request, _jsonOptions);
        
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<SmsSendResponse>(_jsonOptions);
            // Error is null only when the server reports Success true; otherwise it carries the
            // server's Message, which may itself be null.
            return new SmsResult { Success = result?.Success ?? false, PhoneNumber = phoneNumber, Error = result?.Success == true ? null : result?.Message };
        }
        
        // A non-success status is reported with a fixed fallback error text instead of the
        // server's body.
        return new SmsResult { Success = false, PhoneNumber = phoneNumber, Error = "خطا در ارسال پیامک" };
    }

    public async Task<SmsClinicCredit?> GetSmsClinicCreditAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("sms/credit");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<SmsCreditApiResponse>(_jsonOptions);
            // A body that deserializes to null yields null, the same as a failed request.
            if (result == null) return null;
            // Copies the wire response field by field into the interface-level SmsClinicCredit
            // type.
            return new SmsClinicCredit
            {
                Balance = result.Balance,
                AvailableBalance = result.AvailableBalance,
                Reserved = result.Reserved,
                LastChargeAt = result.LastChargeAt,
                LastChargeAmount = result.LastChargeAmount,
                IsLow = result.IsLow,
                LowBalanceThreshold = result.LowBalanceThreshold
            };
        }
        return null;
    }

    public async Task<SmsStatus> GetSmsStatusAsync(string messageId)
    {
        return SmsStatus.Unknown;
    }

    public async Task<SmsSendSummary> SendBulkSmsAsync(List<string> phones, string message)
    {
        SetAuthHeader();
        var request = new { recipients = phones, message = message };
        // Same bulk endpoint as SendSmsAsync, but with the full recipient list.
        var response = await _httpClient.PostAsJsonAsync("sms/send/bulk", request, _jsonOptions);
        
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<SmsSendResponse>(_jsonOptions);
            // phones.Count is passed as the requested total so ToSendSummary can fill counts the
            // server omits.
            return ToSendSummary(result, phones.Count);
        }

        // Read the raw body too (the backend's own error sentence, when
        // there is one, lands here) and carry it back on Message.
        var body = await response.Content.ReadAsStringAsync();
        // On failure every number is counted as failed and the raw body, whatever its format,
        // becomes the Message.
        return new SmsSendSummary { SentCount = 0, FailedCount = phones.Count, Message = body };
    }

    /// <summary>
    /// Derives the summary counts, taking the server's values when present and otherwise inferring
    /// them from the success flag. With 10 requested and a null result, success is false, so
    /// SentCount is 0 and FailedCount is 10; with Success true and both counts null, SentCount is
    /// 10 and FailedCount is 0.
    /// </summary>
    public static SmsSendSummary ToSendSummary(SmsSendResponse? result, int requested)
    {
        var success = result?.Success ?? false;
        var sent = result?.SentCount ?? (success ? requested : 0);
        var failed = result?.FailedCount ?? (success ? 0 : requested);
        return new SmsSendSummary { SentCount = sent, FailedCount = failed, Message = result?.Message };
    }
}
