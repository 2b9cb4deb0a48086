using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using ClinicManager.Infrastructure.Security;
using ClinicManager.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicManager.Tests;

/// <summary>
/// The app's service collection (AddClinicServices) on a fresh clinic workspace in a temporary
/// folder, opened as the start opens it. The clinic's server is the given handler, or an
/// unreachable local address; keys stay inside the folder and the sign-in's tokens in memory.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public const string ApiBaseUrl = "http://127.0.0.1:1/api/v1";

    public string Root { get; } = Directory.CreateTempSubdirectory("clinic-host-").FullName;
    public ServiceProvider Provider { get; }

    public ServiceHost(HttpMessageHandler? server = null)
    {
        ClinicWorkspace.Root = Root;
        ClinicDatabase.OpenWorkspace();
        var services = new ServiceCollection().AddClinicServices(ApiBaseUrl);
        // The real CredentialStorage protects tokens with DPAPI, which is Windows-only.
        services.AddSingleton<ICredentialStorage>(new MemoryCredentials());
        services.AddSingleton<IEncryptionService>(new EncryptionService(new DpapiKeyManager(Path.Combine(Root, "keys"))));
        services.AddSingleton(sp => new ApiClient(ApiBaseUrl, sp.GetRequiredService<ICredentialStorage>(), transport: server));
        Provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        Provider.Dispose();
        ClinicWorkspace.Root = null;
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>Tokens kept in memory for the tests' ApiClients.</summary>
    internal sealed class MemoryCredentials : ICredentialStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public void StoreAccessToken(string token) => _values["access"] = token;
        public string? GetAccessToken() => _values.GetValueOrDefault("access");
        public void StoreRefreshToken(string token) => _values["refresh"] = token;
        public string? GetRefreshToken() => _values.GetValueOrDefault("refresh");
        public void ClearAll() => _values.Clear();
        public bool HasAccessToken => _values.ContainsKey("access");
        public void StoreValue(string key, string value) => _values[key] = value;
        public string? GetValue(string key) => _values.GetValueOrDefault(key);
    }
}
