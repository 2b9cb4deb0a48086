/*
 * Drives the workshop service end to end through a ServiceHost. Each test signs in an admin,
 * creates a workshop and registers participants, then works payments, attendance, certificates or
 * installments while asserting on what the service returns. The first test covers capacity,
 * version-checked payment updates, the attendance rate and the certificate number format. The
 * second checks that removing a participant who holds a certificate does not let a later
 * certificate repeat a number still in use. The third passes a scripted clinic server into the
 * host, so server-kept installment plans and receipts show on the participant and block direct
 * payment updates.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Workshops, as WorkshopsView, WorkshopDetailDialog, the participant form, attendance and certificate views drive them.</summary>
public class WorkshopJobTests
{
    [Fact]
    public async Task Participant_registered_up_to_capacity_pays_attends_and_gets_a_numbered_certificate()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var workshops = host.Get<IWorkshopService>();
        // MaxParticipants is 1, so the second registration below must fail. The 2,000,000 fee is
        // the base the outstanding amount is measured against after the partial payment.
        var workshop = await workshops.CreateWorkshopAsync(new Workshop
        {
            Title = "مهارت‌های فرزندپروری", StartDate = ClinicClock.Today, TotalSessions = 2, SessionDurationMinutes = 90,
            MaxParticipants = 1, Fee = 2_000_000m, Status = WorkshopStatus.Published
        });
        // Two sessions are asked for, from today, on Saturday, Monday and Wednesday at
        // 16:00–17:30. The count check shows that the count argument, not the three listed
        // weekdays, sets how many sessions come back.
        var sessions = await workshops.AutoGenerateSessionsAsync(workshop.Id, ClinicClock.Today, 2, new(16, 0, 0), new(17, 30, 0),
            [DayOfWeek.Saturday, DayOfWeek.Monday, DayOfWeek.Wednesday]);
        Assert.Equal(2, sessions.Count);

        var participant = await workshops.RegisterParticipantAsync(new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "نرگس موسوی", Phone = "09121112233" });
        // The single seat is already taken, so a second registrant is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => workshops.RegisterParticipantAsync(
            new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "رضا نوری", Phone = "09124445566" }));

        // The participant's Version is passed as the concurrency token. Paying 1,200,000 of a
        // 2,000,000 fee leaves 2,000,000 − 1,200,000 = 800,000, which Outstanding computes from
        // the workshop fee.
        var paid = await workshops.UpdatePaymentStatusAsync(participant.Id, ParticipantPaymentStatus.Partial, 1_200_000m, participant.Version);
        Assert.Equal((1_200_000m, 800_000m), (paid.AmountPaid, paid.Outstanding(workshop.Fee)));
        // A stale copy of the row is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            workshops.UpdatePaymentStatusAsync(participant.Id, ParticipantPaymentStatus.Paid, 2_000_000m, participant.Version));

        // One session is marked Present and the other Absent, so the rate is 1 of 2 sessions,
        // which comes back as the percentage 50.
        await workshops.BulkRecordAttendanceAsync(sessions[0].Id,
            [new WorkshopAttendance { WorkshopSessionId = sessions[0].Id, ParticipantId = participant.Id, AttendanceStatus = WorkshopAttendanceStatus.Present }]);
        await workshops.BulkRecordAttendanceAsync(sessions[1].Id,
            [new WorkshopAttendance { WorkshopSessionId = sessions[1].Id, ParticipantId = participant.Id, AttendanceStatus = WorkshopAttendanceStatus.Absent }]);
        Assert.Equal(50d, await workshops.GetParticipantAttendanceRateAsync(participant.Id));

        var certified = await workshops.IssueCertificateAsync(participant.Id);
        // The number joins the Persian-calendar year of ClinicClock.Now, the workshop id padded to
        // four digits and a three-digit sequence that starts at 001. For example, workshop 12
        // gives WS-<year>-0012-001.
        Assert.Equal($"WS-{new System.Globalization.PersianCalendar().GetYear(ClinicClock.Now)}-{workshop.Id:D4}-001", certified.CertificateNumber);
        // A participant who already has a certificate cannot be issued a second one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workshops.IssueCertificateAsync(participant.Id));
    }

    [Fact]
    public async Task A_certificate_issued_after_a_numbered_participant_is_removed_takes_a_new_number()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var workshops = host.Get<IWorkshopService>();
        var workshop = await workshops.CreateWorkshopAsync(new Workshop { Title = "ذهن‌آگاهی", StartDate = ClinicClock.Today, Fee = 1_000_000m });
        Task<WorkshopParticipant> Register(string name, string phone) =>
            workshops.RegisterParticipantAsync(new WorkshopParticipant { WorkshopId = workshop.Id, FullName = name, Phone = phone });
        // No MaxParticipants is set on this workshop, and the test expects all three registrations
        // to succeed.
        var first = await Register("نرگس موسوی", "09121112233");
        var second = await Register("رضا نوری", "09124445566");
        var third = await Register("مینا کریمی", "09127778899");
        await workshops.IssueCertificateAsync(first.Id);
        var held = (await workshops.IssueCertificateAsync(second.Id)).CertificateNumber;
        // After first is removed, one certificate is left. A number taken as count + 1 would be
        // 002, which is the number second still holds. The assertion requires third's number to
        // differ from it.
        Assert.True(await workshops.RemoveParticipantAsync(first.Id));

        Assert.NotEqual(held, (await workshops.IssueCertificateAsync(third.Id)).CertificateNumber);
    }

    [Fact]
    public async Task Installment_plan_and_receipt_from_the_clinic_server_are_projected_onto_the_participant_and_close_direct_payment()
    {
        // The same handler instance is given to the host for its HTTP calls and kept here so its
        // Paths can be read afterwards.
        var server = new InstallmentServer();
        using var host = new ServiceHost(server);
        await JobSeed.SignInAdminAsync(host);
        var workshops = host.Get<IWorkshopService>();
        var workshop = await workshops.CreateWorkshopAsync(new Workshop { Title = "ذهن‌آگاهی", StartDate = ClinicClock.Today, Fee = 2_000_000m });
        var participant = await workshops.RegisterParticipantAsync(new WorkshopParticipant { WorkshopId = workshop.Id, FullName = "نرگس موسوی", Phone = "09121112233" });
        var installments = host.Get<WorkshopInstallmentService>();

        // Installments are kept by the server: refused offline and for rows it has not accepted yet.
        var engine = host.Get<OfflineFirstSaveService>();
        // Before RefreshConnectionAsync the engine is offline, so the context lookup throws with
        // the offline message.
        Assert.Contains("اتصال اینترنت", (await Assert.ThrowsAsync<InvalidOperationException>(() => installments.GetContextAsync(participant.LocalId))).Message);
        await engine.RefreshConnectionAsync();
        Assert.True(engine.IsOnline);
        // Once online, the rows are still unsynced locally, so the second refusal carries the
        // not-yet-synced message.
        Assert.Contains("همگام نشده", (await Assert.ThrowsAsync<InvalidOperationException>(() => installments.GetContextAsync(participant.LocalId))).Message);
        using (var db = host.Get<IDbContextFactory<ClinicDbContext>>().CreateDbContext())
        {
            // As the sync leaves them once the server has accepted both rows.
            foreach (var row in db.Workshops) row.SyncStatus = SyncStatus.Synced;
            foreach (var row in db.WorkshopParticipants) row.SyncStatus = SyncStatus.Synced;
            db.SaveChanges();
        }

        // The scripted server answers /context with a null plan until a PUT has reached it.
        Assert.Null((await installments.GetContextAsync(participant.LocalId)).Plan);
        // The two entries add up to the 2,000,000 fee. After saving, the participant shows a plan
        // but stays Pending with nothing paid, because the server reports collected as 0.
        await installments.SaveAsync(participant.LocalId, new { version = 1, entries = new[] { new { amount = 1_000_000m }, new { amount = 1_000_000m } } });
        var afterPlan = Assert.Single(await workshops.GetParticipantsByWorkshopAsync(workshop.Id));
        Assert.Equal((true, ParticipantPaymentStatus.Pending, 0m), (afterPlan.HasInstallmentPlan, afterPlan.PaymentStatus, afterPlan.AmountPaid));
        // Each receipt call adds 1,000,000 on the server. Collected 1,000,000 of a 2,000,000
        // principal projects as Partial, and AgreedFee takes the principal.
        await installments.ReceiveAsync(participant.LocalId, new { amount = 1_000_000m });
        var afterReceipt = Assert.Single(await workshops.GetParticipantsByWorkshopAsync(workshop.Id));
        Assert.Equal((ParticipantPaymentStatus.Partial, 1_000_000m, 2_000_000m), (afterReceipt.PaymentStatus, afterReceipt.AmountPaid, afterReceipt.AgreedFee));
        // Paths holds only installment calls, so its last entry is the receipt call, addressed by
        // the workshop and participant ids.
        Assert.Equal($"/api/v1/website/pwa/clinic/workshops/{workshop.Id}/participants/{participant.Id}/installments/receipts", server.Paths[^1]);

        // With a plan, money goes through the installments only.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            workshops.UpdatePaymentStatusAsync(participant.Id, ParticipantPaymentStatus.Paid, 2_000_000m));
    }

    /// <summary>The clinic's server: health, sync pushes accepted, and one participant's installment ledger.</summary>
    private sealed class InstallmentServer : HttpMessageHandler
    {
        /// <summary>
        /// Grows by 1,000,000 on each receipt call. Plan reports remaining as 2,000,000 minus this
        /// amount.
        /// </summary>
        private decimal _collected;
        /// <summary>
        /// Set by the first PUT to any installment path. Until then /context reports no plan.
        /// </summary>
        private bool _planned;
        /// <summary>
        /// Only paths that contain /installments are recorded here.
        /// </summary>
        public List<string> Paths { get; } = new();

        /// <summary>
        /// Routes by path suffix. Health and both sync endpoints answer with empty successes, so
        /// the engine can go online and push. Any other path without /installments gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/health")) return Json(new { status = "ok" });
            if (path.EndsWith("/sync/")) return Json(new SyncResponse());
            if (path.EndsWith("/sync/delta")) return Json(new DeltaSyncResponse());
            if (!path.Contains("/installments")) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            Paths.Add(path);
            if (path.EndsWith("/context"))
                return Json(new { participant_version = 1, principal = 2_000_000m, amount_paid = 0m, plan = _planned ? Plan() : null });
            if (request.Method == HttpMethod.Put) _planned = true;
            if (path.EndsWith("/receipts")) _collected += 1_000_000m;
            // Every installment call other than /context, whether a save or a receipt, answers
            // with the current plan.
            return Json(Plan());
        }

        /// <summary>
        /// The id (7) and participant_version (2) are fixed. After one receipt, collected is
        /// 1,000,000 and remaining is 2,000,000 − 1,000,000 = 1,000,000.
        /// </summary>
        private object Plan() => new { id = 7, version = 1, participant_version = 2, principal = 2_000_000m, collected = _collected, remaining = 2_000_000m - _collected };

        /// <summary>
        /// JsonSerializer keeps the anonymous property names as written, so the snake_case names go
        /// out unchanged.
        /// </summary>
        private static Task<HttpResponseMessage> Json(object body) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        });
    }
}
