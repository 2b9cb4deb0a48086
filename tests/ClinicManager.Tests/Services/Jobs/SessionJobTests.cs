using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Job 6: sessions through SessionService, SessionExtraChargeService and RefundService as
/// SessionViewModel and SessionCancellationDialog call them; the debt is the one PaymentService
/// gives the debtor list.</summary>
public sealed class SessionJobTests
{
    [Fact]
    public async Task Recorded_sessions_are_numbered_and_the_completed_one_is_owed_with_its_extra_charge()
    {
        using var host = new ServiceHost();
        using var app = JobSeed.SignInServices();
        await JobSeed.SignInAdminAsync(app);
        await app.GetRequiredService<IClinicService>().SaveClinicAsync(new Clinic { Name = "کلینیک آرامش" });
        var sessions = app.GetRequiredService<ISessionService>();
        var client = await JobSeed.ClientAsync(app);
        var therapist = await JobSeed.TherapistAsync(app);

        var done = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today, Fee = 500_000, Status = "completed"
        });
        var next = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today.AddDays(7), Fee = 500_000
        });
        var extras = app.GetRequiredService<SessionExtraChargeService>();
        await extras.SaveAsync(done.Id, "آزمون هوش", 50_000);
        await Assert.ThrowsAsync<InvalidOperationException>(() => extras.SaveAsync(next.Id, "آزمون هوش", 50_000));

        Assert.Equal((1, 2), (done.SessionNumber, next.SessionNumber));
        Assert.Equal(2, (await sessions.GetByClientAsync(client.Id)).Count);
        Assert.Equal(550_000m, await app.GetRequiredService<IPaymentService>().GetClientDebtAsync(client.Id));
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
        var client = await JobSeed.ClientAsync(host.Provider);
        var therapist = await JobSeed.TherapistAsync(host.Provider);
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
