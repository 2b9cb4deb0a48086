using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ClinicManager.Core.Configuration;

namespace ClinicManager.Core.Sync
{
    /// <summary>
    /// DTO for sync/initiate request
    /// </summary>
    public class SyncRequest
    {
        /// <summary>
        /// Serialised as "clinic_id"; every property in these DTOs is bound to a fixed snake_case
        /// wire name, so renaming a C# property never changes the payload.
        /// </summary>
        [JsonPropertyName("clinic_id")]
        public int ClinicId { get; set; }

        [JsonPropertyName("client_installation_id")]
        public Guid ClientInstallationId { get; set; }

        /// <summary>
        /// Null is written as JSON null and asks for changes with no lower time bound.
        /// </summary>
        [JsonPropertyName("last_sync_at")]
        public DateTime? LastSyncAt { get; set; }

        /// <summary>
        /// Filled from AppInfo.Version when the object is constructed, so each request reports the
        /// running build unless the caller overrides it.
        /// </summary>
        [JsonPropertyName("app_version")]
        public string AppVersion { get; set; } = AppInfo.Version;

        /// <summary>
        /// Local edits to upload; an empty list still serialises as [] rather than being omitted.
        /// </summary>
        [JsonPropertyName("changes")]
        public List<EntityChange> Changes { get; set; } = new();

        /// <summary>
        /// Defaults to all six entity types; assigning a new list replaces this set, it does not
        /// add to it.
        /// </summary>
        [JsonPropertyName("requested_entities")]
        public List<string> RequestedEntities { get; set; } = new()
        {
            "client", "appointment", "session", "payment", "therapist", "room"
        };

        [JsonPropertyName("incremental")]
        public bool Incremental { get; set; } = true;

        /// <summary>
        /// Per-request default of 100, separate from the delta-pull Limit of 500.
        /// </summary>
        [JsonPropertyName("batch_size")]
        public int BatchSize { get; set; } = 100;
    }

    /// <summary>
    /// DTO for sync/initiate response
    /// </summary>
    public class SyncResponse
    {
        [JsonPropertyName("sync_id")]
        public Guid SyncId { get; set; }

        [JsonPropertyName("started_at")]
        public DateTime StartedAt { get; set; }

        [JsonPropertyName("completed_at")]
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Defaults to "completed" when the response omits the field, so a missing status reads as
        /// success.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "completed";

        [JsonPropertyName("upload_results")]
        public List<UploadResult> UploadResults { get; set; } = new();

        [JsonPropertyName("server_changes")]
        public List<EntityChange> ServerChanges { get; set; } = new();

        [JsonPropertyName("conflicts")]
        public List<SyncConflictInfo> Conflicts { get; set; } = new();

        [JsonPropertyName("errors")]
        public List<SyncError> Errors { get; set; } = new();

        [JsonPropertyName("stats")]
        public SyncStats Stats { get; set; } = new();
    }

    /// <summary>
    /// Conflict info returned by API
    /// </summary>
    public class SyncConflictInfo
    {
        [JsonPropertyName("local_id")]
        public Guid LocalId { get; set; }

        /// <summary>
        /// Null when the server has no row yet for this local record.
        /// </summary>
        [JsonPropertyName("server_id")]
        public int? ServerId { get; set; }

        [JsonPropertyName("entity_type")]
        public string EntityType { get; set; } = string.Empty;

        [JsonPropertyName("client_version")]
        public int ClientVersion { get; set; }

        [JsonPropertyName("server_version")]
        public int ServerVersion { get; set; }

        [JsonPropertyName("conflicting_fields")]
        public List<string> ConflictingFields { get; set; } = new();

        /// <summary>
        /// Values deserialise as JsonElement, not CLR primitives, because System.Text.Json cannot
        /// infer a concrete type for object.
        /// </summary>
        [JsonPropertyName("client_data")]
        public Dictionary<string, object>? ClientData { get; set; }

        [JsonPropertyName("server_data")]
        public Dictionary<string, object>? ServerData { get; set; }

        [JsonPropertyName("resolved")]
        public bool Resolved { get; set; }

        [JsonPropertyName("resolution")]
        public string? Resolution { get; set; }
    }

    /// <summary>
    /// Error info returned by API
    /// </summary>
    public class SyncError
    {
        [JsonPropertyName("entity_type")]
        public string? EntityType { get; set; }

        [JsonPropertyName("local_id")]
        public Guid? LocalId { get; set; }

        [JsonPropertyName("error_code")]
        public string ErrorCode { get; set; } = string.Empty;

        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// False when the field is absent, so an unmarked error is treated as not recoverable.
        /// </summary>
        [JsonPropertyName("is_recoverable")]
        public bool IsRecoverable { get; set; }

        /// <summary>
        /// Server's current ID for the row at the time the error was observed
        /// (e.g. UNIQUE_VIOLATION on an INSERT — represent the row already on
        /// the server that collided). Clients use this to re-link their local
        /// record without a follow-up delta pull.
        /// </summary>
        [JsonPropertyName("server_id")]
        public int? ServerId { get; set; }

        /// <summary>
        /// Server's current version for the row at the time the error was
        /// observed. Pairs with <see cref="ServerId"/>.
        /// </summary>
        [JsonPropertyName("server_version")]
        public int? ServerVersion { get; set; }

        /// <summary>
        /// True when the offending row was buffered into the resolution-wizard
        /// queue instead of silently dropped. Defaults to false when absent.
        /// </summary>
        [JsonPropertyName("held")]
        public bool Held { get; set; }

        /// <summary>
        /// ID of the held row, when <see cref="Held"/> is true.
        /// </summary>
        [JsonPropertyName("held_id")]
        public int? HeldId { get; set; }
    }

    /// <summary>
    /// Sync stats
    /// </summary>
    public class SyncStats
    {
        [JsonPropertyName("uploaded_count")]
        public int UploadedCount { get; set; }

        [JsonPropertyName("downloaded_count")]
        public int DownloadedCount { get; set; }

        [JsonPropertyName("conflicts_count")]
        public int ConflictsCount { get; set; }

        [JsonPropertyName("errors_count")]
        public int ErrorsCount { get; set; }

        /// <summary>
        /// An int of milliseconds, which overflows past about 24.8 days.
        /// </summary>
        [JsonPropertyName("duration_ms")]
        public int DurationMs { get; set; }
    }

    /// <summary>
    /// Identifies one syncable row by entity type and its local or server
    /// identity. Used in delta-pull requests to enumerate retry targets
    /// without duplicating full entity payloads.
    /// </summary>
    public sealed record SyncRecordReference(
        [property: JsonPropertyName("entity_type")] string EntityType,
        [property: JsonPropertyName("local_id")] Guid LocalId,
        [property: JsonPropertyName("server_id")] int? ServerId);

    /// <summary>
    /// DTO for entity-specific delta sync request
    /// </summary>
    public class DeltaSyncRequest
    {
        [JsonPropertyName("clinic_id")]
        public int ClinicId { get; set; }

        /// <summary>
        /// The same six default types as SyncRequest.RequestedEntities; if the defaults change,
        /// keep the two lists in step.
        /// </summary>
        [JsonPropertyName("entity_types")]
        public List<string> EntityTypes { get; set; } = new()
        {
            "client", "appointment", "session", "payment", "therapist", "room"
        };

        /// <summary>
        /// Null means no time lower bound; SinceSeqs cursors are sent alongside it.
        /// </summary>
        [JsonPropertyName("since")]
        public DateTime? Since { get; set; }

        /// <summary>
        /// Keyed by entity type name, matching the strings in EntityTypes.
        /// </summary>
        [JsonPropertyName("versions")]
        public Dictionary<string, int> Versions { get; set; } = new();

        /// <summary>
        /// Together with Offset this gives offset paging, for example Limit 500 and Offset 1000
        /// asks for rows 1001 to 1500.
        /// </summary>
        [JsonPropertyName("limit")]
        public int Limit { get; set; } = 500;

        [JsonPropertyName("offset")]
        public int Offset { get; set; } = 0;

        /// <summary>
        /// Server-issued cursors from the previous page. Absent or empty means
        /// the server treats each requested type as "from the beginning".
        /// </summary>
        [JsonPropertyName("since_seqs")]
        public Dictionary<string, long>? SinceSeqs { get; set; }

        /// <summary>
        /// Server-issued scope cursor from the desktop device's previous
        /// sync. Tells the server which rows the device already has
        /// under its scope rule, so the next page of changes onboards
        /// additional rows instead of re-sending the same window. Empty
        /// (or omitted) means "no scope state held" — the server emits
        /// the full scope for each requested type.
        /// </summary>
        [JsonPropertyName("scope_token")]
        public string? ScopeToken { get; set; }

        /// <summary>
        /// Explicit rows to retry, identified by entity type and local/server
        /// identity. Omitted from the payload when null.
        /// </summary>
        [JsonPropertyName("retry_records")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SyncRecordReference>? RetryRecords { get; set; }

        /// <summary>
        /// Ids per entity type that the client currently holds read-only.
        /// Empty = old behaviour for every type.
        /// </summary>
        [JsonPropertyName("cached_ids")]
        public Dictionary<string, List<int>> CachedIds { get; set; } = new();
    }

    /// <summary>
    /// DTO for entity-specific delta sync response
    /// </summary>
    public class DeltaSyncResponse
    {
        /// <summary>
        /// True when another page is waiting; the client repeats the request with the cursors from
        /// this response.
        /// </summary>
        [JsonPropertyName("has_more")]
        public bool HasMore { get; set; }

        /// <summary>
        /// New scope cursor for the device to echo on its next /delta call.
        /// Null when the server has no scope rules installed — the client
        /// then keeps its existing token unchanged.
        /// </summary>
        [JsonPropertyName("scope_token")]
        public string? ScopeToken { get; set; }

        /// <summary>
        /// Keyed by entity type; a type with no changes may be missing rather than mapped to an
        /// empty list.
        /// </summary>
        [JsonPropertyName("changes")]
        public Dictionary<string, List<EntityChange>> Changes { get; set; } = new();

        /// <summary>
        /// Server ids, not local Guids; each is matched against a local row's ServerId.
        /// </summary>
        [JsonPropertyName("deleted_ids")]
        public Dictionary<string, List<int>> DeletedIds { get; set; } = new();

        /// <summary>
        /// Returned per entity type; it can be sent back in the next request's Versions.
        /// </summary>
        [JsonPropertyName("current_versions")]
        public Dictionary<string, int> CurrentVersions { get; set; } = new();

        /// <summary>
        /// Page-level high-watermark per entity type. The client persists it
        /// as the next request's since_seqs value.
        /// </summary>
        [JsonPropertyName("next_seqs")]
        public Dictionary<string, long> NextSeqs { get; set; } = new();

        /// <summary>
        /// Server-confirmed rows the client currently holds read-only that are
        /// outside its change scope.
        /// </summary>
        [JsonPropertyName("revoked_ids")]
        public Dictionary<string, List<int>> RevokedIds { get; set; } = new();
    }

    /// <summary>
    /// One row in a push batch, pairing the syncable entity with the
    /// write verb (create / update / delete).
    /// </summary>
    public sealed record SyncWrite(ISyncable Entity, OperationType Operation);
}
