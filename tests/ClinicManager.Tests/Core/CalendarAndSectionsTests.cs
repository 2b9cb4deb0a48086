/*
 * Checks the Jalali calendar helpers and the features built on them: date conversion and
 * formatting, month arithmetic, the clinic's weekly schedule and holidays, section-key parsing,
 * settlement month bounds, report ranges, Persian number formatting and fee scaling.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;

namespace ClinicManager.Tests.Core;

public class CalendarAndSectionsTests
{
    [Fact]
    public void Jalali_dates_convert_format_and_add_months_within_month_length()
    {
        var nowruz = new DateTime(2024, 3, 20);
        // 20 March 2024 is 1 Farvardin 1403, the first day of the Jalali year.
        Assert.Equal((1403, 1, 1), JalaliDate.ToParts(nowruz));
        Assert.Equal("1403/01/01", JalaliDate.ShortAscii(nowruz));
        Assert.Equal("۱۴۰۳/۰۱/۰۱", JalaliDate.Short(nowruz));
        // Index 4 for a Wednesday fits counting from Saturday as 0.
        Assert.Equal(4, JalaliDate.DayOfWeekIndex(nowruz)); // a Wednesday
        // Month 7 has only 30 days, so adding one month to day 31 of month 6 clamps to 1403/07/30.
        Assert.Equal(JalaliDate.FromParts(1403, 7, 30), JalaliDate.AddMonths(JalaliDate.FromParts(1403, 6, 31), 1));
        // Adding a month to the last month rolls over into month 1 of the next year.
        Assert.Equal(JalaliDate.FromParts(1404, 1, 1), JalaliDate.AddMonths(JalaliDate.FromParts(1403, 12, 1), 1));
        Assert.Equal(JalaliDate.FromParts(1403, 12, 30), ClinicPeriod.MonthEnd(JalaliDate.FromParts(1403, 12, 5)));
    }

    [Fact]
    public void Clinic_week_maps_persian_weekdays_and_holidays_close_days()
    {
        var saturday = new DateTime(2024, 3, 23);
        var rows = new[]
        {
            new WorkingDay { Id = 1, DayOfWeek = DayOfWeekPersian.Saturday, IsWorkingDay = false },
            new WorkingDay { Id = 2, DayOfWeek = DayOfWeekPersian.Sunday, IsWorkingDay = true,
                StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(17) },
        };
        // Saturday has a row marked as not working, so it is closed even though a row exists.
        Assert.False(ClinicWorkingWeek.ForDay(rows, saturday).IsWorkingDay);
        Assert.Equal(TimeSpan.FromHours(9), ClinicWorkingWeek.ForDay(rows, saturday.AddDays(1)).StartTime);
        // Saturday plus 6 days is a Friday, which has no row, and a day with no row counts as
        // closed.
        Assert.False(ClinicWorkingWeek.ForDay(rows, saturday.AddDays(6)).IsWorkingDay); // Friday, no row

        // The span crosses a year end, and IsRecurringYearly makes it match the same calendar
        // dates in later years, so 3 January 2030 falls inside.
        var newYear = new Holiday { Date = new DateTime(2023, 12, 20), EndDate = new DateTime(2024, 1, 5), IsRecurringYearly = true };
        Assert.True(TherapistFirstFree.HolidayMatches(newYear, new DateTime(2030, 1, 3)));
        Assert.False(TherapistFirstFree.HolidayMatches(newYear, new DateTime(2030, 6, 1)));
        newYear.IsActive = false;
        // An inactive holiday never matches, even on a date inside its span.
        Assert.False(TherapistFirstFree.HolidayMatches(newYear, new DateTime(2030, 1, 3)));
    }

    [Fact]
    public void Clinic_sections_keep_known_keys_once_in_catalog_order()
    {
        // Keys are trimmed and matched regardless of case, unknown keys are dropped, duplicates
        // are kept once, and the result follows catalog order (clients before sessions) rather
        // than input order.
        Assert.Equal(new[] { "clients", "sessions" }, ClinicSections.Parse(" Sessions,clients,bogus,clients"));
        Assert.Equal("[\"clients\",\"sessions\"]", ClinicSections.Serialize(new[] { "sessions", "clients" }));
        // Dashboard and MyAccount come before any section's own menus.
        Assert.Equal(new[] { "Dashboard", "MyAccount", "Clients" }, ClinicSections.MenusFor(new[] { "clients", "sessions" }).Take(3));
    }

    [Fact]
    public void Settlement_months_and_report_ranges_follow_jalali_months()
    {
        // Month keys are "yyyy-MM" in Jalali; the end is given both as an exclusive next-month
        // start and as the month's last day.
        var bounds = MonthlySettlementAllocation.Bounds("1403-12");
        Assert.Equal(JalaliDate.FromParts(1403, 12, 1), bounds.Start);
        Assert.Equal(JalaliDate.FromParts(1404, 1, 1), bounds.EndExclusive);
        Assert.Equal(JalaliDate.FromParts(1403, 12, 30), bounds.EndEastern);
        Assert.Equal("1403-12", MonthlySettlementAllocation.MonthKey(bounds.EndEastern));
        // Month 13 and a slash separator are both refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => MonthlySettlementAllocation.Bounds("1403-13"));
        Assert.Throws<ArgumentException>(() => MonthlySettlementAllocation.Bounds("1403/01"));

        // "last_month" from 1404/01/15 is month 1403-12, so its range equals the bounds above.
        var (from, to) = ReportRange.Preset("last_month", JalaliDate.FromParts(1404, 1, 15));
        Assert.Equal((bounds.StartEastern, bounds.EndEastern), (from, to));
        Assert.Null(ReportRange.Validate(from, to));
        // Validate returns null when valid and a message when from is after to or an end is
        // missing.
        Assert.NotNull(ReportRange.Validate(to, from));
        Assert.NotNull(ReportRange.Validate(from, null));
        // The trailing zero is dropped and Persian digits with the Persian decimal separator are
        // used.
        Assert.Equal("۴٫۵", PersianNumber.Trimmed(4.50m, 2));
        // 900,000 × 60 / 45 = 1,200,000.
        Assert.Equal(1_200_000m, SessionFeeCalculator.ComputeFee(900_000m, 60, 45));
    }
}
