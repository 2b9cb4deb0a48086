/*
 * Holds, as JSON with snake_case keys, a staged path, a target path, the backup source, a UTC
 * creation time and SHA-256 text; absent string keys stay empty.
 */
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Backup;

public sealed class PendingRestoreMarker
{
    [JsonPropertyName("staged_path")]
    public string StagedPath { get; set; } = string.Empty;

    [JsonPropertyName("target_path")]
    public string TargetPath { get; set; } = string.Empty;

    [JsonPropertyName("backup_source")]
    public string BackupSource { get; set; } = string.Empty;

    [JsonPropertyName("created_at_utc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
