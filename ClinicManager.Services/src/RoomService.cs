/*
 * Manages clinic rooms: reads come from the local database first or, for availability and
 * schedules, from the remote API, and writes go through the offline-first service, which saves
 * locally and queues the change for sync. Each read or write opens its own short-lived context
 * from the factory and disposes it before any remote call or queued save. Availability and
 * schedule queries try the API only while online and fall back to local appointments when offline
 * or when the call throws. Mutating methods first pass a role check, and rooms fetched remotely by
 * id are cached locally through the write gate.
 */
using ClinicManager.Api;
using ClinicManager.Core.Exceptions;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services
{
    public class RoomService : IRoomService
    {
        private readonly IApiClient _apiClient;
        private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
        private readonly IOfflineFirstService _offlineFirst;
        private readonly ILicenseService _licenseService;
        private readonly IDbWriteGate _writeGate;
        private readonly ILogger<RoomService>? _logger;
        private readonly ICurrentUserContext? _currentUser;

        public RoomService(
            IApiClient apiClient,
            IDbContextFactory<ClinicDbContext> dbFactory,
            IOfflineFirstService offlineFirst,
            ILicenseService licenseService,
            IDbWriteGate writeGate,
            ILogger<RoomService>? logger = null,
            ICurrentUserContext? currentUser = null)
        {
            _apiClient = apiClient;
            _dbFactory = dbFactory;
            _offlineFirst = offlineFirst;
            _licenseService = licenseService;
            _writeGate = writeGate;
            _logger = logger;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Inclusive range 1 to 1000, so a capacity of 0 throws and 1000 passes; both CreateAsync
        /// and UpdateAsync call this before touching the database.
        /// </summary>
        private static void ValidateCapacity(int capacity)
        {
            if (capacity < 1 || capacity > 1000)
                throw new ArgumentException("ظرفیت اتاق باید بین ۱ تا ۱۰۰۰ نفر باشد", nameof(capacity));
        }

        /// <summary>
        /// Soft-deleted rooms are hidden; inactive ones are kept, so the list suits management
        /// screens, ordered by DisplayOrder and then by name.
        /// </summary>
        public async Task<List<Room>> GetAllAsync()
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Rooms
                .Where(r => !r.IsDeleted)
                .OrderBy(r => r.DisplayOrder)
                .ThenBy(r => r.Name)
                .ToListAsync();
        }

        public async Task<List<Room>> GetActiveAsync()
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Rooms
                .Where(r => r.IsActive && !r.IsDeleted)
                .OrderBy(r => r.DisplayOrder)
                .ThenBy(r => r.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Lookup is local-first: the API is called only when no non-deleted local row matches and
        /// the service reports online. A remote hit is cached before being returned; an API failure
        /// is logged and null is returned.
        /// </summary>
        public async Task<Room?> GetByIdAsync(int id)
        {
            Room? local;
            using (var db = _dbFactory.CreateDbContext())
            {
                local = await db.Rooms
                    .FirstOrDefaultAsync(r => r.Id == id && !r.IsDeleted);
            }

            if (local != null) return local;

            try
            {
                if (_offlineFirst.IsOnline)
                {
                    var remote = await _apiClient.GetRoomAsync(id);
                    if (remote != null)
                    {
                        await CacheRoomAsync(remote);
                        return remote;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "API call failed, falling back to local data");
            }
            return local;
        }

        /// <summary>
        /// After the role check and capacity validation, the license limit is enforced by counting
        /// active, non-deleted rooms, so inactive rooms do not use up the allowance.
        /// </summary>
        public async Task<Room> CreateAsync(Room room)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditTechnicalSettings, "ایجاد اتاق");

            ValidateCapacity(room.Capacity);
            var maxRoomsAllowed = _licenseService.GetMaxRooms();
            // A limit of 0 or int.MaxValue skips the count entirely. With a limit of 5 and five
            // active rooms, the count of 5 is at least 5, so creation throws.
            if (maxRoomsAllowed > 0 && maxRoomsAllowed < int.MaxValue)
            {
                using var db = _dbFactory.CreateDbContext();
                var currentCount = await db.Rooms.CountAsync(r => !r.IsDeleted && r.IsActive);
                if (currentCount >= maxRoomsAllowed)
                {
                    throw new LicenseLimitException(
                        $"تعداد اتاق‌ها به حداکثر مجاز ({maxRoomsAllowed} اتاق) رسیده است. " +
                        $"برای افزودن اتاق جدید، لایسنس خود را ارتقا دهید.");
                }
            }

            // Sync metadata is set here, before the save, so the queued create carries a fresh
            // LocalId, Pending status and Version 1.
            room.LocalId = Guid.NewGuid();
            room.SyncStatus = SyncStatus.Pending;
            room.CreatedAt = ClinicClock.Now;
            room.UpdatedAt = ClinicClock.Now;
            room.Version = 1;
            // The save itself is asked not to nudge; the push is nudged explicitly on the next
            // line, whether or not the service is online.
            var saved = await _offlineFirst.SaveAndQueueAsync(room, OperationType.Create, nudge: false);
            _offlineFirst.NudgePush("ثبت اتاق");
            return saved;
        }

        public async Task<Room> UpdateAsync(Room room)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditTechnicalSettings, "ویرایش اتاق");

            ValidateCapacity(room.Capacity);

            // The match is tried by server Id first and then by LocalId, so a room that has not
            // yet been assigned a server Id can still be found.
            Room? existingLocal;
            using (var db = _dbFactory.CreateDbContext())
            {
                existingLocal = await db.Rooms.FirstOrDefaultAsync(r => r.Id == room.Id);
                if (existingLocal == null)
                {
                    existingLocal = await db.Rooms.FirstOrDefaultAsync(r => r.LocalId == room.LocalId);
                }
            }

            // The stored LocalId and Version are copied onto the incoming room so the queued
            // update refers to the same local record. When no match exists, the caller's values
            // are sent as they are.
            if (existingLocal != null)
            {
                room.LocalId = existingLocal.LocalId;
                room.Version = existingLocal.Version;
            }

            var saved = await _offlineFirst.SaveAndQueueAsync(room, OperationType.Update);
            if (_offlineFirst.IsOnline)
                _offlineFirst.NudgePush("ثبت یا ویرایش اتاق");
            return saved;
        }

        /// <summary>
        /// Returns false only when no row has this Id. The row is soft-deleted and queued locally,
        /// and while online the API delete is also started in the background without being awaited.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditTechnicalSettings, "حذف اتاق");

            Room? room;
            using (var db = _dbFactory.CreateDbContext())
            {
                room = await db.Rooms.FirstOrDefaultAsync(r => r.Id == id);
            }
            if (room == null) return false;

            room.IsDeleted = true;
            await _offlineFirst.SaveAndQueueAsync(room, OperationType.Delete);
            if (_offlineFirst.IsOnline)
            {
                BackgroundSync.FireAndForget(
                    () => _apiClient.DeleteRoomAsync(id),
                    _logger,
                    "حذف اتاق");
            }
            return true;
        }

        /// <summary>
        /// Online, the API answers in one call. Offline or after a failure, every active,
        /// non-deleted room is checked in turn through IsAvailableAsync, which itself tries the API
        /// again if the service is online.
        /// </summary>
        public async Task<List<Room>> GetAvailableAsync(DateTime date, TimeSpan startTime, TimeSpan endTime)
        {
            try
            {
                if (_offlineFirst.IsOnline)
                {
                    return await _apiClient.GetAvailableRoomsAsync(date, startTime, endTime);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "API call failed, falling back to local data");
            }

            List<Room> rooms;
            using (var db = _dbFactory.CreateDbContext())
            {
                rooms = await db.Rooms
                    .Where(r => r.IsActive && !r.IsDeleted)
                    .ToListAsync();
            }

            var availableRooms = new List<Room>();

            foreach (var room in rooms)
            {
                var isAvailable = await IsAvailableAsync(room.Id, date, startTime, endTime);
                if (isAvailable)
                {
                    availableRooms.Add(room);
                }
            }

            return availableRooms;
        }

        /// <summary>
        /// The local fallback considers only same-day appointments for the room that are not
        /// deleted and whose status is neither cancelled nor no_show.
        /// </summary>
        public async Task<bool> IsAvailableAsync(int roomId, DateTime date, TimeSpan startTime, TimeSpan endTime)
        {
            try
            {
                if (_offlineFirst.IsOnline)
                {
                    return await _apiClient.IsRoomAvailableAsync(roomId, date, startTime, endTime);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "API call failed, falling back to local data");
            }

            using var db = _dbFactory.CreateDbContext();
            var appointments = await db.Appointments
                .Where(a => a.RoomId == roomId &&
                           a.AppointmentDate.Date == date.Date &&
                           a.Status != "cancelled" &&
                           a.Status != "no_show" &&
                           !a.IsDeleted)
                .ToListAsync();

            // Intervals are half-open: an existing 10:00–10:30 appointment against a request for
            // 10:30–11:00 gives 10:00 < 11:00 true but 10:30 > 10:30 false, so back-to-back
            // bookings do not conflict.
            var hasConflict = appointments.Any(a =>
                ((a.StartTime < endTime) && (a.EndTime > startTime)));

            return !hasConflict;
        }

        /// <summary>
        /// The local fallback builds fixed 30-minute slots from 09:00 to 17:00, which gives 16
        /// slots. Only cancelled and deleted appointments are excluded here, so no_show
        /// appointments still mark slots as occupied.
        /// </summary>
        public async Task<List<RoomScheduleSlot>> GetDailyScheduleAsync(int roomId, DateTime date)
        {
            try
            {
                if (_offlineFirst.IsOnline)
                {
                    return await _apiClient.GetRoomScheduleAsync(roomId, date);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "API call failed, falling back to local data");
            }

            using var db = _dbFactory.CreateDbContext();
            var appointments = await db.Appointments
                .Include(a => a.Client)
                .Include(a => a.Therapist)
                .Where(a => a.RoomId == roomId &&
                           a.AppointmentDate.Date == date.Date &&
                           a.Status != "cancelled" &&
                           !a.IsDeleted)
                .ToListAsync();

            var appointmentList = appointments.OrderBy(a => a.StartTime).ToList();

            var slots = new List<RoomScheduleSlot>();
            var slotDuration = TimeSpan.FromMinutes(30);
            var workStart = new TimeSpan(9, 0, 0);
            var workEnd = new TimeSpan(17, 0, 0);

            for (var time = workStart; time < workEnd; time = time.Add(slotDuration))
            {
                var slotEnd = time.Add(slotDuration);
                // An appointment occupies every slot it overlaps, so 09:15–10:15 fills the 09:00,
                // 09:30 and 10:00 slots. When appointments overlap one slot, the earliest-starting
                // one is reported because the list is sorted by StartTime.
                var apt = appointmentList.FirstOrDefault(a => a.StartTime < slotEnd && a.EndTime > time);

                slots.Add(new RoomScheduleSlot
                {
                    StartTime = time,
                    EndTime = slotEnd,
                    IsOccupied = apt != null,
                    AppointmentId = apt?.Id,
                    ClientName = apt?.ClientName,
                    TherapistName = apt?.TherapistName
                });
            }

            return slots;
        }

        /// <summary>
        /// Like DeleteAsync, this saves and queues the change locally, then, when online, also
        /// starts a dedicated API call in the background. It returns false only when the Id is
        /// unknown.
        /// </summary>
        public async Task<bool> SetActiveAsync(int id, bool isActive)
        {
            RoleGuard.Require(_currentUser, RoleAccess.CanEditTechnicalSettings, "تغییر وضعیت اتاق");

            Room? room;
            using (var db = _dbFactory.CreateDbContext())
            {
                room = await db.Rooms.FirstOrDefaultAsync(r => r.Id == id);
            }
            if (room == null) return false;

            room.IsActive = isActive;
            room.UpdatedAt = ClinicClock.Now;
            await _offlineFirst.SaveAndQueueAsync(room, OperationType.Update);
            if (_offlineFirst.IsOnline)
            {
                BackgroundSync.FireAndForget(
                    () => _apiClient.SetRoomActiveAsync(id, isActive),
                    _logger,
                    "تغییر وضعیت اتاق");
            }
            return true;
        }

        /// <summary>
        /// New rows are inserted as Synced. Existing rows are overwritten only when already Synced,
        /// so local edits that are still pending are not replaced by server data.
        /// </summary>
        private async Task CacheRoomAsync(Room room)
        {
            await _writeGate.RunAsync(async () =>
            {
                using var db = _dbFactory.CreateDbContext();
                var existing = await db.Rooms.FirstOrDefaultAsync(r => r.Id == room.Id);
                if (existing == null)
                {
                    if (room.LocalId == Guid.Empty) room.LocalId = Guid.NewGuid();
                    room.SyncStatus = SyncStatus.Synced;
                    room.LastSyncedAt = ClinicClock.Now;
                    db.Rooms.Add(room);
                }
                else if (existing.SyncStatus == SyncStatus.Synced)
                {
                    var localId = existing.LocalId;
                    // SetValues copies every scalar from the remote room, including its LocalId,
                    // so the stored LocalId is saved beforehand and restored afterwards.
                    db.Entry(existing).CurrentValues.SetValues(room);
                    existing.LocalId = localId;
                    existing.SyncStatus = SyncStatus.Synced;
                    existing.LastSyncedAt = ClinicClock.Now;
                }
                await db.SaveChangesAsync();
            });
        }
    }
}
