/*
 * Keeps workshop categories, workshops, sessions, participants and attendance in the local
 * database through EF Core. Each call opens its own short-lived ClinicDbContext from the factory,
 * and every write runs inside _writeGate.RunAsync. Most writes follow one sequence: stamp the
 * timestamps, set SyncStatus to Pending, set Version to 1 or raise it, queue a sync operation on
 * the same context when an offline-first service is present, save, and then, after the gate
 * returns, nudge a push and publish a DataChangedEvent. Deletions are soft: IsDeleted is set and
 * most reads filter it out. Participant money changes pass a RoleGuard check, and installment
 * plans or received payments block some edits and removals.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Events;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;

namespace ClinicManager.Services;

/// <summary>
/// سرویس مدیریت کارگاه‌های روانشناسی و توان‌بخشی
/// </summary>
public class WorkshopService : IWorkshopService
{
    /// <summary>
    /// Each method creates its own context from this factory and disposes it with using, so no
    /// context or tracked entity is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// Every write in this class goes through RunAsync, and the value returned by the lambda comes
    /// back as RunAsync's result.
    /// </summary>
    private readonly IDbWriteGate _writeGate;
    /// <summary>
    /// May hold null because the constructor parameter defaults to null, so every use goes through
    /// the null-conditional operator.
    /// </summary>
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Used only by GetAllWorkshopsAsync to refresh the local workshop cache.
    /// </summary>
    private readonly IApiClient? _apiClient;
    /// <summary>
    /// When null, no sync operations are queued, no push is nudged, and GetAllWorkshopsAsync treats
    /// the app as offline and skips the API refresh.
    /// </summary>
    private readonly IOfflineFirstService? _offlineFirst;
    private readonly ILogger<WorkshopService>? _logger;
    /// <summary>
    /// Passed to RoleGuard.Require on money-related participant operations; it may be null when not
    /// supplied.
    /// </summary>
    private readonly ICurrentUserContext? _userContext;

    /// <summary>
    /// Only the context factory and the write gate are required; all other dependencies are
    /// optional and default to null.
    /// </summary>
    public WorkshopService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        IApiClient? apiClient = null,
        IOfflineFirstService? offlineFirst = null,
        IEventAggregator? eventAggregator = null,
        ILogger<WorkshopService>? logger = null,
        ICurrentUserContext? userContext = null)
    {
        _userContext = userContext;
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _eventAggregator = eventAggregator;
        _logger = logger;
    }

    #region WorkshopCategory

    /// <summary>
    /// Returns every non-deleted category, active or not, since IsActive is not filtered; equal
    /// SortOrder values fall back to ordering by Name.
    /// </summary>
    public async Task<List<WorkshopCategory>> GetAllCategoriesAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.WorkshopCategories
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    /// <summary>
    /// A blank or whitespace Name is rejected before any database access. The passed instance
    /// itself is stamped, saved and returned, so the caller's object carries the new LocalId and
    /// Version 1.
    /// </summary>
    public async Task<WorkshopCategory> CreateCategoryAsync(WorkshopCategory category)
    {
        if (string.IsNullOrWhiteSpace(category.Name))
            throw new ArgumentException("نام دسته‌بندی الزامی است.");

        category.CreatedAt = ClinicClock.Now;
        category.UpdatedAt = ClinicClock.Now;
        category.LocalId = Guid.NewGuid();
        category.SyncStatus = SyncStatus.Pending;
        category.Version = 1;

        // The sync operation is queued on the same context before SaveChangesAsync, so the entity
        // and its queued operation are written by one save.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.WorkshopCategories.Add(category);
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, category, OperationType.Create);
            await db.SaveChangesAsync();
        });

        // The nudge and the event run only when the gate call returns normally; an exception from
        // the save propagates and skips both.
        _offlineFirst?.NudgePush("دسته‌بندی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Created));

        return category;
    }

    /// <summary>
    /// No name validation is done here, unlike on create. FindAsync does not filter on IsDeleted,
    /// so a soft-deleted category is still found and updated; a missing Id throws
    /// ArgumentException.
    /// </summary>
    public async Task<WorkshopCategory> UpdateCategoryAsync(WorkshopCategory category)
    {
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.WorkshopCategories.FindAsync(category.Id)
                    ?? throw new ArgumentException("دسته‌بندی یافت نشد.");

            // Only these display fields are copied; Id, LocalId, CreatedAt and IsDeleted keep
            // their stored values.
            existing.Name = category.Name;
            existing.Description = category.Description;
            existing.Color = category.Color;
            existing.Icon = category.Icon;
            existing.IsActive = category.IsActive;
            existing.SortOrder = category.SortOrder;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            // Each edit raises the stored version by one, for example from 1 to 2, regardless of
            // the Version on the passed object.
            existing.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);
            await db.SaveChangesAsync();
            return existing;
        });

        _offlineFirst?.NudgePush("دسته‌بندی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Updated));

        return result;
    }

    /// <summary>
    /// Returns false only when no row has this Id. A category that is already soft-deleted is found
    /// again, marked again and has its version raised once more.
    /// </summary>
    public async Task<bool> DeleteCategoryAsync(int categoryId)
    {
        var deleted = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var category = await db.WorkshopCategories.FindAsync(categoryId);
            if (category == null)
                return false;

            category.IsDeleted = true;
            category.UpdatedAt = ClinicClock.Now;
            category.SyncStatus = SyncStatus.Pending;
            category.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, category, OperationType.Delete);
            await db.SaveChangesAsync();
            return true;
        });

        // A missing row returns here, so no push is nudged and no event is published for it.
        if (!deleted)
            return false;

        _offlineFirst?.NudgePush("دسته‌بندی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Deleted));
        return true;
    }

    #endregion

    #region Workshop

    /// <summary>
    /// Both an API client and an offline-first service reporting IsOnline must be present for the
    /// refresh to run.
    /// </summary>
    public async Task<List<Workshop>> GetAllWorkshopsAsync()
    {
        // Refresh the local cache from the API when online; fall through to local on failure
        try
        {
            if (_apiClient is not null && (_offlineFirst?.IsOnline ?? false))
            {
                // Each fetched workshop is cached in its own gate call and context, so workshops
                // cached before a failure stay saved when a later one throws into the catch below.
                var apiWorkshops = await _apiClient.GetWorkshopsApiAsync();
                foreach (var w in apiWorkshops)
                    await CacheWorkshopLocallyAsync(w);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API workshops fetch failed, using local data");
        }

        // The returned list always comes from the local database, including rows just cached, with
        // only non-deleted participants loaded.
        using var db = _dbFactory.CreateDbContext();
        return await db.Workshops
            .Include(w => w.Category)
            .Include(w => w.Facilitator)
            .Include(w => w.Participants.Where(p => !p.IsDeleted))
            .Where(w => !w.IsDeleted)
            .OrderByDescending(w => w.StartDate)
            .ToListAsync();
    }

    /// <summary>
    /// Upserts one API workshop by Id. A new row is inserted as received, keeping its Id; an
    /// existing row, deleted or not, gets only title, description, status, dates, capacity, fee and
    /// UpdatedAt. SyncStatus and Version are left alone and nothing is queued, so caching does not
    /// produce a push back to the API.
    /// </summary>
    private async Task CacheWorkshopLocallyAsync(Workshop w)
    {
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Workshops.FirstOrDefaultAsync(x => x.Id == w.Id);
            if (existing == null)
            {
                // The incoming LocalId is kept unless it is empty, in which case a new one is
                // generated.
                w.LocalId = w.LocalId == Guid.Empty ? Guid.NewGuid() : w.LocalId;
                db.Workshops.Add(w);
            }
            else
            {
                existing.Title = w.Title;
                existing.Description = w.Description;
                existing.Status = w.Status;
                existing.StartDate = w.StartDate;
                existing.EndDate = w.EndDate;
                existing.MaxParticipants = w.MaxParticipants;
                existing.Fee = w.Fee;
                existing.UpdatedAt = w.UpdatedAt;
            }
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// A null, empty or whitespace query delegates to GetAllWorkshopsAsync, which includes the API
    /// refresh. Otherwise both the query and the searched columns are lowercased, giving a
    /// case-insensitive substring match on title, description, location or tags; the query is not
    /// trimmed.
    /// </summary>
    public async Task<List<Workshop>> SearchWorkshopsAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return await GetAllWorkshopsAsync();

        query = query.ToLower();
        using var db = _dbFactory.CreateDbContext();
        return await db.Workshops
            .Include(w => w.Category)
            .Include(w => w.Facilitator)
            .Include(w => w.Participants.Where(p => !p.IsDeleted))
            .Where(w => !w.IsDeleted &&
                       (w.Title.ToLower().Contains(query) ||
                        (w.Description != null && w.Description.ToLower().Contains(query)) ||
                        (w.Location != null && w.Location.ToLower().Contains(query)) ||
                        (w.Tags != null && w.Tags.ToLower().Contains(query))))
            .OrderByDescending(w => w.StartDate)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the status exactly and reads only local data; no API refresh happens here.
    /// </summary>
    public async Task<List<Workshop>> GetWorkshopsByStatusAsync(WorkshopStatus status)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Workshops
            .Include(w => w.Category)
            .Include(w => w.Facilitator)
            .Include(w => w.Participants.Where(p => !p.IsDeleted))
            .Where(w => !w.IsDeleted && w.Status == status)
            .OrderByDescending(w => w.StartDate)
            .ToListAsync();
    }

    /// <summary>
    /// Loads the category and both facilitators but no sessions or participants; a soft-deleted or
    /// missing workshop returns null.
    /// </summary>
    public async Task<Workshop?> GetWorkshopByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Workshops
            .Include(w => w.Category)
            .Include(w => w.Facilitator)
            .Include(w => w.SecondFacilitator)
            .FirstOrDefaultAsync(w => w.Id == id && !w.IsDeleted);
    }

    /// <summary>
    /// Participants are included twice with the same filter so that both Client and Attendances
    /// load on the same filtered collection; attendances themselves are not filtered on IsDeleted.
    /// </summary>
    public async Task<Workshop?> GetWorkshopWithDetailsAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Workshops
            .Include(w => w.Category)
            .Include(w => w.Facilitator)
            .Include(w => w.SecondFacilitator)
            .Include(w => w.Sessions.Where(s => !s.IsDeleted))
            .Include(w => w.Participants.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Client)
            .Include(w => w.Participants.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Attendances)
            .FirstOrDefaultAsync(w => w.Id == id && !w.IsDeleted);
    }

    /// <summary>
    /// Validation throws before anything is stamped or written, and the certificate style is
    /// normalized before the save.
    /// </summary>
    public async Task<Workshop> CreateWorkshopAsync(Workshop workshop)
    {
        ValidateWorkshop(workshop);
        workshop.CertificateVisualStyle = CertificateVisualStyles.Normalize(workshop.CertificateVisualStyle);

        workshop.CreatedAt = ClinicClock.Now;
        workshop.UpdatedAt = ClinicClock.Now;
        workshop.LocalId = Guid.NewGuid();
        workshop.SyncStatus = SyncStatus.Pending;
        workshop.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.Workshops.Add(workshop);
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, workshop, OperationType.Create);
            await db.SaveChangesAsync();
        });

        _offlineFirst?.NudgePush("کارگاه");

        // The event carries workshop.Id as read after SaveChangesAsync has completed.
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Created, entityId: workshop.Id));
        return workshop;
    }

    /// <summary>
    /// Resolves a (possibly stale) workshop id on the caller's own context:
    /// looks the workshop up by id first and falls back to its LocalId.
    /// </summary>
    private static async Task<Workshop?> FindWorkshopAsync(ClinicDbContext db, int id, Guid localId)
    {
        // A non-deleted match by Id wins. When there is none and LocalId is empty, null is
        // returned without a second query.
        var workshop = await db.Workshops.FirstOrDefaultAsync(w => w.Id == id && !w.IsDeleted);
        if (workshop != null || localId == Guid.Empty)
            return workshop;
        return await db.Workshops.FirstOrDefaultAsync(w => w.LocalId == localId && !w.IsDeleted);
    }

    /// <summary>
    /// Returns the workshop's current Id, which may differ from staleId when the match came through
    /// LocalId, or null when neither lookup finds a non-deleted workshop.
    /// </summary>
    public async Task<int?> ResolveWorkshopIdAsync(int staleId, Guid localId)
    {
        using var db = _dbFactory.CreateDbContext();
        return (await FindWorkshopAsync(db, staleId, localId))?.Id;
    }

    /// <summary>
    /// The lookup goes through FindWorkshopAsync, so a caller holding an old Id still reaches the
    /// row through its LocalId. The result, and the event's entityId, carry the stored Id, which
    /// can differ from workshop.Id. A missing or deleted workshop throws ArgumentException.
    /// </summary>
    public async Task<Workshop> UpdateWorkshopAsync(Workshop workshop)
    {
        ValidateWorkshop(workshop);

        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await FindWorkshopAsync(db, workshop.Id, workshop.LocalId)
                    ?? throw new ArgumentException("کارگاه یافت نشد.");

            existing.Title = workshop.Title;
            existing.Description = workshop.Description;
            existing.WorkshopType = workshop.WorkshopType;
            existing.TargetAudience = workshop.TargetAudience;
            existing.MinAge = workshop.MinAge;
            existing.MaxAge = workshop.MaxAge;
            existing.CategoryId = workshop.CategoryId;
            existing.FacilitatorId = workshop.FacilitatorId;
            existing.FacilitatorName = workshop.FacilitatorName;
            existing.FacilitatorPhone = workshop.FacilitatorPhone;
            existing.SecondFacilitatorId = workshop.SecondFacilitatorId;
            existing.StartDate = workshop.StartDate;
            existing.EndDate = workshop.EndDate;
            existing.TotalSessions = workshop.TotalSessions;
            existing.SessionDurationMinutes = workshop.SessionDurationMinutes;
            existing.TotalHours = workshop.TotalHours;
            existing.ScheduleDescription = workshop.ScheduleDescription;
            existing.Location = workshop.Location;
            existing.RoomId = workshop.RoomId;
            existing.MaxParticipants = workshop.MaxParticipants;
            existing.MinParticipants = workshop.MinParticipants;
            existing.Fee = workshop.Fee;
            existing.EarlyBirdFee = workshop.EarlyBirdFee;
            existing.EarlyBirdDeadline = workshop.EarlyBirdDeadline;
            existing.Status = workshop.Status;
            existing.Tags = workshop.Tags;
            existing.IsOnline = workshop.IsOnline;
            existing.OnlineLink = workshop.OnlineLink;
            existing.CertificateTemplate = workshop.CertificateTemplate;
            // Style and language are normalized on every update, as on create, so stored values
            // always pass through the same normalizers.
            existing.CertificateVisualStyle = CertificateVisualStyles.Normalize(workshop.CertificateVisualStyle);
            existing.CertificateSignatoriesJson = workshop.CertificateSignatoriesJson;
            existing.CertificateLicenseNumber = workshop.CertificateLicenseNumber;
            existing.CertificateLanguage = CertificateLanguages.Normalize(workshop.CertificateLanguage);
            existing.TitleEn = workshop.TitleEn;
            existing.Mode = workshop.Mode;
            existing.Classification = workshop.Classification;
            existing.Prerequisites = workshop.Prerequisites;
            existing.Materials = workshop.Materials;
            existing.ImageUrl = workshop.ImageUrl;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            // CreatedAt, LocalId and IsDeleted are not copied; Version rises by one from the
            // stored value.
            existing.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);
            await db.SaveChangesAsync();
            return existing;
        });

        _offlineFirst?.NudgePush("کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Updated, entityId: result.Id));
        return result;
    }

    /// <summary>
    /// Returns false when no row has this Id; FindAsync does not filter on IsDeleted, so an
    /// already-deleted workshop is marked again.
    /// </summary>
    public async Task<bool> DeleteWorkshopAsync(int id)
    {
        // A false result from the lambda returns false without a nudge or event; the
        // InvalidOperationException below propagates to the caller.
        if (!await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var workshop = await db.Workshops.FindAsync(id);
            if (workshop is null)
                return false;

            // A workshop with received payments or installment plans is not
            // deleted; it has to be cancelled to keep its financial history.
            var hasActiveLedger = await db.WorkshopParticipants.AnyAsync(p =>
                p.WorkshopId == id && !p.IsDeleted &&
                (p.HasInstallmentPlan || p.AmountPaid > 0));
            // The check runs before any field is changed, so a rejected workshop stays untouched
            // and nothing is queued.
            if (hasActiveLedger)
                throw new InvalidOperationException(
                    "کارگاه دارای وجه دریافتی یا اقساط حذف نمی‌شود؛ " +
                    "برای حفظ سابقه مالی، وضعیت کارگاه را لغو کنید.");

            workshop.IsDeleted = true;
            workshop.UpdatedAt = ClinicClock.Now;
            workshop.SyncStatus = SyncStatus.Pending;
            workshop.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, workshop, OperationType.Delete);
            await db.SaveChangesAsync();
            return true;
        }))
            return false;

        _offlineFirst?.NudgePush("کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Workshop, DataChangeType.Deleted, entityId: id));
        return true;
    }

    /// <summary>
    /// All non-deleted workshops are loaded and counted in memory: Ongoing counts as active,
    /// Published as upcoming and Completed as completed. Other statuses add only to the total.
    /// Participants are counted on their own IsDeleted flag only, without looking at their
    /// workshop.
    /// </summary>
    public async Task<WorkshopStats> GetWorkshopStatsAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        var workshops = await db.Workshops.Where(w => !w.IsDeleted).ToListAsync();
        var participantCount = await db.WorkshopParticipants.CountAsync(p => !p.IsDeleted);
        // AmountPaid values are pulled into a list and summed in memory; an empty list sums to 0.
        var totalRevenue = (await db.WorkshopParticipants
            .Where(p => !p.IsDeleted)
            .Select(p => p.AmountPaid)
            .ToListAsync())
            .Sum();
        var stats = new WorkshopStats
        {
            TotalWorkshops = workshops.Count,
            ActiveWorkshops = workshops.Count(w => w.Status == WorkshopStatus.Ongoing),
            UpcomingWorkshops = workshops.Count(w => w.Status == WorkshopStatus.Published),
            CompletedWorkshops = workshops.Count(w => w.Status == WorkshopStatus.Completed),
            TotalParticipants = participantCount,
            TotalRevenue = totalRevenue
        };

        return stats;
    }

    #endregion

    #region WorkshopSession

    /// <summary>
    /// Sessions come back ordered by SessionNumber, with only non-deleted attendances loaded.
    /// </summary>
    public async Task<List<WorkshopSession>> GetSessionsByWorkshopAsync(int workshopId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.WorkshopSessions
            .Include(s => s.Attendances.Where(a => !a.IsDeleted))
            .Where(s => s.WorkshopId == workshopId && !s.IsDeleted)
            .OrderBy(s => s.SessionNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Only a positive WorkshopId is required; the workshop's existence is not checked, and
    /// SessionNumber is stored exactly as passed.
    /// </summary>
    public async Task<WorkshopSession> CreateSessionAsync(WorkshopSession session)
    {
        if (session.WorkshopId <= 0)
            throw new ArgumentException("کارگاه مشخص نشده است.");

        session.CreatedAt = ClinicClock.Now;
        session.UpdatedAt = ClinicClock.Now;
        session.LocalId = Guid.NewGuid();
        session.SyncStatus = SyncStatus.Pending;
        session.Version = 1;

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.WorkshopSessions.Add(session);
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, session, OperationType.Create);
            await db.SaveChangesAsync();
        });

        _offlineFirst?.NudgePush("جلسه کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopSession, DataChangeType.Created, entityId: session.Id));
        return session;
    }

    /// <summary>
    /// WorkshopId and SessionNumber are not copied, so a session cannot move between workshops or
    /// be renumbered here; FindAsync also finds soft-deleted sessions.
    /// </summary>
    public async Task<WorkshopSession> UpdateSessionAsync(WorkshopSession session)
    {
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.WorkshopSessions.FindAsync(session.Id)
                    ?? throw new ArgumentException("جلسه یافت نشد.");

            existing.Title = session.Title;
            existing.Description = session.Description;
            existing.SessionDate = session.SessionDate;
            existing.StartTime = session.StartTime;
            existing.EndTime = session.EndTime;
            existing.Location = session.Location;
            existing.Status = session.Status;
            existing.Notes = session.Notes;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            existing.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);
            await db.SaveChangesAsync();
            return existing;
        });

        _offlineFirst?.NudgePush("جلسه کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopSession, DataChangeType.Updated, entityId: result.Id));
        return result;
    }

    /// <summary>
    /// Soft-deletes the session alone; its attendance rows are left as they are.
    /// </summary>
    public async Task<bool> DeleteSessionAsync(int sessionId)
    {
        if (!await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var session = await db.WorkshopSessions.FindAsync(sessionId);
            if (session == null)
                return false;

            session.IsDeleted = true;
            session.UpdatedAt = ClinicClock.Now;
            session.SyncStatus = SyncStatus.Pending;
            session.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, session, OperationType.Delete);
            await db.SaveChangesAsync();
            return true;
        }))
            return false;

        _offlineFirst?.NudgePush("جلسه کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopSession, DataChangeType.Deleted, entityId: sessionId));
        return true;
    }

    /// <summary>
    /// Appends sessions after the workshop's existing ones. Numbering continues from the highest
    /// non-deleted SessionNumber, and dates start at startDate or at the day after the latest
    /// existing session, whichever is later. Example: sessions 1 to 4 with the last on the 10th and
    /// startDate on the 5th give new sessions from the 11th, numbered from 5. A count of 0 or less
    /// adds nothing but still saves, nudges and publishes.
    /// </summary>
    public async Task<List<WorkshopSession>> AutoGenerateSessionsAsync(
        int workshopId, 
        DateTime startDate, 
        int count, 
        TimeSpan startTime, 
        TimeSpan endTime, 
        DayOfWeek[] days)
    {
        var sessions = new List<WorkshopSession>();

        // Values cast outside Sunday through Saturday do not count as a listed day in this check.
        if (count > 0 && !days.Any(d => d >= DayOfWeek.Sunday && d <= DayOfWeek.Saturday))
            throw new ArgumentException("روزهای برگزاری جلسات مشخص نشده است.");

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var currentDate = startDate;
            // Projecting to int? makes MaxAsync return null for a workshop with no sessions, which
            // becomes 0, so numbering starts at 1.
            var maxExisting = await db.WorkshopSessions
                .Where(s => s.WorkshopId == workshopId && !s.IsDeleted)
                .MaxAsync(s => (int?)s.SessionNumber) ?? 0;
            var maxExistingDate = await db.WorkshopSessions
                .Where(s => s.WorkshopId == workshopId && !s.IsDeleted)
                .MaxAsync(s => (DateTime?)s.SessionDate);
            // The comparison includes the time of day, and the moved start keeps the latest
            // session's time component; for example, a latest session at 10:00 on the 10th moves
            // currentDate to 10:00 on the 11th.
            if (maxExistingDate.HasValue && currentDate <= maxExistingDate.Value)
                currentDate = maxExistingDate.Value.AddDays(1);
            var sessionNumber = maxExisting + 1;

            // Walks one day at a time and adds a session only on the listed weekdays. Example:
            // startDate on a Monday, days {Monday, Wednesday} and count 3 give sessions on Monday,
            // Wednesday and the next Monday. If days is empty or matches no weekday while count is
            // above 0, the call is rejected before the gate is taken.
            while (sessions.Count < count)
            {
                if (days.Contains(currentDate.DayOfWeek))
                {
                    var session = new WorkshopSession
                    {
                        WorkshopId = workshopId,
                        SessionNumber = sessionNumber,
                        Title = $"جلسه {sessionNumber}",
                        SessionDate = currentDate,
                        StartTime = startTime,
                        EndTime = endTime,
                        Status = WorkshopSessionStatus.Scheduled,
                        CreatedAt = ClinicClock.Now,
                        UpdatedAt = ClinicClock.Now,
                        LocalId = Guid.NewGuid(),
                        SyncStatus = SyncStatus.Pending,
                        Version = 1
                    };

                    // All generated sessions are added to one context and written by the single
                    // SaveChangesAsync below, so a failed save stores none of them.
                    db.WorkshopSessions.Add(session);
                    if (_offlineFirst is not null)
                        await _offlineFirst.QueueOperationOnlyAsync(db, session, OperationType.Create);
                    sessions.Add(session);
                    sessionNumber++;
                }
                currentDate = currentDate.AddDays(1);
            }

            await db.SaveChangesAsync();
        });

        _offlineFirst?.NudgePush("جلسه کارگاه");

        // One event is published for the whole batch, without an entityId.
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopSession, DataChangeType.Created));
        return sessions;
    }

    #endregion

    #region WorkshopParticipant

    /// <summary>
    /// Returns non-deleted participants by registration date with their client and all attendance
    /// rows, including deleted ones.
    /// </summary>
    public async Task<List<WorkshopParticipant>> GetParticipantsByWorkshopAsync(int workshopId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.WorkshopParticipants
            .Include(p => p.Client)
            .Include(p => p.Attendances)
            .Where(p => p.WorkshopId == workshopId && !p.IsDeleted)
            .OrderBy(p => p.RegistrationDate)
            .ToListAsync();
    }

    // All participants across workshops (read-only directory). The given
    // workshop and the people already registered in it are excluded. Identical
    // records (same name+phone) appear once, collapsed in memory; results are capped.
    public async Task<List<WorkshopParticipant>> SearchParticipantDirectoryAsync(string query, int excludeWorkshopId)
    {
        using var db = _dbFactory.CreateDbContext();
        // AsNoTracking fits the read-only result, and participants with an empty FullName are left
        // out of the directory.
        var q = db.WorkshopParticipants.AsNoTracking().Where(p => !p.IsDeleted && p.FullName != "");
        if (excludeWorkshopId > 0)
        {
            // People already registered in that workshop are matched by phone and name.
            var already = db.WorkshopParticipants
                .Where(p => p.WorkshopId == excludeWorkshopId && !p.IsDeleted)
                .Select(p => p.Phone + "|" + p.FullName);
            // already is a query that is not executed on its own; it is composed into this filter
            // and runs as part of the single database query below, matching people by the Phone
            // and FullName pair joined with a bar.
            q = q.Where(p => p.WorkshopId != excludeWorkshopId
                && !already.Contains(p.Phone + "|" + p.FullName));
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            // The query is trimmed but not lowercased here, unlike in SearchWorkshopsAsync; it
            // matches name, phone or national id as a substring.
            var q2 = query.Trim();
            q = q.Where(p => p.FullName.Contains(q2) || (p.Phone != null && p.Phone.Contains(q2)) || (p.NationalId != null && p.NationalId.Contains(q2)));
        }
        // The newest 400 matches are fetched before duplicates are collapsed, so the final list
        // can hold fewer than 200 even when more people match.
        var fetched = await q.OrderByDescending(p => p.RegistrationDate).Take(400).ToListAsync();
        // The grouping key trims name and phone and treats a null phone as empty. Because the
        // input is newest first, each group keeps its most recent registration; for example, "Sara
        // " with phone null and "Sara" with phone "" collapse into one entry. The result is sorted
        // by name and capped at 200.
        return fetched.GroupBy(p => (p.FullName.Trim(), (p.Phone ?? string.Empty).Trim())).Select(g => g.First()).OrderBy(p => p.FullName).Take(200).ToList();
    }

    public async Task<WorkshopParticipant> RegisterParticipantAsync(WorkshopParticipant participant)
    {
        // Any money value on a new registration is a financial action and
        // requires permission to manage workshop money.
        if (participant.AmountPaid != 0 || participant.AgreedFee is not null ||
            participant.PaymentStatus != ParticipantPaymentStatus.Pending)
        {
            // The permission check runs before any database access, so a refused caller writes
            // nothing.
            RoleGuard.Require(_userContext, RoleAccess.CanManageWorkshopMoney, "ثبت مالی شرکت‌کننده کارگاه");
        }

        if (participant.WorkshopId <= 0)
            throw new ArgumentException("کارگاه مشخص نشده است.");

        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // The workshop is loaded with its non-deleted participants before the capacity check
            // below.
            var workshop = await db.Workshops.Include(w => w.Participants.Where(p => !p.IsDeleted)).FirstOrDefaultAsync(w => w.Id == participant.WorkshopId && !w.IsDeleted);
            // When the Id does not match, the LocalId of a Workshop object attached to the
            // participant is tried, and a match rewrites WorkshopId to the stored Id.
            if (workshop == null && participant.Workshop is not null && participant.Workshop.LocalId != Guid.Empty)
            {
                workshop = await db.Workshops.Include(w => w.Participants.Where(p => !p.IsDeleted)).FirstOrDefaultAsync(w => w.LocalId == participant.Workshop.LocalId && !w.IsDeleted);
                if (workshop != null)
                    participant.WorkshopId = workshop.Id;
            }
            if (workshop == null)
                throw new ArgumentException("کارگاه یافت نشد.");
            // Replaces any Workshop object the caller attached with the instance tracked by this
            // context.
            participant.Workshop = workshop;

            // The workshop is full when the count reaches the limit; for example, with
            // MaxParticipants 20 and 20 registered, the 21st registration throws.
            if (workshop.CurrentParticipantCount >= workshop.MaxParticipants)
                throw new ArgumentException("ظرفیت کارگاه تکمیل شده است.");

            // A linked client fills in the participant's contact details.
            if (participant.ClientId.HasValue)
            {
                // A ClientId that matches no client is ignored, and the passed-in name and contact
                // details stay as they are.
                var client = await db.Clients.FindAsync(participant.ClientId.Value);
                if (client != null)
                {
                    participant.FullName = client.FullName;
                    // A client without a phone gives an empty string rather than null.
                    participant.Phone = client.Phone ?? string.Empty;
                    participant.Email = client.Email;
                    participant.NationalId = client.NationalId;
                }
            }

            // The name check comes after the client fill, so a linked client can supply the
            // required name.
            if (string.IsNullOrWhiteSpace(participant.FullName))
                throw new ArgumentException("نام شرکت‌کننده الزامی است.");

            // RegistrationDate is always overwritten with the current clinic time, whatever the
            // caller set.
            participant.RegistrationDate = ClinicClock.Now;
            participant.CreatedAt = ClinicClock.Now;
            participant.UpdatedAt = ClinicClock.Now;
            participant.LocalId = Guid.NewGuid();
            participant.SyncStatus = SyncStatus.Pending;
            participant.Version = 1;

            db.WorkshopParticipants.Add(participant);
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, participant, OperationType.Create);
            await db.SaveChangesAsync();
        });

        _offlineFirst?.NudgePush("شرکت‌کننده کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Created, entityId: participant.Id));
        return participant;
    }

    public async Task<WorkshopParticipant> UpdateParticipantAsync(WorkshopParticipant participant)
    {
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.WorkshopParticipants.FindAsync(participant.Id)
                    ?? throw new ArgumentException("شرکت‌کننده یافت نشد.");
            // The version helper is called before the permission and installment checks and before
            // any field is copied onto the stored row.
            ClinicalEditVersion.RequireCurrent(participant, existing);
            // Permission is needed only when one of the three money fields differs from the stored
            // value; edits to other fields need none.
            if (existing.AmountPaid != participant.AmountPaid ||
                existing.AgreedFee != participant.AgreedFee ||
                existing.PaymentStatus != participant.PaymentStatus)
            {
                RoleGuard.Require(_userContext,
                    RoleAccess.CanManageWorkshopMoney,
                    "ویرایش مالی ثبت‌نام کارگاه");
            }
            // With an installment plan, workshop, client and all money fields are locked, while
            // names, contacts, status, certificate fields and notes stay editable.
            if (existing.HasInstallmentPlan &&
                (existing.WorkshopId != participant.WorkshopId ||
                 existing.ClientId != participant.ClientId ||
                 existing.AmountPaid != participant.AmountPaid ||
                 existing.AgreedFee != participant.AgreedFee ||
                 existing.PaymentStatus != participant.PaymentStatus))
                throw new InvalidOperationException(
                    "این ثبت‌نام برنامه اقساط دارد؛ پرداخت و اصلاح مبلغ را از بخش اقساط انجام دهید.");

            // Every listed field, including RegistrationDate and WorkshopId, is taken from the
            // caller; HasInstallmentPlan, LocalId and CreatedAt are not copied.
            existing.WorkshopId = participant.WorkshopId;
            existing.ClientId = participant.ClientId;
            existing.FullName = participant.FullName;
            existing.Phone = participant.Phone;
            existing.Email = participant.Email;
            existing.NationalId = participant.NationalId;
            existing.Age = participant.Age;
            existing.Gender = participant.Gender;
            existing.Status = participant.Status;
            existing.PaymentStatus = participant.PaymentStatus;
            existing.AmountPaid = participant.AmountPaid;
            existing.AgreedFee = participant.AgreedFee;
            existing.PaymentId = participant.PaymentId;
            existing.CertificateStatus = participant.CertificateStatus;
            existing.CertificateNumber = participant.CertificateNumber;
            existing.CertificateDate = participant.CertificateDate;
            existing.RegistrationDate = participant.RegistrationDate;
            existing.Notes = participant.Notes;
            existing.UpdatedAt = ClinicClock.Now;
            existing.SyncStatus = SyncStatus.Pending;
            existing.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);
            await db.SaveChangesAsync();
            return existing;
        });

        _offlineFirst?.NudgePush("شرکت‌کننده کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Updated, entityId: result.Id));
        return result;
    }

    /// <summary>
    /// Returns false when no row has this Id. The installment check runs before the paid-amount
    /// check, so a participant with both gets the installment message.
    /// </summary>
    public async Task<bool> RemoveParticipantAsync(int participantId)
    {
        if (!await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var participant = await db.WorkshopParticipants.FindAsync(participantId);
            if (participant == null)
                return false;
            if (participant.HasInstallmentPlan)
                throw new InvalidOperationException(
                    "ثبت‌نام دارای اقساط حذف نمی‌شود؛ برای حفظ سابقه وجه، وضعیت ثبت‌نام را لغو کنید.");
            if (participant.AmountPaid > 0)
                throw new InvalidOperationException(
                    "ثبت‌نام دارای وجه دریافتی حذف نمی‌شود؛ برای حفظ سابقه وجه، وضعیت ثبت‌نام را لغو کنید.");

            // The participant's attendance rows are not touched by this soft delete.
            participant.IsDeleted = true;
            participant.UpdatedAt = ClinicClock.Now;
            participant.SyncStatus = SyncStatus.Pending;
            participant.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, participant, OperationType.Delete);
            await db.SaveChangesAsync();
            return true;
        }))
            return false;

        _offlineFirst?.NudgePush("شرکت‌کننده کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Deleted, entityId: participantId));
        return true;
    }

    /// <summary>
    /// The role check and the negative-amount check both run before the gate, so no context is
    /// opened for a refused or invalid call.
    /// </summary>
    public async Task<WorkshopParticipant> UpdatePaymentStatusAsync(int participantId, ParticipantPaymentStatus status, decimal amountPaid, int? expectedVersion = null)
    {
        RoleGuard.Require(_userContext, RoleAccess.CanManageWorkshopMoney, "ثبت پرداخت کارگاه");
        if (amountPaid < 0)
            throw new InvalidOperationException("مبلغ پرداخت کارگاه نمی‌تواند منفی باشد.");
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var participant = await db.WorkshopParticipants.FindAsync(participantId)
                                   ?? throw new ArgumentException("شرکت‌کننده یافت نشد.");
            // A deleted row and a version mismatch give the same message; without expectedVersion
            // only the deleted state is checked.
            if (participant.IsDeleted || (expectedVersion.HasValue && expectedVersion.Value != participant.Version))
                throw new InvalidOperationException("این رکورد در همین فاصله تغییر کرده است؛ پنجره را ببندید و دوباره باز کنید.");
            // Participants with installment plans are rejected here, so their payments cannot be
            // set through this method.
            if (participant.HasInstallmentPlan)
                throw new InvalidOperationException("این ثبت‌نام برنامه اقساط دارد؛ پرداخت را از بخش اقساط انجام دهید.");
            // Status and amount are stored exactly as given; a status that does not match the
            // amount is not checked.
            participant.PaymentStatus = status;
            participant.AmountPaid = amountPaid;
            participant.UpdatedAt = ClinicClock.Now;
            participant.SyncStatus = SyncStatus.Pending;
            participant.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, participant, OperationType.Update);
            await db.SaveChangesAsync();
            return participant;
        });

        _offlineFirst?.NudgePush("پرداخت کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Updated, entityId: participantId));
        return result;
    }

    public async Task<WorkshopParticipant> IssueCertificateAsync(int participantId)
    {
        // The first check runs on a separate context outside the gate and is repeated inside it on
        // a fresh context, since the record can change between the two reads.
        using (var pre = await _dbFactory.CreateDbContextAsync())
        {
            var p = await pre.WorkshopParticipants.FirstOrDefaultAsync(x => x.Id == participantId && !x.IsDeleted); if (p == null) throw new ArgumentException("شرکت‌کننده یافت نشد."); if (p.CertificateStatus == CertificateStatus.Issued && !string.IsNullOrEmpty(p.CertificateNumber)) throw new InvalidOperationException("گواهی قبلاً صادر شده است.");
        }
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var participant = await db.WorkshopParticipants.FirstOrDefaultAsync(p => p.Id == participantId && !p.IsDeleted)
                                   ?? throw new ArgumentException("شرکت‌کننده یافت نشد.");
            // Only an Issued status with a non-empty number blocks issuing; a Revoked certificate,
            // or an Issued one without a number, gets a new number.
            if (participant.CertificateStatus == CertificateStatus.Issued && !string.IsNullOrEmpty(participant.CertificateNumber))
                throw new InvalidOperationException("گواهی قبلاً صادر شده است.");
            var pc = new System.Globalization.PersianCalendar();
            // The year comes from the Persian calendar applied to ClinicClock.Now, not from the
            // Gregorian year.
            var jalaliYear = pc.GetYear(ClinicClock.Now);
            // The sequence starts at one more than the count of non-deleted participants in this
            // workshop that already hold a non-empty number, and skips any number already held by
            // a participant of this workshop. For workshop 7 with three numbered
            // participants, the result is "WS-<Jalali year>-0007-004". Formats D4 and D3 only pad
            // with zeros; larger values print in full.
            var existingCount = await db.WorkshopParticipants.CountAsync(p => p.WorkshopId == participant.WorkshopId && !p.IsDeleted && p.CertificateNumber != null && p.CertificateNumber != "") + 1;
            // The used set includes numbers held by deleted participants while the starting count
            // does not. Example: numbers 001 and 002 where 001 belongs to a deleted participant
            // give a count of 1 plus 1, so 2; 002 is taken, so 003 is issued.
            var usedNumbers = (await db.WorkshopParticipants
                .Where(p => p.WorkshopId == participant.WorkshopId && p.CertificateNumber != null)
                .Select(p => p.CertificateNumber)
                .ToListAsync()).ToHashSet();
            while (usedNumbers.Contains($"WS-{jalaliYear}-{participant.WorkshopId:D4}-{existingCount:D3}"))
                existingCount++;
            participant.CertificateNumber = $"WS-{jalaliYear}-{participant.WorkshopId:D4}-{existingCount:D3}";

            // The certificate date is set to the issue time, and the version rises by one.
            participant.CertificateStatus = CertificateStatus.Issued;
            participant.CertificateDate = ClinicClock.Now;
            participant.UpdatedAt = ClinicClock.Now;
            participant.SyncStatus = SyncStatus.Pending;
            participant.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, participant, OperationType.Update);
            await db.SaveChangesAsync();
            return participant;
        });

        _offlineFirst?.NudgePush("گواهی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Updated, entityId: participantId));
        return result;
    }

    /// <summary>
    /// ویرایش شماره و تاریخ گواهی صادرشده. یکتایی شماره در هر کارگاه
    /// بررسی می‌شود؛ خطا دقیقاً یک پیام قابل نمایش است.
    /// </summary>
    public async Task<WorkshopParticipant> UpdateCertificateDetailsAsync(
        int participantId, string certificateNumber, DateTime certificateDate)
    {
        // A null number becomes an empty string, so the whitespace check below rejects it with the
        // same message.
        var trimmed = (certificateNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("شماره گواهی نمی‌تواند خالی باشد.");

        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var p = await db.WorkshopParticipants.FindAsync(participantId)
                ?? throw new ArgumentException("شرکت‌کننده یافت نشد.");
            // Only NotIssued is rejected, so a Revoked certificate can still have its number and
            // date edited.
            if (p.CertificateStatus == CertificateStatus.NotIssued)
                throw new InvalidOperationException("ابتدا گواهی را صادر کنید، سپس شماره و تاریخ را ویرایش کنید.");

            // Uniqueness is checked only among other non-deleted participants of the same
            // workshop, by exact match on the trimmed value.
            var duplicate = await db.WorkshopParticipants.AnyAsync(x =>
                x.WorkshopId == p.WorkshopId && x.Id != p.Id && !x.IsDeleted
                && x.CertificateNumber == trimmed);
            if (duplicate)
                throw new InvalidOperationException(
                    $"شماره «{trimmed}» قبلاً برای شرکت‌کننده دیگری در همین کارگاه ثبت شده است.");

            p.CertificateNumber = trimmed;
            // The date is stored as given, without checks against the registration or workshop
            // dates.
            p.CertificateDate = certificateDate;
            p.UpdatedAt = ClinicClock.Now;
            p.SyncStatus = SyncStatus.Pending;
            p.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, p, OperationType.Update);
            await db.SaveChangesAsync();
            return p;
        });

        _offlineFirst?.NudgePush("گواهی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Updated, entityId: participantId));
        return result;
    }

    /// <summary>
    /// No status check is done first, so even a never-issued certificate becomes Revoked; the
    /// number and date are kept, and FindAsync also finds deleted participants.
    /// </summary>
    public async Task<WorkshopParticipant> RevokeCertificateAsync(int participantId)
    {
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var participant = await db.WorkshopParticipants.FindAsync(participantId)
                                   ?? throw new ArgumentException("شرکت‌کننده یافت نشد.");

            participant.CertificateStatus = CertificateStatus.Revoked;
            participant.UpdatedAt = ClinicClock.Now;
            participant.SyncStatus = SyncStatus.Pending;
            participant.Version++;

            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, participant, OperationType.Update);
            await db.SaveChangesAsync();
            return participant;
        });

        _offlineFirst?.NudgePush("گواهی کارگاه");

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopParticipant, DataChangeType.Updated, entityId: participantId));
        return result;
    }

    /// <summary>
    /// Returns a percentage from 0 to 100, or 0 for a missing or deleted participant. Example:
    /// sessions 1 and 2 Completed, session 3 Scheduled with an Absent record and session 4
    /// Scheduled with none give counted sessions {1, 2, 3}; Present at 1 and Late at 2 give 2 / 3 *
    /// 100, about 66.67.
    /// </summary>
    public async Task<double> GetParticipantAttendanceRateAsync(int participantId)
    {
        using var db = _dbFactory.CreateDbContext();
        var participant = await db.WorkshopParticipants.FirstOrDefaultAsync(p => p.Id == participantId && !p.IsDeleted);
        if (participant == null)
            return 0;

        var sessions = await db.WorkshopSessions
            .Where(s => s.WorkshopId == participant.WorkshopId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Status })
            .ToListAsync();

        // Attendance rows for deleted sessions are read but never counted, because
        // countedSessionIds comes only from non-deleted sessions.
        var attendances = await db.WorkshopAttendances
            .Where(a => a.ParticipantId == participantId && !a.IsDeleted)
            .Select(a => new { a.WorkshopSessionId, a.AttendanceStatus })
            .ToListAsync();
        var recordedSessionIds = attendances
            .Select(a => a.WorkshopSessionId)
            .ToHashSet();

        // A session counts when it is completed or in progress, or when
        // attendance was already recorded for it.
        var countedSessionIds = sessions
            .Where(s => s.Status == WorkshopSessionStatus.Completed
                     || s.Status == WorkshopSessionStatus.InProgress
                     || recordedSessionIds.Contains(s.Id))
            .Select(s => s.Id)
            .ToHashSet();
        // Returning early avoids a division by zero when no session has started and nothing has
        // been recorded.
        if (countedSessionIds.Count == 0)
            return 0;

        var attended = attendances.Count(a => countedSessionIds.Contains(a.WorkshopSessionId)
                                                      && (a.AttendanceStatus == WorkshopAttendanceStatus.Present
                                                          || a.AttendanceStatus == WorkshopAttendanceStatus.Late));

        // The cast to double comes before the division, so 2 / 3 gives 0.667 instead of the
        // integer 0.
        return (double)attended / countedSessionIds.Count * 100;
    }

    #endregion

    #region WorkshopAttendance

    /// <summary>
    /// Orders by participant name and loads each participant's client; attendance on deleted
    /// participants is still returned.
    /// </summary>
    public async Task<List<WorkshopAttendance>> GetAttendanceBySessionAsync(int sessionId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.WorkshopAttendances
            .Include(a => a.Participant).ThenInclude(p => p.Client)
            .Where(a => a.WorkshopSessionId == sessionId && !a.IsDeleted)
            .OrderBy(a => a.Participant.FullName)
            .ToListAsync();
    }

    /// <summary>
    /// Upserts the single non-deleted attendance for a session and participant pair. An existing
    /// row gets the status, times and notes with its version raised; otherwise the passed instance
    /// is stamped and inserted. No event is published here; BulkRecordAttendanceAsync publishes one
    /// after its batch.
    /// </summary>
    public async Task<WorkshopAttendance> RecordAttendanceAsync(WorkshopAttendance attendance)
    {
        var result = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // If several non-deleted rows exist for the pair, only the first one found is updated.
            var existing = await db.WorkshopAttendances.FirstOrDefaultAsync(a =>
                a.WorkshopSessionId == attendance.WorkshopSessionId &&
                a.ParticipantId == attendance.ParticipantId && !a.IsDeleted);

            if (existing != null)
            {
                existing.AttendanceStatus = attendance.AttendanceStatus;
                existing.CheckInTime = attendance.CheckInTime;
                existing.CheckOutTime = attendance.CheckOutTime;
                existing.Notes = attendance.Notes;
                existing.UpdatedAt = ClinicClock.Now;
                existing.SyncStatus = SyncStatus.Pending;
                existing.Version++;

                if (_offlineFirst is not null)
                    await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Update);
                await db.SaveChangesAsync();
                return existing;
            }

            attendance.CreatedAt = ClinicClock.Now;
            attendance.UpdatedAt = ClinicClock.Now;
            attendance.LocalId = Guid.NewGuid();
            attendance.SyncStatus = SyncStatus.Pending;
            attendance.Version = 1;

            db.WorkshopAttendances.Add(attendance);
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, attendance, OperationType.Create);
            await db.SaveChangesAsync();
            return attendance;
        });

        _offlineFirst?.NudgePush("حضور و غیاب کارگاه");

        return result;
    }

    /// <summary>
    /// Each attendance is written through RecordAttendanceAsync in its own gate call, so a failure
    /// partway leaves earlier rows saved and skips the event.
    /// </summary>
    public async Task BulkRecordAttendanceAsync(int sessionId, List<WorkshopAttendance> attendances)
    {
        foreach (var attendance in attendances)
        {
            // The session id from the argument overrides whatever each attendance carried.
            attendance.WorkshopSessionId = sessionId;
            await RecordAttendanceAsync(attendance);
        }

        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.WorkshopSession, DataChangeType.Updated, entityId: sessionId));
    }

    /// <summary>
    /// Ordered by session number; attendance on deleted sessions is not filtered out here.
    /// </summary>
    public async Task<List<WorkshopAttendance>> GetAttendanceByParticipantAsync(int participantId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.WorkshopAttendances
            .Include(a => a.Session)
            .Where(a => a.ParticipantId == participantId && !a.IsDeleted)
            .OrderBy(a => a.Session.SessionNumber)
            .ToListAsync();
    }

    #endregion

    /// <summary>
    /// Collects every failed rule before throwing, so one ArgumentException lists them all, one per
    /// line. Example: an empty title and a capacity of 0 give a two-line message. An EndDate equal
    /// to StartDate passes, and an absent EndDate is not checked.
    /// </summary>
    private void ValidateWorkshop(Workshop workshop)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(workshop.Title))
            errors.Add("عنوان کارگاه الزامی است.");
        if (workshop.MaxParticipants <= 0)
            errors.Add("ظرفیت باید بیشتر از صفر باشد.");
        if (workshop.TotalSessions <= 0)
            errors.Add("تعداد جلسات باید بیشتر از صفر باشد.");
        if (workshop.SessionDurationMinutes <= 0)
            errors.Add("مدت زمان باید بیشتر از صفر باشد.");
        if (workshop.Fee < 0)
            errors.Add("هزینه نمی‌تواند منفی باشد.");
        // Only a strictly earlier EndDate is rejected, and the comparison includes the time of
        // day.
        if (workshop.EndDate.HasValue && workshop.EndDate.Value < workshop.StartDate)
            errors.Add("تاریخ پایان نمی‌تواند قبل از تاریخ شروع باشد.");

        if (errors.Count > 0)
            throw new ArgumentException(string.Join("\n", errors));
    }
}
