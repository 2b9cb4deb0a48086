namespace ClinicManager.Core.Models;

public static class DayOfWeekPersianExtensions
{
    /// <summary>
    /// Maps by name: DayOfWeekPersian starts at Saturday and System.DayOfWeek at Sunday, so a cast
    /// would shift every day by one.
    /// </summary>
    public static DayOfWeek ToStandardDayOfWeek(this DayOfWeekPersian day) =>
        Enum.Parse<DayOfWeek>(day.ToString());
}
