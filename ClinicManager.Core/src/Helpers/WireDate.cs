/*
 * Converts dates and times to and from the invariant text used on the wire. Parsing tries a fixed
 * list of exact formats first, then a general invariant parse, but only for text shaped like
 * yyyy-MM-dd. FromWire also accepts values that are already DateTime or DateTimeOffset. The ToWire
 * methods always emit offset-free text.
 */
using System.Globalization;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Parses and formats the invariant date/time strings exchanged on the wire
/// (ISO-like "yyyy-MM-dd" based formats and "hh:mm[:ss]" times).
/// </summary>
public static class WireDate
{
    /// <summary>
    /// The K patterns accept a zone suffix such as Z or +03:30, and DateTime parsing then converts
    /// the value to local time. FFFFFFF allows zero to seven fraction digits.
    /// </summary>
    private static readonly string[] ExactFormats =
    {
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        "yyyy-MM-ddTHH:mm:ssK"
    };

    public static DateTime Parse(string raw)
    {
        if (TryParse(raw, out var value)) return value;
        throw new FormatException($"قالب زمانی ناشناخته روی سیم: '{raw}'");
    }

    public static bool TryParse(string? raw, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim();
        if (DateTime.TryParseExact(s, ExactFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            return true;
        // Requiring dashes at positions 4 and 7 keeps text like "03/04/2024" from being read in a
        // culture-dependent day or month order.
        if (s.Length < 10 || s[4] != '-' || s[7] != '-') return false;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// A DateTimeOffset becomes local time. Null reaches Parse as null and throws FormatException.
    /// </summary>
    public static DateTime FromWire(object? raw) => raw switch
    {
        DateTime d => d,
        DateTimeOffset o => o.LocalDateTime,
        _ => Parse(raw?.ToString())
    };

    /// <summary>
    /// Null or blank input gives null instead of throwing. Anything else behaves exactly like
    /// FromWire.
    /// </summary>
    public static DateTime? FromWireNullable(object? raw)
    {
        if (raw is null) return null;
        var s = raw as string ?? raw.ToString();
        if (string.IsNullOrWhiteSpace(s)) return null;
        return FromWire(raw);
    }

    public static TimeSpan ParseTime(string raw)
    {
        if (TryParseTime(raw, out var value)) return value;
        throw new FormatException($"قالب ساعت ناشناخته روی سیم: '{raw}'");
    }

    public static bool TryParseTime(string? raw, out TimeSpan value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim();
        // A plain time such as "08:30" is tried first. A full date-time string falls back to its
        // time of day.
        if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out value)) return true;
        if (TryParse(s, out var dateTime))
        {
            value = dateTime.TimeOfDay;
            return true;
        }
        return false;
    }

    public static string ToWire(DateTime value) =>
        value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    public static string ToWireDate(DateTime value) =>
        value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// "hh" is the hours component only, so days are dropped. Example: 1.02:30 becomes "02:30:00".
    /// </summary>
    public static string ToWireTime(TimeSpan value) =>
        value.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

    public static string ToWireHourMinute(TimeSpan value) =>
        value.ToString("hh\\:mm", CultureInfo.InvariantCulture);
}
