using System.Globalization;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Numbers as screens show them: Persian digits and the Persian decimal separator (٫).
/// </summary>
public static class PersianNumber
{
    /// <summary>Latin digits in the text become Persian; a '.' becomes '٫'.</summary>
    public static string Convert(string? text) =>
        JalaliDate.ToPersianDigits(text?.Replace('.', '٫'));

    /// <summary>Always <paramref name="digits"/> decimals: 4.5 with 1 gives ۴٫۵, 4 gives ۴٫۰.</summary>
    public static string Decimal(decimal value, int digits) =>
        Convert(value.ToString("F" + digits, CultureInfo.InvariantCulture));

    public static string Decimal(double value, int digits) =>
        Convert(value.ToString("F" + digits, CultureInfo.InvariantCulture));

    /// <summary>At most <paramref name="digits"/> decimals, trailing zeros dropped: 4.50 gives ۴٫۵, 4.00 gives ۴.</summary>
    public static string Trimmed(decimal value, int digits) =>
        Convert(Math.Round(value, digits, MidpointRounding.AwayFromZero)
            .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture));
}
