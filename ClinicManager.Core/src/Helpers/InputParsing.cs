using System.Globalization;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Shared numeric input normalisation for user-facing form fields.
///
/// Digits the desktop client must parse in whichever alphabet they arrive:
///
/// - Arabic-Indic digits (٠–٩, U+0660–U+0669)
/// - Persian digits (۰–۹, U+06F0–U+06F9)
///
/// Plain <c>int.TryParse</c> understands neither of them, so digits are
/// normalised before parsing; non-digit characters (letters, spaces, Latin
/// separators) remain unchanged so they still fail validation where
/// appropriate.
/// </summary>
public static class InputParsing
{
    /// <summary>
    /// Converts Arabic-Indic (٠–٩) and Persian (۰–۹) digits to Latin (0–9)
    /// while leaving every other character untouched.
    /// </summary>
    public static string ToLatinDigits(string? text)
    {
        // Null becomes empty, so this method never returns null.
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Each digit range is contiguous, so subtracting its zero gives the digit value; for
            // example, '۷' becomes '7'.
            if (c is >= '۰' and <= '۹')
                sb.Append((char)('0' + (c - '۰')));
            else if (c is >= '٠' and <= '٩')
                sb.Append((char)('0' + (c - '٠')));
            else
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Convenience wrapper: normalise digits, trim, then parse as an integer
    /// inside an inclusive range.
    /// </summary>
    public static bool TryParseIntInRange(string? text, int min, int max, out int value)
    {
        value = 0;
        var normalized = ToLatinDigits(text)?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return false;

        // The invariant culture and integer style keep this parse the same regardless of the
        // culture CalendarBootstrap installs.
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return false;
        // The range is inclusive at both ends, and value stays 0 whenever false is returned.
        if (n < min || n > max)
            return false;
        value = n;
        return true;
    }
}
