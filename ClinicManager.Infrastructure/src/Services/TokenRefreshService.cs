using ClinicManager.Core.Interfaces;
using System.Net.Http.Json;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace ClinicManager.Infrastructure.Services
{
    /// <summary>
    /// Service for automatic JWT token refresh to prevent session expiration
    /// </summary>
    public class TokenRefreshService : ITokenRefreshService
    {
        private readonly ICredentialStorage _credentialStorage;
        private readonly HttpClient _httpClient;
        private readonly string _refreshEndpoint;
        private readonly TimeSpan _refreshThreshold;
        private readonly System.Text.Json.JsonSerializerOptions _jsonOptions;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// Event raised when token refresh completes successfully
        /// </summary>
        public event EventHandler<TokenRefreshedEventArgs>? TokenRefreshed;

        /// <summary>
        /// Event raised when token refresh fails
        /// </summary>
        public event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

        /// <summary>
        /// Initializes the token refresh service
        /// </summary>
        /// <param name="credentialStorage">Credential storage for tokens</param>
        /// <param name="baseUrl">API base URL</param>
        /// <param name="refreshThreshold">How long before expiration to refresh (default: 5 minutes)</param>
        public TokenRefreshService(
            ICredentialStorage credentialStorage,
            string baseUrl,
            TimeSpan? refreshThreshold = null)
        {
            _credentialStorage = credentialStorage;
            _refreshEndpoint = baseUrl.TrimEnd('/') + "/auth/refresh";
            _refreshThreshold = refreshThreshold ?? TimeSpan.FromMinutes(5);

            // The 30 second timeout surfaces as TaskCanceledException and is reported as "Request
            // timeout".
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
            };
        }

        /// <summary>
        /// Refreshes the JWT token using the refresh token
        /// </summary>
        /// <returns>True if refresh successful, false otherwise</returns>
        public async Task<bool> RefreshTokenAsync()
        {
            // Remember the session generation at entry so any late network/parse
            // result is discarded if the session ended (or was replaced) meanwhile.
            var generation = ClinicManager.Core.Security.CredentialSession.Generation(_credentialStorage);

            // Prevent concurrent refresh attempts
            if (!await _refreshLock.WaitAsync(TimeSpan.FromSeconds(10)))
            {
                // Timeout waiting for lock - another refresh may be in progress
                return generation == ClinicManager.Core.Security.CredentialSession.Generation(_credentialStorage)
                    && _credentialStorage.HasAccessToken;
            }

            try
            {
                string? refreshToken = null;
                if (!ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation, () =>
                        refreshToken = _credentialStorage.GetRefreshToken()))
                    return false;
                // A missing refresh token cannot recover, so the failure asks for relogin.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                        () => OnTokenRefreshFailed("Refresh token not available", requiresRelogin: true));
                    return false;
                }

                using var response = await _httpClient.PostAsJsonAsync(
                    _refreshEndpoint,
                    new { refresh_token = refreshToken });

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<TokenRefreshResponse>(_jsonOptions);

                    // A success status with no access token in the body falls through and is
                    // reported as a server error.
                    if (result != null && !string.IsNullOrEmpty(result.AccessToken))
                    {
                        // Staleness gate: only persist if the session is still current
                        // AND the refresh (whose response carried, and whose server-side
                        // rotation consumed, the token we sent) is still the stored one.
                        // A stale success is discarded without clearing credentials.
                        if (!ClinicManager.Core.Security.CredentialSession.CommitRefresh(
                                _credentialStorage, generation,
                                refreshUsed: refreshToken,
                                accessToken: result.AccessToken,
                                refreshToken: result.RefreshToken)) return false;
                        return ClinicManager.Core.Security.CredentialSession.IfCurrent(
                            _credentialStorage, generation,
                            () =>
                            {
                                // Falls back to one hour ahead when the new token has no readable
                                // expiry, only for the event payload.
                                var expiration = GetTokenExpiration() ?? DateTime.UtcNow.AddHours(1);
                                OnTokenRefreshed(expiration);
                            });
                    }
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Unauthorized is terminal ONLY if the refresh token we sent is
                    // still the stored one. A concurrent background/manual refresh
                    // may have already rotated to a new valid token — in that case
                    // this caller must not destroy the freshly-valid state.
                    ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                        () =>
                        {
                            if (_credentialStorage.GetRefreshToken() == refreshToken)
                                OnTokenRefreshFailed("Refresh token expired", requiresRelogin: true);
                        });
                }
                else
                {
                    // Transient error - may retry later
                    ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                        () => OnTokenRefreshFailed($"Server error: {response.StatusCode}"));
                }

                // Reached on every non-success status and on a success reply without usable
                // tokens.
                return false;
            }
            catch (HttpRequestException ex)
            {
                ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                    () => OnTokenRefreshFailed("Network error: " + ex.Message));
                return false;
            }
            catch (TaskCanceledException)
            {
                ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                    () => OnTokenRefreshFailed("Request timeout"));
                return false;
            }
            catch (Exception ex)
            {
                ClinicManager.Core.Security.CredentialSession.IfCurrent(_credentialStorage, generation,
                    () => OnTokenRefreshFailed("Unexpected error: " + ex.Message));
                return false;
            }
            finally
            {
                // Released only on paths where WaitAsync succeeded, since the early return sits
                // outside this try.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Checks if the current token needs to be refreshed
        /// </summary>
        /// <returns>True if token should be refreshed</returns>
        public bool NeedsRefresh()
        {
            var expiration = GetTokenExpiration();
            // An unreadable or expiry-less token is treated as due for refresh whenever one is
            // stored.
            if (expiration == null)
                return _credentialStorage.HasAccessToken;

            var now = DateTime.UtcNow;
            // With the 5 minute default, a token expiring at 12:00 is due for refresh from 11:55
            // on.
            return expiration.Value <= now.Add(_refreshThreshold);
        }

        /// <summary>
        /// Gets the expiration date/time of the current access token
        /// </summary>
        /// <returns>Token expiration or null if token is invalid</returns>
        public DateTime? GetTokenExpiration()
        {
            var token = _credentialStorage.GetAccessToken();
            if (string.IsNullOrEmpty(token))
                return null;

            try
            {
                var handler = new JwtSecurityTokenHandler();
                // Opaque non-JWT tokens yield null rather than throwing.
                if (!handler.CanReadToken(token))
                    return null;

                var jwtToken = handler.ReadJwtToken(token);
                // ValidTo is UTC; a token without an exp claim gives DateTime.MinValue, which
                // always counts as due.
                return jwtToken.ValidTo;
            }
            catch
            {
                return null;
            }
        }

        private void OnTokenRefreshed(DateTime newExpiration)
        {
            TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs
            {
                NewExpiration = newExpiration
            });
        }

        private void OnTokenRefreshFailed(string reason, bool requiresRelogin = false)
        {
            TokenRefreshFailed?.Invoke(this, new TokenRefreshFailedEventArgs
            {
                Reason = reason,
                RequiresRelogin = requiresRelogin
            });
        }

        private class TokenRefreshResponse
        {
            /// <summary>
            /// Success and Message are deserialised but never read.
            /// </summary>
            public bool Success { get; set; }
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public string? Message { get; set; }
        }
    }
}
