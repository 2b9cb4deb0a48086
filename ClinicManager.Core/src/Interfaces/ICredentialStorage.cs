/*
 * Declares storage for access and refresh tokens and arbitrary string values by key, with ClearAll
 * and a HasAccessToken check. Every getter can return null.
 */
namespace ClinicManager.Core.Interfaces;

public interface ICredentialStorage
{
    void StoreAccessToken(string token);

    string? GetAccessToken();

    void StoreRefreshToken(string token);

    string? GetRefreshToken();

    void ClearAll();

    bool HasAccessToken { get; }

    void StoreValue(string key, string value);

    string? GetValue(string key);
}
