using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Sync;

/// <summary>
/// تناقض همگام‌سازی
/// </summary>
public class SyncConflict
{
    /// <summary>
    /// Intended to be a primary key.
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// نوع entity (Patient, Visit, Fund)
    /// </summary>
    public string EntityType { get; set; } = string.Empty;
    
    /// <summary>
    /// شناسه محلی
    /// </summary>
    public Guid LocalId { get; set; }
    
    /// <summary>
    /// شناسه سرور
    /// </summary>
    public int? ServerId { get; set; }
    
    /// <summary>
    /// نسخه محلی
    /// </summary>
    public int LocalVersion { get; set; }
    
    /// <summary>
    /// نسخه سرور
    /// </summary>
    public int ServerVersion { get; set; }
    
    /// <summary>
    /// داده‌های محلی (JSON)
    /// </summary>
    public string LocalDataJson { get; set; } = string.Empty;
    
    /// <summary>
    /// داده‌های سرور (JSON)
    /// </summary>
    public string ServerDataJson { get; set; } = string.Empty;

    /// <summary>
    /// فیلدهای متناقض (اگر مشخص شده باشد)
    /// </summary>
    public string? ConflictingFields { get; set; }

    /// <summary>
    /// Machine-readable rejection code (CLINICAL_WRITE_FORBIDDEN, ...).
    /// Null for a genuine version conflict. See SyncErrorCodes.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>Human-readable rejection reason. Null for a genuine version conflict.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>True when this row records a server rejection rather than a version conflict.</summary>
    public bool IsServerRejection => !string.IsNullOrEmpty(ErrorCode);

    /// <summary>
    /// زمان تشخیص تناقض
    /// </summary>
    public DateTime DetectedAt { get; set; } = ClinicClock.Now;

    /// <summary>
    /// آیا این تناقض حل شده است؟
    /// </summary>
    public bool IsResolved { get; set; }

    /// <summary>
    /// نحوه حل تناقض (انتخاب کاربر)
    /// </summary>
    public ConflictResolution? Resolution { get; set; }

    /// <summary>
    /// زمان حل تناقض
    /// </summary>
    public DateTime? ResolvedAt { get; set; }
}

/// <summary>
/// فیلد متناقض
/// </summary>
public class ConflictingField
{
    public string FieldName { get; set; } = string.Empty;
    public string? LocalValue { get; set; }
    public string? ServerValue { get; set; }
    public ConflictResolution SuggestedResolution { get; set; }
}

/// <summary>
/// Machine-readable codes the server attaches to a rejected row.
/// </summary>
public static class SyncErrorCodes
{
    public const string ClinicalWriteForbidden = "CLINICAL_WRITE_FORBIDDEN";
    /// <summary>
    /// These strings must match the server's codes exactly; the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public const string RoleWriteForbidden = "ROLE_WRITE_FORBIDDEN";

    /// <summary>A server refusal of a write the caller's role does not grant.</summary>
    public static bool IsPermissionDenial(string? errorCode) =>
        errorCode is ClinicalWriteForbidden or RoleWriteForbidden;
}

/// <summary>
/// تغییر entity برای همگام‌سازی
/// </summary>
public class EntityChange
{
    /// <summary>
    /// نوع entity
    /// </summary>
    [JsonPropertyName("entity_type")]
    public string EntityType { get; set; } = string.Empty;
    
    /// <summary>
    /// شناسه محلی
    /// </summary>
    [JsonPropertyName("local_id")]
    public Guid LocalId { get; set; }
    
    /// <summary>
    /// شناسه سرور (خالی برای رکوردهای جدید)
    /// </summary>
    [JsonPropertyName("server_id")]
    public int? ServerId { get; set; }
    
    /// <summary>
    /// نوع عملیات: create, update, delete
    /// </summary>
    [JsonPropertyName("operation")]
    public string Operation { get; set; } = "update";
    
    /// <summary>
    /// نسخه فعلی (جدید)
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }
    
    /// <summary>
    /// Version the change was made FROM.
    /// </summary>
    [JsonPropertyName("base_version")]
    public int? BaseVersion { get; set; }

    /// <summary>
    /// Cross-device updates must prove the exact base version.
    /// </summary>
    [JsonPropertyName("strict_base")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool StrictBase { get; set; }
    
    /// <summary>
    /// داده‌های تغییر یافته
    /// </summary>
    [JsonPropertyName("data")]
    public Dictionary<string, object?> Data { get; set; } = new();
    
    /// <summary>
    /// زمان تغییر
    /// </summary>
    [JsonPropertyName("changed_at")]
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// فیلدهای تغییر یافته (اختیاری - برای بهینه‌سازی partial upload)
    /// </summary>
    [JsonPropertyName("changed_fields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ChangedFields { get; set; }
}
