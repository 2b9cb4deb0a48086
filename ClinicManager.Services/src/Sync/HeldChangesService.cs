/*
 * Assembles the list of held changes the signed-in user has to decide on, and keeps a badge count
 * of that list. LoadAsync runs under a single-permit semaphore. When online, it fetches server
 * rows with a five-second limit and stores them as a JSON snapshot in a SQLite table keyed by
 * clinic, user and role. When offline, or when the fetch fails, it reads that snapshot instead.
 * The server rows are then merged with local pending operations held on the server, deduplicated
 * by entity type and local id, and the count is stored and raised. ApplyAsync and DiscardAsync
 * send a decision through the same semaphore, drop the decided row from the snapshot, release the
 * local hold, publish a data-change event and reload to refresh the count.
 */
using ClinicManager.Api;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using ClinicManager.Services.Sync.Records;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Sync;

/// <summary>
/// Builds the held-changes list for the signed-in user from the server's /held rows (or their
/// SQLite snapshot) plus local held pending operations, and publishes the item count for the
/// badge. Snapshots are stored per clinic, user and role.
/// </summary>
public class HeldChangesService : IHeldChangesService
{
    private readonly IApiClient _apiClient;
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IDbWriteGate _writeGate;
    /// <summary>
    /// Optional. When it is absent, loads return an empty list with count zero, and decisions throw
    /// UnauthorizedAccessException from RequireCurrentCacheKey.
    /// </summary>
    private readonly ICurrentUserContext? _currentUser;
    private readonly IEventAggregator? _eventAggregator;
    private readonly ILogger<HeldChangesService>? _logger;
    /// <summary>
    /// Single permit shared by loads and decisions. A snapshot write from a load and a decision's
    /// snapshot removal therefore never interleave for this instance. SemaphoreSlim is not
    /// reentrant, so nothing that holds it may call LoadAsync.
    /// </summary>
    private readonly SemaphoreSlim _snapshotGate = new(1, 1);
    /// <summary>
    /// Last count passed to PublishCount. It can be zero before any load.
    /// </summary>
    private int _lastKnownCount;

    public int LastKnownCount => _lastKnownCount;
    public event EventHandler<int>? HeldCountChanged;

    public HeldChangesService(
        IApiClient apiClient,
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        IDbWriteGate writeGate,
        ICurrentUserContext? currentUser = null,
        IEventAggregator? eventAggregator = null,
        ILogger<HeldChangesService>? logger = null)
    {
        _apiClient = apiClient;
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
        _currentUser = currentUser;
        _eventAggregator = eventAggregator;
        _logger = logger;
    }

    public async Task<HeldChangesLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Waits for the gate before reading the user, so a load queued behind a decision sees that
        // decision's snapshot removal.
        await _snapshotGate.WaitAsync(cancellationToken);
        try { return await LoadSnapshotAsync(cancellationToken); }
        finally { _snapshotGate.Release(); }
    }

    private async Task<HeldChangesLoadResult> LoadSnapshotAsync(CancellationToken cancellationToken)
    {
        var user = _currentUser?.Current;
        // A missing user or a role without access still publishes zero, so a badge left over from
        // a previous user is cleared.
        if (user is null || !RoleAccess.CanViewHeldChanges(user.Role))
        {
            PublishCount(0);
            return new HeldChangesLoadResult();
        }

        List<DesktopHeldChangeDto>? serverItems = null;
        var fromCache = false;
        string? note = null;
        if (_offlineFirst.IsOnline)
        {
            try
            {
                // The linked source adds a five-second limit on top of the caller's token. A
                // timeout cancels only the linked token, so it is caught below as a fallback, not
                // rethrown.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linked.CancelAfter(TimeSpan.FromSeconds(5));
                var freshItems = await _apiClient.GetDesktopHeldChangesAsync("held", linked.Token);
                // Defence in depth: one service instance must never return a
                // list captured for a different clinic/actor after a fast tenant switch.
                if (CacheKey(user) != CurrentCacheKey) return new HeldChangesLoadResult();
                // Cache the authoritative /held rows BEFORE local merging: the
                // queue rows for the same key are removed by ack processing and
                // must never become part of the server snapshot.
                await SaveCacheAsync(CacheKey(user), freshItems, linked.Token);
                // Reached only when both the fetch and the snapshot save succeeded. A failing save
                // also sends the load to the cached path.
                serverItems = freshItems;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger?.LogInformation(ex, "HeldChangesService falling back to SQLite cache");
                fromCache = true;
                note = "اتصال به سرور برقرار نشد؛ آخرین فهرست ذخیره\u200Cشده روی همین رایانه نمایش داده می\u200Cشود.";
            }
        }
        else
        {
            fromCache = true;
            note = "حالت آفلاین: آخرین فهرست همگام\u200Cشده و موارد نگه\u200Cداشته همین رایانه نمایش داده می\u200Cشوند.";
        }

        // Fresh rows report the current time. Cached rows report the snapshot's stored time, or
        // null when no snapshot exists for this key.
        DateTime? cachedAt = DateTime.UtcNow;
        if (serverItems is null)
        {
            var cached = await ReadCacheAsync(CacheKey(user), cancellationToken);
            serverItems = cached.Items;
            cachedAt = cached.CachedAtUtc;
        }
        // Fresh server data enables the apply, reschedule and discard flags; cached or offline
        // data disables all three.
        var merged = await MergeWithLocalAsync(serverItems, user.Role, !fromCache, cancellationToken);
        // A user switch during the merge yields an empty result without publishing a count, so the
        // new user's badge is not overwritten with the old user's number.
        if (CacheKey(user) != CurrentCacheKey) return new HeldChangesLoadResult();
        PublishCount(merged.Count);
        return new HeldChangesLoadResult
        {
            Items = merged,
            FromCache = fromCache,
            CachedAtUtc = cachedAt,
            StatusMessage = note
        };
    }

    public async Task<int> RefreshBadgeCountAsync(CancellationToken cancellationToken = default)
    {
        // Runs a full load, which also publishes the count; the returned number equals what
        // PublishCount received.
        return (await LoadAsync(cancellationToken)).Items.Count;
    }

    public async Task<DesktopHeldChangeDto?> ApplyAsync(
        DesktopHeldChangeItem item, DesktopHeldApplyRequest? request = null, CancellationToken cancellationToken = default)
    {
        // The key is captured before the call and checked again inside ResolveAsync and
        // ReconcileDecisionAsync, which catches a user switch while the request is queued.
        var cacheKey = RequireCurrentCacheKey();
        // Local-only items have HeldId 0 from MergeWithLocalAsync, so they are rejected here
        // before any server call.
        if (item.IsLocalOnly || item.HeldId <= 0)
            throw new InvalidOperationException("این مورد هنوز شناسه سرور ندارد؛ پس از برقراری ارتباط با سرور، از «تازه سازی» استفاده کنید یا رکورد را محلی ویرایش کنید.");
        var dto = await ResolveAsync(
            cacheKey,
            item.HeldId,
            () => _apiClient.ApplyDesktopHeldChangeAsync(item.HeldId, request, cancellationToken),
            cancellationToken);
        await ReconcileDecisionAsync(cacheKey, dto, item, cancellationToken);
        // ServerId falls back to 0 when absent. Entity types outside the four mapped ones are
        // reported as Appointment by MapDataEntityType.
        _eventAggregator?.Publish(new DataChangedEvent(
            MapDataEntityType(item.EntityType), DataChangeType.Updated, entityId: item.ServerId.GetValueOrDefault()));
        // Called after ResolveAsync has released the gate, since this reload takes the same gate
        // again.
        await RefreshBadgeCountAsync(cancellationToken);
        return dto;
    }

    public async Task<DesktopHeldChangeDto?> DiscardAsync(
        DesktopHeldChangeItem item, string reason, CancellationToken cancellationToken = default)
    {
        var cacheKey = RequireCurrentCacheKey();
        // The length is checked after trimming, so "  a " becomes "a" of length 1 and is rejected.
        // The trimmed text is also what gets sent.
        if (reason.Trim().Length < 2) throw new ArgumentException("دلیل کنار گذاشتن باید دست کم دو نویسه داشته باشد.");
        if (item.IsLocalOnly || item.HeldId <= 0)
            throw new InvalidOperationException("برای کنار گذاشتن موارد سرور، ابتدا به اینترنت متصل شوید و فهرست را تازه کنید.");
        var dto = await ResolveAsync(
            cacheKey,
            item.HeldId,
            () => _apiClient.DiscardDesktopHeldChangeAsync(item.HeldId, reason.Trim(), cancellationToken),
            cancellationToken);
        await ReconcileDecisionAsync(cacheKey, dto, item, cancellationToken);
        _eventAggregator?.Publish(new DataChangedEvent(
            MapDataEntityType(item.EntityType), DataChangeType.Updated, entityId: item.ServerId.GetValueOrDefault()));
        await RefreshBadgeCountAsync(cancellationToken);
        return dto;
    }

    // A successful decision commits on the server first. The desktop row is
    // then used only as the natural local identity to release an initial-sync
    // hold before the next pull brings back the server's exact row.
    private async Task ReconcileDecisionAsync(
        string cacheKey, DesktopHeldChangeDto? result, DesktopHeldChangeItem item,
        CancellationToken ct)
    {
        // A null result throws after the server call has returned; the snapshot row was already
        // removed in ResolveAsync.
        if (result is null) throw new InvalidOperationException("دریافت نتیجه تصمیم ممکن نشد؛ فهرست را تازه کنید.");
        // After a user switch the local hold is left alone, because it belongs to a different
        // actor's view.
        if (cacheKey != CurrentCacheKey) return;
        // The local id returned by the server takes precedence when it parses as a Guid. Otherwise
        // the item's own id is used, and when that is null too, no local release happens.
        var localId = Guid.TryParse(result.EntityLocalId, out var dtoLocalId)
            ? dtoLocalId : item.EntityLocalId;
        if (localId is Guid reconciledLocalId)
            await _offlineFirst.ReconcileHeldOnServerAsync(
                string.IsNullOrWhiteSpace(result.EntityType) ? item.EntityType : result.EntityType,
                reconciledLocalId, ct);
    }

    // Serialize desktop responses per actor so a slow decision response cannot
    // overwrite a newer /held snapshot, and vice versa.
    private async Task<DesktopHeldChangeDto?> ResolveAsync(
        string cacheKey, int id,
        Func<Task<DesktopHeldChangeDto?>> resolve,
        CancellationToken ct)
    {
        await _snapshotGate.WaitAsync(ct);
        try
        {
            // Rechecked after acquiring the gate, because the user can change while the caller
            // waits.
            if (cacheKey != RequireCurrentCacheKey())
                throw new UnauthorizedAccessException("کاربر تغییر کرده است؛ فهرست را دوباره باز کنید.");
            // If the server call throws, the snapshot is left unchanged and the exception reaches
            // the caller.
            var result = await resolve();
            // Removes the decided row so that a later fallback to the snapshot does not list it
            // again.
            await RemoveFromCacheAsync(cacheKey, id, ct);
            return result;
        }
        finally
        {
            _snapshotGate.Release();
        }
    }

    // Translation table for error codes returned by the server. Unknown or
    // future codes fall back to the generic sentence instead of exposing a
    // raw server/database message.
    internal static string ExplainInPlainPersian(string? errorCode, string? errorMessage, string entityType)
    {
        // The label is resolved once and interpolated into the messages that name the entity.
        var label = EntityLabelFor(entityType);
        // Codes are upper-cased before matching, so "version_conflict" and "VERSION_CONFLICT"
        // choose the same message; a null code falls through to the default.
        return (errorCode ?? string.Empty).ToUpperInvariant() switch
        {
            "APPOINTMENT_OVERLAP" =>
                "ساعت این نوبت با نوبت دیگری در کلینیک همپوشانی دارد. زمان نوبت را بررسی کنید.",
            // VERSION_CONFLICT and the very similar explicit CONFLICT meaning.
            "VERSION_CONFLICT" or "CONFLICT" =>
                $"این {label} همزمان در دستگاه دیگری تغییر کرده است. با بررسی ویرایش محلی یا اعمال تغییر می توانید نسخه درست را ثبت کنید.",
            "FK_PENDING" or "FK_MISSING" or "REFERENTIAL_INTEGRITY" =>
                $"رکورد مرتبط با این {label} (مانند مراجع یا درمانگر) هنوز روی سرور ثبت نشده یا حذف شده است.",
            "VALIDATION_ERROR" or "INTEGRITY_ERROR" =>
                $"بخشی از اطلاعات این {label} معتبر نیست. رکورد و اطلاعات مرتبط را بررسی کنید.",
            "DISCOUNT_BEARER_INVALID" => "تخفیف از سهم انتخاب\u200Cشده بیشتر است. مبلغ یا محل کسر تخفیف را بررسی کنید.",
            "CLIENT_TOO_OLD" => "این تغییر از نسخه قدیمی ویندوز آمده است. برنامه را به\u200Cروز کنید.",
            "IDENTITY_UNPROVEN" => "سرور نتوانست این مورد را با رکورد ثبت\u200Cشده تطبیق دهد.",
            "RECORD_DELETED" => "این رکورد پیش\u200Cتر روی سرور حذف شده است.",
            "SETTLED_PERIOD_LOCKED" => "این تغییر بر مبلغ دوره تسویه شده اثر دارد. ابتدا تسویه آن دوره را بررسی کنید.",
            "LICENSE_LIMIT" => "تعداد موارد ثبت شده به سقف مجوز رسیده است. ظرفیت مجوز کلینیک را بررسی کنید.",
            "ROLE_NOT_ASSIGNABLE" => "نقش این حساب از این مسیر قابل ثبت نیست. تنظیمات حساب را در مدیریت کاربران بررسی کنید.",
            "RECEIPT_REVIEW_REQUIRED" => "سرور این تغییر را کنار گذاشته است. برای حفظ پول دریافت\u200Cشده، ابتدا رسیدهای مرتبط را بررسی کنید.",
            _ => "دلیل دقیق ثبت\u200Cنشدن در دسترس نیست. آخرین وضعیت را پس از اتصال بررسی کنید."
        };
    }

    /// <summary>
    /// Matching ignores case. An unknown non-blank type is returned unchanged as its own label, and
    /// a null or blank type gets the generic word.
    /// </summary>
    internal static string EntityLabelFor(string? entityType) => (entityType ?? string.Empty).ToLowerInvariant() switch
    {
        "appointment" => "نوبت",
        "session" => "جلسه",
        "client" => "مراجع",
        "payment" => "پرداخت",
        "therapist" => "درمانگر",
        "room" => "اتاق",
        "clinical_service" => "خدمت کلینیک",
        "user" => "کاربر",
        "session_package" => "پکیج جلسات",
        "workshop" => "کارگاه",
        _ => string.IsNullOrWhiteSpace(entityType) ? "مورد" : entityType!
    };

    /// <summary>
    /// Unknown operations are returned as given; null gives an empty string.
    /// </summary>
    private static string OperationLabelFor(string? op) => (op ?? string.Empty).ToLowerInvariant() switch
    {
        "create" => "ثبت جدید",
        "update" => "ویرایش",
        "delete" => "حذف",
        _ => op ?? string.Empty
    };

    /// <summary>
    /// Types outside the four listed, such as "room", map to Appointment.
    /// </summary>
    private static DataEntityType MapDataEntityType(string entityType) => (entityType ?? string.Empty).ToLowerInvariant() switch
    {
        "appointment" => DataEntityType.Appointment,
        "session" => DataEntityType.Session,
        "client" => DataEntityType.Client,
        "payment" => DataEntityType.Payment,
        _ => DataEntityType.Appointment
    };

    private void PublishCount(int count)
    {
        // The field is set before the event is raised, so handlers that read LastKnownCount see
        // the new value.
        _lastKnownCount = count;
        HeldCountChanged?.Invoke(this, count);
    }

    // Merges cached pending operations that never reached the server either
    // because initial-sync hold passed over them OR because they were
    // acknowledged locally ("kept_local") without a server push. Some of
    // them may already have a matching server row; those are the same
    // acknowledgement, not two decisions owed to the operator.
    private async Task<List<DesktopHeldChangeItem>> MergeWithLocalAsync(
        List<DesktopHeldChangeDto> serverItems, string role, bool canResolveOnline,
        CancellationToken ct)
    {
        // One context serves every existence check in this merge, and it is disposed when the
        // method returns.
        var result = new List<DesktopHeldChangeItem>();
        await using var db = _dbFactory.CreateDbContext();
        // Holds (entity type, local id) pairs. Server types are added exactly as the server sent
        // them, and local types are added after mapping to wire names.
        var seenLocalIds = new HashSet<(string wireType, Guid localId)>();

        foreach (var s in serverItems)
        {
            // An unparseable or empty local id becomes null. Such a row takes no part in
            // deduplication and cannot be edited locally.
            var lid = Guid.TryParse(s.EntityLocalId, out var g) && g != Guid.Empty ? g : (Guid?)null;
            // Server rows are recorded first. A held local operation for the same type and local id
            // is then skipped below, so one acknowledgement never appears twice.
            if (lid is Guid server) seenLocalIds.Add((s.EntityType, server));
            // Delete rows skip the database lookup, because the entity is meant to be gone.
            var existsLocally = s.Operation != "delete" && lid != null
                && await LocalEntityExistsAsync(db, s.EntityType, lid.Value, ct);
            // Server text is used only when GuideVersion is at least 1 and Explain is non-blank;
            // otherwise the local code table supplies the reason.
            var plainReason = s.GuideVersion >= 1 && !string.IsNullOrWhiteSpace(s.Explain)
                ? s.Explain
                : ExplainInPlainPersian(s.ErrorCode, null, s.EntityType);

            // ErrorMessage and PlainReason both carry the plain reason, not the server's raw
            // message.
            result.Add(new DesktopHeldChangeItem
            {
                HeldId = s.Id,
                EntityType = s.EntityType,
                EntityLabel = EntityLabelFor(s.EntityType),
                Operation = s.Operation,
                OperationLabel = OperationLabelFor(s.Operation),
                EntityLocalId = lid,
                ServerId = s.ServerId,
                ErrorCode = s.ErrorCode,
                ErrorMessage = plainReason,
                PlainReason = plainReason,
                Status = s.Status,
                Summary = string.IsNullOrWhiteSpace(s.Summary) ? $"{OperationLabelFor(s.Operation)} {EntityLabelFor(s.EntityType)}" : s.Summary,
                CreatedAt = s.CreatedAt,
                CanApply = canResolveOnline && s.CanApply && !s.CanReschedule,
                CanReschedule = canResolveOnline && s.CanReschedule,
                CanDiscard = canResolveOnline && s.CanDiscard,
                Appointment = s.Appointment,
                IsLocalOnly = false,
                CanEditLocally = existsLocally
            });
        }

        // Newest first: if several held local operations share a type and local id, only the most
        // recent is listed, because the set below rejects later ones.
        var pending = await db.PendingOperations
            .Where(p => p.Status == OperationStatus.HeldOnServer)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);
        // For example, a server row ("appointment", G) already in the set makes Add return false
        // for a local Appointment operation with LocalId G, so that operation is skipped.
        foreach (var op in pending)
        {
            // Maps the stored type names to server wire names. Unlisted names are only
            // lower-cased.
            var wireType = op.EntityType switch
            {
                "Appointment" => "appointment",
                "Session" => "session",
                "Client" => "client",
                "Payment" => "payment",
                "Therapist" => "therapist",
                "Room" => "room",
                _ => op.EntityType.ToLowerInvariant()
            };
            // The role filter runs before Add, so an operation hidden from this role never claims
            // a key in the set.
            if (!CanSeeLocalItem(role, wireType) || !seenLocalIds.Add((wireType, op.LocalId))) continue;

            // Any stored acknowledgement supplies the held id and error code. Without one, HeldId
            // stays 0 and the reason falls back to the generic message.
            var ack = HeldAcknowledgement.Read(op.ConflictData);
            var exists = op.OperationType != OperationType.Delete
                && await LocalEntityExistsAsync(db, wireType, op.LocalId, ct);
            result.Add(new DesktopHeldChangeItem
            {
                HeldId = ack?.HeldId ?? 0,
                EntityType = wireType,
                EntityLabel = EntityLabelFor(wireType),
                Operation = op.OperationType.ToString().ToLowerInvariant(),
                OperationLabel = OperationLabelFor(op.OperationType.ToString()),
                EntityLocalId = op.LocalId,
                ErrorCode = ack?.ErrorCode,
                PlainReason = ExplainInPlainPersian(ack?.ErrorCode, null, wireType),
                Status = canResolveOnline ? "reconciling" : "cached",
                Summary = $"{OperationLabelFor(op.OperationType.ToString())} {EntityLabelFor(wireType)}",
                CreatedAt = op.CreatedAt,
                CanApply = false,
                CanReschedule = false,
                CanDiscard = false,
                IsLocalOnly = true,
                CanEditLocally = exists
            });
        }

        return result;
    }

    /// <summary>
    /// Only four entity types are checked; any other type reports false. Soft-deleted rows count as
    /// absent.
    /// </summary>
    private static async Task<bool> LocalEntityExistsAsync(
        ClinicDbContext db, string entityType, Guid localId, CancellationToken ct) =>
        entityType.ToLowerInvariant() switch
        {
            "appointment" => await db.Appointments.AnyAsync(a => a.LocalId == localId && !a.IsDeleted, ct),
            "client" => await db.Clients.AnyAsync(c => c.LocalId == localId && !c.IsDeleted, ct),
            "payment" => await db.Payments.AnyAsync(p => p.LocalId == localId && !p.IsDeleted, ct),
            "session" => await db.Sessions.AnyAsync(s => s.LocalId == localId && !s.IsDeleted, ct),
            _ => false
        };

    // Badge/UI compartmentalization: the local list is role-scoped. The API
    // still performs the authoritative server filtering for held rows; this
    // guards the local merge. Reception may also see a stuck room
    // acknowledgement.
    private static bool CanSeeLocalItem(string role, string wireEntityType) =>
        RoleAccess.IsReceptionRole(role)
            ? wireEntityType is "appointment" or "client" or "payment" or "session" or "room" or "session_package" or "session_package_usage" or "session_package_payment" or "workshop_participant"
            : true;

    /// <summary>
    /// Null when there is no current user; it then never equals a captured key.
    /// </summary>
    private string? CurrentCacheKey => _currentUser?.Current is { } user ? CacheKey(user) : null;
    /// <summary>
    /// For example, ClinicId 3, Id 17 and role "Reception" give "3:17:reception". The role is
    /// lower-cased, so role casing does not split snapshots.
    /// </summary>
    private static string CacheKey(User user) =>
        $"{user.ClinicId}:{user.Id}:{user.Role.ToLowerInvariant()}";
    private string RequireCurrentCacheKey()
    {
        var user = _currentUser?.Current;
        // Same check as LoadSnapshotAsync, but decisions throw instead of returning an empty list.
        return user is not null && RoleAccess.CanViewHeldChanges(user.Role)
            ? CacheKey(user)
            : throw new UnauthorizedAccessException("فقط مدیریت و مسئول پذیرش به این فهرست دسترسی دارند.");
    }

    private static async Task EnsureCacheTableAsync(System.Data.Common.DbConnection connection, CancellationToken ct)
    {
        // A context's connection may be unopened. The method opens it here, and the later commands
        // run on the same connection.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // IF NOT EXISTS makes this safe to run before every read and write, so a first read on a
        // new database finds an empty table instead of failing.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS HeldChangesSnapshots (
    Scope TEXT PRIMARY KEY,
    Items TEXT NOT NULL,
    CachedAtUtc TEXT NOT NULL
);
""";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private Task SaveCacheAsync(string scope, List<DesktopHeldChangeDto> items, CancellationToken ct) =>
        _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var conn = db.Database.GetDbConnection();
            await EnsureCacheTableAsync(conn, ct);
            await using var cmd = conn.CreateCommand();
            // Scope is the primary key, so saving replaces the previous snapshot for that clinic,
            // user and role.
            cmd.CommandText = "INSERT OR REPLACE INTO HeldChangesSnapshots VALUES (@scope, @items, @cachedAt);";
            AddParam(cmd, "@scope", scope);
            AddParam(cmd, "@items", System.Text.Json.JsonSerializer.Serialize(items));
            // Stored in round-trip format so ReadSnapshotAsync can parse it back with its UTC
            // kind.
            AddParam(cmd, "@cachedAt", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct);
        });

    private Task RemoveFromCacheAsync(string scope, int heldId, CancellationToken ct) =>
        _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var conn = db.Database.GetDbConnection();
            await EnsureCacheTableAsync(conn, ct);
            var (cached, _) = await ReadSnapshotAsync(conn, scope, ct);
            // Nothing matching means nothing to write. The UPDATE below also changes nothing when
            // no row exists for the scope.
            if (cached.RemoveAll(item => item.Id == heldId) == 0) return;
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE HeldChangesSnapshots SET Items = @items WHERE Scope = @scope;";
            AddParam(cmd, "@scope", scope);
            AddParam(cmd, "@items", System.Text.Json.JsonSerializer.Serialize(cached));
            await cmd.ExecuteNonQueryAsync(ct);
        });

    private async Task<(List<DesktopHeldChangeDto> Items, DateTime? CachedAtUtc)> ReadCacheAsync(string scope, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext();
        var conn = db.Database.GetDbConnection();
        await EnsureCacheTableAsync(conn, ct);
        return await ReadSnapshotAsync(conn, scope, ct);
    }

    private static async Task<(List<DesktopHeldChangeDto>, DateTime?)> ReadSnapshotAsync(
        System.Data.Common.DbConnection conn, string scope, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Items, CachedAtUtc FROM HeldChangesSnapshots WHERE Scope = @scope;";
        AddParam(cmd, "@scope", scope);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // With no snapshot stored, the result is an empty list and a null time, and
        // LoadSnapshotAsync passes both on.
        if (!await reader.ReadAsync(ct))
            return (new List<DesktopHeldChangeDto>(), null);
        // A JSON null deserializes to null and is replaced by an empty list.
        var items = System.Text.Json.JsonSerializer.Deserialize<List<DesktopHeldChangeDto>>(reader.GetString(0)) ?? new List<DesktopHeldChangeDto>();
        var at = DateTime.ParseExact(reader.GetString(1), "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        return (items, at);
    }

    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object value)
    {
        // Provider-created parameters keep the values out of the SQL text.
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
