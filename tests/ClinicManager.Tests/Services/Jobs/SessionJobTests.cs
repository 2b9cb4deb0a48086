using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Sessions through SessionService, SessionExtraChargeService and RefundService as
/// SessionViewModel and SessionCancellationDialog call them; the debt is the one PaymentService
/// gives the debtor list.</summary>
public sealed class SessionJobTests
{
    [Fact]
    public async Task Recorded_sessions_are_numbered_and_the_completed_one_is_owed_with_its_extra_charge()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        await JobSeed.ClinicAsync(host);
        var sessions = host.Get<ISessionService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);

        // A booking cancelled before it was held is recorded as AppointmentDetailDialog records it, with no number.
        var missed = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today.AddDays(-7), Fee = 500_000, Status = "cancelled", SessionNumber = 0
        });
        var done = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today, Fee = 500_000, Status = "completed"
        });
        var next = await sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today.AddDays(7), Fee = 500_000
        });
        var extras = host.Get<SessionExtraChargeService>();
        await extras.SaveAsync(done.Id, "آزمون هوش", 50_000);
        await Assert.ThrowsAsync<InvalidOperationException>(() => extras.SaveAsync(next.Id, "آزمون هوش", 50_000));

        Assert.Equal((0, 1, 2), (missed.SessionNumber, done.SessionNumber, next.SessionNumber));
        // A completion takes its number from the sessions that hold one.
        Assert.Equal((2, 3), (await sessions.GetClientSessionCountAsync(client.Id), (await sessions.GetByClientAsync(client.Id)).Count));
        // The session's detail and the day's list carry its extra charge.
        Assert.Equal((50_000m, 50_000m), ((await sessions.GetByIdAsync(done.Id))!.ExtraTotal,
            (await sessions.GetByDateRangeAsync(DateTime.Today, DateTime.Today)).Single().ExtraTotal));
        Assert.Equal(550_000m, await host.Get<IPaymentService>().GetClientDebtAsync(client.Id));
        await Assert.ThrowsAsync<ArgumentException>(() => sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = DateTime.Today, Fee = -1
        }));
    }

    [Fact]
    public async Task Cancelling_with_the_default_policy_refunds_an_early_cancellation_in_full_and_a_late_one_not_at_all()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var sessions = host.Get<ISessionService>();
        var refunds = host.Get<IRefundService>();
        var payments = host.Get<IPaymentService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var policy = await host.Get<ICancellationPolicyService>().GetDefaultAsync();
        Assert.Equal(24, policy!.FreeHoursBeforeSession);

        async Task<Refund?> Cancel(DateTime day, int? appointmentId = null, decimal paidAhead = 0, TimeSpan? start = null)
        {
            var session = await sessions.CreateAsync(new Session
            {
                ClientId = client.Id, TherapistId = therapist.Id, SessionDate = day, StartTime = start, Fee = 400_000, AppointmentId = appointmentId
            });
            if (paidAhead > 0)
                await payments.CreateAsync(new Payment
                {
                    ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = paidAhead,
                    PaymentType = "session", PaymentMethod = "card", Status = "completed", PaymentDate = DateTime.Now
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
        var early = await Cancel(DateTime.Today.AddDays(3), appointment.Id, paidAhead: 400_000);
        // Tomorrow at 23:00 is more than a day ahead though its date is not: the part paid ahead comes back, and no more.
        var evening = await Cancel(ClinicClock.Now.AddHours(1).Date.AddDays(1), paidAhead: 150_000, start: TimeSpan.FromHours(23));
        var late = await Cancel(DateTime.Today);

        // The early refund is paid out at once against the session's receipt.
        Assert.Equal((400_000m, 0m, "completed"), (early!.RefundAmount, early.PenaltyAmount, early.Status));
        Assert.Equal("refunded", (await payments.GetByIdAsync(early.PaymentId!.Value))!.Status);
        Assert.Equal(150_000m, evening!.RefundAmount);
        // Nothing was paid for the late one, so no refund is written.
        Assert.Null(late);
        Assert.Equal("cancelled", (await host.Get<IAppointmentService>().GetByIdAsync(appointment.Id))!.Status);
        Assert.Equal(3, (await sessions.GetByClientAsync(client.Id)).Count(s => s.Status == "cancelled"));
    }
}
