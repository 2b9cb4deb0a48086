using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Infrastructure.Http;

/// <summary>
/// HTTP message handler that automatically handles token refresh on 401 responses
/// and attaches the current access token to outgoing requests
/// </summary>
public class TokenRefreshHandler : DelegatingHandler
{
    private readonly ICredentialStorage _credentialStorage;
    private readonly ITokenRefreshService _tokenRefreshService;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public TokenRefreshHandler(
        ICredentialStorage credentialStorage,
        ITokenRefreshService tokenRefreshService)
    {
        _credentialStorage = credentialStorage;
        _tokenRefreshService = tokenRefreshService;
    }

    /// <summary>
    /// Constructor with an explicit inner handler.
    /// </summary>
    public TokenRefreshHandler(
        ICredentialStorage credentialStorage,
        ITokenRefreshService tokenRefreshService,
        HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _credentialStorage = credentialStorage;
        _tokenRefreshService = tokenRefreshService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        // Attach current access token
        var accessToken = _credentialStorage.GetAccessToken();
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        var response = await base.SendAsync(request, cancellationToken);

        // Handle 401 Unauthorized responses
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Use lock to prevent multiple concurrent refresh attempts
            if (await _refreshLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            {
                try
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Another request may already have refreshed the token while this one waited
                        var currentToken = _credentialStorage.GetAccessToken();
                        var refreshed = (!string.IsNullOrEmpty(currentToken) && currentToken != accessToken)
                            || await _tokenRefreshService.RefreshTokenAsync();
                        
                        if (refreshed)
                        {
                            // Clone and retry the original request with the new token
                            var clonedRequest = await CloneRequestAsync(request);
                            var newAccessToken = _credentialStorage.GetAccessToken();
                            
                            if (!string.IsNullOrEmpty(newAccessToken))
                            {
                                clonedRequest.Headers.Authorization = 
                                    new AuthenticationHeaderValue("Bearer", newAccessToken);
                            }
                            
                            response.Dispose();
                            response = await base.SendAsync(clonedRequest, cancellationToken);
                        }
                    }
                }
                finally
                {
                    _refreshLock.Release();
                }
            }
        }

        return response;
    }

    /// <summary>
    /// Clones an HTTP request for retry (including content and headers)
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version
        };

        // Copy headers
        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Copy content if present
        if (request.Content != null)
        {
            var contentBytes = await request.Content.ReadAsByteArrayAsync();
            clone.Content = new ByteArrayContent(contentBytes);

            foreach (var header in request.Content.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        // Copy properties using TryAdd to avoid duplicate key exceptions
        foreach (var option in request.Options)
        {
            clone.Options.TryAdd(option.Key, option.Value);
        }

        return clone;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refreshLock.Dispose();
        }
        base.Dispose(disposing);
    }
}
