using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Scheduling;

/// <summary>The next free place for one member of the team, as the directory shows it.
/// نزدیک‌ترین زمان آزاد یک عضو تیم، چنان‌که دفترچهٔ عملی آن را نشان می‌دهد.</summary>
public sealed record TherapistFirstFreeEntry(
    Therapist Therapist,
    DateTime? FirstFreeDate,
    TimeSpan? FirstFreeStart,
    bool HasOwnAvailability);

/// <summary>
/// Finds each member's first free slot from her own programme, the day's holidays and the clinic
/// programme.
/// نخستین بازهٔ آزادِ هر عضوِ تیم را از برنامهٔ خودش، تعطیلاتِ روز و برنامهٔ مرکز می‌یابد.
/// </summary>
public static class TherapistFirstFree
{
    /// <summary>How a name is ordered and sought.
    /// چگونگی مرتب‌سازی و جست‌وجوی یک نام.</summary>
    public static string SearchKey(string? value) => PersonIdentity.NameKey(value, null);

    public static bool HolidayMatches(Holiday holiday, DateTime day)
    {
        if (holiday.IsDeleted || !holiday.IsActive)
        {
            return false;
        }
        var start = holiday.Date.Date;
        // A holiday with no end date covers only its start date.
        var end = (holiday.EndDate ?? holiday.Date).Date;
        if (!holiday.IsRecurringYearly)
        {
            return start <= day.Date && day.Date <= end;
        }
        // Month*100+Day gives a sortable key ignoring the year, e.g. 20 March is 320 and 2 April
        // is 402.
        var startMd = start.Month * 100 + start.Day;
        var endMd = end.Month * 100 + end.Day;
        var dayMd = day.Month * 100 + day.Day;
        // A recurring range whose end key is below its start wraps past the new year, e.g. 1220 to
        // 0105 matches 1225 and 0103 but not 0601.
        return startMd <= endMd
            ? startMd <= dayMd && dayMd <= endMd
            : dayMd >= startMd || dayMd <= endMd;
    }

    /// <summary>
    /// A therapist's own programme row for one day: the latest one in effect on that weekday, or null.
    /// ردیف برنامهٔ خودِ یک درمان‌گر برای یک روز: تازه‌ترین ردیفِ معتبر برای آن روزِ هفته، یا null.
    /// </summary>
    public static TherapistAvailability? OwnFor(IEnumerable<TherapistAvailability> rows, int id, DateTime day) =>
        rows.Where(a => a.TherapistId == id
            && !a.IsDeleted
            && a.DayOfWeek == day.DayOfWeek
            && a.EffectiveFrom.Date <= day.Date
            && (a.EffectiveTo == null || a.EffectiveTo.Value.Date >= day.Date))
        .OrderByDescending(a => a.EffectiveFrom)
        .ThenByDescending(a => a.Id)
        .FirstOrDefault();

    /// <summary>The working window on one day for one therapist: her own programme if she is available,
    /// else the clinic's; null on a holiday or when neither works.
    /// بازهٔ کاری یک روز برای یک درمان‌گر: برنامهٔ خودش اگر در دسترس باشد، وگرنه برنامهٔ مرکز؛
    /// در تعطیلی یا وقتی هیچ‌کدام کار نمی‌کنند null.</summary>
    public static WorkingHours? WorkingWindow(
        int id, DateTime day,
        IEnumerable<TherapistAvailability> availability,
        IEnumerable<WorkingDay> workingDays,
        IEnumerable<Holiday> holidays)
    {
        if (holidays.Any(h => HolidayMatches(h, day)))
        {
            return null;
        }
        var own = OwnFor(availability, id, day);
        var clinic = ClinicWorkingWeek.ForDay(workingDays, day);
        // The clinic's hours are used when she has no own row or her row is marked unavailable; a
        // day is closed only when both say so.
        if (own?.IsAvailable != true && !clinic.IsWorkingDay)
        {
            return null;
        }
        return new WorkingHours
        {
            IsWorkingDay = true,
            StartTime = own?.IsAvailable == true ? own.StartTime : clinic.StartTime,
            EndTime = own?.IsAvailable == true ? own.EndTime : clinic.EndTime,
            BreakStartTime = own?.IsAvailable == true ? own.BreakStartTime : clinic.BreakStartTime,
            BreakEndTime = own?.IsAvailable == true ? own.BreakEndTime : clinic.BreakEndTime,
        };
    }

    /// <summary>The day's slots from the working window, skipping the break, marked taken where the
    /// therapist has a booking, minus any slot already passed.
    /// بازه‌های آن روز از بازهٔ کاری، بدون زمان استراحت؛ بازه‌ای که رزرو دارد گرفته‌شده علامت می‌خورد
    /// و بازهٔ گذشته حذف می‌شود.</summary>
    public static List<TimeSlot> Slots(
        int id, DateTime day, int duration, DateTime now,
        IEnumerable<TherapistAvailability> availability,
        IEnumerable<WorkingDay> workingDays,
        IEnumerable<Holiday> holidays,
        IEnumerable<Appointment> appointments)
    {
        // A zero or negative step would never advance the loop.
        if (duration <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }
        var working = WorkingWindow(id, day, availability, workingDays, holidays);
        if (working == null)
        {
            return [];
        }
        var (start, end) = (working.StartTime, working.EndTime);
        var (breakStart, breakEnd) = (working.BreakStartTime, working.BreakEndTime);
        // Cancelled and no-show bookings do not block a slot.
        var booked = appointments
            .Where(a => a.TherapistId == id && !a.IsDeleted
                && a.AppointmentDate.Date == day.Date
                && a.Status is not "cancelled" and not "no_show")
            .ToArray();
        var list = new List<TimeSlot>();
        var step = TimeSpan.FromMinutes(duration);
        var cur = start;
        // A slot must end by the window's end, so with 09:00 to 12:00 and 50 minutes the last slot
        // starts at 10:40 and the rest of the hour is unused.
        while (cur + step <= end)
        {
            var slotEnd = cur + step;
            // Any slot touching the break jumps to the break's end, so later slots line up from
            // there, not from the original grid.
            if (breakStart.HasValue && breakEnd.HasValue && cur < breakEnd && slotEnd > breakStart)
            {
                cur = breakEnd.Value;
                continue;
            }
            // On today only slots starting strictly after the current time are kept; other days
            // keep all.
            if (day.Date != now.Date || cur > now.TimeOfDay)
            {
                // Two spans overlap when each starts before the other ends, so a booking ending
                // exactly at a slot's start does not take it.
                var taken = booked.Any(a => a.StartTime < slotEnd && a.EndTime > cur);
                list.Add(new TimeSlot
                {
                    StartTime = cur,
                    EndTime = slotEnd,
                    IsAvailable = !taken,
                    Reason = taken ? "رزرو شده" : null,
                });
            }
            cur += step;
        }
        return list;
    }

    /// <summary>
    /// For every active therapist, or only the given one, the first free slot in the coming days —
    /// her own programme or else the clinic's, no holiday, that day's bookings and any slot already
    /// passed. A therapist with no programme of her own in those days is not searched. Free ones come
    /// first, then those with a programme, then the rest.
    /// برای هر درمان‌گر فعال، یا تنها درمان‌گر داده‌شده، نخستین بازهٔ آزاد در روزهای پیشِ رو؛ با برنامهٔ
    /// خودش یا برنامهٔ مرکز، بدون تعطیلی، رزروهای همان روز و بازهٔ گذشته. درمان‌گری که در این روزها
    /// برنامهٔ خودش را ندارد جست‌وجو نمی‌شود. نخست آزادها، سپس دارندگان برنامه، و در آخر بقیه.
    /// </summary>
    public static List<TherapistFirstFreeEntry> Calculate(
        IEnumerable<Therapist> therapists,
        IEnumerable<TherapistAvailability> availability,
        IEnumerable<WorkingDay> workingDays,
        IEnumerable<Holiday> holidays,
        IEnumerable<Appointment> appointments,
        int duration,
        DateTime now,
        int days = 14,
        int? ownTherapistId = null)
    {
        // The search never looks beyond 14 days or fewer than one, whatever the caller passes.
        days = Math.Clamp(days, 1, 14);
        var byTherapist = availability
            .Where(a => !a.IsDeleted)
            .ToLookup(a => a.TherapistId);
        var bookedByTherapist = appointments
            .Where(a => !a.IsDeleted)
            .ToLookup(a => a.TherapistId);
        // The clinic week is resolved once and reused for every therapist and day.
        var clinic = ClinicWorkingWeek.Resolve(workingDays);
        var allHolidays = holidays.ToArray();
        var list = new List<TherapistFirstFreeEntry>();
        foreach (var t in therapists.Where(t =>
            t.IsActive && !t.IsDeleted && (ownTherapistId == null || t.Id == ownTherapistId)))
        {
            var own = byTherapist[t.Id].ToArray();
            // The search is skipped entirely unless at least one day in range has an available own
            // row; clinic hours alone never qualify a therapist.
            var hasOwn = Enumerable.Range(0, days).Any(i =>
                OwnFor(own, t.Id, now.Date.AddDays(i))?.IsAvailable == true);
            DateTime? firstFreeDate = null;
            TimeSpan? firstFreeStart = null;
            if (hasOwn)
            {
                for (var i = 0; i < days; i++)
                {
                    var day = now.Date.AddDays(i);
                    // Clinic hours can still fill a day inside the search once the therapist has
                    // an own programme somewhere in the range.
                    var slot = Slots(t.Id, day, duration, now, own, clinic, allHolidays, bookedByTherapist[t.Id])
                        .FirstOrDefault(s => s.IsAvailable);
                    if (slot != null)
                    {
                        firstFreeDate = day;
                        firstFreeStart = slot.StartTime;
                        break;
                    }
                }
            }
            list.Add(new TherapistFirstFreeEntry(t, firstFreeDate, firstFreeStart, hasOwn));
        }
        // Group 0 is found free, 1 has a programme but no free slot, 2 has no programme; within a
        // group, earlier date and start come first, then name.
        return list
            .OrderBy(e => e.FirstFreeDate.HasValue ? 0 : e.HasOwnAvailability ? 1 : 2)
            .ThenBy(e => e.FirstFreeDate)
            .ThenBy(e => e.FirstFreeStart)
            .ThenBy(e => SearchKey(e.Therapist.FullName), StringComparer.Ordinal)
            .ToList();
    }
}
