/*
 * Lists the fixed discount reasons as lowercase codes with Persian labels, and offers validation
 * and display lookups that match codes exactly and case-sensitively, so "Emdad" is not valid.
 */
namespace ClinicManager.Core.Enums;

/// <summary>
/// دلایل تخفیف.
/// </summary>
public static class DiscountReasons
{
    public const string Other = "other";

    /// <summary>فهرست ثابت؛ مقدار DB همان کد lowercase و برچسب، فارسی رسمی.</summary>
    public static readonly IReadOnlyList<ClinicOption> All =
        new[]
        {
            new ClinicOption("emdad", "کمیته امداد"),
            new ClinicOption("behzisti", "بهزیستی"),
            new ClinicOption("yari_barg", "یاری\u200Cبرگ"),
            new ClinicOption("package", "پکیج جلسات"),
            new ClinicOption("other", "سایر"),
        };

    public static bool IsValid(string? code)
    {
        return !string.IsNullOrWhiteSpace(code)
               && All.Any(o => o.Value == code);
    }

    /// <summary>برچسب فارسیِ ثبت‌شده برای نمایش/گزارش.</summary>
    public static string? Display(string? code, string? text = null)
    {
        // Blank codes give null rather than a dash.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Free text replaces the label only for "other": ("other", " note ") gives "note", while
        // ("other", null) gives "سایر".
        if (code == Other && !string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        // Unlisted codes are returned unchanged.
        return All.FirstOrDefault(o => o.Value == code)?.Display ?? code;
    }
}
