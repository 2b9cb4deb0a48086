/*
 * Manages clinic login accounts (User rows) offline-first: each write is committed to the local
 * database inside the shared write gate, then pushed to the API when online, and queued for later
 * sync when the push fails or the service is offline. Reads prefer the API when online, caching
 * each fetched row locally, and fall back to the local database on any exception. Create, update,
 * delete and password reset require the CanManageUsers role through RoleGuard, while self-service
 * password change requires the current password instead. Therapist and staff profiles are mirrored
 * into login accounts, either in a context the caller supplies and saves or in an own context
 * under the gate, and a startup pass re-derives staff login roles. Create, update and delete
 * publish a DataChangedEvent once the local change is saved, whether or not the server was
 * reached.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// Holds no database state between calls: every method opens its own short-lived context from the
/// factory and disposes it before returning.
/// </summary>
public class UserService : IUserService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IApiClient _apiClient;
    /// <summary>
    /// Reports online status, remaps local ids to server ids and records queued operations. Most
    /// call sites reach it through null-conditional access, so a null value there reads as offline
    /// and queues nothing.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// Serializes local writes: every SaveChanges in this class runs inside a RunAsync delegate,
    /// except in the Sync* methods when the caller passes its own context, in which case the caller
    /// saves.
    /// </summary>
    private readonly ClinicManager.Core.Interfaces.IDbWriteGate _writeGate;
    /// <summary>
    /// Optional; when it is null, no change notifications are published.
    /// </summary>
    private readonly ClinicManager.Core.Interfaces.IEventAggregator? _eventAggregator;
    private readonly ILogger<UserService>? _logger;
    /// <summary>
    /// Supplies the active clinic id and the caller's id for clinic filtering, role guards and
    /// tagging new accounts. When it or its Current is null, GetAllAsync returns an empty list and
    /// new profile logins get a null ClinicId.
    /// </summary>
    private readonly ClinicManager.Core.Interfaces.ICurrentUserContext? _currentUser;

    public UserService(IDbContextFactory<ClinicDbContext> dbFactory, IApiClient apiClient,
        IOfflineFirstService offlineFirst, ClinicManager.Core.Interfaces.IDbWriteGate writeGate,
        ClinicManager.Core.Interfaces.IEventAggregator? eventAggregator = null,
        ILogger<UserService>? logger = null,
        ClinicManager.Core.Interfaces.ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
        _eventAggregator = eventAggregator;
        _logger = logger;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Online, the API list is filtered by role and clinic, each row is cached one at a time, and
    /// the list is returned in API order. Offline, or on any API or caching exception, non-deleted
    /// local rows for the same clinic are returned sorted by first name and then last name.
    /// </summary>
    public async Task<List<User>> GetAllAsync()
    {
        // TAG:cb (multi-clinic): clinic-scoped LOCAL staff/therapist login accounts.
        // The clinic boundary is enforced here, which owns this management view.
        // Filtering by the active clinic shows each clinic only its own
        // staff/therapist accounts.
        var clinicId = _currentUser?.Current?.ClinicId;
        // With no active clinic there is no boundary to apply, so an empty list is returned
        // instead of accounts from every clinic.
        if (clinicId is null)
        {
            return new List<User>();
        }

        try
        {
            // Comparing to true also treats a null _offlineFirst as offline.
            if (_offlineFirst?.IsOnline == true)
            {
                var users = await _apiClient.GetUsersAsync();
                // Filter out secretary users (Admin)
                // Role filtering here is intentional UI policy (never surface Admin rows).
                var filtered = users
                    .Where(u => u.Role != "Admin")
                    .Where(u => u.ClinicId == clinicId) // TAG:cb — clinic isolation
                    .ToList();

                // Cache locally
                foreach (var user in filtered)
                {
                    // Each row is written in its own gate call. If one fails part-way, the rows
                    // already cached stay cached and control drops to the local fallback, which
                    // then reads that partly refreshed cache.
                    await CacheUserAsync(user);
                }
                return filtered;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get users from API, falling back to local cache");
        }

        // Fallback to local cache — same story, no admin rows, clinic only.
        using var db = _dbFactory.CreateDbContext();
        // Unlike the online branch, this branch also drops soft-deleted rows and sorts the result.
        return await db.Users
            .Where(u => u.Role != "Admin" && !u.IsDeleted && u.ClinicId == clinicId) // TAG:cb
            .OrderBy(u => u.FirstName)
            .ThenBy(u => u.LastName)
            .ToListAsync();
    }

    /// <summary>
    /// A non-null API result is cached and returned as is. A null API result or any exception falls
    /// through to the local row, which is returned only when it is not soft-deleted.
    /// </summary>
    public async Task<User?> GetByIdAsync(int id)
    {
        try
        {
            if (_offlineFirst?.IsOnline == true)
            {
                var user = await _apiClient.GetUserByIdAsync(id);
                if (user != null)
                {
                    await CacheUserAsync(user);
                    return user;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get user from API, falling back to local cache");
        }

        using var db = _dbFactory.CreateDbContext();
        return await db.Users.FirstOrDefaultAsync(u => u.Id == id && !u.IsDeleted);
    }

    /// <summary>
    /// The API receives the username as typed. Only the local fallback uses the normalized form,
    /// which it compares with the lowercased stored username.
    /// </summary>
    public async Task<User?> GetByUsernameAsync(string username)
    {
        // Computed before the try so the local fallback can use it whichever way the online branch
        // ends.
        var norm = ClinicManager.Core.Security.UsernameNormalizer.Normalize(username);
        try
        {
            if (_offlineFirst?.IsOnline == true)
            {
                var user = await _apiClient.GetUserByUsernameAsync(username);
                if (user != null)
                {
                    await CacheUserAsync(user);
                    return user;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get user from API, falling back to local cache");
        }

        using var db = _dbFactory.CreateDbContext();
        // Normalize both sides (digit-invariant, case-insensitive): a Persian-typing Admin's lookup
        // of a reception user's Latin-digit username must match too.
        return await db.Users.FirstOrDefaultAsync(u => u.Username.ToLower() == norm && !u.IsDeleted);
    }

    /// <summary>
    /// Steps in order: role guard, username normalization and field stamping, the duplicate check
    /// and insert, then the API create with id remap, or else a queued Create. The published event
    /// and the return value carry user.Id, which is the server id after a successful push and
    /// otherwise whatever Id the local save left on the instance.
    /// </summary>
    public async Task<User> CreateAsync(User user, string password)
    {
        // Users may be managed by an Admin or a Clinic Manager. Without this
        // guard a Reception/Doctor/Therapist caller could mint users of any
        // role, including Admin.
        ClinicManager.Core.Models.RoleGuard.Require(
            _currentUser,
            ClinicManager.Core.Models.RoleAccess.CanManageUsers,
            "ایجاد کاربر");

        // Always normalize the username at save so the stored form is the canonical one and every lookup
        // path agrees regardless of the typed form.
        user.Username = ClinicManager.Core.Security.UsernameNormalizer.Normalize(user.Username);
        // Only the hash is stored on the row. The plain password stays in the parameter so it can
        // be sent to the API below.
        user.PasswordHash = HashPassword(password);
        user.CreatedAt = ClinicManager.Core.Time.ClinicClock.Now;
        user.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
        user.LocalId = Guid.NewGuid(); // Generate LocalId for new records
        user.SyncStatus = SyncStatus.Pending;
        user.Version = 1;

        // The duplicate check and the insert run in one critical section of the write gate.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // Soft-deleted rows are ignored, so a deleted account's username can be taken by a new
            // account.
            if (await db.Users.FirstOrDefaultAsync(u => u.Username.ToLower() == user.Username && !u.IsDeleted) != null)
            {
                // Throwing here happens before Add, so nothing is saved or queued and no event is
                // published.
                throw new InvalidOperationException("نام کاربری قبلاً استفاده شده است");
            }

            db.Users.Add(user);
            await db.SaveChangesAsync();
        });

        var synced = false;
        if (_offlineFirst?.IsOnline == true)
        {
            try
            {
                // Sends the plain password along with the row. The returned user supplies the
                // server id used for the remap.
                var createdUser = await _apiClient.CreateUserAsync(user, password);

                var localId = user.LocalId;
                var serverId = createdUser.Id;
                
                // Remap LocalId to ServerId and mark the local row synced
                // in a fresh context through the write gate.
                await _writeGate.RunAsync(async () =>
                {
                    using var db = _dbFactory.CreateDbContext();
                    await _offlineFirst.RemapLocalIdAsync(db, localId, "User", serverId);
                    // The row is found again by LocalId because RemapLocalIdAsync has just moved
                    // it from its local id to the server id.
                    var entity = await db.Users.FirstOrDefaultAsync(u => u.LocalId == localId);
                    if (entity != null)
                    {
                        entity.SyncStatus = SyncStatus.Synced;
                        entity.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
                        await db.SaveChangesAsync();
                    }
                });
                
                // The in-memory instance is brought in line with the saved row, so the caller and
                // the published event see the server id and the Synced status.
                user.Id = serverId;
                user.SyncStatus = SyncStatus.Synced;
                user.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;

                // Set only when the API call, the remap and the local save all succeed; an
                // exception at any of these steps leaves it false, and the Create is queued below.
                synced = true;
            }
            catch (Exception ex)
            {
                // Failed to sync immediately, will be queued below
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        if (!synced)
        {
            // Queues a Create in a fresh context; the row itself is already saved with Pending
            // status.
            await QueueUserOperationAsync(user, OperationType.Create);
        }

        // Notify all in-process subscribers (every open page) that a
        // user was created.
        _eventAggregator?.Publish(new ClinicManager.Core.Events.DataChangedEvent(
            ClinicManager.Core.Events.DataEntityType.User,
            ClinicManager.Core.Events.DataChangeType.Created,
            user.Id));

        return user;
    }

    /// <summary>
    /// Copies the editable fields of the given user onto the stored row, bumps Version and marks it
    /// Pending, then pushes or queues in the same way as CreateAsync. It returns the stored row
    /// loaded inside the gate call, not the argument.
    /// </summary>
    public async Task<User> UpdateAsync(User user)
    {
        // Same admin-or-Clinic-Manager policy as CreateAsync/DeleteAsync; otherwise
        // another role could overwrite an Admin record (e.g. self-promote).
        ClinicManager.Core.Models.RoleGuard.Require(
            _currentUser,
            ClinicManager.Core.Models.RoleAccess.CanManageUsers,
            "ویرایش کاربر");

        // Normalized before the gate so that the duplicate test and the license-owner comparison
        // both work on the canonical form.
        user.Username = UsernameNormalizer.Normalize(user.Username);

        // Die DB-schreibenden Schritte durch den Write-Gate schicken.
        var updated = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Users.FirstOrDefaultAsync(u => u.Id == user.Id);
            // A missing row throws before any field is written, so nothing is saved, pushed or
            // queued.
            if (existing == null)
            {
                throw new InvalidOperationException("کاربر یافت نشد");
            }

            // If username is changed, check for duplicates; the same login keeps its stored form
            if (UsernameNormalizer.Normalize(existing.Username) != user.Username)
            {
                // Excludes the row being edited and soft-deleted rows from the duplicate search.
                if (await db.Users.FirstOrDefaultAsync(u => u.Username.ToLower() == user.Username && u.Id != user.Id && !u.IsDeleted) != null)
                {
                    throw new InvalidOperationException("نام کاربری قبلاً استفاده شده است");
                }
            }
            else
            {
                // When the normalized forms match, the stored spelling is copied back. This keeps
                // user.Username equal to existing.Username in the license-owner check below, even
                // if the stored form was never normalized.
                user.Username = existing.Username;
            }

            // The license owner's login identity is bound to the licence:
            // its username, role, mobile and profile link must stay unchanged,
            // and it must stay active and able to log in.
            if (existing.IsLicenseOwner)
            {
                // All six conditions must hold. Changing the username, role, mobile or profile
                // link, or clearing IsActive or CanLogin, rejects the whole update before any
                // field is copied.
                var keepsLicenseIdentity =
                    user.Username == existing.Username
                    && user.Role == existing.Role
                    && user.Mobile == existing.Mobile
                    && user.RefId == existing.RefId
                    && user.IsActive
                    && user.CanLogin;
                if (!keepsLicenseIdentity)
                {
                    throw new InvalidOperationException(
                        "هویت حساب مالک لایسنس از مدیریت افراد قابل تغییر نیست.");
                }
            }

            // Map updatable fields
            existing.Username = user.Username;
            // Together with Username above, these are the only fields taken from the argument; its
            // ClinicId, AllowedSections, IsLicenseOwner, password fields and sync metadata are
            // ignored.
            existing.FirstName = user.FirstName;
            existing.LastName = user.LastName;
            existing.Mobile = user.Mobile;
            existing.Email = user.Email;
            existing.Role = user.Role;
            existing.RefId = user.RefId;
            existing.IsActive = user.IsActive;
            existing.CanLogin = user.CanLogin;

            // Update tracking fields
            existing.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            // Version goes up by one for each local edit to the row.
            existing.Version++;

            await db.SaveChangesAsync();
            return existing;
        });

        var synced = false;
        if (_offlineFirst?.IsOnline == true)
        {
            try
            {
                // Sends the saved row, so the server receives the normalized username and the
                // bumped Version.
                await _apiClient.UpdateUserAsync(updated);

                // Mark the local row synced, found by its id.
                var existingId = updated.Id;
                await _writeGate.RunAsync(async () =>
                {
                    using var saveDb = _dbFactory.CreateDbContext();
                    var entity = await saveDb.Users.FirstOrDefaultAsync(u => u.Id == existingId);
                    if (entity != null)
                    {
                        entity.SyncStatus = SyncStatus.Synced;
                        entity.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
                        await saveDb.SaveChangesAsync();
                    }
                });

                // The returned instance mirrors the status just saved in the second gate call.
                updated.SyncStatus = SyncStatus.Synced;
                updated.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;

                synced = true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        if (!synced)
        {
            // Queues the row as saved in the first gate call, still marked Pending.
            await QueueUserOperationAsync(updated, OperationType.Update);
        }

        // Notify subscribers that a user was updated.
        _eventAggregator?.Publish(new ClinicManager.Core.Events.DataChangedEvent(
            ClinicManager.Core.Events.DataEntityType.User,
            ClinicManager.Core.Events.DataChangeType.Updated,
            updated.Id));

        return updated;
    }

    /// <summary>
    /// Reads only the local database. It returns false for an empty password, a missing or
    /// soft-deleted user, or a user with no stored hash; otherwise it returns
    /// PasswordHasher.Verify's result.
    /// </summary>
    public async Task<bool> VerifyCurrentPasswordAsync(int userId, string currentPassword)
    {
        if (string.IsNullOrEmpty(currentPassword)) return false;

        using var db = _dbFactory.CreateDbContext();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId && !u.IsDeleted);
        if (user == null || string.IsNullOrEmpty(user.PasswordHash)) return false;

        return ClinicManager.Core.Security.PasswordHasher.Verify(currentPassword, user.PasswordHash);
    }

    public async Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword)
    {
        // Self-service: proves knowledge of the CURRENT password. No manager
        // role needed — but deliberately NO manager bypass either.
        if (!await VerifyCurrentPasswordAsync(userId, currentPassword))
        {
            _logger?.LogWarning("Self-service password change refused for {UserId}: wrong current password", userId);
            return false;
        }

        // Self-service is ONLY for the account signed in at this workstation.
        var caller = _currentUser?.Current;
        // Only a known caller signed in as a different account is refused. With no current user,
        // the verified password alone authorizes the change.
        if (caller is not null && caller.Id != userId)
        {
            throw new InvalidOperationException(
                "تغییر رمز خودسرویس فقط برای کاربر واردشده مجاز است؛ برای کاربر دیگر از " +
                "ResetPasswordAsync (ریست مدیریتی) استفاده کنید.");
        }

        // Writes the new hash locally and clears MustChangePassword. A null result means the row
        // vanished or was soft-deleted after verification, and it is reported as false.
        var updated = await ApplyPasswordLocallyAsync(userId, newPassword);

        if (updated == null)
            return false;

        var synced = false;
        if (_offlineFirst?.IsOnline == true)
        {
            try
            {
                // The server call sends the plain current and new passwords for the signed-in
                // account. A false result or an exception leaves the change saved locally and
                // queued below.
                if (await _apiClient.ChangeOwnPasswordAsync(currentPassword, newPassword))
                {
                    await MarkUserSyncedAsync(userId);
                    synced = true;
                }
                else
                {
                    _logger?.LogWarning("auth/change-password rejected the change for user {UserId}; queueing for sync", userId);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        if (!synced)
        {
            // The queued Update carries the row as saved, including the new hash.
            await QueueUserOperationAsync(updated, OperationType.Update);
        }

        // True once the local change is saved, whether or not the server accepted it.
        return true;
    }

    /// <summary>
    /// Same local-then-push shape as ChangePasswordAsync, but gated by role instead of the current
    /// password, and pushed through the reset endpoint with the target account's id.
    /// </summary>
    public async Task<bool> ResetPasswordAsync(int userId, string newPassword)
    {
        // Reset needs no current password, so it must be gated to managers; 
        // otherwise a non-manager could set any account's password to a known
        // value and take it over. ChangePasswordAsync stays un-gated — every
        // logged-in user is allowed to change their OWN password.
        ClinicManager.Core.Models.RoleGuard.Require(
            _currentUser,
            ClinicManager.Core.Models.RoleAccess.CanManageUsers,
            "بازنشانی رمز عبور");

        var updated = await ApplyPasswordLocallyAsync(userId, newPassword);

        if (updated == null)
            return false;

        var synced = false;
        if (_offlineFirst?.IsOnline == true)
        {
            try
            {
                if (await _apiClient.ResetUserPasswordAsync(userId, newPassword))
                {
                    await MarkUserSyncedAsync(userId);
                    synced = true;
                }
                else
                {
                    _logger?.LogWarning("users/{UserId}/reset-password rejected the reset; queueing for sync", userId);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        if (!synced)
        {
            await QueueUserOperationAsync(updated, OperationType.Update);
        }

        // True once the local change is saved; a rejected or failed push only leads to queueing.
        return true;
    }

    /// <summary>
    /// Shared by both password paths. Inside one gate call it hashes the new password, clears
    /// MustChangePassword, stamps UpdatedAt, marks the row Pending and bumps Version. It returns
    /// the saved row, or null when no non-deleted row has the id.
    /// </summary>
    private async Task<User?> ApplyPasswordLocallyAsync(int userId, string newPassword)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId && !u.IsDeleted);

            if (user == null)
                return null;

            user.PasswordHash = HashPassword(newPassword);
            // Clearing the flag here means any change or manager reset ends a pending first-login
            // rotation.
            user.MustChangePassword = false;
            user.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
            user.SyncStatus = SyncStatus.Pending;
            user.Version++;

            await db.SaveChangesAsync();
            return user;
        });
    }

    /// <summary>
    /// Marks the row Synced in its own gate call after the API accepted a password change. A
    /// missing row is skipped without error.
    /// </summary>
    private async Task MarkUserSyncedAsync(int userId)
    {
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var entity = await db.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (entity != null)
            {
                entity.SyncStatus = SyncStatus.Synced;
                entity.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
                await db.SaveChangesAsync();
            }
        });
    }

    /// <summary>
    /// Soft delete: sets IsDeleted on the local row and bumps Version, then calls the API delete,
    /// marking the row Synced on success and queueing a Delete otherwise. It returns false only
    /// when no row has the id; the lookup does not filter on IsDeleted.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        // Deleting a user is an admin-or-Clinic-Manager job; without this guard a
        // lower role could delete any account, including the Admin itself.
        ClinicManager.Core.Models.RoleGuard.Require(
            _currentUser,
            ClinicManager.Core.Models.RoleAccess.CanManageUsers,
            "حذف کاربر");

        // DB-Schreiben durch den Write-Gate schicken.
        var deleted = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);

            if (user == null)
                return null;

            // The row stays in the table. The local reads in this class filter it out through
            // IsDeleted.
            user.IsDeleted = true;
            user.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
            user.SyncStatus = SyncStatus.Pending;
            user.Version++;

            await db.SaveChangesAsync();
            return user;
        });

        if (deleted == null)
            return false;

        var synced = false;
        if (_offlineFirst?.IsOnline == true)
        {
            try
            {
                await _apiClient.DeleteUserAsync(id);
                // Mark as synced after successful API call
                await _writeGate.RunAsync(async () =>
                {
                    using var syncDb = _dbFactory.CreateDbContext();
                    var entity = await syncDb.Users.FirstOrDefaultAsync(u => u.Id == id);
                    if (entity != null)
                    {
                        entity.SyncStatus = SyncStatus.Synced;
                        entity.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
                        await syncDb.SaveChangesAsync();
                    }
                });
                synced = true;
            }
            catch (Exception ex)
            {
                // Failed to sync immediately, will be queued below
                _logger?.LogWarning(ex, "Immediate sync failed, operation queued for later");
            }
        }

        if (!synced)
        {
            // Queues the soft-deleted row itself, so the Delete operation carries its final
            // Pending state.
            await QueueUserOperationAsync(deleted, OperationType.Delete);
        }

        // Notify subscribers that a user was deleted (soft-delete).
        _eventAggregator?.Publish(new ClinicManager.Core.Events.DataChangedEvent(
            ClinicManager.Core.Events.DataEntityType.User,
            ClinicManager.Core.Events.DataChangeType.Deleted,
            id));

        // The event is published and true returned once the local soft delete is saved, whether or
        // not the server was reached.
        return true;
    }

    /// <summary>
    /// Login check against the local database only. The normalized username must match the
    /// lowercased username of a non-deleted, active row, and then the stored hash must verify the
    /// password.
    /// </summary>
    public async Task<bool> ValidatePasswordAsync(string username, string password)
    {
        var norm = ClinicManager.Core.Security.UsernameNormalizer.Normalize(username);
        using var db = _dbFactory.CreateDbContext();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username.ToLower() == norm && !u.IsDeleted && u.IsActive);
        if (user == null)
            return false;

        return ClinicManager.Core.Security.PasswordHasher.Verify(password, user.PasswordHash);
    }

    /// <summary>
    /// Every hash this class computes comes from here; profile-supplied hashes are copied as they
    /// are instead.
    /// </summary>
    public string HashPassword(string password)
    {
        return ClinicManager.Core.Security.PasswordHasher.Hash(password);
    }

    // ------------------------------------------------------------------
    // Therapist / staff user-account sync
    // ------------------------------------------------------------------

    public async Task SyncTherapistUserAsync(Therapist therapist, Microsoft.EntityFrameworkCore.DbContext? db = null, string? plainPassword = null)
    {
        // A therapist without a username gets no login account at all.
        if (string.IsNullOrEmpty(therapist.Username)) return;
        // With a caller's context, the core runs in it directly: no server read, no gate call and
        // no save, so the caller must save that context.
        if (db != null)
        {
            await SyncTherapistUserCoreAsync((ClinicDbContext)db, therapist, plainPassword);
            return;
        }

        User? canonical = null;
        // The server copy is fetched only for a therapist already synced, with a linked UserId,
        // while online. It lets the core adopt a login the server already created. A failed fetch
        // leaves canonical null, and the normal create-or-update path runs.
        if (therapist.SyncStatus == SyncStatus.Synced && therapist.UserId > 0 && _offlineFirst.IsOnline)
        {
            try
            {
                canonical = await _apiClient.GetUserByIdAsync(therapist.UserId.Value);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not read the already-created therapist login; retaining offline queue fallback");
            }
        }

        // The API read is finished before the gate is entered, so the gate is held only for the
        // local work and the save.
        await _writeGate.RunAsync(async () =>
        {
            using var ownDb = _dbFactory.CreateDbContext();
            await SyncTherapistUserCoreAsync(ownDb, therapist, plainPassword, canonical);
            await ownDb.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Creates or updates the therapist's login account in <paramref name="db"/>; the
    /// license owner's account is only checked, never rewritten.
    /// </summary>
    private async System.Threading.Tasks.Task SyncTherapistUserCoreAsync(ClinicDbContext db, Therapist therapist, string? plainPassword, User? canonical = null)
    {
        // A local owner row counts only if it is bound to this therapist by both RefId and the
        // therapist's UserId. SingleOrDefault throws if more than one row matches.
        var existing = await db.Users.SingleOrDefaultAsync(u =>
            u.IsLicenseOwner && u.RefId == therapist.Id && u.Id == therapist.UserId);
        // With no local owner row, the server copy is taken as the owner only if it is flagged as
        // owner, has the same id and profile link, holds a manager role, and has a username equal
        // to the therapist's mobile once both are normalized.
        if (existing is null && canonical is { IsLicenseOwner: true }
            && canonical.Id == therapist.UserId
            && canonical.RefId == therapist.Id
            && RoleAccess.IsManagerRole(canonical.Role)
            && UsernameNormalizer.Normalize(canonical.Username)
                == UsernameNormalizer.Normalize(therapist.Mobile))
        {
            // The server copy is attached only when no local row holds that id, so the context
            // never tracks two rows with one key. Either way, the check below runs against it.
            if (await db.Users.SingleOrDefaultAsync(u => u.Id == canonical.Id) is null)
            {
                db.Users.Add(canonical);
            }

            existing = canonical;
        }

        if (existing is not null)
        {
            // Owner accounts are never rewritten here. The therapist's mobile must still normalize
            // to the owner's username, otherwise the whole sync fails; on a match nothing is
            // changed or queued.
            if (UsernameNormalizer.Normalize(therapist.Mobile)
                != UsernameNormalizer.Normalize(existing.Username))
            {
                throw new InvalidOperationException(
                    "شماره درمانگر مالک باید همان شماره لایسنس باشد.");
            }
            return;
        }

        var norm = ClinicManager.Core.Security.UsernameNormalizer.Normalize(therapist.Username);
        // Tag a newly created therapist login with the ACTIVE workstation's
        // clinic, so GetAllAsync (clinic-filtered) can show this clinic's
        // therapists.
        var workstationClinicId = _currentUser?.Current?.ClinicId;
        // ResolveAsync yields the existing login to reuse for this profile, or null when a new one
        // must be created. It is given the username, mobile, profile id, the allowed roles, the
        // role to create, the clinic and the caller's id.
        var user = await ProfileLoginGuard.ResolveAsync(
            db, therapist.Username, therapist.Mobile, therapist.Id,
            new[] { "Therapist" }, "Therapist",
            workstationClinicId, _currentUser?.Current?.Id);

        // License-issued default password must be rotated on first login (both new and adopted rows).
        var mustChange = plainPassword != null
            ? ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPassword(plainPassword)
            : ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPasswordHash(therapist.PasswordHash);

        if (user is null)
        {
            // A server copy qualifies only if it is the same Therapist login for this profile,
            // belongs to the workstation's clinic (any clinic when none is active), and has the
            // same normalized username.
            var canonicalMatches = canonical is not null
                && canonical.Id == therapist.UserId
                && RoleAccess.NormalizeRole(canonical.Role) == "Therapist"
                && canonical.RefId == therapist.Id
                && (workstationClinicId is null || canonical.ClinicId == workstationClinicId)
                && UsernameNormalizer.Normalize(canonical.Username) == norm;
            // A fetched copy that does not match is an error rather than being ignored, so no
            // second login is created beside the server's one.
            if (canonical is not null && !canonicalMatches)
            {
                throw new InvalidOperationException(
                    "حساب ورود دریافت\u200Cشده با درمانگر و کلینیک فعلی مطابقت ندارد؛ " +
                    "همگام\u200Cسازی حساب انجام نشد.");
            }

            // Adoption also needs that no local row holds that id yet; if one does, the login is
            // built as a fresh row queued as a Create.
            var adoptSameLogin = canonicalMatches
                && !await db.Users.AnyAsync(u => u.Id == canonical!.Id);

            var u = new User
            {
                Username = norm,
                FirstName = therapist.FirstName,
                LastName = therapist.LastName,
                Mobile = therapist.Mobile,
                Email = therapist.Email,
                Role = "Therapist", RefId = therapist.Id,
                ClinicId = workstationClinicId,
                IsActive = therapist.IsActive, CanLogin = therapist.CanLogin,
                MustChangePassword = mustChange,
                PasswordHash = plainPassword != null ? HashPassword(plainPassword) : therapist.PasswordHash ?? string.Empty,
                CreatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                Version = 1
            };
            // Adopting reuses the server's id, its LocalId when not empty, and its Version, and
            // stamps LastSyncedAt. The row is then queued as an Update of the server record
            // instead of a second Create, while SyncStatus stays Pending.
            if (adoptSameLogin)
            {
                u.Id = canonical!.Id;
                u.LocalId = canonical.LocalId != Guid.Empty ? canonical.LocalId : u.LocalId;
                u.Version = canonical.Version;
                u.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
            }
            db.Users.Add(u);
            // The operation is queued in the same context, so it is saved together with the row by
            // whoever saves that context. With a null _offlineFirst nothing is queued.
            await (_offlineFirst?.QueueOperationOnlyAsync(db, u,
                adoptSameLogin ? OperationType.Update : OperationType.Create) ?? Task.CompletedTask);
        }
        else
        {
            // Reused login: profile fields overwrite the account, the role is forced to Therapist,
            // and the username is set to the normalized therapist username.
            user.Username = norm;
            user.FirstName = therapist.FirstName; user.LastName = therapist.LastName;
            user.Mobile = therapist.Mobile; user.Email = therapist.Email;
            user.Role = "Therapist"; user.RefId = therapist.Id;
            // ClinicId only moves to the workstation's clinic; with no active clinic the stored
            // value is kept rather than cleared.
            if (workstationClinicId is not null)
            {
                user.ClinicId = workstationClinicId;
            }
            user.IsActive = therapist.IsActive; user.CanLogin = therapist.CanLogin;
            // An explicit password wins. Otherwise a non-empty profile hash replaces the account's
            // hash, and an empty one leaves the hash as it is.
            if (plainPassword != null)
                user.PasswordHash = HashPassword(plainPassword);
            else if (!string.IsNullOrEmpty(therapist.PasswordHash))
                user.PasswordHash = therapist.PasswordHash;
            // The flag is rewritten only when a password was given or the hash in play is a
            // default one, so a reused login keeps a pending rotation when neither applies.
            if (plainPassword != null || mustChange)
                user.MustChangePassword = mustChange;
            user.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
            user.SyncStatus = SyncStatus.Pending;
            user.Version++;
            await (_offlineFirst?.QueueOperationOnlyAsync(db, user, OperationType.Update) ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Same entry shape as the therapist variant, without a server read or license-owner handling.
    /// The parameter order differs: plainPassword comes before db.
    /// </summary>
    public async Task SyncStaffUserAsync(Staff staff, string? plainPassword = null, Microsoft.EntityFrameworkCore.DbContext? db = null)
    {
        if (string.IsNullOrEmpty(staff.Username)) return;
        if (db != null)
        {
            await SyncStaffUserCoreAsync((ClinicDbContext)db, staff, plainPassword);
            return;
        }

        await _writeGate.RunAsync(async () =>
        {
            using var ownDb = _dbFactory.CreateDbContext();
            await SyncStaffUserCoreAsync(ownDb, staff, plainPassword);
            await ownDb.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Creates or updates the staff member's login in db without saving it. The login role is
    /// derived from the staff role, and AllowedSections is kept only when that role is Custom.
    /// </summary>
    private async Task SyncStaffUserCoreAsync(ClinicDbContext db, Staff staff, string? plainPassword)
    {
        var norm = ClinicManager.Core.Security.UsernameNormalizer.Normalize(staff.Username);
        // The derived role decides both the account's Role and whether AllowedSections applies.
        var accessRole = ClinicManager.Core.Enums.ClinicOptions.ToLoginAccessRole(staff.Role);

        // TAG:cb (multi-clinic): a staff member belongs to the CURRENT workstation's clinic, never
        // Staff.ClinicId.
        var clinicId = _currentUser?.Current?.ClinicId;

        // Same guard as for therapists, except that any of the staff login roles may be reused,
        // and the derived role is the one used when creating.
        var user = await ProfileLoginGuard.ResolveAsync(
            db, staff.Username, staff.Mobile, staff.Id,
            ClinicManager.Core.Enums.ClinicOptions.StaffLoginAccessRoles, accessRole,
            clinicId, _currentUser?.Current?.Id);
        if (user is null)
        {
            user = new User
            {
                Username = norm,
                FirstName = staff.FirstName,
                LastName = staff.LastName,
                Mobile = staff.Mobile,
                Email = staff.Email,
                Role = accessRole,
                AllowedSections = accessRole == "Custom"
                    ? staff.AllowedSections
                    : null, // only meaningful for Custom
                RefId = staff.Id,
                ClinicId = clinicId,
                IsActive = staff.IsActive,
                CanLogin = staff.CanLogin,
                // A default password issued by the registration wizard must be rotated on first
                // login; otherwise the account sits on a guessable default password.
                MustChangePassword = plainPassword != null
                    ? ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPassword(plainPassword)
                    : ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPasswordHash(staff.PasswordHash),
                PasswordHash = plainPassword != null ? HashPassword(plainPassword) : staff.PasswordHash ?? string.Empty,
                CreatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                LocalId = Guid.NewGuid(), SyncStatus = SyncStatus.Pending, Version = 1
            };
            // Added and queued as a Create in the caller's context, so both are saved together
            // with it.
            db.Users.Add(user);
            await (_offlineFirst?.QueueOperationOnlyAsync(db, user, OperationType.Create) ?? Task.CompletedTask);
        }
        else
        {
            user.Username = norm;
            user.FirstName = staff.FirstName; user.LastName = staff.LastName;
            user.Mobile = staff.Mobile; user.Email = staff.Email;
            user.Role = accessRole;
            // Non-Custom roles get a null section list, so switching away from Custom drops the
            // old sections.
            user.AllowedSections = accessRole == "Custom"
                ? staff.AllowedSections
                : null;
            user.RefId = staff.Id;
            if (clinicId is not null)
            {
                user.ClinicId = clinicId;
            }
            // Clearing IsDeleted brings back a soft-deleted login that is reused for this profile.
            user.IsActive = staff.IsActive; user.CanLogin = staff.CanLogin; user.IsDeleted = false;
            // No explicit password: KEEP the existing hash (never blank a working login now);
            // only fill it from the staff row when the account has none.
            if (plainPassword != null)
            {
                // An explicit password sets the rotation flag to whether that password is a
                // default one. Without a password, the flag is left as it was.
                user.PasswordHash = HashPassword(plainPassword);
                user.MustChangePassword = ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPassword(plainPassword);
            }
            else if (string.IsNullOrEmpty(user.PasswordHash) && !string.IsNullOrEmpty(staff.PasswordHash))
            {
                user.PasswordHash = staff.PasswordHash;
            }
            user.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
            user.SyncStatus = SyncStatus.Pending;
            user.Version++;
            await (_offlineFirst?.QueueOperationOnlyAsync(db, user, OperationType.Update) ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Re-derives each staff member's login-account <c>Role</c> (and, for Custom,
    /// <c>AllowedSections</c>) from the staff row's role for THIS workstation's DB.
    /// Safe to run every startup: when nothing is misaligned no account is written
    /// and the change count is 0.
    /// </summary>
    /// <returns>The number of staff login accounts whose Role was corrected.</returns>
    public async Task<int> RealignStaffLoginRolesAsync()
    {
        // The scan, every correction and the single save all run inside one gate call.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();

            // Only non-deleted staff rows are read, projected to the three fields the comparison
            // needs.
            var staffRoles = await db.Staff
                .Where(s => !s.IsDeleted)
                .Select(s => new { s.Id, s.Role, s.AllowedSections })
                .ToListAsync();

            if (staffRoles.Count == 0)
            {
                return 0;
            }

            var corrected = 0;
            foreach (var s in staffRoles)
            {
                var accessRole = ClinicManager.Core.Enums.ClinicOptions.ToLoginAccessRole(s.Role);
                // For example, a role that maps to Custom carries the staff row's sections, and
                // any other mapped role carries null, which then clears sections left from an
                // earlier Custom role.
                var sections = accessRole == "Custom" ? s.AllowedSections : null;

                // Only the staff member's own login (RefId = staff id) that carries a staff access role.
                var account = await db.Users
                    .FirstOrDefaultAsync(u => u.RefId == s.Id
                        && ClinicManager.Core.Enums.ClinicOptions.StaffLoginAccessRoles.Contains(u.Role));

                // Staff without a login holding a staff login role are skipped, as are accounts
                // whose role and sections already match.
                if (account is null || (account.Role == accessRole && account.AllowedSections == sections))
                {
                    continue;
                }

                account.Role = accessRole;
                account.AllowedSections = sections;
                account.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
                account.SyncStatus = SyncStatus.Pending;
                account.Version++;
                await (_offlineFirst?.QueueOperationOnlyAsync(db, account, OperationType.Update) ?? Task.CompletedTask);
                corrected++;
            }

            // Saving only when something changed keeps a no-op run from writing. The queued
            // operations sit in the same context, so they are saved together with the corrected
            // rows.
            if (corrected > 0)
            {
                await db.SaveChangesAsync();
            }

            // For example, with three staff rows of which one account carries a stale role, this
            // returns 1.
            return corrected;
        });
    }

    // ------------------------------------------------------------------

    private async Task QueueUserOperationAsync(User entity, OperationType operationType)
    {
        // With no offline service there is nothing to queue. Otherwise the operation is recorded
        // and saved in its own context and gate call, separate from the save of the row.
        if (_offlineFirst == null)
            return;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            await _offlineFirst.QueueOperationOnlyAsync(db, entity, operationType);
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Upserts a server-fetched user by Id. A new row is added as given, and an existing row gets
    /// its identity, role, status and license-owner fields overwritten and is marked Synced.
    /// </summary>
    private async Task CacheUserAsync(User user)
    {
        // Caching a server-fetched user into the local DB is a write — through the gate so
        // it never interleaves with another in-flight write on the shared SQLite connection.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Users.FirstOrDefaultAsync(u => u.Id == user.Id);

            if (existing == null)
            {
                // The server instance itself is added, so its own SyncStatus, ClinicId,
                // PasswordHash and Version are what gets stored.
                db.Users.Add(user);
            }
            else
            {
                // Unified mapping
                existing.Username = user.Username;
                // ClinicId, PasswordHash, AllowedSections, MustChangePassword, Version and
                // UpdatedAt are not copied onto an existing row, so the local values of those
                // fields remain.
                existing.FirstName = user.FirstName;
                existing.LastName = user.LastName;
                existing.Mobile = user.Mobile;
                existing.Email = user.Email;
                existing.Role = user.Role;
                existing.RefId = user.RefId;
                // Carry the license-owner flag too: the cached row
                // must know which account is bound to the licence.
                existing.IsLicenseOwner = user.IsLicenseOwner;
                existing.IsActive = user.IsActive;
                existing.CanLogin = user.CanLogin;
                // Copying IsDeleted lets a server-side delete hide the row from local reads.
                existing.IsDeleted = user.IsDeleted;
                // Marked Synced with a fresh LastSyncedAt because the copied fields now mirror the
                // server.
                existing.SyncStatus = SyncStatus.Synced;
                existing.LastSyncedAt = ClinicManager.Core.Time.ClinicClock.Now;
            }

            await db.SaveChangesAsync();
        });
    }
}
