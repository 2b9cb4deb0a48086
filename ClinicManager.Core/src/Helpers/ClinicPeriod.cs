namespace ClinicManager.Core.Helpers;

/// <summary>
/// Jalali week and month boundaries shared by reporting, payment guards, and
/// unpaid-session checks.
/// </summary>
public static class ClinicPeriod
{
    /// <summary>
    /// Goes back to the first day of the Jalali week; the time of day is dropped.
    /// </summary>
    public static DateTime WeekStart(DateTime date)
        => date.Date.AddDays(-JalaliDate.DayOfWeekIndex(date));

    public static DateTime MonthStart(DateTime date)
    {
        var (y, m, _) = JalaliDate.ToParts(date);
        return JalaliDate.FromParts(y, m, 1);
    }

    public static DateTime MonthEnd(DateTime date)
    {
        var (y, m, _) = JalaliDate.ToParts(date);
        // The month end is the last day at midnight, so callers compare whole dates against it.
        return JalaliDate.FromParts(y, m, JalaliDate.DaysInMonth(y, m));
    }
}
