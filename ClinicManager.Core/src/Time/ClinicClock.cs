using System;

namespace ClinicManager.Core.Time;

/// <summary>
/// Single source of "now" for the desktop client.
///
/// Returns Tehran wall-clock time at a fixed UTC+03:30, independent of the
/// machine's time zone.
/// </summary>
public static class ClinicClock
{
    /// <summary>
    /// This reads the const declared below it, which is safe because a const is inlined at compile
    /// time and is not a static field initialised in order.
    /// </summary>
    public static readonly TimeSpan TehranOffset =
        TimeSpan.FromMinutes(TehranOffsetMinutes);

    /// <summary>
    /// 210 minutes is 3 hours 30 minutes, fixed with no daylight saving.
    /// </summary>
    public const int TehranOffsetMinutes = 210;

    /// <summary>Test-only seam: freeze the clock to a fixed UTC instant without touching the OS.</summary>
    internal static Func<DateTime>? OverrideUtcNow;

    public static DateTime Now
    {
        get
        {
            // The test override takes priority when it is set. It should return UTC, because the
            // offset is added directly.
            var utc = OverrideUtcNow?.Invoke() ?? DateTime.UtcNow;
            // Marked Unspecified, not Local, so that later .NET conversions do not shift it again
            // by the machine's zone.
            return DateTime.SpecifyKind(utc.Add(TehranOffset), DateTimeKind.Unspecified);
        }
    }

    public static DateTime Today => Now.Date;

    /// <summary>
    /// Each of Today and TimeOfDay reads the clock separately, so using both near midnight can mix
    /// two different instants.
    /// </summary>
    public static TimeSpan TimeOfDay => Now.TimeOfDay;

    // Conversions between UTC and Tehran wall-clock time.

    public static DateTime FromUtc(DateTime utc)
        => DateTime.SpecifyKind((utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).Add(TehranOffset),
                                DateTimeKind.Unspecified);

    /// <summary>
    /// Treats the input as Tehran time whatever its Kind, so 12:00 becomes 08:30 UTC.
    /// </summary>
    public static DateTime ToUtc(DateTime tehranWallClock)
        => DateTime.SpecifyKind(tehranWallClock.Subtract(TehranOffset), DateTimeKind.Utc);
}
