using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Job 14: workshops, as WorkshopsView, WorkshopDetailDialog, the participant form, attendance and certificate views drive them.</summary>
public class WorkshopJobTests
{
    [Fact]
    public async Task Participant_registered_up_to_capacity_pays_attends_and_gets_a_numbered_certificate()
    {
        using var host = new ServiceHost();
        await FinanceJobData.SignInManagerAsync(host);
        var workshops = host.Get<IWorkshopService>();
        var workshop = await workshops.CreateWorkshopAsync(new Workshop
        {
            Title = "مهارت‌های فرزندپروری", StartDate = ClinicClock.Today, TotalSessions = 2, SessionDurationMinutes = 90,
            MaxParticipants = 1, Fee = 2_000_000m, Status = WorkshopStatus.Published
        });
        var sessions = await workshops.AutoGenerateSessionsAsync(workshop.Id, ClinicClock.Today, 2, new(16, 0, 0), new(17, 30, 0),
            [DayOfWeek.Saturday, DayOfWeek.Monday, DayOfWeek.Wednesday]);
        Assert.Equal(2, sessions.Count);

        var participant = await workshops.RegisterParticipantAsync(new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "نرگس موسوی", Phone = "09121112233" });
        await Assert.ThrowsAsync<ArgumentException>(() => workshops.RegisterParticipantAsync(
            new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "رضا نوری", Phone = "09124445566" }));

        var paid = await workshops.UpdatePaymentStatusAsync(participant.Id, ParticipantPaymentStatus.Partial, 1_200_000m, participant.Version);
        Assert.Equal((1_200_000m, 800_000m), (paid.AmountPaid, paid.Outstanding(workshop.Fee)));
        // A stale copy of the row is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            workshops.UpdatePaymentStatusAsync(participant.Id, ParticipantPaymentStatus.Paid, 2_000_000m, participant.Version));

        await workshops.BulkRecordAttendanceAsync(sessions[0].Id,
            [new WorkshopAttendance { WorkshopSessionId = sessions[0].Id, ParticipantId = participant.Id, AttendanceStatus = WorkshopAttendanceStatus.Present }]);
        await workshops.BulkRecordAttendanceAsync(sessions[1].Id,
            [new WorkshopAttendance { WorkshopSessionId = sessions[1].Id, ParticipantId = participant.Id, AttendanceStatus = WorkshopAttendanceStatus.Absent }]);
        Assert.Equal(50d, await workshops.GetParticipantAttendanceRateAsync(participant.Id));

        var certified = await workshops.IssueCertificateAsync(participant.Id);
        Assert.Equal($"WS-{new System.Globalization.PersianCalendar().GetYear(ClinicClock.Now)}-{workshop.Id:D4}-001", certified.CertificateNumber);
        await Assert.ThrowsAsync<InvalidOperationException>(() => workshops.IssueCertificateAsync(participant.Id));
    }
}
