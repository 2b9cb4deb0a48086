using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Miscellaneous API methods that don't belong to a specific entity (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Misc Methods

    /// <summary>
    /// Exposes the underlying HttpClient for services that need direct access.
    /// </summary>
    public HttpClient GetHttpClient()
    {
        // The auth header is set before the client is handed out, so callers start from the
        // current token.
        SetAuthHeader();
        return _httpClient;
    }

    #endregion
}
