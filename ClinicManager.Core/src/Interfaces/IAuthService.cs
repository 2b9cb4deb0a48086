using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Authentication service interface
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// A failed login still returns a LoginResult; check Success, ServerStatusCode and
    /// RetryAfterSeconds rather than expecting an exception.
    /// </summary>
    Task<LoginResult> LoginAsync(string username, string password);
    void Logout();
    User? GetCurrentUser();
    bool IsLoggedIn { get; }
    Task<bool> ValidateTokenAsync();
    /// <summary>
    /// Re-reads the cached current user's flags from their source of truth rather than
    /// trusting the copy captured at login. Returns false when there is no local user
    /// (nothing to refresh).
    /// </summary>
    Task<bool> RevalidateCurrentUserAsync();
    Task<bool> RefreshTokenAsync();
    Task<SetupAdminResult> SetupInitialAdminAsync(string username, string password);
    Task<bool> HasAdminUserAsync();

    /// <summary>
    /// The connected account's current data workspace — "admin" or "ops".
    /// Always "admin" by default.
    /// </summary>
    string Workspace => "admin";

    /// <summary>
    /// Switches the connected account between its admin and ops workspaces. Returns false
    /// by default.
    /// </summary>
    bool SwitchWorkspace(string workspace) => false;
}

/// <summary>
/// Result of the first-run admin setup
/// </summary>
public class SetupAdminResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public User? Admin { get; set; }
}

/// <summary>
/// Result of a login attempt.
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    /// <summary>Clinic the login should switch to, when set.</summary>
    public int? SwitchToClinicId { get; set; }
    public string? Message { get; set; }
    public User? User { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>HTTP status returned by the backend login endpoint (0 = could not reach or not configured).</summary>
    public int ServerStatusCode { get; set; }
    /// <summary>Seconds the server asked us to wait (only set on rate-limit, 429).</summary>
    public int? RetryAfterSeconds { get; set; }
}
