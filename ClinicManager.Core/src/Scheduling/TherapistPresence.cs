/*
 * Works out one therapist's presence for a day as a status (closed, absent, unconfigured or
 * present) plus merged time windows. Clinic working-day rules and holidays are checked first, then
 * date-ranged exception and vacation stamps, then the therapist's weekly availability. The chosen
 * windows are clipped to clinic hours, split by every break, then sorted and merged. Holiday
 * matching and the weekly-row choice come from TherapistFirstFree.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Scheduling;

public static class TherapistPresence
{
    public static TherapistDayPresence For(
        int id,
        DateTime day,
        IEnumerable<TherapistAvailability> availability,
        IEnumerable<WorkingDay> workingDays,
        IEnumerable<Holiday> holidays,
        IEnumerable<StaffSchedule>? exceptions = null)
    {
        var own = availability.Where(a => a.TherapistId == id && !a.IsDeleted).ToArray();

        // If several rows match the weekday, the lowest Id wins. With no row, work stays null,
        // which means no clinic hour limits and no clinic break.
        var work = workingDays
            .Where(w => !w.IsDeleted && w.DayOfWeek.ToStandardDayOfWeek() == day.DayOfWeek)
            .OrderBy(w => w.Id)
            .FirstOrDefault();
        // A missing working-day row does not close the day.
        if (work?.IsWorkingDay == false || holidays.Any(h => TherapistFirstFree.HolidayMatches(h, day)))
            return new TherapistDayPresence("closed", Array.Empty<PresenceWindow>());

        var stamps = (exceptions ?? Array.Empty<StaffSchedule>()).Where(s =>
            !s.IsDeleted
            && s.ScheduleType is "exception" or "vacation"
            && s.SpecificDate != null
            && s.SpecificDate.Value.Date <= day.Date
            && (s.EndDate ?? s.SpecificDate.Value).Date >= day.Date
            && (s.ValidFrom == null || s.ValidFrom.Value.Date <= day.Date)
            && (s.ValidUntil == null || s.ValidUntil.Value.Date >= day.Date)).ToArray();

        // A vacation outranks any available exception on the same day.
        if (stamps.Any(s => s.ScheduleType == "vacation"))
            return new TherapistDayPresence("absent", Array.Empty<PresenceWindow>());

        // own includes rows for any weekday, so rows for other days also count as configured.
        if (own.Length == 0 && stamps.Length == 0)
            return new TherapistDayPresence("unconfigured", Array.Empty<PresenceWindow>());

        var leg = TherapistFirstFree.OwnFor(own, id, day);
        var shifts = stamps.Where(s => s.IsAvailable).ToArray();
        // Available exception shifts replace weekly availability entirely.
        IEnumerable<PresenceWindow> work0 = shifts.Length > 0
            ? shifts.Select(s => new PresenceWindow(s.StartTime, s.EndTime))
            : leg?.IsAvailable == true
                ? new[] { new PresenceWindow(leg.StartTime, leg.EndTime) }
                : Array.Empty<PresenceWindow>();
        // Example: a 08:00–16:00 shift with clinic hours 09:00–17:00 becomes 09:00–16:00.
        var windows = work0
            .Select(w => new PresenceWindow(
                w.Start > (work?.StartTime ?? TimeSpan.Zero) ? w.Start : (work?.StartTime ?? TimeSpan.Zero),
                w.End < (work?.EndTime ?? TimeSpan.FromDays(1)) ? w.End : (work?.EndTime ?? TimeSpan.FromDays(1))))
            .ToList();

        var breaks = new List<(TimeSpan? Start, TimeSpan? End)>
        {
            (work?.BreakStartTime, work?.BreakEndTime)
        };
        // Unavailable stamps act as breaks.
        if (shifts.Length == 0)
            breaks.Add((leg?.BreakStartTime, leg?.BreakEndTime));
        breaks.AddRange(stamps.Where(s => !s.IsAvailable).Select(s => ((TimeSpan?)s.StartTime, (TimeSpan?)s.EndTime)));
        foreach (var (bs, be) in breaks)
        {
            // Example: 09:00–16:00 with a 12:00–13:00 break gives 09:00–12:00 and 13:00–16:00. An
            // outside break leaves one empty piece, which is filtered out.
            if (bs is not { } bstart || be is not { } bend || bend <= bstart) continue;
            windows = windows
                .SelectMany(w => new[]
                {
                    new PresenceWindow(w.Start, bstart < w.End ? bstart : w.End),
                    new PresenceWindow(bend > w.Start ? bend : w.Start, w.End)
                })
                .Where(w => w.End > w.Start)
                .ToList();
        }

        // Sort and merge overlapping/touching spans so overlapping shifts
        // union instead of opening a gap.
        var merged = new List<PresenceWindow>();
        foreach (var w in windows.Where(w => w.End > w.Start).OrderBy(w => w.Start))
        {
            // Using <= also joins touching spans: 09:00–12:00 and 12:00–14:00 become 09:00–14:00.
            if (merged.Count > 0 && w.Start <= merged[^1].End)
                merged[^1] = new PresenceWindow(
                    merged[^1].Start,
                    w.End > merged[^1].End ? w.End : merged[^1].End);
            else
                merged.Add(w);
        }
        windows = merged;

        // Here, absent means the therapist is configured but no time survives clipping and breaks.
        return new TherapistDayPresence(windows.Count > 0 ? "present" : "absent", windows);
    }
}
