namespace ClinicManager.Core.Security;

// Single source of truth for the two distinct access-token classes.
//
//  * Offline sentinel - "offline_" + clinicId. It unlocks the local dashboard
//    and is never treated as a real online token (IsRealOnlineToken == false).
//  * Real online JWT - the only token the server accepts.
public static class AuthTokens
{
    /// <summary>
    /// Compared ordinally and case-sensitively, so "Offline_" is not treated as the sentinel.
    /// </summary>
    public const string OfflinePrefix = "offline_";

    /// <summary>
    /// Null and empty tokens also count as not real, so a missing token is never sent as a
    /// credential.
    /// </summary>
    public static bool IsRealOnlineToken(string token)
        => !string.IsNullOrEmpty(token) && !token.StartsWith(OfflinePrefix, System.StringComparison.Ordinal);
}
