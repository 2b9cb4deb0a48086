using ClinicManager.Core.Models;

namespace ClinicManager.Core.Scheduling;

/// <summary>
/// Normalizes configured clinic working-day rows into the full Saturday→Friday week.
/// Clinic-level WorkingDay rows may be missing for some days; this helper returns
/// one <see cref="WorkingDay"/> per Persian weekday so callers can make a total
/// working/non-working decision.
/// </summary>
public static class ClinicWorkingWeek
{
    public static List<WorkingDay> Resolve(IEnumerable<WorkingDay> rows)
    {
        // Keep the FIRST active row for each Persian weekday, which makes a
        // corrupt duplicate weekday deterministic instead of query-plan-dependent.
        var configured = rows
            .Where(row => !row.IsDeleted)
            .OrderBy(row => row.Id)
            .GroupBy(row => row.DayOfWeek)
            .ToDictionary(group => group.Key, group => group.First());

        // Missing days borrow the earliest start and latest end across the configured working
        // days, so a filled-in day spans the widest hours seen.
        var workingDays = configured.Values.Where(row => row.IsWorkingDay).ToArray();
        var clinicStart = workingDays.Length > 0
            ? workingDays.Min(row => row.StartTime)
            : TimeSpan.FromHours(8);
        var clinicEnd = workingDays.Length > 0
            ? workingDays.Max(row => row.EndTime)
            : TimeSpan.FromHours(20);

        return Enum.GetValues<DayOfWeekPersian>()
            .Select(day =>
            {
                if (configured.TryGetValue(day, out var row)) return row;
                // A day with no row counts as working unless it is Friday, using clinic-wide
                // hours, with 08:00–20:00 when no working rows exist at all.
                return new WorkingDay
                {
                    DayOfWeek = day,
                    IsWorkingDay = day != DayOfWeekPersian.Friday,
                    StartTime = clinicStart,
                    EndTime = clinicEnd,
                };
            })
            .ToList();
    }

    public static WorkingDay ForDay(IEnumerable<WorkingDay> rows, DateTime date)
    {
        // Single requires exactly one match; Resolve gives one row per enum value, so this throws
        // only if two weekdays map to the same DayOfWeek.
        return Resolve(rows)
            .Single(row => row.DayOfWeek.ToStandardDayOfWeek() == date.DayOfWeek);
    }
}
