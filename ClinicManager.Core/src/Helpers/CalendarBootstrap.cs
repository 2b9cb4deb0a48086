using System.Globalization;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// The app uses the Gregorian calendar for substantive dates and converts them
/// to Jalali only for display/input. Force Gregorian at startup so the
/// culture is consistent regardless of the host OS regional settings.
/// </summary>
public static class CalendarBootstrap
{
    /// <summary>
    /// Both the current thread and the defaults for new threads are set, so threads started later
    /// also see Gregorian dates.
    /// </summary>
    public static void ForceGregorianCalendar()
    {
        var culture = Normalize(CultureInfo.CurrentCulture);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;

        var uiCulture = Normalize(CultureInfo.CurrentUICulture);
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    /// <summary>
    /// Returns the same instance when it is already Gregorian; otherwise it returns a clone, since
    /// the calendar is changed on the copy rather than on the source.
    /// </summary>
    public static CultureInfo Normalize(CultureInfo source)
    {
        if (source.DateTimeFormat.Calendar is GregorianCalendar)
            return source;

        GregorianCalendar? alternative = null;
        // The culture's own Gregorian variant is preferred when it is one of its optional
        // calendars.
        foreach (var calendar in source.OptionalCalendars)
        {
            if (calendar is GregorianCalendar gregorian)
            {
                alternative = gregorian;
                break;
            }
        }

        var gregorianCulture = (CultureInfo)source.Clone();
        // A plain GregorianCalendar is used when the culture offers none.
        gregorianCulture.DateTimeFormat.Calendar = alternative ?? new GregorianCalendar();
        return gregorianCulture;
    }
}
