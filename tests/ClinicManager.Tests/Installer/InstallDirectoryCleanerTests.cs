using System.Text.RegularExpressions;
using ClinicManager.Core.Installation;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;

namespace ClinicManager.Tests.Installer;

public class InstallDirectoryCleanerTests
{
    /// <summary>
    /// The install folder is the program's workspace too (%LOCALAPPDATA%\ClinicManager): the
    /// services lay out the live and a parked clinic, the workspace's markers, the settings and a
    /// document; the other data sits where its class writes it under LocalApplicationData.
    /// </summary>
    [Fact]
    public async Task Clean_removes_program_files_and_keeps_clinic_data()
    {
        using var host = new ServiceHost();
        var root = host.Root;
        string P(string rel) => Path.Combine(root, rel);

        // Clinic 1 is parked under clinics\1 when the start switches to clinic 2; a switch back waits.
        // The start switches before anything opens the database: the host's pooled connection goes.
        SqliteConnection.ClearAllPools();
        ClinicWorkspace.MarkActive(1);
        ClinicWorkspace.RequestSwitch(2);
        ClinicDatabase.OpenWorkspace();
        ClinicWorkspace.RequestSwitch(1);
        var settings = host.Get<ISettingsService>();
        await settings.SaveAsync(await settings.LoadAsync());
        var scan = Path.GetTempFileName();
        await host.Get<IFileService>().SaveFileAsync(scan, "Clients", "7");
        File.Delete(scan);
        var written = new[]
        {
            "License/license.dat", "keys/master.key", "keys/master.iv", "secure/clinic_id.dat", "secure/clinic_id.hmac",
            "Backups/a.bak", "StaffDocuments/3/cv.pdf", "logs/app.log", "Logs/update.log", "PreUpdateBackup/x.dll",
            "clinical-image-outbox/1-1/x.edit",
            "theme.txt", "mode.txt", "license.dat", "feedback_outbox.json", "update_history.json", "old.bak", "Old.DB", "old.db-wal",
            "Settings.JSON"
        };
        var removed = new[] { "ClinicManager.exe", "ClinicManager.dll", "runtimes/win/x.dll", "Docs/Backups/b.bak", "Updates/Updater.exe" };
        foreach (var f in written.Concat(removed))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(f))!);
            File.WriteAllText(P(f), "x");
        }
        var kept = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Except(removed.Select(P)).ToList();
        Assert.Contains(P("clinics/1/clinic.db"), kept);
        Assert.Contains(P("active_clinic.txt"), kept);
        Assert.Contains(P("switch_to_clinic.txt"), kept);

        // The uninstall script's PowerShell keeps the same top-level names (lower-cased).
        var ps = UninstallScriptTests.DecodedPowerShell(UninstallScript.Build(root, "d.lnk", "menu", "ClinicManager.exe"));
        bool ScriptKeeps(string path)
        {
            var n = Path.GetRelativePath(root, path).Split(Path.DirectorySeparatorChar)[0].ToLowerInvariant();
            return Regex.Matches(ps, @"\$n\.EndsWith\('([^']+)'\)").Any(m => n.EndsWith(m.Groups[1].Value))
                   || Regex.Matches(ps, @"\$n -eq '([^']+)'").Any(m => n == m.Groups[1].Value);
        }
        Assert.All(kept, f => Assert.True(ScriptKeeps(f), f));
        Assert.All(removed, f => Assert.False(ScriptKeeps(P(f)), f));

        InstallDirectoryCleaner.CleanPreservingData(root);

        Assert.All(kept, f => Assert.True(File.Exists(f), f));
        Assert.All(removed, f => Assert.False(File.Exists(P(f)), f));
        Assert.False(Directory.Exists(P("runtimes")));
        Assert.False(Directory.Exists(P("Docs")));

        // With no data left the install folder itself goes; a missing folder is a no-op.
        foreach (var f in kept) File.Delete(f);
        InstallDirectoryCleaner.CleanPreservingData(root);
        Assert.True(Directory.Exists(root));
        foreach (var d in Directory.GetDirectories(root)) Directory.Delete(d, true);
        InstallDirectoryCleaner.CleanPreservingData(root);
        Assert.False(Directory.Exists(root));
        InstallDirectoryCleaner.CleanPreservingData(root);
    }
}
