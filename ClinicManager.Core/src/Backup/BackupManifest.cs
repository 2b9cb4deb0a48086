/*
 * Describes one backup file as JSON with snake_case keys: a timestamp, the source database name,
 * the app version, the byte size and the SHA-256 text.
 */
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Backup;

/// <summary>
/// مشخصات یک فایل پشتیبان دیتابیس کلینیک.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>
    /// Stays null when schema_version is absent, whereas absent string keys below keep empty
    /// strings.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public string? SchemaVersion { get; set; }

    [JsonPropertyName("created_at_utc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("source_db_name")]
    public string SourceDbName { get; set; } = string.Empty;

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = string.Empty;

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
