using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>A client and a therapist added through the app's own services, as the forms add them.</summary>
internal static class JobSeed
{
    public static Task<Client> ClientAsync(IServiceProvider app, string first = "مریم", string phone = "09121234567") =>
        app.GetRequiredService<IClientService>().CreateAsync(new Client { FirstName = first, LastName = "رضایی", Phone = phone });

    public static Task<Therapist> TherapistAsync(IServiceProvider app, decimal fee = 500_000) =>
        app.GetRequiredService<ITherapistService>().CreateAsync(new Therapist
        {
            FirstName = "سارا", LastName = "احمدی", Mobile = "09351234567", DefaultSessionFee = fee,
            DefaultSessionDurationMinutes = 60
        });

    /// <summary>The clinic's manager account, then signed in through AuthService as LoginWindow does.</summary>
    public static async Task SignInAdminAsync(IServiceProvider app)
    {
        await app.GetRequiredService<IUserService>().CreateAsync(new User
        {
            Username = "09121110000", Mobile = "09121110000", Email = "", FirstName = "مدیر", LastName = "کلینیک", Role = "Admin", ClinicId = 1
        }, "Clinic#2026");
        if (!(await app.GetRequiredService<IAuthService>().LoginAsync("09121110000", "Clinic#2026")).Success)
            throw new InvalidOperationException("sign-in failed");
    }

    /// <summary>
    /// The app's services over the host's workspace, for a sign-in: the real CredentialStorage
    /// keeps tokens with Windows DPAPI, which this machine lacks, so here they stay in memory.
    /// </summary>
    public static ServiceProvider SignInServices(HttpMessageHandler? server = null)
    {
        var services = new ServiceCollection().AddClinicServices(ServiceHost.ApiBaseUrl);
        services.AddSingleton<ICredentialStorage>(new MemoryCredentials());
        services.AddSingleton(sp => new ApiClient(ServiceHost.ApiBaseUrl, sp.GetRequiredService<ICredentialStorage>(), transport: server));
        return services.BuildServiceProvider();
    }

    private sealed class MemoryCredentials : ICredentialStorage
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
