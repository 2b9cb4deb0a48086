/*
 * Declares a string-keyed cache with generic get and set, an existence check, removal by key or
 * key prefix, and a full clear.
 */
namespace ClinicManager.Core.Interfaces;

public interface ICacheService
{
    T? Get<T>(string key);

    Task<T?> GetOrCreateAsync<T>(
        string key,
        Func<Task<T>> factory,
        TimeSpan? absoluteExpiration = null);

    void Set<T>(string key, T value, TimeSpan? absoluteExpiration = null);

    void Remove(string key);

    void RemoveByPrefix(string prefix);

    void Clear();

    bool Exists(string key);

    /// <summary>
    /// Unlike GetOrCreateAsync, whose absolute expiry is optional, this variant requires a sliding
    /// expiry.
    /// </summary>
    Task<T?> GetOrCreateWithSlidingAsync<T>(
        string key,
        Func<Task<T>> factory,
        TimeSpan slidingExpiration);
}
