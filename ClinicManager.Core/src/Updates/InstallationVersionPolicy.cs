using System;

namespace ClinicManager.Core.Updates;

/// <summary>
/// What the installer should do with the database it finds already on disk.
/// </summary>
public enum InstallationAction
{
    /// <summary>Nothing installed yet.</summary>
    FreshInstall,
    /// <summary>The bundled build is newer than the installed one.</summary>
    Update,
    /// <summary>The bundled build is not newer, or a version could not be read.</summary>
    Reinstall
}

/// <summary>
/// Decides whether a (re)install is an Update or a Reinstall, given what is
/// already on disk.
///
/// This decision gates whether the existing database is preserved, so it must
/// fail toward Reinstall.
/// </summary>
public static class InstallationVersionPolicy
{
    public static InstallationAction Decide(bool isInstalled, string? installedVersion,
        string? bundledVersion)
    {
        // FreshInstall depends only on the install flag; the versions are not read.
        if (!isInstalled)
            return InstallationAction.FreshInstall;

        // Update needs both versions to parse and bundled to be strictly greater. A parse failure
        // on either side, an equal version or an older bundled build all give Reinstall.
        return TryParse(installedVersion, out var installed)
               && TryParse(bundledVersion, out var bundled)
               && bundled > installed
            ? InstallationAction.Update
            : InstallationAction.Reinstall;
    }

    /// <summary>
    /// "3.29.0", "v3.29.1.2" → Version. An unreadable side makes this return
    /// false, and the caller reinstalls. Digits outside ASCII are normalised first.
    /// </summary>
    private static bool TryParse(string? value, out Version version)
    {
        // Null becomes empty, which Version.TryParse rejects, so a missing version gives
        // Reinstall.
        var trimmed = (value ?? string.Empty).Trim().TrimStart('v', 'V');
        // Version.TryParse needs two to four numeric parts; "3" alone or "3.29.0-beta" fails and
        // so leads to Reinstall.
        return Version.TryParse(NormalizeDigits(trimmed), out version!);
    }

    /// <summary>
    /// Extended Arabic-Indic and Arabic-Indic → ASCII.
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        if (value.Length == 0) return value;
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Maps each digit in both ranges to '0' through '9' by its offset; U+06F5 becomes '5'.
            // Other characters are left as they are.
            chars[i] = chars[i] switch
            {
                >= '\u06F0' and <= '\u06F9' => (char)('0' + chars[i] - '\u06F0'),
                >= '\u0660' and <= '\u0669' => (char)('0' + chars[i] - '\u0660'),
                _ => chars[i]
            };
        }
        return new string(chars);
    }
}
