using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ClinicManager.Core.Installation;

/// <summary>
/// Clears an install folder while keeping the clinic's data: database files, settings,
/// license and mode markers, and the data folders the program writes there (backups, parked
/// clinics, licence, keys, documents) survive; everything else is removed.
/// </summary>
public static class InstallDirectoryCleaner
{
    /// <summary>
    /// Database-related files that must never be deleted directly from the install root.
    /// </summary>
    public static readonly HashSet<string> PreservedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".db", ".db-wal", ".db-shm", ".bak"
    };

    /// <summary>
    /// Files that must survive the update: UI settings, license and mode markers, the clinic
    /// workspace's markers (ClinicWorkspace), the theme (ThemeManager), unsent feedback
    /// (FeedbackService) and the update history (AutoUpdateService).
    /// Losing any of these would reset the app to a first-run state.
    /// </summary>
    public static readonly HashSet<string> PreservedFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "settings.json",
        "license.dat",
        "mode.txt",
        "active_clinic.txt",
        "switch_to_clinic.txt",
        "theme.txt",
        "feedback_outbox.json",
        "update_history.json"
    };

    /// <summary>
    /// Folders under the install root that are kept: backups, parked clinics (ClinicWorkspace),
    /// the licence (LicenseService), the key and credential stores (DpapiKeyManager,
    /// CredentialStorage), documents (FileService, StaffService), queued clinical images
    /// (ClinicalImageOutbox) and logs.
    /// </summary>
    public static readonly HashSet<string> PreservedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "PreUpdateBackup",
        "Backups",
        "clinics",
        "License",
        "keys",
        "secure",
        "Documents",
        "StaffDocuments",
        "clinical-image-outbox",
        "logs"
    };

    /// <summary>
    /// This method never throws. Every filesystem error is swallowed, so a locked or missing entry
    /// leaves it in place while the rest is still removed.
    /// </summary>
    public static void CleanPreservingData(string installPath)
    {
        // A null, empty or missing path is a no-op, so calling this on a fresh machine does
        // nothing.
        if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath)) return;

        // Install root: delete every file that is not explicitly preserved.
        try
        {
            foreach (var file in Directory.EnumerateFiles(installPath))
            {
                var name = Path.GetFileName(file);
                var ext = Path.GetExtension(file);

                // Name and extension checks are case-insensitive because the sets use
                // OrdinalIgnoreCase. For example, "Clinic.DB" and "Settings.JSON" both survive.
                if (PreservedFiles.Contains(name)) continue;
                if (PreservedExtensions.Contains(ext)) continue;
                if (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) continue;

                // Each delete is wrapped separately so that a single file held open does not stop
                // the loop over the remaining files.
                try { File.Delete(file); } catch { }
            }
        }
        catch
        {
        }

        // Directories: keep only the preserved folders.
        try
        {
            // Only top-level folders are matched against the preserved names. A folder named
            // "Backups" nested deeper is removed along with its parent.
            foreach (var dir in Directory.EnumerateDirectories(installPath))
            {
                var name = Path.GetFileName(dir);
                if (PreservedDirectories.Contains(name)) continue;
                try { Directory.Delete(dir, true); } catch { }
            }
        }
        catch
        {
        }

        // Drop the root itself only when nothing is left in it.
        try
        {
            // The root itself is removed only when the file and folder passes left nothing behind.
            // Any preserved item keeps the folder.
            if (!Directory.EnumerateFileSystemEntries(installPath).Any())
                Directory.Delete(installPath);
        }
        catch
        {
        }
    }
}
