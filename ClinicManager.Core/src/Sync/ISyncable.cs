namespace ClinicManager.Core.Sync;

/// <summary>
/// Defines sync metadata fields that must be present on all syncable entities.
/// </summary>
public interface ISyncable
{
    /// <summary>
    /// Id is the local key. LocalId is the identity that stays fixed across machines, as
    /// ResolveWorkshopIdAsync relies on for stale ids.
    /// </summary>
    int Id { get; set; }
    Guid LocalId { get; set; }
    SyncStatus SyncStatus { get; set; }
    DateTime? LastSyncedAt { get; set; }
    int Version { get; set; }
    /// <summary>
    /// Soft delete: rows stay present with IsDeleted set, so queries have to filter on it.
    /// </summary>
    bool IsDeleted { get; set; }
    DateTime CreatedAt { get; set; }
    DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Defines sync status values for entities.
/// </summary>
public enum SyncStatus
{
    /// <summary>
    /// Explicit numbers are the stored values. Do not renumber them, or existing rows change
    /// status.
    /// </summary>
    Synced = 0,      // Entity is synced with server
    Pending = 1,     // Entity has local changes pending upload
    Conflict = 2,    // Entity has unresolved conflict
    Error = 3,       // Entity sync failed
    LocalOnly = 4    // Entity created locally, never synced
}

/// <summary>
/// Defines conflict resolution strategies.
/// </summary>
public enum ConflictResolution
{
    KeepLocal,       // Keep local version, discard remote
    KeepServer,      // Keep remote version, discard local
    Merge,           // Merge both versions (entity-specific logic)
    Manual           // User must resolve manually
}
