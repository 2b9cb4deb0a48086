using ClinicManager.Data;
using Microsoft.Data.Sqlite;

namespace ClinicManager.Tests.App;

/// <summary>
/// The app's start applies a pending clinic switch before it opens the database
/// (App.OnStartup -> ClinicWorkspace.ApplyPendingSwitch).
/// </summary>
public sealed class ClinicWorkspaceStartTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cm-workspace-" + Guid.NewGuid().ToString("N"));

    public ClinicWorkspaceStartTests()
    {
        Directory.CreateDirectory(_root);
        ClinicWorkspace.Root = _root;
    }

    public void Dispose()
    {
        ClinicWorkspace.Root = null;
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void Switching_clinic_at_start_parks_the_current_data_and_restores_it_on_return()
    {
        var live = Path.Combine(_root, "clinic.db");
        using (var conn = new SqliteConnection($"Data Source={live};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE Users (Id INTEGER PRIMARY KEY, ClinicId INTEGER); INSERT INTO Users (ClinicId) VALUES (1);";
            cmd.ExecuteNonQuery();
        }

        Assert.Null(ClinicWorkspace.ApplyPendingSwitch());
        Assert.False(ClinicWorkspace.NeedsSwitch(1));
        Assert.True(ClinicWorkspace.NeedsSwitch(2));

        ClinicWorkspace.RequestSwitch(2);
        var away = ClinicWorkspace.ApplyPendingSwitch();
        Assert.NotNull(away);
        Assert.True(away.Switched);
        Assert.Equal(1, away.From);
        Assert.False(away.RestoredExisting);
        Assert.False(File.Exists(live));
        Assert.Equal(new[] { 1 }, ClinicWorkspace.ParkedClinics());
        Assert.Equal(2, ClinicWorkspace.ActiveClinicId);

        ClinicWorkspace.RequestSwitch(1);
        var back = ClinicWorkspace.ApplyPendingSwitch();
        Assert.NotNull(back);
        Assert.True(back.RestoredExisting);
        Assert.Equal(1, ClinicWorkspace.DetectBoundClinic(live));
        Assert.Empty(ClinicWorkspace.ParkedClinics());
        Assert.Null(ClinicWorkspace.ApplyPendingSwitch());
    }
}
