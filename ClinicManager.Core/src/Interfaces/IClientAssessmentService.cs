/*
 * Declares get, save and delete for a client's assessment. The getter can return null when no
 * assessment is found.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClientAssessmentService
{
    Task<ClientAssessment?> GetByClientAsync(int clientId);

    Task<ClientAssessment> SaveAsync(ClientAssessment assessment);

    Task DeleteAsync(ClientAssessment assessment);
}
