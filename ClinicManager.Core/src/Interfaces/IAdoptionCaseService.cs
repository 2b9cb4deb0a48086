/*
 * Declares async operations for adoption cases: listing a client's cases by client id, and saving
 * or deleting a single case.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IAdoptionCaseService
{
    Task<IReadOnlyList<AdoptionCase>> GetByClientAsync(int clientId);
    Task<AdoptionCase> SaveAsync(AdoptionCase adoptionCase);
    Task DeleteAsync(AdoptionCase adoptionCase);
}
