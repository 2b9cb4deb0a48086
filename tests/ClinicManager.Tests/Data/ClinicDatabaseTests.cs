using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Data;

public class ClinicDatabaseTests
{
    private static ClinicDbContext Open()
    {
        var options = new DbContextOptionsBuilder<ClinicDbContext>();
        ClinicDatabase.Configure(options);
        return new ClinicDbContext(options.Options);
    }

    [Fact]
    public void StartCreatesTheWorkspaceDatabaseStoresRowsAndOpensItAgain()
    {
        var root = Path.Combine(Path.GetTempPath(), "clinic-ws-" + Guid.NewGuid().ToString("N"));
        ClinicWorkspace.Root = root;
        try
        {
            Assert.Null(ClinicDatabase.OpenWorkspace());
            Assert.True(File.Exists(ClinicDbContext.GetDatabasePath()));

            using (var db = Open())
            {
                var clinic = new Clinic { Name = "کلینیک آزمون" };
                var client = new Client { FirstName = "سارا", LastName = "احمدی", Phone = "09120000000" };
                db.Clinics.Add(clinic);
                db.Clients.Add(client);
                db.SaveChanges();
                db.Appointments.Add(new Appointment
                {
                    ClientId = client.Id, TherapistId = 1, AppointmentDate = new DateTime(2026, 12, 14),
                    StartTime = TimeSpan.FromHours(10), EndTime = TimeSpan.FromHours(10.75), Status = "scheduled"
                });
                db.SaveChanges();
            }

            // A second start on the same file applies nothing new and finds the rows.
            Assert.Null(ClinicDatabase.OpenWorkspace());
            using (var db = Open())
            {
                Assert.Equal("کلینیک آزمون", db.Clinics.Single().Name);
                var client = db.Clients.Single();
                Assert.Equal("سارا احمدی", client.FullName);
                var appointment = db.Appointments.Single();
                Assert.Equal(client.Id, appointment.ClientId);
                Assert.Equal(TimeSpan.FromHours(10), appointment.StartTime);
                Assert.Equal(30m, db.Clinics.Single().DefaultClinicSharePercent);
            }
        }
        finally
        {
            ClinicWorkspace.Root = null;
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }
}
