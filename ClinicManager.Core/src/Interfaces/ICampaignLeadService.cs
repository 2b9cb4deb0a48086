/*
 * Declares campaign and landing-lead operations: listing campaigns, listing leads with an optional
 * workshop filter, and acting on a lead by id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface ICampaignLeadService
{
    Task<List<ServiceLandingCampaign>> GetCampaignsAsync();

    Task<List<LandingLead>> GetLeadsAsync(int? workshopId = null);

    Task<LandingLead> MarkContactedAsync(int leadId);

    /// <summary>
    /// The notes and reminder are nullable, so a follow-up can be saved with only a status.
    /// </summary>
    Task<LandingLead> SaveFollowUpAsync(int leadId, string status, string? todoNotes, DateTime? reminderAt);

    /// <summary>
    /// The allowOverCapacity flag is false unless the caller opts in.
    /// </summary>
    Task<WorkshopParticipant> ConvertToWorkshopParticipantAsync(int leadId, bool allowOverCapacity = false);

    Task<Client> EnsureClientAsync(int leadId);

    Task<LandingLead> MarkConvertedToAppointmentAsync(int leadId, int appointmentId);
}
