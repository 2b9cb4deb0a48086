/*
 * Declares creating, restoring, listing, validating and deleting backups. Progress is reported as
 * integers, both through an optional IProgress and through events. IsBackupInProgress and
 * IsRestoreInProgress show whether an operation is running. ApplyPendingRestoreOnStartupAsync
 * returns a bool for the startup path.
 */
namespace ClinicManager.Core.Interfaces;

public interface IBackupService
{
    bool IsBackupInProgress { get; }

    bool IsRestoreInProgress { get; }

    /// <summary>
    /// A null destinationPath is allowed. GetDefaultBackupPath exposes a default path separately.
    /// </summary>
    Task<BackupResult> CreateBackupAsync(
        string? destinationPath = null,
        IProgress<int>? progress = null);

    Task<RestoreResult> RestoreBackupAsync(
        string backupPath,
        IProgress<int>? progress = null);

    Task<List<BackupInfo>> GetBackupsAsync();

    Task<bool> DeleteBackupAsync(string backupPath);

    /// <summary>
    /// Both interval and maxBackups are nullable, so auto-backup can be toggled without setting
    /// them.
    /// </summary>
    void SetAutoBackup(
        bool enabled,
        TimeSpan? interval = null,
        int? maxBackups = null);

    bool IsAutoBackupEnabled { get; }

    Task<bool> ValidateBackupAsync(string backupPath);

    string GetDefaultBackupPath();

    Task<bool> ApplyPendingRestoreOnStartupAsync();

    event EventHandler<int>? OnBackupProgress;

    event EventHandler<int>? OnRestoreProgress;

    event EventHandler<BackupResult>? OnBackupCompleted;

    event EventHandler<RestoreResult>? OnRestoreCompleted;
}
