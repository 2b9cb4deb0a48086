using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Therapist's internal session note.
/// </summary>
public interface ISessionNoteService
{
    /// <summary>Null if this session has no note yet.</summary>
    Task<SessionNote?> GetBySessionAsync(int sessionId);

    /// <summary>
    /// Creates or updates the session's note.
    /// </summary>
    Task<SessionNote> SaveAsync(SessionNote note);
}
