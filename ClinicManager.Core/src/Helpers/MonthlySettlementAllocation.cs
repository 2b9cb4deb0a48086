using System.Globalization;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Therapist payouts are allocated to Jalali months keyed "yyyy-MM" (e.g. "1404-06"). A key that
/// is not a valid month throws, which callers use to reject malformed allocations.
/// </summary>
public static class MonthlySettlementAllocation
{
    /// <summary>The key of the Jalali month <paramref name="date"/> falls in.</summary>
    public static string MonthKey(DateTime date)
    {
        var (year, month, _) = JalaliDate.ToParts(date);
        return FormattableString.Invariant($"{year:0000}-{month:00}");
    }

    /// <summary>
    /// The month's first day and the first day after it. Throws ArgumentException for a key that
    /// is not "yyyy-MM" with a month from 1 to 12.
    /// </summary>
    public static MonthBounds Bounds(string? monthKey)
    {
        var parts = (monthKey ?? string.Empty).Split('-');
        if (parts.Length != 2 || parts[0].Length != 4 || parts[1].Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || year < 1 || month is < 1 or > 12)
            throw new ArgumentException($"ماه تسویه نامعتبر است: {monthKey}", nameof(monthKey));
        var start = JalaliDate.FromParts(year, month, 1);
        return new MonthBounds(start, start.AddDays(JalaliDate.DaysInMonth(year, month)));
    }
}

/// <summary>
/// A Jalali month: Start is its first day and EndExclusive the day after its last.
/// StartEastern and EndEastern are its first and last calendar days, both inclusive, as date
/// pickers show them.
/// </summary>
public readonly record struct MonthBounds(DateTime Start, DateTime EndExclusive)
{
    public DateTime StartEastern => Start;
    public DateTime EndEastern => EndExclusive.AddDays(-1);
}
