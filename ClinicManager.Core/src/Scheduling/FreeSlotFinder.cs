namespace ClinicManager.Core.Scheduling;

/// <summary>
/// Pure (I/O-free, ORM-free) helpers for finding a small free slot on one
/// person's schedule. Busy ranges are plain <c>(StartTime, EndTime)</c> pairs
/// rather than <c>Appointment</c> or <c>PhoneAppointment</c> instances so a
/// caller can freely merge the two appointment types (and filter by
/// date/employee however it needs to) before handing the result here — no
/// assumption is made here about which column name or which employee field a
/// given entity uses.
/// </summary>
public static class FreeSlotFinder
{
    public const int DefaultGranularityMinutes = 15;

    /// <summary>
    /// Returns the first <paramref name="granularityMinutes"/>-aligned slot,
    /// at or after <paramref name="windowStart"/>, that is at least
    /// <paramref name="neededMinutes"/> long and end-exclusively clear of every
    /// range in <paramref name="busy"/> (any overlap counts as busy). Falls
    /// back to <paramref name="windowStart"/> itself when the whole window is
    /// fully booked — the caller should then show a caption rather than a
    /// real slot time.
    ///
    /// <paramref name="neededMinutes"/> &lt;= 0 defaults to the granularity,
    /// i.e. "any 15-minute free slot counts as free" rather than a degenerate
    /// every-start-passes.
    /// </summary>
    public static TimeSpan FirstFreeStart(
        TimeSpan windowStart,
        IEnumerable<(TimeSpan Start, TimeSpan End)> busy,
        int windowMinutes = 60,
        int neededMinutes = DefaultGranularityMinutes,
        int granularityMinutes = DefaultGranularityMinutes)
    {
        var ranges = (busy ?? Enumerable.Empty<(TimeSpan Start, TimeSpan End)>())
            .Where(b => b.End > b.Start)
            .ToList();
        // With no valid busy ranges, the window start is returned at once without any stepping.
        if (ranges.Count == 0) return windowStart;

        var step = granularityMinutes > 0 ? granularityMinutes : DefaultGranularityMinutes;
        var needed = TimeSpan.FromMinutes(neededMinutes > 0 ? neededMinutes : step);
        var windowEnd = windowStart + TimeSpan.FromMinutes(windowMinutes);

        // Candidates start at windowStart, not at clock multiples of the step. For example, 09:05
        // with 15-minute steps tries 09:05, 09:20, 09:35 and 09:50. A slot may also run past
        // windowEnd.
        for (var candidate = windowStart; candidate < windowEnd; candidate += TimeSpan.FromMinutes(step))
        {
            var candidateEnd = candidate + needed;
            // Ranges are half-open, so a booking ending at 10:00 does not block a slot starting at
            // 10:00.
            if (!ranges.Any(b => b.Start < candidateEnd && b.End > candidate))
                return candidate;
        }

        return windowStart;
    }

    /// <summary>
    /// True when no <paramref name="neededMinutes"/>-long slot fits inside the
    /// window at all — see <see cref="FirstFreeStart"/>'s fallback.
    /// </summary>
    public static bool IsFullyBooked(
        TimeSpan windowStart,
        IEnumerable<(TimeSpan Start, TimeSpan End)> busy,
        int windowMinutes = 60,
        int neededMinutes = DefaultGranularityMinutes,
        int granularityMinutes = DefaultGranularityMinutes)
    {
        // Unlike FirstFreeStart, zero-length ranges are kept here, but they can never satisfy the
        // overlap test below.
        var ranges = (busy ?? Enumerable.Empty<(TimeSpan Start, TimeSpan End)>()).ToList();
        if (ranges.Count == 0) return false;

        var free = FirstFreeStart(windowStart, ranges, windowMinutes, neededMinutes, granularityMinutes);
        var needed = TimeSpan.FromMinutes(neededMinutes > 0 ? neededMinutes : granularityMinutes);
        var freeEnd = free + needed;
        // The fallback start equals windowStart, so testing whether that returned slot overlaps
        // anything tells a real free slot apart from the "fully booked" fallback.
        return ranges.Any(b => b.Start < freeEnd && b.End > free);
    }
}
