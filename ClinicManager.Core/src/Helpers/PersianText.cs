namespace ClinicManager.Core.Helpers;

/// <summary>
/// Comparing Persian text typed in different ways: Arabic ي/ك are written as Persian ی/ک, Persian
/// and Arabic-Indic digits as Latin, zero-width non-joiners as spaces, and runs of whitespace as
/// one space.
/// </summary>
public static class PersianText
{
    public static string NormalizeKey(string? text)
    {
        var value = JalaliDate.ToEnglishDigits(text ?? string.Empty)
            .Replace('ي', 'ی').Replace('ك', 'ک').Replace('\u200C', ' ');
        return string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Equal after <see cref="NormalizeKey"/>, ignoring case.</summary>
    public static bool AreSame(string? a, string? b) =>
        string.Equals(NormalizeKey(a), NormalizeKey(b), StringComparison.OrdinalIgnoreCase);
}
