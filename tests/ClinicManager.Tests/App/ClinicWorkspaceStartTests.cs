using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.App;

/// <summary>
/// The app's start opens the workspace through ClinicDatabase.OpenWorkspace (App.OnStartup), which
/// applies a pending clinic switch before it creates or migrates the live database.
/// ClinicWorkspace.Root is static: tests that set it share this collection so they do not run at
/// the same time.
/// </summary>
[Collection("ClinicWorkspace.Root")]
public sealed class ClinicWorkspaceStartTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cm-workspace-" + Guid.NewGuid().ToString("N"));

    public ClinicWorkspaceStartTests() => ClinicWorkspace.Root = _root;

    public void Dispose()
    {
        ClinicWorkspace.Root = null;
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private static ClinicDbContext Open()
    {
        var options = new DbContextOptionsBuilder<ClinicDbContext>();
        ClinicDatabase.Configure(options);
        return new ClinicDbContext(options.Options);
    }

    [Fact]
    public void Switching_clinic_at_start_parks_the_current_data_and_restores_it_on_return()
    {
        Assert.Null(ClinicDatabase.OpenWorkspace());
        using (var db = Open())
        {
            db.Users.Add(new User { Username = "09120000001", Email = "", ClinicId = 1, Role = "Admin" });
            db.Clients.Add(new Client { FirstName = "سارا", LastName = "احمدی", Phone = "09120000000" });
            db.SaveChanges();
        }
        SqliteConnection.ClearAllPools();
        Assert.False(ClinicWorkspace.NeedsSwitch(1));
        Assert.True(ClinicWorkspace.NeedsSwitch(2));

        // Signing in to clinic 2 requests the switch; the next start performs it.
        ClinicWorkspace.RequestSwitch(2);
        var away = ClinicDatabase.OpenWorkspace();
        Assert.NotNull(away);
        Assert.True(away.Switched);
        Assert.Equal(1, away.From);
        Assert.False(away.RestoredExisting);
        Assert.Equal(new[] { 1 }, ClinicWorkspace.ParkedClinics());
        using (var db = Open())
            Assert.Empty(db.Clients);
        SqliteConnection.ClearAllPools();

        ClinicWorkspace.RequestSwitch(1);
        var back = ClinicDatabase.OpenWorkspace();
        Assert.NotNull(back);
        Assert.True(back.RestoredExisting);
        using (var db = Open())
            Assert.Equal("سارا", db.Clients.Single().FirstName);
        Assert.Null(ClinicDatabase.OpenWorkspace());
    }
}
