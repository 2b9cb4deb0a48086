/*
 * Drives the booking service on a fresh host built in each test. JobSeed supplies the clients and
 * therapists, and IAppointmentService, ISessionService and IPaymentService are then called the way
 * the dialogs call them. The At helper places every booking on one shared future day, so clashes
 * come only from reused hours, clients, therapists and rooms. The tests cover several things: the
 * clash rules, free slots cut from a weekly availability window, moving and cancelling bookings,
 * and how a booking's deposit ends up attached to the session that completes it.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Booking through AppointmentService as NewAppointmentDialog calls it
/// (CheckConflictDetailAsync, then CreateAsync), free slots from the therapist's own programme, a booking
/// completed as AppointmentDetailDialog completes it.</summary>
public sealed class AppointmentJobTests
{
    /// <summary>
    /// A week ahead, so bookings built by At lie in the future unless their date is changed
    /// afterwards; all tests share this single day.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(7);

    /// <summary>
    /// Builds a one-hour booking on Day at the whole hour given; hour 10, for example, gives
    /// 10:00–11:00, with DurationMinutes kept at 60 to match, and the room stays null unless one is
    /// passed.
    /// </summary>
    private static Appointment At(Client c, Therapist t, int hour, int? roomId = null) => new()
    {
        ClientId = c.Id, TherapistId = t.Id, RoomId = roomId, AppointmentDate = Day,
        StartTime = TimeSpan.FromHours(hour), EndTime = TimeSpan.FromHours(hour + 1), DurationMinutes = 60
    };

    [Fact]
    public async Task Booking_is_stored_a_clash_is_refused_free_slots_leave_out_the_booked_hour_and_a_deposit_joins_the_session_completed_from_it()
    {
        using var host = new ServiceHost();
        var appointments = host.Get<IAppointmentService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        // This 9:00–12:00 window on Day's weekday is what GetAvailableSlotsAsync later cuts into
        // slots.
        await host.Get<ITherapistService>().SetAvailabilityAsync(new TherapistAvailability
        {
            TherapistId = therapist.Id, DayOfWeek = Day.DayOfWeek, IsAvailable = true,
            StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(12), EffectiveFrom = DateTime.Today
        });

        var booked = await appointments.CreateAsync(At(client, therapist, 10));

        Assert.Equal(("scheduled", 10), (booked.Status, (await appointments.GetByDateAsync(Day)).Single().StartTime.Hours));
        var other = await JobSeed.ClientAsync(host, "نرگس", "09130000000");
        // Another client asking for 10:30–11:30 with the same therapist overlaps the 10:00 booking
        // by half an hour, so a non-null result reports the clash.
        Assert.NotNull(await appointments.CheckConflictDetailAsync(therapist.Id, null, other.Id, Day,
            TimeSpan.FromHours(10.5), TimeSpan.FromHours(11.5), null, true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => appointments.CreateAsync(At(other, therapist, 10)));

        var slots = await appointments.GetAvailableSlotsAsync(therapist.Id, Day);
        Assert.Contains(slots, s => s.StartTime == TimeSpan.FromHours(9) && s.IsAvailable);
        // A slot must be free exactly when it does not overlap 10:00–11:00 under the strict test
        // start < 11 and end > 10; a slot ending at 10:00 only touches the booking and stays free.
        Assert.All(slots, s => Assert.Equal(!(s.StartTime < TimeSpan.FromHours(11) && s.EndTime > TimeSpan.FromHours(10)), s.IsAvailable));

        // Today's booking takes a deposit in PaymentDialog; AppointmentDetailDialog completes it in one
        // transaction: the session, the deposit given its id (CreateSessionRecord), then the rest paid.
        await JobSeed.SignInAdminAsync(host);
        // Needs the manager signed in on the line above; the start date lies well before today, so
        // today's session falls under the 40 percent.
        await host.Get<ITherapistService>().SetCommissionAsync(therapist.Id, 40m, new DateTime(2020, 1, 1));
        var held = At(client, therapist, 8);
        // Moved to the clinic clock's today at 8:00, clear of the 10:00 booking on Day.
        held.AppointmentDate = ClinicClock.Today;
        held = await appointments.CreateAsync(held);
        var payments = host.Get<IPaymentService>();
        // Builds completed cash receipts tied to the held booking; a session id is passed only for
        // the receipt taken after the session exists.
        Payment Receipt(decimal amount, string type, int? sessionId = null) => new()
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentId = held.Id, SessionId = sessionId, Amount = amount,
            FinalAmount = amount, PaymentType = type, PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        };
        // The deposit has no SessionId yet and is linked only through AppointmentId until the
        // completion step below.
        await payments.CreateAsync(Receipt(300_000m, "deposit"));
        // Set outside the lambda so the lambda can replace it and the assertions after it can read
        // the created session's Id.
        var session = new Session();
        // Order matters inside: the session must be created before its Id can be copied into the
        // deposits and the closing receipt.
        await host.Get<IOfflineFirstService>().RunInTransactionAsync(async () =>
        {
            held.Status = "completed";
            await appointments.UpdateAsync(held);
            session = await host.Get<ISessionService>().CreateAsync(new Session
            {
                ClientId = client.Id, TherapistId = therapist.Id, AppointmentId = held.Id, SessionDate = held.AppointmentDate, Fee = 800_000m, Status = "completed"
            });
            // Only receipts of this booking that are not yet tied to a session are picked up; here
            // that is the single 300,000 deposit.
            foreach (var deposit in (await payments.GetByClientAsync(client.Id)).Where(p => p.SessionId == null && p.AppointmentId == held.Id))
            {
                deposit.SessionId = session.Id;
                await payments.UpdateAsync(deposit);
            }
            // 300,000 + 500,000 = 800,000, the session's full fee.
            await payments.CreateAsync(Receipt(500_000m, "session", session.Id));
        });
        // The deposit and the closing receipt alike must now point at the session.
        Assert.All(await payments.GetByClientAsync(client.Id), p => Assert.Equal(session.Id, p.SessionId));
        // Only the held booking produced a session, so the report holds one item: 800,000 received
        // against an 800,000 fee leaves 0 outstanding.
        var item = Assert.Single((await host.Get<TherapistMonthlyService>().ShareReportAsync()).Report.Items);
        Assert.Equal((session.Id, 800_000m, 0m), (item.SessionId, item.Received, item.Outstanding));
    }

    [Fact]
    public async Task Deleting_one_session_of_a_booking_keeps_the_receipt_of_the_booking_that_remains()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var booking = await host.Get<IAppointmentService>().CreateAsync(At(client, therapist, 10));
        var payments = host.Get<IPaymentService>();
        var receipt = await payments.CreateAsync(new Payment
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentId = booking.Id, Amount = 300_000m, FinalAmount = 300_000m,
            PaymentType = "deposit", PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });
        var sessions = host.Get<ISessionService>();
        Task<Session> Held() => sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentId = booking.Id, SessionDate = Day, Fee = 500_000m, Status = "completed"
        });
        // Two completed 500,000 sessions on the same booking.
        var first = await Held();
        var second = await Held();

        // The deposit is tied to the booking, not to either session, so the first session reports
        // no linked money.
        Assert.False((await sessions.GetLinkedMoneyAsync(first.Id)).Any);
        Assert.True(await sessions.DeleteAsync(first.Id, true));
        Assert.NotNull(await sessions.GetByIdAsync(second.Id));
        // The receipt must still be present with IsDeleted false, so a soft delete would also fail
        // here.
        Assert.Contains(await payments.GetByClientAsync(client.Id), p => p.Id == receipt.Id && !p.IsDeleted);
    }

    [Fact]
    public async Task Client_and_room_clashes_are_refused_and_a_bad_booking_is_rejected()
    {
        using var host = new ServiceHost();
        var appointments = host.Get<IAppointmentService>();
        var client = await JobSeed.ClientAsync(host);
        var other = await JobSeed.ClientAsync(host, "نرگس", "09130000000");
        var therapist = await JobSeed.TherapistAsync(host);
        var second = await JobSeed.TherapistAsync(host);
        // With capacity 1, any overlapping booking in this room is a clash.
        var room = await host.Get<IRoomService>().CreateAsync(new Room { Name = "اتاق ۱", Capacity = 1, IsActive = true });
        // Anchor booking: first client, first therapist, this room, 10:00–11:00.
        var first = await appointments.CreateAsync(At(client, therapist, 10, room.Id));

        // The same client with another therapist, and another client in the same room, clash.
        await Assert.ThrowsAsync<InvalidOperationException>(() => appointments.CreateAsync(At(client, second, 10)));
        // Both the therapist and the client differ from the anchor booking, so only the shared
        // room can refuse this one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => appointments.CreateAsync(At(other, second, 10, room.Id)));
        // An end before the start, and an unknown client, are refused before any check.
        var backwards = At(other, second, 10);
        // An end at 9:00 comes before the 10:00 start.
        backwards.EndTime = TimeSpan.FromHours(9);
        await Assert.ThrowsAsync<ArgumentException>(() => appointments.CreateAsync(backwards));
        // Id 999 names no stored client, and 14:00 keeps the booking clear of every clash.
        await Assert.ThrowsAsync<ArgumentException>(() => appointments.CreateAsync(At(new Client { Id = 999 }, second, 14)));
        // A counselling booking needs its therapist; a service booking may go without an operator.
        await Assert.ThrowsAsync<ArgumentException>(() => appointments.CreateAsync(At(other, new Therapist(), 14)));
        var service = await host.Get<IClinicalServiceService>().SaveAsync(new ClinicalServiceInput(null, "نوروفیدبک", "101", null, 800_000, 45, 0, true));
        var serviceBooking = At(other, new Therapist(), 14);
        serviceBooking.ServiceId = service.Id;
        serviceBooking = await appointments.CreateAsync(serviceBooking);
        // Built from new Therapist(), whose Id is 0, the service booking keeps TherapistId 0 and
        // is not given a therapist.
        Assert.Equal(0, serviceBooking.TherapistId);
        Assert.Contains(await appointments.GetByClientAsync(other.Id), a => a.Id == serviceBooking.Id);
        // Another operatorless booking at that hour, in another room, is no therapist clash.
        var alongside = At(client, new Therapist(), 14, room.Id);
        alongside.ServiceId = service.Id;
        await appointments.CreateAsync(alongside);
        // AppointmentDetailDialog completes it into a service session with no operator either.
        Assert.Equal(0, (await host.Get<ISessionService>().CreateAsync(new Session
        {
            ClientId = other.Id, TherapistId = 0, AppointmentId = serviceBooking.Id, ServiceId = service.Id,
            SessionDate = serviceBooking.AppointmentDate, Fee = 800_000, Status = "completed"
        })).TherapistId);
        // Re-opening the booking finds that session.
        Assert.NotNull(await host.Get<ISessionService>().GetByAppointmentIdAsync(serviceBooking.Id));
    }

    [Fact]
    public async Task Moving_a_booking_ignores_its_own_slot_is_refused_onto_another_a_cancelled_slot_is_free_and_a_revived_cancellation_is_checked_again()
    {
        using var host = new ServiceHost();
        var appointments = host.Get<IAppointmentService>();
        var client = await JobSeed.ClientAsync(host);
        var other = await JobSeed.ClientAsync(host, "نرگس", "09130000000");
        var therapist = await JobSeed.TherapistAsync(host);
        var room = await host.Get<IRoomService>().CreateAsync(new Room { Name = "اتاق ۱", Capacity = 1, IsActive = true });
        // Both bookings have the same therapist: the first at 10:00 with no room, the second at
        // 12:00–13:00 in the room.
        var first = await appointments.CreateAsync(At(client, therapist, 10));
        var second = await appointments.CreateAsync(At(other, therapist, 12, room.Id));

        var moved = (await appointments.GetByIdAsync(first.Id))!;
        moved.StartTime = TimeSpan.FromHours(10.5);
        moved.EndTime = TimeSpan.FromHours(11.5);
        // 10:30–11:30 overlaps this booking's own old 10:00–11:00, so it passes only because the
        // check leaves the booking itself out.
        await appointments.UpdateAsync(moved);

        var onto = (await appointments.GetByIdAsync(first.Id))!;
        onto.StartTime = TimeSpan.FromHours(11.5);
        onto.EndTime = TimeSpan.FromHours(12.5);
        // 11:30–12:30 overlaps the second booking's 12:00–13:00 with the same therapist.
        await Assert.ThrowsAsync<InvalidOperationException>(() => appointments.UpdateAsync(onto));

        // A cancelled booking frees its therapist's hour and its room.
        Assert.True(await appointments.CancelAsync(second.Id, "لغو"));
        // Same therapist, same room and same hour as the cancelled booking; the client's moved
        // booking ends at 11:30, so nothing clashes.
        var taker = await appointments.CreateAsync(At(client, therapist, 12, room.Id));
        var revived = (await appointments.GetByIdAsync(second.Id))!;
        revived.Status = "scheduled";
        // Returning the cancelled booking to scheduled runs the clash check again, and it meets
        // the taker's 12:00 booking.
        await Assert.ThrowsAsync<InvalidOperationException>(() => appointments.UpdateAsync(revived));

        var live = (await appointments.GetByDateAsync(Day)).Where(a => a.Status == "scheduled").ToList();
        // In this order: the moved booking at 10.5 hours and the taker at 12; the revived booking
        // stayed cancelled and is filtered out.
        Assert.Equal(new[] { (first.Id, 10.5), (taker.Id, 12.0) }, live.Select(a => (a.Id, a.StartTime.TotalHours)).ToArray());
    }
}
