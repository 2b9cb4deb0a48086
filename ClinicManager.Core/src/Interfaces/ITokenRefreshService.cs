namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Interface for token refresh service.
/// </summary>
public interface ITokenRefreshService
{
    /// <summary>
    /// Refreshes the current token.
    /// </summary>
    Task<bool> RefreshTokenAsync();

    /// <summary>
    /// Checks if the token needs refresh.
    /// </summary>
    bool NeedsRefresh();

    /// <summary>
    /// Gets the token expiration time.
    /// </summary>
    DateTime? GetTokenExpiration();

    /// <summary>
    /// Event raised when token is refreshed successfully.
    /// </summary>
    event EventHandler<TokenRefreshedEventArgs>? TokenRefreshed;

    /// <summary>
    /// Event raised when token refresh fails.
    /// </summary>
    event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;
}
