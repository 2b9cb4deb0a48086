/*
 * Reads and edits the single clinic record, its weekly working-day rows and its holidays, and
 * answers whether a given date is open and with which hours. Each call opens its own short-lived
 * DbContext from the factory. Edits first pass the RoleGuard permission check, then run their
 * database work inside the write gate. Most edits go through the offline-first service so they are
 * queued for sync; the non-queued clinic save writes directly instead. Closure is decided by
 * checking holidays first, then the resolved working-week row for the date's weekday.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services
{
    public class ClinicService : IClinicService
    {
        /// <summary>
        /// Each method creates and disposes its own context from this factory, so no tracked entity
        /// outlives the call that loaded it.
        /// </summary>
        private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
        private readonly IOfflineFirstService _offlineFirst;
        private readonly IDbWriteGate _writeGate;
        /// <summary>
        /// Optional; it is passed to RoleGuard.Require as is, so what happens when it is null
        /// depends on RoleGuard.
        /// </summary>
        private readonly ICurrentUserContext? _currentUser;

        public ClinicService(
            IDbContextFactory<ClinicDbContext> dbFactory,
            IOfflineFirstService offlineFirst,
            IDbWriteGate writeGate,
            ICurrentUserContext? currentUser = null)
        {
            _dbFactory = dbFactory;
            _offlineFirst = offlineFirst;
            _writeGate = writeGate;
            _currentUser = currentUser;
        }

        public async Task<Clinic?> GetClinicAsync()
        {
            // Only soft-deleted holidays are filtered out of the include; working days are loaded
            // whether deleted or not.
            await using var db = _dbFactory.CreateDbContext();
            return await db.Clinics
                .Include(c => c.WorkingDays)
                .Include(c => c.Holidays.Where(h => !h.IsDeleted))
                .FirstOrDefaultAsync();
        }

        public async Task<ClinicSaveResult> SaveClinicAsync(Clinic clinic, bool queueForSync = true)
        {
            // The guard runs before the try, so an exception from it reaches the caller instead of
            // becoming a failed ClinicSaveResult.
            RoleGuard.Require(_currentUser, RoleAccess.CanEditClinicSettings, "ویرایش تنظیمات کلینیک");
            try
            {
                Clinic? existing;
                // This read context is disposed at once, so existing is detached; each later write
                // must either hand it to the offline-first service or reload it in a new context.
                await using (var readDb = _dbFactory.CreateDbContext())
                {
                    existing = await readDb.Clinics.FirstOrDefaultAsync();
                }
                if (existing is not null)
                {
                    // Name and LogoData are always overwritten, so a null logo clears the stored
                    // one. The other fields keep the stored value when the incoming one is null.
                    // For example, a null Phone leaves the saved phone unchanged.
                    existing.Name = clinic.Name;
                    existing.Address = clinic.Address ?? existing.Address;
                    existing.Phone = clinic.Phone ?? existing.Phone;
                    existing.Email = clinic.Email ?? existing.Email;
                    existing.Description = clinic.Description ?? existing.Description;
                    existing.LogoData = clinic.LogoData;

                    if (queueForSync)
                    {
                        await _offlineFirst.SaveAndQueueAsync(existing, OperationType.Update);
                    }
                    else
                    {
                        // Without sync queuing, the timestamp and version are bumped here by hand
                        // before the values are copied into the write context.
                        existing.UpdatedAt = ClinicClock.Now;
                        existing.Version++;
                        await _writeGate.RunAsync(async () =>
                        {
                            await using var db = _dbFactory.CreateDbContext();
                            // The row is reloaded so SetValues copies every scalar property of the
                            // detached object onto a tracked entity. If the row vanished in the
                            // meantime nothing is written, yet success is still returned.
                            var e = await db.Clinics.FirstOrDefaultAsync(c => c.Id == existing.Id);
                            if (e is not null)
                            {
                                db.Entry(e).CurrentValues.SetValues(existing);
                                await db.SaveChangesAsync();
                            }
                        });
                    }
                    return new ClinicSaveResult
                    {
                        Success = true,
                        Message = "اطلاعات کلینیک با موفقیت ذخیره شد",
                        Clinic = existing
                    };
                }

                // From here on there is no existing row, so the incoming object becomes the
                // clinic; an empty LocalId is replaced so the record has a sync identity.
                clinic.CreatedAt = ClinicClock.Now;
                if (clinic.LocalId == Guid.Empty)
                    clinic.LocalId = Guid.NewGuid();
                if (queueForSync)
                {
                    await _offlineFirst.SaveAndQueueAsync(clinic, OperationType.Create);
                }
                else
                {
                    // A clinic written without queuing is marked Synced, so it is never treated as
                    // pending.
                    clinic.SyncStatus = SyncStatus.Synced;
                    await _writeGate.RunAsync(async () =>
                    {
                        await using var db = _dbFactory.CreateDbContext();
                        await db.Clinics.AddAsync(clinic);
                        await db.SaveChangesAsync();
                    });
                }
                return new ClinicSaveResult
                {
                    Success = true,
                    Message = "اطلاعات کلینیک با موفقیت ذخیره شد",
                    Clinic = clinic
                };
            }
            catch (Exception ex)
            {
                return new ClinicSaveResult
                {
                    Success = false,
                    Message = $"خطا در ذخیره اطلاعات کلینیک: {ex.Message}"
                };
            }
        }

        public async Task<bool> IsClinicSetupCompleteAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            var clinic = await db.Clinics.FirstOrDefaultAsync();
            // Setup counts as complete only when a clinic row exists with a name that is not
            // blank.
            return clinic is not null && !string.IsNullOrWhiteSpace(clinic.Name);
        }

        public async Task<List<WorkingDay>> GetWorkingDaysAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            // With no clinic, Resolve still receives an empty list, so callers get whatever
            // default week it builds instead of an empty result.
            var clinic = await db.Clinics.FirstOrDefaultAsync(c => !c.IsDeleted);

            if (clinic is null)
                return ClinicWorkingWeek.Resolve(Array.Empty<WorkingDay>());

            return ClinicWorkingWeek.Resolve(await db.WorkingDays
                .Where(w => w.ClinicId == clinic.Id && !w.IsDeleted)
                .OrderBy(w => w.DayOfWeek)
                .ToListAsync());
        }

        public async Task<bool> SaveWorkingDaysAsync(List<WorkingDay> workingDays)
        {
            // Like the other guarded edits, this check is outside the try, so its exception is not
            // turned into false.
            RoleGuard.Require(_currentUser, RoleAccess.CanEditTechnicalSettings, "ویرایش ساعات کاری");
            try
            {
                return await _writeGate.RunAsync(async () =>
                {
                    await using var db = _dbFactory.CreateDbContext();
                    var clinic = await db.Clinics.FirstOrDefaultAsync();

                    // A named placeholder clinic is saved first so that it has an Id before it is
                    // used as ClinicId on new rows.
                    if (clinic is null)
                    {
                        // Create a default clinic if none exists
                        clinic = new Clinic { Name = "کلینیک" };
                        await db.Clinics.AddAsync(clinic);
                        await db.SaveChangesAsync();
                    }

                    var existing = await db.WorkingDays.Where(w => w.ClinicId == clinic.Id).ToListAsync();
                    // Rows are keyed by weekday. Duplicate weekdays among stored rows make
                    // ToDictionary throw, which the outer catch turns into false.
                    var byDay = existing.ToDictionary(w => w.DayOfWeek);
                    var incomingDays = workingDays.Select(w => w.DayOfWeek).ToHashSet();
                    var now = ClinicClock.Now;

                    // Upsert by weekday: a matching row is updated and undeleted, otherwise a new
                    // row is created with version 1. For example, stored Sat and Mon with incoming
                    // Sat and Sun gives Sat updated, Sun created and Mon soft-deleted below.
                    foreach (var incoming in workingDays)
                    {
                        if (byDay.TryGetValue(incoming.DayOfWeek, out var row))
                        {
                            row.IsWorkingDay = incoming.IsWorkingDay;
                            row.StartTime = incoming.StartTime;
                            row.EndTime = incoming.EndTime;
                            row.BreakStartTime = incoming.BreakStartTime;
                            row.BreakEndTime = incoming.BreakEndTime;
                            row.IsDeleted = false;
                            row.SyncStatus = SyncStatus.Pending;
                            row.UpdatedAt = now;
                            row.Version++;
                            // The queued operation is given this same context, and the single
                            // SaveChangesAsync at the end commits rows and queue entries together.
                            await _offlineFirst.QueueOperationOnlyAsync(db, row, OperationType.Update);
                            continue;
                        }

                        var created = new WorkingDay
                        {
                            ClinicId = clinic.Id,
                            DayOfWeek = incoming.DayOfWeek,
                            IsWorkingDay = incoming.IsWorkingDay,
                            StartTime = incoming.StartTime,
                            EndTime = incoming.EndTime,
                            BreakStartTime = incoming.BreakStartTime,
                            BreakEndTime = incoming.BreakEndTime,
                            LocalId = incoming.LocalId == Guid.Empty ? Guid.NewGuid() : incoming.LocalId,
                            SyncStatus = SyncStatus.Pending,
                            Version = 1,
                            CreatedAt = now,
                            UpdatedAt = now
                        };
                        await db.WorkingDays.AddAsync(created);
                        await _offlineFirst.QueueOperationOnlyAsync(db, created, OperationType.Create);
                    }

                    // Weekdays absent from the input are soft-deleted with a queued Delete rather
                    // than removed, so sync can replay the deletion; rows that are already deleted
                    // are skipped.
                    foreach (var stale in existing.Where(w => !incomingDays.Contains(w.DayOfWeek) && !w.IsDeleted))
                    {
                        stale.IsDeleted = true;
                        stale.SyncStatus = SyncStatus.Pending;
                        stale.UpdatedAt = now;
                        stale.Version++;
                        await _offlineFirst.QueueOperationOnlyAsync(db, stale, OperationType.Delete);
                    }

                    await db.SaveChangesAsync();
                    return true;
                });
            }
            catch
            {
                // Every failure, including the guard-free database errors above, is reported only
                // as false with no detail.
                return false;
            }
        }

        public async Task<List<Holiday>> GetHolidaysAsync()
        {
            await using var db = _dbFactory.CreateDbContext();
            var clinic = await db.Clinics.FirstOrDefaultAsync();
            // Unlike GetWorkingDaysAsync, this looks up the first clinic without checking
            // IsDeleted.
            if (clinic is null) return new List<Holiday>();
            return await db.Holidays
                .Where(h => h.ClinicId == clinic.Id && !h.IsDeleted)
                .OrderBy(h => h.Date)
                .ToListAsync();
        }

        public async Task<bool> AddHolidayAsync(Holiday holiday)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditClinicSettings, "ویرایش تنظیمات کلینیک");
            try
            {
                // Returns false without writing when no clinic exists, since a holiday needs a
                // ClinicId.
                return await _writeGate.RunAsync(async () =>
                {
                    await using var db = _dbFactory.CreateDbContext();
                    var clinic = await db.Clinics.FirstOrDefaultAsync();
                    if (clinic is null) return false;

                    // The caller's ClinicId, sync state, timestamps and version are overwritten so
                    // the new holiday always starts as pending version 1 of the current clinic.
                    holiday.ClinicId = clinic.Id;
                    if (holiday.LocalId == Guid.Empty)
                        holiday.LocalId = Guid.NewGuid();
                    holiday.SyncStatus = SyncStatus.Pending;
                    holiday.CreatedAt = ClinicClock.Now;
                    holiday.UpdatedAt = ClinicClock.Now;
                    holiday.Version = 1;
                    await db.Holidays.AddAsync(holiday);
                    if (_offlineFirst is not null)
                        await _offlineFirst.QueueOperationOnlyAsync(db, holiday, OperationType.Create);
                    await db.SaveChangesAsync();
                    return true;
                });
            }
            catch { return false; }
        }

        public async Task<bool> RemoveHolidayAsync(int holidayId)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditClinicSettings, "ویرایش تنظیمات کلینیک");
            try
            {
                return await _writeGate.RunAsync(async () =>
                {
                    await using var db = _dbFactory.CreateDbContext();
                    var holiday = await db.Holidays.FindAsync(holidayId);
                    // An already deleted holiday reports false, so deleting twice does not bump
                    // the version or queue a second Delete.
                    if (holiday is null || holiday.IsDeleted) return false;
                    // Soft delete so sync can replay the tombstone
                    holiday.IsDeleted = true;
                    holiday.UpdatedAt = ClinicClock.Now;
                    // A missing LocalId is filled before queuing, so the Delete operation has a
                    // sync identity to refer to.
                    if (holiday.LocalId == Guid.Empty)
                        holiday.LocalId = Guid.NewGuid();
                    holiday.SyncStatus = SyncStatus.Pending;
                    holiday.Version++;
                    if (_offlineFirst is not null)
                        await _offlineFirst.QueueOperationOnlyAsync(db, holiday, OperationType.Delete);
                    await db.SaveChangesAsync();
                    return true;
                });
            }
            catch { return false; }
        }

        public async Task<bool> IsHolidayAsync(DateTime date)
        {
            await using var db = _dbFactory.CreateDbContext();
            // The id is projected as nullable, so it is null when no non-deleted clinic exists.
            int? clinicId = await db.Clinics.Where(c => !c.IsDeleted).Select(c => (int?)c.Id).FirstOrDefaultAsync();
            // Matching rules live in TherapistFirstFree.HolidayMatches.
            var holidays = await db.Holidays
                .AsNoTracking()
                .Where(h => h.ClinicId == clinicId && h.IsActive && !h.IsDeleted)
                .ToListAsync();
            // Holidays are loaded into memory and matched in code because the matching is done by
            // a .NET method that the query cannot translate.
            return holidays.Any(h => TherapistFirstFree.HolidayMatches(h, date));
        }

        public async Task<bool> IsWorkingDayAsync(DateTime date)
        {
            // A date counts as a working day exactly when hours can be produced for it, so
            // holidays and closed weekdays both give false.
            var hours = await GetWorkingHoursAsync(date);
            return hours is not null;
        }

        public async Task<WorkingHours?> GetWorkingHoursAsync(DateTime date)
        {
            // Holidays first: a date matching an IsActive Holiday is closed even on a configured working day
            if (await IsHolidayAsync(date))
                return null;
            // Single throws unless exactly one resolved row maps to the date's weekday, so the
            // resolved week must hold one row per weekday.
            var workingDays = await GetWorkingDaysAsync();
            var workingDay = workingDays.Single(row => row.DayOfWeek.ToStandardDayOfWeek() == date.DayOfWeek);
            
            if (!workingDay.IsWorkingDay)
                return null;
            
            // Break times are copied as stored; this method does not check them against the start
            // and end times.
            return new WorkingHours
            {
                StartTime = workingDay.StartTime,
                EndTime = workingDay.EndTime,
                BreakStartTime = workingDay.BreakStartTime,
                BreakEndTime = workingDay.BreakEndTime,
                IsWorkingDay = true
            };
        }
    }

    /// <summary>
    /// Holds the signed-in user and raises Changed when a field that affects access changes.
    /// </summary>
    public sealed class CurrentUserContext : ClinicManager.Core.Interfaces.ICurrentUserContext
    {
        private ClinicManager.Core.Models.User? _current;

        public ClinicManager.Core.Models.User? Current
        {
            get => _current;
            set
            {
                var old = _current;
                _current = value;
                // Only Id, ClinicId, Role, IsActive and CanLogin are compared, so swapping in an
                // object that differs only in other fields raises nothing. Going from null to a
                // user makes old?.Id null while value?.Id is not, so the event fires; setting null
                // over null does not.
                if (old?.Id != value?.Id || old?.ClinicId != value?.ClinicId
                    || old?.Role != value?.Role || old?.IsActive != value?.IsActive
                    || old?.CanLogin != value?.CanLogin)
                    Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler? Changed;
    }
}
