namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Reassigns a session to another client, starting from its appointment id.
/// </summary>
public interface ISessionClientReassignService
{
    /// <summary>
    /// Moves the session of the given appointment to <paramref name="newClientId"/>.
    /// </summary>
    Task<ReassignOutcome> ReassignAsync(int appointmentId, int newClientId);
}
