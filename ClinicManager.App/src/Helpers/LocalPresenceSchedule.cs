/*
 * Builds an in-memory snapshot of therapist availability, clinic working days, holidays and staff
 * vacation/exception entries, then answers per-day presence questions from it without further
 * database access. LoadAsync fills every list from the context in one pass, and For and Week only
 * read those lists afterwards. For hands the whole snapshot to TherapistPresence.For, but first
 * narrows the exceptions to the ones belonging to the therapist's linked user. Week calls For once
 * for each day of the Saturday-to-Friday week that contains the given date.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Helpers;

/// <summary>
/// اسنپ‌شات محلی برای پرسشِ حضور درمانگر در هر روز.
/// این کلاس آن اسنپ‌شات را از DbContext بارگیری می‌کند و پاسخ روزانه و متن هفته را می‌سازد.
/// منبع واحد منطق همچنان <see cref="TherapistPresence"/> است.
/// </summary>
internal sealed class LocalPresenceSchedule
{
    public List<TherapistAvailability> Availability { get; init; } = new();
    public List<WorkingDay> WorkingDays { get; init; } = new();
    public List<Holiday> Holidays { get; init; } = new();
    public List<StaffSchedule> Exceptions { get; init; } = new();
    /// <summary>
    /// Maps therapist id to its linked user id, which may be null; exceptions are keyed by user, so
    /// this map is the only bridge from a therapist to its exceptions.
    /// </summary>
    public Dictionary<int, int?> TherapistUsers { get; init; } = new();

    /// <summary>
    /// If the therapist is not in the map or has no user id, the filter matches nothing and the
    /// presence is computed with no exceptions at all.
    /// </summary>
    public TherapistDayPresence For(int id, DateTime date)
        => TherapistPresence.For(id, date,
            Availability, WorkingDays, Holidays,
            Exceptions.Where(e => TherapistUsers.TryGetValue(id, out var u)
                                  && u is { } uid && e.UserId == uid));

    public string Week(int id, DateTime date)
    {
        // Steps back to the Saturday that starts the week: Wednesday (3) gives -(4) % 7 = -4,
        // Sunday (0) gives -1, and Saturday (6) gives -(7) % 7 = 0.
        var saturday = date.Date.AddDays(-((int)date.DayOfWeek + 1) % 7);
        return string.Join("\n", Enumerable.Range(0, 7).Select(n =>
        {
            var d = saturday.AddDays(n);
            return $"{PersianCalendarHelper.GetPersianDayName(d)}: {For(id, d).Label}";
        }));
    }

    public static async Task<LocalPresenceSchedule> LoadAsync(ClinicDbContext db)
    {
        // Only the first non-deleted clinic is used; with none, loading fails rather than
        // returning an empty snapshot.
        var clinic = await db.Clinics.AsNoTracking().FirstOrDefaultAsync(c => !c.IsDeleted)
                     ?? throw new InvalidOperationException("Clinic is not loaded");
        // Working days, holidays and exceptions are limited to that clinic, while availability and
        // therapists are not. Only vacation and exception entries are loaded. The queries are
        // awaited one after another because a single EF Core context does not allow concurrent
        // operations.
        return new LocalPresenceSchedule
        {
            Availability = await db.TherapistAvailabilities.AsNoTracking().Where(a => !a.IsDeleted).ToListAsync(),
            WorkingDays = await db.WorkingDays.AsNoTracking().Where(w => w.ClinicId == clinic.Id && !w.IsDeleted).ToListAsync(),
            Holidays = await db.Holidays.AsNoTracking().Where(h => h.ClinicId == clinic.Id && !h.IsDeleted).ToListAsync(),
            Exceptions = await db.StaffSchedules.AsNoTracking()
                .Where(s => s.ClinicId == clinic.Id && !s.IsDeleted
                            && (s.ScheduleType == "vacation" || s.ScheduleType == "exception"))
                .ToListAsync(),
            TherapistUsers = await db.Therapists.AsNoTracking().Where(t => !t.IsDeleted)
                .ToDictionaryAsync(t => t.Id, t => t.UserId),
        };
    }
}
