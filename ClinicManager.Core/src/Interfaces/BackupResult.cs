/*
 * Three plain property bags carry backup and restore outcomes and describe one backup file. They
 * hold no logic, so every value, Success and Error included, is whatever the producer assigns.
 */
namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Result of backup operation
/// </summary>
public class BackupResult
{
    public bool Success { get; set; }
    public string? BackupPath { get; set; }
    public long? FileSize { get; set; }
    /// <summary>
    /// Nullable, like BackupPath and FileSize, so it stays null until a producer sets it.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public string? Error { get; set; }
    public int ItemsBackedUp { get; set; }
}

/// <summary>
/// Result of restore operation
/// </summary>
public class RestoreResult
{
    public bool Success { get; set; }
    public DateTime? RestoredAt { get; set; }
    public string? Error { get; set; }
    public int ItemsRestored { get; set; }
    public bool RequiresRestart { get; set; }
}

/// <summary>
/// Backup file information
/// </summary>
public class BackupInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Version { get; set; }
    public bool IsValid { get; set; }
}
