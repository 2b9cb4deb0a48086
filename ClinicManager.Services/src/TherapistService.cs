/*
 * Manages therapist records for an offline-first clinic app. Reads come from the local EF Core
 * database, with a few API calls when online, and writes are saved locally, queued as pending sync
 * operations through the offline-first service, then pushed by a nudge, a fire-and-forget API call
 * or an immediate API attempt. Role checks through RoleGuard, RoleAccess and ProfileLoginGuard run
 * before the writes that need them, and writes spanning several rows run inside the shared write
 * gate, some within a transaction. Commission lookups fall back from dated therapist commission
 * records to the service catalog or clinic row, and finally to the app default. Statistics,
 * settlements and availability are computed from payments, sessions, a shared share report and
 * dated per-weekday schedule rows.
 */
using Microsoft.EntityFrameworkCore;
using ClinicManager.Api;
using ClinicManager.Core.Configuration;
using AppSettings = ClinicManager.Core.Configuration.AppSettings;
using ClinicManager.Core.Exceptions;
using ClinicManager.Core.Models;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Core.Sync;
using ClinicManager.Services.Sync;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services
{
    /// <summary>
    /// Every method creates its own short-lived context from the factory and disposes it before
    /// returning, so no context outlives a call and returned entities are not tracked by any live
    /// context.
    /// </summary>
    public class TherapistService : ITherapistService
    {
        /// <summary>
        /// Used for direct server reads and writes when the offline-first service reports the
        /// device online; failures are caught and logged in the read paths and in CreateAsync.
        /// </summary>
        private readonly IApiClient _apiClient;
        private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicDbContext> _dbFactory;
        /// <summary>
        /// Saves entities locally and queues their sync operations, reports IsOnline, and starts a
        /// queued push through NudgePush; nearly every write in this class goes through it.
        /// </summary>
        private readonly IOfflineFirstService _offlineFirst;
        /// <summary>
        /// Runs a delegate as a gated write; multi-row local writes here are wrapped in RunAsync so
        /// their SaveChanges cannot interleave with other queued writes.
        /// </summary>
        private readonly IDbWriteGate _writeGate;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Optional; every log call uses the null-conditional operator, so a missing logger simply
        /// drops the message.
        /// </summary>
        private readonly ILogger<TherapistService>? _logger;
        /// <summary>
        /// Optional; when absent, the Current-based checks in this class see a null user.
        /// </summary>
        private readonly ICurrentUserContext? _currentUser;

        /// <summary>
        /// The five service dependencies are required and fail fast with ArgumentNullException;
        /// only the logger and the current-user context may be null.
        /// </summary>
        public TherapistService(
            IApiClient apiClient,
            IDbContextFactory<ClinicDbContext> dbFactory,
            IOfflineFirstService offlineFirst,
            ILicenseService licenseService,
            IDbWriteGate writeGate,
            ILogger<TherapistService>? logger = null,
            ICurrentUserContext? currentUser = null)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
            _offlineFirst = offlineFirst ?? throw new ArgumentNullException(nameof(offlineFirst));
            _writeGate = writeGate ?? throw new ArgumentNullException(nameof(writeGate));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _logger = logger;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Lists non-deleted therapists with the license owner's profile first, then by
        /// DisplayOrder and FirstName; the owner test is a correlated subquery against Users, so
        /// the whole sort runs in the database.
        /// </summary>
        public async Task<List<Therapist>> GetAllAsync()
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Therapists
                .Where(t => !t.IsDeleted)
                // The license owner's therapist profile is listed first.
                .OrderByDescending(t => db.Users.Any(u => u.Id == t.UserId && u.IsLicenseOwner))
                .ThenBy(t => t.DisplayOrder)
                .ThenBy(t => t.FirstName)
                .ToListAsync();
        }

        /// <summary>
        /// Prefers the local row (with its commissions) and only asks the server when no local
        /// non-deleted row exists and the device is online.
        /// </summary>
        public async Task<Therapist?> GetByIdAsync(int id)
        {
            using var db = _dbFactory.CreateDbContext();

            var local = await db.Therapists
                .Include(t => t.Commissions)
                .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);

            // A local hit ends the lookup at once; the server is not consulted to refresh it.
            if (local != null) return local;

            try
            {
                if (_offlineFirst.IsOnline)
                {
                    var remote = await _apiClient.GetTherapistByIdAsync(id);
                    if (remote != null)
                    {
                        // The server copy is written into the local cache before being returned,
                        // so the next call finds it locally.
                        await CacheTherapistAsync(remote);
                        return remote;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "API call failed, falling back to local data");
            }

            // Reached only when nothing was found locally or remotely, or the API call threw, so
            // this returns null.
            return local;
        }

        /// <summary>
        /// Same ordering as GetAllAsync but limited to active profiles and with commissions loaded
        /// for callers that need rates.
        /// </summary>
        public async Task<List<Therapist>> GetActiveAsync()
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Therapists
                .Include(t => t.Commissions)
                .Where(t => t.IsActive && !t.IsDeleted)
                .OrderByDescending(t => db.Users.Any(u => u.Id == t.UserId && u.IsLicenseOwner))
                .ThenBy(t => t.DisplayOrder)
                .ThenBy(t => t.FirstName)
                .ToListAsync();
        }

        /// <summary>
        /// A blank or whitespace query returns the full list in GetAllAsync's owner-first order;
        /// any other query matches case-insensitively and sorts by first name only.
        /// </summary>
        public async Task<List<Therapist>> SearchAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllAsync();

            // The query is lower-cased once here and each column is lower-cased in SQL, so "Ali"
            // and "ALI" match the same rows.
            var q = query.ToLower();

            using var db = _dbFactory.CreateDbContext();
            return await db.Therapists
                .Where(t => !t.IsDeleted &&
                    (t.FirstName.ToLower().Contains(q) ||
                    t.LastName.ToLower().Contains(q) ||
                    (t.Specialty != null && t.Specialty.ToLower().Contains(q)) ||
                    (t.LicenseNumber != null && t.LicenseNumber.ToLower().Contains(q)) ||
                    t.Mobile.ToLower().Contains(q)))
                .OrderBy(t => t.FirstName)
                .ToListAsync();
        }

        /// <summary>
        /// Copies the first catalog entry's fee and duration into the therapist's defaults; an
        /// empty catalog leaves the existing defaults untouched.
        /// </summary>
        private static void ApplyServiceCatalog(Therapist therapist)
        {
            var catalog = TherapyServiceDefinition.ParseCatalog(therapist.TherapyServicesJson);
            if (catalog.Count == 0) return;
            // For a catalog whose first entry has fee 500000 and 60 minutes, the therapist's
            // DefaultSessionFee becomes 500000 and DefaultSessionDurationMinutes becomes 60,
            // whatever the caller sent.
            therapist.DefaultSessionFee = catalog[0].SessionFee;
            therapist.DefaultSessionDurationMinutes = catalog[0].DurationMinutes;
        }

        /// <summary>
        /// Creates a therapist locally, queues the Create, and when online tries the server at
        /// once, remapping the local record to the server Id on success; otherwise the queued
        /// operation is left for the next push.
        /// </summary>
        public async Task<Therapist> CreateAsync(Therapist therapist)
        {
            // The catalog defaults are applied before any guard, so even a rejected call has
            // already changed the caller's object.
            ApplyServiceCatalog(therapist);
            // Creating/profiling another clinician must be the staff
            // member's own credential at the gate, not just chrome.
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists,
                "ثبت درمانگر");

            // A Therapist-role username/mobile must resolve to this new
            // therapist's own login account, never to another profile's.
            await using (var linkDb = _dbFactory.CreateDbContext())
                await ProfileLoginGuard.ResolveAsync(
                    linkDb, therapist.Username, therapist.Mobile,
                    0, new[] { "Therapist" }, "Therapist",
                    _currentUser?.Current?.ClinicId, _currentUser?.Current?.Id);

            // A positive limit below int.MaxValue is treated as a real cap; zero or int.MaxValue
            // skips the count. With a cap of 5 and 5 active, non-deleted therapists, this throws
            // LicenseLimitException; inactive or deleted profiles do not count.
            var maxTherapists = _licenseService.GetMaxTherapists();
            if (maxTherapists > 0 && maxTherapists < int.MaxValue)
            {
                await using var countDb = _dbFactory.CreateDbContext();
                var currentCount = await countDb.Therapists.CountAsync(t => !t.IsDeleted && t.IsActive);
                if (currentCount >= maxTherapists)
                    throw new LicenseLimitException(
                        $"تعداد درمانگران به حداکثر مجاز ({maxTherapists} نفر) رسیده است. " +
                        $"برای افزودن درمانگر جدید، لایسنس خود را ارتقا دهید.");
            }

            // Fresh sync metadata: a new LocalId identifies the record across devices until the
            // server Id is known, and Version starts at 1.
            therapist.LocalId = Guid.NewGuid();
            therapist.SyncStatus = Core.Sync.SyncStatus.Pending;
            therapist.CreatedAt = ClinicClock.Now;
            therapist.UpdatedAt = ClinicClock.Now;
            therapist.Version = 1;

            // Capture the SAME instance we persist: the cached snapshot must
            // carry the canonical LocalId or later saves will diverge and
            // spawn a second record on the server.
            var saved = await _offlineFirst.SaveAndQueueAsync(therapist, OperationType.Create, nudge: false);
            // nudge was false above, so no push has started yet; the push is nudged at the end
            // only when offline or when this immediate attempt throws.
            if (_offlineFirst.IsOnline)
            {
                try
                {
                    // The local therapist object is sent as is; its server Id and UserId come back
                    // in created.
                    var created = await _apiClient.CreateTherapistAsync(therapist);
                    await _writeGate.RunAsync(async () =>
                    {
                        // A fresh context keeps this remap apart from the
                        // entities other writers are tracking concurrently.
                        await using var localDb = _dbFactory.CreateDbContext();
                        // Rewrites the local record's identity from its LocalId to the server Id
                        // before the row is reloaded by LocalId below.
                        await _offlineFirst.RemapLocalIdAsync(localDb, saved.LocalId, nameof(Therapist), created.Id);
                        var existing = await localDb.Therapists
                            .FirstOrDefaultAsync(t => t.LocalId == saved.LocalId);
                        if (existing != null)
                        {
                            existing.UserId = created.UserId;
                            existing.SyncStatus = SyncStatus.Synced;
                            existing.LastSyncedAt = ClinicClock.Now;
                        }
                        // Marks the queued Create for this LocalId as completed so the later push
                        // does not send the same therapist a second time.
                        var pendingOp = await localDb.PendingOperations
                            .FirstOrDefaultAsync(p => p.LocalId == saved.LocalId && p.Status == OperationStatus.Pending);
                        if (pendingOp != null) pendingOp.Status = OperationStatus.Completed;
                        // One SaveChanges commits the UserId, sync status and operation status
                        // together inside the gate.
                        await localDb.SaveChangesAsync();
                    });
                    // The object returned to the caller is updated to match the row just written,
                    // since it is not tracked by localDb.
                    saved.Id = created.Id;
                    saved.UserId = created.UserId;
                    saved.SyncStatus = SyncStatus.Synced;
                    saved.LastSyncedAt = ClinicClock.Now;
                    return saved;
                }
                catch (Exception ex)
                {
                    // Any failure in the API call or the remap leaves the locally saved, Pending
                    // record and its queued Create in place.
                    _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
                }
            }

            _offlineFirst.NudgePush("Therapist");

            return saved;
        }

        /// <summary>
        /// Self-service profile completion for the signed-in therapist.
        /// Allow-listed fields only — pricing, Active flag, and payout
        /// configuration keep their management-only services/routes, and the
        /// save rides the unchanged queue + put_therapist contract. The
        /// profile must already belong to the caller (server enforces too).
        /// </summary>
        public async Task<Therapist> UpdateOwnProfessionalProfileAsync(Therapist incoming)
        {
            // Only a signed-in therapist-role user may use this path; managers use UpdateAsync.
            var user = _currentUser?.Current;
            if (user == null || !RoleAccess.IsTherapistRole(user.Role))
                throw new UnauthorizedAccessException("این بخش مخصوص درمانگر است.");

            Therapist? saved = null;
            // The whole read-check-write runs inside the gate and one transaction, so the
            // ownership check, version check and save see the same row state; any throw disposes
            // the transaction uncommitted.
            await _writeGate.RunAsync(async () =>
            {
                await using var db = _dbFactory.CreateDbContext();
                await using var transaction = await db.Database.BeginTransactionAsync();
                var row = await db.Therapists
                    .FirstOrDefaultAsync(t => t.Id == incoming.Id && !t.IsDeleted);
                // The row must belong to the caller, linked either way (Therapist.UserId from the
                // server, User.RefId from a login made offline); a wrong Id and someone else's
                // profile give the same error.
                if (row == null || (row.UserId != user.Id && user.RefId != row.Id))
                    throw new UnauthorizedAccessException("پروفایل درمانگر یافت نشد.");
                // Two tabs editing professional data is as real as
                // two tabs editing hours — a stale save must not win.
                Core.Helpers.ClinicalEditVersion.RequireCurrent(incoming, row);
                // Length limits per field: names 1 to 100 non-blank characters, NationalId up to
                // 10, Email up to 255, Specialty up to 100, LicenseNumber up to 50, Education and
                // Bio up to 8000; null optional fields count as length 0.
                if (string.IsNullOrWhiteSpace(incoming.FirstName)
                    || string.IsNullOrWhiteSpace(incoming.LastName)
                    || incoming.FirstName.Length > 100
                    || incoming.LastName.Length > 100
                    || (incoming.Education?.Length ?? 0) > 8000
                    || (incoming.Bio?.Length ?? 0) > 8000
                    || (incoming.NationalId?.Length ?? 0) > 10
                    || (incoming.Email?.Length ?? 0) > 255
                    || (incoming.Specialty?.Length ?? 0) > 100
                    || (incoming.LicenseNumber?.Length ?? 0) > 50)
                    throw new InvalidOperationException("اطلاعات حرفه‌ای نامعتبر است.");
                // No Username/Mobile here by design — the account and the
                // portal sign-in link are not theirs to change.
                row.FirstName = incoming.FirstName.Trim();
                // Only names are trimmed; the other fields are stored exactly as sent, including
                // null, which clears them.
                row.LastName = incoming.LastName.Trim();
                row.NationalId = incoming.NationalId;
                row.Email = incoming.Email;
                row.Specialty = incoming.Specialty;
                row.LicenseNumber = incoming.LicenseNumber;
                row.Education = incoming.Education;
                row.Bio = incoming.Bio;
                // One clinical revision (admin catalog edits bump the same
                // field — never diverging counters) + deliberate enqueue.
                row.Version += 1;
                row.UpdatedAt = ClinicClock.Now;
                row.SyncStatus = SyncStatus.Pending;
                // The Update is queued on the same context, so the queued operation and the row
                // change are saved by the one SaveChanges below and committed together.
                await _offlineFirst.QueueOperationOnlyAsync(db, row, OperationType.Update);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                saved = row;
            });
            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("تکمیل اطلاعات حرفه‌ای");
            // saved is set on the last line inside the gate, so reaching here means the delegate
            // completed.
            return saved!;
        }

        /// <summary>
        /// Schedule/availability writes must be the therapist's own
        /// workspace OR management-capable staff. Path ids must never
        /// decide authorization (endpoint model mirrors the API's
        /// workspace rule).
        /// </summary>
        private async Task RequireOwnScheduleOrManagement(int therapistId)
        {
            // Management roles return at once; any other user must be a therapist whose own
            // profile, linked by UserId or by RefId, has the given Id and is not deleted.
            var user = _currentUser?.Current;
            if (user == null || RoleAccess.CanManageTherapists(user.Role))
                return;
            await using var db = _dbFactory.CreateDbContext();
            if (!RoleAccess.IsTherapistRole(user.Role)
                || !await db.Therapists.AnyAsync(t =>
                    t.Id == therapistId && (t.UserId == user.Id || t.Id == user.RefId) && !t.IsDeleted))
                throw new UnauthorizedAccessException("تغییر برنامه این درمانگر مجاز نیست.");
        }

        /// <summary>
        /// Manager-only full edit: pricing defaults are recomputed from the catalog, the login link
        /// is checked, and the record is saved and queued as an Update.
        /// </summary>
        public async Task<Therapist> UpdateAsync(Therapist therapist)
        {
            ApplyServiceCatalog(therapist);
            // ApplyServiceCatalog silently rewrites the default fee/duration,
            // so this pricing write is a management capability.
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "ویرایش درمانگر");
            // Orphan guard: same rule as user edits —
            // a Therapist-role username/mobile must resolve to the edited
            // therapist's own login account or the user can sign in with their
            // own mobile and land on another therapist's dashboard.
            await using (var linkDb = _dbFactory.CreateDbContext())
                await ProfileLoginGuard.ResolveAsync(
                    linkDb, therapist.Username, therapist.Mobile, therapist.Id,
                    new[] { "Therapist" }, "Therapist", _currentUser?.Current?.ClinicId,
                    _currentUser?.Current?.Id);

            // The stored row is looked up by server Id first, then by LocalId, so an edit of a
            // record created offline (still without a server Id) still finds its row.
            await using var existingDb = _dbFactory.CreateDbContext();
            var existing = await existingDb.Therapists
                .FirstOrDefaultAsync(t => t.Id == therapist.Id);
            if (existing == null)
            {
                existing = await existingDb.Therapists
                    .FirstOrDefaultAsync(t => t.LocalId == therapist.LocalId);
            }
            if (existing != null)
            {
                // Taking LocalId and Version from the stored row keeps the queued Update pointing
                // at the same record and stops a caller-supplied version from replacing the stored
                // one.
                therapist.LocalId = existing.LocalId;
                therapist.Version = existing.Version;
            }

            therapist.UpdatedAt = ClinicClock.Now;
            // If neither lookup found a row, the caller's LocalId and Version are saved as sent.
            var saved = await _offlineFirst.SaveAndQueueAsync(therapist, OperationType.Update);
            if (_offlineFirst.IsOnline)
                _offlineFirst.NudgePush("ثبت یا ویرایش درمانگر");
            return saved;
        }

        /// <summary>
        /// Soft-deletes a therapist after refusing the license owner's profile and any therapist
        /// with upcoming live appointments; returns false for an unknown Id.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "حذف درمانگر");
            bool hasUpcoming;
            Therapist? therapist;
            await using (var gateDb = _dbFactory.CreateDbContext())
            {
                therapist = await gateDb.Therapists.FirstOrDefaultAsync(t => t.Id == id);
                // A therapist profile owned by the clinic's license user
                // is the therapist-side facade of an owner identity — the
                // owner's own delete button must not orphan the login.
                if (therapist != null &&
                    await gateDb.Users.AnyAsync(u => u.Id == therapist.UserId && u.IsLicenseOwner))
                    throw new InvalidOperationException(
                        "پرونده درمانگر مالک لایسنس قابل حذف نیست.");
                // Upcoming means dated today or later with status scheduled, confirmed or
                // in_progress; completed, cancelled or past appointments do not block deletion.
                var today = ClinicClock.Today;
                // Deleting a therapist with upcoming appointments would
                // silently orphan those patients' bookings (every list and
                // report filters on IsDeleted) and strand calendar slots.
                hasUpcoming = await gateDb.Appointments.AnyAsync(a =>
                    a.TherapistId == id && !a.IsDeleted &&
                    a.AppointmentDate >= today &&
                    (a.Status == "scheduled" ||
                     a.Status == "confirmed" ||
                     a.Status == "in_progress"));
            }
            // The null check comes after the context is closed, so an unknown Id still runs both
            // queries first (the owner test simply finds no match) and then returns false.
            if (therapist == null) return false;
            if (hasUpcoming)
                throw new InvalidOperationException(
                    "این درمانگر نوبت پیش رو دارد؛ ابتدا نوبت ها را جابجا یا لغو کنید. " +
                    "اگر فقط می خواهید از فهرست بیرون برود، «آرشیو» را بزنید.");

            // IsDeleted is set on an entity whose context is disposed; SaveAndQueueAsync does the
            // persisting and queues the Delete.
            therapist.IsDeleted = true;
            await _offlineFirst.SaveAndQueueAsync(therapist, OperationType.Delete);

            if (_offlineFirst.IsOnline)
            {
                // Detached fire-and-forget: delete is a final state (archive, not
                // hard delete), so a server-reject rollback would be unsafe; the
                // authoritative DELETE must nonetheless leave this device rather
                // than wait for an unrelated sync.
                BackgroundSync.FireAndForget(() => _apiClient.DeleteTherapistAsync(id),
                    _logger, "حذف درمانگر");
            }

            return true;
        }

        /// <summary>
        /// Changes only the active flag and pushes it to the server in the background; deactivating
        /// the license owner's profile is refused, while activating it is allowed.
        /// </summary>
        public async Task<bool> SetActiveAsync(int id, bool isActive)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "تغییر وضعیت فعال/غیرفعال درمانگر");
            Therapist? therapist;
            await using (var gateDb = _dbFactory.CreateDbContext())
            {
                // The row is read in one context and the owner check runs in a second, so the
                // entity passed to SaveAndQueueAsync is detached from both.
                therapist = await gateDb.Therapists.FirstOrDefaultAsync(t => t.Id == id);
            }
            if (therapist == null) return false;
            await using (var gateDb = _dbFactory.CreateDbContext())
            {
                // Mirror of the Delete guard: an owner identity's therapist
                // facade must stay bookable/visible.
                if (!isActive && await gateDb.Users.AnyAsync(
                        u => u.Id == therapist.UserId && u.IsLicenseOwner))
                    throw new InvalidOperationException(
                        "پرونده درمانگر مالک لایسنس قابل غیرفعال‌سازی نیست.");
            }

            therapist.IsActive = isActive;
            therapist.UpdatedAt = ClinicClock.Now;
            await _offlineFirst.SaveAndQueueAsync(therapist, OperationType.Update);

            if (_offlineFirst.IsOnline)
            {
                BackgroundSync.FireAndForget(() => _apiClient.SetTherapistActiveAsync(id, isActive),
                    _logger, "تغییر وضعیت درمانگر");
            }

            return true;
        }

        /// <summary>
        /// Delegates to GetCommissionAtDateAsync with the clinic clock's current moment.
        /// </summary>
        public async Task<decimal> GetCurrentCommissionAsync(int therapistId)
        {
            return await GetCommissionAtDateAsync(therapistId, ClinicClock.Now);
        }

        /// <summary>
        /// Resolves the clinic's share and the self-booked share in three tiers: an active
        /// therapist commission record, then the first catalog service with a clinic share set,
        /// then the clinic row and finally the app default. The third field names the tier used.
        /// </summary>
        public async Task<EffectiveCommission> GetEffectiveCommissionAsync(int therapistId)
        {
            await using var db = _dbFactory.CreateDbContext();
            var commissions = await db.TherapistCommissions.AsNoTracking()
                .Where(c => c.TherapistId == therapistId && !c.IsDeleted)
                .ToListAsync();
            // ActiveAt picks the record in force now from the non-deleted history loaded above.
            var active = CommissionRates.ActiveAt(commissions, ClinicClock.Now);
            var fallback = AppSettings.DefaultCommissionPercent;
            if (active != null)
                return new EffectiveCommission(
                    active.ClinicSharePercent,
                    CommissionRates.RateFor(
                        active.ClinicSharePercent,
                        active.SelfBookedClinicSharePercent, "therapist"),
                    "therapist");
            // 2) the therapist's service catalog (per-service rates),
            //    carrying its own self-booked rate when one is set
            var catalogJson = await db.Therapists.AsNoTracking()
                .Where(t => t.Id == therapistId)
                .Select(t => t.TherapyServicesJson).FirstOrDefaultAsync();
            try
            {
                // Only the first catalog entry is consulted; when it has a clinic share but no
                // self-booked share, the clinic share is used for both.
                var svc = TherapyServiceDefinition.ParseCatalog(catalogJson).FirstOrDefault();
                if (svc?.ClinicSharePercent is { } svcRate)
                    return new EffectiveCommission(svcRate,
                        svc.SelfBookedClinicSharePercent ?? svcRate,
                        "catalog");
            }
            catch (Exception ex) when
                (ex is System.Text.Json.JsonException or InvalidOperationException) { }
            // 3) clinic defaults as the last fallback
            var clinic = await db.Clinics.AsNoTracking()
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            // Each rate comes from the clinic row via Resolve with no therapist record, and falls
            // back to the app default when Resolve yields null, including when no clinic row
            // exists.
            return new EffectiveCommission(
                CommissionRates.Resolve(null, clinic, "clinic") ?? fallback,
                CommissionRates.Resolve(null, clinic, "therapist") ?? fallback,
                "clinic_default");
        }

        /// <summary>
        /// Returns the first non-deleted clinic's DefaultClinicSharePercent, or the app default
        /// when no clinic row exists; the nullable cast lets "no row" be told apart from a stored
        /// zero.
        /// </summary>
        public async Task<decimal> GetClinicDefaultCommissionAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            var clinic = await db.Clinics
                .Where(c => !c.IsDeleted)
                .Select(c => (decimal?)c.DefaultClinicSharePercent)
                .FirstOrDefaultAsync();
            return clinic ?? AppSettings.DefaultCommissionPercent;
        }

        /// <summary>
        /// Finds the record covering the date, where EffectiveFrom is on or before it and
        /// EffectiveTo is open or on or after it; if several overlap, the latest start wins.
        /// Without one, the clinic default then the app default is used.
        /// </summary>
        public async Task<decimal> GetCommissionAtDateAsync(int therapistId, DateTime date)
        {
            await using var db = _dbFactory.CreateDbContext();
            var active = await db.TherapistCommissions
                .Where(c => c.TherapistId == therapistId &&
                    c.EffectiveFrom <= date &&
                    (c.EffectiveTo == null || c.EffectiveTo >= date) &&
                    !c.IsDeleted)
                .OrderByDescending(c => c.EffectiveFrom)
                .FirstOrDefaultAsync();
            // The clinic default is queried even when a therapist record was found; it is only
            // used when active is null.
            var clinicDefault = await db.Clinics
                .Where(c => !c.IsDeleted)
                .Select(c => (decimal?)c.DefaultClinicSharePercent)
                .FirstOrDefaultAsync();

            return active?.ClinicSharePercent ??
                clinicDefault ?? AppSettings.DefaultCommissionPercent;
        }

        /// <summary>
        /// Returns both rates and the raw self-booked percent of the active record, plus whether a
        /// therapist-specific record was found; with no active record Resolve falls back to the
        /// clinic row.
        /// </summary>
        public async Task<CommissionRatePair> GetCommissionRatesAsync(int therapistId)
        {
            await using var db = _dbFactory.CreateDbContext();
            var commissions = await db.TherapistCommissions
                .Where(c => c.TherapistId == therapistId && !c.IsDeleted)
                .ToListAsync();
            var active = CommissionRates.ActiveAt(commissions, ClinicClock.Now);
            var clinic = await db.Clinics.AsNoTracking()
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            var fallback = AppSettings.DefaultCommissionPercent;
            return new CommissionRatePair(
                CommissionRates.Resolve(active, clinic, "clinic") ?? fallback,
                CommissionRates.Resolve(active, clinic, "therapist") ?? fallback,
                active?.SelfBookedClinicSharePercent,
                active != null);
        }

        /// <summary>
        /// Clinic-level counterpart of GetCommissionRatesAsync: no therapist record is considered,
        /// and the final flag is always false.
        /// </summary>
        public async Task<CommissionRatePair> GetClinicDefaultRatesAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            var clinic = await db.Clinics.AsNoTracking()
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            var fallback = AppSettings.DefaultCommissionPercent;
            return new CommissionRatePair(
                CommissionRates.Resolve(null, clinic, "clinic") ?? fallback,
                CommissionRates.Resolve(null, clinic, "therapist") ?? fallback,
                clinic?.DefaultSelfBookedSharePercent,
                false);
        }

        /// <summary>
        /// Records a clinic-share percent from a start date on, either by editing the therapist's
        /// open record in place or by closing it and opening a new one; both percentages must lie
        /// within 0 to 100.
        /// </summary>
        public async Task<TherapistCommission> SetCommissionAsync(
            int therapistId, decimal clinicSharePercent, DateTime effectiveFrom,
            string? notes = null, int? createdByUserId = null,
            bool updateSelfBooked = false,
            decimal? selfBookedClinicSharePercent = null)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "تعیین درصد سهم کلینیک");
            if (clinicSharePercent < 0m || clinicSharePercent > 100m)
                throw new ArgumentOutOfRangeException(nameof(clinicSharePercent),
                    "درصد سهم کلینیک باید بین صفر تا صد باشد.");
            // The self-booked percent is range-checked only when it is being updated; a null value
            // passes this check.
            if (updateSelfBooked && selfBookedClinicSharePercent is < 0m or > 100m)
                throw new ArgumentOutOfRangeException(
                    nameof(selfBookedClinicSharePercent),
                    "درصد سهم کلینیک از جلسه‌های ثبت‌شده توسط درمانگر باید بین صفر تا صد باشد.");
            // The time part is dropped, so records start at midnight and same-day comparisons
            // below compare whole days.
            effectiveFrom = effectiveFrom.Date;

            await using var db = _dbFactory.CreateDbContext();
            // The open record is the non-deleted one with no EffectiveTo; if several exist, the
            // latest start is taken.
            var currentCommission = await db.TherapistCommissions
                .Where(c => c.TherapistId == therapistId &&
                    c.EffectiveTo == null && !c.IsDeleted)
                .OrderByDescending(c => c.EffectiveFrom)
                .FirstOrDefaultAsync();
            var commissionCount = await db.TherapistCommissions
                .CountAsync(c => c.TherapistId == therapistId && !c.IsDeleted);

            // "Keep the current self-booked rate" when not explicitly
            // updated — the same no-overwrite-with-default rule contracts use.
            var selfBooked = CommissionRates.NormalizeSecond(clinicSharePercent,
                updateSelfBooked ? selfBookedClinicSharePercent
                    : currentCommission?.SelfBookedClinicSharePercent);

            // A start date earlier than the open record is only accepted when
            // that record is the therapist's only one; otherwise it would
            // overlap the earlier history.
            if (currentCommission != null && effectiveFrom < currentCommission.EffectiveFrom.Date)
            {
                if (commissionCount != 1)
                    throw new InvalidOperationException(
                        "تاریخ شروع سهم جدید نمی‌تواند پیش از سابقه موجود باشد.");

                // The only record is moved earlier in place.
                currentCommission.EffectiveFrom = effectiveFrom;
                currentCommission.ClinicSharePercent = clinicSharePercent;
                currentCommission.SelfBookedClinicSharePercent = selfBooked;
                currentCommission.Notes = notes;
                currentCommission.UpdatedAt = ClinicClock.Now;
                var movedResult = await _offlineFirst.SaveAndQueueAsync(
                    currentCommission, OperationType.Update);
                if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("اصلاح سهم درمانگر");
                return movedResult;
            }
            // Correcting the open policy while keeping its start date is an
            // exact mutation of that same record.
            if (currentCommission != null &&
                effectiveFrom == currentCommission.EffectiveFrom.Date)
            {
                currentCommission.ClinicSharePercent = clinicSharePercent;
                currentCommission.SelfBookedClinicSharePercent = selfBooked;
                currentCommission.Notes = notes;
                currentCommission.UpdatedAt = ClinicClock.Now;
                var sameDateResult = await _offlineFirst.SaveAndQueueAsync(
                    currentCommission, OperationType.Update);
                if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("اصلاح سهم درمانگر");
                return sameDateResult;
            }

            // Reached only for a start after the open record's start, or when no record is open.
            if (currentCommission != null)
            {
                // Close the open record just before the new start date.
                currentCommission.EffectiveTo = effectiveFrom.AddTicks(-1);
                currentCommission.UpdatedAt = ClinicClock.Now;

                // The closing Update is queued before the new Create, in the same order the two
                // rows change.
                await _offlineFirst.SaveAndQueueAsync(currentCommission, OperationType.Update);
            }

            var newCommission = new TherapistCommission
            {
                TherapistId = therapistId,
                ClinicSharePercent = clinicSharePercent,
                SelfBookedClinicSharePercent = selfBooked,
                EffectiveFrom = effectiveFrom,
                EffectiveTo = null,
                Notes = notes,
                CreatedById = createdByUserId ?? 1,
                LocalId = Guid.NewGuid(),
                SyncStatus = Core.Sync.SyncStatus.Pending,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now,
                Version = 1
            };

            // The new open record is saved and queued as its own Create; the earlier close has
            // already been queued separately.
            var result = await _offlineFirst.SaveAndQueueAsync(newCommission, OperationType.Create);
            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("ویرایش درمانگر");
            return result;
        }

        /// <summary>
        /// Full non-deleted history, newest start first, including closed records.
        /// </summary>
        public async Task<List<TherapistCommission>> GetCommissionHistoryAsync(int therapistId)
        {
            await using var db = _dbFactory.CreateDbContext();
            return await db.TherapistCommissions
                .Where(c => c.TherapistId == therapistId && !c.IsDeleted)
                .OrderByDescending(c => c.EffectiveFrom)
                .ToListAsync();
        }

        /// <summary>
        /// Prefers server statistics when online; on an API failure, or offline, the same figures
        /// are computed from local payments, sessions and commission data.
        /// </summary>
        public async Task<TherapistStats> GetStatsAsync(int therapistId, DateTime from, DateTime to)
        {
            if (_offlineFirst.IsOnline)
            {
                try
                {
                    return await _apiClient.GetTherapistStatsAsync(therapistId, from, to);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "API call failed, falling back to local data");
                }
            }

            await using var db = _dbFactory.CreateDbContext();
            var fromStart = from.Date;
            // Sessions use an exclusive upper bound of the day after to, so every session on the
            // last day is included whatever its time.
            var toExclusive = to.Date.AddDays(1);

            // Payments are capped at today: for a range ending next week, only payments up to the
            // end of today count, while sessions use the full range.
            var payHiExclusive = (to.Date > ClinicClock.Today ? ClinicClock.Today : to.Date).AddDays(1);
            // The payment query keeps only settled payments and then drops forgiveness and
            // workshop-type payments before loading.
            var payments = await PaymentRevenueFilter.ExcludingWorkshopType(
                    PaymentRevenueFilter.ExcludingForgiveness(
                        PaymentSettlement.OnlySettled(db.Payments
                            .Where(p => p.TherapistId == therapistId &&
                                p.PaymentDate >= fromStart &&
                                p.PaymentDate < payHiExclusive &&
                                !p.IsDeleted))))
                .ToListAsync();

            var sessions = await db.Sessions
                .Where(s => s.TherapistId == therapistId &&
                    s.SessionDate >= fromStart && s.SessionDate < toExclusive &&
                    s.Status == "completed" && !s.IsDeleted)
                .ToListAsync();

            // Collects every client this therapist saw before the period; a client in the period
            // who is not in this list counts as new.
            var newClientIds = await db.Sessions
                .Where(s => s.TherapistId == therapistId && s.SessionDate < from.Date && !s.IsDeleted)
                .Select(s => s.ClientId)
                .Distinct()
                .ToListAsync();

            var newClients = sessions.Select(s => s.ClientId).Distinct().Count(c => !newClientIds.Contains(c));

            // Clients with a completed session in the period and how many of
            // those came back for a further session.
            var periodClientIds = sessions
                .Select(s => s.ClientId)
                .Distinct()
                .ToList();
            double retentionRate = 0;
            if (periodClientIds.Count > 0)
            {
                // A returning client has more than one completed session inside the period. With 4
                // clients of whom 1 had two sessions, the rate is 1 / 4 * 100 = 25.
                var returning = sessions
                    .GroupBy(s => s.ClientId)
                    .Select(g => new { g.Key, SessionCount = g.Count() })
                    .ToList()
                    .Count(c => c.SessionCount > 1);
                retentionRate = (double)returning / periodClientIds.Count * 100;
            }

            var commissions = await db.TherapistCommissions
                .Where(c => c.TherapistId == therapistId && !c.IsDeleted)
                .ToListAsync();
            // Clinic default percent, or the app default, used as the last fallback inside
            // ClinicShareFor.
            var clinicDefault = await db.Clinics
                .Where(c => !c.IsDeleted)
                .Select(c => (decimal?)c.DefaultClinicSharePercent)
                .FirstOrDefaultAsync() ?? AppSettings.DefaultCommissionPercent;
            var clinicRowForRates = await db.Clinics.AsNoTracking()
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            // Maps payment Ids to who registered them; payments missing from the map are treated
            // as "clinic" registrations.
            var paymentOrigins = await PaymentService.RegisteredByBulkAsync(db, payments);
            // A payment's stored ClinicSharePercent wins; otherwise the commission record active
            // at the payment's moment is resolved against the clinic row for the payment's origin,
            // and the clinic default covers a null result.
            decimal ClinicShareFor(Payment payment) =>
                payment.ClinicSharePercent ??
                CommissionRates.Resolve(
                    CommissionRates.ActiveAt(commissions, CommissionRates.MomentFor(
                        payment.PaymentDate, ClinicClock.Now)),
                    clinicRowForRates,
                    paymentOrigins.TryGetValue(payment.Id, out var stats_origin)
                        ? stats_origin : "clinic") ??
                clinicDefault;

            // Every head sum counts only what was SETTLED in the period, at
            // the same real-cash moment the payment totals use, and
            // forgiveness payments are left out entirely.
            static decimal SettledAmount(Payment p) =>
                PaymentSettlement.SettledAmount(p);
            // Scales a stored split to the settled amount only when both parts exist and add up to
            // FinalAmount: with FinalAmount 1,000,000, ClinicAmount 300,000 and 500,000 settled,
            // the share is 150,000. Otherwise 500,000 at 30% gives 150,000 too. Both round to
            // whole units, halves away from zero.
            static decimal ClinicShareOf(Payment p, decimal clinicPercent)
            {
                // Settled share only: a balanced stored split scaled to the
                // settled cash, or the percent fallback.
                if (p.FinalAmount > 0 && p.ClinicAmount is { } ca &&
                    p.TherapistAmount is { } ta && ca + ta == p.FinalAmount)
                    return Math.Round(ca * SettledAmount(p) / p.FinalAmount,
                        0, MidpointRounding.AwayFromZero);
                return Math.Round(SettledAmount(p) * clinicPercent / 100m,
                    0, MidpointRounding.AwayFromZero);
            }
            var totalRevenue = payments.Sum(SettledAmount);
            // Deriving the therapist's remainder as the difference keeps the
            // two shares summing exactly to the revenue.
            var clinicShare = payments.Sum(p => ClinicShareOf(p, ClinicShareFor(p)));
            // Because the therapist share is the remainder, any rounding in the clinic share lands
            // on the therapist's side.
            var therapistShare = totalRevenue - clinicShare;

            return new TherapistStats
            {
                TherapistId = therapistId,
                TotalSessions = sessions.Count,
                TotalClients = periodClientIds.Count,
                NewClients = newClients,
                TotalRevenue = totalRevenue,
                ClinicShare = clinicShare,
                TherapistShare = therapistShare,
                TotalWorkHours = TimeSpan.FromMinutes(sessions.Sum(s => s.DurationMinutes)),
                AverageSessionDuration = sessions.Any() ? sessions.Average(s => s.DurationMinutes) : 0,
                ClientRetentionRate = retentionRate
            };
        }

        /// <summary>
        /// Non-deleted settlement rows for one therapist, latest period end first.
        /// </summary>
        public async Task<List<TherapistSettlement>> GetSettlementsAsync(int therapistId)
        {
            await using var db = _dbFactory.CreateDbContext();
            return await db.TherapistSettlements
                .Where(s => s.TherapistId == therapistId && !s.IsDeleted)
                .OrderByDescending(s => s.PeriodEnd)
                .ToListAsync();
        }

        /// <summary>
        /// Creates a manual off-book settlement; rows carrying monthly allocations or a payout
        /// fingerprint are refused, since monthly payouts are recorded from the monthly report.
        /// </summary>
        public async Task<TherapistSettlement> CreateSettlementAsync(TherapistSettlement settlement)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "ثبت تسویه درمانگر");
            // Monthly payouts are confirmed from the monthly therapist report.
            // These generic settlement rows are reserved for explicit off-book
            // settlements and never carry a per-payout idempotency claim.
            if (!string.IsNullOrEmpty(settlement.MonthlyAllocationsJson) ||
                !string.IsNullOrEmpty(settlement.PayoutRequestFingerprint))
                throw new InvalidOperationException(
                    "واریز ماهانه را از گزارش ماهانه درمانگران ثبت کنید.");
            settlement.LocalId = Guid.NewGuid();
            settlement.SyncStatus = Core.Sync.SyncStatus.Pending;
            settlement.CreatedAt = ClinicClock.Now;
            settlement.UpdatedAt = ClinicClock.Now;
            settlement.Version = 1;

            var result = await _offlineFirst.SaveAndQueueAsync(settlement, OperationType.Create);
            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("ثبت پورسانت درمانگر");
            return result;
        }

        /// <summary>
        /// Manager-only edit of a settlement; a stored row that holds monthly allocations cannot be
        /// changed here, and LocalId and Version are taken from the stored row when it exists.
        /// </summary>
        public async Task<TherapistSettlement> UpdateSettlementAsync(TherapistSettlement settlement)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanManageTherapists, "ویرایش تسویه درمانگر");
            await using var localDb = _dbFactory.CreateDbContext();
            var existing = await localDb.TherapistSettlements.FirstOrDefaultAsync(s => s.Id == settlement.Id);
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(existing.MonthlyAllocationsJson))
                    throw new InvalidOperationException(
                        "واریز ماهانه را از گزارش ماهانه درمانگران اصلاح کنید.");
                settlement.LocalId = existing.LocalId;
                settlement.Version = existing.Version;
            }
            settlement.UpdatedAt = ClinicClock.Now;

            var result = await _offlineFirst.SaveAndQueueAsync(settlement, OperationType.Update);
            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("ویرایش پورسانت درمانگر");
            return result;
        }

        /// <summary>
        /// Builds the settlement view from the shared share report for one therapist, subtracts
        /// what was paid in the period, and lists the receipts behind it.
        /// </summary>
        public async Task<TherapistSettlementCalculation> CalculateSettlementAsync(
            int therapistId, DateTime periodStart, DateTime periodEnd)
        {
            await using var db = _dbFactory.CreateDbContext();
            var report = LocalShareReportService.Build(
                db, periodStart, periodEnd, null, therapistId,
                includeRecentlyDeleted: true);
            // Single throws unless the report returns exactly one row for the therapist.
            var row = report.Rows.Single();
            // One governed report owns the payable components. Existing
            // settlements/allocations are separate payout ledgers; they do
            // not mutate the historical entitlement being displayed again,
            // but what they paid in the period comes off its balance, as in
            // the month's report.
            var paid = LocalShareReportService.PaidInPeriod(db, periodStart, periodEnd).GetValueOrDefault(therapistId);
            // Only adjustments linked to a journal entry are loaded, each Id once, in Id order.
            var adjustmentIds = report.Adjustments
                .Where(a => a.JournalEntryId != null)
                .Select(a => a.JournalEntryId!.Value)
                .Distinct()
                .ToList();
            var adjustments = await db.TherapistShareAdjustments.AsNoTracking()
                .Where(a => adjustmentIds.Contains(a.Id))
                .OrderBy(a => a.Id)
                .ToListAsync();
            // Receipts of clinic_service contracts are left out, as are receipts with nothing
            // received; a receipt counts when the therapist is its first or second attributed
            // therapist.
            var paymentDetails = report.Items
                .Where(item => item.ContractType != "clinic_service")
                .SelectMany(item => item.Receipts.Select(receipt => new { receipt, item.ClientName }))
                .Where(x =>
                    x.receipt.Received > 0 &&
                    (x.receipt.TherapistId == therapistId ||
                        x.receipt.SecondTherapistId == therapistId))
                .OrderBy(x => x.receipt.PaymentDate)
                .Select(x => new PaymentDetail
                {
                    ClientName = x.ClientName,
                    PaymentId = x.receipt.PaymentId,
                    PaymentDate = x.receipt.PaymentDate,
                    // First attributed therapist sees the cash amount;
                    // second opinion sees 0 — never the billing total.
                    Amount = x.receipt.TherapistId == therapistId
                        ? x.receipt.Received : 0m,
                    ClinicSharePercent = x.receipt.ClinicPercent ?? 0,
                    ClinicAmount = x.receipt.TherapistId == therapistId
                        ? x.receipt.ClinicShare : 0m,
                    TherapistAmount = x.receipt.TherapistId == therapistId
                        ? x.receipt.TherapistShare : x.receipt.SecondTherapistShare,
                    RegisteredBy = x.receipt.RegisteredBy
                })
                .ToList();
            // Self-booked totals are summed from the detail lines, so a second therapist's
            // self-booked lines add 0 revenue but their own share.
            var selfBookedDetails = paymentDetails
                .Where(d => d.RegisteredBy == "therapist")
                .ToList();

            return new TherapistSettlementCalculation
            {
                TherapistId = therapistId,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd,
                SessionCount = row.SessionCount,
                TotalRevenue = row.TotalRevenue,
                ClinicShare = row.ClinicShare,
                TherapistShare = row.TherapistShare,
                PreviousBalance = 0,
                AdjustmentTotal = row.JournalAdjustmentTotal,
                AdjustedTherapistShare = row.AdjustedTherapistShare,
                PaidAmount = paid,
                ContractRates = row.ContractRates,
                Adjustments = adjustments,
                AmountDue = row.AdjustedTherapistShare - paid,
                PaymentDetails = paymentDetails,
                SelfBookedRevenue = selfBookedDetails.Sum(d => d.Amount),
                SelfBookedTherapistShare = selfBookedDetails.Sum(d => d.TherapistAmount),
                SelfBookedSessionCount = row.SelfBookedSessionCount
            };
        }

        /// <summary>
        /// Stores a server copy locally: a missing row is inserted as Synced, a Synced row is
        /// overwritten, and a row with unsynced local changes is left as it is so those changes are
        /// not lost.
        /// </summary>
        private async Task CacheTherapistAsync(Therapist therapist)
        {
            // Gated: an unguarded context's SaveChanges could interleave with
            // a concurrent queued write.
            await _writeGate.RunAsync(async () =>
            {
                await using var db = _dbFactory.CreateDbContext();
                var existing = await db.Therapists.FirstOrDefaultAsync(t => t.Id == therapist.Id);
                if (existing == null)
                {
                    // A server copy without a LocalId gets a new one so the local row has its sync
                    // identity.
                    if (therapist.LocalId == Guid.Empty) therapist.LocalId = Guid.NewGuid();
                    therapist.SyncStatus = Core.Sync.SyncStatus.Synced;
                    therapist.LastSyncedAt = ClinicClock.Now;
                    db.Therapists.Add(therapist);
                }
                else if (existing.SyncStatus == SyncStatus.Synced)
                {
                    // SetValues copies every mapped property from the server copy, including
                    // LocalId, so the local LocalId is saved first and restored after.
                    var localId = existing.LocalId;
                    db.Entry(existing).CurrentValues.SetValues(therapist);
                    existing.LocalId = localId;
                    existing.SyncStatus = SyncStatus.Synced;
                    existing.LastSyncedAt = ClinicClock.Now;
                }
                await db.SaveChangesAsync();
            });
        }

        /// <summary>
        /// Returns the therapist's own availability row for that weekday in force on the date,
        /// otherwise a synthesized row from the clinic's working day; null when the clinic has no
        /// row or that day is not a working day.
        /// </summary>
        public async Task<TherapistAvailability?> GetAvailabilityAsync(int therapistId, DateTime date)
        {
            await using var db = _dbFactory.CreateDbContext();
            var dayOfWeek = date.DayOfWeek;
            // DayOfWeekPersian starts at Saturday, so the day is mapped by name, not cast.
            var persianDay = Enum.Parse<DayOfWeekPersian>(dayOfWeek.ToString());
            // Among rows covering the date for this weekday, the latest EffectiveFrom wins.
            var specificAvailability = await db.TherapistAvailabilities
                .Where(a => a.TherapistId == therapistId &&
                    a.DayOfWeek == dayOfWeek &&
                    a.EffectiveFrom <= date &&
                    (a.EffectiveTo == null || a.EffectiveTo >= date) &&
                    !a.IsDeleted)
                .OrderByDescending(a => a.EffectiveFrom)
                .FirstOrDefaultAsync();

            if (specificAvailability != null)
                return specificAvailability;

            var clinic = await db.Clinics
                .Include(c => c.WorkingDays)
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            if (clinic == null) return null;

            var workingDay = clinic.WorkingDays?.FirstOrDefault(w => w.DayOfWeek == persianDay);
            if (workingDay == null || !workingDay.IsWorkingDay) return null;

            // The synthesized row has no Id and is not saved; it only carries the clinic's hours
            // and break.
            return new TherapistAvailability
            {
                TherapistId = therapistId,
                DayOfWeek = dayOfWeek,
                IsAvailable = true,
                StartTime = workingDay.StartTime,
                EndTime = workingDay.EndTime,
                BreakStartTime = workingDay.BreakStartTime,
                BreakEndTime = workingDay.BreakEndTime
            };
        }

        /// <summary>
        /// Builds one entry per weekday, Sunday to Saturday, from the therapist's rows that have
        /// not ended before today, filling days without a row from the clinic; days with neither
        /// are omitted.
        /// </summary>
        public async Task<List<TherapistAvailability>> GetWeeklyScheduleAsync(int therapistId)
        {
            try
            {
                using var db = _dbFactory.CreateDbContext();
                var availabilities = await db.TherapistAvailabilities
                    .Where(a => a.TherapistId == therapistId &&
                        (a.EffectiveTo == null || a.EffectiveTo >= ClinicClock.Today) &&
                        !a.IsDeleted)
                    .ToListAsync();

                var result = new List<TherapistAvailability>();

                foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                {
                    // Rows are filtered only by end date, so a row whose EffectiveFrom is still
                    // ahead can be chosen over the one in force today when its start is later.
                    var specific = availabilities
                        .Where(a => a.DayOfWeek == day)
                        .OrderByDescending(a => a.EffectiveFrom)
                        .FirstOrDefault();

                    if (specific != null)
                    {
                        result.Add(specific);
                    }
                    else
                    {
                        // A clinic-derived fetch failure must degrade to "day
                        // unavailable" for that one day, not fail the whole week.
                        try
                        {
                            // The clinic fallback is evaluated for the next occurrence of that
                            // weekday, today included.
                            var derived = await GetAvailabilityAsync(therapistId, GetNextDateForDay(day));
                            if (derived != null) result.Add(derived);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "GetAvailability for {Day} failed; skipping", day);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // A degraded empty response must still leave a trace in the log.
                _logger?.LogError(ex, "GetWeeklyScheduleAsync failed for therapist {Id}", therapistId);
                return new List<TherapistAvailability>();
            }
        }

        /// <summary>
        /// Days from today to the next given weekday, 0 when it is today: from Wednesday (3) to
        /// Monday (1), (1 - 3 + 7) % 7 = 5.
        /// </summary>
        private static DateTime GetNextDateForDay(DayOfWeek dayOfWeek)
        {
            var today = ClinicClock.Today;
            var daysUntil = ((int)dayOfWeek - (int)today.DayOfWeek + 7) % 7;
            return today.AddDays(daysUntil);
        }

        /// <summary>
        /// Sets a therapist's hours for one weekday from a start date by closing the open row for
        /// that day and adding a new one, all in one gated transaction; existing rows are never
        /// edited in place.
        /// </summary>
        public async Task<TherapistAvailability> SetAvailabilityAsync(TherapistAvailability availability)
        {
            // A therapist may set their own roster; administrative roles pass
            // through, a therapist passes only for their OWN workspace.
            await RequireOwnScheduleOrManagement(availability.TherapistId);
            // The weekday must be a defined DayOfWeek; for an available day the hours must lie
            // within 00:00 to 24:00 with start before end. An unavailable day skips the hour
            // checks.
            if (!Enum.IsDefined(availability.DayOfWeek) ||
                (availability.IsAvailable &&
                 (availability.StartTime < TimeSpan.Zero ||
                  availability.EndTime > TimeSpan.FromDays(1) ||
                  availability.StartTime >= availability.EndTime)))
                throw new InvalidOperationException("روز یا ساعت کاری نامعتبر است.");
            // For an available day, break start and end must be both set or both empty, and a set
            // break must fit inside the working hours with start before end: 09:00–17:00 with a
            // 12:00–13:00 break passes, a 16:30–17:30 break fails.
            if (availability.IsAvailable &&
                (availability.BreakStartTime.HasValue !=
                 availability.BreakEndTime.HasValue ||
                 (availability.BreakStartTime.HasValue &&
                  (availability.BreakStartTime.Value < availability.StartTime ||
                   availability.BreakEndTime!.Value > availability.EndTime ||
                   availability.BreakStartTime >= availability.BreakEndTime))))
                throw new InvalidOperationException(
                    "بازه استراحت باید در ساعت کاری باشد.");
            TherapistAvailability? saved = null;
            await _writeGate.RunAsync(async () =>
            {
                await using var localDb = _dbFactory.CreateDbContext();
                await using var transaction = await localDb.Database.BeginTransactionAsync();
                var existing = await localDb.TherapistAvailabilities
                    .Where(a => a.TherapistId == availability.TherapistId &&
                        a.DayOfWeek == availability.DayOfWeek &&
                        a.EffectiveTo == null && !a.IsDeleted)
                    .FirstOrDefaultAsync();
                // A non-zero Id means the caller edited a specific row: it must still be the open
                // row for that day and its version must be current, otherwise the stale edit is
                // refused.
                if (availability.Id != 0)
                {
                    if (existing?.Id != availability.Id)
                        throw new InvalidOperationException(
                            "برنامه کاری تغییر کرده است؛ دوباره بارگذاری کنید.");
                    Core.Helpers.ClinicalEditVersion.RequireCurrent(availability, existing);
                }
                if (existing != null)
                {
                    // The open row ends on the day before the new start, so with a new start on
                    // day 20 it covers up to day 19.
                    existing.EffectiveTo = availability.EffectiveFrom.Date.AddDays(-1);
                    // The closed row gets a new version and a queued Update in the same context as
                    // the new row.
                    existing.Version += 1;
                    existing.UpdatedAt = ClinicClock.Now;
                    existing.SyncStatus = Core.Sync.SyncStatus.Pending;
                    await _offlineFirst.QueueOperationOnlyAsync(
                        localDb, existing, OperationType.Update);
                }
                saved = new TherapistAvailability
                {
                    TherapistId = availability.TherapistId,
                    DayOfWeek = availability.DayOfWeek,
                    IsAvailable = availability.IsAvailable,
                    StartTime = availability.StartTime,
                    EndTime = availability.EndTime,
                    BreakStartTime = availability.BreakStartTime,
                    BreakEndTime = availability.BreakEndTime,
                    EffectiveFrom = availability.EffectiveFrom.Date,
                    Notes = availability.Notes,
                    LocalId = Guid.NewGuid(),
                    SyncStatus = Core.Sync.SyncStatus.Pending,
                    CreatedAt = ClinicClock.Now,
                    UpdatedAt = ClinicClock.Now,
                    Version = 1
                };
                // The new row is saved before its Create is queued, and a second SaveChangesAsync
                // follows the queue call; the transaction commits only after both saves.
                localDb.TherapistAvailabilities.Add(saved);
                await localDb.SaveChangesAsync();
                await _offlineFirst.QueueOperationOnlyAsync(localDb, saved, OperationType.Create);
                await localDb.SaveChangesAsync();
                await transaction.CommitAsync();
            });
            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("برنامه کاری درمانگر");
            return saved!;
        }

        /// <summary>
        /// A slot is bookable only if the date is not a holiday, the therapist is available that
        /// day, the slot lies inside working hours, avoids the break, and overlaps no appointment
        /// that is not cancelled.
        /// </summary>
        public async Task<bool> IsAvailableAsync(int therapistId, DateTime date, TimeSpan startTime, TimeSpan endTime)
        {
            await using var db = _dbFactory.CreateDbContext();
            var isHoliday = await db.Holidays.AnyAsync(h =>
                h.Date.Date == date.Date && !h.IsDeleted);
            if (isHoliday) return false;

            var availability = await GetAvailabilityAsync(therapistId, date);
            if (availability == null || !availability.IsAvailable) return false;

            // A slot reaching beyond either end of the working hours is rejected, so 16:30–17:15
            // fails against hours ending at 17:00.
            if (startTime < availability.StartTime || endTime > availability.EndTime) return false;

            if (availability.BreakStartTime.HasValue && availability.BreakEndTime.HasValue)
            {
                var breakStart = availability.BreakStartTime.Value;
                var breakEnd = availability.BreakEndTime.Value;
                // Intervals are half-open: a slot ending exactly when the break starts, or
                // starting exactly when it ends, does not count as overlapping.
                if (startTime < breakEnd && endTime > breakStart)
                    return false;
            }

            var existing = await db.Appointments
                .Where(a => a.TherapistId == therapistId &&
                    a.AppointmentDate.Date == date.Date &&
                    a.Status != "cancelled" &&
                    !a.IsDeleted)
                .ToListAsync();

            // Same half-open test against appointments: a 10:00–10:45 slot and a 10:45–11:30
            // appointment can both stand.
            return !existing.Any(a =>
                a.StartTime < endTime && a.EndTime > startTime);
        }

        /// <summary>
        /// Loads every input the shared slot resolver needs, scoped to the first non-deleted clinic
        /// and the therapist, and lets TherapistFirstFree compute the free slots with the current
        /// clinic time.
        /// </summary>
        public async Task<List<TimeSlot>> GetAvailableTimeSlotsAsync(int therapistId, DateTime date, int slotDurationMinutes = 45)
        {
            await using var db = _dbFactory.CreateDbContext();
            // Without a clinic there are no working hours and so no slots.
            var clinic = await db.Clinics.AsNoTracking()
                .FirstOrDefaultAsync(c => !c.IsDeleted);
            if (clinic == null) return new List<TimeSlot>();
            var clinicId = clinic.Id;
            // All of the therapist's non-deleted availability rows are passed, not only those in
            // force on the date; choosing among them is left to the resolver.
            var availability = await db.TherapistAvailabilities.AsNoTracking()
                .Where(a => a.TherapistId == therapistId && !a.IsDeleted)
                .ToListAsync();
            var work = await db.WorkingDays.AsNoTracking()
                .Where(w => w.ClinicId == clinicId && !w.IsDeleted)
                .ToListAsync();
            var holidays = await db.Holidays.AsNoTracking()
                .Where(h => h.ClinicId == clinicId && !h.IsDeleted)
                .ToListAsync();
            // Booked appointments are limited to the requested day and are passed regardless of
            // status.
            var booked = await db.Appointments.AsNoTracking()
                .Where(a => a.TherapistId == therapistId &&
                    a.AppointmentDate.Date == date.Date && !a.IsDeleted)
                .ToListAsync();
            // One shared resolver computes the free slots.
            return Core.Scheduling.TherapistFirstFree.Slots(
                therapistId, date, slotDurationMinutes, ClinicClock.Now,
                availability, work, holidays, booked);
        }

        /// <summary>
        /// Soft-deletes one availability row after the schedule-ownership check; an unknown Id
        /// returns false before any role check.
        /// </summary>
        public async Task<bool> DeleteAvailabilityAsync(int availabilityId)
        {
            TherapistAvailability? availability;
            await using (var gateDb = _dbFactory.CreateDbContext())
            {
                availability = await gateDb.TherapistAvailabilities
                    .FirstOrDefaultAsync(a => a.Id == availabilityId);
            }
            if (availability == null) return false;
            // The owner check uses the row's stored TherapistId, not an Id from the caller.
            await RequireOwnScheduleOrManagement(availability.TherapistId);

            availability.IsDeleted = true;
            availability.UpdatedAt = ClinicClock.Now;
            await _offlineFirst.SaveAndQueueAsync(availability, OperationType.Delete);

            if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("برنامه کاری درمانگر");
            return true;
        }

        /// <summary>
        /// Maps a user to a therapist Id: a set RefId is returned directly, otherwise the user's
        /// mobile (or username when mobile is blank) and then the username are matched against
        /// therapists' mobile and username.
        /// </summary>
        public async Task<int?> ResolveTherapistIdForUserAsync(User? user)
        {
            if (user == null) return null;
            if (user.RefId != null) return user.RefId;

            try
            {
                // Sorting by Id makes the lowest-Id profile win when several share the same mobile
                // or username.
                var therapists = (await GetAllAsync()).Where(t => !t.IsDeleted).OrderBy(t => t.Id).ToList();
                var mobile = string.IsNullOrWhiteSpace(user.Mobile) ? user.Username : user.Mobile;
                Therapist? match = null;

                if (!string.IsNullOrWhiteSpace(mobile))
                    match = therapists.FirstOrDefault(t => t.Mobile == mobile || t.Username == mobile);

                if (match == null && !string.IsNullOrWhiteSpace(user.Username))
                    match = therapists.FirstOrDefault(t => t.Username == user.Username || t.Mobile == user.Username);

                // No match yields null, as does any exception during the lookup.
                return match?.Id;
            }
            catch (Exception) { return null; }
        }
    }
}
