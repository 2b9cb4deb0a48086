using System.Text.RegularExpressions;

namespace ClinicManager.Core.Validation;

/// <summary>
/// The single rule for what a username may contain.
/// </summary>
public static class UsernameValidator
{
    /// <summary>
    /// ASCII letters, digits, '.', '_' and '-' only — nothing else, so the name
    /// stays safe as a file name or as a command-line argument.
    /// </summary>
    private static readonly Regex LoginSafe = new(@"^[A-Za-z0-9._-]+\z", RegexOptions.Compiled);

    /// <summary>True when <paramref name="username"/> is safe to use as a file name or command-line argument.</summary>
    public static bool IsLoginSafe(string username)
    {
        // Null, empty or whitespace-only input is rejected before the pattern runs, so an
        // all-space name never reaches the regex.
        if (string.IsNullOrWhiteSpace(username)) return false;
        // The match runs on the raw value, so " bob " is rejected here; the checked form is the
        // stored form.
        return LoginSafe.IsMatch(username);
    }
}
