namespace ClinicManager.Core.Helpers;

/// <summary>
/// The date range of a report: both ends are whole days and inclusive. Presets follow the Jalali
/// calendar.
/// </summary>
public static class ReportRange
{
    /// <summary>
    /// Null for a usable range; otherwise the sentence to show. Both dates are required, since an
    /// empty end would otherwise read as "all dates".
    /// </summary>
    public static string? Validate(DateTime? from, DateTime? to)
    {
        if (from is null || to is null)
            return "تاریخ شروع و پایان بازه را انتخاب کنید.";
        if (from.Value.Date > to.Value.Date)
            return "تاریخ شروع نباید بعد از تاریخ پایان باشد.";
        return null;
    }

    /// <summary>۱۴۰۳/۰۱/۰۱ تا ۱۴۰۳/۰۱/۳۱</summary>
    public static string Title(DateTime from, DateTime to) =>
        $"{JalaliDate.Short(from)} تا {JalaliDate.Short(to)}";

    /// <summary>The range for a file name: 1403-01-01_1403-01-31.</summary>
    public static string Slug(DateTime from, DateTime to) =>
        $"{JalaliDate.ShortAscii(from).Replace('/', '-')}_{JalaliDate.ShortAscii(to).Replace('/', '-')}";

    /// <summary>
    /// this_month, last_month or this_year around <paramref name="today"/>, as whole Jalali
    /// months or the whole Jalali year.
    /// </summary>
    public static (DateTime From, DateTime To) Preset(string preset, DateTime today)
    {
        switch (preset)
        {
            case "this_month":
                return (ClinicPeriod.MonthStart(today), ClinicPeriod.MonthEnd(today));
            case "last_month":
                var previous = ClinicPeriod.MonthStart(today).AddDays(-1);
                return (ClinicPeriod.MonthStart(previous), ClinicPeriod.MonthEnd(previous));
            case "this_year":
                var year = JalaliDate.ToParts(today).Year;
                return (JalaliDate.FromParts(year, 1, 1), JalaliDate.FromParts(year, 12, JalaliDate.DaysInMonth(year, 12)));
            default:
                throw new ArgumentOutOfRangeException(nameof(preset), preset, "بازهٔ گزارش ناشناخته است.");
        }
    }
}
