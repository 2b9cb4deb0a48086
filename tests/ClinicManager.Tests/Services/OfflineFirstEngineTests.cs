/*
 * Runs the offline-first save engine against a real SQLite file in a temporary folder created for
 * each test instance. ApiClient sends every request to the in-process Server, whose Up,
 * RefuseWith, ConflictAtVersion and HoldAs fields script the answers. The constructor prepares the
 * database and builds one engine and one ClientService over the same context factory, so a client
 * saved through the service lands in both the Clients table and the PendingOperations queue the
 * engine reads. Tests flip the server state, then call RefreshConnectionAsync, ProcessQueueAsync,
 * DeltaSyncAsync or SyncService.SyncAsync in turn, and check the engine's counters and the stored
 * rows.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using ClinicManager.Services;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Services;

/// <summary>
/// The offline-first engine as a real service drives it: ClientService creating a client on a real
/// SQLite file, with the clinic's server played by a local HttpMessageHandler behind ApiClient.
/// </summary>
public sealed class OfflineFirstEngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and database
    /// file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("offline-first-").FullName;
    private readonly Server _server = new();
    private readonly Factory _factory;
    private readonly ApiClient _api;
    private readonly OfflineFirstSaveService _engine;
    private readonly ClientService _clients;

    public OfflineFirstEngineTests()
    {
        // The database is made as the program's start makes it: migrations, model tables, repair.
        var path = Path.Combine(_dir, "clinic.db");
        // Prepare must run on the file before any context is configured against it. The recovery
        // test calls it again on the same file.
        ClinicDatabase.Prepare(path);
        var options = new DbContextOptionsBuilder<ClinicDbContext>();
        ClinicDatabase.Configure(options, path);
        _factory = new Factory(options.Options);
        var tokens = new ServiceHost.MemoryCredentials();
        // ApiClient reads its access token from these credentials.
        tokens.StoreAccessToken("token");
        // Because the transport is _server, no real network is used. The /api/v1 base comes before
        // the /health and /sync paths that Server matches by suffix.
        _api = new ApiClient("http://clinic.test/api/v1", tokens, transport: _server);
        _engine = new OfflineFirstSaveService(_factory, _api);
        // Clinic 1 is also the ClinicId of the Reception user used in the held-changes test.
        _engine.SetClinicId(1);
        _clients = new ClientService(_api, _factory, _engine, new DbWriteGate());
    }

    [Fact]
    public async Task Created_client_is_queued_kept_while_the_server_is_down_then_pushed_and_given_the_server_id()
    {
        // With the server down, RefreshConnectionAsync leaves the engine offline.
        // ProcessQueueAsync then keeps the create Pending instead of sending or dropping it.
        _server.Up = false;
        await _engine.RefreshConnectionAsync();
        var saved = await _clients.CreateAsync(NewClient());

        await _engine.ProcessQueueAsync();
        Assert.False(_engine.IsOnline);
        using (var db = _factory.CreateDbContext())
        {
            Assert.Equal("مریم", db.Clients.Single(c => c.LocalId == saved.LocalId).FirstName);
            var op = Assert.Single(db.PendingOperations);
            Assert.Equal((saved.LocalId, OperationType.Create, OperationStatus.Pending), (op.LocalId, op.OperationType, op.Status));
        }
        Assert.Equal(1, _engine.PendingCount);

        _server.Up = true;
        await _engine.RefreshConnectionAsync();
        await _engine.ProcessQueueAsync();

        using (var db = _factory.CreateDbContext())
            Assert.Equal(OperationStatus.Completed, db.PendingOperations.Single().Status);
        // Pushed records the single client create, so the later delta pull can echo it back under
        // server id 900.
        Assert.Equal(("client", "create"), (Assert.Single(_server.Pushed).EntityType, _server.Pushed[0].Operation));
        Assert.Equal((0, 0), (_engine.PendingCount, _engine.UnsyncedCount));

        // The pull brings the accepted row back under the server's id, and asks for every type the
        // local mirror keeps (the campaigns page's leads, workshops, letters, periods), not six only.
        await _engine.DeltaSyncAsync();
        // Superset rather than Equal: the request may name more types than these nine, but it must
        // name all of them.
        Assert.Superset(new HashSet<string> { "client", "room", "working_day", "service_landing_campaign", "landing_lead",
                "workshop_participant", "letter", "accounting_period", "clinic_service" },
            _server.Asked!.EntityTypes.ToHashSet());
        using (var db = _factory.CreateDbContext())
        {
            var row = db.Clients.Single();
            // The echo gives the first pushed change FirstServerId + 0 = 900. The row keeps its
            // LocalId while its Id becomes 900 and its status Synced.
            Assert.Equal((Server.FirstServerId, SyncStatus.Synced, saved.LocalId), (row.Id, row.SyncStatus, row.LocalId));
        }
        Assert.NotNull(_engine.LastSyncTime);
    }

    [Fact]
    public async Task Write_the_server_refuses_for_the_role_is_counted_as_rejected_and_not_resent()
    {
        // The client is created while Up still has its default false, and the server then comes up
        // refusing with the role code.
        await _clients.CreateAsync(NewClient());
        _server.Up = true;
        _server.RefuseWith = SyncErrorCodes.RoleWriteForbidden;
        await _engine.RefreshConnectionAsync();
        SyncRejectedEventArgs? raised = null;
        _engine.OnSyncRejected += (_, e) => raised = e;

        await _engine.ProcessQueueAsync();
        // The first cycle counts the refusal in LastPushOutcome. The second ProcessQueueAsync must
        // not resend it, which the single Pushed entry confirms.
        Assert.Equal(1, _engine.LastPushOutcome!.Rejected);
        await _engine.ProcessQueueAsync();

        Assert.Equal((1, 0), (_engine.RejectedCount, _engine.PendingCount));
        Assert.Single(_server.Pushed);
        Assert.Single(raised!.Rejections);
        Assert.Equal(SyncErrorCodes.RoleWriteForbidden, Assert.Single(await _engine.GetRejectedOperationsAsync()).ErrorCode);
        using var db = _factory.CreateDbContext();
        // The client row itself stays Pending, while the rejection is listed through
        // GetRejectedOperationsAsync with its error code.
        Assert.Equal(SyncStatus.Pending, db.Clients.Single().SyncStatus);
    }

    [Fact]
    public async Task A_failing_transaction_leaves_neither_the_row_nor_its_queued_operation()
    {
        // The create runs inside RunInTransactionAsync, and the exception thrown after it must
        // undo both the client row and its queue entry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.RunInTransactionAsync(async () =>
        {
            await _clients.CreateAsync(NewClient());
            throw new InvalidOperationException("later step failed");
        }));

        using var db = _factory.CreateDbContext();
        Assert.Empty(db.Clients);
        Assert.Empty(db.PendingOperations);
        // PendingCount is 0 as well, so the rolled-back write does not stay counted.
        Assert.Equal(0, _engine.PendingCount);
    }

    [Fact]
    public async Task Version_conflict_waits_for_a_decision_and_keep_local_sends_it_again()
    {
        var saved = await _clients.CreateAsync(NewClient());
        _server.Up = true;
        // Every push from here on is answered with a conflict on the phone field at server version
        // 4.
        _server.ConflictAtVersion = 4;
        await _engine.RefreshConnectionAsync();
        SyncConflictEventArgs? raised = null;
        _engine.OnConflictDetected += (_, e) => raised = e;

        // The cycle's pull leaves the conflicted row's local phone until the user decides.
        _server.Incoming.Add(new EntityChange
        {
            EntityType = "client", LocalId = saved.LocalId, Version = 4, Operation = "update",
            Data = new() { ["phone"] = JsonSerializer.SerializeToElement("09124440005") }
        });
        // The cycle sends the queued create, which the server answers with a conflict, and pulls
        // the version-4 phone change for the same LocalId.
        await new SyncService(_api, _engine).SyncAsync();

        var conflict = Assert.Single(await _engine.GetConflictsAsync());
        // A conflicted operation is no longer counted as pending, and the conflict keeps the
        // server's version, 4.
        Assert.Equal((1, 0, 4), (_engine.ConflictCount, _engine.PendingCount, conflict.ServerVersion));
        Assert.True(raised!.RequiresManualResolution);
        using (var db = _factory.CreateDbContext()) Assert.Equal("09121234567", db.Clients.Single().Phone);

        // KeepLocal queues the operation again with BaseVersion set to the reported server
        // version, 4, so it is counted as pending once more.
        await _engine.ResolveConflictAsync(conflict.Id, ConflictResolution.KeepLocal);

        Assert.Equal((0, 1), (_engine.ConflictCount, _engine.PendingCount));
        using (var db = _factory.CreateDbContext()) Assert.Equal(4, db.PendingOperations.Single().BaseVersion);
        await _engine.ProcessQueueAsync();
        Assert.Equal("09121234567", _server.Pushed[^1].Data["phone"]!.ToString());

        // Discarding the local change takes the server's row at the next pull.
        await _engine.ResolveConflictAsync(Assert.Single(await _engine.GetConflictsAsync()).Id, ConflictResolution.KeepServer);
        await _engine.DeltaSyncAsync();
        // KeepServer puts the client's LocalId into RetryRecords of the next delta request, and
        // the Incoming change then replaces the local phone.
        Assert.Equal(saved.LocalId, Assert.Single(_server.Asked!.RetryRecords!).LocalId);
        using (var db = _factory.CreateDbContext()) Assert.Equal("09124440005", db.Clients.Single().Phone);
    }

    [Fact]
    public async Task A_pull_does_not_overwrite_a_local_change_still_on_its_way()
    {
        // The client is still Pending and unsent when the pull brings a server update for the same
        // LocalId.
        var saved = await _clients.CreateAsync(NewClient());
        _server.Up = true;
        _server.Incoming.Add(new EntityChange
        {
            EntityType = "client", LocalId = saved.LocalId, ServerId = 77, Version = 3, Operation = "update",
            Data = new() { ["first_name"] = JsonSerializer.SerializeToElement("سارا") }
        });
        await _engine.RefreshConnectionAsync();

        await _engine.DeltaSyncAsync();

        using var db = _factory.CreateDbContext();
        Assert.Equal(("مریم", SyncStatus.Pending), (db.Clients.Single().FirstName, db.Clients.Single().SyncStatus));
        Assert.Equal(1, _engine.PendingCount);
        // LatestDeferredAt above 0 shows the pull recorded that it held back the incoming change.
        Assert.True(_engine.LastCompletedPull!.LatestDeferredAt > 0);
    }

    [Fact]
    public async Task A_sync_cycle_pushes_and_pulls_through_the_engine_and_reports_the_result()
    {
        await _clients.CreateAsync(NewClient());
        var sync = new SyncService(_api, _engine);
        var reports = new List<ClinicManager.Core.Interfaces.SyncCompletedEventArgs>();
        sync.OnSyncCompleted += (_, e) => reports.Add(e);

        // The first cycle runs while the server is down and is reported as failed. The second runs
        // with it up and syncs the one create.
        await sync.SyncAsync();
        _server.Up = true;
        await sync.SyncAsync();

        Assert.Equal((false, true), (reports[0].Success, reports[1].Success));
        Assert.Equal(1, reports[1].SyncedCount);
        Assert.NotNull(sync.LastSyncTime);
        using var db = _factory.CreateDbContext();
        // After the successful cycle nothing is pending, and the pulled echo has given the row id
        // 900.
        Assert.Equal((0, Server.FirstServerId), (sync.PendingOperationsCount, db.Clients.Single().Id));
    }

    [Fact]
    public async Task A_write_the_server_holds_is_listed_as_held_until_the_decision_releases_it()
    {
        var saved = await _clients.CreateAsync(NewClient());
        _server.Up = true;
        // HoldAs makes each pushed change come back as an error flagged Held, with HeldId 5.
        _server.HoldAs = 5;
        await _engine.RefreshConnectionAsync();
        await _engine.ProcessQueueAsync();
        // A held write leaves the pending count and is counted in HeldOnServerCount instead.
        Assert.Equal((1, 0), (_engine.HeldOnServerCount, _engine.PendingCount));

        // The server goes down before loading. The held item is still listed, with IsLocalOnly
        // true.
        _server.Up = false;
        await _engine.RefreshConnectionAsync();
        // Reception supplies a Secretary of clinic 1 as the current user.
        var held = new HeldChangesService(_api, _factory, _engine, new DbWriteGate(), new Reception());
        var item = Assert.Single((await held.LoadAsync()).Items);
        Assert.Equal((5, "client", saved.LocalId, true), (item.HeldId, item.EntityType, item.EntityLocalId, item.IsLocalOnly));

        // Reconciling by entity type and LocalId releases the hold, which clears both the list and
        // the counter.
        await _engine.ReconcileHeldOnServerAsync("client", saved.LocalId);
        Assert.Empty((await held.LoadAsync()).Items);
        Assert.Equal(0, _engine.HeldOnServerCount);
    }

    [Fact]
    public async Task A_pending_row_without_a_queue_entry_is_queued_again_once_at_start()
    {
        // A row left pending with no queue entry, as an older version could leave it; the start's
        // schema repair records it.
        var lost = NewClient();
        // The row is added straight through a context, so no PendingOperation is written for it.
        lost.SyncStatus = SyncStatus.Pending;
        using (var db = _factory.CreateDbContext()) { db.Clients.Add(lost); db.SaveChanges(); }
        // Running Prepare again on the same file performs the start-up repair that records the
        // orphaned row.
        ClinicDatabase.Prepare(Path.Combine(_dir, "clinic.db"));

        // The second call must find the entry the first one queued and add none, which leaves
        // exactly one operation.
        await _engine.RecoverMissingQueueRowsAsync();
        await _engine.RecoverMissingQueueRowsAsync();

        using var check = _factory.CreateDbContext();
        var op = Assert.Single(check.PendingOperations);
        Assert.Equal((lost.LocalId, OperationType.Create), (op.LocalId, op.OperationType));
        Assert.Equal(1, _engine.PendingCount);
    }

    /// <summary>
    /// This phone number is the local value the conflict test expects to survive the pull and be
    /// resent.
    /// </summary>
    private static Client NewClient() => new() { FirstName = "مریم", LastName = "احمدی", Phone = "09121234567" };

    public void Dispose()
    {
        // Pooled connections keep the SQLite file open, so they are cleared before deletion. A
        // remaining IOException is ignored so cleanup does not fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private sealed class Factory(DbContextOptions<ClinicDbContext> options) : IDbContextFactory<ClinicDbContext>
    {
        /// <summary>
        /// Returns a new context on each call, all sharing the options built for the temporary
        /// file.
        /// </summary>
        public ClinicDbContext CreateDbContext() => new(options);
    }

    /// <summary>The clinic's server: answers health and sync pushes, or is unreachable.</summary>
    private sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// The i-th change in Pushed is echoed with id 900 + i.
        /// </summary>
        public const int FirstServerId = 900;
        /// <summary>
        /// Starts false, so every test begins with an unreachable server, and SendAsync throws
        /// HttpRequestException.
        /// </summary>
        public bool Up;
        public string? RefuseWith;
        public int? ConflictAtVersion;
        public int? HoldAs;
        public List<EntityChange> Pushed { get; } = new();
        public List<EntityChange> Incoming { get; } = new();
        /// <summary>
        /// Holds the body of the most recent delta request so tests can inspect the requested types
        /// and retry records.
        /// </summary>
        public DeltaSyncRequest? Asked;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (!Up) throw new HttpRequestException("connection refused");
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/health")) return Json("{\"status\":\"ok\"}");
            if (path.EndsWith("/sync/delta"))
            {
                Asked = JsonSerializer.Deserialize<DeltaSyncRequest>(await request.Content!.ReadAsStringAsync(ct));
                // Every accepted change comes back once, under the id the server gave it.
                var echo = Pushed.Select((c, i) => new EntityChange
                {
                    EntityType = c.EntityType, LocalId = c.LocalId, ServerId = FirstServerId + i,
                    Operation = c.Operation, Version = c.Version, Data = c.Data
                }).Concat(Incoming).GroupBy(c => c.EntityType).ToDictionary(g => g.Key, g => g.ToList());
                return Json(JsonSerializer.Serialize(new DeltaSyncResponse { Changes = echo }));
            }
            // Pushes arrive on the path ending /sync/ with its trailing slash. Any other path gets
            // 404.
            if (!path.EndsWith("/sync/")) return new HttpResponseMessage(HttpStatusCode.NotFound);
            var body = JsonSerializer.Deserialize<SyncRequest>(await request.Content!.ReadAsStringAsync(ct))!;
            Pushed.AddRange(body.Changes);
            // With RefuseWith set, every change gets that code. With only HoldAs set, the code is
            // VERSION_CONFLICT, Held is true and HeldId is HoldAs.
            var errors = RefuseWith is null && HoldAs is null ? new List<SyncError>() : body.Changes
                .Select(c => new SyncError
                {
                    LocalId = c.LocalId, EntityType = c.EntityType, ErrorCode = RefuseWith ?? "VERSION_CONFLICT",
                    ErrorMessage = "نقش شما اجازه این کار را ندارد", Held = HoldAs is not null, HeldId = HoldAs
                })
                .ToList();
            // When ConflictAtVersion has a value, every pushed change gets a conflict on phone at
            // that version. Otherwise the list is empty.
            var conflicts = ConflictAtVersion is not int version ? new List<SyncConflictInfo>() : body.Changes
                .Select(c => new SyncConflictInfo { LocalId = c.LocalId, EntityType = c.EntityType, ServerVersion = version, ConflictingFields = ["phone"] })
                .ToList();
            return Json(JsonSerializer.Serialize(new SyncResponse { Errors = errors, Conflicts = conflicts }));
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    private sealed class Reception : ICurrentUserContext
    {
        /// <summary>
        /// A fixed Secretary with id 3 in clinic 1.
        /// </summary>
        public User? Current { get; } = new() { Id = 3, ClinicId = 1, Role = "Secretary" };
    }
}
