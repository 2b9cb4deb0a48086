/*
 * Keeps a local database mirror and a queue of PendingOperation rows in step with a server. Local
 * writes run through RunInTransactionAsync, which opens one transaction per flow under the write
 * gate; StageAsync marks the row pending and QueueOperationOnlyAsync adds its queue entry, whose
 * payload is captured when the context saves. ProcessQueueAsync reads the due operations in
 * priority order, pushes them in batches and marks each from the server's answer, while
 * DeltaSyncAsync pulls pages from per-type sequence cursors and applies them, passing over rows
 * whose local change is still queued or in conflict. The counters, the cursor and the retry list
 * are shared state, refreshed after each outermost commit.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClinicManager.Api;
using ClinicManager.Core.Exceptions;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Security;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services.Sync;
using ClinicManager.Services.Sync.Records;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// The offline-first engine. A write is saved to SQLite together with its PendingOperation in one
/// transaction; the queue is pushed through the API when online and each operation is marked from
/// the server's answer (applied, refused, held, in conflict, failed). Server changes are pulled
/// page by page and applied, except where a local change to the same row is still on its way.
/// </summary>
public sealed partial class OfflineFirstSaveService : IOfflineFirstService
{
    /// <summary>
    /// Each SyncAsync request carries at most this many operations; 250 due operations go as 100,
    /// 100 and 50, and each batch is marked in its own transaction.
    /// </summary>
    private const int BatchSize = 100;
    /// <summary>
    /// Error code of a SyncConflict recorded when a pulled change could not be applied;
    /// ResolveConflictAsync never re-sends local operations for such a conflict and asks the next
    /// pull for the server's row instead.
    /// </summary>
    private const string PullApplyFailed = "PULL_APPLY_FAILED";

    // Incoming payloads are snake_case; enums may arrive as names or numbers.
    private static readonly JsonSerializerOptions WireJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new BackendDayOfWeekConverter(), new TolerantEnumConverter() }
    };

    private readonly IDbContextFactory<ClinicDbContext> _factory;
    private readonly IApiClient _api;
    private readonly ICredentialStorage? _credentials;
    private readonly ILogger<OfflineFirstSaveService>? _logger;
    /// <summary>
    /// Local database work routed through RunDbGuardedAsync runs through this gate: outermost
    /// transactions, cursor saves, held-row reconciliation and discarding refusals.
    /// </summary>
    private readonly DbWriteGate _gate = new();
    /// <summary>
    /// Lets one ProcessQueueAsync run at a time, so a nudge arriving mid-push waits and then reads
    /// the queue afresh instead of sending the same operations concurrently.
    /// </summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);
    /// <summary>
    /// Lets one DeltaSyncAsync run at a time, so only one pull advances the cursor.
    /// </summary>
    private readonly SemaphoreSlim _pullLock = new(1, 1);
    /// <summary>
    /// Records the next pull asks the server to send again; filled under lock by held-row
    /// reconciliation, conflict resolution and discarding refusals, sent with the first page only
    /// and cleared once a pull completes.
    /// </summary>
    private readonly List<SyncRecordReference> _retryRecords = new();

    /// <summary>
    /// Zero until SetClinicId is called; it keys the saved cursor and every push and pull request.
    /// </summary>
    private int _clinicId;
    private bool _isOnline;
    /// <summary>
    /// Sessions repaired during pulls; incremented with Interlocked by the receipt code and
    /// read-and-reset by ConsumeDiscountRepairs.
    /// </summary>
    private int _discountRepairs;
    /// <summary>
    /// A 0/1 flag set when NudgePush is called inside a transaction; the outermost commit exchanges
    /// it back to 0, so any number of nudges in one transaction give one push.
    /// </summary>
    private int _nudgeAfterCommit;
    /// <summary>
    /// A fresh cursor carries a new InstallationId; SetClinicId replaces it with the one stored for
    /// the clinic.
    /// </summary>
    private Cursor _cursor = new();
    /// <summary>
    /// Cached by RefreshCountsAsync so the count properties are read without touching the database.
    /// </summary>
    private int _pending, _unsynced, _failed, _rejected, _conflicts, _held;

    public OfflineFirstSaveService(
        IDbContextFactory<ClinicDbContext> factory,
        IApiClient api,
        ICredentialStorage? credentials = null,
        ILogger<OfflineFirstSaveService>? logger = null)
    {
        _factory = factory;
        _api = api;
        _credentials = credentials;
        _logger = logger;
        // An expired session only raises the login flag; SetClinicId or the next push that gets a
        // response clears it.
        _api.OnSessionExpired += (_, _) => OnlineLoginRequired = true;
        // The delegate reads _pending on each use, so telemetry sees later counts without being
        // configured again.
        _api.ConfigureSyncTelemetry(_cursor.InstallationId, () => _pending);
    }

    public bool IsOnline => _isOnline;
    public DateTime? LastSyncTime => _cursor.LastSyncTime;
    public int PendingCount => _pending;
    public int UnsyncedCount => _unsynced;
    public int FailedCount => _failed;
    public int RejectedCount => _rejected;
    public int ConflictCount => _conflicts;
    public int HeldOnServerCount => _held;
    public bool OnlineLoginRequired { get; private set; }
    public bool SyncBlockedByUpdate { get; private set; }
    public bool PullBusyRetryPending { get; private set; }
    public string? LastPullError { get; private set; }
    public int LastPullAppliedCount { get; private set; }
    public CompletedPull? LastCompletedPull { get; private set; }
    public PushOutcome? LastPushOutcome { get; private set; }

    public event EventHandler<bool>? OnConnectionStatusChanged;
    public event EventHandler<SyncConflictEventArgs>? OnConflictDetected;
    public event EventHandler<SyncRejectedEventArgs>? OnSyncRejected;

    // ── connection and clinic ─────────────────────────────────────────

    public void SetClinicId(int clinicId)
    {
        _clinicId = clinicId;
        OnlineLoginRequired = false;
        // The cursor is stored per clinic, and the loaded one may carry a different installation
        // id, so telemetry is configured again on the next line.
        _cursor = LoadCursor();
        _api.ConfigureSyncTelemetry(_cursor.InstallationId, () => _pending);
        // Not awaited; RefreshCountsAsync logs its own failures.
        _ = RefreshCountsAsync();
    }

    public async Task RefreshConnectionAsync()
    {
        // The connection event fires only when the ping result differs from the current state.
        SetOnline(await _api.PingAsync());
        await RefreshCountsAsync();
    }

    private void SetOnline(bool online)
    {
        if (_isOnline == online) return;
        _isOnline = online;
        OnConnectionStatusChanged?.Invoke(this, online);
    }

    /// <summary>
    /// Atomically returns and resets the count: after three repairs, one call returns 3 and the
    /// next returns 0.
    /// </summary>
    public int ConsumeDiscountRepairs() => Interlocked.Exchange(ref _discountRepairs, 0);

    // ── local writes ──────────────────────────────────────────────────

    public Task<T> RunDbGuardedAsync<T>(Func<Task<T>> action) => _gate.RunAsync(action);

    public Task RunDbGuardedAsync(Func<Task> action) => _gate.RunAsync(action);

    // A nested call joins the transaction already open in this flow.
    public Task RunInTransactionAsync(Func<Task> action) =>
        LocalTransactionScope.Current is not null ? action() : RunOutermostTransactionAsync(action);

    /// <summary>
    /// The connection is opened explicitly so the transaction lives on it, and
    /// LocalTransactionScope publishes that transaction so contexts created inside the action join
    /// it. If the action throws, the transaction is disposed without commit, counts are not
    /// refreshed and a pending nudge flag stays set until the next outermost commit.
    /// </summary>
    private async Task RunOutermostTransactionAsync(Func<Task> action)
    {
        await RunDbGuardedAsync(async () =>
        {
            await using var db = _factory.CreateDbContext();
            await db.Database.OpenConnectionAsync();
            await using var tx = await db.Database.BeginTransactionAsync();
            using (new LocalTransactionScope(tx.GetDbTransaction()))
                await action();
            await tx.CommitAsync();
        });
        // Counters and pushes wait for the commit, since other connections cannot see the rows
        // before it.
        await RefreshCountsAsync();
        // A nudge raised during the action runs once here, after the rows are visible to the
        // push's own connection.
        if (Interlocked.Exchange(ref _nudgeAfterCommit, 0) == 1) NudgePush("commit");
    }

    /// <summary>
    /// Inside another transaction this joins it and commits with it; its nudge is then deferred by
    /// NudgePush until that commit.
    /// </summary>
    public async Task<T> SaveAndQueueAsync<T>(T entity, OperationType operation, bool nudge = true) where T : class, ISyncable
    {
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            await StageAsync(db, entity, operation);
            await db.SaveChangesAsync();
        });
        if (nudge) NudgePush(typeof(T).Name);
        return entity;
    }

    public async Task SaveAndQueueBatchAsync(IEnumerable<SyncWrite> writes, bool nudge = true)
    {
        // Materialised once because the list is handed to the receipt preparation and may be
        // iterated again for staging.
        var input = writes.ToList();
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            // Discounts and receipt shares are validated and completed for the whole batch first,
            // so one invalid row refuses all of it.
            var staged = new HashSet<ISyncable>(ReferenceEqualityComparer.Instance);
            // The receipt code assigns a task returning the completed writes; if it stays null the
            // input is staged as given.
            Task<List<SyncWrite>>? prepared = null;
            PrepareReceipts(db, input, ref prepared);
            foreach (var write in prepared is null ? input : await prepared)
            {
                // Compared by reference: the same instance listed twice is staged and queued once,
                // while two instances with the same LocalId are both staged.
                if (!staged.Add(write.Entity)) continue;
                await StageAsync(db, write.Entity, write.Operation);
            }
            // Rows the preparation corrected on the context directly are queued as updates too.
            foreach (var extra in db.ChangeTracker.Entries<ISyncable>()
                         .Where(e => e.State is EntityState.Added or EntityState.Modified && !staged.Contains(e.Entity))
                         .Select(e => e.Entity).ToList())
            {
                // Marked pending here because StageAsync was not run for them; their operation is
                // always an Update.
                extra.SyncStatus = SyncStatus.Pending;
                await QueueOperationOnlyAsync(db, extra, OperationType.Update);
            }
            // One save writes rows and queue entries together, and each entry's SavingChanges
            // handler fills its payload at this point.
            await db.SaveChangesAsync();
        });
        if (nudge) NudgePush("batch");
    }

    /// <summary>Adds or updates the row on the context and queues its operation beside it.</summary>
    private async Task StageAsync(ClinicDbContext db, ISyncable entity, OperationType operation)
    {
        // An entity with an empty LocalId gets a new one and so cannot match by local id; with Id
        // 42 it is then matched by id, and the stored row's LocalId replaces the new one.
        if (entity.LocalId == Guid.Empty) entity.LocalId = Guid.NewGuid();
        var type = EntityTypeFor(db, entity.GetType().Name)
                   ?? throw new InvalidOperationException($"{entity.GetType().Name} is not stored locally.");
        // Soft-deleted rows are found too, so an update of a deleted row modifies it instead of
        // inserting a duplicate.
        var stored = await FindAsync(db, type.ClrType, entity.LocalId, null)
                     ?? (entity.Id > 0 ? await FindAsync(db, type.ClrType, null, entity.Id) : null);
        var now = ClinicClock.Now;
        entity.UpdatedAt = now;
        entity.SyncStatus = SyncStatus.Pending;
        // Delete is a soft delete: the row stays with IsDeleted set and a Delete operation is
        // queued for it.
        if (operation == OperationType.Delete) entity.IsDeleted = true;
        if (stored is null)
        {
            if (entity.CreatedAt == default) entity.CreatedAt = now;
            db.Entry((object)entity).State = EntityState.Added;
        }
        else
        {
            entity.Id = stored.Id;
            entity.LocalId = stored.LocalId;
            // The higher of the two versions plus one, so a stale instance never lowers it: entity
            // 3 against stored 5 saves as 6.
            entity.Version = Math.Max(entity.Version, stored.Version) + 1;
            db.Entry((object)entity).State = EntityState.Modified;
        }
        await QueueOperationOnlyAsync(db, entity, operation);
    }

    public async Task QueueOperationOnlyAsync<T>(DbContext db, T entity, OperationType operation) where T : class, ISyncable
    {
        // EntityId stays null while the row has no positive id, so a not-yet-saved create carries
        // only its local id.
        if (entity.LocalId == Guid.Empty) entity.LocalId = Guid.NewGuid();
        var op = new PendingOperation
        {
            LocalId = entity.LocalId,
            OperationType = operation,
            OperationTypeName = operation.ToString(),
            EntityType = entity.GetType().Name,
            EntityId = entity.Id > 0 ? entity.Id : null,
            Status = OperationStatus.Pending
        };
        db.Set<PendingOperation>().Add(op);
        // The payload and versions are taken when the caller saves, so edits made after this call
        // (a version bump, a status) ride along.
        db.SavingChanges += (_, _) =>
        {
            op.EntityVersion = entity.Version;
            op.BaseVersion = operation == OperationType.Create ? null : Math.Max(0, entity.Version - 1);
            op.DataJson = JsonSerializer.Serialize(ToData(db, entity));
        };
        // SyncRecordState is optional in the model; when mapped it keeps a second record of the
        // pending operation, which RecoverMissingQueueRowsAsync uses to rebuild lost queue
        // entries.
        if (!HasEntity<SyncRecordState>(db)) return;
        var wire = Wire(op.EntityType);
        // Tracked states are checked first, so two queue calls on the same unsaved context update
        // one state instead of adding two.
        var state = db.Set<SyncRecordState>().Local.FirstOrDefault(s => s.EntityType == wire && s.LocalId == op.LocalId)
                    ?? await db.Set<SyncRecordState>().FirstOrDefaultAsync(s => s.EntityType == wire && s.LocalId == op.LocalId);
        if (state is null) db.Set<SyncRecordState>().Add(new SyncRecordState { EntityType = wire, LocalId = op.LocalId, PendingOperation = operation });
        else state.PendingOperation = operation;
    }

    /// <summary>
    /// Moves a local row onto the server's id with raw SQL, then moves the columns referencing it
    /// and the queue entries. Nothing changes when the type is unknown, the row is not found or it
    /// already has that id.
    /// </summary>
    public async Task RemapLocalIdAsync(DbContext db, Guid localId, string entityType, int serverId)
    {
        var type = EntityTypeFor(db, entityType);
        if (type is null || await FindAsync(db, type.ClrType, localId, null) is not { } row || row.Id == serverId) return;
        var table = type.GetTableName()!;
        // Instances this context tracks under the old id would save against a row that moved.
        foreach (var tracked in db.ChangeTracker.Entries().Where(e => e.Entity is ISyncable s && s.LocalId == localId).ToList())
            tracked.State = EntityState.Detached;
        // A local row already holding the server's id is moved to a free id first.
        if (await FindAsync(db, type.ClrType, null, serverId) is { } occupant)
        {
            // The occupant moves to MAX(Id)+1, which is above serverId because serverId is taken;
            // with serverId 7 and a highest id of 12 it goes to 13, a free id, so the recursive
            // call does not recurse again.
            var free = await db.Database.SqlQueryRaw<int>($"SELECT COALESCE(MAX(\"Id\"), 0) + 1 AS \"Value\" FROM \"{table}\"").SingleAsync();
            await RemapLocalIdAsync(db, occupant.LocalId, entityType, Math.Max(free, serverId + 1));
        }
        await db.Database.ExecuteSqlRawAsync($"UPDATE \"{table}\" SET \"Id\" = {{0}} WHERE \"Id\" = {{1}}", serverId, row.Id);
        // Rows pointing at the old id follow it: declared foreign keys, and columns named after the type.
        var refs = type.GetReferencingForeignKeys()
            .SelectMany(fk => fk.Properties.Select(p => (Table: fk.DeclaringEntityType.GetTableName(), Column: p.GetColumnName())))
            .Concat(db.Model.GetEntityTypes().SelectMany(t => t.GetProperties()
                .Where(p => p.Name == type.ClrType.Name + "Id" && (p.ClrType == typeof(int) || p.ClrType == typeof(int?)))
                .Select(p => (Table: t.GetTableName(), Column: p.GetColumnName()))))
            .Where(r => r.Table is not null).Distinct();
        foreach (var (refTable, column) in refs)
            await db.Database.ExecuteSqlRawAsync($"UPDATE \"{refTable}\" SET \"{column}\" = {{0}} WHERE \"{column}\" = {{1}}", serverId, row.Id);
        // Queue entries of this local id now name the server's id.
        await db.Set<PendingOperation>().Where(p => p.LocalId == localId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.EntityId, serverId));
    }

    // ── push ──────────────────────────────────────────────────────────

    public void NudgePush(string reason)
    {
        // Inside a transaction the push waits for the commit; offline a nudge is dropped, and the
        // next nudge or explicit call pushes the queue.
        if (LocalTransactionScope.Current is not null) Interlocked.Exchange(ref _nudgeAfterCommit, 1);
        else if (_isOnline) BackgroundSync.FireAndForget(ProcessQueueAsync, _logger, reason);
    }

    public async Task ProcessQueueAsync()
    {
        // Offline nothing is attempted, so no outcome of an earlier push is left to be read as this one's.
        if (!_isOnline) { LastPushOutcome = null; return; }
        await _pushLock.WaitAsync();
        try
        {
            List<PendingOperation> queue;
            await using (var db = _factory.CreateDbContext())
            {
                var now = ClinicClock.Now;
                // Failed operations wait out their back-off: attempted at 10:00 with a 5-minute
                // delay, one is skipped until 10:05. The filter runs in memory because the delay
                // comes from a method.
                queue = (await db.Set<PendingOperation>().AsNoTracking().StillOnTheirWay()
                        .OrderBy(p => p.Priority).ThenBy(p => p.Id).ToListAsync())
                    .Where(p => p.Status != OperationStatus.Failed || p.LastAttemptAt is null
                                || p.LastAttemptAt.Value + p.GetNextRetryDelay() <= now)
                    .ToList();
            }
            var outcome = new PushOutcome(0, 0, 0, 0, 0);
            var rejections = new List<SyncRejection>();
            var terminal = new List<SyncRejection>();
            var conflicts = new List<SyncConflict>();
            foreach (var batch in queue.Chunk(BatchSize))
            {
                var done = await PushBatchAsync(batch, rejections, terminal, conflicts);
                outcome = new PushOutcome(outcome.Attempted + done.Attempted, outcome.Succeeded + done.Succeeded,
                    outcome.Rejected + done.Rejected, outcome.Conflicted + done.Conflicted, outcome.Failed + done.Failed);
                // A batch that made no progress while the client must update or sign in stops the
                // loop; the remaining batches stay queued untouched.
                if (done.Succeeded == 0 && (SyncBlockedByUpdate || OnlineLoginRequired)) break;
            }
            // Only reached when every batch got an answer; a network exception propagates and
            // leaves the previous outcome in place.
            LastPushOutcome = outcome;
            await RefreshCountsAsync();
            // Raised after the counters are refreshed and while the push lock is still held.
            foreach (var c in conflicts)
                OnConflictDetected?.Invoke(this, new SyncConflictEventArgs { Conflict = c, RequiresManualResolution = true });
            if (rejections.Count > 0 || terminal.Count > 0)
                OnSyncRejected?.Invoke(this, new SyncRejectedEventArgs { Rejections = rejections, TerminalFailures = terminal });
        }
        finally { _pushLock.Release(); }
    }

    /// <summary>
    /// Builds one change per operation from the current local rows, sends them in one request and
    /// marks every operation of the batch from the answer in one transaction.
    /// </summary>
    private async Task<PushOutcome> PushBatchAsync(PendingOperation[] batch,
        List<SyncRejection> rejections, List<SyncRejection> terminal, List<SyncConflict> conflicts)
    {
        var changes = new List<EntityChange>();
        await using (var db = _factory.CreateDbContext())
        {
            foreach (var op in batch)
            {
                var type = EntityTypeFor(db, op.EntityType);
                // The current row is sent, so ids remapped since the write are already right.
                var row = type is null ? null : await FindAsync(db, type.ClrType, op.LocalId, null);
                // A row no longer found is sent with the payload captured when the operation was
                // saved, or an empty object if none was.
                var data = row is not null ? ToData(db, row)
                    : JsonSerializer.Deserialize<Dictionary<string, object?>>(op.DataJson ?? "{}") ?? new();
                changes.Add(new EntityChange
                {
                    EntityType = Wire(op.EntityType),
                    LocalId = op.LocalId,
                    ServerId = row is { LastSyncedAt: not null } ? row.Id : null,
                    Operation = op.OperationType switch
                    {
                        OperationType.Create => "create",
                        OperationType.Delete => "delete",
                        // A row the server has never sent back is created there, whatever the
                        // local verb; the server keys it by its local id.
                        _ when row is { LastSyncedAt: null } => "create",
                        _ => "update"
                    },
                    Version = row?.Version ?? op.EntityVersion,
                    BaseVersion = op.BaseVersion,
                    Data = data,
                    ChangedAt = op.CreatedAt.ToUniversalTime()
                });
            }
        }

        SyncResponse? response;
        try
        {
            // A failed request comes back as null, with its HTTP status and detail left on the API
            // client.
            response = await _api.SyncAsync(new SyncRequest
            {
                ClinicId = _clinicId,
                ClientInstallationId = _cursor.InstallationId,
                LastSyncAt = LastSyncTime?.ToUniversalTime(),
                Changes = changes,
                RequestedEntities = new()
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            // Unreachable server: everything stays queued as it is.
            SetOnline(false);
            // Nothing in the batch is marked, so LastAttemptAt and RetryCount stay as they were.
            throw;
        }

        var status = _api.LastSyncFailureStatus;
        // Set afresh on every batch, so an answered request clears the update block.
        SyncBlockedByUpdate = response is null && status == System.Net.HttpStatusCode.UpgradeRequired;
        if (response is null && status == System.Net.HttpStatusCode.Unauthorized) OnlineLoginRequired = true;
        if (response is not null) OnlineLoginRequired = false;

        int ok = 0, rejected = 0, conflicted = 0, failed = 0;
        // Runs in a new outermost transaction; the batch's operations were read untracked in
        // another context.
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            var now = ClinicClock.Now;
            var completed = new List<PendingOperation>();
            foreach (var op in batch)
            {
                // Attached as unchanged, so only the fields set below are written.
                db.Attach(op);
                op.LastAttemptAt = now;
                // The first error and the first conflict for the operation's local id decide its
                // status.
                var error = response?.Errors.FirstOrDefault(e => e.LocalId == op.LocalId);
                var conflict = response?.Conflicts.FirstOrDefault(c => c.LocalId == op.LocalId);
                if (response is null)
                {
                    // The server answered with a failure for the whole request; blocked or signed-out
                    // requests are not counted against the operation's retries.
                    if (!SyncBlockedByUpdate && !OnlineLoginRequired) op.RetryCount++;
                    op.Status = OperationStatus.Failed;
                    op.LastError = _api.LastSyncFailureDetail;
                    failed++;
                    // Reported as terminal when the retries run out: with MaxRetries 5, on the
                    // fifth counted failure.
                    if (op.RetryCount >= op.MaxRetries) terminal.Add(Rejection(op, null));
                }
                else if (error is { Held: true })
                {
                    // Held operations leave the queue count and are counted separately; the held
                    // id and code are kept for later reconciliation.
                    op.Status = OperationStatus.HeldOnServer;
                    op.LastError = error.ErrorMessage;
                    op.ConflictData = JsonSerializer.Serialize(new HeldAcknowledgement(error.HeldId, error.ErrorCode));
                    conflicted++;
                }
                else if (error is not null && SyncErrorCodes.IsPermissionDenial(error.ErrorCode))
                {
                    // A permission refusal is not retried; it stays Rejected until discarded and
                    // is reported to the user.
                    op.Status = OperationStatus.Rejected;
                    op.LastError = error.ErrorMessage;
                    op.ConflictData = JsonSerializer.Serialize(new HeldAcknowledgement(null, error.ErrorCode));
                    rejected++;
                    rejections.Add(Rejection(op, error.ErrorCode));
                }
                else if (error is { IsRecoverable: true })
                {
                    // Recoverable errors are retried after the back-off until MaxRetries is
                    // reached.
                    op.Status = OperationStatus.Failed;
                    op.RetryCount++;
                    op.LastError = error.ErrorMessage;
                    failed++;
                    if (op.RetryCount >= op.MaxRetries) terminal.Add(Rejection(op, error.ErrorCode));
                }
                else if (error is not null || conflict is not null)
                {
                    // A version conflict, or a refusal re-sending cannot fix: the user decides.
                    op.Status = OperationStatus.Conflict;
                    op.LastError = error?.ErrorMessage;
                    op.ConflictData = conflict?.ServerData is null ? null : JsonSerializer.Serialize(conflict.ServerData);
                    conflicted++;
                    // The conflict row is saved in the same transaction as the operation's status,
                    // so the conflict list and the queue agree.
                    if (HasEntity<SyncConflict>(db))
                    {
                        var row = new SyncConflict
                        {
                            EntityType = op.EntityType,
                            LocalId = op.LocalId,
                            ServerId = conflict?.ServerId ?? error?.ServerId,
                            LocalVersion = op.EntityVersion,
                            ServerVersion = conflict?.ServerVersion ?? error?.ServerVersion ?? 0,
                            LocalDataJson = op.DataJson ?? string.Empty,
                            ServerDataJson = op.ConflictData ?? string.Empty,
                            ConflictingFields = conflict is null ? null : string.Join(",", conflict.ConflictingFields),
                            ErrorCode = conflict is null ? error?.ErrorCode ?? "REJECTED" : null,
                            ErrorMessage = conflict is null ? error?.ErrorMessage : null
                        };
                        db.Add(row);
                        conflicts.Add(row);
                    }
                }
                else
                {
                    // Completed operations stay in the table with this status; queries tell queued
                    // from completed by it.
                    op.Status = OperationStatus.Completed;
                    op.LastError = null;
                    op.ConflictData = null;
                    completed.Add(op);
                    ok++;
                }
            }
            // Statuses are saved first, so the queries below see this batch's other operations as
            // completed.
            await db.SaveChangesAsync();

            // A row counts as synced once no other change of it is left in the queue. A row the
            // server has never sent back still carries its local id; it stays pending until the
            // pull brings the server's id for it.
            foreach (var op in completed)
            {
                // Another queued, failed, held or conflicting change of the same row keeps it
                // pending.
                if (await db.Set<PendingOperation>().AnyAsync(p => p.LocalId == op.LocalId && p.Status != OperationStatus.Completed))
                    continue;
                // A row the server has never sent back keeps Pending here; a later pull gives it
                // LastSyncedAt and its server id.
                if (EntityTypeFor(db, op.EntityType) is { } type
                    && await FindAsync(db, type.ClrType, op.LocalId, null, track: true) is { LastSyncedAt: not null } row)
                {
                    row.SyncStatus = SyncStatus.Synced;
                    row.LastSyncedAt = now;
                }
                var wire = Wire(op.EntityType);
                if (HasEntity<SyncRecordState>(db)
                    && await db.Set<SyncRecordState>().FirstOrDefaultAsync(s => s.EntityType == wire && s.LocalId == op.LocalId) is { } state)
                {
                    state.PendingOperation = null;
                    // The acknowledged version is the one captured when the operation was saved.
                    state.LastAcknowledgedVersion = op.EntityVersion;
                }
            }
            await db.SaveChangesAsync();
        });
        return new PushOutcome(batch.Length, ok, rejected, conflicted, failed);
    }

    /// <summary>
    /// The operation's own id, type and verb, plus the code and last error, make up the rejection.
    /// </summary>
    private static SyncRejection Rejection(PendingOperation op, string? code) =>
        new(op.Id, op.EntityType, op.OperationTypeName, code, op.LastError);

    // ── pull ──────────────────────────────────────────────────────────

    public async Task DeltaSyncAsync()
    {
        if (!_isOnline) return;
        await _pullLock.WaitAsync();
        try
        {
            var started = Stopwatch.GetTimestamp();
            // Timestamp of the last page that skipped a change, or 0 if none did; it is reported
            // in CompletedPull.
            long deferredAt = 0;
            var applied = 0;
            var request = new DeltaSyncRequest
            {
                ClinicId = _clinicId,
                EntityTypes = MirroredWireNames(),
                SinceSeqs = _cursor.Seqs,
                ScopeToken = _cursor.ScopeToken,
                RetryRecords = _retryRecords.Count == 0 ? null : _retryRecords.ToList()
            };
            while (true)
            {
                // A failed page ends the pull with an exception; sequence numbers of earlier pages
                // stay in memory and are saved only by a later pull that completes.
                var page = await _api.DeltaSyncAsync(request)
                           ?? throw new HttpRequestException("دریافت تغییرات سرور ناموفق بود.");
                var (pageApplied, pageDeferred) = await ApplyPageAsync(page);
                applied += pageApplied;
                if (pageDeferred) deferredAt = Stopwatch.GetTimestamp();
                // Sequence numbers are tracked per wire type; a type absent from NextSeqs keeps
                // its old value.
                foreach (var (type, seq) in page.NextSeqs) _cursor.Seqs[type] = seq;
                _cursor.ScopeToken = page.ScopeToken ?? _cursor.ScopeToken;
                if (!page.HasMore) break;
                request.SinceSeqs = _cursor.Seqs;
                request.ScopeToken = _cursor.ScopeToken;
                // Retry records are asked for once, with the first page.
                request.RetryRecords = null;
            }
            // Cleared only after every page is applied, so a failed pull asks for the same records
            // next time.
            _retryRecords.Clear();
            _cursor.LastSyncTime = ClinicClock.Now;
            await SaveCursorAsync();
            LastPullError = null;
            PullBusyRetryPending = false;
            LastPullAppliedCount = applied;
            LastCompletedPull = new CompletedPull(
                _credentials is null ? 0 : CredentialSession.Generation(_credentials), started, deferredAt, applied);
            await RefreshCountsAsync();
        }
        catch (DbBusyException)
        {
            // A busy database marks the pull for retry and leaves LastPullError as it was.
            PullBusyRetryPending = true;
            throw;
        }
        catch (Exception ex)
        {
            LastPullError = ex.Message;
            throw;
        }
        finally { _pullLock.Release(); }
    }

    /// <summary>
    /// Applies one page in one transaction and returns how many changes were written and whether
    /// any were held back by a local change.
    /// </summary>
    private async Task<(int Applied, bool Deferred)> ApplyPageAsync(DeltaSyncResponse page)
    {
        int applied = 0;
        var deferred = false;
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            // Local ids with a queued change or an unresolved conflict; their pulled changes and
            // deletions are held back.
            var waiting = (await db.Set<PendingOperation>().StillOnTheirWay().Select(p => p.LocalId)
                .Concat(db.Set<PendingOperation>().Where(p => p.Status == OperationStatus.Conflict).Select(p => p.LocalId)).ToListAsync()).ToHashSet();
            foreach (var change in page.Changes.Values.SelectMany(c => c))
            {
                // A local change still on its way wins until the server has answered it, and one in
                // conflict until the user has decided it.
                if (waiting.Contains(change.LocalId)) { deferred = true; continue; }
                try
                {
                    // Each change is saved on its own, so a failure clears only that change from
                    // the tracker and the others of the page still commit.
                    if (await ApplyChangeAsync(db, change)) applied++;
                    await db.SaveChangesAsync();
                }
                catch (Exception ex) when (ex is not DbBusyException)
                {
                    // Cleared so the failed change's half-applied entities are not written by the
                    // next save.
                    db.ChangeTracker.Clear();
                    _logger?.LogWarning(ex, "Pulled {Type} {LocalId} could not be applied", change.EntityType, change.LocalId);
                    if (HasEntity<SyncConflict>(db))
                    {
                        db.Add(new SyncConflict
                        {
                            EntityType = change.EntityType, LocalId = change.LocalId, ServerId = change.ServerId,
                            ServerVersion = change.Version, ServerDataJson = JsonSerializer.Serialize(change.Data),
                            ErrorCode = PullApplyFailed, ErrorMessage = ex.Message
                        });
                        await db.SaveChangesAsync();
                    }
                }
            }
            // Deletions arrive as server ids per wire type and are applied as soft deletes;
            // unknown types are passed over.
            foreach (var (wire, ids) in page.DeletedIds)
            {
                if (EntityTypeFor(db, wire) is not { } type) continue;
                foreach (var id in ids)
                    if (await FindAsync(db, type.ClrType, null, id, track: true) is { } row && !waiting.Contains(row.LocalId))
                    {
                        row.IsDeleted = true;
                        row.SyncStatus = SyncStatus.Synced;
                        row.LastSyncedAt = ClinicClock.Now;
                    }
            }
            await db.SaveChangesAsync();
        });
        return (applied, deferred);
    }

    /// <summary>
    /// Returns true when the change was written; an unknown type or a delete of an absent row
    /// returns false and is not counted as applied.
    /// </summary>
    private async Task<bool> ApplyChangeAsync(ClinicDbContext db, EntityChange change)
    {
        if (EntityTypeFor(db, change.EntityType) is not { } type) return false;
        // The data goes through a JsonElement so it can be read with WireJson's snake_case and
        // tolerant enum rules; a null result throws, and the page loop records that as a conflict.
        var payload = JsonSerializer.SerializeToElement(change.Data);
        var incoming = (ISyncable)(payload.Deserialize(type.ClrType, WireJson) ?? throw new JsonException("empty payload"));
        // Remapping first moves a row already known by this local id onto the server's id before
        // it is looked up.
        if (change.ServerId is int serverId)
            await RemapLocalIdAsync(db, change.LocalId, type.ClrType.Name, serverId);
        var row = await FindAsync(db, type.ClrType, change.LocalId, null, track: true);
        if (row is null)
        {
            // A deletion of a row never held locally is ignored.
            if (change.Operation == "delete") return false;
            incoming.LocalId = change.LocalId;
            if (change.ServerId is int id)
            {
                // A local row sitting on the server's id is moved aside before the insert.
                if (await FindAsync(db, type.ClrType, null, id) is { } occupant)
                    await RemapLocalIdAsync(db, occupant.LocalId, type.ClrType.Name,
                        await db.Database.SqlQueryRaw<int>($"SELECT COALESCE(MAX(\"Id\"), 0) + 1 AS \"Value\" FROM \"{type.GetTableName()}\"").SingleAsync());
                incoming.Id = id;
            }
            db.Add((object)incoming);
            row = incoming;
        }
        else
        {
            // Only the fields the server sent are copied; identity stays the local row's.
            var entry = db.Entry((object)row);
            // Keys match either the snake_case or the property name, case-insensitively; fields
            // the server omitted keep their local values.
            var sent = new HashSet<string>(change.Data.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var p in type.GetProperties().Where(p => p.PropertyInfo is not null && !p.IsPrimaryKey() && p.Name != nameof(ISyncable.LocalId)))
                if (sent.Contains(JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name)) || sent.Contains(p.Name))
                    entry.Property(p.Name).CurrentValue = p.PropertyInfo!.GetValue(incoming);
        }
        if (change.Operation == "delete") row.IsDeleted = true;
        // The server's version replaces the local one, so a later local edit stages it as server
        // version plus one.
        row.Version = change.Version;
        row.SyncStatus = SyncStatus.Synced;
        row.LastSyncedAt = ClinicClock.Now;
        Task? receipts = null;
        // The receipt code may assign a task checking discount fields and repairing a linked
        // session; it is awaited before the change is reported as applied.
        ApplyServerReceipt(db, row, change, ref receipts);
        if (receipts is not null) await receipts;
        return true;
    }

    /// <summary>Completes and validates a batch's discounts and receipt shares (OfflineFirstSaveService.Receipts.cs).</summary>
    partial void PrepareReceipts(ClinicDbContext db, List<SyncWrite> input, ref Task<List<SyncWrite>>? prepared);

    /// <summary>Checks a pulled receipt's discount fields and repairs linked session discounts (OfflineFirstSaveService.Receipts.cs).</summary>
    partial void ApplyServerReceipt(ClinicDbContext db, ISyncable row, EntityChange change, ref Task? done);

    // ── recovery, held rows, conflicts and refusals ───────────────────

    public async Task RecoverMissingQueueRowsAsync()
    {
        // Rebuilds queue entries for rows that SyncRecordStates marks pending but no unfinished
        // operation covers, inside one transaction.
        var recovered = 0;
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            // The schema repair makes this table and records in it the pending rows no queue
            // entry covers.
            if (await db.Database.SqlQueryRaw<int>(
                    "SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = 'SyncRecordStates'")
                .SingleAsync() == 0) return;
            // Read with raw SQL into RecordState, so this works whether or not SyncRecordState is
            // mapped in the model.
            var states = await db.Database.SqlQueryRaw<RecordState>(
                "SELECT \"EntityType\", \"LocalId\", \"PendingOperation\" FROM \"SyncRecordStates\" WHERE \"PendingOperation\" IS NOT NULL")
                .ToListAsync();
            foreach (var state in states)
            {
                var localId = Guid.Parse(state.LocalId);
                var queued = await db.Set<PendingOperation>().AnyAsync(p => p.LocalId == localId && p.Status != OperationStatus.Completed);
                // A row that is still queued, of an unknown type or no longer found is left alone.
                if (queued || EntityTypeFor(db, state.EntityType) is not { } type
                    || await FindAsync(db, type.ClrType, localId, null) is not { } row) continue;
                // The stored int is cast back to the operation type; the entry's payload is taken
                // at the save below.
                await QueueOperationOnlyAsync(db, row, (OperationType)state.PendingOperation);
                // The queue carries the change from here on.
                await db.Database.ExecuteSqlRawAsync(
                    "UPDATE \"SyncRecordStates\" SET \"PendingOperation\" = NULL WHERE \"EntityType\" = {0} AND \"LocalId\" = {1}",
                    state.EntityType, state.LocalId);
                recovered++;
            }
            await db.SaveChangesAsync();
        });
        if (recovered > 0) _logger?.LogInformation("Re-queued {Count} local rows that had lost their queue entry", recovered);
        await RefreshCountsAsync();
    }

    private sealed class RecordState
    {
        public string EntityType { get; set; } = "";
        public string LocalId { get; set; } = "";
        public int PendingOperation { get; set; }
    }

    /// <summary>
    /// Marks the row's held operations completed and asks the next pull for the server's copy; both
    /// CLR and wire names of the type are accepted.
    /// </summary>
    public async Task ReconcileHeldOnServerAsync(string entityType, Guid localId, CancellationToken cancellationToken = default)
    {
        await RunDbGuardedAsync(async () =>
        {
            await using var db = _factory.CreateDbContext();
            var held = await db.Set<PendingOperation>()
                .Where(p => p.LocalId == localId && p.Status == OperationStatus.HeldOnServer)
                .ToListAsync(cancellationToken);
            foreach (var op in held.Where(op => Wire(op.EntityType) == entityType || op.EntityType == entityType))
                op.Status = OperationStatus.Completed;
            await db.SaveChangesAsync(cancellationToken);
        });
        // The next pull brings the server's exact row back.
        lock (_retryRecords) _retryRecords.Add(new SyncRecordReference(entityType, localId, null));
        await RefreshCountsAsync();
    }

    public async Task<List<SyncConflict>> GetConflictsAsync()
    {
        await using var db = _factory.CreateDbContext();
        // Without the SyncConflict table there are no stored conflicts and the list is empty.
        return HasEntity<SyncConflict>(db)
            ? await db.Set<SyncConflict>().AsNoTracking().Where(c => !c.IsResolved).OrderByDescending(c => c.DetectedAt).ToListAsync()
            : new List<SyncConflict>();
    }

    /// <summary>
    /// Settles one conflict and the row's operations still in conflict, then refreshes counts and
    /// nudges a push.
    /// </summary>
    public async Task ResolveConflictAsync(int conflictId, ConflictResolution resolution)
    {
        await RunInTransactionAsync(async () =>
        {
            await using var db = CreateContext();
            var conflict = await db.Set<SyncConflict>().FirstOrDefaultAsync(c => c.Id == conflictId);
            if (conflict is null) return;
            var ops = await db.Set<PendingOperation>()
                .Where(p => p.LocalId == conflict.LocalId && p.Status == OperationStatus.Conflict).ToListAsync();
            // KeepServer, or a failed pull, marks the operations completed; any other choice
            // re-sends them.
            var resend = conflict.ErrorCode != PullApplyFailed
                         && resolution != ConflictResolution.KeepServer;
            foreach (var op in ops)
            {
                if (resend)
                {
                    // Re-sent on top of the server's version, so the local change wins this time.
                    op.Status = OperationStatus.Pending;
                    op.RetryCount = 0;
                    // The base version moves to the server's version, so the server sees the
                    // change as made on its current row; a server version of 0 keeps the old base.
                    if (conflict.ServerVersion > 0) op.BaseVersion = conflict.ServerVersion;
                }
                else op.Status = OperationStatus.Completed;
                op.ConflictData = null;
            }
            // Dropping the local change (or a failed pull) asks the next pull for the server's row.
            if (!resend)
                lock (_retryRecords) _retryRecords.Add(new SyncRecordReference(Wire(conflict.EntityType), conflict.LocalId, conflict.ServerId));
            conflict.IsResolved = true;
            conflict.Resolution = resolution;
            conflict.ResolvedAt = ClinicClock.Now;
            await db.SaveChangesAsync();
        });
        await RefreshCountsAsync();
        NudgePush("حل تعارض");
    }

    public async Task<List<SyncRejection>> GetRejectedOperationsAsync()
    {
        await using var db = _factory.CreateDbContext();
        // The error code is read back from the acknowledgement stored in ConflictData.
        return (await db.Set<PendingOperation>().AsNoTracking()
                .Where(p => p.Status == OperationStatus.Rejected).OrderBy(p => p.Id).ToListAsync())
            .Select(p => Rejection(p, HeldAcknowledgement.Read(p.ConflictData)?.ErrorCode)).ToList();
    }

    public async Task DiscardRejectedOperationsAsync()
    {
        await RunDbGuardedAsync(async () =>
        {
            await using var db = _factory.CreateDbContext();
            var refused = await db.Set<PendingOperation>().Where(p => p.Status == OperationStatus.Rejected).ToListAsync();
            // Each discarded refusal asks the next pull for the server's row, with the operation's
            // server id when it has one.
            lock (_retryRecords)
                _retryRecords.AddRange(refused.Select(p => new SyncRecordReference(Wire(p.EntityType), p.LocalId, p.EntityId)));
            // Removed from the queue, not marked completed, so they no longer appear among
            // refusals or unsynced rows.
            db.RemoveRange(refused);
            await db.SaveChangesAsync();
        });
        await RefreshCountsAsync();
    }

    // ── counters ──────────────────────────────────────────────────────

    private async Task RefreshCountsAsync()
    {
        // Counts inside a transaction are skipped; the outermost commit refreshes them once the
        // rows are visible.
        if (LocalTransactionScope.Current is not null) return;
        try
        {
            await using var db = _factory.CreateDbContext();
            var ops = db.Set<PendingOperation>().AsNoTracking();
            _pending = await ops.StillOnTheirWay().CountAsync();
            // Every status but Completed counts as unsynced, including held, refused and
            // conflicting operations.
            _unsynced = await ops.CountAsync(p => p.Status != OperationStatus.Completed);
            // Only failures that have used up their retries count here; those still retrying are
            // part of the queue count.
            _failed = await ops.CountAsync(p => p.Status == OperationStatus.Failed && p.RetryCount >= p.MaxRetries);
            _rejected = await ops.CountAsync(p => p.Status == OperationStatus.Rejected);
            _held = await ops.CountAsync(p => p.Status == OperationStatus.HeldOnServer);
            // With the SyncConflict table, unresolved conflict rows are counted, including failed
            // pulls; without it, conflicting operations are.
            _conflicts = HasEntity<SyncConflict>(db)
                ? await db.Set<SyncConflict>().CountAsync(c => !c.IsResolved)
                : await ops.CountAsync(p => p.Status == OperationStatus.Conflict);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Sync counters could not be refreshed");
        }
    }

    // ── helpers ───────────────────────────────────────────────────────

    /// <summary>A context that joins the local transaction open in this flow, if any (ClinicDbContext does).</summary>
    private ClinicDbContext CreateContext() => _factory.CreateDbContext();

    /// <summary>
    /// Optional tables such as SyncConflict and SyncRecordState are used only when mapped in the
    /// model.
    /// </summary>
    private static bool HasEntity<T>(DbContext db) => db.Model.FindEntityType(typeof(T)) is not null;

    /// <summary>Wire name of an entity: snake_case of its class name, as the server spells it.</summary>
    internal static string Wire(string clrName) => clrName switch
    {
        "ClinicalService" => "clinic_service",
        _ when clrName.Contains('_') || clrName.All(c => !char.IsUpper(c)) => clrName,
        _ => JsonNamingPolicy.SnakeCaseLower.ConvertName(clrName)
    };

    /// <summary>The entity types a pulled change can be written to: every syncable table of the local mirror.</summary>
    private static IEnumerable<IEntityType> MirroredTypes(DbContext db) =>
        db.Model.GetEntityTypes().Where(t => typeof(ISyncable).IsAssignableFrom(t.ClrType) && !t.IsOwned());

    /// <summary>
    /// Matches a CLR class name or its wire name.
    /// </summary>
    private static IEntityType? EntityTypeFor(DbContext db, string name) =>
        MirroredTypes(db).FirstOrDefault(t => t.ClrType.Name == name || Wire(t.ClrType.Name) == name);

    /// <summary>The wire names the pull asks for: every type <see cref="EntityTypeFor"/> can map.</summary>
    private List<string> MirroredWireNames()
    {
        // Opened for the model only; no query runs.
        using var db = _factory.CreateDbContext();
        return MirroredTypes(db).Select(t => Wire(t.ClrType.Name)).Distinct().ToList();
    }

    /// <summary>
    /// Every mapped property with a CLR property, keyed by snake_case name; shadow properties are
    /// left out, and an unmapped type gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> ToData(DbContext db, ISyncable entity)
    {
        var type = db.Model.FindEntityType(entity.GetType());
        var data = new Dictionary<string, object?>();
        foreach (var p in type?.GetProperties().Where(p => p.PropertyInfo is not null) ?? [])
            data[JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name)] = p.PropertyInfo!.GetValue(entity);
        return data;
    }

    /// <summary>
    /// Reflection bridges a runtime Type to the generic FindCoreAsync.
    /// </summary>
    private static readonly MethodInfo FindMethod =
        typeof(OfflineFirstSaveService).GetMethod(nameof(FindCoreAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Finds a row by local identity or by id, including soft-deleted rows.</summary>
    private static Task<ISyncable?> FindAsync(DbContext db, Type type, Guid? localId, int? id, bool track = false) =>
        (Task<ISyncable?>)FindMethod.MakeGenericMethod(type).Invoke(null, [db, localId, id, track])!;

    /// <summary>
    /// Query filters are ignored so soft-deleted rows are found; a local id, when given, takes
    /// precedence over the id.
    /// </summary>
    private static async Task<ISyncable?> FindCoreAsync<T>(DbContext db, Guid? localId, int? id, bool track) where T : class, ISyncable
    {
        var set = track ? db.Set<T>().IgnoreQueryFilters() : db.Set<T>().IgnoreQueryFilters().AsNoTracking();
        return localId is Guid lid
            ? await set.FirstOrDefaultAsync(e => e.LocalId == lid)
            : await set.FirstOrDefaultAsync(e => e.Id == id);
    }

    // ── pull cursor, kept per clinic in the local database ────────────

    private sealed class Cursor
    {
        /// <summary>
        /// Kept only when no cursor is stored for the clinic, since a loaded cursor carries its
        /// own.
        /// </summary>
        public Guid InstallationId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncTime { get; set; }
        public Dictionary<string, long> Seqs { get; set; } = new();
        public string? ScopeToken { get; set; }
    }

    /// <summary>
    /// Created on demand by both loading and saving, so neither depends on a migration.
    /// </summary>
    private const string CursorTable =
        "CREATE TABLE IF NOT EXISTS SyncCursors (ClinicId INTEGER PRIMARY KEY, Json TEXT NOT NULL);";

    /// <summary>
    /// Runs synchronously with _clinicId already set; a missing row or JSON that reads as null
    /// gives a fresh cursor with a new installation id.
    /// </summary>
    private Cursor LoadCursor()
    {
        using var db = _factory.CreateDbContext();
        var conn = db.Database.GetDbConnection();
        conn.Open();
        using var create = conn.CreateCommand();
        create.CommandText = CursorTable;
        create.ExecuteNonQuery();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Json FROM SyncCursors WHERE ClinicId = @clinic;";
        AddParam(cmd, "@clinic", _clinicId);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<Cursor>(json) ?? new Cursor() : new Cursor();
    }

    /// <summary>
    /// Writes the whole cursor as JSON, replacing the clinic's row.
    /// </summary>
    private Task SaveCursorAsync() => RunDbGuardedAsync(async () =>
    {
        await using var db = _factory.CreateDbContext();
        var conn = db.Database.GetDbConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = CursorTable + "INSERT OR REPLACE INTO SyncCursors VALUES (@clinic, @json);";
        AddParam(cmd, "@clinic", _clinicId);
        AddParam(cmd, "@json", JsonSerializer.Serialize(_cursor));
        await cmd.ExecuteNonQueryAsync();
    });

    /// <summary>
    /// Plain ADO.NET parameters keep the clinic id and JSON out of the SQL text.
    /// </summary>
    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
