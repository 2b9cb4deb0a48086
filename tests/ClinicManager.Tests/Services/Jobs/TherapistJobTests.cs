/*
 * Exercises TherapistService across a therapist's working life: weekly programmes with breaks and
 * their replacement, and falling back to the clinic's working days. It also covers blocking
 * deletion while a booking lies ahead, settling the therapist's share, and a therapist editing
 * their own profile after an offline-made login. Each test builds its own ServiceHost. Dates come
 * from Next so they fall at least a week ahead, after any programme's EffectiveFrom of today.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Therapists through TherapistService as TherapistFormDialog,
/// TherapistAvailabilityDialog, TherapistsViewModel's settlements and ProfessionalProfileDialog call it.</summary>
public sealed class TherapistJobTests
{
    /// <summary>
    /// Returns the given weekday 7 to 13 days from today. With today Wednesday (3) and Monday (1),
    /// (1 − 3 + 7) % 7 = 5, plus 7 gives 12 days ahead. If today is already Monday the result is 7
    /// days ahead, never today.
    /// </summary>
    private static DateTime Next(DayOfWeek day) => DateTime.Today.AddDays(((int)day - (int)DateTime.Today.DayOfWeek + 7) % 7 + 7);

    [Fact]
    public async Task Added_therapist_takes_a_weekly_programme_with_a_break_and_a_new_programme_replaces_the_old()
    {
        using var host = new ServiceHost();
        var therapists = host.Get<ITherapistService>();
        var therapist = await JobSeed.TherapistAsync(host, 600_000);
        var monday = Next(DayOfWeek.Monday);
        // Every call builds a Monday programme effective from today with a fixed 12:00–13:00
        // break; only the working hours vary.
        TherapistAvailability Day(int from, int to) => new()
        {
            TherapistId = therapist.Id, DayOfWeek = DayOfWeek.Monday, IsAvailable = true, EffectiveFrom = DateTime.Today,
            StartTime = TimeSpan.FromHours(from), EndTime = TimeSpan.FromHours(to),
            BreakStartTime = TimeSpan.FromHours(12), BreakEndTime = TimeSpan.FromHours(13)
        };

        await therapists.SetAvailabilityAsync(Day(9, 17));

        Assert.Equal(600_000m, (await therapists.GetActiveAsync()).Single().DefaultSessionFee);
        Assert.True(await therapists.IsAvailableAsync(therapist.Id, monday, TimeSpan.FromHours(10), TimeSpan.FromHours(11)));
        // The break hour is refused even though it lies inside 9:00–17:00.
        Assert.False(await therapists.IsAvailableAsync(therapist.Id, monday, TimeSpan.FromHours(12), TimeSpan.FromHours(13)));
        // 17:00–18:00 starts at the end of the working day and is refused.
        Assert.False(await therapists.IsAvailableAsync(therapist.Id, monday, TimeSpan.FromHours(17), TimeSpan.FromHours(18)));
        // Here the 12:00–13:00 break falls before the 13:00 start, and SetAvailabilityAsync throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => therapists.SetAvailabilityAsync(Day(13, 17)));

        // A second Monday programme replaces the first. The week keeps a single Monday entry, now
        // ending at 19:00, so 17:00–18:00 becomes free.
        await therapists.SetAvailabilityAsync(Day(11, 19));
        var week = await therapists.GetWeeklyScheduleAsync(therapist.Id);
        Assert.Equal(TimeSpan.FromHours(19), week.Single(a => a.DayOfWeek == DayOfWeek.Monday).EndTime);
        Assert.True(await therapists.IsAvailableAsync(therapist.Id, monday, TimeSpan.FromHours(17), TimeSpan.FromHours(18)));
    }

    [Fact]
    public async Task Therapist_without_an_own_programme_works_the_clinic_week_on_the_right_days()
    {
        using var host = new ServiceHost();
        var therapist = await JobSeed.TherapistAsync(host);
        // Every Persian weekday except Friday is saved as a working day from 08:00 to 18:00, and
        // the therapist has no programme of their own.
        await host.Get<IClinicService>().SaveWorkingDaysAsync(Enum.GetValues<DayOfWeekPersian>().Select(d => new WorkingDay
        {
            DayOfWeek = d, IsWorkingDay = d != DayOfWeekPersian.Friday,
            StartTime = TimeSpan.FromHours(8), EndTime = TimeSpan.FromHours(18)
        }).ToList());
        var therapists = host.Get<ITherapistService>();

        // Next works in System.DayOfWeek while the clinic's days use DayOfWeekPersian. This
        // assertion therefore checks that the clinic's Friday maps to the non-working date.
        Assert.Null(await therapists.GetAvailabilityAsync(therapist.Id, Next(DayOfWeek.Friday)));
        Assert.Equal(TimeSpan.FromHours(8), (await therapists.GetAvailabilityAsync(therapist.Id, Next(DayOfWeek.Saturday)))!.StartTime);
        // Six entries, one per saved working day.
        Assert.Equal(6, (await therapists.GetWeeklyScheduleAsync(therapist.Id)).Count);
    }

    /// <summary>
    /// A booking two days ahead makes DeleteAsync throw, but deactivation is accepted. Afterwards
    /// the therapist leaves GetActiveAsync, stays in GetAllAsync, and a new booking for them throws
    /// ArgumentException.
    /// </summary>
    [Fact]
    public async Task Therapist_with_an_upcoming_booking_is_not_deleted_and_once_archived_takes_no_new_booking()
    {
        using var host = new ServiceHost();
        var therapists = host.Get<ITherapistService>();
        var appointments = host.Get<IAppointmentService>();
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        Appointment At(int hour) => new()
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentDate = DateTime.Today.AddDays(2),
            StartTime = TimeSpan.FromHours(hour), EndTime = TimeSpan.FromHours(hour + 1), DurationMinutes = 60
        };
        await appointments.CreateAsync(At(10));

        await Assert.ThrowsAsync<InvalidOperationException>(() => therapists.DeleteAsync(therapist.Id));
        Assert.True(await therapists.SetActiveAsync(therapist.Id, false));

        await Assert.ThrowsAsync<ArgumentException>(() => appointments.CreateAsync(At(14)));
        Assert.Empty(await therapists.GetActiveAsync());
        Assert.Single(await therapists.GetAllAsync());
    }

    [Fact]
    public async Task Settlement_of_a_period_owes_the_therapist_share_until_it_is_paid()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        // With clinicPercent 30 on an 800,000 session, the therapist's share is 800,000 × 70% =
        // 560,000.
        var therapist = await JobSeed.TherapistAsync(host, 800_000m, clinicPercent: 30m);
        // The period ends yesterday and is paid today.
        var to = ClinicClock.Today.AddDays(-1);
        var session = await JobSeed.CompletedSessionAsync(host, client, therapist, 800_000m, to);
        await host.Get<IPaymentService>().CreateAsync(new Payment
        {
            ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = 800_000m, PaymentType = "session",
            PaymentMethod = "cash", Status = "completed", PaymentDate = to
        });
        var therapists = host.Get<ITherapistService>();
        var from = ClinicClock.Today.AddMonths(-1);

        // Create and Pay as TherapistsViewModel records them.
        var calc = await therapists.CalculateSettlementAsync(therapist.Id, from, to);
        Assert.Equal((560_000m, 0m, 560_000m), (calc.TherapistShare, calc.PaidAmount, calc.AmountDue));
        var settlement = await therapists.CreateSettlementAsync(new TherapistSettlement
        {
            TherapistId = therapist.Id, PeriodStart = from, PeriodEnd = to, TotalRevenue = calc.TotalRevenue,
            ClinicShare = calc.ClinicShare, TherapistShare = calc.TherapistShare, AmountDue = calc.AmountDue,
            Status = "pending", SessionCount = calc.SessionCount
        });
        // The payout is recorded on the stored settlement: AmountPaid equals AmountDue and Status
        // becomes paid.
        settlement.AmountPaid = settlement.AmountDue;
        settlement.Status = "paid";
        settlement.PaidAt = ClinicClock.Now;
        await therapists.UpdateSettlementAsync(settlement);

        // Recomputed for the same period, the paid settlement counts as PaidAmount, which brings
        // AmountDue to 0.
        calc = await therapists.CalculateSettlementAsync(therapist.Id, from, to);
        Assert.Equal((560_000m, 560_000m, 0m), (calc.TherapistShare, calc.PaidAmount, calc.AmountDue));
        // A today-only period holds none of that settlement although it was paid today, so its
        // PaidAmount is 0.
        Assert.Equal(0m, (await therapists.CalculateSettlementAsync(therapist.Id, ClinicClock.Today, ClinicClock.Today)).PaidAmount);
    }

    [Fact]
    public async Task Therapist_whose_login_was_made_offline_saves_their_own_profile_and_programme()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var therapists = host.Get<ITherapistService>();
        var users = host.Get<IUserService>();
        // The therapist is created with a hashed password and CanLogin, so SyncTherapistUserAsync
        // can link a user account without reaching the server.
        var therapist = await therapists.CreateAsync(new Therapist
        {
            FirstName = "سارا", LastName = "احمدی", Mobile = "09351234567", Username = "09351234567", IsActive = true,
            CanLogin = true, DefaultSessionFee = 1_000_000m, DefaultSessionDurationMinutes = 45,
            PasswordHash = users.HashPassword("Therapy#2026")
        });
        // As TherapistFormDialog links the login while the server is unreachable.
        await users.SyncTherapistUserAsync(therapist, plainPassword: "Therapy#2026");
        var auth = host.Get<IAuthService>();
        auth.Logout();
        Assert.True((await auth.LoginAsync("09351234567", "Therapy#2026")).Success);

        // As ProfessionalProfileDialog sends it.
        var mine = (await therapists.GetByIdAsync(therapist.Id))!;
        // Only the identity, Version and the profile fields are sent, and the next assertion
        // confirms Bio reached the stored row.
        await therapists.UpdateOwnProfessionalProfileAsync(new Therapist
        {
            Id = mine.Id, LocalId = mine.LocalId, Version = mine.Version, FirstName = "سارا", LastName = "احمدی",
            Specialty = "روان‌درمانگر", Bio = "درمان شناختی رفتاری"
        });
        Assert.Equal("درمان شناختی رفتاری", (await therapists.GetByIdAsync(therapist.Id))!.Bio);
        // While signed in as the therapist, saving their own Monday programme is accepted.
        await therapists.SetAvailabilityAsync(new TherapistAvailability
        {
            TherapistId = therapist.Id, DayOfWeek = DayOfWeek.Monday, IsAvailable = true, EffectiveFrom = DateTime.Today,
            StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(17)
        });
        Assert.Equal(TimeSpan.FromHours(17), (await therapists.GetWeeklyScheduleAsync(therapist.Id)).Single(a => a.DayOfWeek == DayOfWeek.Monday).EndTime);
    }
}
