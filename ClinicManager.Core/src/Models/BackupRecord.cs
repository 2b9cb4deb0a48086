/*
 * Records one clinic backup run and turns its status and size into Persian labels, hex colours and
 * a readable size.
 */
using System;

namespace ClinicManager.Core.Models;

public class BackupRecord
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    public string Status { get; set; } = string.Empty; // pending | completed | failed
    public long? SizeBytes { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Unknown statuses are shown as the raw string.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "pending" => "در حال پردازش",
        "completed" => "تکمیل شده",
        "failed" => "خطا",
        _ => Status
    };

    public string StatusColor => Status switch
    {
        "pending" => "#B45309",
        "completed" => "#10B981",
        "failed" => "#EF4444",
        _ => "#94A3B8"
    };

    /// <summary>
    /// Binary units: 500 gives "500 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB". Null shows
    /// a dash.
    /// </summary>
    public string SizeDisplay => SizeBytes switch
    {
        null => "-",
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{SizeBytes / 1024.0:F1} KB",
        _ => $"{SizeBytes / (1024.0 * 1024):F1} MB"
    };
}
