/*
 * Drives the clinic workspace start-up against real SQLite files in throwaway folders: creating
 * and reopening the database, upgrading a legacy services table, parking and restoring clinics on
 * a switch, and trusting the live file's users over a stale marker. Each fact points the static
 * ClinicWorkspace.Root at a unique temp folder, calls ClinicDatabase.OpenWorkspace as the app's
 * start does, then opens contexts through the same configuration. Pooled SQLite connections are
 * cleared before each file switch and before deleting the folder, so no handle keeps a file open.
 */
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Data;

public class ClinicDatabaseTests
{
    /// <summary>
    /// Configure supplies the same provider and path the app uses, so the context reaches the file
    /// OpenWorkspace created under the current Root.
    /// </summary>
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
        // Root is static and shared, so every fact resets it to null in finally.
        ClinicWorkspace.Root = root;
        try
        {
            // With no switch requested, the start returns null and only creates or upgrades the
            // live file.
            Assert.Null(ClinicDatabase.OpenWorkspace());
            Assert.True(File.Exists(ClinicDbContext.GetDatabasePath()));

            using (var db = Open())
            {
                // Every column the model maps stands in the created file (an entity member added
                // after InitialCreate.Up was written shows here).
                var connection = db.Database.GetDbConnection();
                connection.Open();
                var missing = new List<string>();
                foreach (var entity in db.Model.GetEntityTypes())
                {
                    var table = entity.GetTableName()!;
                    var columns = new HashSet<string>();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = $"PRAGMA table_info(\"{table}\")";
                        using var reader = command.ExecuteReader();
                        while (reader.Read()) columns.Add(reader.GetString(1));
                    }
                    missing.AddRange(entity.GetProperties().Select(p => p.GetColumnName()).Where(c => !columns.Contains(c)).Select(c => table + "." + c));
                }
                Assert.Empty(missing);
                connection.Close();

                var clinic = new Clinic { Name = "کلینیک آزمون" };
                var client = new Client { FirstName = "سارا", LastName = "احمدی", Phone = "09120000000" };
                db.Clinics.Add(clinic);
                db.Clients.Add(client);
                // This first save assigns client.Id, which the appointment below needs.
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
                // The share percent is never set on insert, so 30 comes from the stored default.
                Assert.Equal(30m, db.Clinics.Single().DefaultClinicSharePercent);
            }
        }
        finally
        {
            ClinicWorkspace.Root = null;
            // Pooled connections hold the file open, and clearing them lets Directory.Delete
            // remove it.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void StartGivesEachRowOfALegacyClinicServicesTableItsOwnLocalId()
    {
        var root = Path.Combine(Path.GetTempPath(), "clinic-ws-" + Guid.NewGuid().ToString("N"));
        ClinicWorkspace.Root = root;
        try
        {
            ClinicDatabase.OpenWorkspace();
            // A table from before LocalId that already holds two services.
            using (var connection = new SqliteConnection("Data Source=" + ClinicDbContext.GetDatabasePath()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // The table is replaced by one without LocalId, so the next start must add the
                // column and fill it for rows that already exist.
                command.CommandText = """
DROP TABLE "clinic_services";
CREATE TABLE "clinic_services" ("Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL);
INSERT INTO "clinic_services" ("Name") VALUES ('مشاوره فردی'), ('مشاوره زوج');
""";
                command.ExecuteNonQuery();
            }
            // Dropping the pooled connection makes the next start open the altered file afresh.
            SqliteConnection.ClearAllPools();

            ClinicDatabase.OpenWorkspace();
            using var db = Open();
            var localIds = db.ClinicServices.Select(s => s.LocalId).ToList();
            // Each of the two legacy rows receives a distinct LocalId.
            Assert.Equal(2, localIds.Distinct().Count());
            Assert.True(db.ClinicServices.Any(s => s.LocalId == localIds[0]));
        }
        finally
        {
            ClinicWorkspace.Root = null;
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void SwitchingClinicsParksTheLiveDatabaseAndRestoresItOnTheWayBack()
    {
        var root = Path.Combine(Path.GetTempPath(), "clinic-ws-" + Guid.NewGuid().ToString("N"));
        ClinicWorkspace.Root = root;
        try
        {
            ClinicDatabase.OpenWorkspace();
            using (var db = Open())
            {
                // The user row with ClinicId 1 marks this file as clinic 1's.
                db.Users.Add(new User { Username = "owner", ClinicId = 1 });
                db.Clients.Add(new Client { FirstName = "مراجع", Phone = "09120000001" });
                db.SaveChanges();
            }
            SqliteConnection.ClearAllPools();
            Assert.True(ClinicWorkspace.NeedsSwitch(2));

            // Each start after a request: clinic 2 gets a fresh file, then clinic 1 gets its own back.
            ClinicWorkspace.RequestSwitch(2);
            var toSecond = ClinicDatabase.OpenWorkspace();
            // From is 1 from the file's users, To is the requested 2, and RestoredExisting is
            // false because clinic 2 had no parked file, so it starts empty.
            Assert.Equal((true, (int?)1, 2, false), (toSecond!.Switched, toSecond.From, toSecond.To, toSecond.RestoredExisting));
            Assert.True(File.Exists(ClinicWorkspace.ParkedDatabasePath("1")));
            using (var db = Open()) Assert.Empty(db.Clients);
            SqliteConnection.ClearAllPools();

            ClinicWorkspace.RequestSwitch(1);
            // Clinic 1's parked file is moved back live, and its client reappears.
            var back = ClinicDatabase.OpenWorkspace();
            Assert.True(back!.RestoredExisting);
            Assert.Equal(1, ClinicWorkspace.ActiveClinicId);
            using (var db = Open()) Assert.Equal("مراجع", db.Clients.Single().FirstName);
        }
        finally
        {
            ClinicWorkspace.Root = null;
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void ALeftoverMarkerDoesNotHideTheClinicTheLiveFileBelongsTo()
    {
        var root = Path.Combine(Path.GetTempPath(), "clinic-ws-" + Guid.NewGuid().ToString("N"));
        ClinicWorkspace.Root = root;
        try
        {
            ClinicDatabase.OpenWorkspace();
            using (var db = Open())
            {
                // The file's users say clinic 2 while the marker below says clinic 1.
                db.Users.Add(new User { Username = "owner", ClinicId = 2 });
                db.SaveChanges();
            }
            SqliteConnection.ClearAllPools();
            ClinicWorkspace.MarkActive(1);

            // Clinic 1 signs in on clinic 2's file: the switch is offered and clinic 2's file is parked as clinic 2.
            Assert.True(ClinicWorkspace.NeedsSwitch(1));
            ClinicWorkspace.RequestSwitch(1);
            var outcome = ClinicDatabase.OpenWorkspace();
            // From is 2: the live file's users outrank the marker, so the file is parked under 2
            // rather than overwriting clinic 1's slot.
            Assert.Equal((true, (int?)2), (outcome!.Switched, outcome.From));
            Assert.True(File.Exists(ClinicWorkspace.ParkedDatabasePath("2")));
        }
        finally
        {
            ClinicWorkspace.Root = null;
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }
}
