using System.Text;

namespace ClinicManager.Core.Security;

/// <summary>
/// Normalizes user-typed usernames so the same account resolves no matter
/// which keyboard layout the user happens to be in when they type it.
/// Callers use <see cref="Normalize"/> rather than applying ad-hoc
/// trimming/lowercasing.
/// </summary>
public static class UsernameNormalizer
{
    /// <summary>
    /// Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) decimal digits,
    /// routinely produced by the Persian/Arabic keyboard layouts. ASCII
    /// '0'–'9' and all other characters are left untouched.
    /// </summary>
    private const string PersianArabicDigits = "۰۱۲۳۴۵۶۷۸۹٠١٢٣٤٥٦٧٨٩";

    /// <summary>
    /// Applies the full normalization pipeline: Persian/Arabic digits → ASCII
    /// digits, trim, lowercase. Never throws; null or empty input yields an
    /// empty string.
    /// </summary>
    public static string Normalize(string username)
    {
        if (string.IsNullOrEmpty(username)) return string.Empty;

        var sb = new StringBuilder(username.Length);
        foreach (var ch in username)
        {
            var digitIndex = PersianArabicDigits.IndexOf(ch);
            // Persian digits take indexes 0–9 and Arabic-Indic digits 10–19, so index % 10 maps
            // both to the same ASCII digit, for example index 13 becomes '3'.
            sb.Append(digitIndex >= 0 ? (char)('0' + digitIndex % 10) : ch);
        }

        // Digits are converted before trimming, and lowercasing uses the invariant culture so the
        // result does not depend on the machine's locale.
        return sb.ToString().Trim().ToLowerInvariant();
    }
}
