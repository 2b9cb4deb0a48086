/*
 * Wraps the clinic server's HTTP endpoints for authentication, clients, appointments and sessions,
 * turning each call into one request on the shared _httpClient and reading the JSON reply with the
 * shared _jsonOptions. Apart from PingAsync, SetupInitialAdminAsync and HasAdminUserAsync, every
 * request path calls SetAuthHeader before sending. Failures surface in three styles: reads return
 * null, an empty list, a default object or zero on a non-success status; create and update calls
 * throw through EnsureSuccessStatusCode; and action calls such as delete, activate or cancel
 * return the success flag. Only PingAsync and HasAdminUserAsync swallow exceptions, so elsewhere
 * transport and deserialization errors reach the caller. Dates and times pass through WireDate
 * before they go into query strings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClinicManager.Core.Exceptions;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

public partial class ApiClient : IClinicAssistantApiClient, IApiClient, IDisposable
{
    // Auth
    #region Auth

public async Task<User?> GetCurrentUserAsync()
{
    // Returns null both when the server answers with a failure status and when the body
    // deserializes to null, so callers cannot tell the two apart; exceptions from the request are
    // not caught here.
    SetAuthHeader();
    var response = await _httpClient.GetAsync("auth/me");
    if (response.IsSuccessStatusCode)
    {
        return await response.Content.ReadFromJsonAsync<User>(_jsonOptions);
    }
    return null;
}

    /// <summary>
    /// Reachability probe sent without SetAuthHeader: any exception thrown by the request, such as
    /// a refused connection or a timeout, becomes false, as does any non-success status.
    /// </summary>
    public async Task<bool> PingAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Posts the credentials as an anonymous object serialized with default options rather than
    /// _jsonOptions, so the body fields are named username and password exactly as the parameters,
    /// and no SetAuthHeader call precedes the request.
    /// </summary>
    public async Task<SetupAdminResponse> SetupInitialAdminAsync(string username, string password)
    {
        var response = await _httpClient.PostAsJsonAsync("auth/setup-admin", new { username, password });
        
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<SetupAdminResponse>(_jsonOptions);
            // A success status whose body deserializes to null still reports failure, but with no
            // Message set.
            return result ?? new SetupAdminResponse { Success = false };
        }
        
        // Every non-success status collapses to this one fixed message; the server's own error
        // body is not read.
        return new SetupAdminResponse { Success = false, Message = "خطا در ایجاد کاربر مدیر" };
    }

    /// <summary>
    /// Exceptions and non-success statuses both fall through to false, so a caller cannot
    /// distinguish an unreachable server from one that has no admin yet.
    /// </summary>
    public async Task<bool> HasAdminUserAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("auth/has-admin");
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<HasAdminResponse>(_jsonOptions);
                return result?.HasAdmin ?? false;
            }
        }
        catch { }
        
        return false;
    }
    #endregion
    // Clients
    #region Clients

public async Task<List<Client>> GetClientsAsync(int skip = 0, int limit = 100)
    {
        SetAuthHeader();
        // skip and limit are passed through unchecked; for example GetClientsAsync(100, 50)
        // requests clients?skip=100&limit=50, and negative values reach the server as given.
        var response = await _httpClient.GetAsync($"clients?skip={skip}&limit={limit}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Client>>(_jsonOptions) ?? new List<Client>();
        }
        return new List<Client>();
    }

    public async Task<List<Client>> SearchClientsAsync(string query, int limit = 50)
    {
        SetAuthHeader();
        // Uri.EscapeDataString keeps reserved characters from breaking the query string, so "a&b
        // c" is sent as a%26b%20c; a null query throws ArgumentNullException before any request is
        // made.
        var response = await _httpClient.GetAsync($"clients/search?q={Uri.EscapeDataString(query)}&limit={limit}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Client>>(_jsonOptions) ?? new List<Client>();
        }
        return new List<Client>();
    }

    public async Task<Client?> GetClientAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"clients/{id}");
        if (response.IsSuccessStatusCode)
        {
            // A 404 or any other failure status yields null, the same result as a record that does
            // not exist.
            return await response.Content.ReadFromJsonAsync<Client>(_jsonOptions);
        }
        return null;
    }

    public async Task<Client?> GetClientByFileNumberAsync(string fileNumber)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"clients/file-number/{fileNumber}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Client>(_jsonOptions);
        }
        return null;
    }

    public async Task<Client> CreateClientAsync(Client client)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("clients/", client, _jsonOptions);
        // Unlike the read methods, creation throws HttpRequestException on a non-success status,
        // so callers must handle failure as an exception rather than a null or empty result.
        response.EnsureSuccessStatusCode();
        // If the reply deserializes to null, the client object that was sent is returned, without
        // whatever the server would have filled in.
        return await response.Content.ReadFromJsonAsync<Client>(_jsonOptions) ?? client;
    }

    public async Task<Client> UpdateClientAsync(Client client)
    {
        SetAuthHeader();
        // The route id is taken from client.Id, so the object must carry the id of the record
        // being changed; the whole object is sent as the body.
        var response = await _httpClient.PutAsJsonAsync($"clients/{client.Id}", client, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Client>(_jsonOptions) ?? client;
    }

    public async Task<bool> DeleteClientAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"clients/{id}");
        // Any failure status yields false, while transport exceptions still propagate to the
        // caller.
        return response.IsSuccessStatusCode;
    }

    public async Task<List<Client>> GetClientsByTherapistAsync(int therapistId)
    {
        SetAuthHeader();
        // Filters the same clients route by therapist_id, with no skip or limit, so the server's
        // default page size applies.
        var response = await _httpClient.GetAsync($"clients?therapist_id={therapistId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Client>>(_jsonOptions) ?? new List<Client>();
        }
        return new List<Client>();
    }

    public async Task<int> GetClientsCountAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("clients/count");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<CountResponse>(_jsonOptions);
            // Zero comes back for a failure status as well as for a null body, so a zero count
            // does not prove there are no clients.
            return result?.Count ?? 0;
        }
        return 0;
    }

    public async Task<ClientStats> GetClientStatsAsync(int clientId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"clients/{clientId}/stats");
        if (response.IsSuccessStatusCode)
        {
            // A failed call yields a fresh ClientStats rather than null, so callers always receive
            // an object, holding the type's default values when the request fails.
            return await response.Content.ReadFromJsonAsync<ClientStats>(_jsonOptions) ?? new ClientStats();
        }
        return new ClientStats();
    }

    public async Task<List<Client>> GetMyClientsAsync()
    {
        SetAuthHeader();
        // No user id is sent from here; which clients are returned rests on whatever identifies
        // the caller in the request.
        var response = await _httpClient.GetAsync("clients/my-clients");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Client>>(_jsonOptions) ?? new List<Client>();
        }
        return new List<Client>();
    }

    public async Task<bool> ActivateClientAsync(int id)
    {
        SetAuthHeader();
        // Posts with no body; the result reflects only the status code, and deactivation below
        // follows the same pattern.
        var response = await _httpClient.PostAsync($"clients/{id}/activate", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeactivateClientAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync($"clients/{id}/deactivate", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<Client?> GetClientByPhoneAsync(string phone)
    {
        SetAuthHeader();
        // The phone string is escaped as a single path segment, so characters such as + or /
        // become %2B and %2F and cannot split the route.
        var response = await _httpClient.GetAsync($"clients/phone/{Uri.EscapeDataString(phone)}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Client>(_jsonOptions);
        }
        return null;
    }
    #endregion
    // Appointments
    #region Appointments

public async Task<List<Appointment>> SearchAppointmentsAsync(string query, int limit = 50)
    {
        SetAuthHeader();
        // Escapes the query the same way as the client search, with a default limit of 50.
        var response = await _httpClient.GetAsync($"appointments/search?q={Uri.EscapeDataString(query)}&limit={limit}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetAppointmentsByDateAsync(DateTime date)
    {
        SetAuthHeader();
        // Sent as `appointment_date` in the culture-independent wire format.
        var dateStr = WireDate.ToWireDate(date);
        // An empty list comes back both when nothing is booked that day and when the request
        // fails.
        var response = await _httpClient.GetAsync($"appointments/by-date?appointment_date={dateStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetAppointmentsByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        SetAuthHeader();
        var startStr = WireDate.ToWireDate(startDate);
        var endStr = WireDate.ToWireDate(endDate);
        // Both bounds are always sent together; whether end_date is inclusive is left to the
        // server.
        var response = await _httpClient.GetAsync($"appointments/by-date-range?start_date={startStr}&end_date={endStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<Appointment?> GetAppointmentAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"appointments/{id}");
        if (response.IsSuccessStatusCode)
        {
            // A failure status gives null, matching GetClientAsync and GetSessionAsync.
            return await response.Content.ReadFromJsonAsync<Appointment>(_jsonOptions);
        }
        return null;
    }

    public async Task<Appointment> CreateAppointmentAsync(Appointment appointment)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("appointments", appointment, _jsonOptions);
        // Throws on a non-success status; a null reply body falls back to the appointment that was
        // sent.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Appointment>(_jsonOptions) ?? appointment;
    }

    public async Task<Appointment> UpdateAppointmentAsync(Appointment appointment)
    {
        SetAuthHeader();
        // The route id comes from appointment.Id, so an object without a valid id targets a
        // different or missing record.
        var response = await _httpClient.PutAsJsonAsync($"appointments/{appointment.Id}", appointment, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Appointment>(_jsonOptions) ?? appointment;
    }

    public async Task<bool> CancelAppointmentAsync(int id, string reason)
    {
        SetAuthHeader();
        // The reason travels in a JSON body as an object with one reason property, serialized with
        // _jsonOptions, so its name follows whatever naming policy those options apply.
        var response = await _httpClient.PostAsJsonAsync($"appointments/{id}/cancel", new { reason }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> MarkAppointmentNoShowAsync(int id, string reason)
    {
        SetAuthHeader();
        // Same shape as cancellation but on the no-show route; false covers every non-success
        // status.
        var response = await _httpClient.PostAsJsonAsync($"appointments/{id}/no-show", new { reason }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<List<TimeSlot>> GetAvailableSlotsAsync(int therapistId, DateTime date)
    {
        SetAuthHeader();
        var dateStr = WireDate.ToWireDate(date);
        // An empty slot list can mean either no free time for that therapist and date or a failed
        // request.
        var response = await _httpClient.GetAsync($"appointments/available-slots?therapist_id={therapistId}&date={dateStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<TimeSlot>>(_jsonOptions) ?? new List<TimeSlot>();
        }
        return new List<TimeSlot>();
    }

    public async Task<List<Appointment>> GetAppointmentsByClientAsync(int clientId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"appointments?client_id={clientId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetAppointmentsByTherapistAsync(int therapistId, DateTime? date = null)
    {
        SetAuthHeader();
        // The date filter is appended only when given: therapist 7 with no date requests
        // appointments?therapist_id=7, and with a date adds &date= in the WireDate format.
        var query = $"appointments?therapist_id={therapistId}";
        if (date.HasValue)
        {
            query += $"&date={WireDate.ToWireDate(date.Value)}";
        }
        var response = await _httpClient.GetAsync(query);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetUpcomingAppointmentsAsync(int? therapistId = null, int limit = 20)
    {
        SetAuthHeader();
        // limit is always in the query, so the therapist filter can be appended with &
        // unconditionally; therapistId 4 with the default limit gives
        // appointments/upcoming?limit=20&therapist_id=4.
        var query = $"appointments/upcoming?limit={limit}";
        if (therapistId.HasValue)
        {
            query += $"&therapist_id={therapistId}";
        }
        var response = await _httpClient.GetAsync(query);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetMyAppointmentsAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        SetAuthHeader();
        var query = "appointments/my-appointments";
        // Parameters are collected first so that ? is added only when at least one bound exists:
        // with only endDate the path becomes appointments/my-appointments?end_date=..., and with
        // neither it stays bare.
        var queryParams = new List<string>();
        if (startDate.HasValue)
            queryParams.Add($"start_date={WireDate.ToWireDate(startDate.Value)}");
        if (endDate.HasValue)
            queryParams.Add($"end_date={WireDate.ToWireDate(endDate.Value)}");
        if (queryParams.Count > 0)
            query += "?" + string.Join("&", queryParams);

        var response = await _httpClient.GetAsync(query);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<List<Appointment>> GetMyTodayAppointmentsAsync()
    {
        SetAuthHeader();
        // No date is sent from the client's clock; the request carries only the route.
        var response = await _httpClient.GetAsync("appointments/my-today");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Appointment>>(_jsonOptions) ?? new List<Appointment>();
        }
        return new List<Appointment>();
    }

    public async Task<int> GetAppointmentsCountAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        SetAuthHeader();
        var query = "appointments/count";
        // Builds its query the same way as GetMyAppointmentsAsync, so either bound can be omitted
        // independently.
        var queryParams = new List<string>();
        if (startDate.HasValue)
            queryParams.Add($"start_date={WireDate.ToWireDate(startDate.Value)}");
        if (endDate.HasValue)
            queryParams.Add($"end_date={WireDate.ToWireDate(endDate.Value)}");
        if (queryParams.Count > 0)
            query += "?" + string.Join("&", queryParams);

        var response = await _httpClient.GetAsync(query);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<CountResponse>(_jsonOptions);
            // As with the client count, zero also stands for a failed request or a null body.
            return result?.Count ?? 0;
        }
        return 0;
    }

    /// <summary>
    /// Overload without entity scoping; forwards to the entity-scoped overload.
    /// </summary>
    public Task<ConflictCheckResult> CheckAppointmentConflictAsync(
        int therapistId, DateTime date, TimeSpan startTime, TimeSpan endTime,
        int? excludeId = null)
        => CheckAppointmentConflictAsync(
            therapistId, date, startTime, endTime, excludeId,
            roomId: null, clientId: null,
            therapistLocalId: null, clientLocalId: null, roomLocalId: null,
            excludeLocalId: null);

    /// <summary>
    /// Checks for a scheduling conflict. Numeric IDs and local UUIDs are
    /// sent when present, so the server can match rows by either identifier.
    /// <paramref name="excludeLocalId"/> keeps the edited row from
    /// conflicting with itself.
    /// </summary>
    public async Task<ConflictCheckResult> CheckAppointmentConflictAsync(
        int therapistId,
        DateTime date,
        TimeSpan startTime,
        TimeSpan endTime,
        int? excludeId = null,
        int? roomId = null,
        int? clientId = null,
        Guid? therapistLocalId = null,
        Guid? clientLocalId = null,
        Guid? roomLocalId = null,
        Guid? excludeLocalId = null,
        CancellationToken cancellationToken = default)
    {
        // The date and both times are always sent; every other filter is added only when it holds
        // a usable value.
        SetAuthHeader();
        var qParts = new List<string>
        {
            $"appointment_date={WireDate.ToWireDate(date)}",
            $"start_time={WireDate.ToWireHourMinute(startTime)}",
            $"end_time={WireDate.ToWireHourMinute(endTime)}"
        };
        // Ids of zero or less and Guid.Empty count as absent and are left out. With therapistId 5,
        // roomId 3 and every other option null, the query ends in &therapist_id=5&room_id=3; a
        // therapistId of 0 omits therapist_id entirely, so the check is then not scoped to a
        // therapist.
        if (therapistId > 0) qParts.Add($"therapist_id={therapistId}");
        if (excludeId.HasValue && excludeId.Value > 0) qParts.Add($"exclude_id={excludeId.Value}");
        if (roomId.HasValue && roomId.Value > 0) qParts.Add($"room_id={roomId.Value}");
        if (clientId.HasValue && clientId.Value > 0) qParts.Add($"client_id={clientId.Value}");
        if (therapistLocalId.HasValue && therapistLocalId.Value != Guid.Empty)
            qParts.Add($"therapist_local_id={therapistLocalId.Value:D}");
        if (clientLocalId.HasValue && clientLocalId.Value != Guid.Empty)
            qParts.Add($"client_local_id={clientLocalId.Value:D}");
        if (roomLocalId.HasValue && roomLocalId.Value != Guid.Empty)
            qParts.Add($"room_local_id={roomLocalId.Value:D}");
        if (excludeLocalId.HasValue && excludeLocalId.Value != Guid.Empty)
            qParts.Add($"exclude_local_id={excludeLocalId.Value:D}");
        var query = "appointments/check-conflict?" + string.Join("&", qParts);

        // The token is passed to both the request and the body read, so cancelling stops either
        // stage; the response is disposed when the method exits.
        using var response = await _httpClient.GetAsync(query, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<ConflictCheckResult>(_jsonOptions, cancellationToken)
                   ?? new ConflictCheckResult { HasConflict = false };
        }
        // A non-success status, like a null body, produces a result with only HasConflict set to
        // false and every other field at its default.
        return new ConflictCheckResult { HasConflict = false };
    }

    public async Task<bool> ConfirmAppointmentAsync(int id)
    {
        SetAuthHeader();
        // Posts with no body; only the status code decides the result.
        var response = await _httpClient.PostAsync($"appointments/{id}/confirm", null);
        return response.IsSuccessStatusCode;
    }
    #endregion
    // Sessions
    #region Sessions

public async Task<List<Session>> SearchSessionsAsync(string query, int limit = 50)
    {
        SetAuthHeader();
        // Escapes the query like the client and appointment searches.
        var response = await _httpClient.GetAsync($"sessions/search?q={Uri.EscapeDataString(query)}&limit={limit}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Session>>(_jsonOptions) ?? new List<Session>();
        }
        return new List<Session>();
    }

    public async Task<List<Session>> GetSessionsByClientAsync(int clientId)
    {
        SetAuthHeader();
        // A failure status and a client with no sessions both give an empty list.
        var response = await _httpClient.GetAsync($"sessions?client_id={clientId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Session>>(_jsonOptions) ?? new List<Session>();
        }
        return new List<Session>();
    }

    public async Task<List<Session>> GetSessionsByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        SetAuthHeader();
        var startStr = WireDate.ToWireDate(startDate);
        var endStr = WireDate.ToWireDate(endDate);
        var response = await _httpClient.GetAsync($"sessions/by-date-range?start_date={startStr}&end_date={endStr}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Session>>(_jsonOptions) ?? new List<Session>();
        }
        return new List<Session>();
    }

    public async Task<Session?> GetSessionAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"sessions/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Session>(_jsonOptions);
        }
        return null;
    }

    public async Task<Session> CreateSessionAsync(Session session)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("sessions", session, _jsonOptions);
        // Throws on a non-success status; a null reply body returns the session object that was
        // sent.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Session>(_jsonOptions) ?? session;
    }

    public async Task<Session> UpdateSessionAsync(Session session)
    {
        SetAuthHeader();
        // The route id is taken from session.Id, and the whole session is sent as the body.
        var response = await _httpClient.PutAsJsonAsync($"sessions/{session.Id}", session, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Session>(_jsonOptions) ?? session;
    }

    public async Task<bool> DeleteSessionAsync(int id)
    {
        SetAuthHeader();
        // false for any non-success status; transport errors propagate.
        var response = await _httpClient.DeleteAsync($"sessions/{id}");
        return response.IsSuccessStatusCode;
    }
    #endregion
}
