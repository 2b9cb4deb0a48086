using System.Net;
using System.Net.Http.Headers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Api;

/// <summary>
/// Sits under ApiClient's HttpClient. Each request is bound to a credential generation (its
/// <see cref="SessionBoundary"/> stamp, or the current one): a request whose generation is no
/// longer current is refused before it is sent, and only that generation's access token is
/// attached. A 401 answer to a request that carried a real online token asks the owner to refresh
/// the token for that generation once, and the request is sent again with the new token.
/// </summary>
public sealed class AuthRefreshHandler : DelegatingHandler
{
    /// <summary>Credential generation a request belongs to.</summary>
    public static readonly HttpRequestOptionsKey<long> SessionBoundary = new("ClinicManager.SessionBoundary");

    private readonly ICredentialStorage _credentialStorage;
    private readonly Func<long, CancellationToken, Task<bool>> _refresh;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AuthRefreshHandler(ICredentialStorage credentialStorage,
        Func<long, CancellationToken, Task<bool>> refresh, ILogger? logger = null)
    {
        _credentialStorage = credentialStorage;
        _refresh = refresh;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var generation = request.Options.TryGetValue(SessionBoundary, out var stamped)
            ? stamped
            : CredentialSession.Generation(_credentialStorage);

        var token = AttachToken(request, generation);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || token is null || IsAuthRoute(request))
            return response;

        // One refresh at a time; a request that waited while another refreshed finds a new token
        // and only sends again.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? current = null;
            CredentialSession.IfCurrent(_credentialStorage, generation,
                () => current = _credentialStorage.GetAccessToken());
            if (string.Equals(current, token, StringComparison.Ordinal)
                && !await _refresh(generation, cancellationToken).ConfigureAwait(false))
                return response;
        }
        finally
        {
            _refreshLock.Release();
        }

        var renewed = AttachToken(request, generation);
        if (renewed is null || string.Equals(renewed, token, StringComparison.Ordinal))
            return response;
        _logger?.LogDebug("Access token refreshed; sending {Path} again", request.RequestUri?.AbsolutePath);
        response.Dispose();
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts the generation's access token on the request and returns it, or returns null when
    /// there is no real online token (offline sign-in or signed out). Throws a 401
    /// HttpRequestException when the generation is no longer current.
    /// </summary>
    private string? AttachToken(HttpRequestMessage request, long generation)
    {
        string? token = null;
        if (!CredentialSession.IfCurrent(_credentialStorage, generation,
                () => token = _credentialStorage.GetAccessToken()))
            throw new HttpRequestException("The authenticated session changed.", null, HttpStatusCode.Unauthorized);
        if (string.IsNullOrEmpty(token) || !AuthTokens.IsRealOnlineToken(token))
        {
            request.Headers.Authorization = null;
            return null;
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token;
    }

    /// <summary>Sign-in and refresh answer 401 for bad credentials; they are never refreshed.</summary>
    private static bool IsAuthRoute(HttpRequestMessage request)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        return path.EndsWith("/auth/login/desktop", StringComparison.Ordinal)
            || path.EndsWith("/auth/refresh/desktop", StringComparison.Ordinal);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _refreshLock.Dispose();
        base.Dispose(disposing);
    }
}
