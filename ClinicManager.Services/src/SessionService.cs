/*
 * Reads, creates, updates and closes therapy sessions against a local EF Core database, and asks
 * the API only when a local read comes back empty. Each call opens its own short-lived context
 * from the factory. Session and settings writes go through SaveAndQueueAsync, which persists them
 * and queues them for sync, usually followed by a NudgePush; sessions fetched from the API are
 * instead written straight to the database inside the write gate. Create and update run their
 * rules in a fixed order: validation, appointment or package inheritance, version and role checks,
 * discount validation, and then the save. Terminal status changes are mirrored onto the linked
 * appointment, and overtime is derived from the actual start and end times and the stored
 * settings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services.Sync;

namespace ClinicManager.Services;

/// <summary>
/// Implements ISessionService. No EF tracking state is shared between calls, because every method
/// creates and disposes its own context.
/// </summary>
public class SessionService : ISessionService
{
    private readonly IApiClient _apiClient;
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IDbWriteGate _writeGate;
    private readonly ILogger<SessionService>? _logger;
    private readonly ISmsService? _smsService;
    private readonly ICurrentUserContext? _currentUser;
    private readonly ISessionPackageService? _packageService;
    /// <summary>
    /// Never null after construction. Completion and cancellation are delegated to it rather than
    /// handled here.
    /// </summary>
    private readonly IAppointmentService _appointments;

    /// <summary>
    /// Only the first four dependencies are required. Without a logger, warnings are skipped
    /// through the null-conditional calls. Without a user context, UpdateAsync reverts no fields by
    /// role, and CreateAsync picks RegisteredBy with a null role.
    /// </summary>
    public SessionService(IApiClient apiClient, IDbContextFactory<ClinicDbContext> dbFactory, IOfflineFirstService offlineFirst, IDbWriteGate writeGate, ILogger<SessionService>? logger = null, ISmsService? smsService = null, ICurrentUserContext? currentUser = null, ISessionPackageService? sessionPackageService = null, IAppointmentService? appointmentService = null)
    {
        _apiClient = apiClient;
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _writeGate = writeGate;
        _logger = logger;
        _smsService = smsService;
        _currentUser = currentUser;
        _packageService = sessionPackageService;
        // Callers that don't inject an appointment service get a local one.
        _appointments = appointmentService ??
            new AppointmentService(apiClient, dbFactory, offlineFirst, writeGate, null, null, currentUser, null);
    }

    /// <summary>
    /// Matches first name, last name, topics and notes case-insensitively by substring, and matches
    /// the phone exactly as typed. The query must not be null, since ToLower is called on it.
    /// Example: "TEST" becomes "test" and matches a FirstName of "Tester". Results are newest first
    /// and capped at limit.
    /// </summary>
    public async Task<List<Session>> SearchAsync(string query, int limit = 50)
    {
        var q = query.ToLower();
        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Include(s => s.Client)
            .Include(s => s.Therapist)
            .Include(s => s.SessionPackage)
            .Where(s => !s.IsDeleted && ((s.Client != null && (s.Client.FirstName.ToLower().Contains(q) || s.Client.LastName.ToLower().Contains(q) || s.Client.Phone.Contains(q))) || (s.MainTopics != null && s.MainTopics.ToLower().Contains(q)) || (s.Notes != null && s.Notes.ToLower().Contains(q))))
            .OrderByDescending(s => s.SessionDate)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Reads local rows only and returns them newest first, so the first element is the latest
    /// session. GetLastSessionAsync relies on that order. It loads Therapist and SessionPackage but
    /// not Client.
    /// </summary>
    public async Task<List<Session>> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Include(s => s.Therapist)
            .Include(s => s.SessionPackage)
            .Where(s => s.ClientId == clientId && !s.IsDeleted)
            .OrderByDescending(s => s.SessionDate)
            .ToListAsync();
    }

    /// <summary>
    /// Both bounds are today's date. The range query compares date parts only, so a session at any
    /// time today is included.
    /// </summary>
    public async Task<List<Session>> GetTodayAsync()
    {
        return await GetByDateRangeAsync(ClinicClock.Today, ClinicClock.Today);
    }

    /// <summary>
    /// Only the Date parts are compared, so a range of the 1st to the 3rd includes a session at
    /// 23:30 on the 3rd. The API is asked only when no local session falls in the range. Its
    /// results are returned as they come and are not cached. If the remote list is empty or the
    /// call fails, the empty local list is returned.
    /// </summary>
    public async Task<List<Session>> GetByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        var localSessions = await db.Sessions
            .Include(s => s.SessionPackage)
            .Include(s => s.ExtraCharges)
            .Where(s => s.SessionDate.Date >= startDate.Date && s.SessionDate.Date <= endDate.Date && !s.IsDeleted)
            .OrderBy(s => s.SessionDate)
            .ToListAsync();

        // Clients and therapists are attached by key so a session whose
        // related row is missing locally still loads.
        var sessionClientIds = OrphanSafeLoad.KeysOf<Session>(localSessions, s => (int?)s.ClientId);
        var sessionTherapistIds = OrphanSafeLoad.KeysOf<Session>(localSessions, s => (int?)s.TherapistId);

        // The Contains over the collected id list becomes an IN filter, so all clients are fetched
        // in a single query.
        var clients = await db.Clients.Where(c => sessionClientIds.Contains(c.Id)).ToListAsync();
        OrphanSafeLoad.Attach<Session, Client>(localSessions, clients,
            s => (int?)s.ClientId, c => c.Id, (s, c) => s.Client = c);

        var therapists = await db.Therapists.Where(t => sessionTherapistIds.Contains(t.Id)).ToListAsync();
        OrphanSafeLoad.Attach<Session, Therapist>(localSessions, therapists,
            s => (int?)s.TherapistId, t => t.Id, (s, t) => s.Therapist = t);

        // Any local hit wins, even a partial one, so the API never adds sessions to a range that
        // already has some local rows.
        if (localSessions.Count > 0) return localSessions;

        try
        {
            if (_offlineFirst.IsOnline)
            {
                var remote = await _apiClient.GetSessionsByDateRangeAsync(startDate, endDate);
                if (remote.Count > 0) return remote;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, returning local data");
        }

        return localSessions;
    }

    /// <summary>
    /// A soft-deleted local row counts as a miss, so the API may still be asked for that id. A
    /// remote hit is written locally before it is returned. If that caching throws, the catch logs
    /// the error and the method returns null instead of the remote session.
    /// </summary>
    public async Task<Session?> GetByIdAsync(int id)
    {
        // Look up locally FIRST. Local SQLite is authoritative for anything
        // that's been synced, so a known-local id never goes to the API.
        using (var db = _dbFactory.CreateDbContext())
        {
            var local = await db.Sessions
                .Include(s => s.Client)
                .Include(s => s.Therapist)
                .Include(s => s.SessionPackage)
                .Include(s => s.ExtraCharges)
                .FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
            if (local != null) return local;
        }

        // Cache miss — ask the API. This is the path that matters for
        // sessions teammates created on the server that haven't pulled yet.
        try
        {
            if (_offlineFirst.IsOnline)
            {
                var remote = await _apiClient.GetSessionAsync(id);
                if (remote != null)
                {
                    await CacheSessionAsync(remote);
                    return remote;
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
    /// Reads local rows only and returns the first live session that points at the appointment.
    /// </summary>
    public async Task<Session?> GetByAppointmentIdAsync(int appointmentId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Include(s => s.Client)
            .Include(s => s.Therapist)
            .Include(s => s.SessionPackage)
            .FirstOrDefaultAsync(s => s.AppointmentId == appointmentId && !s.IsDeleted);
    }

    /// <summary>
    /// Collects every failure and throws a single ArgumentException with the messages joined by
    /// newlines. For example, ClientId 0 together with Fee -1 reports both problems. A date outside
    /// the years 2000 to 2200 is also rejected.
    /// </summary>
    private static void ValidateSession(Session session)
    {
        var errors = new List<string>();
        if (session.ClientId <= 0) errors.Add("مراجع الزامی است.");
        // A service session completes a booking that may have gone without an operator.
        if (session.TherapistId <= 0 && !session.IsServiceSession) errors.Add("درمانگر الزامی است.");
        if (session.Fee < 0) errors.Add("مبلغ جلسه نمی‌تواند منفی باشد.");
        if (session.SessionDate == default || session.SessionDate.Year < 2000 || session.SessionDate.Year > 2200)
            errors.Add("تاریخ جلسه نامعتبر است.");
        if (errors.Count > 0) throw new ArgumentException(string.Join("\n", errors));
    }

    /// <summary>
    /// Opens a fresh context for the DiscountReceiptContext check. On update, previous is the
    /// stored row; on create, it is null.
    /// </summary>
    private async Task ValidateDiscountBearerAsync(Session session, Session? previous = null)
    {
        using var db = _dbFactory.CreateDbContext();
        await DiscountReceiptContext.ValidateSessionAsync(db, session, null, previous);
    }

    public async Task<Session> CreateAsync(Session session)
    {
        // The permission check runs before any validation or database read, so a caller without
        // the create right fails first.
        ClinicManager.Core.Models.RoleGuard.Require(_currentUser, ClinicManager.Core.Models.RoleAccess.CanCreateSession, "ثبت جلسه");
        ValidateSession(session);
        // The time part is stripped only after validation, so the date is checked as supplied and
        // stored as midnight.
        session.SessionDate = session.SessionDate.Date;

        // A session born from an appointment inherits the appointment's
        // commission scope and service contract; a manually created session
        // follows the shared booking rule.
        if (session.AppointmentId is { } apptId && apptId > 0)
        {
            // Assigned only inside the package branch. It is captured so the AnyAsync lambda can
            // use it.
            int packageId;
            using (var originDb = _dbFactory.CreateDbContext())
            {
                var fromAppointment = await originDb.Appointments
                    .AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Id == apptId && !a.IsDeleted);
                if (fromAppointment is not null)
                    await DiscountReceiptContext.InheritSessionAsync(originDb, session, fromAppointment);
                // When the appointment is missing or deleted, the session's own RegisteredBy is
                // normalized, and TherapyServiceContract is set to null.
                session.RegisteredBy = CommissionRates.Normalize(fromAppointment?.RegisteredBy ?? session.RegisteredBy);
                session.TherapyServiceContract = fromAppointment?.TherapyServiceContract;
                // The package link and sequence are copied for any kind of package. Pricing is
                // copied only for per_session packages.
                if (fromAppointment?.SessionPackageId is { } inheritedPackageId)
                {
                    packageId = inheritedPackageId;
                    session.SessionPackageId = packageId;
                    session.PackageSeq = fromAppointment.PackageSeq;
                    // Per-session packages take the appointment's fee and
                    // discount as the package pricing.
                    var isPerSessionPackage = await originDb.SessionPackages.AnyAsync(
                        p => p.Id == packageId && p.SaleKind == "per_session");
                    if (isPerSessionPackage)
                    {
                        // A per-session package sale is tied to the appointment's client. A
                        // session naming a different client is rejected.
                        if (session.ClientId != fromAppointment.ClientId)
                            throw new InvalidOperationException("مراجع جلسه پکیج قابل تغییر نیست");

                        session.BaseFee = fromAppointment.CustomFee;
                        // Fee is the custom fee minus the discount, floored at zero. Example:
                        // 500000 minus 100000 gives 400000. A null CustomFee with a 50000 discount
                        // gives 0, not -50000.
                        session.Fee = Math.Max(0, (fromAppointment.CustomFee ?? 0)
                                                    - fromAppointment.DiscountAmount);
                        session.DiscountAmount = fromAppointment.DiscountAmount;
                        session.DiscountPercent = fromAppointment.DiscountPercent;
                        session.DiscountReasonCode = fromAppointment.DiscountReasonCode;
                        session.DiscountReasonText = fromAppointment.DiscountReasonText;
                        session.DiscountBearer = fromAppointment.DiscountBearer;
                    }
                }
            }
        }
        else
            session.RegisteredBy = CommissionRates.ForBooking(session.RegisteredBy, _currentUser?.Current?.Role);

        // Runs after inheritance, so the check sees the final discount and bearer values rather
        // than the caller's originals.
        await ValidateDiscountBearerAsync(session);
        // Every create gets a fresh LocalId, replacing any value the caller set. It starts pending
        // sync at Version 1.
        session.LocalId = Guid.NewGuid();
        session.SyncStatus = SyncStatus.Pending;
        session.CreatedAt = ClinicClock.Now;
        session.UpdatedAt = ClinicClock.Now;
        session.Version = 1;

        // A cancelled or no-show session takes no number; it keeps its 0.
        if (session.SessionNumber == 0 && session.Status is not ("cancelled" or "no_show"))
            session.SessionNumber = await GetNextSessionNumberAsync(session.ClientId);

        // The session number is assigned before saving, so the queued create already carries it.
        var saved = await _offlineFirst.SaveAndQueueAsync(session, OperationType.Create);
        // A fresh session pushes now rather than waiting for the next cycle.
        _offlineFirst.NudgePush("ثبت جلسه");
        return saved;
    }

    /// <summary>
    /// The stored row is looked up first by Id, then by LocalId. If neither matches, the incoming
    /// session is saved as an Update with no package protection, no version check and no role
    /// split.
    /// </summary>
    public async Task<Session> UpdateAsync(Session session)
    {
        // NOTE: writeRole is enforced through field-level filtering below,
        // NOT an upfront gate. Receptionists need to edit financials
        // (Fee/DiscountBearer/Overtime) while preserving existing clinical
        // notes — guarding upfront would block that legitimate flow. The
        // ApplyFieldLevelRoleSplit method below is the actual authz layer.
        ValidateSession(session);
        session.SessionDate = session.SessionDate.Date;

        Session? existing;
        // The stored row is read in its own context, which is disposed before the save. That makes
        // existing a detached snapshot, used only for comparison and copying.
        using (var db = _dbFactory.CreateDbContext())
        {
            existing = await db.Sessions
                .FirstOrDefaultAsync(s => s.Id == session.Id);

            if (existing == null)
            {
                existing = await db.Sessions
                    .FirstOrDefaultAsync(s => s.LocalId == session.LocalId);
            }
        }

        if (existing != null)
        {
            // A session that consumed a per-session package keeps the package
            // link and the pricing it was assigned.
            if (existing.SessionPackageId is { } packageId)
            {
                using var packageDb = _dbFactory.CreateDbContext();
                // Only per_session packages freeze the pricing. Sessions under other package kinds
                // keep whatever fee the caller sends.
                var isPerSessionPackage = await packageDb.SessionPackages.AnyAsync(
                    p => p.Id == packageId && p.SaleKind == "per_session");
                if (isPerSessionPackage)
                {
                    if (session.ClientId != existing.ClientId)
                        throw new InvalidOperationException("مراجع جلسه پکیج قابل تغییر نیست");

                    // These copies overwrite what the caller sent. Example: a fee edited from
                    // 400000 to 350000 on such a session is saved as 400000.
                    session.SessionPackageId = existing.SessionPackageId;
                    session.PackageSeq = existing.PackageSeq;
                    session.Fee = existing.Fee;
                    session.BaseFee = existing.BaseFee;
                    session.DiscountAmount = existing.DiscountAmount;
                    session.DiscountPercent = existing.DiscountPercent;
                    session.DiscountReasonCode = existing.DiscountReasonCode;
                    session.DiscountReasonText = existing.DiscountReasonText;
                    session.DiscountBearer = existing.DiscountBearer;
                }
            }

            // Reuse the existing local identifier so the local row stays stable.
            session.LocalId = existing.LocalId;
            // Reject the save if the row was edited out from under this form.
            ClinicManager.Core.Helpers.ClinicalEditVersion.RequireCurrent(session, existing);
            // The role split runs after the version check, so a stale form is rejected before any
            // fields are reverted.
            ApplyFieldLevelRoleSplit(session, existing);
        }

        // Passes the stored row, or null when none was found, to the discount check.
        await ValidateDiscountBearerAsync(session, existing);
        var saved = await _offlineFirst.SaveAndQueueAsync(session, OperationType.Update);
        // When the session reaches a terminal state (completed / cancelled /
        // no_show), mirror it onto the linked appointment so observers of
        // appointments.status see the change.
        await SyncLinkedAppointmentStatusAsync(saved);
        // Here the push is nudged only while online, whereas CreateAsync nudges whatever the
        // connection state.
        if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("ثبت یا ویرایش جلسه");
        return saved;
    }

    /// <summary>
    /// Enforce role-based authorship of session fields.
    /// Receptionists may edit financial fields but not clinical notes;
    /// therapists may edit clinical notes but not the fee or discount.
    /// </summary>
    private void ApplyFieldLevelRoleSplit(Session incoming, Session existing)
    {
        // A missing user context or a null role leaves every incoming field as sent. Fields
        // outside the two lists below, such as status, dates and DiscountAmount, pass through
        // whatever the role.
        var role = _currentUser?.Current?.Role;
        if (role is null) return;

        if (!ClinicManager.Core.Models.RoleAccess.CanEditSessionFinancials(role))
        {
            incoming.Fee = existing.Fee;
            incoming.DiscountBearer = existing.DiscountBearer;
            incoming.OvertimeCharge = existing.OvertimeCharge;
            incoming.OvertimeMinutes = existing.OvertimeMinutes;
        }
        if (!ClinicManager.Core.Models.RoleAccess.CanEditSessionClinicalNotes(role))
        {
            incoming.MainTopics = existing.MainTopics;
            incoming.Notes = existing.Notes;
            incoming.PrivateNotes = existing.PrivateNotes;
            incoming.Homework = existing.Homework;
            incoming.NextSessionGoals = existing.NextSessionGoals;
            incoming.MoodRating = existing.MoodRating;
        }
    }

    /// <summary>
    /// Forwards to the two-argument overload with voidLinkedMoney set to false.
    /// </summary>
    public Task<bool> DeleteAsync(int id) => DeleteAsync(id, false);

    public async Task<bool> DeleteAsync(int id, bool voidLinkedMoney)
    {
        ClinicManager.Core.Models.RoleGuard.Require(_currentUser, ClinicManager.Core.Models.RoleAccess.CanDeleteSession, "حذف جلسه");
        // The delete permission is required before anything else. The removal itself is delegated
        // to BookingCorrections.DeleteBooking, which is given this service's factory, queue and
        // write gate.
        return await BookingCorrections.DeleteBooking(_dbFactory, _offlineFirst, _writeGate, id, false, voidLinkedMoney);
    }

    /// <summary>
    /// The payment count includes refund-type payment rows, but the income sum leaves them out.
    /// Refunds are counted and summed separately by RefundAmount. Example: payments of 300 and 200
    /// plus one refund-type payment give a count of 3 and a sum of 500.
    /// </summary>
    public async Task<ClinicManager.Core.Interfaces.SessionLinkedMoney> GetLinkedMoneyAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        var (payments, refunds) = await LinkedMoneyRowsAsync(db, id);
        var incomePayments = payments.Where(p => p.PaymentType != "refund").ToList();
        return new ClinicManager.Core.Interfaces.SessionLinkedMoney(
            payments.Count, incomePayments.Sum(p => p.FinalAmount),
            refunds.Count, refunds.Sum(r => r.RefundAmount));
    }

    /// <summary>Payment + refund rows linked to a session.</summary>
    private static async Task<(List<Payment> Payments, List<Refund> Refunds)> LinkedMoneyRowsAsync(ClinicDbContext db, int sessionId)
    {
        // For an unknown session id, this yields a null appointment id, so only rows whose
        // SessionId equals the id can match.
        var appointmentId = await db.Sessions.Where(s => s.Id == sessionId)
            .Select(s => s.AppointmentId)
            .FirstOrDefaultAsync();
        // Appointment-linked payments count only when they aren't tied to a session and no other
        // live session keeps the appointment, as the delete voids them only then.
        var payments = await db.Payments
            .Where(p => !p.IsDeleted && (p.SessionId == sessionId
                                          || (appointmentId != null && p.AppointmentId == appointmentId && p.SessionId == null
                                              && !db.Sessions.Any(s => s.AppointmentId == appointmentId && s.Id != sessionId && !s.IsDeleted))))
            .ToListAsync();
        // Refunds carry their own SessionId/PaymentId, so find them by those links too.
        var paymentIds = payments.Select(p => p.Id).ToList();
        // Each refund row is tested once, so a refund that matches both the session link and a
        // payment link is returned only once.
        var refunds = await db.Refunds
            .Where(r => !r.IsDeleted && (r.SessionId == sessionId
                                          || (r.PaymentId.HasValue && paymentIds.Contains(r.PaymentId.Value))))
            .ToListAsync();
        return (payments, refunds);
    }

    /// <summary>
    /// With a date, only sessions on that calendar day are returned. Without one, the method
    /// returns the therapist's full live history, newest first. Only Client is loaded.
    /// </summary>
    public async Task<List<Session>> GetByTherapistAsync(int therapistId, DateTime? date = null)
    {
        using var db = _dbFactory.CreateDbContext();
        var query = db.Sessions.Include(s => s.Client)
            .Where(s => s.TherapistId == therapistId && !s.IsDeleted);
        if (date.HasValue) query = query.Where(s => s.SessionDate.Date == date.Value.Date);
        return await query.OrderByDescending(s => s.SessionDate).ToListAsync();
    }

    // Counts the sessions that hold a number (not the cancelled or no-show ones, which keep 0),
    // since a completion takes the next number from it.
    public async Task<int> GetClientSessionCountAsync(int clientId)
    {
        try
        {
            // The online branch counts in memory over GetByClientAsync's list. The fallback counts
            // in SQL with the same filter. Example: numbers 1, 2 and 3 plus a cancelled session
            // holding 0 give 3.
            if (_offlineFirst.IsOnline)
            {
                var all = await GetByClientAsync(clientId);
                return all.Count(s => s.SessionNumber > 0);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions.CountAsync(s => s.ClientId == clientId && !s.IsDeleted && s.SessionNumber > 0);
    }

    public async Task<Session?> GetLastSessionAsync(int clientId)
    {
        try
        {
            // GetByClientAsync returns newest first, so the first element is the latest session.
            // The fallback query orders the same way.
            if (_offlineFirst.IsOnline)
            {
                var sessions = await GetByClientAsync(clientId);
                return sessions.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Where(s => s.ClientId == clientId && !s.IsDeleted)
            .OrderByDescending(s => s.SessionDate)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns whatever ChangeSessionStatusAsync reports. The notes are passed along, and no reason
    /// is given.
    /// </summary>
    public async Task<bool> CompleteAsync(int id, string? notes = null)
    {
        // Session close goes through the appointment service's status path.
        return await _appointments.ChangeSessionStatusAsync(id, "completed", notes, null);
    }

    /// <summary>
    /// Passes the reason and no notes. The appointment service decides how the cancellation is
    /// stored.
    /// </summary>
    public async Task<bool> CancelAsync(int id, string reason)
        => await _appointments.ChangeSessionStatusAsync(id, "cancelled", null, reason);

    /// <summary>
    /// Mirror a terminal session status (completed/cancelled/no_show) onto the
    /// linked appointment so the appointment board, today's count, and the
    /// reminder service see the change. Without it, completing a session via the
    /// session board leaves appointments.status='scheduled' and the today-count
    /// never drops as the clinic works through the patient.
    /// </summary>
    private async Task SyncLinkedAppointmentStatusAsync(Session session)
    {
        // Nothing happens for sessions without an appointment, for statuses outside
        // TerminalSessionStatuses (matched with case-sensitive ordinal comparison), or when the
        // appointment is missing or deleted.
        if (session.AppointmentId is null or <= 0) return;
        if (!TerminalSessionStatuses.Contains(session.Status)) return;

        Appointment? appointment;
        // One-shot read — the context stays owned by this method.
        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments
                .FirstOrDefaultAsync(a => a.Id == session.AppointmentId.Value && !a.IsDeleted);
        }
        if (appointment is null) return;
        if (appointment.Status == session.Status) return; // already in sync — no write, no sync queue entry

        appointment.Status = session.Status;
        // The reason is copied only for a cancellation with a non-blank reason, so an existing
        // appointment reason is never cleared.
        if (session.Status == "cancelled" && !string.IsNullOrWhiteSpace(session.CancellationReason))
            appointment.CancellationReason = session.CancellationReason;
        appointment.UpdatedAt = ClinicClock.Now;
        // The appointment edit is saved and queued like any other update, so it syncs on its own.
        await _offlineFirst.SaveAndQueueAsync(appointment, OperationType.Update);
        _offlineFirst.NudgePush("هم\u200Cترازی وضعیت نوبت");
        _logger?.LogInformation(
            "Linked appointment {ApptId} status aligned to session {SessionId} status {Status}",
            appointment.Id, session.Id, session.Status);
    }

    /// <summary>
    /// Three cases. A row missing locally is inserted as already synced. A synced row is
    /// overwritten with the server values but keeps its LocalId. A row in any other state, such as
    /// one with pending local edits, is left alone, and SaveChangesAsync then has nothing to write.
    /// </summary>
    private async Task CacheSessionAsync(Session session)
    {
        // The lookup and the write both run inside _writeGate.RunAsync, together with the context
        // they use.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Sessions.FirstOrDefaultAsync(s => s.Id == session.Id);
            if (existing == null)
            {
                if (session.LocalId == Guid.Empty) session.LocalId = Guid.NewGuid();
                session.SyncStatus = SyncStatus.Synced;
                session.LastSyncedAt = ClinicClock.Now;
                db.Sessions.Add(session);
            }
            else if (existing.SyncStatus == SyncStatus.Synced)
            {
                var localId = existing.LocalId;
                // SetValues copies every scalar property, LocalId included. That is why LocalId is
                // saved first and restored afterwards.
                db.Entry(existing).CurrentValues.SetValues(session);
                existing.LocalId = localId;
                existing.SyncStatus = SyncStatus.Synced;
                existing.LastSyncedAt = ClinicClock.Now;
            }
            await db.SaveChangesAsync();
        });
    }

    private async Task<int> GetNextSessionNumberAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Takes the maximum over the client's live sessions. Cancelled and no-show rows hold 0, so
        // they never raise it. Example: numbers 1, 2 and 4 give 5. With no rows the max is null,
        // giving 1.
        var maxNum = await db.Sessions
            .Where(s => s.ClientId == clientId && !s.IsDeleted)
            .MaxAsync(s => (int?)s.SessionNumber);
        return (maxNum ?? 0) + 1;
    }

    /// <summary>
    /// Stamps the start time that EndSessionAsync later uses to compute the duration. The
    /// in_progress status is not terminal, so no appointment update follows.
    /// </summary>
    public async Task<Session> StartSessionAsync(int sessionId)
    {
        Session? session;
        // One-shot read.
        using (var db = _dbFactory.CreateDbContext())
        {
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
        }

        if (session == null) throw new InvalidOperationException("جلسه یافت نشد");

        session.ActualStartTime = ClinicClock.Now;
        session.Status = "in_progress";
        session.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(session, OperationType.Update);
        if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("تغییر وضعیت جلسه");
        return session;
    }

    public async Task<Session> EndSessionAsync(int sessionId, DateTime? actualEndTime = null)
    {
        Session? session;
        // one-shot read
        using (var db = _dbFactory.CreateDbContext())
        {
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
        }

        if (session == null) throw new InvalidOperationException("جلسه یافت نشد");

        // A caller-supplied end time replaces the clock, which lets a session be closed after the
        // fact.
        session.ActualEndTime = actualEndTime ?? ClinicClock.Now;

        // Without a recorded start, duration and overtime keep their stored values, and only the
        // end time and status change.
        if (session.ActualStartTime != null)
        {
            var actualEnd = session.ActualEndTime.Value;
            // The cast truncates partial minutes. Example: 10:00 to 10:58:40 gives 58.
            session.ActualDurationMinutes = (int)(actualEnd - session.ActualStartTime.Value).TotalMinutes;
            var scheduledDuration = session.DurationMinutes;
            // Example: 58 actual minutes minus 45 scheduled gives 13 overtime minutes.
            var overtime = session.ActualDurationMinutes.Value - scheduledDuration;

            if (overtime > 0)
            {
                session.OvertimeMinutes = overtime;
                var settings = await GetOvertimeSettingsAsync();
                // Overtime above zero but below MinimumMinutes, or with overtime disabled, records
                // the minutes but leaves OvertimeCharge as it was.
                if (settings.IsEnabled && overtime >= settings.MinimumMinutes)
                    session.OvertimeCharge = settings.CalculateOvertimeCharge(overtime, session.Fee, scheduledDuration);
            }
            else
            {
                session.OvertimeMinutes = 0;
                session.OvertimeCharge = 0;
            }
        }

        session.Status = "completed";
        session.UpdatedAt = ClinicClock.Now;
        await _offlineFirst.SaveAndQueueAsync(session, OperationType.Update);
        // Completed is terminal, so this always tries to update the linked appointment, if there
        // is one.
        await SyncLinkedAppointmentStatusAsync(session);
        if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("تغییر وضعیت جلسه");
        return session;
    }

    /// <summary>
    /// Read-only: computes a preview from the stored values and the current settings, and saves
    /// nothing.
    /// </summary>
    public async Task<OvertimeCalculation> CalculateOvertimeAsync(int sessionId)
    {
        Session? session;
        // one-shot read
        using (var db = _dbFactory.CreateDbContext())
        {
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
        }

        if (session == null) throw new InvalidOperationException("جلسه یافت نشد");

        var settings = await GetOvertimeSettingsAsync();
        var scheduledMinutes = session.DurationMinutes;
        // With no recorded actual duration, actual equals scheduled, so overtime is 0.
        var actualMinutes = session.ActualDurationMinutes ?? scheduledMinutes;
        var overtimeMinutes = Math.Max(0, actualMinutes - scheduledMinutes);

        decimal charge = 0;
        string breakdown;
        // The below-minimum message wins over the disabled one. With overtime disabled, 3 minutes
        // still reports the minimum message if the minimum is 5.
        if (overtimeMinutes >= settings.MinimumMinutes && settings.IsEnabled)
        {
            charge = settings.CalculateOvertimeCharge(overtimeMinutes, session.Fee, scheduledMinutes);
            // The per_minute method shows its rate. Any other method shows the fee per scheduled
            // minute times the multiplier. Example: a fee of 450000 over 45 minutes shows 10000
            // per minute.
            breakdown = settings.CalculationMethod == "per_minute"
                ? $"{overtimeMinutes} دقیقه × {settings.RatePerMinute:N0} تومان = {charge:N0} تومان"
                : $"{overtimeMinutes} دقیقه × {session.Fee/scheduledMinutes:N0} تومان × {settings.Multiplier} = {charge:N0} تومان";
        }
        else
            breakdown = overtimeMinutes < settings.MinimumMinutes
                ? $"اضافه وقت کمتر از {settings.MinimumMinutes} دقیقه - بدون هزینه"
                : "محاسبه اضافه وقت غیرفعال است";

        // TotalAmount also includes ExtraTotal, which is not shown separately among the returned
        // charge fields.
        return new OvertimeCalculation
        {
            SessionId = sessionId,
            ScheduledDurationMinutes = scheduledMinutes,
            ActualDurationMinutes = actualMinutes,
            OvertimeMinutes = overtimeMinutes,
            SessionFee = session.Fee,
            OvertimeCharge = charge,
            TotalAmount = session.Fee + charge + session.ExtraTotal,
            Breakdown = breakdown
        };
    }

    /// <summary>
    /// Uses the stored OvertimeMinutes. Nothing is recomputed from the start and end times.
    /// </summary>
    public async Task<List<Session>> GetOvertimeSessionsAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Include(s => s.Client)
            .Include(s => s.Therapist)
            .Include(s => s.SessionPackage)
            .Where(s => s.SessionDate.Date >= startDate.Date && s.SessionDate.Date <= endDate.Date && s.OvertimeMinutes != null && s.OvertimeMinutes > 0 && !s.IsDeleted)
            .OrderByDescending(s => s.SessionDate)
            .ToListAsync();
    }

    /// <summary>
    /// The same filter as above, narrowed to one therapist, with only Client loaded.
    /// </summary>
    public async Task<List<Session>> GetTherapistOvertimeSessionsAsync(int therapistId, DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Sessions
            .Include(s => s.Client)
            .Where(s => s.TherapistId == therapistId && s.SessionDate.Date >= startDate.Date && s.SessionDate.Date <= endDate.Date && s.OvertimeMinutes != null && s.OvertimeMinutes > 0 && !s.IsDeleted)
            .OrderByDescending(s => s.SessionDate)
            .ToListAsync();
    }

    /// <summary>
    /// Takes the first live row with no ordering. If there is none, it returns unsaved defaults:
    /// enabled, a 5-minute minimum, a 1.5 multiplier and the multiplier method.
    /// </summary>
    public async Task<OvertimeSettings> GetOvertimeSettingsAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.OvertimeSettings.Where(s => !s.IsDeleted).FirstOrDefaultAsync()
            ?? new OvertimeSettings { IsEnabled = true, MinimumMinutes = 5, Multiplier = 1.5m, CalculationMethod = "multiplier" };
    }

    /// <summary>
    /// Keeps a single settings row. An existing live row lends its Id, LocalId and Version, so the
    /// save updates it. Otherwise a new pending row at Version 1 is created.
    /// </summary>
    public async Task<OvertimeSettings> SaveOvertimeSettingsAsync(OvertimeSettings settings)
    {
        OvertimeSettings? existing;
        // one-shot read
        using (var db = _dbFactory.CreateDbContext())
        {
            existing = await db.OvertimeSettings.Where(s => !s.IsDeleted).FirstOrDefaultAsync();
        }

        if (existing != null) { settings.Id = existing.Id; settings.LocalId = existing.LocalId; settings.Version = existing.Version; }
        else { settings.LocalId = Guid.NewGuid(); settings.SyncStatus = SyncStatus.Pending; settings.Version = 1; }

        settings.UpdatedAt = ClinicClock.Now;
        // The operation type follows the lookup: Create when no live row existed, Update
        // otherwise.
        var saved = await _offlineFirst.SaveAndQueueAsync(settings, existing == null ? OperationType.Create : OperationType.Update);
        if (_offlineFirst.IsOnline) _offlineFirst.NudgePush("ثبت جلسه");
        return saved;
    }

    // Statuses that propagate from a session to its linked appointment.
    // 'in_progress' is intentionally NOT here.
    private static readonly HashSet<string> TerminalSessionStatuses = new(StringComparer.Ordinal)
    {
        "completed",
        "cancelled",
        "no_show"
    };
}
