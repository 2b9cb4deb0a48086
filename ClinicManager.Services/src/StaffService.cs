/*
 * Manages clinic staff records, attendance, payroll, leave and staff documents in a local
 * database, and calls a remote API when the offline-first service reports being online. Reads open
 * a short-lived context from the factory. Most writes run inside the write gate: they change the
 * tracked entity, bump its Version, set SyncStatus to Pending and hand it to the offline-first
 * queue before saving. Staff create, update, delete and activation then try an immediate API call
 * and mark the local row Synced on success; on failure the queued operation is left for a later
 * push. Payroll totals come from monthly attendance summaries through ApplyPayroll, and leave
 * approval writes Leave attendance rows that those summaries later count.
 */
using ClinicManager.Api;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ClinicManager.Services;

/// <summary>
/// Implements IStaffService. Its only fields are readonly injected services and the documents
/// folder, and database work uses contexts created per call from the factory rather than one shared
/// context.
/// </summary>
public class StaffService : IStaffService
{
    /// <summary>
    /// Source of short-lived contexts. Methods dispose their context before returning, so entities
    /// handed back to callers are no longer tracked by it.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// Write sequences run through this gate. Reads do not use it. Immediate API calls run outside
    /// it, and only the follow-up local bookkeeping goes back inside.
    /// </summary>
    private readonly IDbWriteGate _writeGate;
    private readonly IFileService _fileService;
    private readonly IApiClient _apiClient;
    /// <summary>
    /// Provides IsOnline, which decides whether any API call is tried, and the queue that records
    /// Create, Update and Delete operations for later push.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IEventAggregator? _eventAggregator;
    private readonly ILogger<StaffService>? _logger;
    private readonly ICurrentUserContext? _currentUser;
    /// <summary>
    /// Folder that holds copies of uploaded staff documents. It is set once in the constructor.
    /// </summary>
    private readonly string _staffDocumentsRoot;

    private const int STANDARD_WEEKLY_HOURS = 44;
    /// <summary>
    /// Monthly hours used by CalculateOvertimePay to turn a base salary into an hourly rate. For
    /// example, 17,600,000 / 176 = 100,000 per hour.
    /// </summary>
    private const int STANDARD_MONTHLY_HOURS = 176;
    /// <summary>
    /// Full yearly leave entitlement in days, which GetAnnualLeaveBalanceAsync grants in full once
    /// a staff member has a year of service.
    /// </summary>
    private const int ANNUAL_LEAVE_DAYS = 26;
    /// <summary>
    /// Overtime factor: each overtime hour pays 1.4 times the hourly rate derived from the base
    /// salary.
    /// </summary>
    private const decimal OVERTIME_MULTIPLIER = 1.4m;
    /// <summary>
    /// Share of gross pay deducted as insurance in ApplyPayroll. For example, a gross of 10,000,000
    /// gives 700,000.
    /// </summary>
    private const decimal INSURANCE_RATE = 0.07m;

    /// <summary>
    /// Public entry point. It forwards a null override, so documents go to the default folder under
    /// local application data.
    /// </summary>
    public StaffService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        IFileService fileService,
        IApiClient apiClient,
        IOfflineFirstService offlineFirst,
        IEventAggregator? eventAggregator = null,
        ILogger<StaffService>? logger = null,
        ICurrentUserContext? currentUser = null)
        : this(dbFactory, writeGate, fileService, apiClient, offlineFirst, eventAggregator, logger, currentUser, null)
    {
    }

    /// <summary>
    /// Lets a caller point document storage at another folder. A non-blank override is created
    /// immediately and returns early. The default folder is only created later, by
    /// UploadDocumentAsync.
    /// </summary>
    internal StaffService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        IFileService fileService,
        IApiClient apiClient,
        IOfflineFirstService offlineFirst,
        IEventAggregator? eventAggregator,
        ILogger<StaffService>? logger,
        ICurrentUserContext? currentUser,
        string? staffDocumentsRootOverride)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _fileService = fileService;
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _eventAggregator = eventAggregator;
        _logger = logger;
        _currentUser = currentUser;

        if (!string.IsNullOrWhiteSpace(staffDocumentsRootOverride))
        {
            _staffDocumentsRoot = staffDocumentsRootOverride;
            Directory.CreateDirectory(_staffDocumentsRoot);
            return;
        }

        // Default root is ClinicManager/StaffDocuments under the local application data folder. No
        // directory is created at this point.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _staffDocumentsRoot = Path.Combine(localAppData, "ClinicManager", "StaffDocuments");
    }

    // ───────────── Staff records ─────────────

    public async Task<List<Staff>> GetAllAsync()
    {
        // RoleGuard throws when the current user lacks CanViewPersonnel; the third argument is the
        // action text given to the guard. The query is local only, includes inactive staff, and
        // orders by first name then last name.
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده پرونده پرسنل");
        using var db = _dbFactory.CreateDbContext();
        return await db.Staff
            .Where(s => !s.IsDeleted)
            .OrderBy(s => s.FirstName)
            .ThenBy(s => s.LastName)
            .ToListAsync();
    }

    /// <summary>
    /// Local-first lookup. The API is asked only when no non-deleted local row has this id and the
    /// service is online. A remote hit is cached through CacheStaffAsync before being returned.
    /// </summary>
    public async Task<Staff?> GetByIdAsync(int id)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده پرونده پرسنل");
        Staff? local;
        using (var db = _dbFactory.CreateDbContext())
        {
            local = await db.Staff.FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
        }

        if (local is not null) return local;

        try
        {
            if (_offlineFirst?.IsOnline ?? false)
            {
                var remote = await _apiClient.GetStaffByIdAsync(id);
                if (remote is not null)
                {
                    await CacheStaffAsync(remote);
                    return remote;
                }
            }
        }
        catch (Exception ex)
        {
            // API errors are logged and swallowed. Since local is null at this point, the caller
            // receives null rather than an exception.
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        return local;
    }

    /// <summary>
    /// API-first when online: the server's active list is cached row by row and returned as
    /// received. When offline, or if the API call throws, active non-deleted local rows are
    /// returned, sorted by name.
    /// </summary>
    public async Task<List<Staff>> GetActiveAsync()
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده پرونده پرسنل");
        try
        {
            if (_offlineFirst?.IsOnline ?? false)
            {
                var staffList = await _apiClient.GetStaffAsync(null, null, true);
                // CacheStaffAsync runs once per row, each time in its own gate call and context,
                // so a long list causes many small writes.
                foreach (var staff in staffList)
                    await CacheStaffAsync(staff);
                return staffList;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get active staff from API, falling back to local cache");
        }

        using var db = _dbFactory.CreateDbContext();
        return await db.Staff
            .Where(s => !s.IsDeleted && s.IsActive)
            .OrderBy(s => s.FirstName)
            .ThenBy(s => s.LastName)
            .ToListAsync();
    }

    /// <summary>
    /// Same API-first pattern as GetActiveAsync, filtered by role. The local fallback matches Role
    /// by exact string equality.
    /// </summary>
    public async Task<List<Staff>> GetByRoleAsync(string role)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده پرونده پرسنل");
        try
        {
            if (_offlineFirst?.IsOnline ?? false)
            {
                var staffList = await _apiClient.GetStaffAsync(null, role, null);
                foreach (var staff in staffList)
                    await CacheStaffAsync(staff);
                return staffList;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get staff by role from API, falling back to local cache");
        }

        using var db = _dbFactory.CreateDbContext();
        return await db.Staff
            .Where(s => !s.IsDeleted && s.Role == role)
            .OrderBy(s => s.FirstName)
            .ThenBy(s => s.LastName)
            .ToListAsync();
    }

    public async Task<List<Staff>> SearchAsync(string query)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده پرونده پرسنل");
        // A blank or whitespace query returns the full local list through GetAllAsync instead of
        // an empty result.
        if (string.IsNullOrWhiteSpace(query))
            return await GetAllAsync();

        try
        {
            // Online results come straight from the API and, unlike GetActiveAsync, are not cached
            // locally.
            if (_offlineFirst?.IsOnline ?? false)
                return await _apiClient.SearchStaffAsync(query);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        // Offline, the trimmed query is lowercased and matched as a substring of the lowercased
        // names and email, while Mobile and NationalId are matched as stored. For example, " ali "
        // becomes "ali" and matches a FirstName of "Ali".
        query = query.Trim().ToLower();
        using var db = _dbFactory.CreateDbContext();
        return await db.Staff
            .Where(s => !s.IsDeleted && (
                s.FirstName.ToLower().Contains(query) ||
                s.LastName.ToLower().Contains(query) ||
                s.Mobile.Contains(query) ||
                s.NationalId.Contains(query) ||
                (s.Email != null && s.Email.ToLower().Contains(query))))
            .OrderBy(s => s.FirstName)
            .ThenBy(s => s.LastName)
            .ToListAsync();
    }

    public async Task<Staff> CreateAsync(Staff staff)
    {
        using (var db = _dbFactory.CreateDbContext())
        {
            // The login guard runs first. It passes 0 where UpdateAsync passes the staff's own Id,
            // along with the role mapped from staff.Role and the current user's clinic and id.
            // What it enforces is decided inside ProfileLoginGuard.
            await ProfileLoginGuard.ResolveAsync(
                db, staff.Username, staff.Mobile, 0,
                ClinicOptions.StaffLoginAccessRoles,
                ClinicOptions.ToLoginAccessRole(staff.Role),
                _currentUser?.Current?.ClinicId,
                _currentUser?.Current?.Id);
        }

        // Each uniqueness check opens its own context. Blank values pass, and only non-deleted
        // rows count as duplicates. A duplicate throws InvalidOperationException before anything
        // is stored.
        if (!await IsNationalIdUniqueAsync(staff.NationalId))
            throw new InvalidOperationException("کد ملی قبلاً ثبت شده است");

        if (!string.IsNullOrEmpty(staff.Username) && !await IsUsernameUniqueAsync(staff.Username))
            throw new InvalidOperationException("نام کاربری قبلاً استفاده شده است");

        staff.CreatedAt = ClinicClock.Now;
        staff.UpdatedAt = ClinicClock.Now;
        // The fresh LocalId links the local row, its queued Create and the later remap to the
        // server id. The push block below looks up both the row and the queue entry by it.
        staff.LocalId = Guid.NewGuid();
        staff.SyncStatus = SyncStatus.Pending;
        staff.Version = 1;

        // SaveAndQueueAsync stores the row and queues the Create. From here on, the returned
        // entity is used rather than the argument.
        var saved = await _offlineFirst.SaveAndQueueAsync(staff, OperationType.Create, false);

        // When online, the new row is pushed right away. If that fails, the queued Create stays in
        // place and a push for the Staff entity is nudged.
        if (_offlineFirst?.IsOnline ?? false)
        {
            try
            {
                var serverStaff = await _apiClient.CreateStaffAsync(saved);
                var localId = saved.LocalId;
                var serverId = serverStaff.Id;

                // Inside the gate, the local id is remapped to the server id, the row is marked
                // Synced and the pending Create is marked Completed. All three changes go out in
                // one SaveChangesAsync.
                await _writeGate.RunAsync(async () =>
                {
                    using var db = _dbFactory.CreateDbContext();
                    await _offlineFirst.RemapLocalIdAsync(db, localId, "Staff", serverId);

                    var local = await db.Staff.FirstOrDefaultAsync(s => s.LocalId == localId);
                    if (local is not null)
                    {
                        local.SyncStatus = SyncStatus.Synced;
                        local.LastSyncedAt = ClinicClock.Now;
                    }

                    // The queue entry is matched by LocalId and Pending status. If none is found,
                    // the row's sync flags are still saved.
                    var pending = await db.PendingOperations
                        .FirstOrDefaultAsync(p => p.LocalId == localId && p.Status == OperationStatus.Pending);
                    if (pending is not null)
                        pending.Status = OperationStatus.Completed;

                    await db.SaveChangesAsync();
                });

                // The returned instance is updated by hand because the gate worked on a separate
                // context's copy of the row.
                saved.Id = serverId;
                saved.SyncStatus = SyncStatus.Synced;
                saved.LastSyncedAt = ClinicClock.Now;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
                _offlineFirst.NudgePush("Staff");
            }
        }

        // The event carries saved.Id. After a successful push this is the server id; otherwise it
        // is whatever Id the local save produced.
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Staff, DataChangeType.Created, saved.Id));
        return saved;
    }

    /// <summary>
    /// Stages a new staff row on a context owned by the caller, without saving, so
    /// CreateWithLoginAsync can commit it in its transaction. Its checks mirror CreateAsync but
    /// query that same context.
    /// </summary>
    private async Task CreateStaffStagedAsync(ClinicDbContext db, Staff staff)
    {
        await ProfileLoginGuard.ResolveAsync(
            db, staff.Username, staff.Mobile, 0,
            ClinicOptions.StaffLoginAccessRoles,
            ClinicOptions.ToLoginAccessRole(staff.Role),
            _currentUser?.Current?.ClinicId,
            _currentUser?.Current?.Id);

        if (!await IsUniqueOnContextAsync(db, s => s.NationalId == staff.NationalId, staff.NationalId))
            throw new InvalidOperationException("کد ملی قبلاً ثبت شده است");

        if (!string.IsNullOrEmpty(staff.Username) &&
            !await IsUniqueOnContextAsync(db, s => s.Username == staff.Username, staff.Username))
            throw new InvalidOperationException("نام کاربری قبلاً استفاده شده است");

        staff.CreatedAt = ClinicClock.Now;
        staff.UpdatedAt = ClinicClock.Now;
        staff.LocalId = Guid.NewGuid();
        staff.SyncStatus = SyncStatus.Pending;
        staff.Version = 1;

        db.Staff.Add(staff);
        // The Create is queued on the same context, so it is written by the caller's
        // SaveChangesAsync and committed or rolled back with the row.
        await (_offlineFirst?.QueueOperationOnlyAsync(db, staff, OperationType.Create) ?? Task.CompletedTask);
    }

    /// <summary>
    /// Returns true for a blank value. Otherwise it returns true only when no non-deleted row
    /// satisfies the match; for example, another staff with the same NationalId makes it false.
    /// </summary>
    private static async Task<bool> IsUniqueOnContextAsync(ClinicDbContext db, Expression<Func<Staff, bool>> match, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        return !await db.Staff.Where(match).AnyAsync(s => !s.IsDeleted);
    }

    /// <summary>
    /// Creates a staff row and its login user in one transaction. A non-empty password is validated
    /// first and throws ArgumentException before any database work. A null or empty password skips
    /// both validation and hashing.
    /// </summary>
    public async Task<Staff> CreateWithLoginAsync(Staff staff, string? plainPassword, IUserService userService)
    {
        if (!string.IsNullOrEmpty(plainPassword))
        {
            var validation = PasswordValidator.Validate(plainPassword);
            if (!validation.IsValid)
                throw new ArgumentException(validation.GetErrorMessage(), nameof(plainPassword));
        }

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // The transaction spans the staff insert, the password hash and the user sync, so a
            // failure in any of them undoes all three.
            using var tx = await db.Database.BeginTransactionAsync();
            try
            {
                await CreateStaffStagedAsync(db, staff);
                // The first save writes the staff row before the hash is set and
                // SyncStaffUserAsync runs, so those later steps work with an already-saved staff.
                await db.SaveChangesAsync();

                if (!string.IsNullOrEmpty(plainPassword))
                    SetPasswordOnContext(db, staff, plainPassword);

                // The user sync receives this same context and the plain password. The second
                // SaveChangesAsync writes whatever it and SetPasswordOnContext changed.
                await userService.SyncStaffUserAsync(staff, plainPassword, db);
                await db.SaveChangesAsync();
                await tx.CommitAsync();

                // The event is published only after commit, so a rolled-back create raises no
                // event.
                _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Staff, DataChangeType.Created, staff.Id));
                return staff;
            }
            catch
            {
                // On any failure the transaction is rolled back, the tracker is cleared so no
                // half-added entities remain attached, and the original exception is rethrown.
                await tx.RollbackAsync();
                db.ChangeTracker.Clear();
                throw;
            }
        });
    }

    /// <summary>
    /// Changes the tracked staff in memory only; the caller's next SaveChangesAsync writes it.
    /// Version is bumped again here, so a staff created with a password ends at Version 2.
    /// </summary>
    private static void SetPasswordOnContext(ClinicDbContext db, Staff staff, string password)
    {
        staff.PasswordHash = HashPassword(password);
        staff.UpdatedAt = ClinicClock.Now;
        staff.Version++;
    }

    /// <summary>
    /// Copies the editable fields from the caller's object onto the stored row inside the gate,
    /// then tries an immediate API update. It throws when no row has the given Id.
    /// </summary>
    public async Task<Staff> UpdateAsync(Staff staff)
    {
        var updated = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            await ProfileLoginGuard.ResolveAsync(
                db, staff.Username, staff.Mobile, staff.Id,
                ClinicOptions.StaffLoginAccessRoles,
                ClinicOptions.ToLoginAccessRole(staff.Role),
                _currentUser?.Current?.ClinicId,
                _currentUser?.Current?.Id);

            var existing = await db.Staff.FirstOrDefaultAsync(s => s.Id == staff.Id);
            if (existing is null)
                throw new InvalidOperationException("پرسنل یافت نشد");

            // Uniqueness is checked only when the value actually changes, and the staff's own row
            // is excluded. Saving an unchanged NationalId therefore cannot trip this check.
            if (existing.NationalId != staff.NationalId &&
                !await IsNationalIdUniqueOnContextAsync(db, staff.NationalId, staff.Id))
                throw new InvalidOperationException("کد ملی قبلاً ثبت شده است");

            // A blank username or an unchanged one skips the check. A changed, non-blank username
            // must not belong to another non-deleted row.
            if (!string.IsNullOrEmpty(staff.Username) && existing.Username != staff.Username &&
                !await IsUsernameUniqueOnContextAsync(db, staff.Username, staff.Id))
                throw new InvalidOperationException("نام کاربری قبلاً استفاده شده است");

            existing.FirstName = staff.FirstName;
            existing.LastName = staff.LastName;
            existing.NationalId = staff.NationalId;
            existing.Mobile = staff.Mobile;
            existing.Email = staff.Email;
            existing.Address = staff.Address;
            existing.Role = staff.Role;
            existing.AllowedSections = staff.AllowedSections;
            existing.HireDate = staff.HireDate;
            existing.TerminationDate = staff.TerminationDate;
            existing.EmploymentType = staff.EmploymentType;
            existing.BaseSalary = staff.BaseSalary;
            existing.HousingAllowance = staff.HousingAllowance;
            existing.TransportAllowance = staff.TransportAllowance;
            existing.FamilyAllowance = staff.FamilyAllowance;
            existing.Username = staff.Username;
            existing.CanLogin = staff.CanLogin;
            existing.IsActive = staff.IsActive;
            existing.ProfileImagePath = staff.ProfileImagePath;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            // Version is bumped on every update. CacheStaffAsync compares this number with server
            // copies before it overwrites anything.
            existing.Version++;

            // The Update is queued on this context before the save, so the queue entry and the
            // field changes are written together.
            await (_offlineFirst?.QueueOperationOnlyAsync(db, existing, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return existing;
        });

        // The immediate push runs outside the gate. On failure it only logs, and the row stays
        // Pending with its queued Update.
        if (_offlineFirst?.IsOnline ?? false)
        {
            try
            {
                await _apiClient.UpdateStaffAsync(updated);
                var existingId = updated.Id;
                // Reloads the row by Id in a new context to set Synced and LastSyncedAt, then sets
                // the same values on the returned object.
                await _writeGate.RunAsync(async () =>
                {
                    using var db = _dbFactory.CreateDbContext();
                    var local = await db.Staff.FirstOrDefaultAsync(s => s.Id == existingId);
                    if (local is not null)
                    {
                        local.SyncStatus = SyncStatus.Synced;
                        local.LastSyncedAt = ClinicClock.Now;
                        await db.SaveChangesAsync();
                    }
                });

                updated.SyncStatus = SyncStatus.Synced;
                updated.LastSyncedAt = ClinicClock.Now;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Staff, DataChangeType.Updated, updated.Id));
        return updated;
    }

    /// <summary>
    /// Version of IsNationalIdUniqueAsync that works on the caller's context inside a gate call.
    /// excludeId keeps the staff's own row out of the check.
    /// </summary>
    private static async Task<bool> IsNationalIdUniqueOnContextAsync(ClinicDbContext db, string? nationalId, int? excludeId = null)
    {
        if (string.IsNullOrWhiteSpace(nationalId)) return true;
        return !await db.Staff.AnyAsync(s =>
            s.NationalId == nationalId && !s.IsDeleted && (!excludeId.HasValue || s.Id != excludeId.Value));
    }

    /// <summary>
    /// Version of IsUsernameUniqueAsync that works on the caller's context. A blank username counts
    /// as unique.
    /// </summary>
    private static async Task<bool> IsUsernameUniqueOnContextAsync(ClinicDbContext db, string? username, int? excludeId = null)
    {
        if (string.IsNullOrWhiteSpace(username)) return true;
        return !await db.Staff.AnyAsync(s =>
            s.Username == username && !s.IsDeleted && (!excludeId.HasValue || s.Id != excludeId.Value));
    }

    /// <summary>
    /// Soft delete: IsDeleted is set, the row remains, and the change is queued as an Update rather
    /// than a Delete. Returns false when no row with the id exists.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        var deleted = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var staff = await db.Staff.FirstOrDefaultAsync(s => s.Id == id);
            if (staff is null) return false;

            staff.IsDeleted = true;
            staff.UpdatedAt = ClinicClock.Now;
            staff.SyncStatus = SyncStatus.Pending;
            staff.Version++;

            // The linked login user is found by a RefId equal to the staff id and a role in
            // StaffLoginAccessRoles. It is soft-deleted and barred from login in the same save as
            // the staff row.
            var user = await db.Users.FirstOrDefaultAsync(u =>
                u.RefId == id && ClinicOptions.StaffLoginAccessRoles.Contains(u.Role) && !u.IsDeleted);
            if (user is not null)
            {
                user.IsDeleted = true;
                user.IsActive = false;
                user.CanLogin = false;
                user.UpdatedAt = ClinicClock.Now;
                user.SyncStatus = SyncStatus.Pending;
                user.Version++;
                await (_offlineFirst?.QueueOperationOnlyAsync(db, user, OperationType.Update) ?? Task.CompletedTask);
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, staff, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });

        // A missing staff row ends the call here, with no API call and no event.
        if (!deleted) return false;

        if (_offlineFirst?.IsOnline ?? false)
        {
            try
            {
                await _apiClient.DeleteStaffAsync(id);
                // The local row is marked Synced only after the API delete returns without
                // throwing.
                await MarkStaffSyncedAsync(id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Staff, DataChangeType.Deleted, id));
        return true;
    }

    /// <summary>
    /// Toggles IsActive on a non-deleted staff and its linked login user in one save, then tries an
    /// immediate API call. Returns false for a missing or deleted staff.
    /// </summary>
    public async Task<bool> SetActiveAsync(int id, bool isActive)
    {
        var changed = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var staff = await db.Staff.FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
            if (staff is null) return false;

            staff.IsActive = isActive;
            staff.UpdatedAt = ClinicClock.Now;
            staff.SyncStatus = SyncStatus.Pending;
            staff.Version++;
            // Deactivation stamps TerminationDate with today's date. Reactivation leaves any
            // earlier TerminationDate in place.
            if (!isActive)
                staff.TerminationDate = ClinicClock.Today;

            // The linked user's IsActive and CanLogin both follow isActive, so deactivating a
            // staff also blocks that user's login.
            var user = await db.Users.FirstOrDefaultAsync(u =>
                u.RefId == id && ClinicOptions.StaffLoginAccessRoles.Contains(u.Role) && !u.IsDeleted);
            if (user is not null)
            {
                user.IsActive = isActive;
                user.CanLogin = isActive;
                user.UpdatedAt = ClinicClock.Now;
                user.SyncStatus = SyncStatus.Pending;
                user.Version++;
                await (_offlineFirst?.QueueOperationOnlyAsync(db, user, OperationType.Update) ?? Task.CompletedTask);
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, staff, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });

        if (!changed) return false;

        if (_offlineFirst?.IsOnline ?? false)
        {
            try
            {
                await _apiClient.SetStaffActiveAsync(id, isActive);
                await MarkStaffSyncedAsync(id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Staff, DataChangeType.Updated, id));
        return true;
    }

    /// <summary>
    /// Sets the local row Synced by Id in its own gate call. Does nothing when the row is missing.
    /// </summary>
    private async Task MarkStaffSyncedAsync(int id)
    {
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var local = await db.Staff.FirstOrDefaultAsync(s => s.Id == id);
            if (local is not null)
            {
                local.SyncStatus = SyncStatus.Synced;
                local.LastSyncedAt = ClinicClock.Now;
                await db.SaveChangesAsync();
            }
        });
    }

    /// <summary>
    /// Merges a server copy into the local table by Id. New ids are inserted as Synced. An existing
    /// row is overwritten only when the server Version is higher and the local row is Synced, so
    /// local Pending edits are kept until pushed. For example, local Version 3 Synced with server
    /// Version 4 is overwritten; local Version 3 Pending is left alone.
    /// </summary>
    private async Task CacheStaffAsync(Staff staff)
    {
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Staff.FirstOrDefaultAsync(s => s.Id == staff.Id);
            if (existing is null)
            {
                // The inserted entity is the object passed in, so the caller's instance also ends
                // up carrying the Synced flags.
                staff.SyncStatus = SyncStatus.Synced;
                staff.LastSyncedAt = ClinicClock.Now;
                db.Staff.Add(staff);
            }
            else if (staff.Version > existing.Version && existing.SyncStatus == SyncStatus.Synced)
            {
                existing.FirstName = staff.FirstName;
                existing.LastName = staff.LastName;
                existing.NationalId = staff.NationalId;
                existing.Mobile = staff.Mobile;
                existing.Email = staff.Email;
                existing.Address = staff.Address;
                existing.Role = staff.Role;
                existing.AllowedSections = staff.AllowedSections;
                existing.HireDate = staff.HireDate;
                existing.TerminationDate = staff.TerminationDate;
                existing.EmploymentType = staff.EmploymentType;
                existing.BaseSalary = staff.BaseSalary;
                existing.HousingAllowance = staff.HousingAllowance;
                existing.TransportAllowance = staff.TransportAllowance;
                existing.FamilyAllowance = staff.FamilyAllowance;
                existing.IsActive = staff.IsActive;
                existing.Version = staff.Version;
                existing.SyncStatus = SyncStatus.Synced;
                existing.LastSyncedAt = ClinicClock.Now;
            }

            // Saves even when neither branch changed anything, which then writes nothing.
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Checks non-deleted rows in a fresh context. Blank input counts as unique, and excludeId lets
    /// an edit ignore its own row.
    /// </summary>
    public async Task<bool> IsNationalIdUniqueAsync(string? nationalId, int? excludeId = null)
    {
        if (string.IsNullOrWhiteSpace(nationalId)) return true;
        using var db = _dbFactory.CreateDbContext();
        return !await db.Staff.AnyAsync(s =>
            s.NationalId == nationalId && !s.IsDeleted && (!excludeId.HasValue || s.Id != excludeId.Value));
    }

    public async Task<bool> IsUsernameUniqueAsync(string? username, int? excludeId = null)
    {
        if (string.IsNullOrWhiteSpace(username)) return true;
        using var db = _dbFactory.CreateDbContext();
        return !await db.Staff.AnyAsync(s =>
            s.Username == username && !s.IsDeleted && (!excludeId.HasValue || s.Id != excludeId.Value));
    }

    // ───────────── Passwords ─────────────

    public async Task<bool> SetPasswordAsync(int staffId, string password)
    {
        // Hashes and stores a new password without asking for the current one. Returns false for a
        // missing or deleted staff.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var staff = await db.Staff.FirstOrDefaultAsync(s => s.Id == staffId && !s.IsDeleted);
            if (staff is null) return false;

            staff.PasswordHash = HashPassword(password);
            staff.UpdatedAt = ClinicClock.Now;
            staff.SyncStatus = SyncStatus.Pending;
            staff.Version++;
            // Rows whose LocalId is empty get a new one before queueing, so the queued Update
            // carries a non-empty LocalId.
            if (staff.LocalId == Guid.Empty)
                staff.LocalId = Guid.NewGuid();

            await (_offlineFirst?.QueueOperationOnlyAsync(db, staff, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<bool> ChangePasswordAsync(int staffId, string currentPassword, string newPassword)
    {
        // The current password is verified in a separate context before the write. A wrong current
        // password returns false and changes nothing.
        if (!await VerifyPasswordAsync(staffId, currentPassword))
            return false;

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var staff = await db.Staff.FirstOrDefaultAsync(s => s.Id == staffId && !s.IsDeleted);
            if (staff is null) return false;

            staff.PasswordHash = HashPassword(newPassword);
            staff.UpdatedAt = ClinicClock.Now;
            staff.SyncStatus = SyncStatus.Pending;
            staff.Version++;
            if (staff.LocalId == Guid.Empty)
                staff.LocalId = Guid.NewGuid();

            await (_offlineFirst?.QueueOperationOnlyAsync(db, staff, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<bool> VerifyPasswordAsync(int staffId, string password)
    {
        using var db = _dbFactory.CreateDbContext();
        var staff = await db.Staff.FirstOrDefaultAsync(s => s.Id == staffId && !s.IsDeleted);
        // Returns false when the staff is missing or deleted, or has no stored hash. Otherwise the
        // comparison is left to PasswordHasher.Verify.
        if (staff is null || string.IsNullOrEmpty(staff.PasswordHash))
            return false;
        return PasswordHasher.Verify(password, staff.PasswordHash);
    }

    public async Task<Staff?> GetByUsernameAsync(string username)
    {
        // Exact username match among non-deleted rows. Returns null when there is none.
        using var db = _dbFactory.CreateDbContext();
        return await db.Staff.FirstOrDefaultAsync(s => s.Username == username && !s.IsDeleted);
    }

    /// <summary>
    /// Single hashing point shared by every password setter in this service.
    /// </summary>
    private static string HashPassword(string password)
    {
        return PasswordHasher.Hash(password);
    }

    // ───────────── Attendance ─────────────

    public async Task<StaffAttendance> ClockInAsync(int staffId)
    {
        // Looks up today's row for the staff. If it is missing, a new row with status Present is
        // created; if it exists, ClockIn is overwritten with the current time, replacing any
        // earlier clock-in that day.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var today = ClinicClock.Today;
            // Only the time of day is stored in ClockIn. The date lives in the row's Date field.
            var now = ClinicClock.Now.TimeOfDay;

            var attendance = await db.StaffAttendances
                .FirstOrDefaultAsync(a => a.StaffId == staffId && a.Date == today && !a.IsDeleted);

            OperationType operation;
            if (attendance is null)
            {
                attendance = new StaffAttendance
                {
                    StaffId = staffId,
                    Date = today,
                    ClockIn = now,
                    Status = "Present",
                    LocalId = Guid.NewGuid(),
                    SyncStatus = SyncStatus.Pending,
                    Version = 1,
                    CreatedAt = ClinicClock.Now,
                    UpdatedAt = ClinicClock.Now
                };
                db.StaffAttendances.Add(attendance);
                operation = OperationType.Create;
            }
            else
            {
                attendance.ClockIn = now;
                attendance.Status = "Present";
                attendance.SyncStatus = SyncStatus.Pending;
                attendance.UpdatedAt = ClinicClock.Now;
                attendance.Version++;
                operation = OperationType.Update;
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, operation) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return attendance;
        });
    }

    public async Task<StaffAttendance> ClockOutAsync(int staffId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var today = ClinicClock.Today;
            var now = ClinicClock.Now.TimeOfDay;

            var attendance = await db.StaffAttendances
                .FirstOrDefaultAsync(a => a.StaffId == staffId && a.Date == today && !a.IsDeleted);
            // Clocking out with no row for today throws instead of creating one.
            if (attendance is null)
                throw new InvalidOperationException("ابتدا ورود ثبت کنید");

            attendance.ClockOut = now;
            attendance.SyncStatus = SyncStatus.Pending;
            attendance.UpdatedAt = ClinicClock.Now;
            attendance.Version++;

            // Hours are computed only when ClockIn is set. Otherwise only ClockOut and the sync
            // fields change.
            if (attendance.ClockIn.HasValue)
            {
                // Only one break window is subtracted, and only when both its start and end are
                // recorded.
                var worked = now - attendance.ClockIn.Value;
                if (attendance.BreakStart.HasValue && attendance.BreakEnd.HasValue)
                    worked -= attendance.BreakEnd.Value - attendance.BreakStart.Value;

                // TotalHours becomes a decimal number of hours. For example, 7 h 45 min gives
                // 7.75.
                attendance.WorkedHours = (decimal)worked.TotalHours;

                // Thursday is a half working day.
                var standardHours = today.DayOfWeek == DayOfWeek.Thursday ? 4m : 8m;
                // Hours beyond the day's standard move to OvertimeHours, and WorkedHours is capped
                // at the standard. For example, in 08:00, out 17:30 with a 12:00–12:30 break gives
                // 9 h: on a weekday that is 8 worked and 1 overtime, on a Thursday 4 worked and 5
                // overtime.
                if (attendance.WorkedHours > standardHours)
                {
                    attendance.OvertimeHours = attendance.WorkedHours - standardHours;
                    attendance.WorkedHours = standardHours;
                }
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return attendance;
        });
    }

    public async Task<StaffAttendance?> StartBreakAsync(int staffId)
    {
        // Returns null instead of throwing when today's row is missing. Calling it again
        // overwrites BreakStart.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var today = ClinicClock.Today;
            var now = ClinicClock.Now.TimeOfDay;

            var attendance = await db.StaffAttendances
                .FirstOrDefaultAsync(a => a.StaffId == staffId && a.Date == today && !a.IsDeleted);
            if (attendance is null) return null;

            attendance.BreakStart = now;
            attendance.SyncStatus = SyncStatus.Pending;
            attendance.UpdatedAt = ClinicClock.Now;
            attendance.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return attendance;
        });
    }

    public async Task<StaffAttendance?> EndBreakAsync(int staffId)
    {
        // Returns null when today's row is missing. ClockOutAsync subtracts the break only once
        // BreakEnd is set here.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var today = ClinicClock.Today;
            var now = ClinicClock.Now.TimeOfDay;

            var attendance = await db.StaffAttendances
                .FirstOrDefaultAsync(a => a.StaffId == staffId && a.Date == today && !a.IsDeleted);
            if (attendance is null) return null;

            attendance.BreakEnd = now;
            attendance.SyncStatus = SyncStatus.Pending;
            attendance.UpdatedAt = ClinicClock.Now;
            attendance.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return attendance;
        });
    }

    public async Task<StaffAttendance?> GetTodayAttendanceAsync(int staffId)
    {
        // Returns today's non-deleted row for the staff, or null.
        using var db = _dbFactory.CreateDbContext();
        var today = ClinicClock.Today;
        return await db.StaffAttendances
            .FirstOrDefaultAsync(a => a.StaffId == staffId && a.Date == today && !a.IsDeleted);
    }

    public async Task<List<StaffAttendance>> GetMonthlyAttendanceAsync(int staffId, int year, int month)
    {
        // Year and month are Persian calendar values. The range runs from the first day at 00:00
        // to the last day at 23:59:59, and results are ordered by date.
        var (startDate, endDate) = GetPersianMonthRange(year, month);
        using var db = _dbFactory.CreateDbContext();
        return await db.StaffAttendances
            .Where(a => a.StaffId == staffId && a.Date >= startDate && a.Date <= endDate && !a.IsDeleted)
            .OrderBy(a => a.Date)
            .ToListAsync();
    }

    public async Task<List<StaffAttendance>> GetAttendanceRangeAsync(int staffId, DateTime from, DateTime to)
    {
        // Both bounds are inclusive and are compared with Date as given, including any time part
        // on the arguments.
        using var db = _dbFactory.CreateDbContext();
        return await db.StaffAttendances
            .Where(a => a.StaffId == staffId && a.Date >= from && a.Date <= to && !a.IsDeleted)
            .OrderBy(a => a.Date)
            .ToListAsync();
    }

    public async Task<StaffAttendance> SaveAttendanceAsync(StaffAttendance attendance)
    {
        // Upsert keyed on StaffId and Date. A new row keeps the caller's fields and gets fresh
        // sync fields; an existing row receives the caller's times, hours, status and notes.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.StaffAttendances
                .FirstOrDefaultAsync(a => a.StaffId == attendance.StaffId && a.Date == attendance.Date && !a.IsDeleted);

            OperationType operation;
            if (existing is null)
            {
                attendance.LocalId = Guid.NewGuid();
                attendance.SyncStatus = SyncStatus.Pending;
                attendance.Version = 1;
                attendance.CreatedAt = ClinicClock.Now;
                attendance.UpdatedAt = ClinicClock.Now;
                db.StaffAttendances.Add(attendance);
                operation = OperationType.Create;
            }
            else
            {
                existing.ClockIn = attendance.ClockIn;
                existing.ClockOut = attendance.ClockOut;
                existing.BreakStart = attendance.BreakStart;
                existing.BreakEnd = attendance.BreakEnd;
                existing.WorkedHours = attendance.WorkedHours;
                existing.OvertimeHours = attendance.OvertimeHours;
                existing.Status = attendance.Status;
                existing.Notes = attendance.Notes;
                existing.SyncStatus = SyncStatus.Pending;
                existing.UpdatedAt = ClinicClock.Now;
                existing.Version++;
                // From here on, the stored row rather than the caller's object is queued and
                // returned.
                attendance = existing;
                operation = OperationType.Update;
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, operation) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return attendance;
        });
    }

    public async Task<bool> DeleteAttendanceAsync(int attendanceId)
    {
        // Soft delete queued as a Delete operation. The lookup does not skip rows that are already
        // deleted.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var attendance = await db.StaffAttendances.FirstOrDefaultAsync(a => a.Id == attendanceId);
            if (attendance is null) return false;

            attendance.IsDeleted = true;
            attendance.SyncStatus = SyncStatus.Pending;
            attendance.UpdatedAt = ClinicClock.Now;
            attendance.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, OperationType.Delete) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<AttendanceSummary> GetAttendanceSummaryAsync(int staffId, int year, int month)
    {
        var records = await GetMonthlyAttendanceAsync(staffId, year, month);
        var (startDate, endDate) = GetPersianMonthRange(year, month);

        // WorkingDays counts every non-Friday day of the Persian month, whether or not records
        // exist. The day counts match Status strings exactly, so any other status falls into none
        // of them.
        var summary = new AttendanceSummary
        {
            StaffId = staffId,
            Year = year,
            Month = month,
            WorkingDays = GetWorkingDaysInRange(startDate, endDate),
            PresentDays = records.Count(a => a.Status == "Present"),
            AbsentDays = records.Count(a => a.Status == "Absent"),
            LeaveDays = records.Count(a => a.Status == "Leave"),
            HolidayDays = records.Count(a => a.Status == "Holiday"),
            TotalWorkedHours = records.Sum(a => a.WorkedHours),
            TotalOvertimeHours = records.Sum(a => a.OvertimeHours)
        };

        // Averages are taken over the ticks of the time-of-day values; for example, 08:00 and
        // 09:00 average to 08:30. With no clock-ins or clock-outs, the matching average stays
        // unset.
        var clockIns = records.Where(a => a.ClockIn.HasValue).Select(a => a.ClockIn!.Value).ToList();
        var clockOuts = records.Where(a => a.ClockOut.HasValue).Select(a => a.ClockOut!.Value).ToList();

        if (clockIns.Any())
            summary.AverageClockIn = TimeSpan.FromTicks((long)clockIns.Average(t => t.Ticks));
        if (clockOuts.Any())
            summary.AverageClockOut = TimeSpan.FromTicks((long)clockOuts.Average(t => t.Ticks));

        return summary;
    }

    // ───────────── Payroll ─────────────

    public async Task<StaffSalary> CalculateSalaryAsync(int staffId, int year, int month)
    {
        // Goes through GetByIdAsync, so the personnel-view role check applies and a staff missing
        // locally may be fetched from the API.
        var staff = await GetByIdAsync(staffId);
        if (staff is null)
            throw new InvalidOperationException("پرسنل یافت نشد");

        // The summary supplies the overtime hours and day counts copied onto the slip.
        var summary = await GetAttendanceSummaryAsync(staffId, year, month);

        // Bonus, other earnings and the loan, absence and other deductions are not set here, so
        // they keep the StaffSalary defaults when ApplyPayroll runs.
        var salary = new StaffSalary
        {
            StaffId = staffId,
            Year = year,
            Month = month,
            BaseSalary = staff.BaseSalary,
            HousingAllowance = staff.HousingAllowance,
            TransportAllowance = staff.TransportAllowance,
            FoodAllowance = staff.FoodAllowance,
            FamilyAllowance = staff.FamilyAllowance,
            OvertimePay = CalculateOvertimePay(staff.BaseSalary, summary.TotalOvertimeHours),
            WorkingDays = summary.WorkingDays,
            PresentDays = summary.PresentDays,
            AbsentDays = summary.AbsentDays,
            LeaveDays = summary.LeaveDays,
            OvertimeHours = summary.TotalOvertimeHours,
            Status = "Calculated"
        };

        ApplyPayroll(salary);
        return salary;
    }

    /// <summary>
    /// Derives gross, insurance, tax, total deductions and net from the earnings and deduction
    /// fields already on the slip, rounding to whole units with halves away from zero. For example,
    /// a gross of 10,000,000 gives insurance 700,000 and tax 400,000; with a 300,000 loan,
    /// deductions are 1,400,000 and net is 8,600,000.
    /// </summary>
    internal static void ApplyPayroll(StaffSalary s)
    {
        static decimal R(decimal x) => Math.Round(x, 0, MidpointRounding.AwayFromZero);

        // Gross is summed without rounding. Insurance and tax are computed from that unrounded
        // value, and only the stored GrossTotal is rounded.
        var gross = s.BaseSalary + s.HousingAllowance + s.TransportAllowance + s.FoodAllowance +
                    s.FamilyAllowance + s.OvertimePay + s.Bonus + s.OtherEarnings;
        var insurance = R(gross * INSURANCE_RATE);
        var tax = R(CalculateTax(gross));
        var deductions = insurance + tax + s.LoanDeduction + s.AbsenceDeduction + s.OtherDeductions;
        var net = gross - deductions;

        // A negative net throws before any field is written, so the slip keeps its previous
        // totals.
        if (net < 0m)
            throw new InvalidOperationException("کسورات (وام، غیبت، سایر) از حقوق ناخالص بیشتر است؛ خالص نمی\u200Cتواند منفی باشد.");

        s.GrossTotal = R(gross);
        s.InsuranceDeduction = insurance;
        s.TaxDeduction = tax;
        // Insurance and tax are already whole numbers, so this rounding only changes anything when
        // loan, absence or other deductions carry fractions.
        s.TotalDeductions = R(deductions);
        s.NetSalary = R(net);
    }

    public async Task<StaffSalary> SaveSalaryAsync(StaffSalary salary)
    {
        // Totals are recomputed from the passed fields before saving, so any GrossTotal or
        // NetSalary the caller supplied is replaced.
        ApplyPayroll(salary);
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // One slip per staff, year and month. An existing non-deleted slip is updated in
            // place; otherwise the passed one is inserted.
            var existing = await db.StaffSalaries.FirstOrDefaultAsync(s =>
                s.StaffId == salary.StaffId && s.Year == salary.Year && s.Month == salary.Month && !s.IsDeleted);

            OperationType operation;
            if (existing is null)
            {
                salary.LocalId = Guid.NewGuid();
                salary.SyncStatus = SyncStatus.Pending;
                salary.Version = 1;
                salary.CreatedAt = ClinicClock.Now;
                salary.UpdatedAt = ClinicClock.Now;
                db.StaffSalaries.Add(salary);
                operation = OperationType.Create;
            }
            else
            {
                // A paid slip cannot be recalculated; trying throws.
                if (existing.IsPaid)
                    throw new InvalidOperationException("فیش پرداخت\u200Cشده قابل محاسبه یا ویرایش مجدد نیست؛ سابقه پرداخت را بررسی کنید.");

                // Status and the payment fields are not copied, so an existing slip keeps the
                // status and payment details it already had.
                existing.BaseSalary = salary.BaseSalary;
                existing.HousingAllowance = salary.HousingAllowance;
                existing.TransportAllowance = salary.TransportAllowance;
                existing.FoodAllowance = salary.FoodAllowance;
                existing.FamilyAllowance = salary.FamilyAllowance;
                existing.OvertimePay = salary.OvertimePay;
                existing.Bonus = salary.Bonus;
                existing.OtherEarnings = salary.OtherEarnings;
                existing.GrossTotal = salary.GrossTotal;
                existing.TaxDeduction = salary.TaxDeduction;
                existing.InsuranceDeduction = salary.InsuranceDeduction;
                existing.LoanDeduction = salary.LoanDeduction;
                existing.AbsenceDeduction = salary.AbsenceDeduction;
                existing.OtherDeductions = salary.OtherDeductions;
                existing.TotalDeductions = salary.TotalDeductions;
                existing.NetSalary = salary.NetSalary;
                existing.WorkingDays = salary.WorkingDays;
                existing.PresentDays = salary.PresentDays;
                existing.AbsentDays = salary.AbsentDays;
                existing.LeaveDays = salary.LeaveDays;
                existing.OvertimeHours = salary.OvertimeHours;
                existing.Notes = salary.Notes;
                existing.SyncStatus = SyncStatus.Pending;
                existing.UpdatedAt = ClinicClock.Now;
                existing.Version++;
                // The tracked stored slip replaces the argument, so the queue and the caller both
                // get the persisted instance.
                salary = existing;
                operation = OperationType.Update;
            }

            await (_offlineFirst?.QueueOperationOnlyAsync(db, salary, operation) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return salary;
        });
    }

    public async Task<StaffSalary?> GetSalaryAsync(int staffId, int year, int month)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.StaffSalaries
            .Include(s => s.Staff)
            .FirstOrDefaultAsync(s => s.StaffId == staffId && s.Year == year && s.Month == month && !s.IsDeleted);
    }

    public async Task<List<StaffSalary>> GetSalaryHistoryAsync(int staffId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.StaffSalaries
            .Where(s => s.StaffId == staffId && !s.IsDeleted)
            .OrderByDescending(s => s.Year)
            .ThenByDescending(s => s.Month)
            .ToListAsync();
    }

    public async Task<StaffSalary> PaySalaryAsync(int salaryId, string paymentMethod, string? referenceNumber = null)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var salary = await db.StaffSalaries.FirstOrDefaultAsync(s => s.Id == salaryId && !s.IsDeleted);
            if (salary is null)
                throw new InvalidOperationException("فیش حقوقی یافت نشد");

            // Paying an already-paid slip returns it unchanged, so repeat calls make no second
            // change.
            if (salary.IsPaid) return salary;

            // Any other slip must satisfy IsPending on the entity; one that does not throws.
            if (!salary.IsPending)
                throw new InvalidOperationException("فقط فیش محاسبه\u200Cشده قابل پرداخت است.");

            salary.Status = "Paid";
            salary.PaidAt = ClinicClock.Now;
            salary.PaymentMethod = paymentMethod;
            salary.ReferenceNumber = referenceNumber;
            salary.SyncStatus = SyncStatus.Pending;
            salary.UpdatedAt = ClinicClock.Now;
            salary.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, salary, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return salary;
        });
    }

    public async Task<List<StaffSalary>> GetPaidSalariesAsync(DateTime from, DateTime to)
    {
        using var db = _dbFactory.CreateDbContext();
        var lo = from.Date;
        // The upper bound is the day after the to date and is exclusive, so the whole of the to
        // day is included. Status is compared in lower case with "paid", which matches the "Paid"
        // set by PaySalaryAsync.
        var hi = to.Date.AddDays(1);
        return await db.StaffSalaries
            .Include(s => s.Staff)
            .Where(s => !s.IsDeleted && s.Status.ToLower() == "paid" && s.PaidAt >= lo && s.PaidAt < hi)
            .OrderByDescending(s => s.PaidAt)
            .ToListAsync();
    }

    public async Task<bool> CancelSalaryAsync(int salaryId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var salary = await db.StaffSalaries.FirstOrDefaultAsync(s => s.Id == salaryId && !s.IsDeleted);
            if (salary is null) return false;

            // A paid slip throws. An unpaid one is marked Cancelled but not soft-deleted, so
            // GetSalaryAsync still finds it.
            if (salary.IsPaid)
                throw new InvalidOperationException("فیش پرداخت\u200Cشده قابل لغو نیست؛ سابقه پرداخت باید حفظ شود.");

            salary.Status = "Cancelled";
            salary.SyncStatus = SyncStatus.Pending;
            salary.UpdatedAt = ClinicClock.Now;
            salary.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, salary, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public decimal CalculateOvertimePay(decimal baseSalary, decimal overtimeHours)
    {
        // Hourly rate times hours times 1.4. For example, a base of 17,600,000 gives 100,000 per
        // hour, and 5 overtime hours pay 700,000.
        var hourlyRate = baseSalary / STANDARD_MONTHLY_HOURS;
        return overtimeHours * hourlyRate * OVERTIME_MULTIPLIER;
    }

    private static decimal CalculateTax(decimal grossSalary)
    {
        // The first 6,000,000 of gross is tax-free and the excess is taxed at 10%. For example,
        // 8,000,000 gives 200,000, and 6,000,000 or less gives 0.
        if (grossSalary <= 6000000m) return 0m;
        return (grossSalary - 6000000m) * 0.1m;
    }

    // ───────────── Leave ─────────────

    public async Task<StaffLeave> RequestLeaveAsync(StaffLeave leave)
    {
        // The conflict check runs before the gate. It counts the staff's non-deleted leaves that
        // are not Rejected, so pending requests also block overlapping ones.
        if (await HasLeaveConflictAsync(leave.StaffId, leave.StartDate, leave.EndDate))
            throw new InvalidOperationException("این بازه زمانی با مرخصی دیگری تداخل دارد");

        // A new request is set to Pending whatever status the caller passed in.
        leave.Status = "Pending";
        leave.LocalId = Guid.NewGuid();
        leave.SyncStatus = SyncStatus.Pending;
        leave.Version = 1;
        leave.CreatedAt = ClinicClock.Now;
        leave.UpdatedAt = ClinicClock.Now;

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.StaffLeaves.Add(leave);
            await (_offlineFirst?.QueueOperationOnlyAsync(db, leave, OperationType.Create) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return leave;
        });
    }

    public async Task<StaffLeave> ApproveLeaveAsync(int leaveId, int approverId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var leave = await db.StaffLeaves.FirstOrDefaultAsync(l => l.Id == leaveId && !l.IsDeleted);
            if (leave is null)
                throw new InvalidOperationException("مرخصی یافت نشد");

            leave.Status = "Approved";
            leave.ApprovedById = approverId;
            leave.ApprovedAt = ClinicClock.Now;
            leave.SyncStatus = SyncStatus.Pending;
            leave.UpdatedAt = ClinicClock.Now;
            leave.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, leave, OperationType.Update) ?? Task.CompletedTask);

            // Walks every date from StartDate to EndDate inclusive, skipping Fridays, and marks
            // each one as a Leave attendance day. For example, Saturday to the following Friday
            // touches six days.
            var date = leave.StartDate;
            while (date <= leave.EndDate)
            {
                if (date.DayOfWeek != DayOfWeek.Friday)
                {
                    // An existing row keeps its clock times; only Status and the sync fields
                    // change. Missing rows are created with Status Leave.
                    var attendance = await db.StaffAttendances
                        .FirstOrDefaultAsync(a => a.StaffId == leave.StaffId && a.Date == date);

                    OperationType operation;
                    if (attendance is null)
                    {
                        attendance = new StaffAttendance
                        {
                            StaffId = leave.StaffId,
                            Date = date,
                            Status = "Leave",
                            LocalId = Guid.NewGuid(),
                            SyncStatus = SyncStatus.Pending,
                            Version = 1,
                            CreatedAt = ClinicClock.Now,
                            UpdatedAt = ClinicClock.Now
                        };
                        db.StaffAttendances.Add(attendance);
                        operation = OperationType.Create;
                    }
                    else
                    {
                        attendance.Status = "Leave";
                        attendance.SyncStatus = SyncStatus.Pending;
                        attendance.UpdatedAt = ClinicClock.Now;
                        attendance.Version++;
                        operation = OperationType.Update;
                    }

                    await (_offlineFirst?.QueueOperationOnlyAsync(db, attendance, operation) ?? Task.CompletedTask);
                }

                date = date.AddDays(1);
            }

            // The approval and all the attendance changes are written in one SaveChangesAsync.
            await db.SaveChangesAsync();
            return leave;
        });
    }

    public async Task<StaffLeave> RejectLeaveAsync(int leaveId, string rejectionNote)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var leave = await db.StaffLeaves.FirstOrDefaultAsync(l => l.Id == leaveId && !l.IsDeleted);
            if (leave is null)
                throw new InvalidOperationException("مرخصی یافت نشد");

            // Rejection stores the note and status only; attendance rows are not touched.
            leave.Status = "Rejected";
            leave.RejectionNote = rejectionNote;
            leave.SyncStatus = SyncStatus.Pending;
            leave.UpdatedAt = ClinicClock.Now;
            leave.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, leave, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return leave;
        });
    }

    public async Task<bool> CancelLeaveRequestAsync(int leaveId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var leave = await db.StaffLeaves.FirstOrDefaultAsync(l => l.Id == leaveId && !l.IsDeleted);
            if (leave is null) return false;
            // Only Pending requests can be cancelled; others return false. Cancelling soft-deletes
            // the request and queues a Delete.
            if (leave.Status != "Pending") return false;

            leave.IsDeleted = true;
            leave.SyncStatus = SyncStatus.Pending;
            leave.UpdatedAt = ClinicClock.Now;
            leave.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, leave, OperationType.Delete) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<List<StaffLeave>> GetLeavesAsync(int staffId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Returns the staff's non-deleted leaves, latest start date first.
        return await db.StaffLeaves
            .Where(l => l.StaffId == staffId && !l.IsDeleted)
            .OrderByDescending(l => l.StartDate)
            .ToListAsync();
    }

    public async Task<List<StaffLeave>> GetPendingLeavesAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Pending requests for all staff, earliest start first, with Staff loaded for display.
        return await db.StaffLeaves
            .Include(l => l.Staff)
            .Where(l => l.Status == "Pending" && !l.IsDeleted)
            .OrderBy(l => l.StartDate)
            .ToListAsync();
    }

    public async Task<int> GetAnnualLeaveBalanceAsync(int staffId, int year)
    {
        var staff = await GetByIdAsync(staffId);
        // An unknown staff gets a balance of 0 instead of an error.
        if (staff is null) return 0;

        // Years of service are the days since HireDate divided by 365. Entitlement grows with that
        // figure, caps at one year and is truncated to whole days. For example, 180 days gives 26
        // × 0.493 ≈ 12.8, so 12; two years gives 26.
        var yearsOfService = (ClinicClock.Today - staff.HireDate).Days / 365d;
        var totalEntitlement = (int)(ANNUAL_LEAVE_DAYS * Math.Min(yearsOfService, 1d));

        // The year is a Persian one, as for the monthly attendance.
        var (yearStart, _) = GetPersianMonthRange(year, 1);
        // Only approved Annual leaves whose StartDate falls inside that Persian year are counted.
        var (_, yearEnd) = GetPersianMonthRange(year, 12);
        using var db = _dbFactory.CreateDbContext();
        var approvedLeaves = await db.StaffLeaves
            .Where(l => l.StaffId == staffId && l.LeaveType == "Annual" && l.Status == "Approved" &&
                        l.StartDate >= yearStart && l.StartDate <= yearEnd && !l.IsDeleted)
            .ToListAsync();
        // Days are counted inclusively over calendar days, Fridays included. For example, a leave
        // from the 3rd to the 5th uses 3 days.
        var usedDays = approvedLeaves.Sum(l => (l.EndDate - l.StartDate).Days + 1);

        // The result can be negative when approved leave exceeds the entitlement.
        return totalEntitlement - usedDays;
    }

    public async Task<bool> HasLeaveConflictAsync(int staffId, DateTime startDate, DateTime endDate, int? excludeLeaveId = null)
    {
        using var db = _dbFactory.CreateDbContext();
        // Two ranges overlap when each starts on or before the other ends, so ranges that only
        // touch conflict. For example, a leave ending on the 10th blocks one starting on the 10th.
        // excludeLeaveId lets an edit ignore its own request.
        return await db.StaffLeaves.AnyAsync(l =>
            l.StaffId == staffId &&
            !l.IsDeleted &&
            l.Status != "Rejected" &&
            (!excludeLeaveId.HasValue || l.Id != excludeLeaveId.Value) &&
            l.StartDate <= endDate &&
            l.EndDate >= startDate);
    }

    // ───────────── Documents ─────────────

    public async Task<StaffDocument> UploadDocumentAsync(int staffId, string filePath, string fileType, string? description = null)
    {
        // Requires CanAccessStaffDocuments. The staff check then goes through GetByIdAsync, which
        // also applies the personnel-view check.
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessStaffDocuments, "آپلود مدرک پرسنل");
        if (await GetByIdAsync(staffId) is null)
            throw new InvalidOperationException("پرسنل یافت نشد");

        var fileName = Path.GetFileName(filePath);
        var extension = Path.GetExtension(filePath);
        // The stored name is the staff id, an underscore, a new GUID and the original extension,
        // so repeated uploads of one file get distinct paths. The original name survives only in
        // FileName.
        var storedName = $"{staffId}_{Guid.NewGuid()}{extension}";
        var storedPath = Path.Combine(_staffDocumentsRoot, storedName);

        Directory.CreateDirectory(_staffDocumentsRoot);
        // The copy overwrites any existing file at the target and is made before the row is saved.
        // The recorded size is read from the copy.
        File.Copy(filePath, storedPath, true);
        var fileInfo = new FileInfo(storedPath);

        var document = new StaffDocument
        {
            StaffId = staffId,
            FileName = fileName,
            FilePath = storedPath,
            FileType = fileType,
            Description = description,
            FileSizeBytes = fileInfo.Length,
            FileExtension = extension,
            UploadedAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            Version = 1,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now
        };

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.StaffDocuments.Add(document);
            await (_offlineFirst?.QueueOperationOnlyAsync(db, document, OperationType.Create) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return document;
        });
    }

    public async Task<List<StaffDocument>> GetDocumentsAsync(int staffId)
    {
        // Returns the staff's non-deleted documents, newest upload first.
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessStaffDocuments, "مشاهده مدارک پرسنل");
        using var db = _dbFactory.CreateDbContext();
        return await db.StaffDocuments
            .Where(d => d.StaffId == staffId && !d.IsDeleted)
            .OrderByDescending(d => d.UploadedAt)
            .ToListAsync();
    }

    public async Task<bool> DeleteDocumentAsync(int documentId)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessStaffDocuments, "حذف مدرک پرسنل");
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var document = await db.StaffDocuments.FirstOrDefaultAsync(d => d.Id == documentId);
            if (document is null) return false;

            // File removal is best effort: a missing file is skipped and delete errors are
            // swallowed, and the row is soft-deleted either way.
            if (File.Exists(document.FilePath))
            {
                try { File.Delete(document.FilePath); } catch { }
            }

            document.IsDeleted = true;
            document.SyncStatus = SyncStatus.Pending;
            document.UpdatedAt = ClinicClock.Now;
            document.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, document, OperationType.Delete) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<StaffDocument> UpdateDocumentDescriptionAsync(int documentId, string description)
    {
        // Throws when the document is missing or deleted. Otherwise it queues an Update with the
        // new description.
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessStaffDocuments, "ویرایش توضیحات مدرک پرسنل");
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var document = await db.StaffDocuments.FirstOrDefaultAsync(d => d.Id == documentId && !d.IsDeleted);
            if (document is null)
                throw new InvalidOperationException("مدرک یافت نشد");

            document.Description = description;
            document.SyncStatus = SyncStatus.Pending;
            document.UpdatedAt = ClinicClock.Now;
            document.Version++;

            await (_offlineFirst?.QueueOperationOnlyAsync(db, document, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            return document;
        });
    }

    // ───────────── Statistics ─────────────

    public async Task<StaffStatistics> GetStatisticsAsync()
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewPersonnel, "مشاهده آمار پرسنل");
        using var db = _dbFactory.CreateDbContext();

        var allStaff = await db.Staff.Where(s => !s.IsDeleted).ToListAsync();
        // Leave requests are counted in the database, while staff and unpaid slips are loaded in
        // full and aggregated in memory.
        var pendingLeaves = await db.StaffLeaves.CountAsync(l => l.Status == "Pending" && !l.IsDeleted);
        // Unpaid means a Status of exactly Calculated, so Paid and Cancelled slips are left out.
        // The total sums NetSalary over those slips.
        var unpaidSalaries = await db.StaffSalaries.Where(s => s.Status == "Calculated" && !s.IsDeleted).ToListAsync();

        return new StaffStatistics
        {
            TotalCount = allStaff.Count,
            ActiveCount = allStaff.Count(s => s.IsActive),
            InactiveCount = allStaff.Count(s => !s.IsActive),
            SecretaryCount = allStaff.Count(s => s.Role == "Secretary"),
            TechnicalManagerCount = allStaff.Count(s => s.Role == "TechnicalManager"),
            PendingLeaveCount = pendingLeaves,
            UnpaidSalaryCount = unpaidSalaries.Count,
            TotalUnpaidSalary = unpaidSalaries.Sum(s => s.NetSalary)
        };
    }

    // ───────────── Helpers ─────────────

    private static (DateTime Start, DateTime End) GetPersianMonthRange(int year, int month)
    {
        // PersianCalendar converts the Persian year and month into Gregorian DateTime values. An
        // invalid month or year throws from the calendar.
        var calendar = new PersianCalendar();
        var start = calendar.ToDateTime(year, month, 1, 0, 0, 0, 0);
        var daysInMonth = calendar.GetDaysInMonth(year, month);
        // The end is set to 23:59:59 on the last day, so a record dated that day still satisfies
        // Date <= end.
        var end = calendar.ToDateTime(year, month, daysInMonth, 23, 59, 59, 0);
        return (start, end);
    }

    private static int GetWorkingDaysInRange(DateTime startDate, DateTime endDate)
    {
        var count = 0;
        // Steps one day at a time from startDate while not past endDate, counting every day except
        // Friday. For example, a 30-day month with four Fridays gives 26.
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            if (date.DayOfWeek != DayOfWeek.Friday)
                count++;
        }
        return count;
    }
}
