using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Job 6: sessions through SessionService as SessionViewModel and SessionCancellationDialog
/// call it; the debt is the one PaymentService gives the debtor list.</summary>
public sealed class SessionJobTests
{
    [Fact]
    public async Task Recorded_sessions_are_numbered_and_only_the_completed_one_is_owed()
    {
        using var host = new ServiceHost();
        var sessions = host.Get<ISessionService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);

        var done = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today, Fee = 500_000, Status = "completed"
        });
        var next = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today.AddDays(7), Fee = 500_000
        });

        Assert.Equal((1, 2), (done.SessionNumber, next.SessionNumber));
        Assert.Equal(2, (await sessions.GetByClientAsync(client.Id)).Count);
        Assert.Equal(500_000m, await host.Get<IPaymentService>().GetClientDebtAsync(client.Id));
        await Assert.ThrowsAsync<ArgumentException>(() => sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today, Fee = -1
        }));
    }

    [Fact]
    public async Task Cancelling_with_the_default_policy_refunds_an_early_cancellation_in_full_and_a_late_one_not_at_all()
    {
        using var host = new ServiceHost();
        var sessions = host.Get<ISessionService>();
        var refunds = host.Get<IRefundService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        var policy = await host.Get<ICancellationPolicyService>().GetDefaultAsync();
        Assert.Equal(24, policy!.FreeHoursBeforeSession);

        async Task<Refund> Cancel(DateTime day, int? appointmentId = null)
        {
            var session = await sessions.CreateAsync(new Session
            {
                ClientId = client.Id, TherapistId = therapist.Id, SessionDate = day, Fee = 400_000, AppointmentId = appointmentId
            });
            session.Status = "cancelled";
            session.CancellationReason = "بیماری";
            await sessions.UpdateAsync(session);
            return await refunds.CreateForSessionCancellationAsync(session, policy, "بیماری");
        }

        var appointment = await host.Get<IAppointmentService>().CreateAsync(new Appointment
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentDate = DateTime.Today.AddDays(3),
            StartTime = TimeSpan.FromHours(10), EndTime = TimeSpan.FromHours(11), DurationMinutes = 60
        });
        var early = await Cancel(DateTime.Today.AddDays(3), appointment.Id);
        var late = await Cancel(DateTime.Today);

        Assert.Equal((400_000m, 0m), (early.RefundAmount, early.PenaltyAmount));
        Assert.Equal((0m, 400_000m), (late.RefundAmount, late.PenaltyAmount));
        Assert.Equal("cancelled", (await host.Get<IAppointmentService>().GetByIdAsync(appointment.Id))!.Status);
        Assert.Equal(2, (await sessions.GetByClientAsync(client.Id)).Count(s => s.Status == "cancelled"));
    }
}
