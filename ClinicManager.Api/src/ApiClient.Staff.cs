/*
 * Wraps staff, attendance, leave, salary, document, user and session-package operations as REST
 * calls on the shared _httpClient, and reads the JSON replies with _jsonOptions. Every method
 * calls SetAuthHeader before its request, so the header is set again on each call. All paths are
 * relative, so they resolve against the client's base address. Optional filters become query
 * parameters only when a value is supplied. On a non-success status, some methods throw (create,
 * update and the two plain staff listings call EnsureSuccessStatusCode); the rest return an empty
 * list, null, a new stats object or false.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

public partial class ApiClient
{
    #region Staff

    /// <summary>
    /// The query holds only the filters that are set. For example, clinicId 3 with isActive false
    /// gives staff?clinic_id=3&amp;is_active=false, and no filters gives plain staff. Unlike most
    /// list methods here, a non-success status throws HttpRequestException instead of returning an
    /// empty list.
    /// </summary>
    public async Task<List<Staff>> GetStaffAsync(int? clinicId = null, string? role = null, bool? isActive = null)
    {
        SetAuthHeader();
        var queryParams = new List<string>();
        if (clinicId.HasValue) queryParams.Add($"clinic_id={clinicId}");
        if (!string.IsNullOrEmpty(role)) queryParams.Add($"role={role}");
        // bool.ToString gives True or False, so ToLower is needed to send true or false.
        if (isActive.HasValue) queryParams.Add($"is_active={isActive.Value.ToString().ToLower()}");
        // The ? is added only when at least one parameter exists, and parameters are joined with
        // &, so the URL never ends with a dangling ? or &.
        var url = $"staff{(queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "")}";
        var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list, so a successful call never hands back null.
        return await response.Content.ReadFromJsonAsync<List<Staff>>(_jsonOptions) ?? new List<Staff>();
    }

    /// <summary>
    /// Filters by clinic through the staff/active endpoint. Like GetStaffAsync, it throws on a
    /// non-success status rather than returning an empty list.
    /// </summary>
    public async Task<List<Staff>> GetActiveStaffAsync(int clinicId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"staff/active?clinic_id={clinicId}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<Staff>>(_jsonOptions) ?? new List<Staff>();
    }

    public async Task<Staff?> GetStaffByIdAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"staff/{id}");
        // Any non-success status, not only not-found, gives null, so callers cannot tell a missing
        // record from a server or auth error.
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Staff>(_jsonOptions);
        }
        return null;
    }

    public async Task<List<Staff>> SearchStaffAsync(string query)
    {
        SetAuthHeader();
        // EscapeDataString keeps spaces, & and = inside the term from splitting the query: a b&c
        // is sent as a%20b%26c. A failed request returns an empty list instead of throwing.
        var response = await _httpClient.GetAsync($"staff/search?q={Uri.EscapeDataString(query)}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<Staff>>(_jsonOptions) ?? new List<Staff>();
        }
        return new List<Staff>();
    }

    public async Task<Staff> CreateStaffAsync(Staff staff)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("staff", staff, _jsonOptions);
        response.EnsureSuccessStatusCode();
        // If the reply body is JSON null, the staff object passed in is returned unchanged, so it
        // lacks anything the server would have filled in.
        return await response.Content.ReadFromJsonAsync<Staff>(_jsonOptions) ?? staff;
    }

    public async Task<Staff> UpdateStaffAsync(Staff staff)
    {
        SetAuthHeader();
        // The target record is taken from staff.Id, so the object must already carry the id of an
        // existing record.
        var response = await _httpClient.PutAsJsonAsync($"staff/{staff.Id}", staff, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Staff>(_jsonOptions) ?? staff;
    }

    public async Task<bool> DeleteStaffAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"staff/{id}");
        // Failure is reported as false instead of an exception, so callers must check the result.
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> SetStaffActiveAsync(int id, bool isActive)
    {
        SetAuthHeader();
        // The new state goes in a JSON body field named is_active, not in the path, and the
        // outcome is only a success flag.
        var response = await _httpClient.PostAsJsonAsync($"staff/{id}/active", new { is_active = isActive }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<Staff?> GetStaffByNationalIdAsync(string nationalId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"staff/by-national-id/{nationalId}");
        // As with GetStaffByIdAsync, every non-success status maps to null.
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Staff>(_jsonOptions);
        }
        return null;
    }

    public async Task<StaffStats> GetStaffStatsAsync(int clinicId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"staff/stats?clinic_id={clinicId}");
        if (response.IsSuccessStatusCode)
        {
            // Stats are never null. A failed request and a null body both yield a fresh
            // StaffStats, which callers cannot tell apart from a successful reply that carries
            // default values.
            return await response.Content.ReadFromJsonAsync<StaffStats>(_jsonOptions) ?? new StaffStats();
        }
        return new StaffStats();
    }

    #endregion

    #region Staff Attendance

    public async Task<List<StaffAttendance>> GetStaffAttendanceAsync(int staffId, DateTime? fromDate = null, DateTime? toDate = null)
    {
        SetAuthHeader();
        var queryParams = new List<string>();
        // Each date bound is formatted by WireDate.ToWireDate and sent only when given, so either
        // end of the range can stay open. Passing only fromDate produces
        // staff/{id}/attendance?from_date=… with no to_date.
        if (fromDate.HasValue) queryParams.Add($"from_date={WireDate.ToWireDate(fromDate.Value)}");
        if (toDate.HasValue) queryParams.Add($"to_date={WireDate.ToWireDate(toDate.Value)}");
        var url = $"staff/{staffId}/attendance{(queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "")}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            // A failed request and a null body both give an empty list, so no attendance and an
            // error look alike.
            return await response.Content.ReadFromJsonAsync<List<StaffAttendance>>(_jsonOptions) ?? new List<StaffAttendance>();
        }
        return new List<StaffAttendance>();
    }

    public async Task<StaffAttendance?> GetStaffAttendanceTodayAsync(int staffId)
    {
        SetAuthHeader();
        // Null covers both no record for today and a failed request.
        var response = await _httpClient.GetAsync($"staff/{staffId}/attendance/today");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<StaffAttendance>(_jsonOptions);
        }
        return null;
    }

    public async Task<StaffAttendance> CreateStaffAttendanceAsync(StaffAttendance attendance)
    {
        SetAuthHeader();
        // A new record is posted under its owner's path via attendance.StaffId, while update and
        // delete address the record by its own Id. So new records need StaffId set, and existing
        // ones need Id.
        var response = await _httpClient.PostAsJsonAsync($"staff/{attendance.StaffId}/attendance", attendance, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffAttendance>(_jsonOptions) ?? attendance;
    }

    public async Task<StaffAttendance> UpdateStaffAttendanceAsync(StaffAttendance attendance)
    {
        SetAuthHeader();
        var response = await _httpClient.PutAsJsonAsync($"staff/attendance/{attendance.Id}", attendance, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffAttendance>(_jsonOptions) ?? attendance;
    }

    public async Task<bool> DeleteStaffAttendanceAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"staff/attendance/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<StaffAttendanceStats> GetStaffAttendanceStatsAsync(int staffId, int year, int month)
    {
        SetAuthHeader();
        // Year and month are passed as plain integers with no range check. A failed request
        // returns a default StaffAttendanceStats instead of throwing.
        var response = await _httpClient.GetAsync($"staff/{staffId}/attendance/stats?year={year}&month={month}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<StaffAttendanceStats>(_jsonOptions) ?? new StaffAttendanceStats();
        }
        return new StaffAttendanceStats();
    }

    #endregion

    #region Staff Leaves

    public async Task<List<StaffLeave>> GetStaffLeavesAsync(int staffId, string? status = null)
    {
        SetAuthHeader();
        var url = $"staff/{staffId}/leaves";
        // With only one optional filter, the ? is appended directly rather than built through a
        // parameter list.
        if (!string.IsNullOrEmpty(status)) url += $"?status={status}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<StaffLeave>>(_jsonOptions) ?? new List<StaffLeave>();
        }
        return new List<StaffLeave>();
    }

    public async Task<List<StaffLeave>> GetPendingLeavesAsync(int clinicId)
    {
        SetAuthHeader();
        // Pending leaves are fetched for a whole clinic, not one staff member. A failure gives an
        // empty list.
        var response = await _httpClient.GetAsync($"staff/leaves/pending?clinic_id={clinicId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<StaffLeave>>(_jsonOptions) ?? new List<StaffLeave>();
        }
        return new List<StaffLeave>();
    }

    public async Task<StaffLeave> CreateStaffLeaveAsync(StaffLeave leave)
    {
        SetAuthHeader();
        // Leaves are created under the owning staff member's path via StaffId, while
        // UpdateStaffLeaveAsync addresses the leave by its own Id.
        var response = await _httpClient.PostAsJsonAsync($"staff/{leave.StaffId}/leaves", leave, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffLeave>(_jsonOptions) ?? leave;
    }

    public async Task<StaffLeave> UpdateStaffLeaveAsync(StaffLeave leave)
    {
        SetAuthHeader();
        var response = await _httpClient.PutAsJsonAsync($"staff/leaves/{leave.Id}", leave, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffLeave>(_jsonOptions) ?? leave;
    }

    public async Task<bool> ApproveLeaveAsync(int leaveId, int approvedById)
    {
        SetAuthHeader();
        // The approver goes in the body as approved_by_id. RejectLeaveAsync uses the same field
        // name for the person who rejects.
        var response = await _httpClient.PostAsJsonAsync($"staff/leaves/{leaveId}/approve", new { approved_by_id = approvedById }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> RejectLeaveAsync(int leaveId, int approvedById, string? note = null)
    {
        SetAuthHeader();
        // The anonymous member takes its name from the parameter, so the rejection reason is sent
        // under the field name note.
        var response = await _httpClient.PostAsJsonAsync($"staff/leaves/{leaveId}/reject", new { approved_by_id = approvedById, note }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    #endregion

    #region Staff Salaries

    public async Task<List<StaffSalary>> GetStaffSalariesAsync(int staffId, int? year = null)
    {
        SetAuthHeader();
        var url = $"staff/{staffId}/salaries";
        // When year is omitted, no query is added and the endpoint is asked for every salary row
        // of that staff member.
        if (year.HasValue) url += $"?year={year}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<StaffSalary>>(_jsonOptions) ?? new List<StaffSalary>();
        }
        return new List<StaffSalary>();
    }

    public async Task<StaffSalary?> GetStaffSalaryAsync(int staffId, int year, int month)
    {
        SetAuthHeader();
        // Year and month are path segments that pick a single monthly record. Any non-success
        // status, including not found, gives null.
        var response = await _httpClient.GetAsync($"staff/{staffId}/salaries/{year}/{month}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<StaffSalary>(_jsonOptions);
        }
        return null;
    }

    public async Task<StaffSalary> CreateStaffSalaryAsync(StaffSalary salary)
    {
        SetAuthHeader();
        // Like the other creates, the salary is posted under its owner via StaffId, and the input
        // object is returned if the reply body is null.
        var response = await _httpClient.PostAsJsonAsync($"staff/{salary.StaffId}/salaries", salary, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffSalary>(_jsonOptions) ?? salary;
    }

    public async Task<StaffSalary> UpdateStaffSalaryAsync(StaffSalary salary)
    {
        SetAuthHeader();
        // Updates address the salary by its own Id, not by staff, year and month.
        var response = await _httpClient.PutAsJsonAsync($"staff/salaries/{salary.Id}", salary, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffSalary>(_jsonOptions) ?? salary;
    }

    public async Task<bool> PaySalaryAsync(int salaryId, string? paymentMethod = null, string? referenceNumber = null)
    {
        SetAuthHeader();
        // Both payment details are optional and go into the body as payment_method and
        // reference_number. The result is only a success flag.
        var response = await _httpClient.PostAsJsonAsync($"staff/salaries/{salaryId}/pay", new
        {
            payment_method = paymentMethod,
            reference_number = referenceNumber
        }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    #endregion

    #region Staff Documents

    public async Task<List<StaffDocument>> GetStaffDocumentsAsync(int staffId, string? fileType = null)
    {
        SetAuthHeader();
        var url = $"staff/{staffId}/documents";
        // file_type is added only for a non-empty fileType, so an empty string behaves like no
        // filter.
        if (!string.IsNullOrEmpty(fileType)) url += $"?file_type={fileType}";
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<StaffDocument>>(_jsonOptions) ?? new List<StaffDocument>();
        }
        return new List<StaffDocument>();
    }

    public async Task<StaffDocument> CreateStaffDocumentAsync(StaffDocument document)
    {
        SetAuthHeader();
        // The document is posted under its owner's path via StaffId. Deletion uses only the
        // document's own id.
        var response = await _httpClient.PostAsJsonAsync($"staff/{document.StaffId}/documents", document, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffDocument>(_jsonOptions) ?? document;
    }

    public async Task<bool> DeleteStaffDocumentAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"staff/documents/{id}");
        return response.IsSuccessStatusCode;
    }

    #endregion

    #region Users

    /// <summary>
    /// The query is built the same way as in GetStaffAsync. Here, though, a failed request returns
    /// an empty list instead of throwing, so an auth failure looks like having no users.
    /// </summary>
    public async Task<List<User>> GetUsersAsync(int? clinicId = null, string? role = null, bool? isActive = null)
    {
        SetAuthHeader();
        var queryParams = new List<string>();
        if (clinicId.HasValue) queryParams.Add($"clinic_id={clinicId}");
        if (!string.IsNullOrEmpty(role)) queryParams.Add($"role={role}");
        if (isActive.HasValue) queryParams.Add($"is_active={isActive.Value.ToString().ToLower()}");
        var url = $"users{(queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "")}";
        
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<User>>(_jsonOptions) ?? new List<User>();
        }
        return new List<User>();
    }

    public async Task<User?> GetUserByIdAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"users/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<User>(_jsonOptions);
        }
        return null;
    }

    public async Task<User?> GetUserByUsernameAsync(string username)
    {
        SetAuthHeader();
        // The username is escaped because it forms a path segment. Without escaping, a name
        // containing / or ? would change the route or start a query.
        var response = await _httpClient.GetAsync($"users/by-username/{Uri.EscapeDataString(username)}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<User>(_jsonOptions);
        }
        return null;
    }

    public async Task<User> CreateUserAsync(User user, string password)
    {
        SetAuthHeader();
        // The body is built field by field instead of serializing User. This lets the password
        // travel beside the user data without being a User property. Only these eight fields are
        // sent; Id and any other User members are not.
        var data = new
        {
            username = user.Username,
            password = password,
            first_name = user.FirstName,
            last_name = user.LastName,
            mobile = user.Mobile,
            email = user.Email,
            role = user.Role,
            is_active = user.IsActive
        };
        var response = await _httpClient.PostAsJsonAsync("users", data, _jsonOptions);
        response.EnsureSuccessStatusCode();
        // If the reply body is JSON null, the input user is returned as is.
        return await response.Content.ReadFromJsonAsync<User>(_jsonOptions) ?? user;
    }

    public async Task<User> UpdateUserAsync(User user)
    {
        SetAuthHeader();
        // The body carries no username or password, so this call cannot change them. Passwords go
        // through ResetUserPasswordAsync or ChangeOwnPasswordAsync.
        var data = new
        {
            first_name = user.FirstName,
            last_name = user.LastName,
            mobile = user.Mobile,
            email = user.Email,
            role = user.Role,
            is_active = user.IsActive
        };
        // The target is taken from user.Id, which therefore must identify an existing user.
        var response = await _httpClient.PutAsJsonAsync($"users/{user.Id}", data, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<User>(_jsonOptions) ?? user;
    }

    public async Task<bool> DeleteUserAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"users/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ActivateUserAsync(int id)
    {
        SetAuthHeader();
        // With null content the POST has no body; the path alone selects the action.
        // DeactivateUserAsync follows the same pattern.
        var response = await _httpClient.PostAsync($"users/{id}/activate", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeactivateUserAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync($"users/{id}/deactivate", null);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ResetUserPasswordAsync(int id, string newPassword)
    {
        SetAuthHeader();
        // Sets a new password for the user with this id and sends no current password.
        // ChangeOwnPasswordAsync, by contrast, names no user id and must supply the current
        // password.
        var response = await _httpClient.PostAsJsonAsync($"users/{id}/reset-password", new { new_password = newPassword }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ChangeOwnPasswordAsync(string currentPassword, string newPassword)
    {
        SetAuthHeader();
        // No user id is in the path, so the target account comes from the request's auth header. A
        // wrong current password shows up only as false.
        var response = await _httpClient.PostAsJsonAsync("auth/change-password", new
        {
            current_password = currentPassword,
            new_password = newPassword
        }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    #endregion

    #region Session Packages

    public async Task<List<SessionPackage>> GetSessionPackagesAsync(int? clientId = null, string? status = null)
    {
        SetAuthHeader();
        var queryParams = new List<string>();
        if (clientId.HasValue) queryParams.Add($"client_id={clientId}");
        if (!string.IsNullOrEmpty(status)) queryParams.Add($"status={status}");
        // Query building follows the same rule as the other lists: client_id and status appear
        // only when given, joined with &, behind a single ?.
        var url = $"session-packages{(queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "")}";
        
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<List<SessionPackage>>(_jsonOptions) ?? new List<SessionPackage>();
        }
        return new List<SessionPackage>();
    }

    public async Task<SessionPackage?> GetSessionPackageAsync(int id)
    {
        SetAuthHeader();
        // Any non-success status gives null, as with the other single-item lookups.
        var response = await _httpClient.GetAsync($"session-packages/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<SessionPackage>(_jsonOptions);
        }
        return null;
    }

    public async Task<SessionPackage> CreateSessionPackageAsync(SessionPackage package)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("session-packages", package, _jsonOptions);
        response.EnsureSuccessStatusCode();
        // If the reply body is null, the package passed in is returned unchanged.
        return await response.Content.ReadFromJsonAsync<SessionPackage>(_jsonOptions) ?? package;
    }

    public async Task<SessionPackage> UpdateSessionPackageAsync(SessionPackage package)
    {
        SetAuthHeader();
        // The target is taken from package.Id, so the package must already exist on the server.
        var response = await _httpClient.PutAsJsonAsync($"session-packages/{package.Id}", package, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SessionPackage>(_jsonOptions) ?? package;
    }

    public async Task<bool> DeleteSessionPackageAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"session-packages/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> UseSessionFromPackageAsync(int packageId, int sessionId)
    {
        SetAuthHeader();
        // Only the two ids are sent, as session_id in the body and the package in the path. Any
        // effect on the package is left to the server, and the caller gets a success flag only.
        var response = await _httpClient.PostAsJsonAsync($"session-packages/{packageId}/use-session", new { session_id = sessionId }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> AddPaymentToPackageAsync(int packageId, int paymentId, decimal amount)
    {
        SetAuthHeader();
        // amount is sent next to payment_id without any check here, so zero or negative values
        // reach the server as given.
        var response = await _httpClient.PostAsJsonAsync($"session-packages/{packageId}/add-payment", new { payment_id = paymentId, amount }, _jsonOptions);
        return response.IsSuccessStatusCode;
    }

    public async Task<SessionPackageStats> GetSessionPackageStatsAsync(int clinicId)
    {
        SetAuthHeader();
        // A failure or a null body both give a fresh SessionPackageStats rather than null or an
        // exception.
        var response = await _httpClient.GetAsync($"session-packages/stats?clinic_id={clinicId}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<SessionPackageStats>(_jsonOptions) ?? new SessionPackageStats();
        }
        return new SessionPackageStats();
    }

    #endregion
}
