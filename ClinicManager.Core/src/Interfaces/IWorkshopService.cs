using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Interface for workshop (kargah) management service.
/// </summary>
public interface IWorkshopService
{
    #region Categories

    /// <summary>
    /// Gets all workshop categories.
    /// </summary>
    Task<List<WorkshopCategory>> GetAllCategoriesAsync();

    /// <summary>
    /// Creates a new category.
    /// </summary>
    Task<WorkshopCategory> CreateCategoryAsync(WorkshopCategory category);

    /// <summary>
    /// Updates a category.
    /// </summary>
    Task<WorkshopCategory> UpdateCategoryAsync(WorkshopCategory category);

    /// <summary>
    /// Deletes a category.
    /// </summary>
    Task<bool> DeleteCategoryAsync(int categoryId);

    #endregion

    #region Workshops

    /// <summary>
    /// Gets all workshops.
    /// </summary>
    Task<List<Workshop>> GetAllWorkshopsAsync();

    /// <summary>
    /// Searches workshops.
    /// </summary>
    Task<List<Workshop>> SearchWorkshopsAsync(string query);

    /// <summary>
    /// Gets workshops by status.
    /// </summary>
    Task<List<Workshop>> GetWorkshopsByStatusAsync(WorkshopStatus status);

    /// <summary>
    /// Gets workshop by ID.
    /// </summary>
    Task<Workshop?> GetWorkshopByIdAsync(int id);

    /// <summary>
    /// Gets workshop by ID with full details including sessions and participants.
    /// </summary>
    Task<Workshop?> GetWorkshopWithDetailsAsync(int id);

    /// <summary>
    /// Finds this machine's current id for a workshop identified by a possibly stale id
    /// and its local identity. Returns null when this machine holds no such workshop.
    /// </summary>
    Task<int?> ResolveWorkshopIdAsync(int staleId, Guid localId);

    /// <summary>
    /// Creates a new workshop.
    /// </summary>
    Task<Workshop> CreateWorkshopAsync(Workshop workshop);

    /// <summary>
    /// Updates a workshop.
    /// </summary>
    Task<Workshop> UpdateWorkshopAsync(Workshop workshop);

    /// <summary>
    /// Deletes a workshop.
    /// </summary>
    Task<bool> DeleteWorkshopAsync(int id);

    /// <summary>
    /// Gets workshop statistics.
    /// </summary>
    Task<WorkshopStats> GetWorkshopStatsAsync();

    #endregion

    #region Sessions

    /// <summary>
    /// Gets sessions for a workshop.
    /// </summary>
    Task<List<WorkshopSession>> GetSessionsByWorkshopAsync(int workshopId);

    /// <summary>
    /// Creates a session.
    /// </summary>
    Task<WorkshopSession> CreateSessionAsync(WorkshopSession session);

    /// <summary>
    /// Updates a session.
    /// </summary>
    Task<WorkshopSession> UpdateSessionAsync(WorkshopSession session);

    /// <summary>
    /// Deletes a session.
    /// </summary>
    Task<bool> DeleteSessionAsync(int sessionId);

    /// <summary>
    /// Generates sessions automatically based on schedule.
    /// </summary>
    Task<List<WorkshopSession>> AutoGenerateSessionsAsync(int workshopId, DateTime startDate,
        int count, TimeSpan startTime, TimeSpan endTime, DayOfWeek[] days);

    #endregion

    #region Participants

    /// <summary>
    /// Gets participants for a workshop.
    /// </summary>
    Task<List<WorkshopParticipant>> GetParticipantsByWorkshopAsync(int workshopId);

    /// <summary>
    /// Searches the participant directory for attendee autofill, excluding the given workshop.
    /// </summary>
    Task<List<WorkshopParticipant>> SearchParticipantDirectoryAsync(string query, int excludeWorkshopId);

    /// <summary>
    /// Registers a participant.
    /// </summary>
    Task<WorkshopParticipant> RegisterParticipantAsync(WorkshopParticipant participant);

    /// <summary>
    /// Updates a participant.
    /// </summary>
    Task<WorkshopParticipant> UpdateParticipantAsync(WorkshopParticipant participant);

    /// <summary>
    /// Removes a participant.
    /// </summary>
    Task<bool> RemoveParticipantAsync(int participantId);

    /// <summary>
    /// Updates payment status and amount paid.
    /// </summary>
    Task<WorkshopParticipant> UpdatePaymentStatusAsync(int participantId, ParticipantPaymentStatus status,
        decimal amountPaid, int? expectedVersion = null);

    /// <summary>
    /// Issues a certificate for a participant.
    /// </summary>
    Task<WorkshopParticipant> IssueCertificateAsync(int participantId);

    /// <summary>
    /// Updates certificate number and date manually.
    /// </summary>
    Task<WorkshopParticipant> UpdateCertificateDetailsAsync(int participantId, string certificateNumber,
        DateTime certificateDate);

    /// <summary>
    /// Revokes a previously issued certificate.
    /// </summary>
    Task<WorkshopParticipant> RevokeCertificateAsync(int participantId);

    /// <summary>
    /// Calculates the attendance rate for a participant across the workshop sessions.
    /// </summary>
    Task<double> GetParticipantAttendanceRateAsync(int participantId);

    #endregion

    #region Attendance

    /// <summary>
    /// Gets attendance for a session.
    /// </summary>
    Task<List<WorkshopAttendance>> GetAttendanceBySessionAsync(int sessionId);

    /// <summary>
    /// Records attendance.
    /// </summary>
    Task<WorkshopAttendance> RecordAttendanceAsync(WorkshopAttendance attendance);

    /// <summary>
    /// Records attendance for multiple participants.
    /// </summary>
    Task BulkRecordAttendanceAsync(int sessionId, List<WorkshopAttendance> attendances);

    /// <summary>
    /// Gets attendance for a participant.
    /// </summary>
    Task<List<WorkshopAttendance>> GetAttendanceByParticipantAsync(int participantId);

    #endregion
}
