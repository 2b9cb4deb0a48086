/*
 * Manages clinic letters and their templates, attachments, saved recipients and per-letter
 * history, opening a fresh EF Core context for every call. Every write runs inside
 * IDbWriteGate.RunAsync, so one write block runs at a time. Each write sets the timestamps, marks
 * the row SyncStatus.Pending and bumps Version, and hands the row to the offline-first queue on
 * the same context before SaveChangesAsync. Letter transitions (submit, approve, reject, send,
 * deliver, archive) each add a LetterHistory row in a second save and publish a DataChangedEvent.
 * Reads use only the local database, except GetAllLettersAsync, which first merges a server fetch
 * when online. Letter numbers come from the server when possible, otherwise from a local counter
 * per type and Jalali year.
 */
using System.Globalization;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Core.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public class LetterService : ILetterService
{
    /// <summary>
    /// A new context is created per method, or per gate block, and disposed at its end, so entities
    /// returned to callers are detached from any context.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// All writes in this class, including the cache merge in GetAllLettersAsync and the local
    /// number counter, pass through this gate. Reads open their own context outside it.
    /// </summary>
    private readonly IDbWriteGate _writeGate;
    private readonly IEventAggregator? _eventAggregator;
    /// <summary>
    /// The API client is used only when _offlineFirst is also present and reports IsOnline. If
    /// either is null, letters are read only from the local database and numbers come only from the
    /// local counter.
    /// </summary>
    private readonly ClinicManager.Api.IApiClient? _apiClient;
    /// <summary>
    /// When null, writes still stamp SyncStatus.Pending and bump Version, but no sync operation is
    /// queued for them.
    /// </summary>
    private readonly IOfflineFirstService? _offlineFirst;
    private readonly ILogger<LetterService>? _logger;
    private readonly ICurrentUserContext? _currentUser;

    /// <summary>
    /// These prefixes start locally generated letter numbers. A LetterType with no entry here gets
    /// the fallback prefix in GenerateLocalLetterNumberAsync.
    /// </summary>
    private static readonly Dictionary<LetterType, string> LetterPrefixes = new()
    {
        { LetterType.Referral, "ارج" },
        { LetterType.Certificate, "گو" },
        { LetterType.Report, "گز" },
        { LetterType.Legal, "حق" },
        { LetterType.Insurance, "بیم" },
        { LetterType.Educational, "آم" },
        { LetterType.Internal, "دا" }
    };

    /// <summary>
    /// Only the context factory and the write gate are required. Every other dependency may be
    /// null, and each call site checks for it before use.
    /// </summary>
    public LetterService(IDbContextFactory<ClinicDbContext> dbFactory, IDbWriteGate writeGate,
        ClinicManager.Api.IApiClient? apiClient = null, IOfflineFirstService? offlineFirst = null,
        IEventAggregator? eventAggregator = null,
        ILogger<LetterService>? logger = null,
        ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _eventAggregator = eventAggregator;
        _logger = logger;
        _currentUser = currentUser;
    }

    // ==================== LETTERS ====================

    public async Task<List<Letter>> GetAllLettersAsync()
    {
        // آفلاین‌فرست: نتیجهٔ سرور به کش محلی همگام‌سازی می‌شود؛ ناموفق/آفلاین → خواندن کش محلی.
        try
        {
            // `IsOnline == true` treats a null _offlineFirst as offline, so the server is never
            // contacted without the sync service.
            if (_apiClient != null && _offlineFirst?.IsOnline == true)
            {
                // Any exception from the fetch or from the cache merge below is caught and logged.
                // The method then still returns the local rows.
                var apiLetters = await _apiClient.GetLettersApiAsync();
                await _writeGate.RunAsync(async () =>
                {
                    using var db = _dbFactory.CreateDbContext();
                    foreach (var l in apiLetters)
                        await CacheLetterLocallyAsync(db, l);
                    // A single save covers the whole batch. If a lookup inside the loop throws,
                    // none of the fetched letters are stored.
                    await db.SaveChangesAsync();
                });
            }
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "API letters fetch failed, using local data"); }

        // The read uses its own context after the gate block has finished, so it sees the letters
        // just merged. Soft-deleted letters are excluded and the newest come first.
        using var readDb = _dbFactory.CreateDbContext();
        return await readDb.Letters
            .Include(l => l.Client)
            .Include(l => l.Therapist)
            .Where(l => !l.IsDeleted)
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Adds server letters that are unknown locally, refreshes a few display fields on local copies
    /// already Synced, and leaves rows with any other SyncStatus untouched. The caller saves.
    /// </summary>
    private async Task CacheLetterLocallyAsync(ClinicDbContext db, Letter l)
    {
        // As the sync pull matches: by LocalId first, then by Id. A local letter not yet synced is
        // left to the sync queue, so a server letter sharing its Id never overwrites it.
        var existing = await db.Letters.FirstOrDefaultAsync(x => x.LocalId == l.LocalId)
                       ?? await db.Letters.FirstOrDefaultAsync(x => x.Id == l.Id);
        // Not found by either key: the server copy is stored as already synced, so it is not
        // queued back to the server.
        if (existing == null)
        {
            // A server letter that arrives with an empty LocalId gets a fresh one here.
            l.LocalId = l.LocalId == Guid.Empty ? Guid.NewGuid() : l.LocalId;
            l.SyncStatus = SyncStatus.Synced;
            l.LastSyncedAt = ClinicClock.Now;
            db.Letters.Add(l);
        }
        else if (existing.SyncStatus == SyncStatus.Synced)
        {
            // فقط فیلدهای نمایش از سرور؛ حساس‌ترین فیلدها (نگارش متن، مسیر) محلی حفظ می‌شوند.
            existing.Title = l.Title;
            existing.Status = l.Status;
            existing.LetterNumber = l.LetterNumber;
            existing.RecipientName = l.RecipientName;
            // UpdatedAt is taken from the server copy, not from ClinicClock. Fields not listed
            // here, such as Body, keep their local values.
            existing.UpdatedAt = l.UpdatedAt;
        }
    }

    /// <summary>
    /// A blank or whitespace query falls back to GetAllLettersAsync, which may call the server. Any
    /// other query searches only local rows.
    /// </summary>
    public async Task<List<Letter>> SearchLettersAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return await GetAllLettersAsync();

        // The query is lowercased once. Title, recipient name, organization and tags are
        // lowercased before comparison, while LetterNumber is compared as stored. For example,
        // "ref" matches a title "Referral Note".
        query = query.ToLower();
        using var db = _dbFactory.CreateDbContext();
        return await db.Letters
            .Include(l => l.Client).Include(l => l.Therapist)
            .Where(l => !l.IsDeleted &&
                (l.Title.ToLower().Contains(query) ||
                 (l.LetterNumber != null && l.LetterNumber.Contains(query)) ||
                 (l.RecipientName != null && l.RecipientName.ToLower().Contains(query)) ||
                 (l.RecipientOrganization != null && l.RecipientOrganization.ToLower().Contains(query)) ||
                 (l.Tags != null && l.Tags.ToLower().Contains(query))))
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Local rows only, with no server refresh. Soft-deleted letters are skipped and the newest
    /// come first.
    /// </summary>
    public async Task<List<Letter>> GetLettersByStatusAsync(LetterStatus status)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Letters
            .Include(l => l.Client).Include(l => l.Therapist)
            .Where(l => !l.IsDeleted && l.Status == status)
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Same filtering and order as GetLettersByStatusAsync, keyed by LetterType.
    /// </summary>
    public async Task<List<Letter>> GetLettersByTypeAsync(LetterType type)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Letters
            .Include(l => l.Client).Include(l => l.Therapist)
            .Where(l => !l.IsDeleted && l.LetterType == type)
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when the id is missing or the letter is soft-deleted. The five navigations are
    /// loaded for display.
    /// </summary>
    public async Task<Letter?> GetLetterByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Letters
            .Include(l => l.Client)
            .Include(l => l.Therapist)
            .Include(l => l.Template)
            .Include(l => l.ApprovedBy)
            .Include(l => l.AuthorUser)
            .FirstOrDefaultAsync(l => l.Id == id && !l.IsDeleted);
    }

    /// <summary>
    /// Adds the parent letter, the non-deleted attachments and the history (newest first) through
    /// filtered includes, on top of what GetLetterByIdAsync loads.
    /// </summary>
    public async Task<Letter?> GetLetterWithDetailsAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Letters
            .Include(l => l.Client)
            .Include(l => l.Therapist)
            .Include(l => l.Template)
            .Include(l => l.ApprovedBy)
            .Include(l => l.AuthorUser)
            .Include(l => l.ParentLetter)
            .Include(l => l.Attachments.Where(a => !a.IsDeleted))
            .Include(l => l.History.OrderByDescending(h => h.CreatedAt))
            .FirstOrDefaultAsync(l => l.Id == id && !l.IsDeleted);
    }

    /// <summary>
    /// Validation runs before the gate, so an invalid letter never reaches the database. Status,
    /// Version and LocalId sent by the caller are overwritten. The same instance is saved and
    /// returned, and its Id is filled in by the save.
    /// </summary>
    public async Task<Letter> CreateLetterAsync(Letter letter)
    {
        ValidateLetter(letter);

        letter.CreatedAt = ClinicClock.Now;
        letter.UpdatedAt = ClinicClock.Now;
        letter.LocalId = Guid.NewGuid();
        letter.Status = LetterStatus.Draft;
        letter.SyncStatus = SyncStatus.Pending;
        letter.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.Letters.Add(letter);

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Create);

            // letter.Id is known only after this first save, so the history row is added and saved
            // in a second call. If that second save throws, the letter is already stored without
            // its creation entry.
            await db.SaveChangesAsync();
            await AddHistoryAsync(db, letter.Id, "ایجاد", null, "نامه ایجاد شد.", null, LetterStatus.Draft);
            await db.SaveChangesAsync();
        });

        // The event is published after the gate has been released. Update publishes from inside
        // the gate.
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Created, letter.Id));

        return letter;
    }

    /// <summary>
    /// Only letters in Draft or Rejected may be edited, and the state is checked against the stored
    /// row inside the gate. Any other status throws ArgumentException.
    /// </summary>
    public async Task<Letter> UpdateLetterAsync(Letter letter)
    {
        ValidateLetter(letter);

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Letters.FindAsync(letter.Id);
            if (existing == null) throw new ArgumentException("نامه یافت نشد.");

            // فقط نامه‌های پیش‌نویس یا رد شده قابل ویرایش هستند
            if (existing.Status != LetterStatus.Draft && existing.Status != LetterStatus.Rejected)
                throw new ArgumentException("فقط نامه‌های پیش‌نویس یا رد شده قابل ویرایش هستند.");

            // Fields are copied wholesale, so a null in the incoming letter clears the stored
            // value. Status, LocalId, CreatedAt, the approval fields and the sending fields are
            // never taken from the caller.
            existing.LetterNumber = letter.LetterNumber;
            existing.LetterType = letter.LetterType;
            existing.SubType = letter.SubType;
            existing.Direction = letter.Direction;
            existing.Title = letter.Title;
            existing.Body = letter.Body;
            existing.SenderName = letter.SenderName;
            existing.SenderTitle = letter.SenderTitle;
            existing.RecipientName = letter.RecipientName;
            existing.RecipientTitle = letter.RecipientTitle;
            existing.RecipientOrganization = letter.RecipientOrganization;
            existing.RecipientAddress = letter.RecipientAddress;
            existing.RecipientPhone = letter.RecipientPhone;
            existing.ClientId = letter.ClientId;
            existing.TherapistId = letter.TherapistId;
            existing.AuthorUserId = letter.AuthorUserId;
            existing.TemplateId = letter.TemplateId;
            existing.Priority = letter.Priority;
            existing.Date = letter.Date;
            existing.ExpiresAt = letter.ExpiresAt;
            existing.Tags = letter.Tags;
            existing.Notes = letter.Notes;
            existing.ResponseLetterNumber = letter.ResponseLetterNumber;
            existing.IsConfidential = letter.IsConfidential;
            existing.UpdatedAt = ClinicClock.Now;

            // اگر نامه رد شده بود و اصلاح شد، وضعیت به پیش‌نویس برگردد
            if (existing.Status == LetterStatus.Rejected)
                existing.Status = LetterStatus.Draft;

            // The edit is marked for sync and versioned before the queue call, so the queued entry
            // sees the new Version.
            existing.SyncStatus = SyncStatus.Pending;
            existing.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, existing.Id, "ویرایش", null, "نامه ویرایش شد.");
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, existing.Id));

            return existing;
        });
    }

    /// <summary>
    /// This is a soft delete. It returns false only when no row has the id. FindAsync does not
    /// filter IsDeleted, so deleting an already deleted letter bumps Version and queues another
    /// delete.
    /// </summary>
    public async Task<bool> DeleteLetterAsync(int id)
    {
        var changed = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(id);
            if (letter == null) return false;

            letter.IsDeleted = true;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Delete);

            await db.SaveChangesAsync();
            return true;
        });
        // The Deleted event is published only when a row was actually marked, and only after the
        // gate has been released.
        if (changed)
            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Deleted, id));
        return changed;
    }

    /// <summary>
    /// Loads every non-deleted letter and counts in memory. Sent includes Delivered, while Approved
    /// and Rejected appear only in the total. For example, 3 Draft, 1 Sent, 2 Delivered and 1
    /// Rejected give Total 7, Draft 3, Pending 0, Sent 3, Archived 0.
    /// </summary>
    public async Task<LetterStats> GetLetterStatsAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        var letters = await db.Letters.Where(l => !l.IsDeleted).ToListAsync();

        return new LetterStats
        {
            TotalLetters = letters.Count,
            DraftLetters = letters.Count(l => l.Status == LetterStatus.Draft),
            PendingApproval = letters.Count(l => l.Status == LetterStatus.PendingApproval),
            SentLetters = letters.Count(l => l.Status == LetterStatus.Sent || l.Status == LetterStatus.Delivered),
            ArchivedLetters = letters.Count(l => l.Status == LetterStatus.Archived),
        };
    }

    /// <summary>
    /// The server is tried outside the gate. When it gives no number, the local counter is advanced
    /// and saved at once. That number is used up even if the caller never assigns it to a letter.
    /// </summary>
    public async Task<string> GenerateLetterNumberAsync(LetterType type)
    {
        // ترجیحاً از سرور و به‌صورت اتمیک گرفته می‌شود؛ در صورت ناموفق بودن (آفلاین) fallback به تولید محلی
        var serverNumber = await TryGetServerLetterNumberAsync(type);
        // An empty server reply counts as no number, and the local counter is used instead.
        if (!string.IsNullOrEmpty(serverNumber))
            return serverNumber;

        // Fallback: تولید محلی
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var number = await GenerateLocalLetterNumberAsync(db, type);
            await db.SaveChangesAsync();
            return number;
        });
    }

    // درخواست شماره نامه از سرور (اتمیک، بدون تداخل چند کلاینت)؛ در صورت شکست null برمی‌گرداند
    private async Task<string?> TryGetServerLetterNumberAsync(LetterType type)
    {
        // Null is returned when offline, when the API client is missing, when the call throws, or
        // when the reply is null or empty. Callers read null as "use the local counter".
        if (_apiClient != null && _offlineFirst?.IsOnline == true)
        {
            try
            {
                // The type is sent as its lowercased enum name. For example, LetterType.Referral
                // becomes "referral".
                var codeType = type.ToString().ToLower();
                var serverNumber = await _apiClient.GetNextLetterNumberAsync(codeType);
                if (!string.IsNullOrEmpty(serverNumber))
                {
                    _logger?.LogInformation("Letter number from server: {Number}", serverNumber);
                    return serverNumber;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to get letter number from server, falling back to local");
            }
        }
        return null;
    }

    // تولید محلی شماره نامه (سال شمسی + تسلسل محلی با ردیف همگام‌سازی)
    private async Task<string> GenerateLocalLetterNumberAsync(ClinicDbContext db, LetterType type)
    {
        // The year is the Jalali year of ClinicClock.Now, and each (type, year) pair has its own
        // counter row. A new year therefore starts again at 1.
        var persianCalendar = new PersianCalendar();
        var now = ClinicClock.Now;
        var jalaliYear = persianCalendar.GetYear(now);

        // The number is always formatted with the prefix from the table. A stored sequence keeps
        // the prefix it was created with, but that field is not read here.
        var prefix = LetterPrefixes.GetValueOrDefault(type, "نا");

        var sequence = await db.LetterNumberSequences
            .FirstOrDefaultAsync(s => s.LetterType == type && s.Year == jalaliYear);

        // A newly created sequence stays at Version 1 and is queued as a Create. An existing one
        // is bumped and queued as an Update.
        OperationType op;
        if (sequence == null)
        {
            sequence = new LetterNumberSequence
            {
                LetterType = type,
                Year = jalaliYear,
                LastNumber = 0,
                Prefix = prefix,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                Version = 1
            };
            db.LetterNumberSequences.Add(sequence);
            op = OperationType.Create;
        }
        else
        {
            sequence.Version++;
            op = OperationType.Update;
        }

        // LastNumber starts at 0, so the first number of a year is 1. The third Report number in
        // Jalali year Y reads as the Report prefix, then "/Y/0003". D4 pads to four digits, and
        // 12345 prints unpadded.
        sequence.LastNumber++;
        sequence.UpdatedAt = ClinicClock.Now;
        sequence.SyncStatus = SyncStatus.Pending;

        // This method does not save. The counter change is written by the caller's
        // SaveChangesAsync, together with whatever else that context holds.
        if (_offlineFirst != null)
            await _offlineFirst.QueueOperationOnlyAsync(db, sequence, op);

        return $"{prefix}/{jalaliYear}/{sequence.LastNumber:D4}";
    }

    /// <summary>The server's next number for a letter that has none yet; null when it has one or the server gives none.</summary>
    private async Task<string?> TryGetServerNumberForUnnumberedAsync(int letterId)
    {
        // The peek uses a separate context outside the gate, and the server call follows outside
        // it too, keeping the network wait off the write gate. A missing letter, or one that
        // already has a number, gives null.
        LetterType? typeForNumber = null;
        using (var peekDb = _dbFactory.CreateDbContext())
        {
            var peek = await peekDb.Letters.FindAsync(letterId);
            if (peek != null && string.IsNullOrEmpty(peek.LetterNumber))
                typeForNumber = peek.LetterType;
        }

        // تولید شماره از سرور (اتمیک) خارج از قفل
        return typeForNumber.HasValue ? await TryGetServerLetterNumberAsync(typeForNumber.Value) : null;
    }

    /// <summary>
    /// Draft and Rejected letters can be submitted. The number is checked again inside the gate. If
    /// another write numbered the letter in the meantime, the server number fetched earlier is
    /// discarded.
    /// </summary>
    public async Task<Letter> SubmitForApprovalAsync(int letterId)
    {
        // شماره نامه در صورت خالی بودن قبل از ارسال تایید تخصیص داده می‌شود
        // تا نامه بدون شماره برای تایید ارسال نشود. چک و تولید داخل writer قفل
        // انجام می‌شوند تا رقابت بر سر شماره متوقف شود.
        var serverNumber = await TryGetServerNumberForUnnumberedAsync(letterId);

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(letterId);
            if (letter == null) throw new ArgumentException("نامه یافت نشد.");
            if (letter.Status != LetterStatus.Draft && letter.Status != LetterStatus.Rejected)
                throw new ArgumentException("فقط نامه‌های پیش‌نویس قابل ارسال برای تایید هستند.");

            // With no server number, the local counter is advanced on this same context. The
            // counter change and the status change are then saved together by the save below.
            if (string.IsNullOrEmpty(letter.LetterNumber))
                letter.LetterNumber = !string.IsNullOrEmpty(serverNumber)
                    ? serverNumber
                    : await GenerateLocalLetterNumberAsync(db, letter.LetterType);

            var oldStatus = letter.Status;
            letter.Status = LetterStatus.PendingApproval;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, letterId, "ارسال برای تایید", null, "نامه برای تایید ارسال شد.", oldStatus, LetterStatus.PendingApproval);
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));

            return letter;
        });
    }

    /// <summary>
    /// The role check runs before the gate, so an unauthorized caller never touches the database.
    /// approvedById is stored on the letter and also used to look up the name recorded in the
    /// history row.
    /// </summary>
    public async Task<Letter> ApproveLetterAsync(int letterId, int approvedById, string approverName)
    {
        // تایید نامه تصمیم مدیریتی است
        RoleGuard.Require(_currentUser, RoleAccess.CanApproveLetter, "تایید نامه");
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(letterId);
            if (letter == null) throw new ArgumentException("نامه یافت نشد.");
            if (letter.Status != LetterStatus.PendingApproval)
                throw new ArgumentException("فقط نامه‌های در انتظار تایید قابل تایید هستند.");

            // Only PendingApproval letters reach this point. The old status is kept for the
            // history entry.
            var oldStatus = letter.Status;
            letter.Status = LetterStatus.Approved;
            letter.ApprovedById = approvedById;
            letter.ApprovedAt = ClinicClock.Now;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, letterId, "تایید", approvedById, $"نامه توسط {approverName} تایید شد.", oldStatus, LetterStatus.Approved);
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));

            return letter;
        });
    }

    /// <summary>
    /// Needs the same permission as approval. The reason is kept only in the history description,
    /// not on the letter. A rejected letter can be edited (which returns it to Draft) or
    /// resubmitted directly.
    /// </summary>
    public async Task<Letter> RejectLetterAsync(int letterId, int rejectedById, string rejectorName, string reason)
    {
        // رد نامه هم مانند تایید تصمیم مدیریتی است
        RoleGuard.Require(_currentUser, RoleAccess.CanApproveLetter, "رد نامه");
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(letterId);
            if (letter == null) throw new ArgumentException("نامه یافت نشد.");
            if (letter.Status != LetterStatus.PendingApproval)
                throw new ArgumentException("فقط نامه‌های در انتظار تایید قابل رد هستند.");

            var oldStatus = letter.Status;
            letter.Status = LetterStatus.Rejected;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, letterId, "رد", rejectedById, $"نامه توسط {rejectorName} رد شد. دلیل: {reason}", oldStatus, LetterStatus.Rejected);
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));

            return letter;
        });
    }

    /// <summary>
    /// Draft or Approved letters can be sent, so a draft may skip approval. PendingApproval,
    /// Rejected and later statuses throw. Numbering follows the same outside-then-inside-the-gate
    /// steps as SubmitForApprovalAsync.
    /// </summary>
    public async Task<Letter> MarkAsSentAsync(int letterId, DeliveryMethod method, string? trackingNumber = null)
    {
        // نامهٔ بدون شماره هنگام ارسال، مانند SubmitForApprovalAsync، شمارهٔ بعدی کلینیک را می‌گیرد
        var serverNumber = await TryGetServerNumberForUnnumberedAsync(letterId);

        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(letterId);
            if (letter == null) throw new ArgumentException("نامه یافت نشد.");
            if (letter.Status != LetterStatus.Draft && letter.Status != LetterStatus.Approved)
                throw new ArgumentException("فقط نامه‌های پیش‌نویس یا آماده قابل ارسال هستند.");

            if (string.IsNullOrEmpty(letter.LetterNumber))
                letter.LetterNumber = !string.IsNullOrEmpty(serverNumber)
                    ? serverNumber
                    : await GenerateLocalLetterNumberAsync(db, letter.LetterType);

            var oldStatus = letter.Status;
            letter.Status = LetterStatus.Sent;
            letter.SentAt = ClinicClock.Now;
            letter.DeliveryMethod = method;
            // TrackingNumber is always overwritten, so omitting it clears any earlier value.
            letter.TrackingNumber = trackingNumber;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Update);

            await db.SaveChangesAsync();

            // DeliveryMethodDisplay is read after DeliveryMethod has been set above, so the
            // history text shows the method just chosen.
            await AddHistoryAsync(db, letterId, "ارسال", null, $"نامه ارسال شد ({letter.DeliveryMethodDisplay}).", oldStatus, LetterStatus.Sent);
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));

            return letter;
        });
    }

    /// <summary>
    /// Only Sent letters can be marked delivered. DeliveredAt is set from ClinicClock.
    /// </summary>
    public async Task<Letter> MarkAsDeliveredAsync(int letterId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var letter = await db.Letters.FindAsync(letterId);
            if (letter == null) throw new ArgumentException("نامه یافت نشد.");
            if (letter.Status != LetterStatus.Sent)
                throw new ArgumentException("فقط نامه‌های ارسال شده قابل ثبت تحویل هستند.");

            var oldStatus = letter.Status;
            letter.Status = LetterStatus.Delivered;
            letter.DeliveredAt = ClinicClock.Now;
            letter.UpdatedAt = ClinicClock.Now;
            letter.SyncStatus = SyncStatus.Pending;
            letter.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, letter, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, letterId, "تحویل", null, "نامه تحویل داده شد.", oldStatus, LetterStatus.Delivered);
            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));

            return letter;
        });
    }

    /// <summary>
    /// No status check is made, so a letter in any status can be archived. FindAsync also returns
    /// soft-deleted rows, so those can be archived as well. The event is published after the gate
    /// has been released.
    /// </summary>
    public async Task<Letter> ArchiveLetterAsync(int letterId)
    {
        var letter = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var l = await db.Letters.FindAsync(letterId);
            if (l == null) throw new ArgumentException("نامه یافت نشد.");

            var oldStatus = l.Status;
            l.Status = LetterStatus.Archived;
            l.UpdatedAt = ClinicClock.Now;
            l.SyncStatus = SyncStatus.Pending;
            l.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, l, OperationType.Update);

            await db.SaveChangesAsync();

            await AddHistoryAsync(db, letterId, "آرشیو", null, "نامه آرشیو شد.", oldStatus, LetterStatus.Archived);
            await db.SaveChangesAsync();
            return l;
        });
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Letter, DataChangeType.Updated, letterId));
        return letter;
    }

    // ==================== TEMPLATES ====================

    public async Task<List<LetterTemplate>> GetAllTemplatesAsync()
    {
        // Inactive templates are included, sorted by SortOrder and then by Name. Soft-deleted ones
        // are left out.
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterTemplates
            .Where(t => !t.IsDeleted)
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<List<LetterTemplate>> GetTemplatesByTypeAsync(LetterType type)
    {
        // Unlike GetAllTemplatesAsync, only active templates are returned, ordered by SortOrder
        // alone.
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterTemplates
            .Where(t => !t.IsDeleted && t.IsActive && t.LetterType == type)
            .OrderBy(t => t.SortOrder)
            .ToListAsync();
    }

    public async Task<LetterTemplate?> GetTemplateByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterTemplates.FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
    }

    /// <summary>
    /// The role check and the Name check both run before the gate. The caller's LocalId, Version
    /// and timestamps are replaced.
    /// </summary>
    public async Task<LetterTemplate> CreateTemplateAsync(LetterTemplate template)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanManageTemplates, "ایجاد قالب نامه");
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new ArgumentException("نام قالب الزامی است.");

        template.CreatedAt = ClinicClock.Now;
        template.UpdatedAt = ClinicClock.Now;
        template.LocalId = Guid.NewGuid();
        template.SyncStatus = SyncStatus.Pending;
        template.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.LetterTemplates.Add(template);

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, template, OperationType.Create);

            await db.SaveChangesAsync();
        });

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.LetterTemplate, DataChangeType.Created, template.Id));

        return template;
    }

    public async Task<LetterTemplate> UpdateTemplateAsync(LetterTemplate template)
    {
        // The check runs before the gate. All listed fields are copied from the incoming template,
        // so the caller must send the complete template.
        RoleGuard.Require(_currentUser, RoleAccess.CanManageTemplates, "ویرایش قالب نامه");
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.LetterTemplates.FindAsync(template.Id);
            if (existing == null) throw new ArgumentException("قالب یافت نشد.");

            existing.Name = template.Name;
            existing.LetterType = template.LetterType;
            existing.SubType = template.SubType;
            existing.Subject = template.Subject;
            existing.HeaderTemplate = template.HeaderTemplate;
            existing.BodyTemplate = template.BodyTemplate;
            existing.FooterTemplate = template.FooterTemplate;
            existing.Variables = template.Variables;
            existing.IsActive = template.IsActive;
            existing.IsDefault = template.IsDefault;
            existing.SortOrder = template.SortOrder;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            existing.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);

            await db.SaveChangesAsync();

            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.LetterTemplate, DataChangeType.Updated, existing.Id));

            return existing;
        });
    }

    /// <summary>
    /// Soft delete guarded by the same role. It returns false only for an unknown id, and the
    /// Deleted event follows only a successful mark.
    /// </summary>
    public async Task<bool> DeleteTemplateAsync(int id)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanManageTemplates, "حذف قالب نامه");
        var changed = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var template = await db.LetterTemplates.FindAsync(id);
            if (template == null) return false;

            template.IsDeleted = true;
            template.UpdatedAt = ClinicClock.Now;
            template.SyncStatus = SyncStatus.Pending;
            template.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, template, OperationType.Delete);

            await db.SaveChangesAsync();
            return true;
        });
        if (changed)
            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.LetterTemplate, DataChangeType.Deleted, id));
        return changed;
    }

    // متغیرهای ناشناخته به «خط نقطه‌چین» تبدیل می‌شوند تا `{{Key}}` باقی‌مانده به متن چاپ‌شدنی نشت نکند.
    private const string TemplateBlank = "‏....................";

    /// <summary>
    /// Only BodyTemplate is filled in. Each key replaces exactly `{{key}}`, and the key is
    /// regex-escaped so a dot in it matches only a dot. Any placeholder still left, even one with
    /// spaces like `{{ Date }}`, becomes TemplateBlank. For example, "Dear {{Name}}, {{ Date }}"
    /// with Name=Ali gives "Dear Ali, " followed by the blank line.
    /// </summary>
    public async Task<string> ApplyTemplateAsync(int templateId, Dictionary<string, string> variables)
    {
        using var db = _dbFactory.CreateDbContext();
        var template = await db.LetterTemplates.FindAsync(templateId);
        if (template == null) throw new ArgumentException("قالب یافت نشد.");

        var result = template.BodyTemplate;
        foreach (var (key, value) in variables)
            result = System.Text.RegularExpressions.Regex.Replace(
                result, @"\{\{" + System.Text.RegularExpressions.Regex.Escape(key) + @"\}\}", value);
        // Only placeholders made of word characters are blanked. A leftover such as `{{a-b}}`
        // stays in the text.
        return System.Text.RegularExpressions.Regex.Replace(result, @"\{\{\s*\w+\s*\}\}", TemplateBlank);
    }

    // ==================== ATTACHMENTS ====================

    [Obsolete("پیوست باید با IApiClient.UploadLetterAttachmentAsync آپلود شود؛ این متد فقط metadata محلی می‌سازد.")]
    public async Task<LetterAttachment> AddAttachmentAsync(LetterAttachment attachment)
    {
        // Only a metadata row is created. No file content is handled, the parent letter is not
        // checked, and no event is published.
        if (string.IsNullOrWhiteSpace(attachment.FileName))
            throw new ArgumentException("نام فایل الزامی است.");

        attachment.CreatedAt = ClinicClock.Now;
        attachment.UpdatedAt = ClinicClock.Now;
        attachment.LocalId = Guid.NewGuid();
        attachment.SyncStatus = SyncStatus.Pending;
        attachment.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.LetterAttachments.Add(attachment);

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, attachment, OperationType.Create);

            await db.SaveChangesAsync();
        });

        return attachment;
    }

    /// <summary>
    /// Soft delete that returns false for an unknown id. No event is published for attachments.
    /// </summary>
    public async Task<bool> RemoveAttachmentAsync(int attachmentId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var attachment = await db.LetterAttachments.FindAsync(attachmentId);
            if (attachment == null) return false;

            attachment.IsDeleted = true;
            attachment.UpdatedAt = ClinicClock.Now;
            attachment.SyncStatus = SyncStatus.Pending;
            attachment.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, attachment, OperationType.Delete);

            await db.SaveChangesAsync();
            return true;
        });
    }

    public async Task<List<LetterAttachment>> GetAttachmentsByLetterAsync(int letterId)
    {
        // Non-deleted attachments of one letter, oldest first. Unlike the detail query, no check
        // is made on the letter itself.
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterAttachments
            .Where(a => a.LetterId == letterId && !a.IsDeleted)
            .OrderBy(a => a.CreatedAt)
            .ToListAsync();
    }

    // ==================== HISTORY ====================

    public async Task<List<LetterHistory>> GetLetterHistoryAsync(int letterId)
    {
        // History for one letter, newest first, with the acting user loaded. Entries for a
        // soft-deleted letter are still returned.
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterHistories
            .Include(h => h.User)
            .Where(h => h.LetterId == letterId && !h.IsDeleted)
            .OrderByDescending(h => h.CreatedAt)
            .ToListAsync();
    }

    // ==================== RECIPIENTS ====================

    public async Task<List<LetterRecipient>> GetAllRecipientsAsync()
    {
        // The most used recipients come first, then alphabetical. UsageCount is read here but is
        // not changed anywhere in this class.
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterRecipients
            .Where(r => !r.IsDeleted)
            .OrderByDescending(r => r.UsageCount)
            .ThenBy(r => r.Name)
            .ToListAsync();
    }

    public async Task<List<LetterRecipient>> SearchRecipientsAsync(string query)
    {
        // A blank query returns the full list. Otherwise name, organization, department and
        // category are compared in lowercase.
        if (string.IsNullOrWhiteSpace(query)) return await GetAllRecipientsAsync();

        query = query.ToLower();
        using var db = _dbFactory.CreateDbContext();
        return await db.LetterRecipients
            .Where(r => !r.IsDeleted &&
                (r.Name.ToLower().Contains(query) ||
                 (r.Organization != null && r.Organization.ToLower().Contains(query)) ||
                 (r.Department != null && r.Department.ToLower().Contains(query)) ||
                 (r.Category != null && r.Category.ToLower().Contains(query))))
            .OrderByDescending(r => r.UsageCount)
            .ThenBy(r => r.Name)
            .ToListAsync();
    }

    public async Task<LetterRecipient> CreateRecipientAsync(LetterRecipient recipient)
    {
        // Only the name is required. The caller's LocalId, Version and timestamps are replaced,
        // and no event is published.
        if (string.IsNullOrWhiteSpace(recipient.Name))
            throw new ArgumentException("نام گیرنده الزامی است.");

        recipient.CreatedAt = ClinicClock.Now;
        recipient.UpdatedAt = ClinicClock.Now;
        recipient.LocalId = Guid.NewGuid();
        recipient.SyncStatus = SyncStatus.Pending;
        recipient.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.LetterRecipients.Add(recipient);

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, recipient, OperationType.Create);

            await db.SaveChangesAsync();
        });

        return recipient;
    }

    public async Task<LetterRecipient> UpdateRecipientAsync(LetterRecipient recipient)
    {
        // Fields are copied wholesale from the incoming recipient, and UsageCount is not among
        // them.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.LetterRecipients.FindAsync(recipient.Id);
            if (existing == null) throw new ArgumentException("گیرنده یافت نشد.");

            existing.Name = recipient.Name;
            existing.Organization = recipient.Organization;
            existing.Department = recipient.Department;
            existing.Title = recipient.Title;
            existing.Address = recipient.Address;
            existing.Phone = recipient.Phone;
            existing.Fax = recipient.Fax;
            existing.Email = recipient.Email;
            existing.Category = recipient.Category;
            existing.IsActive = recipient.IsActive;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            existing.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);

            await db.SaveChangesAsync();
            return existing;
        });
    }

    public async Task<bool> DeleteRecipientAsync(int id)
    {
        // Soft delete that returns false for an unknown id, with no event.
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var recipient = await db.LetterRecipients.FindAsync(id);
            if (recipient == null) return false;

            recipient.IsDeleted = true;
            recipient.UpdatedAt = ClinicClock.Now;
            recipient.SyncStatus = SyncStatus.Pending;
            recipient.Version++;

            if (_offlineFirst != null)
                await _offlineFirst.QueueOperationOnlyAsync(db, recipient, OperationType.Delete);

            await db.SaveChangesAsync();
            return true;
        });
    }

    // ==================== PRIVATE HELPERS ====================

    private async Task AddHistoryAsync(ClinicDbContext db, int letterId, string action,
        int? userId, string description, LetterStatus? oldStatus = null, LetterStatus? newStatus = null)
    {
        // The user name is resolved through the same context. An unknown userId leaves the name
        // null but still records the id.
        string? userName = null;
        if (userId.HasValue)
        {
            var user = await db.Users.FindAsync(userId.Value);
            userName = user != null ? $"{user.FirstName} {user.LastName}" : null;
        }

        // History rows are created as Synced and are not passed to the offline-first queue here.
        // The row is only added, and the caller's next SaveChangesAsync writes it.
        var history = new LetterHistory
        {
            LetterId = letterId,
            Action = action,
            UserId = userId,
            UserName = userName,
            Description = description,
            OldStatus = oldStatus,
            NewStatus = newStatus,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Synced,
            Version = 1
        };

        db.LetterHistories.Add(history);
        await Task.CompletedTask; // just to make it async
    }

    /// <summary>
    /// Only the title is checked. The messages are collected into a list and thrown together,
    /// joined by newlines, as one ArgumentException.
    /// </summary>
    private void ValidateLetter(Letter letter)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(letter.Title))
            errors.Add("عنوان نامه الزامی است.");

        if (errors.Count > 0)
            throw new ArgumentException(string.Join("\n", errors));
    }
}
