/*
 * Reads, creates and deletes clinic bookings, opening a fresh database context from the factory on
 * each call. Single-booking reads fall back to the remote API when the local row is missing.
 * Creates go through the offline-first service, which saves the booking and queues it for sync.
 * CreateAsync checks for server conflicts first, then takes a static semaphore so that the local
 * conflict check and the save happen together. ForceCreateAsync skips both checks, and
 * CreateWithPaymentAsync runs CreateAsync and then records a payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ClinicManager.Api;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services.Sync;

namespace ClinicManager.Services
{
 
    public partial class AppointmentService : IAppointmentService
    {
        private readonly IApiClient _apiClient;
        private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
        /// <summary>
        /// Dereferenced with ! in both create paths and in GetByIdAsync's API fallback, so those
        /// paths need it supplied even though the type allows null.
        /// </summary>
        private readonly IOfflineFirstService?      _offlineFirst;
        private readonly IEventAggregator? _eventAggregator;
        private readonly ILogger<AppointmentService>? _logger;
        private readonly ICurrentUserContext? _currentUser;
        /// <summary>
        /// Used only by DeleteAsync, which passes it on to BookingCorrections.
        /// </summary>
        private readonly IDbWriteGate? _writeGate;
        // Shared by every instance: two creates for the same slot must not both pass the check.
        private static readonly SemaphoreSlim _appointmentLock = new(1, 1);
        /// <summary>
        /// Used only by CreateWithPaymentAsync; when it is null, that method reports a failure
        /// after the booking is already saved.
        /// </summary>
        private readonly IPaymentService? _paymentService;

        /// <summary>
        /// The role check runs before anything is deleted. voidLinkedMoney is forwarded as
        /// voidMoney, and appointment: true selects the booking kind of deletion.
        /// </summary>
        public Task<bool> DeleteAsync(int id, bool voidLinkedMoney = false)
        {
            Core.Models.RoleGuard.Require(_currentUser,
                Core.Models.RoleAccess.CanCorrectBookingMoney, "حذف نوبت اشتباه");
            return BookingCorrections.DeleteBooking(_dbFactory, _offlineFirst, _writeGate, id,
                appointment: true, voidMoney: voidLinkedMoney);
        }
        /// <summary>
        /// Only the API client, the factory, the offline-first service and the write gate must be
        /// passed; the other dependencies default to null and each use of them is null-conditional.
        /// </summary>
        public AppointmentService(
		IApiClient apiClient, IDbContextFactory<ClinicDbContext> dbFactory, IOfflineFirstService? offlineFirst, IDbWriteGate? writeGate, IEventAggregator? eventAggregator = null, ILogger<AppointmentService>? logger = null, ICurrentUserContext? currentUser = null, IPaymentService? paymentService = null)
        {
            _apiClient = apiClient; _dbFactory = dbFactory; _offlineFirst = offlineFirst; _writeGate = writeGate; _eventAggregator = eventAggregator; _logger = logger; _currentUser = currentUser; _paymentService = paymentService;
        }

        /// <summary>
        /// Replaces RegisteredBy with whatever CommissionRates.ForBooking returns for the existing
        /// value and the current role; the role is null when there is no user context.
        /// </summary>
        private void StampOrigin(Appointment appointment)
            => appointment.RegisteredBy = CommissionRates.ForBooking(
                appointment.RegisteredBy, _currentUser?.Current?.Role);

        /// <summary>
        /// Notes and name fields are compared in lower case, but Phone is matched as typed. For
        /// example, "ALI" becomes "ali" and matches FirstName "Ali". Soft-deleted rows are excluded
        /// and results are newest first, capped at limit. A null query throws at ToLower.
        /// </summary>
        public async Task<List<Appointment>> SearchAsync(string query, int limit = 50)
        {
            var q = query.ToLower();
            using var db = _dbFactory.CreateDbContext();
            return await db.Appointments
                .Include(a => a.Client).Include(a => a.Therapist)
                .Where(a => !a.IsDeleted && (
                    (a.Client != null && (a.Client.FirstName.ToLower().Contains(q) ||
                     a.Client.LastName.ToLower().Contains(q) || a.Client.Phone.Contains(q))) ||
                    (a.Notes != null && a.Notes.ToLower().Contains(q))))
                .OrderByDescending(a => a.AppointmentDate).Take(limit).ToListAsync();
        }

        /// <summary>
        /// Only the date part of the argument is used. Rows are sorted by StartTime in memory,
        /// after they have been loaded.
        /// </summary>
        public async Task<List<Appointment>> GetByDateAsync(DateTime date)
        {
            using var db = _dbFactory.CreateDbContext();
            return (await db.Appointments
                .Include(a => a.Client).Include(a => a.Therapist).Include(a => a.Room).Include(a => a.SessionPackage)
                .Where(a => a.AppointmentDate.Date == date.Date && !a.IsDeleted)
                .ToListAsync()).OrderBy(a => a.StartTime).ToList();
        }

        /// <summary>Batch-read a date window's bookings.</summary>
        public async Task<List<Appointment>> GetByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
            using var db = _dbFactory.CreateDbContext();
            // Both ends of the range are inclusive on the date part, so a start date after the end
            // date returns an empty list.
            var appointments = await db.Appointments.Include(a => a.SessionPackage).Where(a => a.AppointmentDate.Date >= startDate.Date && a.AppointmentDate.Date <= endDate.Date && !a.IsDeleted).ToListAsync();

            // Load the navigations without Include, batched by key, so a
            // booking is kept even when its parent row cannot be loaded.
            var apptClientIds = OrphanSafeLoad.KeysOf(appointments, a => a.ClientId);
            var apptTherapistIds = OrphanSafeLoad.KeysOf(appointments, a => a.TherapistId);
            var apptRoomIds = OrphanSafeLoad.KeysOf(appointments, a => (int?)a.RoomId);

            OrphanSafeLoad.Attach(appointments,
                await db.Clients.Where(c => apptClientIds.Contains(c.Id)).ToListAsync(),
                a => a.ClientId, c => c.Id, (a, c) => a.Client = c!);
            OrphanSafeLoad.Attach(appointments,
                await db.Therapists.Where(t => apptTherapistIds.Contains(t.Id)).ToListAsync(),
                a => a.TherapistId, t => t.Id, (a, t) => a.Therapist = t!);
            OrphanSafeLoad.Attach(appointments,
                await db.Rooms.Where(r => apptRoomIds.Contains(r.Id)).ToListAsync(),
                a => (int?)a.RoomId, r => r.Id, (a, r) => a.Room = r!);

            // The key-attached list is sorted by day and then by start time, so bookings from
            // several days come back in calendar order.
            return appointments.OrderBy(a => a.AppointmentDate).ThenBy(a => a.StartTime).ToList();
        }

        /// <summary>
        /// Uses ClinicClock.Today, so "today" follows the clinic clock rather than the machine's
        /// DateTime.Now.
        /// </summary>
        public async Task<List<Appointment>> GetTodayAsync() => await GetByDateAsync(ClinicClock.Today);

        /// <summary>
        /// A soft-deleted local row counts as missing, so that id also goes on to the API lookup
        /// below.
        /// </summary>
        public async Task<Appointment?> GetByIdAsync(int id)
        {
            Appointment?     local;
            List<Client>     c;  List<Therapist>  th;  List<Room> r;
            // The context is disposed before any network call, so the API fallback holds no
            // database connection.
            using (var db = _dbFactory.CreateDbContext())
            {
                local = await db.Appointments.FirstOrDefaultAsync(a => a.Id == id && !a.IsDeleted);

                if (local != null)
                {
                    // Same orphan-safe batch load as GetByDateRangeAsync.
                    var one    = new[] { local };
                    var cIds   = OrphanSafeLoad.KeysOf(one, a => a.ClientId);
                    var tIds   = OrphanSafeLoad.KeysOf(one, a => a.TherapistId);
                    var rIds   = OrphanSafeLoad.KeysOf(one, a => (int?)a.RoomId);

                    c = await db.Clients.Where(x => cIds.Contains(x.Id)).ToListAsync();
                    OrphanSafeLoad.Attach(one, c, a => a.ClientId, x => x.Id, (a, x) => a.Client = x!);
                    th = await db.Therapists.Where(x => tIds.Contains(x.Id)).ToListAsync();
                    OrphanSafeLoad.Attach(one, th, a => a.TherapistId, x => x.Id, (a, x) => a.Therapist = x!);
                    r  = await db.Rooms.Where(x => rIds.Contains(x.Id)).ToListAsync();
                    OrphanSafeLoad.Attach(one, r, a => (int?)a.RoomId, x => x.Id, (a, x) => a.Room = x!);
                }
            }

            if (local != null) return local;

            // API fallback.
            try
            {
                // Any exception here is logged as a warning and the method returns null, including
                // a null _offlineFirst or a failed API call.
                if (_offlineFirst!.IsOnline)
                {
                    var remote = await _apiClient.GetAppointmentAsync(id);
                    // The remote booking is passed to CacheAppointmentAsync before it is returned.
                    if (remote != null) { await CacheAppointmentAsync(remote); return remote; }
                }
            }
            catch (Exception ex) { _logger?.LogWarning(ex, "API call failed, falling back to local data"); }

            return null;
        }

        /// <summary>
        /// Single read that also returns soft-deleted bookings.
        /// </summary>
        public async Task<Appointment?> GetByIdIncludeDeletedAsync(int id)
        {
            // Uses plain Include with no orphan-safe loading and no API fallback, and does not
            // filter on IsDeleted.
            using var db = _dbFactory.CreateDbContext();
            return await db.Appointments
                .Include(a => a.Client).Include(a => a.Therapist).Include(a => a.Room).Include(a => a.SessionPackage)
                .FirstOrDefaultAsync(a => a.Id == id);
        }

        public async Task<Appointment> CreateAsync(Appointment appointment)
        {
            // Order matters here: stamping and validation run first, so invalid input fails before
            // any network call or lock.
            StampOrigin(appointment);
            ValidateAppointment(appointment);
            await ValidateReferencedEntitiesAsync(appointment);
            await ValidateDiscountBearerAsync(appointment);

            // The server probe runs outside the lock, so a slow server call does not hold up other
            // creates. A non-blank message rejects the booking.
            var serverBusy = await CheckServerConflictAsync(appointment.TherapistId, appointment.ClientId, appointment.RoomId, null, appointment.AppointmentDate, appointment.StartTime, appointment.EndTime, CancellationToken.None);
            if (!string.IsNullOrWhiteSpace(serverBusy))
                throw new InvalidOperationException(serverBusy);

            // Waits up to 10 seconds. On timeout it throws before the try block, so the finally
            // never releases a semaphore it did not acquire.
            if (!await _appointmentLock.WaitAsync(TimeSpan.FromSeconds(10))) throw new InvalidOperationException("سیستم مشغول است. لطفا دوباره تلاش کنید.");
            try
            {
                // The local check and the save run under the same lock, so two creates for an
                // overlapping slot cannot both pass. Its argument order differs from
                // CheckServerConflictAsync's.
                var (kind, busy) = await CheckConflictDetailsAsync(appointment.TherapistId, appointment.AppointmentDate, appointment.StartTime, appointment.EndTime, appointment.ClientId, appointment.RoomId, null);
                // A specific message from the check wins; otherwise the kind is mapped to a
                // generic text.
                if (kind != ConflictKind.None) throw new InvalidOperationException(busy ?? ConflictMessage(kind));

                // A LocalId the caller already set is kept; ForceCreateAsync always replaces it.
                if (appointment.LocalId == Guid.Empty) appointment.LocalId = Guid.NewGuid();
                appointment.SyncStatus = SyncStatus.Pending;
                appointment.CreatedAt = ClinicClock.Now; appointment.UpdatedAt = ClinicClock.Now;
                appointment.Version = 1;

                var saved = await _offlineFirst!.SaveAndQueueAsync(appointment, OperationType.Create);
                _logger?.LogInformation("Appointment created: ClientId={ClientId}, TherapistId={TherapistId}, Date={Date}, Time={Time}", appointment.ClientId, appointment.TherapistId, appointment.AppointmentDate, appointment.StartTime);
                // Only CreateAsync nudges an immediate push; ForceCreateAsync leaves the booking
                // queued.
                _offlineFirst.NudgePush("ثبت نوبت");
                _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Appointment, DataChangeType.Created, saved.Id));
                return saved;
            }
            finally { _appointmentLock.Release(); }
        }

        /// <summary>Force-create an appointment bypassing the conflict checks (for double bookings).</summary>
        public async Task<Appointment> ForceCreateAsync(Appointment appointment)
        {
            StampOrigin(appointment);
            ValidateAppointment(appointment);
            await ValidateReferencedEntitiesAsync(appointment);
            await ValidateDiscountBearerAsync(appointment);

            appointment.LocalId = Guid.NewGuid(); appointment.SyncStatus = SyncStatus.Pending;
            appointment.CreatedAt = ClinicClock.Now; appointment.UpdatedAt = ClinicClock.Now;
            appointment.Version = 1;

            var saved = await _offlineFirst!.SaveAndQueueAsync(appointment, OperationType.Create);
            _logger?.LogInformation("Appointment force-created (no conflict check): ClientId={ClientId}, Date={Date}, PackageId={PkgId}", appointment.ClientId, appointment.AppointmentDate, appointment.SessionPackageId);
            _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Appointment, DataChangeType.Created, saved.Id));
            return saved;
        }

        /// <summary>Books the appointment, then records its payment against it.</summary>
        public async Task<AppointmentWithPaymentResult> CreateWithPaymentAsync(Appointment appointment, Payment payment)
        {
            try
            {
                // CreateAsync may already have changed the passed-in appointment before it fails,
                // and that same object is returned on failure.
                var saved = await CreateAsync(appointment);
                payment.AppointmentId = saved.Id;
                payment.ClientId = saved.ClientId;
                // Keeps a therapist the caller set on the payment and only falls back to the
                // booking's therapist.
                payment.TherapistId ??= saved.TherapistId;
                var paid = await (_paymentService ?? throw new InvalidOperationException("سرویس پرداخت در دسترس نیست."))
                    .CreateAsync(payment);
                return new AppointmentWithPaymentResult { Success = true, Appointment = saved, Payment = paid };
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                return new AppointmentWithPaymentResult { Success = false, Appointment = appointment, Error = ex.Message };
            }
        }

        /// <summary>Maps a conflict kind to the same Farsi messages as the local check.</summary>
        private static string ConflictMessage(ConflictKind kind) => kind switch
        {
            ConflictKind.Room   => "این اتاق در بازه انتخابی اشغال است. لطفا اتاق یا زمان دیگری انتخاب کنید.",
            ConflictKind.Client => "این مراجع در همین بازه نوبت دیگری دارد. یک نفر نمی\u200Cتواند هم\u200Cزمان دو نوبت داشته باشد.",
            _                   => "این زمان قبلا رزرو شده است. لطفا زمان دیگری انتخاب کنید.",
        };

        /// <summary>Local-then-server conflict probe.</summary>
        public async Task<string?> CheckConflictDetailAsync(int therapistId, int? roomId, int clientId,
            DateTime date, TimeSpan startTime, TimeSpan endTime, int? excludeAppointmentId = null,
            bool checkServerWhenOnline = true, CancellationToken cancellationToken = default)
        {
            // The local check runs first, and the server is asked only when it finds nothing and
            // checkServerWhenOnline is true. A null result means no conflict.
            var (localKind, localBusy) = await CheckConflictDetailsAsync(therapistId, date, startTime, endTime, clientId, roomId, null, excludeAppointmentId);
            if (localKind != ConflictKind.None) return localBusy ?? ConflictMessage(localKind);

            if (checkServerWhenOnline)
            {
                var serverBusy = await CheckServerConflictAsync(
                    therapistId, clientId, roomId, excludeAppointmentId, date, startTime, endTime,
                    cancellationToken);
                // A blank or whitespace-only server reply is treated as no conflict.
                if (!string.IsNullOrWhiteSpace(serverBusy)) return serverBusy;
            }

            return null;
        }
    }
}
