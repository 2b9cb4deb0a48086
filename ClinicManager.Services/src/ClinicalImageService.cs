/*
 * Provides clinical record images either straight from the server API or, for admin users with an
 * outbox, through a local offline store. Every public method first checks the current user's view
 * or edit rights through Guard. Online calls turn local client and session records into server ids
 * through ResolveAsync, which may push the offline queue first. Offline uploads and removals
 * become outbox edits, and ListAsync lays those edits over the fetched or cached list. Outbox
 * writes and the list merge run under the outbox Gate and recheck, through RequireActor, that the
 * same admin is still signed in.
 */
using System.IO;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Services;

/// <summary>ذخیره و دسترسی به تصاویر پرونده.</summary>
public sealed class ClinicalImageService : IClinicalImageService
{
    private readonly IApiClient _api;
    private readonly IOfflineFirstService _offline;
    private readonly IAuthService _auth;
    private readonly IClientService _clients;
    private readonly ISessionService _sessions;
    /// <summary>
    /// Optional; when it is null nothing can be staged, and every offline call fails with the
    /// internet-needed error.
    /// </summary>
    private readonly ClinicalImageOutbox? _outbox;

    public ClinicalImageService(IApiClient api, IOfflineFirstService offline, IAuthService auth,
        IClientService clients, ISessionService sessions, ClinicalImageOutbox? outbox = null)
    {
        _api = api;
        _offline = offline;
        _auth = auth;
        _clients = clients;
        _sessions = sessions;
        _outbox = outbox;
    }

    /// <summary>
    /// Checks view rights, or edit rights when write is true; a missing user is checked as an empty
    /// role string.
    /// </summary>
    private User Guard(bool write = false)
    {
        var user = _auth.GetCurrentUser();
        var role = user?.Role ?? "";
        if (write ? !RoleAccess.CanEditMedicalRecords(role) : !RoleAccess.CanViewMedicalRecords(role))
            throw new InvalidOperationException("شما مجوز این عملیات روی تصاویر پرونده را ندارید.");
        return user!;
    }

    /// <summary>
    /// Staging needs an outbox and an admin with positive Id and ClinicId. A null ClinicId fails
    /// the &gt; 0 test, so code past this check can use ClinicId!.Value.
    /// </summary>
    private bool CanStage(User user) =>
        _outbox is not null && user.ClinicId > 0 && user.Id > 0 && user.IsAdmin;

    private static InvalidOperationException InternetNeeded() =>
        new("برای دریافت تصاویر پرونده اتصال اینترنت لازم است.");

    /// <summary>
    /// The client is reread by LocalId so a stale copy is not used; a record without a LocalId is
    /// taken as given. If the client or session is unsynced, the offline queue is processed once
    /// and the client reread (skipped when pushParents is false). Any unsynced, deleted or id-less
    /// result then throws.
    /// </summary>
    private async Task<(int clientId, int? sessionId)> ResolveAsync(Client original, Session? session, bool pushParents = true)
    {
        Client? current = original.LocalId == Guid.Empty ? original
            : await _clients.GetByLocalIdAsync(original.LocalId);
        if (current is null) throw new InvalidOperationException("رکورد مراجع پیدا نشد؛ پرونده را دوباره باز کنید.");
        if (pushParents &&
            (current.SyncStatus != SyncStatus.Synced ||
             (session is not null && session.SyncStatus != SyncStatus.Synced)))
        {
            await _offline.ProcessQueueAsync();
            current = await (original.LocalId == Guid.Empty
                ? Task.FromResult<Client?>(original)
                : _clients.GetByLocalIdAsync(original.LocalId));
        }
        if (current is null || current.IsDeleted || current.Id <= 0 || current.SyncStatus != SyncStatus.Synced)
            throw new InvalidOperationException(
                "مراجع هنوز همگام نشده است؛ ابتدا خطای همگام‌سازی را رفع کنید.");

        var sessionId = (int?)null;
        if (session is not null)
        {
            // Matches by LocalId when the session has one, else by server Id; SingleOrDefault
            // throws if more than one session matches.
            var serverSession = (await _sessions.GetByClientAsync(current.Id)).SingleOrDefault(s =>
                session.LocalId != Guid.Empty
                    ? s.LocalId == session.LocalId
                    : s.Id == session.Id);
            if (serverSession is null || serverSession.Id <= 0 || serverSession.IsDeleted ||
                serverSession.SyncStatus != SyncStatus.Synced)
                throw new InvalidOperationException(
                    "جلسه هنوز همگام نشده است؛ ابتدا خطای همگام‌سازی را رفع کنید.");
            sessionId = serverSession.Id;
        }
        return (current.Id, sessionId);
    }

    public async Task<List<ClinicalImageItem>> ListAsync(Client client, Session? session = null)
    {
        var user = Guard();
        // Without staging rights, listing works only online and nothing is cached.
        if (!CanStage(user))
        {
            if (!_offline.IsOnline) throw InternetNeeded();
            var online = await ResolveAsync(client, session);
            return await _api.GetClinicalImagesAsync(online.clientId, online.sessionId);
        }

        var store = _outbox!;
        // The gate keeps this merge from interleaving with staged uploads and removals, so the
        // cache and pending edits are read together.
        await store.Gate.WaitAsync();
        try
        {
            List<ClinicalImageItem>? rows;
            if (_offline.IsOnline)
            {
                var ids = await ResolveAsync(client, session);
                rows = await _api.GetClinicalImagesAsync(ids.clientId, ids.sessionId);
                RequireActor(user);
                // Rows are stamped with local ids and the actor so RemoveAsync can later stage a
                // removal for them and refuse rows fetched under another account.
                foreach (var row in rows)
                {
                    row.ClientLocalId = client.LocalId;
                    row.SessionLocalId = session?.LocalId;
                    row.LocalActorId = user.Id;
                    row.LocalClinicId = user.ClinicId;
                }
                await store.SaveListAsync(user, client.LocalId, session?.LocalId, rows);
            }
            else
            {
                // Offline, the last saved list for this client and session is used; null means
                // none was saved.
                rows = await store.ReadListAsync(user, client.LocalId, session?.LocalId);
            }

            // With no session given, pending edits for all of the client's sessions are included.
            var pending = (await store.ReadAsync(user)).Where(edit =>
                edit.Client == client.LocalId &&
                (session is null || edit.Session == session.LocalId)).ToList();
            // A missing cache is accepted only when there are pending edits to show.
            if (rows is null && pending.Count == 0) throw InternetNeeded();
            rows ??= new List<ClinicalImageItem>();
            // A removal drops the server row with the same Id and puts its flagged copy back. Each
            // pending item goes in at index 0, so for edits A then B the list starts B, A, then
            // the server rows.
            foreach (var edit in pending)
            {
                if (edit.IsRemoval) rows.RemoveAll(row => row.Id == edit.Image.Id);
                rows.Insert(0, PendingItem(edit));
            }
            // Rechecked after the awaits, in case the signed-in user changed meanwhile.
            RequireActor(user);
            return rows;
        }
        finally
        {
            store.Gate.Release();
        }
    }

    public async Task<ClinicalImageItem> UploadAsync(
        Client client, string filePath, string title, Session? session = null)
    {
        var user = Guard(true);
        // Online uploads go straight to the server, even for admins with an outbox.
        if (_offline.IsOnline)
        {
            var ids = await ResolveAsync(client, session);
            return await _api.UploadClinicalImageAsync(
                ids.clientId, filePath, title, ids.sessionId);
        }
        if (!CanStage(user)) throw InternetNeeded();

        var store = _outbox!;
        if (client.LocalId == Guid.Empty || client.IsDeleted ||
            (session is not null && (session.IsDeleted || session.LocalId == Guid.Empty ||
                                     session.ClientId != client.Id)))
            throw new InvalidOperationException("پرونده یا جلسه تصویر را دوباره باز کنید.");
        await using var stream = File.OpenRead(filePath);
        var length = stream.Length;
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes; this bound also keeps the int cast
        // below in range.
        if (length is <= 0 or > 10L * 1024 * 1024)
            throw new InvalidOperationException("تصویر باید بین ۱ بایت و ۱۰ مگابایت باشد.");
        if (title.Trim().Length > 200)
            throw new InvalidOperationException("عنوان تصویر نباید بیش از ۲۰۰ نویسه باشد.");
        var bytes = new byte[(int)stream.Length];
        await stream.ReadExactlyAsync(bytes);
        var item = new ClinicalImageItem
        {
            ClientId = client.Id,
            SessionId = session?.Id,
            Title = string.IsNullOrWhiteSpace(title) ? "تصویر یادداشت" : title.Trim(),
            UploadedById = user.Id,
            UploadedByName = user.FullName,
            FileSize = bytes.Length,
            CreatedAt = ClinicClock.Now,
            ClientLocalId = client.LocalId,
            SessionLocalId = session?.LocalId,
            LocalActorId = user.Id,
            LocalClinicId = user.ClinicId
        };
        // The session version is recorded only for a synced session; a session that exists only
        // locally gets null.
        var edit = new ClinicalImageOutbox.Edit(Guid.NewGuid(), user.ClinicId!.Value, user.Id, client.LocalId,
            session?.LocalId, session is { SyncStatus: SyncStatus.Synced } ? session.Version : null,
            item, bytes, ClinicClock.Now, null);
        await store.Gate.WaitAsync();
        try
        {
            RequireActor(user);
            await store.SaveAsync(user, edit);
            return PendingItem(edit);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    /// <summary>
    /// Sets the pending fields on the edit's own Image and returns that same object, so the item
    /// carries the operation id, removal flag and last sync error.
    /// </summary>
    private static ClinicalImageItem PendingItem(ClinicalImageOutbox.Edit edit)
    {
        edit.Image.PendingOperationId = edit.Id;
        edit.Image.PendingRemoval = edit.IsRemoval;
        edit.Image.SyncError = edit.Error;
        return edit.Image;
    }

    private void RequireActor(User actor)
    {
        var current = _auth.GetCurrentUser();
        if (current is null || current.Id != actor.Id || current.ClinicId != actor.ClinicId || !current.IsAdmin)
            throw new UnauthorizedAccessException("این تصویر فقط با حساب مدیریتی ثبت‌کننده همگام می‌شود.");
    }

    /// <summary>
    /// Returns the bytes stored with a pending upload; removal edits carry no bytes, so they also
    /// end in the not-found error.
    /// </summary>
    private async Task<byte[]> PendingBytesAsync(User user, Guid editId)
    {
        if (!CanStage(user)) throw new UnauthorizedAccessException("شما دسترسی مشاهده این تصویر را ندارید.");
        var bytes = (await _outbox!.ReadAsync(user))
            .SingleOrDefault(row => row.Id == editId)?.Bytes;
        if (bytes is null) throw new InvalidOperationException("تصویر در انتظار پیدا نشد؛ فهرست را تازه کنید.");
        return bytes;
    }

    public Task<byte[]> ContentAsync(ClinicalImageItem image)
    {
        var user = Guard();
        // Pending uploads are served from the outbox; a pending removal still refers to a server
        // image and is fetched online.
        if (image.PendingOperationId is { } editId && !image.PendingRemoval)
            return PendingBytesAsync(user, editId);
        if (!_offline.IsOnline) throw InternetNeeded();
        return _api.GetClinicalImageContentAsync(image.ClientId, image.Id);
    }

    public Task<byte[]> ThumbnailAsync(ClinicalImageItem image)
    {
        var user = Guard();
        // No separate local thumbnail is kept, so a pending upload returns its full image bytes.
        if (image.PendingOperationId is { } editId && !image.PendingRemoval)
            return PendingBytesAsync(user, editId);
        if (!_offline.IsOnline) throw InternetNeeded();
        return _api.GetClinicalImageThumbnailAsync(image.ClientId, image.Id);
    }

    public async Task RemoveAsync(ClinicalImageItem image)
    {
        var user = Guard(true);
        if (!user.IsAdmin) throw new UnauthorizedAccessException("حذف تصویر فقط برای مدیریت مجاز است.");
        // The image Version is sent with the removal request.
        if (_offline.IsOnline && image.PendingOperationId is null)
        {
            await _api.RemoveClinicalImageAsync(image.ClientId, image.Id, image.Version);
            return;
        }
        if (!CanStage(user)) throw InternetNeeded();
        // Only rows stamped by ListAsync or UploadAsync for this same admin and clinic can be
        // staged.
        if (image.LocalActorId != user.Id || image.LocalClinicId != user.ClinicId ||
            image.ClientLocalId == Guid.Empty)
            throw new InvalidOperationException(
                "ابتدا فهرست تصاویر همین پرونده را با حساب خود تازه کنید.");
        var store = _outbox!;
        await store.Gate.WaitAsync();
        try
        {
            RequireActor(user);
            // Removing a pending item just discards its outbox edit: a pending upload is never
            // sent, and a pending removal is cancelled.
            if (image.PendingOperationId is { } editId)
            {
                store.Remove(user, editId);
                return;
            }
            if (image.Id <= 0 || image.Version <= 0)
                throw new InvalidOperationException("نسخه تصویر معتبر نیست.");
            // If a removal is already queued for this image, a second request does nothing.
            if ((await store.ReadAsync(user)).Any(x => x.IsRemoval && x.Image.Id == image.Id)) return;
            await store.SaveAsync(user, new ClinicalImageOutbox.Edit(
                Guid.NewGuid(), user.ClinicId!.Value, user.Id,
                image.ClientLocalId, image.SessionLocalId, null, image, null, ClinicClock.Now, null));
        }
        finally
        {
            store.Gate.Release();
        }
    }
}
