using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Rows the job tests start from, made through the app's own services as the forms make them.</summary>
internal static class JobSeed
{
    /// <summary>The clinic's manager account, signed in through AuthService as LoginWindow signs in.</summary>
    public static async Task SignInAdminAsync(ServiceHost host)
    {
        await host.Get<IUserService>().CreateAsync(new User
        {
            Username = "09121110000", Mobile = "09121110000", Email = "", FirstName = "مدیر", LastName = "کلینیک", Role = "Admin", ClinicId = 1
        }, "Clinic#2026");
        var result = await host.Get<IAuthService>().LoginAsync("09121110000", "Clinic#2026");
        Assert.True(result.Success, result.Message);
    }

    /// <summary>A reception account, made by the signed-in manager, then signed in in the manager's place.</summary>
    public static async Task SignInReceptionAsync(ServiceHost host)
    {
        await host.Get<IUserService>().CreateAsync(new User
        {
            Username = "09122220000", Mobile = "09122220000", Email = "", FirstName = "نام", LastName = "پذیرش", Role = "Secretary", ClinicId = 1
        }, "Desk#2026a");
        var auth = host.Get<IAuthService>();
        auth.Logout();
        Assert.True((await auth.LoginAsync("09122220000", "Desk#2026a")).Success);
    }

    /// <summary>The clinic's own row, as ClinicSetupView saves it at the first start.</summary>
    public static async Task ClinicAsync(ServiceHost host) =>
        Assert.True((await host.Get<IClinicService>().SaveClinicAsync(new Clinic { Name = "کلینیک آرامش", Address = "تهران", Phone = "02112345678" })).Success);

    public static Task<Client> ClientAsync(ServiceHost host, string first = "مریم", string phone = "09121234567") =>
        host.Get<IClientService>().CreateAsync(new Client { FirstName = first, LastName = "رضایی", Phone = phone });

    /// <summary>A therapist; with <paramref name="clinicPercent"/>, the clinic's share from the start of 2020 (needs a signed-in manager).</summary>
    public static async Task<Therapist> TherapistAsync(ServiceHost host, decimal fee = 1_000_000m, decimal? clinicPercent = null)
    {
        var therapists = host.Get<ITherapistService>();
        var therapist = await therapists.CreateAsync(new Therapist
        {
            FirstName = "سارا", LastName = "احمدی", Mobile = "09351234567", IsActive = true, DefaultSessionFee = fee, DefaultSessionDurationMinutes = 45
        });
        if (clinicPercent is decimal percent)
            await therapists.SetCommissionAsync(therapist.Id, percent, new DateTime(2020, 1, 1));
        return therapist;
    }

    public static Task<Session> CompletedSessionAsync(ServiceHost host, Client client, Therapist therapist, decimal fee, DateTime date) =>
        host.Get<ISessionService>().CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = date, Fee = fee, Status = "completed"
        });
}
