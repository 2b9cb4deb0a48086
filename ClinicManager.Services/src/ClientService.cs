/*
 * Manages client records, using the local database as the main read source and an offline-first
 * service for writes. Each read opens its own short-lived context from the factory. Single-record
 * lookups try the local table first and, when online, may ask the API instead; a client fetched by
 * id is cached locally through the write gate. Writes validate and normalize the client, set sync
 * fields, hand rows to the offline-first service to save and queue, and publish a data-changed
 * event. Deletion is soft and also cancels the client's open appointments and sessions in the same
 * queued batch.
 */
using ClinicManager.Api;
using ClinicManager.Core.Events;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Validation;
using ClinicManager.Data;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Time;

namespace ClinicManager.Services;

/// <summary>
/// سرویس مدیریت مراجعین
/// Client Management Service
/// </summary>
public class ClientService : IClientService
{
    private readonly IApiClient _apiClient;
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IDbWriteGate _writeGate;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger<ClientService> _logger;
    private readonly ISmsService _smsService;
    private readonly ICurrentUserContext _currentUser;

    public ClientService(
        IApiClient apiClient,
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        IDbWriteGate writeGate,
        IEventAggregator? eventAggregator = null,
        ILogger<ClientService>? logger = null,
        ISmsService? smsService = null,
        ICurrentUserContext? currentUser = null)
    {
        _apiClient = apiClient;
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
        // The event aggregator, logger and SMS service may be null here; their uses below go
        // through ?. or an explicit null check. The current-user context is passed straight to
        // RoleGuard.Require without such a check.
        _eventAggregator = eventAggregator!;
        _logger = logger!;
        _smsService = smsService!;
        _currentUser = currentUser!;
    }

    #region Read Operations

    /// <summary>
    /// Reads only the local table. Paging is applied after newest-first ordering, so skip 100 with
    /// limit 100 returns the 101st to 200th newest live clients.
    /// </summary>
    public async Task<List<Client>> GetAllAsync(int skip = 0, int limit = 100)
    {
        // پایگاه محلی همیشه منبع خواندن است.
        using var db = _dbFactory.CreateDbContext();
        return await db.Clients
            .Where(c => !c.IsDeleted)
            .OrderByDescending(c => c.CreatedAt)
            .Skip(skip)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<List<Client>> SearchAsync(string query, int limit = 50)
    {
        // عبارت جستجو و نام‌ها به یک شکل استاندارد می‌شوند (ارقام لاتین، حروف فارسی، بدون فاصله).
        query = ClinicManager.Core.Helpers.InputParsing.ToLatinDigits(query ?? string.Empty)
            .ToLowerInvariant()
            .Replace("ي", "ی").Replace("ك", "ک")
            .Replace(" ", "").Replace("\u200c", "").Replace("\t", "")
            .Trim();

        using var db = _dbFactory.CreateDbContext();
        // The name side runs first plus last name, with no separator, through the same
        // replacements. A query spanning both names therefore still matches. Phone, national id
        // and file number are only lowercased, not stripped, before the substring test.
        return await db.Clients
            .Where(c => !c.IsDeleted &&
                (((c.FirstName ?? "") + (c.LastName ?? ""))
                    .ToLower()
                    .Replace("ي", "ی").Replace("ك", "ک")
                    .Replace(" ", "").Replace("\u200c", "").Replace("\t", "")
                    .Contains(query) ||
                 c.Phone.ToLower().Contains(query) ||
                 (c.NationalId != null && c.NationalId.ToLower().Contains(query)) ||
                 c.FileNumber.ToLower().Contains(query)))
            .OrderByDescending(c => c.CreatedAt)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// A soft-deleted local row counts as missing, so the server is asked in that case too. The
    /// method returns null when offline, when the server has no match, or when the API call throws
    /// (the error is logged).
    /// </summary>
    public async Task<Client?> GetByIdAsync(int id)
    {
        // پایگاه محلی اول، سپس سرور.
        using (var db = _dbFactory.CreateDbContext())
        {
            var local = await db.Clients.FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);
            if (local != null)
                return local;
        }

        try
        {
            if (_offlineFirst.IsOnline)
            {
                var server = await _apiClient.GetClientAsync(id);
                if (server != null)
                {
                    // The server row is written locally before it is returned, so later local
                    // reads of this id find it.
                    await CacheClientAsync(server);
                    return server;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        return null;
    }

    /// <summary>
    /// An empty Guid returns null without touching the database. The row is read without tracking
    /// because the context is disposed on return.
    /// </summary>
    public async Task<Client?> GetByLocalIdAsync(Guid localId)
    {
        // کلید پایدار هر مراجع که در حالت آفلاین هم وجود دارد.
        if (localId == Guid.Empty)
            return null;

        using var db = _dbFactory.CreateDbContext();
        return await db.Clients.AsNoTracking()
            .FirstOrDefaultAsync(c => c.LocalId == localId && !c.IsDeleted);
    }

    /// <summary>
    /// همهٔ پرونده‌های زندهٔ با همین تلفن (اصلی یا دوم) — نه فقط نخستین.
    /// </summary>
    public async Task<List<Client>> GetAllByPhoneAsync(string phone)
    {
        // Both stored columns are compared against the normalized key, not the raw input. A blank
        // key yields an empty list instead of matching every client whose phone field is empty.
        // Results are sorted by Id so their order is stable.
        var key = PersonIdentity.PhoneKey(phone);
        if (string.IsNullOrEmpty(key))
            return new List<Client>();

        using var db = _dbFactory.CreateDbContext();
        return await db.Clients.AsNoTracking()
            .Where(c => !c.IsDeleted && (c.Phone == key || c.PhoneSecondary == key))
            .OrderBy(c => c.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Unlike GetAllByPhoneAsync, this compares the raw input to the main Phone column only, with
    /// exact equality.
    /// </summary>
    public async Task<Client?> GetByPhoneAsync(string phone)
    {
        using (var db = _dbFactory.CreateDbContext())
        {
            var local = await db.Clients.FirstOrDefaultAsync(c => c.Phone == phone && !c.IsDeleted);
            if (local != null)
                return local;
        }

        try
        {
            // When online, this reuses SearchAsync with limit 1 and keeps that single newest hit
            // only if its Phone equals the input exactly. Otherwise the result is null.
            if (_offlineFirst.IsOnline)
                return (await SearchAsync(phone, limit: 1)).FirstOrDefault(c => c.Phone == phone);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        return null;
    }

    public async Task<Client?> GetByFileNumberAsync(string fileNumber)
    {
        using (var db = _dbFactory.CreateDbContext())
        {
            var local = await db.Clients.FirstOrDefaultAsync(c => c.FileNumber == fileNumber && !c.IsDeleted);
            if (local != null)
                return local;
        }

        try
        {
            // When online, the API result is returned as is and not cached, unlike GetByIdAsync.
            if (_offlineFirst.IsOnline)
                return await _apiClient.GetClientByFileNumberAsync(fileNumber);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        return null;
    }

    #endregion

    #region Write Operations

    public async Task<Client> CreateAsync(Client client)
    {
        // Validation runs first and also normalizes name and phone in place. An ArgumentException
        // here means nothing is saved or queued.
        ValidateClient(client);

        // A fresh LocalId is assigned on every create, replacing any value the caller set. Version
        // starts at 1.
        client.LocalId = Guid.NewGuid();
        client.SyncStatus = SyncStatus.Pending;
        client.CreatedAt = ClinicClock.Now;
        client.UpdatedAt = ClinicClock.Now;
        client.Version = 1;

        // محاسبه شماره پرونده محلی
        // ⚠️ توجه: شماره پرونده نهایی از سرور دریافت می‌شود
        // اگر در حالت آفلاین باشیم، شماره پرونده محلی موقت است
        if (string.IsNullOrWhiteSpace(client.FileNumber))
        {
            // Runs only when the caller left the file number blank. A caller-supplied number is
            // kept.
            client.FileNumber = await GenerateLocalFileNumberAsync();
        }

        // **استفاده از الگوی مرکزی Offline-First**.
        var saved = await _offlineFirst.SaveAndQueueAsync(client, OperationType.Create, false);

        // تلاش برای همگام‌سازی فوری در پس‌زمینه (fire and forget).
        _offlineFirst.NudgePush("ثبت مراجع");

        // انتشار رویداد تغییر داده
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Client, DataChangeType.Created, saved.Id));

        // ارسال خودکار پیامک خوشامدگویی (بدون مسدود کردن کاربر)
        if (_smsService != null && _offlineFirst.IsOnline && !string.IsNullOrWhiteSpace(saved.Phone))
        {
            // The welcome SMS runs detached only when an SMS service exists, the app is online and
            // the saved phone is not blank. Its failure is logged and never reaches the caller or
            // undoes the save.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _smsService.SendWelcomeAsync(saved.Id);
                }
                catch (Exception sms_ex)
                {
                    _logger?.LogWarning(sms_ex, "Welcome SMS failed for client #{Id}", saved.Id);
                }
            });
        }

        return saved;
    }

    public async Task<Client> UpdateAsync(Client client)
    {
        ValidateClient(client);

        // شناسه محلی و نسخه ردیف موجود حفظ می‌شود تا همان ردیف به‌روزرسانی شود.
        using (var db = _dbFactory.CreateDbContext())
        {
            // The row is matched by Id first, then by LocalId. If neither matches, the caller's
            // LocalId and Version are left as given.
            var existing = await db.Clients.FirstOrDefaultAsync(c => c.Id == client.Id)
                           ?? await db.Clients.FirstOrDefaultAsync(c => c.LocalId == client.LocalId);
            if (existing != null)
            {
                // Copying LocalId and Version from the stored row means stale values from the
                // caller are replaced before queuing.
                client.LocalId = existing.LocalId;
                client.Version = existing.Version;
            }
        }

        // ذخیره محلی + ثبت در صف همگام‌سازی
        var saved = await _offlineFirst.SaveAndQueueAsync(client, OperationType.Update);

        // The push is nudged only when online, while CreateAsync nudges regardless.
        if (_offlineFirst.IsOnline)
            _offlineFirst.NudgePush("ثبت یا ویرایش مراجع");

        // انتشار رویداد تغییر داده
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Client, DataChangeType.Updated, saved.Id));

        return saved;
    }

    /// <summary>
    /// The role check runs before any database read.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        // بررسی مجوز نقش کاربر برای حذف مراجع
        ClinicManager.Core.Models.RoleGuard.Require(
            _currentUser, r => ClinicManager.Core.Models.RoleAccess.CanDeleteClient(r), "حذف مراجع");

        // حذف منطقی: علامت حذف روی رکورد + افزودن به صف همگام‌سازی.
        Client? client;
        using (var db = _dbFactory.CreateDbContext())
        {
            // Deleted rows are not filtered out here, so deleting an already deleted client queues
            // it again and still returns true. Only a missing id returns false.
            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == id);
        }
        if (client == null) return false;

        // نوبت‌ها و جلسات باز این مراجع لغو می‌شوند تا همراه حذف مراجع در صف قرار گیرند
        List<Appointment> pendingAppts;
        List<Session> openSessions;
        using (var db = _dbFactory.CreateDbContext())
        {
            // An appointment or session counts as open when it is not deleted and its status is
            // neither "completed" nor "cancelled".
            pendingAppts = await db.Appointments.Where(a =>
                a.ClientId == id && !a.IsDeleted && a.Status != "completed" && a.Status != "cancelled").ToListAsync();
            openSessions = await db.Sessions.Where(sess =>
                sess.ClientId == id && !sess.IsDeleted && sess.Status != "completed" && sess.Status != "cancelled").ToListAsync();
        }

        // همه عملیات حذف با هم در صف همگام‌سازی ثبت می‌شوند
        var toQueue = new List<SyncWrite>();
        // Open items are set to "cancelled" and queued as Delete operations. Their IsDeleted flag
        // is not set here. Two open appointments and one open session give a batch of four writes,
        // with the client last.
        foreach (var a in pendingAppts)
        {
            a.Status = "cancelled";
            a.UpdatedAt = ClinicClock.Now;
            toQueue.Add(new SyncWrite(a, OperationType.Delete));
        }
        foreach (var s in openSessions)
        {
            s.Status = "cancelled";
            s.UpdatedAt = ClinicClock.Now;
            toQueue.Add(new SyncWrite(s, OperationType.Delete));
        }

        // The client is both soft-deleted and deactivated, so it drops out of the deleted-filtered
        // reads and the active count.
        client.IsDeleted = true;
        client.UpdatedAt = ClinicClock.Now;
        client.IsActive = false;
        toQueue.Add(new SyncWrite(client, OperationType.Delete));

        _logger?.LogInformation(
            "Client soft deleted: Id={ClientId}, Name={Name}, Phone={Phone}, DeletedAt={DeletedAt} (+{Appts} open appointment(s), {Sessions} open session(s))",
            id, client.FullName, client.Phone, client.UpdatedAt,
            pendingAppts.Count, openSessions.Count);

        // These entities came from contexts that are already disposed, so all changes reach the
        // database only through this batch call.
        await _offlineFirst.SaveAndQueueBatchAsync(toQueue, true);

        if (_offlineFirst.IsOnline)
        {
            // When online, the server delete is also started directly by server id without
            // awaiting it, alongside the queued delete.
            BackgroundSync.FireAndForget(() => _apiClient.DeleteClientAsync(id), _logger, "حذف مراجع");
        }

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Client, DataChangeType.Deleted, id));

        return true;
    }

    #endregion

    #region Business-Specific Operations

    /// <summary>
    /// When online, the API list is returned. Any API exception falls through to the local
    /// computation below.
    /// </summary>
    public async Task<List<Client>> GetByTherapistAsync(int therapistId)
    {
        try
        {
            if (_offlineFirst.IsOnline)
                return await _apiClient.GetClientsByTherapistAsync(therapistId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        // بازگشت به داده محلی — ترکیب نشست + نوبت + فیلد خود مراجع.
        using var db = _dbFactory.CreateDbContext();

        var clientIdsFromSessions = await db.Sessions
            .Where(s => s.TherapistId == therapistId && !s.IsDeleted)
            .Select(s => s.ClientId)
            .Distinct()
            .ToListAsync();

        var clientIdsFromAppts = await db.Appointments
            .Where(a => a.TherapistId == therapistId && !a.IsDeleted)
            .Select(a => a.ClientId)
            .Distinct()
            .ToListAsync();

        // Client ids from sessions and appointments are merged without duplicates. Sessions {3,5}
        // and appointments {5,8} give {3,5,8}. Clients whose own TherapistId matches are added in
        // the query below.
        var relatedClientIds = clientIdsFromSessions.Concat(clientIdsFromAppts).Distinct().ToList();

        return await db.Clients
            .Where(c => !c.IsDeleted && (relatedClientIds.Contains(c.Id) || c.TherapistId == therapistId))
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// The online branch uses the same API call as GetByTherapistAsync. The local fallback matches
    /// only the client's own TherapistId, without the session and appointment ids.
    /// </summary>
    public async Task<List<Client>> GetByUserIdAsync(int userId)
    {
        try
        {
            if (_offlineFirst.IsOnline)
                return await _apiClient.GetClientsByTherapistAsync(userId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        // بازگشت به پایگاه محلی
        using var db = _dbFactory.CreateDbContext();
        return await db.Clients
            .Where(c => c.TherapistId == userId && !c.IsDeleted)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync();
    }

    #endregion

    #region Statistics

    public async Task<int> GetCountAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Soft-deleted clients are excluded from the total.
        return await db.Clients.CountAsync(c => !c.IsDeleted);
    }

    public async Task<int> GetActiveCountAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Counts clients that are both not deleted and flagged active.
        return await db.Clients.CountAsync(c => !c.IsDeleted && c.IsActive);
    }

    /// <summary>
    /// When online, the server stats are returned directly. The local figures are used only when
    /// offline or after a failed API call.
    /// </summary>
    public async Task<ClientStats> GetStatsAsync(int clientId)
    {
        // در محاسبه محلی، جلسات و پرداخت‌های حذف نرم‌شده در نظر گرفته نمی‌شوند.
        try
        {
            if (_offlineFirst.IsOnline)
                return await _apiClient.GetClientStatsAsync(clientId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        using var db = _dbFactory.CreateDbContext();

        var totalSessions = await db.Sessions.CountAsync(s => s.ClientId == clientId && !s.IsDeleted);
        // Settled rows are loaded into memory first, because SettledAmount is applied per row as a
        // method during the sum. Empty sets sum to 0.
        var paymentsRows = await PaymentSettlement.OnlySettled(
                db.Payments.Where(p => p.ClientId == clientId && !p.IsDeleted))
            .ToListAsync();
        var totalPayments = paymentsRows.Sum(PaymentSettlement.SettledAmount);

        var pendingPayments = await db.Payments
            .Where(p => p.ClientId == clientId && !p.IsDeleted && p.Status == "pending")
            .ToListAsync();
        // Pending totals use FinalAmount of payments whose status is exactly "pending", separately
        // from the settled total.
        var pendingSum = pendingPayments.Sum(p => p.FinalAmount);

        // Casting to DateTime? makes LastVisit null, not a default date, when the client has no
        // live sessions.
        var lastVisit = await db.Sessions
            .Where(s => s.ClientId == clientId && !s.IsDeleted)
            .OrderByDescending(s => s.SessionDate)
            .Select(s => (DateTime?)s.SessionDate)
            .FirstOrDefaultAsync();

        return new ClientStats
        {
            TotalSessions = totalSessions,
            TotalPayments = totalPayments,
            PendingPayments = pendingSum,
            LastVisit = lastVisit
        };
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// ذخیره مراجع واکشی شده از سرور در پایگاه محلی
    /// </summary>
    /// <remarks>
    /// ردیف محلی همگام‌شده با پاسخ سرور به‌روز می‌شود؛ ردیف همگام‌نشده بدون تغییر
    /// می‌ماند تا صف همگام‌سازی تصمیم خودش را بگیرد.
    /// </remarks>
    private async Task CacheClientAsync(Client client)
    {
        // The read and write run inside the write gate's RunAsync on their own context. The three
        // branches decide whether the server row is inserted, merged, or ignored.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var local = await db.Clients.FirstOrDefaultAsync(c => c.Id == client.Id);
            if (local == null)
            {
                // A new row gets a fresh LocalId only if the server copy carries none, so an
                // existing non-empty id is kept.
                if (client.LocalId == Guid.Empty)
                    client.LocalId = Guid.NewGuid();
                client.SyncStatus = SyncStatus.Synced;
                client.LastSyncedAt = ClinicClock.Now;
                db.Clients.Add(client);
            }
            else if (local.SyncStatus == SyncStatus.Synced)
            {
                // update local to match server, preserving LocalId
                var localId = local.LocalId;
                // SetValues copies every matching scalar from the server copy, LocalId included.
                // The saved LocalId is written back right after, so the row keeps its identity.
                db.Entry(local).CurrentValues.SetValues(client);
                local.LocalId = localId;
                local.SyncStatus = SyncStatus.Synced;
                local.LastSyncedAt = ClinicClock.Now;
            }
            // else: local has unsynced changes — don't overwrite them
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// اعمال نتیجه ثبت موفق در سرور روی ردیف محلی؛ شماره پرونده نهایی سرور
    /// جایگزین شماره موقت محلی می‌شود.
    /// </summary>
    public static void ApplyServerCreateResult(Client local, Client server)
    {
        // The server's Id replaces the local one. A blank server file number leaves the temporary
        // local number in place.
        local.Id = server.Id;
        if (!string.IsNullOrWhiteSpace(server.FileNumber))
            local.FileNumber = server.FileNumber;
        local.SyncStatus = SyncStatus.Synced;
        local.LastSyncedAt = ClinicClock.Now;
    }

    private async Task<string> GenerateLocalFileNumberAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        // Opens its own context just for computing the next local file number.
        return await ClientFileNumbers.NextLocalAsync(db);
    }

    private void ValidateClient(Client client)
    {
        var errors = new List<string>();

        // Names are trimmed before any check. This change to the caller's object stays even if
        // validation then throws.
        NormalizeClientName(client);

        var phoneResult = ClinicManager.Core.Validation.CommonValidators.ValidateIranPhone(client.Phone, "Phone");
        if (!phoneResult.IsSuccess)
        {
            errors.AddRange(phoneResult.Errors.Select(e => e.Message));
        }
        else
        {
            // The phone is rewritten to its normalized form only after it passes validation. An
            // invalid phone is left as entered.
            client.Phone = ClinicManager.Core.Validation.CommonValidators.NormalizePhone(client.Phone);
        }

        // کد ملی اختیاری است اما در صورت وارد شدن باید معتبر باشد.
        if (!string.IsNullOrWhiteSpace(client.NationalId))
        {
            // National id, email and birth date are optional. Each is checked only when present,
            // so blank or missing values add no error.
            var nationalResult = ClinicManager.Core.Validation.CommonValidators.ValidateNationalCode(client.NationalId, "NationalCode", false);
            if (!nationalResult.IsSuccess)
            {
                errors.AddRange(nationalResult.Errors.Select(e => e.Message));
            }
        }

        if (!string.IsNullOrWhiteSpace(client.Email))
        {
            var emailResult = ClinicManager.Core.Validation.CommonValidators.ValidateEmail(client.Email, "Email", false);
            if (!emailResult.IsSuccess)
            {
                errors.AddRange(emailResult.Errors.Select(e => e.Message));
            }
        }

        if (client.BirthDate.HasValue)
        {
            var dobResult = ClinicManager.Core.Validation.CommonValidators.ValidateBirthDate(client.BirthDate, "BirthDate", false);
            if (!dobResult.IsSuccess)
            {
                errors.AddRange(dobResult.Errors.Select(e => e.Message));
            }
        }

        if (errors.Count > 0)
        {
            // All errors are gathered first and thrown together as one exception with one message
            // per line. A bad phone plus a bad email gives two lines.
            throw new ArgumentException(string.Join("\n", errors));
        }
    }

    /// <summary>
    /// Trims the client's name in place; a client with no name at all gets a
    /// placeholder first name instead of being rejected.
    /// </summary>
    private static void NormalizeClientName(Client client)
    {
        // Trimming happens before the blank test, so whitespace-only names count as empty. Null
        // first and "  A " last become "" and "A".
        var first = client.FirstName?.Trim() ?? string.Empty;
        var last = client.LastName?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(first) && string.IsNullOrEmpty(last))
        {
            // Both parts are blank here, so the first name becomes the placeholder and the last
            // name is cleared.
            client.FirstName = "بدون نام";
            client.LastName = string.Empty;
        }
        else
        {
            client.FirstName = first;
            client.LastName = last;
        }
    }

    #endregion
}
