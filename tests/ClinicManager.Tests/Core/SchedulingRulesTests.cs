/*
 * Checks the pure scheduling helpers against hand-built schedules on one fixed Monday: free-start
 * search inside a booked cell, session-length resolution, one therapist's bookable day slots, the
 * ranking of therapists by first free time, and presence windows built from weekly hours, clinic
 * days and dated stamps. Every case builds plain model objects in memory and calls static methods
 * directly, so no state is shared between the facts.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;

namespace ClinicManager.Tests.Core;

public class SchedulingRulesTests
{
    /// <summary>
    /// The fixed day falls on a Monday, so availability rows for DayOfWeek.Monday apply to it.
    /// </summary>
    private static readonly DateTime Monday = new(2024, 3, 25);
    /// <summary>
    /// Fractional hours become times of day, e.g. H(9.5) is 09:30 and H(13.25) is 13:15.
    /// </summary>
    private static TimeSpan H(double hours) => TimeSpan.FromHours(hours);

    /// <summary>
    /// EffectiveFrom lies well before the test day, so every row built here is already in force.
    /// </summary>
    private static TherapistAvailability Own(int therapistId, DayOfWeek day, double from, double to) => new()
    {
        TherapistId = therapistId, DayOfWeek = day, StartTime = H(from), EndTime = H(to),
        EffectiveFrom = new DateTime(2024, 1, 1),
    };

    [Fact]
    public void Free_slot_is_first_clear_step_from_the_cell_start_else_the_cell_start()
    {
        // Cell 10:00 with busy 9:30–10:00 and 10:00–10:30: stepping by 15 minutes, the first start
        // outside both ranges is 10:30.
        var busy = new[] { (H(9.5), H(10)), (H(10), H(10.5)) };
        Assert.Equal(H(10.5), FreeSlotFinder.FirstFreeStart(H(10), busy, 60, 15, 15));
        // The single busy range starts at 9:15, after the cell start, so the 9:00 cell start
        // itself is returned.
        Assert.Equal(H(9), FreeSlotFinder.FirstFreeStart(H(9), new[] { (H(9.25), H(9.5)) }, 60, 15, 15));
        var full = new[] { (H(9), H(11)) };
        // 9:00–11:00 covers every step, so the search falls back to the 10:00 cell start, and
        // IsFullyBooked below separates this case from a real free start.
        Assert.Equal(H(10), FreeSlotFinder.FirstFreeStart(H(10), full, 60, 15, 15));
        Assert.True(FreeSlotFinder.IsFullyBooked(H(10), full));
        Assert.False(FreeSlotFinder.IsFullyBooked(H(10), busy));
    }

    [Fact]
    public void Session_length_resolves_therapist_then_clinic_then_fallback_and_snaps_to_options()
    {
        Assert.Equal(50, SessionDurations.Resolve(50, 60));
        // The therapist's 10 is not taken, so the clinic's 60 applies; with no therapist value and
        // a zero clinic value, Fallback is used.
        Assert.Equal(60, SessionDurations.Resolve(10, 60));
        Assert.Equal(SessionDurations.Fallback, SessionDurations.Resolve(null, 0));
        // 22 and 23 fall on either side of the 15/30 midpoint of 22.5; 200 snaps to 120, so no
        // option lies closer to it.
        Assert.Equal((15, 30, 120), (SessionDurations.NearestOption(22), SessionDurations.NearestOption(23), SessionDurations.NearestOption(200)));
    }

    [Fact]
    public void Day_slots_skip_the_break_past_times_and_mark_live_bookings_taken()
    {
        var own = Own(1, DayOfWeek.Monday, 9, 12);
        own.BreakStartTime = H(10);
        own.BreakEndTime = H(10.5);
        var bookings = new[]
        {
            new Appointment { TherapistId = 1, AppointmentDate = Monday, StartTime = H(9.5), EndTime = H(10) },
            new Appointment { TherapistId = 1, AppointmentDate = Monday, StartTime = H(11), EndTime = H(11.5), Status = "cancelled" },
        };
        // Therapist 1 works 9:00–12:00 with a 10:00–10:30 break, and the clock is 9:10. The 9:00
        // slot is already past and is dropped, 9:30 is taken by the live booking, the 10:00 break
        // slot is skipped, and the cancelled 11:00 booking leaves that slot free.
        var slots = TherapistFirstFree.Slots(1, Monday, 30, Monday.AddHours(9).AddMinutes(10),
            new[] { own }, Array.Empty<WorkingDay>(), Array.Empty<Holiday>(), bookings);
        Assert.Equal(new[] { (H(9.5), false), (H(10.5), true), (H(11), true), (H(11.5), true) },
            slots.Select(s => (s.StartTime, s.IsAvailable)));

        var holiday = new Holiday { Date = Monday };
        // A holiday on the date yields no slots at all, even though weekly hours exist.
        Assert.Empty(TherapistFirstFree.Slots(1, Monday, 30, Monday, new[] { own },
            Array.Empty<WorkingDay>(), new[] { holiday }, bookings));
    }

    [Fact]
    public void First_free_ranks_free_then_booked_up_then_without_own_programme()
    {
        Therapist T(int id, string name, bool active = true) => new() { Id = id, FirstName = name, IsActive = active };
        // Therapist 4 has hours but is inactive and must not appear; therapist 3 has no
        // availability row at all.
        var therapists = new[] { T(3, "Reza"), T(2, "Ali"), T(4, "Mina", active: false), T(1, "Sara") };
        var availability = new[] { Own(1, DayOfWeek.Monday, 9, 10), Own(2, DayOfWeek.Monday, 9, 10), Own(4, DayOfWeek.Monday, 9, 10) };
        var bookings = new[] { new Appointment { TherapistId = 2, AppointmentDate = Monday, StartTime = H(9), EndTime = H(10) } };
        var now = Monday.AddHours(8);

        // At 8:00 with 60-minute sessions over one day, therapist 1 has 9:00 free, therapist 2 is
        // booked 9:00–10:00, and therapist 3 has no programme, which gives the order 1, 2, 3.
        var entries = TherapistFirstFree.Calculate(therapists, availability, Array.Empty<WorkingDay>(),
            Array.Empty<Holiday>(), bookings, 60, now, days: 1);
        Assert.Equal(new[] { 1, 2, 3 }, entries.Select(e => e.Therapist.Id));
        Assert.Equal((Monday, H(9)), (entries[0].FirstFreeDate!.Value, entries[0].FirstFreeStart!.Value));
        Assert.True(entries[1].HasOwnAvailability);
        Assert.Null(entries[1].FirstFreeDate);
        Assert.False(entries[2].HasOwnAvailability);
        Assert.Null(entries[2].FirstFreeDate);

        var own = TherapistFirstFree.Calculate(therapists, availability, Array.Empty<WorkingDay>(),
            Array.Empty<Holiday>(), bookings, 60, now, days: 1, ownTherapistId: 2);
        Assert.Equal(2, Assert.Single(own).Therapist.Id);
    }

    [Fact]
    public void Presence_is_closed_absent_unconfigured_or_windows_cut_by_breaks()
    {
        var tuesday = Monday.AddDays(1);
        var wednesday = Monday.AddDays(2);
        var clinic = new[]
        {
            new WorkingDay { Id = 1, DayOfWeek = DayOfWeekPersian.Monday, StartTime = H(10), EndTime = H(16), BreakStartTime = H(12), BreakEndTime = H(13) },
            new WorkingDay { Id = 2, DayOfWeek = DayOfWeekPersian.Tuesday, IsWorkingDay = false },
        };
        var legacy = Own(1, DayOfWeek.Wednesday, 9, 17);
        legacy.BreakStartTime = H(10);
        legacy.BreakEndTime = H(11);
        var availability = new[] { Own(1, DayOfWeek.Monday, 9, 17), Own(1, DayOfWeek.Tuesday, 9, 17), legacy };
        var none = Array.Empty<Holiday>();

        // The clinic's Tuesday row is not a working day, so therapist 1's own 9:00–17:00 hours
        // still give "closed".
        Assert.Equal("closed", TherapistPresence.For(1, tuesday, availability, clinic, none).Status);
        var unset = TherapistPresence.For(2, Monday, availability, clinic, none);
        Assert.Equal("unconfigured", unset.Status);
        // With no windows configured, nothing counts as outside, so any range passes.
        Assert.False(unset.Outside(H(20), H(21)));

        var monday = TherapistPresence.For(1, Monday, availability, clinic, none);
        // Therapist 9:00–17:00 is clipped to the clinic's 10:00–16:00 and cut by the clinic's
        // 12:00–13:00 break.
        Assert.Equal(new[] { new PresenceWindow(H(10), H(12)), new PresenceWindow(H(13), H(16)) }, monday.Windows);
        Assert.Equal("۱۰:۰۰ تا ۱۲:۰۰\n۱۳:۰۰ تا ۱۶:۰۰", monday.Label);
        // 11:30–12:30 runs into the break, while 10:00–11:00 lies wholly inside the first window.
        Assert.True(monday.Outside(H(11.5), H(12.5)));
        Assert.False(monday.Outside(H(10), H(11)));

        StaffSchedule Stamp(string type, DateTime day, double from, double to, bool available = true) => new()
        {
            ScheduleType = type, SpecificDate = day, StartTime = H(from), EndTime = H(to), IsAvailable = available,
        };
        // A vacation stamp makes the day absent even when an exception shift exists on the same
        // date.
        Assert.Equal("absent", TherapistPresence.For(1, Monday, availability, clinic, none,
            new[] { Stamp("vacation", Monday, 0, 0), Stamp("exception", Monday, 10, 11) }).Status);
        // Shifts replace the regular day (and its break), touching shifts merge, an unavailable stamp cuts.
        var shifts = TherapistPresence.For(1, wednesday, availability, clinic, none, new[]
        {
            Stamp("exception", wednesday, 8, 12), Stamp("exception", wednesday, 12, 14),
            Stamp("exception", wednesday, 13, 13.5, available: false),
        });
        // 8–12 and 12–14 merge into 8–14, and the unavailable 13–13:30 splits it. No clinic row
        // exists for Wednesday, and the 8:00 start stands unclipped.
        Assert.Equal(new[] { new PresenceWindow(H(8), H(13)), new PresenceWindow(H(13.5), H(14)) }, shifts.Windows);
    }
}
