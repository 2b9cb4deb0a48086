using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for session management
/// </summary>
public interface ISessionService
{
    // Query methods
    Task<List<Session>> SearchAsync(string query, int limit = 50);
    Task<List<Session>> GetByClientAsync(int clientId);
    Task<List<Session>> GetTodayAsync();
    Task<List<Session>> GetByDateRangeAsync(DateTime startDate, DateTime endDate);
    /// <summary>
    /// Nullable: returns null when no session has this id.
    /// </summary>
    Task<Session?> GetByIdAsync(int id);
    
    /// <summary>
    /// Gets a session by its linked appointment ID.
    /// </summary>
    Task<Session?> GetByAppointmentIdAsync(int appointmentId);
    
    // CRUD operations
    Task<Session> CreateAsync(Session session);
    Task<Session> UpdateAsync(Session session);
    /// <summary>
    /// This overload passes no voidLinkedMoney choice; use the two-argument overload when linked
    /// money matters.
    /// </summary>
    Task<bool> DeleteAsync(int id);

    /// <summary>
    /// Deletes a session; <paramref name="voidLinkedMoney"/> controls how its linked money is handled.
    /// </summary>
    Task<bool> DeleteAsync(int id, bool voidLinkedMoney);

    /// <summary>Read-only preview of a session's linked money.</summary>
    Task<SessionLinkedMoney> GetLinkedMoneyAsync(int id);
    
    // Additional methods
    Task<List<Session>> GetByTherapistAsync(int therapistId, DateTime? date = null);
    /// <summary>
    /// A count only; use GetByClientAsync for the sessions themselves.
    /// </summary>
    Task<int> GetClientSessionCountAsync(int clientId);
    Task<Session?> GetLastSessionAsync(int clientId);
    /// <summary>
    /// The notes are optional; null completes the session without notes.
    /// </summary>
    Task<bool> CompleteAsync(int id, string? notes = null);
    Task<bool> CancelAsync(int id, string reason);
    
    // Overtime tracking
    Task<Session> StartSessionAsync(int sessionId);
    /// <summary>
    /// When actualEndTime is null, the end time is left to the implementation.
    /// </summary>
    Task<Session> EndSessionAsync(int sessionId, DateTime? actualEndTime = null);
    Task<OvertimeCalculation> CalculateOvertimeAsync(int sessionId);
    Task<List<Session>> GetOvertimeSessionsAsync(DateTime startDate, DateTime endDate);
    /// <summary>
    /// Same as GetOvertimeSessionsAsync, limited to one therapist.
    /// </summary>
    Task<List<Session>> GetTherapistOvertimeSessionsAsync(int therapistId, DateTime startDate, DateTime endDate);
    
    // Overtime settings
    Task<OvertimeSettings> GetOvertimeSettingsAsync();
    Task<OvertimeSettings> SaveOvertimeSettingsAsync(OvertimeSettings settings);
}
