/*
 * Offers Jalali-calendar conversion, formatting and week and month arithmetic for the UI, mostly
 * as one-line wrappers around JalaliDate. A few helpers do their own work instead: short day
 * names, month-key formatting, the Saturday-based week start, relative-date labels and the booking
 * horizon. Day-of-week indexes run from 0 for Saturday to 6 for Friday and are used directly as
 * positions in the day-name arrays. Relative dates and the booking limit are measured from
 * ClinicClock.Today rather than from the system clock.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Helpers;

/// <summary>
/// کمک‌های برنامه روی تقویم جلالی — منطق تاریخ هسته در
/// <see cref="JalaliDate"/> است؛
/// این کلاس فقط لایه‌ای نازک از توابع نمایشی روی آن نگه می‌دارد.
/// </summary>
public static class PersianCalendarHelper
{
    private static readonly string[] PersianMonthNames = JalaliDate.MonthNames;
    private static readonly string[] PersianDayNames = JalaliDate.DayNames;
    /// <summary>
    /// Indexed by GetPersianDayOfWeek, so its order must stay Saturday first through Friday last.
    /// </summary>
    private static readonly string[] PersianDayNamesShort = { "ش", "ی", "د", "س", "چ", "پ", "ج" };

    // ── تبدیل تاریخ ──
    public static (int year, int month, int day) ToPersianDate(this DateTime date) => JalaliDate.ToParts(date);

    public static DateTime ToGregorianDate(int persianYear, int persianMonth, int persianDay)
        => JalaliDate.FromParts(persianYear, persianMonth, persianDay);

    public static int GetPersianYear(DateTime date) => JalaliDate.ToParts(date).Year;

    public static int GetPersianMonth(DateTime date) => JalaliDate.ToParts(date).Month;

    public static int GetPersianDay(DateTime date) => JalaliDate.ToParts(date).Day;

    /// <summary>
    /// Out-of-range months give an empty string instead of throwing, so callers get a blank label.
    /// </summary>
    public static string GetPersianMonthName(int month)
        => month is >= 1 and <= 12 ? PersianMonthNames[month - 1] : "";

    /// <summary>«1404-06» → «شهریور ۱۴۰۴».</summary>
    public static string FormatMonthKey(this string key)
    {
        // Expects exactly "year-month". A wrong part count, a non-numeric month or a month outside
        // 1–12 gives "—". The year part is not parsed; it is only turned into Persian digits as
        // written.
        var parts = key.Split('-');
        if (parts.Length != 2
            || !int.TryParse(parts[1], out var m)
            || m is < 1 or > 12)
            return "—";
        return $"{GetPersianMonthName(m)} {ToPersianDigits(parts[0])}";
    }

    public static string GetPersianMonthName(DateTime date) => JalaliDate.MonthName(ToPersianDate(date).month);

    public static string GetPersianDayName(DateTime date)
    {
        var day = GetPersianDayOfWeek(date);
        // The index is 0–6, which matches the seven-entry PersianDayNames array.
        return PersianDayNames[day];
    }

    public static string GetPersianDayNameShort(DateTime date)
    {
        var day = GetPersianDayOfWeek(date);
        return PersianDayNamesShort[day];
    }

    /// <summary>روز هفته: ۰=شنبه ... ۶=جمعه</summary>
    public static int GetPersianDayOfWeek(DateTime date) => JalaliDate.DayOfWeekIndex(date);

    /// <summary>
    /// Uses the Gregorian DayOfWeek directly, since Friday is the same weekday in both calendars.
    /// </summary>
    public static bool IsFriday(DateTime date) => date.DayOfWeek == DayOfWeek.Friday;

    // ── محاسبات ماه ──
    public static int GetDaysInMonth(int persianYear, int persianMonth)
        => JalaliDate.DaysInMonth(persianYear, persianMonth);

    /// <summary>
    /// Converts to Jalali first, because the Gregorian month length of the same date can differ.
    /// </summary>
    public static int GetDaysInMonth(DateTime date)
    {
        var (y, m, _) = ToPersianDate(date);
        return JalaliDate.DaysInMonth(y, m);
    }

    public static DateTime GetFirstDayOfMonth(int persianYear, int persianMonth)
        => ToGregorianDate(persianYear, persianMonth, 1);

    public static DateTime GetLastDayOfMonth(int persianYear, int persianMonth)
    {
        var days = GetDaysInMonth(persianYear, persianMonth);
        // The month's length is used as the day number, so the result is that month's last day,
        // including in leap years.
        return ToGregorianDate(persianYear, persianMonth, days);
    }

    // ── محاسبات هفته ──
    public static DateTime GetSaturdayOfWeek(DateTime date)
    {
        // در شمسی، شنبه روز اول هفته است
        var dayOfWeek = (int)date.DayOfWeek;
        // تبدیل: یکشنبه=0 -> 1، دوشنبه=1 -> 2، ... شنبه=6 -> 0
        var daysFromSaturday = dayOfWeek == 6 ? 0 : dayOfWeek + 1;
        // The result is truncated to midnight. For example, a Tuesday (2) goes back 3 days and a
        // Saturday goes back 0.
        return date.AddDays(-daysFromSaturday).Date;
    }

    // ── محاسبات ماه/سال ──
    public static DateTime AddMonths(DateTime date, int months) => JalaliDate.AddMonths(date, months);

    public static DateTime AddYears(DateTime date, int years) => JalaliDate.AddYears(date, years);

    // ── فرمت‌ها ──
    public static string ToPersianDigits(int number) => ToPersianDigits(number.ToString());

    public static string ToPersianDigits(string input) => JalaliDate.ToPersianDigits(input);

    public static string ToEnglishDigits(string input) => JalaliDate.ToEnglishDigits(input);

    public static string FormatFullDate(this DateTime date) => JalaliDate.Full(date);

    public static string FormatShortDate(this DateTime date) => JalaliDate.Short(date);

    public static string FormatMonthYear(DateTime date) => JalaliDate.MonthYear(date);

    public static string FormatDayMonth(DateTime date)
    {
        var (_, m, d) = ToPersianDate(date);
        var monthName = GetPersianMonthName(m);
        return $"{ToPersianDigits(d)} {monthName}";
    }

    // ── بررسی ──
    public static bool IsToday(DateTime date)
        => date.Date == ClinicClock.Today;

    public static bool IsLeapYear(int persianYear) => JalaliDate.IsLeapYear(persianYear);

    // ── برای نمایش در UI ──
    public static string GetRelativeDate(DateTime date)
    {
        // Counts whole days between calendar dates, so the time of day has no effect.
        var diff = (date.Date - ClinicClock.Today).Days;

        // The exact ±1 and ±2 cases come before the ranges, so the counted wording applies only to
        // 3–7 days either way. Anything further away falls back to the short date.
        return diff switch
        {
            0 => "امروز",
            1 => "فردا",
            -1 => "دیروز",
            2 => "پس‌فردا",
            -2 => "پریروز",
            > 0 and <= 7 => $"{ToPersianDigits(diff)} روز دیگر",
            < 0 and >= -7 => $"{ToPersianDigits(-diff)} روز پیش",
            _ => FormatShortDate(date)
        };
    }

    /// <summary>
    /// Both name lists are returned as read-only views over the stored arrays.
    /// </summary>
    public static IReadOnlyList<string> GetMonthNames() => PersianMonthNames;

    public static IReadOnlyList<string> GetDayNames() => PersianDayNames;

    // ── محدودیت رزرو (۳ ماه) ──
    public static DateTime GetMaxBookingDate(int monthsAhead = 3)
        => AddMonths(ClinicClock.Today, monthsAhead);
}
