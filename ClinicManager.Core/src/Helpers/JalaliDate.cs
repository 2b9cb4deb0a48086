using System.Globalization;
using ClinicManager.Core.Money;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// The Jalali (Persian) calendar for the whole program: conversion, month arithmetic and the date
/// texts. Day index 0 is Saturday and 6 is Friday. Texts with Persian digits are for screens;
/// ShortAscii keeps Latin digits for SMS and exports.
/// </summary>
public static class JalaliDate
{
    private static readonly PersianCalendar Calendar = new();

    public static readonly string[] MonthNames =
    {
        "فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور",
        "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند"
    };

    /// <summary>Saturday first, in the order of <see cref="DayOfWeekIndex"/>.</summary>
    public static readonly string[] DayNames =
    {
        "شنبه", "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه"
    };

    public static (int Year, int Month, int Day) ToParts(DateTime date) =>
        (Calendar.GetYear(date), Calendar.GetMonth(date), Calendar.GetDayOfMonth(date));

    public static DateTime FromParts(int year, int month, int day) =>
        Calendar.ToDateTime(year, month, day, 0, 0, 0, 0);

    public static int DaysInMonth(int year, int month) => Calendar.GetDaysInMonth(year, month);

    public static bool IsLeapYear(int year) => Calendar.IsLeapYear(year);

    /// <summary>0 for Saturday through 6 for Friday.</summary>
    public static int DayOfWeekIndex(DateTime date) => ((int)date.DayOfWeek + 1) % 7;

    public static string MonthName(int month) => MonthNames[month - 1];

    /// <summary>
    /// Adds Jalali months, keeping the time of day; a day past the new month's end becomes its
    /// last day (31 Shahrivar + 1 month gives 30 Mehr).
    /// </summary>
    public static DateTime AddMonths(DateTime date, int months)
    {
        var (y, m, d) = ToParts(date);
        var index = y * 12 + (m - 1) + months;
        var year = index / 12;
        var month = index % 12 + 1;
        return FromParts(year, month, Math.Min(d, DaysInMonth(year, month))) + date.TimeOfDay;
    }

    public static DateTime AddYears(DateTime date, int years) => AddMonths(date, years * 12);

    /// <summary>1403/01/05 in Persian digits.</summary>
    public static string Short(DateTime date) => ToPersianDigits(ShortAscii(date));

    /// <summary>1403/01/05 in Latin digits.</summary>
    public static string ShortAscii(DateTime date)
    {
        var (y, m, d) = ToParts(date);
        return $"{y:0000}/{m:00}/{d:00}";
    }

    /// <summary>1403/01/05 14:30 in Persian digits.</summary>
    public static string ShortWithTime(DateTime date) =>
        ToPersianDigits($"{ShortAscii(date)} {date:HH:mm}");

    /// <summary>شنبه ۵ فروردین ۱۴۰۳</summary>
    public static string Full(DateTime date) => $"{DayNames[DayOfWeekIndex(date)]} {DayMonthYear(date)}";

    /// <summary>۵ فروردین ۱۴۰۳</summary>
    public static string DayMonthYear(DateTime date)
    {
        var (y, m, d) = ToParts(date);
        return ToPersianDigits($"{d} {MonthName(m)} {y}");
    }

    /// <summary>فروردین ۱۴۰۳</summary>
    public static string MonthYear(DateTime date)
    {
        var (y, m, _) = ToParts(date);
        return ToPersianDigits($"{MonthName(m)} {y}");
    }

    public static string ToPersianDigits(this string? input) => TomanText.ToPersianDigits(input);

    public static string ToPersianDigits(this int value) => ToPersianDigits(value.ToString());

    /// <summary>Persian and Arabic-Indic digits become Latin; everything else is kept.</summary>
    public static string ToEnglishDigits(this string? input) => TomanText.ToLatinDigits(input);
}
