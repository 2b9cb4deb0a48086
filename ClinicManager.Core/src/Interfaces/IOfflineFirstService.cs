using ClinicManager.Core.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// The offline-first write path: every local write is saved together with a queued operation in
/// one transaction, and the queue is pushed to the server when online; server changes are pulled
/// back and applied locally.
/// </summary>
public interface IOfflineFirstService
{
    bool IsOnline { get; }
    DateTime? LastSyncTime { get; }

    /// <summary>Operations still on their way to the server (waiting, in flight, or retryable).</summary>
    int PendingCount { get; }
    /// <summary>Every operation the server has not applied yet, including refused and held ones.</summary>
    int UnsyncedCount { get; }
    int FailedCount { get; }
    int RejectedCount { get; }
    int ConflictCount { get; }
    int HeldOnServerCount { get; }

    bool OnlineLoginRequired { get; }
    bool SyncBlockedByUpdate { get; }
    bool PullBusyRetryPending { get; }
    string? LastPullError { get; }
    int LastPullAppliedCount { get; }
    CompletedPull? LastCompletedPull { get; }
    PushOutcome? LastPushOutcome { get; }

    event EventHandler<bool>? OnConnectionStatusChanged;
    event EventHandler<SyncConflictEventArgs>? OnConflictDetected;
    event EventHandler<SyncRejectedEventArgs>? OnSyncRejected;

    void SetClinicId(int clinicId);
    Task RefreshConnectionAsync();

    /// <summary>Saves the entity and queues its operation in one transaction; nudges a push unless told not to.</summary>
    Task<T> SaveAndQueueAsync<T>(T entity, OperationType operation, bool nudge = true) where T : class, ISyncable;
    /// <summary>Saves and queues all writes as one transaction.</summary>
    Task SaveAndQueueBatchAsync(IEnumerable<SyncWrite> writes, bool nudge = true);
    /// <summary>Adds the queued operation to the caller's context; the caller's SaveChanges commits it with the row.</summary>
    Task QueueOperationOnlyAsync<T>(DbContext db, T entity, OperationType operation) where T : class, ISyncable;
    /// <summary>Moves a locally created row (and the rows that point at it) to the id the server gave it.</summary>
    Task RemapLocalIdAsync(DbContext db, Guid localId, string entityType, int serverId);

    Task<T> RunDbGuardedAsync<T>(Func<Task<T>> action);
    Task RunDbGuardedAsync(Func<Task> action);
    /// <summary>Runs the action inside one local transaction that every context created within it joins.</summary>
    Task RunInTransactionAsync(Func<Task> action);

    /// <summary>Starts a push in the background; a failure leaves the operations queued.</summary>
    void NudgePush(string reason);
    Task ProcessQueueAsync();
    Task DeltaSyncAsync();
    Task RecoverMissingQueueRowsAsync();
    Task ReconcileHeldOnServerAsync(string entityType, Guid localId, CancellationToken cancellationToken = default);

    Task<List<SyncConflict>> GetConflictsAsync();
    Task ResolveConflictAsync(int conflictId, ConflictResolution resolution);
    Task<List<SyncRejection>> GetRejectedOperationsAsync();
    Task DiscardRejectedOperationsAsync();

    /// <summary>Returns the number of linked discounts repaired since the last call and resets it.</summary>
    int ConsumeDiscountRepairs();
}

/// <summary>What one push attempt did with the queue.</summary>
public sealed record PushOutcome(int Attempted, int Succeeded, int Rejected, int Conflicted, int Failed)
{
    public bool AnythingLeftBehind => Rejected + Conflicted + Failed > 0;
}

/// <summary>
/// One finished pull. Times are <see cref="System.Diagnostics.Stopwatch"/> timestamps;
/// LatestDeferredAt is 0 when no incoming change was held back behind a local one.
/// </summary>
public sealed record CompletedPull(long SessionGeneration, long StartedAt, long LatestDeferredAt, int AppliedCount);

/// <summary>A queued change the server refused, or one that ran out of retries.</summary>
public sealed record SyncRejection(int OperationId, string EntityType, string Operation, string? ErrorCode, string? ErrorMessage)
{
    public string Describe()
    {
        var what = Operation switch { "Create" => "ثبت", "Delete" => "حذف", _ => "ویرایش" } + " " + EntityType;
        return string.IsNullOrWhiteSpace(ErrorMessage) ? what : $"{what}: {ErrorMessage}";
    }
}

public sealed class SyncConflictEventArgs : EventArgs
{
    public SyncConflict? Conflict { get; init; }
    public bool RequiresManualResolution { get; init; }
}

public sealed class SyncRejectedEventArgs : EventArgs
{
    public IReadOnlyList<SyncRejection> Rejections { get; init; } = [];
    public IReadOnlyList<SyncRejection> TerminalFailures { get; init; } = [];
    public bool HasAnything => Rejections.Count > 0 || TerminalFailures.Count > 0;
}
