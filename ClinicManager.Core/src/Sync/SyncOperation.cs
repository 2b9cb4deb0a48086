namespace ClinicManager.Core.Sync;

/// <summary>
/// Operation types for sync queue.
/// </summary>
public enum OperationType
{
    Create,
    Update,
    Delete
}

/// <summary>
/// Operation status values.
/// </summary>
public enum OperationStatus
{
    /// <summary>
    /// Explicit values are persisted. New statuses such as Rejected and HeldOnServer take the next
    /// free numbers rather than shifting earlier ones.
    /// </summary>
    Pending = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3,
    Conflict = 4,
    /// <summary>Server rejected the operation itself.</summary>
    Rejected = 5,
    /// <summary>Server reported the operation as held.</summary>
    HeldOnServer = 6
}
