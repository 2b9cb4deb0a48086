/*
 * Covers clients through IClientService. A new client gets a normalised phone and a file number
 * and can be found by name, by part of the phone or by file number. An invalid client is refused,
 * and a deleted one vanishes from lookups while its open booking is cancelled.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Clients, through ClientService as ClientFormDialog and ClientsView call it.</summary>
public sealed class ClientJobTests
{
    [Fact]
    public async Task Added_client_is_stored_with_a_file_number_and_found_by_name_phone_and_file_number()
    {
        using var host = new ServiceHost();
        var clients = host.Get<IClientService>();

        var saved = await JobSeed.ClientAsync(host, "علی", "0912 765 4321");

        // Spaces typed into the phone are removed on save.
        Assert.Equal("09127654321", saved.Phone);
        Assert.False(string.IsNullOrWhiteSpace(saved.FileNumber));
        // The query writes the first name's last letter in a different form from the stored name
        // and adds the last name, yet it still finds the client.
        Assert.Equal(saved.LocalId, Assert.Single(await clients.SearchAsync("علي رضایی")).LocalId);
        // The phone's last seven digits are enough for a match.
        Assert.Single(await clients.SearchAsync("7654321"));
        Assert.Single(await clients.SearchAsync(saved.FileNumber));
        Assert.Empty(await clients.SearchAsync("ناشناس"));
        Assert.Equal(1, await clients.GetCountAsync());
    }

    [Fact]
    public async Task Invalid_client_is_refused_and_a_deleted_one_is_hidden_with_its_open_appointments_cancelled()
    {
        using var host = new ServiceHost();
        var clients = host.Get<IClientService>();
        // Several fields here are malformed; all the code shows is that the input as a whole is
        // refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            clients.CreateAsync(new Client { FirstName = "x", Phone = "12345", NationalId = "1111111111" }));

        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        var appointment = await host.Get<IAppointmentService>().CreateAsync(new Appointment
        {
            ClientId = client.Id, TherapistId = therapist.Id, AppointmentDate = DateTime.Today.AddDays(1),
            StartTime = TimeSpan.FromHours(10), EndTime = TimeSpan.FromHours(11), DurationMinutes = 60
        });

        Assert.True(await clients.DeleteAsync(client.Id));

        Assert.Empty(await clients.SearchAsync("مریم"));
        Assert.Null(await clients.GetByIdAsync(client.Id));
        using var db = host.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicDbContext>>().CreateDbContext();
        // Read straight from the context because the service no longer returns the deleted client;
        // the open booking must now read cancelled.
        Assert.Equal("cancelled", db.Appointments.Single(a => a.Id == appointment.Id).Status);
    }
}
