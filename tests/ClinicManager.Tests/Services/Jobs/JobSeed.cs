using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>A client and a therapist added through the app's own services, as the forms add them.</summary>
internal static class JobSeed
{
    public static Task<Client> ClientAsync(ServiceHost host, string first = "مریم", string phone = "09121234567") =>
        host.Get<IClientService>().CreateAsync(new Client { FirstName = first, LastName = "رضایی", Phone = phone });

    public static Task<Therapist> TherapistAsync(ServiceHost host, decimal fee = 500_000) =>
        host.Get<ITherapistService>().CreateAsync(new Therapist
        {
            FirstName = "سارا", LastName = "احمدی", Mobile = "09351234567", DefaultSessionFee = fee,
            DefaultSessionDurationMinutes = 60
        });
}
