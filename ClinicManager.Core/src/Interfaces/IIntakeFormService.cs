/*
 * Declares fetching, sending, resending and revoking client intake forms. Fetch and send take the
 * client, while resend and revoke take the form id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IIntakeFormService
{
    Task<IntakeFetchResult> GetForClientAsync(Client client);

    Task<IntakeOperationResult> SendAsync(Client client);

    Task<IntakeOperationResult> ResendAsync(int intakeFormId);

    Task<IntakeOperationResult> RevokeAsync(int intakeFormId);
}
