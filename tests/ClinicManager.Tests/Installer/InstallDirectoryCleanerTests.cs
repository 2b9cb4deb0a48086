using ClinicManager.Core.Installation;

namespace ClinicManager.Tests.Installer;

public class InstallDirectoryCleanerTests
{
    [Fact]
    public void Clean_removes_program_files_and_keeps_clinic_data()
    {
        var root = Path.Combine(Path.GetTempPath(), "cm-install-" + Guid.NewGuid().ToString("N"));
        string P(string rel) => Path.Combine(root, rel);
        try
        {
            var kept = new[] { "clinic.DB", "clinic.db-wal", "Settings.JSON", "license.dat", "mode.txt", "old.bak", "Backups/a.bak", "PreUpdateBackup/x.dll" };
            var removed = new[] { "ClinicManager.exe", "ClinicManager.dll", "runtimes/win/x.dll", "Docs/Backups/b.bak" };
            foreach (var f in kept.Concat(removed))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(P(f))!);
                File.WriteAllText(P(f), "x");
            }

            InstallDirectoryCleaner.CleanPreservingData(root);

            Assert.All(kept, f => Assert.True(File.Exists(P(f)), f));
            Assert.All(removed, f => Assert.False(File.Exists(P(f)), f));
            Assert.False(Directory.Exists(P("runtimes")));
            Assert.False(Directory.Exists(P("Docs")));

            // With no data left the install folder itself goes; a missing folder is a no-op.
            foreach (var f in kept) File.Delete(P(f));
            InstallDirectoryCleaner.CleanPreservingData(root);
            Assert.True(Directory.Exists(root));
            Directory.Delete(P("Backups"));
            Directory.Delete(P("PreUpdateBackup"));
            InstallDirectoryCleaner.CleanPreservingData(root);
            Assert.False(Directory.Exists(root));
            InstallDirectoryCleaner.CleanPreservingData(root);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
