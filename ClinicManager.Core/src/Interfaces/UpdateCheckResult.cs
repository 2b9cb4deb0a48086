using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Result of update check
/// </summary>
public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string? NewVersion { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ReleaseNotesFa { get; set; }
    public DateTime? ReleaseDate { get; set; }
    /// <summary>
    /// Expected size in bytes of the downloadable file.
    /// </summary>
    public long FileSize { get; set; }
    public string? FileHash { get; set; }
    public string? DownloadUrl { get; set; }
    public bool IsMandatory { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Version string; no comparison is done in this type.
    /// </summary>
    public string? MinSupportedVersion { get; set; }

    /// <summary>
    /// The metadata check itself failed, as opposed to the check succeeding and finding
    /// nothing newer.
    /// </summary>
    public bool CheckFailed { get; set; }
}

/// <summary>
/// Result of update download
/// </summary>
public class UpdateDownloadResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// The failure was transient (network/server), so the download should be retried
    /// next time instead of surfacing as a hard error.
    /// </summary>
    public bool Transient { get; set; }
}

/// <summary>
/// Download progress information
/// </summary>
public class DownloadProgress
{
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double Percentage { get; set; }
    public double SpeedBytesPerSecond { get; set; }
    
    public string DownloadedFormatted => FormatBytes(BytesDownloaded);
    public string TotalFormatted => FormatBytes(TotalBytes);
    public string SpeedFormatted => $"{FormatBytes((long)SpeedBytesPerSecond)}/s";
    
    public TimeSpan EstimatedTimeRemaining
    {
        get
        {
            // No measured speed yet (or a stalled one) yields TimeSpan.MaxValue rather than
            // dividing by zero.
            if (SpeedBytesPerSecond <= 0) return TimeSpan.MaxValue;
            var remainingBytes = TotalBytes - BytesDownloaded;
            // Example: 10,000,000 bytes left at 500,000 B/s gives 20 seconds.
            return TimeSpan.FromSeconds(remainingBytes / SpeedBytesPerSecond);
        }
    }
    
    /// <summary>
    /// Binary units, each tier dividing by 1024. Example: 1,572,864 bytes gives "1.5 MB";
    /// 5,368,709,120 gives "5.00 GB". Negative input falls into the "B" branch.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        // 1024*1024*1024 is 1,073,741,824 and still fits in int, so the comparison does not
        // overflow.
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}

/// <summary>
/// Update history record
/// </summary>
public class UpdateHistoryItem
{
    public string Version { get; set; } = string.Empty;
    public DateTime InstalledAt { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool WasMandatory { get; set; }
    /// <summary>
    /// Defaults to true, so a record built without setting it counts as successful.
    /// </summary>
    public bool WasSuccessful { get; set; } = true;
}
