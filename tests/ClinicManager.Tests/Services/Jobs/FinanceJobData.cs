using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using ClinicManager.Services;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>
/// Rows the finance job tests start from, made through the app's own services on the host's
/// database: a client, a therapist and a completed session, with a manager signed in.
/// </summary>
internal static class FinanceJobData
{
    /// <summary>
    /// A clinic manager account signed in as LoginWindow signs in (the server is unreachable, so
    /// offline). The host's CredentialStorage protects with Windows DPAPI, which this machine
    /// lacks, so the sign-in keeps its tokens in memory; the signed-in user reaches every service
    /// through the host's CurrentUserContext, and the returned AuthService is the one handed to
    /// classes that ask IAuthService for the user.
    /// </summary>
    public static async Task<IAuthService> SignInManagerAsync(ServiceHost host)
    {
        var mobile = "0912" + Random.Shared.Next(1000000, 9999999);
        var users = host.Get<IUserService>();
        await users.CreateAsync(new User
        {
            Username = mobile, Mobile = mobile, Email = "", FirstName = "سارا", LastName = "احمدی", Role = "Admin", ClinicId = 1
        }, "Clinic#2026");
        var auth = new AuthService(host.Get<IApiClient>(), new MemoryCredentials(), users, host.Get<IOfflineFirstService>(),
            host.Get<CurrentUserContext>(), dbFactory: host.Get<IDbContextFactory<ClinicDbContext>>());
        var result = await auth.LoginAsync(mobile, "Clinic#2026");
        Assert.True(result.Success, result.Message);
        return auth;
    }

    /// <summary>PackagePlanService as the container makes it, with the signed-in AuthService.</summary>
    public static PackagePlanService PackagePlans(ServiceHost host, IAuthService auth) =>
        new(host.Get<IDbContextFactory<ClinicDbContext>>(), host.Get<IOfflineFirstService>(), auth);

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

    /// <summary>The clinic's own row, as ClinicSetupView saves it at the first start.</summary>
    public static async Task ClinicAsync(ServiceHost host) =>
        Assert.True((await host.Get<IClinicService>().SaveClinicAsync(new Clinic { Name = "کلینیک آرامش", Address = "تهران", Phone = "02112345678" })).Success);

    public static Task<Client> ClientAsync(ServiceHost host, string first = "مریم") =>
        host.Get<IClientService>().CreateAsync(new Client { FirstName = first, LastName = "رضایی", Phone = "0912" + Random.Shared.Next(1000000, 9999999) });

    /// <summary>A therapist whose clinic share is <paramref name="clinicPercent"/> from the start of the year.</summary>
    public static async Task<Therapist> TherapistAsync(ServiceHost host, decimal clinicPercent = 40m)
    {
        var therapists = host.Get<ITherapistService>();
        var therapist = await therapists.CreateAsync(new Therapist { FirstName = "علی", LastName = "کریمی", IsActive = true, DefaultSessionFee = 1_000_000m, DefaultSessionDurationMinutes = 45 });
        await therapists.SetCommissionAsync(therapist.Id, clinicPercent, new DateTime(2020, 1, 1));
        return therapist;
    }

    public static Task<Session> CompletedSessionAsync(ServiceHost host, Client client, Therapist therapist, decimal fee, DateTime date) =>
        host.Get<ISessionService>().CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = date, Fee = fee, Status = "completed"
        });
}
