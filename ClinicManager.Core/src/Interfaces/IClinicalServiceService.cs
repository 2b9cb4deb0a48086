/*
 * Declares listing clinical services, saving one from a ClinicalServiceInput, and switching a
 * service active or inactive by id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClinicalServiceService
{
    Task<List<ClinicalService>> GetAllAsync();

    Task<ClinicalService> SaveAsync(ClinicalServiceInput input);

    Task<ClinicalService> SetActiveAsync(int serviceId, bool isActive);
}
