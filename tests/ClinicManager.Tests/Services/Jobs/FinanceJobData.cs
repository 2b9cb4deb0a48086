using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>
/// Rows the finance job tests start from, made through the app's own services on the host's
/// database: a client, a therapist and a completed session, with a manager signed in.
/// </summary>
internal static class FinanceJobData
{
    public static User SignInManager(ServiceHost host)
    {
        var user = new User { Id = 1, Username = "manager", FirstName = "مدیر", LastName = "کلینیک", Role = "Manager", ClinicId = 1, IsActive = true, CanLogin = true };
        host.Get<CurrentUserContext>().Current = user;
        return user;
    }

    public static Task<Client> ClientAsync(ServiceHost host, string first = "مریم") =>
        host.Get<IClientService>().CreateAsync(new Client { FirstName = first, LastName = "رضایی", Phone = "0912" + Random.Shared.Next(1000000, 9999999) });

    /// <summary>A therapist whose clinic share is <paramref name="clinicPercent"/> from the start of the year.</summary>
    public static async Task<Therapist> TherapistAsync(ServiceHost host, decimal clinicPercent = 40m)
    {
        var therapists = host.Get<ITherapistService>();
        var therapist = await therapists.CreateAsync(new Therapist { FirstName = "علی", LastName = "کریمی", IsActive = true });
        await therapists.SetCommissionAsync(therapist.Id, clinicPercent, new DateTime(2020, 1, 1));
        return therapist;
    }

    public static Task<Session> CompletedSessionAsync(ServiceHost host, Client client, Therapist therapist, decimal fee, DateTime date) =>
        host.Get<ISessionService>().CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = date, Fee = fee, Status = "completed"
        });
}
