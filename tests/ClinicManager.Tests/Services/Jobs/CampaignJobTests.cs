/*
 * Takes one workshop lead from a landing page through follow-up and conversion. The landing and
 * its lead are written straight into the database as if sync had brought them.
 * ICampaignLeadService then records a follow-up, turns the lead into a workshop participant and
 * finally into a client file. The workshop is filled to its capacity of one beforehand so the
 * over-capacity path runs. At the end the lead's change must show up as a queued sync operation.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Campaigns and landing leads, as CampaignsView and CampaignLeadActions drive them.</summary>
public class CampaignJobTests
{
    [Fact]
    public async Task Landing_lead_is_followed_up_then_converted_once_into_the_workshop_and_a_client_file()
    {
        using var host = new ServiceHost();
        await JobSeed.ClinicAsync(host);
        await JobSeed.SignInAdminAsync(host);
        var workshop = await host.Get<IWorkshopService>().CreateWorkshopAsync(new Workshop
        {
            Title = "مدیریت استرس", StartDate = ClinicClock.Today.AddDays(10), TotalSessions = 1, MaxParticipants = 1
        });
        // Takes the workshop's only seat, so converting the lead finds it full.
        await host.Get<IWorkshopService>().RegisterParticipantAsync(new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "پیشین", Phone = "09120000000" });
        int leadId;
        using (var db = host.Get<IDbContextFactory<ClinicDbContext>>().CreateDbContext())
        {
            // The landing page and its lead arrive from the clinic's server by sync.
            var clinicId = db.Clinics.Single().Id;
            var landing = new ServiceLanding { ClinicId = clinicId, WorkshopId = workshop.Id, Title = "کارگاه مدیریت استرس", LocalId = Guid.NewGuid(), SyncStatus = SyncStatus.Synced };
            db.ServiceLandings.Add(landing);
            // Saved first so landing.Id is set before the lead refers to it.
            db.SaveChanges();
            var lead = new LandingLead { ClinicId = clinicId, LandingId = landing.Id, Mobile = "۰۹۱۲۳۴۵۶۷۸۹", FullName = "سارا احمدی نیا", Status = "new", LocalId = Guid.NewGuid(), SyncStatus = SyncStatus.Synced };
            db.LandingLeads.Add(lead);
            db.SaveChanges();
            leadId = lead.Id;
        }
        var leads = host.Get<ICampaignLeadService>();

        // A follow-up may not set the status to converted; that status comes only from the
        // conversion calls below.
        await Assert.ThrowsAsync<ArgumentException>(() => leads.SaveFollowUpAsync(leadId, "converted", null, null));
        // The note must come back with its surrounding spaces trimmed.
        await leads.SaveFollowUpAsync(leadId, "in_progress", "  فردا تماس  ", ClinicClock.Today.AddDays(1));
        var followed = Assert.Single(await leads.GetLeadsAsync(workshop.Id));
        Assert.Equal(("in_progress", "فردا تماس"), (followed.Status, followed.StaffTodoNotes));

        // The workshop is full: the first try is refused, the confirmed one registers over capacity.
        await Assert.ThrowsAsync<WorkshopFullException>(() => leads.ConvertToWorkshopParticipantAsync(leadId));
        var participant = await leads.ConvertToWorkshopParticipantAsync(leadId, allowOverCapacity: true);
        Assert.Equal(("سارا احمدی نیا", ParticipantPaymentStatus.Pending), (participant.FullName, participant.PaymentStatus));
        // A second conversion of the same lead is refused, leaving two participants: the earlier
        // one and the lead.
        await Assert.ThrowsAsync<ArgumentException>(() => leads.ConvertToWorkshopParticipantAsync(leadId, allowOverCapacity: true));
        Assert.Equal(2, (await host.Get<IWorkshopService>().GetParticipantsByWorkshopAsync(workshop.Id)).Count);

        var client = await leads.EnsureClientAsync(leadId);
        // The full name is split at its first space: the first word becomes the first name and the
        // rest the last name.
        Assert.Equal(("سارا", "احمدی نیا"), (client.FirstName, client.LastName));
        // A second call returns the same client and creates no other.
        Assert.Equal(client.Id, (await leads.EnsureClientAsync(leadId)).Id);
        var converted = Assert.Single(await leads.GetLeadsAsync(workshop.Id));
        Assert.Equal(("converted", participant.Id, client.Id), (converted.Status, converted.ConvertedWorkshopParticipantId, converted.ClientId));
        // The lead arrived marked synced, so its change must be queued as an Update for sync.
        using (var db = host.Get<IDbContextFactory<ClinicDbContext>>().CreateDbContext())
            Assert.Contains(db.PendingOperations, op => op.EntityType == "LandingLead" && op.OperationType == OperationType.Update);
    }
}
