/*
 * Checks a proposed appointment slot first against the server's clock and then against overlapping
 * appointments in the local store, changes a session's status along with the package, invoice,
 * appointment and client rows that change affects, and works out the session and payment changes
 * that follow from editing an appointment. The server check rejects a slot when the local clock
 * trails the server by more than ServerClockTolerance, and otherwise returns the message from the
 * local overlap check. ChangeSessionStatusAsync does all of its reads and writes through one
 * context and saves once, at the end. BuildLinkedWritesAsync compares the appointment before and
 * after the edit, retires, reactivates or deletes the matching sessions, may add reversal payments
 * or a new completed session with its payment, and returns each changed entity as a SyncWrite.
 */
using ClinicManager.Core.Expressions;
using ClinicManager.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Constants;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Core.Utils;
using System.Text.Json;

namespace ClinicManager.Services;

// A second copy of members AppointmentService already builds elsewhere: the server pre-check
// (AppointmentService.ServerConflict.cs), the local slot check (AppointmentService.ConflictDetails.cs), the session status
// change (AppointmentService.SessionStatus.cs), and a form of the linked writes its callers do not call
// (AppointmentService.Update.cs builds the one they call). Kept in the repository, left out of the build.
public partial class AppointmentService : IAppointmentService
{
    /// <summary>
    /// کنترل همپوشانی سمت سرور.
    /// </summary>
    private async Task<string?> CheckServerConflictDetailAsync(
        int therapistId,
        int? roomId,
        int clientId,
        DateTime date,
        TimeSpan startTime,
        TimeSpan endTime,
        int? excludeAppointmentId,
        CancellationToken cancellationToken = default)
    {
        // This holds how far the local clock trails the server; both branches below assign it
        // before it is read.
        TimeSpan behind;
        try
        {
            // If the server cannot be reached, ClockDriftUnavailableException is caught and the
            // drift counts as zero, so the booking goes on to the local check instead of failing.
            behind = ClinicManager.Core.Helpers.ClockDrift.BehindBy(
                await ClinicManager.Core.Helpers.ClockDrift.QueryAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (ClinicManager.Core.Helpers.ClockDriftUnavailableException)
        {
            // سرور در دسترس نیست
            behind = TimeSpan.Zero;
        }

        // Only drift strictly greater than the tolerance rejects the slot; drift equal to it
        // passes. The check comes before the local query, so a rejected slot never reaches the
        // database.
        if (behind > ServerClockTolerance)
        {
            _logger.LogWarning(
                "Create-slot clock drift rejection: {BehindMinutes:F1} min", behind.TotalMinutes);
            // A non-null string means the slot is rejected; this one is built from the measured
            // drift.
            return ClockAheadMessage(behind);
        }

        // With acceptable drift the local check decides, so this method returns whatever message
        // that check returns.
        return (await CheckTimeSlotConflictDetailedAsync(
            therapistId, roomId, clientId, date, startTime, endTime, excludeAppointmentId)).ConflictMessage;
    }

    /// <summary>
    /// بررسی برخورد با نوبت‌های موجود.
    /// </summary>
    private async Task<ConflictKind> CheckTimeSlotConflictAsync(
        int therapistId, int? roomId, int clientId,
        DateTime date, TimeSpan startTime, TimeSpan endTime,
        int? excludeAppointmentId, ClinicDbContext? ctx = null)
        => (await CheckTimeSlotConflictDetailedAsync(
            therapistId, roomId, clientId, date, startTime, endTime,
            excludeAppointmentId, ctx)).Conflict;

    /// <summary>
    /// Returns both the conflict kind and a message for the user; CheckTimeSlotConflictAsync keeps
    /// only the kind.
    /// </summary>
    private async Task<(ConflictKind Conflict, string? ConflictMessage)> CheckTimeSlotConflictDetailedAsync(
        int therapistId, int? roomId, int clientId,
        DateTime date, TimeSpan startTime, TimeSpan endTime,
        int? excludeAppointmentId, ClinicDbContext? ctx = null)
    {
        // A context passed in by the caller is reused, so the query runs on that caller's context;
        // otherwise a new one is created.
        var db = ctx ?? _dbFactory.CreateDbContext();
        // The overlap test is half-open. An existing 10:00–11:00 slot against a new 11:00–12:00
        // slot gives 10:00 < 12:00 true but 11:00 > 11:00 false, so back-to-back slots do not
        // clash. The appointment being edited is left out through excludeAppointmentId. The client
        // name joins the trimmed first and last names and trims again, so a missing part leaves no
        // stray space.
        var candidates = await db.Appointments
            .Where(a => !a.IsDeleted
                && a.AppointmentDate == date.Date
                && a.StartTime < endTime && a.EndTime > startTime
                && (excludeAppointmentId == null || a.Id != excludeAppointmentId))
            .Select(a => new
            {
                a.TherapistId,
                a.RoomId,
                a.ClientId,
                a.Status,
                a.ServiceId,
                a.StartTime,
                a.EndTime,
                ClientName = a.Client != null
                    ? ((a.Client.FirstName ?? "").Trim() + " " + (a.Client.LastName ?? "").Trim()).Trim()
                    : null
            })
            .ToListAsync();
        // Only rows in an active status count as conflicts. Rows in a free status are not dropped:
        // they are passed on below as a flag, and only when their room clashes with the requested
        // room.
        var conflicts = candidates.Where(a => IsActiveStatus(a.Status)).ToList();

        // The callback receives a conflicting row and builds the message that is shown to the
        // user, using its client name and start time.
        return RealtimeSchedulerBoundary.Evaluate(
            therapistId, roomId, clientId, conflicts,
            candidates.Any(a => IsFreeStatus(a.Status) && RoomConflicts(roomId, a.RoomId)),
            existing => RealtimeSchedulerBoundary.BuildReviewMessage(
                "این بازه",
                existing.ClientName,
                existing.StartTime,
                "ذخیره نوبت متوقف شد زیرا بازه به‌روزنشده است. صفحه را تازه و فهرست نوبت‌های همین روز را بررسی کنید.",
                "یک نوبت آزاد خارج از بازه\u200Cمحدودِ برنامه‌ریزِ درحال\u200Cویرایش پیدا شد که ورود قبلی آن را کنترل نکرده بود. صفحه را تازه و نوبت‌های روز را بررسی کنید.",
                "ذخیره نوبت متوقف شد زیرا نوبت مشابهی قبلاً ثبت شده است. صفحه را تازه و بازه‌ای جدید انتخاب کنید."));
    }

    /// <summary>تغییر وضعیت جلسه</summary>
    public async Task<bool> ChangeSessionStatusAsync(int sessionId, string status, string? notes = null, string? reason = null)
    {
        // One context serves the whole method, so every change below is saved together by the
        // single SaveChangesAsync at the end.
        using var db = _dbFactory.CreateDbContext();
        var session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
        // An unknown id returns false and changes nothing.
        if (session == null) return false;

        // The old status is captured before it is overwritten. The reversal test and the package
        // and no-show branches below compare against it.
        var oldStatus = session.Status;

        // This call runs before any field of the session is changed, and passes the current time
        // both as the usage date and as the entry time.
        CompensationEffectiveDate.RequireAllowed(
            compensationEffectiveDate: null,
            usageDate: ClinicClock.Now,
            callerEntryDateTime: ClinicClock.Now,
            allowHistoricalPatch: false,
            isAdmin: _currentUser?.Current?.IsAdmin == true);

        // Example: a non-blank reason, a linked package, an old status of "no_show", no therapist
        // response and a new status of "completed" make this true. If any of these parts fails, it
        // is false.
        var oldIsReversalException =
            !string.IsNullOrWhiteSpace(reason)
            && session.SessionPackageId is not null
            && oldStatus is "no_show" or "cancelled" && session.TherapistResponse is null
            && status is "confirmed" or "completed";

        // Notes are overwritten even when the argument is null.
        session.Status = status;
        session.Notes = notes;
        session.UpdatedAt = ClinicClock.Now;

        // Cancellation metadata is cleared first, so the free-status branch below starts from
        // empty fields and sets only what applies to this change.
        ClearCancellationMetadataForOperationalTransition(session, status);
        // The reason is normalized against CancellationReasonCodes; the result may be null, and
        // the comparisons below use it as given.
        var reasonCode = ReferencedCodeResolver.NormalizedOptional(
            reason, ClinicConstants.CancellationReasonCodes);
        // Everything inside this block runs only when the new status is a free status. For any
        // other status, only the status, notes, timestamp and cleared metadata set above are
        // saved.
        if (IsFreeStatus(status))
        {
            session.CancellationReasonCode = reasonCode;
            // If the notes text parses as a date, it becomes the cancellation time.
            if (DateTime.TryParse(notes, out var cancellationAt))
                session.CancelledAt = cancellationAt;
            // A non-blank reason then replaces the notes that were just saved.
            if (!string.IsNullOrWhiteSpace(reason))
                session.Notes = reason;
            // Only the normalized code "therapist_other" is attributed to the therapist; every
            // other code, including null, is attributed to the admin.
            var cancelledBy = reasonCode == "therapist_other"
                ? CancellationActorCode.Therapist
                : CancellationActorCode.Admin;
            session.CancelledByCode = cancelledBy;
            // Example: "therapist_other" gives a therapist actor and no warning, while any
            // admin-attributed cancellation, or "late_no_cancel", sets the warning.
            var lateWarned = reasonCode == "late_no_cancel"
                || cancelledBy != CancellationActorCode.Therapist;
            // Whether the cancellation falls within the grace window is worked out from the
            // appointment date, start time, creation time and cancellation time. It is used in the
            // package branch below.
            var grace = ClinicManager.Core.Helpers.CancellationGrace.Evaluate(session.AppointmentDate,
                session.StartTime, session.CreatedAt, session.CancelledAt, true);
            bool rejectedOperationalTransition = false;
            // When StayClock is null, the session counts as off shift.
            var isOnShift = ClinicManager.Core.Bootstrap.AppBootstrap.StayClock?.IsOnShift == true;
            // Only two outcomes act here. ForbiddenRestoration blocks the appointment red flag set
            // below, and ReinstatedAsCarryover marks the package carryover as absorbed. Any other
            // result changes nothing.
            switch (ClinicManager.Core.Helpers.CancellationGrace.EnsureActiveBeforeCancel(
                session.SessionPackageId, session.PackageSeq,
                session.SessionPackage?.TotalSessions, session.PackageCarryoverAbsorbed,
                reason, session.CancellationReasonCode, session.TherapyServiceContract,
                session.CustomFee, session.PaymentAmount, isOnShift))
            {
                case Fifteen.ForbiddenRestoration:
                    rejectedOperationalTransition = true;
                    break;
                case Fifteen.ReinstatedAsCarryover:
                    session.PackageCarryoverAbsorbed = true;
                    break;
            }

            var canceledBefore = session.IsCanceled;
            session.IsCanceled = IsFreeStatus(status);
            // The three sets of add-on charge fields are cleared, so the released session carries
            // no extra charges.
            session.AesthReflectanceCharge = null;
            session.AesthReflectanceNarration = null;
            session.AesthReflectancePrice = null;
            session.LaserBreakdownAmount = null;
            session.LaserBreakdownNarration = null;
            session.LaserBreakdownPrice = null;
            session.ImpedanceChargeAmount = null;
            session.ImpedanceNarration = null;
            session.ImpedancePrice = null;

            if (IsFreeStatus(status))
            {
                if (lateWarned) session.LateCancelWarned = true;
                // The appointment is red-flagged only when there is a normalized reason other than
                // the late-no-cancel code and the session is linked to an appointment.
                if (reasonCode is not null && reasonCode != ClinicConstants.LateNoCancelReasonCode
                    && session.AppointmentId is { } appointmentId)
                {
                    // A rejected transition skips loading the appointment, so no red flag is set.
                    var appointment = rejectedOperationalTransition
                        ? null
                        : await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
                    if (appointment is not null)
                    {
                        appointment.CancelationRedFlagged = true;
                        // The red flag is dated from the customer's committed cancellation time
                        // when it is set, and from CancelledAt otherwise.
                        appointment.RedFlagStartedAt = session.CancelCustomerCommittedAt ?? session.CancelledAt;
                        appointment.RedFlagResultCode = null;
                        appointment.UpdatedAt = ClinicClock.Now;
                    }
                }
                session.IsDeleted = true;
            }
            else if (oldIsReversalException)
            {
                // The reversal goes through the reconciler, which works on this same context,
                // using the trimmed reason.
                await ClinicManager.Data.Migrations.HistoryAttendanceReconciler
                    .ReverseOperationalException(db, session.Id, reason?.Trim());
            }
            else if (session.SessionPackageId is { } pkgId
                && !(status == AppointmentStatus.Cancelled && grace)
                && oldStatus is not (AppointmentStatus.NoShow or AppointmentStatus.Cancelled))
            {
                var package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == pkgId);
                if (package != null)
                {
                    // The count before the increment is kept for the 80% alert below.
                    var previousUsedCount = package.UsedSessions;
                    package.UsedSessions++;
                    // A package reaches "completed" when its used count reaches the total; a total
                    // of zero never completes it.
                    if (package.TotalSessions > 0 && package.UsedSessions >= package.TotalSessions)
                        package.Status = "completed";
                    package.UpdatedAt = ClinicClock.Now;

                    // If a live usage row already exists for this session, no second row is added.
                    var hasUsage = await db.SessionPackageUsages.AnyAsync(u =>
                        u.SessionPackageId == pkgId && u.SessionId == sessionId && !u.IsDeleted);

                    if (!hasUsage)
                    {
                        // When PackageSeq is unset, the sequence comes from the count. With a
                        // total of 10 and 4 used after the increment, 10 - (10 - 4) = 4. With a
                        // total of zero, the used count is taken directly.
                        var nextSeq = session.PackageSeq ?? (package.TotalSessions > 0
                            ? package.TotalSessions - (package.TotalSessions - package.UsedSessions)
                            : package.UsedSessions);

                        // With a total of 10, the 80% threshold is ceil(8.0) = 8, so the alert is
                        // set once the previous count plus one reaches 8. The 100% alert is set
                        // when the used count reaches the total.
                        db.SessionPackageUsages.Add(new SessionPackageUsage
                        {
                            SessionPackageId = pkgId,
                            SessionId = sessionId,
                            ClientId = session.ClientId,
                            UsedDate = session.AppointmentDate,
                            Notes = $"مصرف جلسه {nextSeq} از {package.TotalSessions}",
                            PackageSequenceNumber = nextSeq,
                            IsAlert80Issued = previousUsedCount + 1 >= (int)Math.Ceiling(package.TotalSessions * 0.8m),
                            IsAlert100Issued = package.UsedSessions >= package.TotalSessions
                        });
                    }
                }
            }

            // Every live package settlement for this session is soft-deleted.
            var settlements = await db.PackageSettlements
                .Where(s => s.SessionId == sessionId && !s.IsDeleted)
                .ToListAsync();
            foreach (var settlement in settlements)
            {
                settlement.IsDeleted = true;
                settlement.UpdatedAt = ClinicClock.Now;
            }

            // On a no-show, the linked appointment takes the no-show status and a LeaveBalance is
            // credited to the client. It burns one session at the package unit price only if the
            // session had a package and had not already been no-show or cancelled; otherwise it
            // burns 0 and 0.
            if (status == AppointmentStatus.NoShow && session.AppointmentId is { } freedAppointmentId)
            {
                var freedAppointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == freedAppointmentId);
                if (freedAppointment is not null)
                {
                    freedAppointment.Status = status;
                    freedAppointment.UpdatedAt = ClinicClock.Now;
                }
                bool wasPackageUsed = session.SessionPackageId is not null
                    && !(oldStatus is AppointmentStatus.NoShow or AppointmentStatus.Cancelled);
                db.LeaveBalances.Add(new LeaveBalance
                {
                    ClientId = session.ClientId,
                    SourceSessionId = session.Id,
                    SettlementTransactionId = session.BurnSettlementTransactionId,
                    BurnedSessionCount = wasPackageUsed ? 1 : 0,
                    BurnedAmount = wasPackageUsed ? ClinicManager.Core.Helpers.PackageUnitPrice.Of(session.SessionPackage) : 0m,
                    CreditedDate = session.AppointmentDate.Date,
                    Reason = LeaveBalance.NoShowReason
                });
            }

            // The session is soft-deleted here whichever branch ran above.
            session.IsDeleted = true;
            session.UpdatedAt = ClinicClock.Now;

            // The discount on the session's first live invoice moves into a
            // DiscountBearerAllocation covering the period from the invoice's issue date to now.
            // The invoice's discount fields are then zeroed, its reason is set to
            // "discount_removed", and its Revision goes up by one.
            var deletedInvoice = await db.Invoices.Where(i => i.SessionId == session.Id && !i.IsDeleted).FirstOrDefaultAsync();
            if (deletedInvoice is not null)
            {
                db.DiscountBearerAllocations.Add(new DiscountBearerAllocation
                {
                    SourceInvoiceId = deletedInvoice.Id,
                    SessionId = session.Id, PackageId = null,
                    StartsAt = DiscountDates.Boundary(deletedInvoice.IssueDate, deletedInvoice.IssueDateTime, true),
                    EndsAt = DiscountDates.Boundary(DateTime.Now, null, true),
                    ClientId = deletedInvoice.ClientId, TherapistId = deletedInvoice.TherapistId,
                    BurdenReasonCode = DiscountBearers.Reception,
                    Quantity = DiscountBearers.Quantity(deletedInvoice.DiscountAmount, deletedInvoice.TotalAmount),
                    DiscountAmount = deletedInvoice.DiscountAmount
                });
                deletedInvoice.DiscountAmount = 0;
                deletedInvoice.DiscountPercent = 0;
                deletedInvoice.DiscountReasonCode = "discount_removed";
                deletedInvoice.DiscountReasonText = null;
                deletedInvoice.DiscountApprovalChoice = null;
                deletedInvoice.DiscountApprovalRecordedBy = null;
                deletedInvoice.DiscountApprovalRecordedAt = null;
                deletedInvoice.UpdatedAt = DateTime.Now;
                deletedInvoice.Revision++;
                ClearAccountingDiscountInheritance(deletedInvoice);
            }
            // The client's laser total drops by this session's joules, or by zero when none are
            // recorded; an unknown client is skipped.
            var client = await db.Clients.FindAsync(session.ClientId);
            if (client != null)
                client.LaserBurnTotal -= session.LaserBundleJoules ?? 0m;
        }

        // The only save in the method, so any exception thrown earlier leaves the store unchanged.
        await db.SaveChangesAsync();
        return true;
    }

    private async Task<List<SyncWrite>> BuildLinkedWritesAsync(Appointment before, Appointment after)
    {
        using var db = _dbFactory.CreateDbContext();
        var writes = new List<SyncWrite>();

        // The sessions to retire are found by exact equality with the old appointment: same date,
        // start time, client, therapist, room, service and contract, not external, no device code,
        // and the canonical form of the old status.
        var beforeSessionStatus = CanonicalSessionStatus(before.Status);
        var sessionsToRetire = db.Sessions.AsNoTracking()
            .Where(s => !s.IsDeleted && s.AppointmentDate == before.AppointmentDate
                && s.StartTime == before.StartTime && !s.IsExternal
                && s.ClientId == before.ClientId && s.TherapistId == before.TherapistId
                && s.RoomId == before.RoomId && s.ServiceId == before.ServiceId
                && s.TherapyServiceContract == before.TherapyServiceContract
                && s.DeviceCode == null && s.Status == beforeSessionStatus)
            .ToList();

        // The reactivation decision and the timing block are both worked out before anything
        // changes, and they decide the branches below.
        var shouldReactivate = CanReactivateExistingSessions(before, after);
        var canonicalAfterStatus = CanonicalSessionStatus(after.Status);
        // The timing block is worked out from the new status and from which fields of the
        // appointment changed, including whether the canonical status changed.
        var blocksTiming = CompletedTimingFields.Blocks(after.Status, (
            before.ClientId != after.ClientId,
            before.TherapistId != after.TherapistId,
            before.RoomId != after.RoomId,
            before.AppointmentDate.Date != after.AppointmentDate.Date,
            before.StartTime != after.StartTime,
            before.EndTime != after.EndTime,
            before.ServiceId != after.ServiceId,
            before.TherapyServiceContract != after.TherapyServiceContract,
            beforeSessionStatus != canonicalAfterStatus));
        // Sessions are split into kept and deleted only when they are not being reactivated and no
        // timing block applies.
        if (sessionsToRetire.Count > 0 && !shouldReactivate && !blocksTiming)
        {
            // A session with a live payment or adjustment is kept; every other session is marked
            // for deletion.
            var payments = db.Payments.AsNoTracking()
                .Where(p => !p.IsDeleted && sessionsToRetire.Select(s => s.Id).Contains(p.SessionId!.Value))
                .Select(p => p.SessionId!.Value).Distinct().ToHashSet();
            var adjustments = db.PaymentAdjustments.AsNoTracking()
                .Where(a => !a.IsDeleted && sessionsToRetire.Select(s => s.Id).Contains(a.SessionId!.Value))
                .Select(a => a.SessionId!.Value).Distinct().ToHashSet();

            var kept = new List<Session>();
            var deleted = new List<Session>();
            foreach (var s in sessionsToRetire)
            {
                if (payments.Contains(s.Id) || adjustments.Contains(s.Id)) kept.Add(s);
                else deleted.Add(s);
            }

            // If any kept session's payment share sits in a live settlement that
            // IsPostedShareLocked reports as locked, the method throws; because saving happens
            // only at the end, nothing is stored.
            if (kept.Count > 0)
            {
                var settlements = db.TherapistSettlements.AsNoTracking()
                    .Where(s => !s.IsCancelled).ToList();
                var originalDates = kept.ToDictionary(s => s.Id, s => s.AppointmentDate);
                var payoutIds = db.PaymentShares.AsNoTracking()
                    .Where(ps => !ps.IsDeleted && ps.SettlementId != null
                        && kept.Select(k => k.PaymentId).Contains(ps.PaymentId!.Value))
                    .Select(ps => ps.SettlementId!.Value).Distinct().ToHashSet();
                var keptPayments = db.Payments.AsNoTracking()
                    .Where(p => !p.IsDeleted && kept.Select(k => k.PaymentId).Contains(p.Id))
                    .ToList();
                if (settlements.Any(s => payoutIds.Contains(s.Id)
                    && keptPayments.Any(p => IsPostedShareLocked(s, p, originalDates, p.PackageEarnedDate))))
                    throw new InvalidOperationException("یکی از جلسه‌ها سهمش در تسویه ثبت‌شده ماهانه آمده است؛ اصلاح زمان یا حذف آن با تسویه تعدیل‌نشده ناسازگار است. مطابق CL-006/CL-044 آن تسویه را لغو و دوباره تخصیص دهید.");
            }

            if (deleted.Count > 0)
            {
                // These are untracked copies, so setting the flag only adds the package reversal
                // writes; the stored deletion comes from the tracked reload below.
                foreach (var s in deleted)
                {
                    s.IsDeleted = true;
                    if (s.SessionPackageId.HasValue)
                        writes.AddRange(await BuildPackageReversalWritesAsync(s));
                }
            }
        }

        if (sessionsToRetire.Count > 0)
        {
            // The same sessions are reloaded with tracking so the changes below are saved.
            var sessions = await db.Sessions.Where(s => sessionsToRetire.Select(x => x.Id).Contains(s.Id)).ToListAsync();
            foreach (var active in sessions)
            {
                // When a completed session changes only in timing, the appointment's notes are
                // copied and its status is left as it is.
                var completedTimingOnly = shouldReactivate
                    && CompletedTimingFields.TimingOnlyChange(active, after, before.Status, after.Status);
                if (completedTimingOnly)
                    active.Notes = after.Notes;

                active.UpdatedAt = ClinicClock.Now;
                // The order matters: a deleted appointment deletes the session, reactivation
                // restores it, a timing block throws, and otherwise the session is deleted.
                if (after.IsDeleted)
                    active.IsDeleted = true;
                else if (shouldReactivate)
                    active.IsDeleted = false;
                else if (blocksTiming)
                    throw new InvalidOperationException("جلسه این نوبت قبلاً تسویه شده و در پرداخت/سهمِ بدهکار تثبیت گردیده. برای تغییر زمان یا خدمت اول پرداخت و تسویه را تعدیل کنید و بعد ویرایش بازه را پشت سر بگذارید.");
                else
                    active.IsDeleted = true;
                // The status is copied only to a session that is being reactivated, when the
                // appointment is not deleted and the change is not timing-only.
                if (!(after.IsDeleted || !shouldReactivate || completedTimingOnly))
                    active.Status = CanonicalSessionStatus(after.Status);

                // Deleting an appointment whose session has a live payment adds a negative payment
                // of the same amount, referenced as "REV:" followed by the original id and dated
                // today.
                if (after.IsDeleted && active.PaymentId is { } paymentId)
                {
                    var payment = await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == paymentId && !p.IsDeleted);
                    if (payment is not null)
                    {
                        var reversal = new Payment
                        {
                            Amount = -payment.Amount,
                            PaymentDate = ClinicClock.Now.Date,
                            Method = payment.Method,
                            Type = payment.Type,
                            ReferenceNumber = $"REV:{payment.Id}",
                            Notes = "تعدیل پرداخت به‌دلیل ویرایش/حذف نوبت",
                            ClientId = payment.ClientId,
                            TherapistId = payment.TherapistId,
                            SessionId = payment.SessionId,
                            InvoiceId = payment.InvoiceId
                        };
                        // Only live settlements of the appointment's therapist whose period covers
                        // today are checked; a locked share throws before the reversal is added.
                        var settlements = await db.TherapistSettlements.AsNoTracking()
                            .Where(s => !s.IsCancelled && s.TherapistId == after.TherapistId
                                && s.PeriodStart.Date <= reversal.PaymentDate.Date
                                && s.PeriodEnd.Date >= reversal.PaymentDate.Date)
                            .ToListAsync();
                        if (settlements.Any(s => IsPostedShareLocked(s, payment,
                            new Dictionary<int, DateTime> { [active.Id] = active.AppointmentDate },
                            payment.PackageEarnedDate)))
                            throw new InvalidOperationException("این نوبت سهم تسویه‌شدهٔ پرداختِ خود را دارد؛ حذف مجازی آن با تسویه تعدیل‌نشده ناسازگار است. مطابق CL-006/CL-044 آن تسویه را لغو و دوباره تخصیص دهید.");
                        db.Payments.Add(reversal);
                        writes.Add(new SyncWrite(reversal, OperationType.Upsert));
                    }
                }
                // Every reloaded session produces a write: Delete when it ends up deleted, Upsert
                // otherwise.
                writes.Add(new SyncWrite(active, active.IsDeleted ? OperationType.Delete : OperationType.Upsert));
            }
        }

        // A session is created only for a saved, not deleted appointment with a room id above
        // zero, valid client data, a status that is "completed" in any letter case, and no active
        // linked session.
        var shouldCreateSession = after.Id > 0 && !after.IsDeleted
            && after.RoomId is > 0
            && after.Client?.HasValidInitialData == true
            && string.Equals(after.Status, AppointmentStatus.Completed, StringComparison.OrdinalIgnoreCase)
            && NoActiveLinkedSessionExists(after);
        if (shouldCreateSession)
        {
            // The price is the service's base price when a service is set, and stays zero if that
            // service is not found. Otherwise it is the contract's session fee, then the custom
            // fee, then zero, rounded up to a thousand.
            var paymentAmount = 0m;
            if (after.ServiceId is { } svcId)
            {
                var svc = await db.TherapyServices.FirstOrDefaultAsync(s => s.Id == svcId);
                if (svc != null) paymentAmount = svc.BasePrice;
            }
            else
                paymentAmount = MoneyMath.CeilToThousand(TherapyServiceDefinition.ReadContract(after.TherapyServiceContract)?.SessionFee
                    ?? after.CustomFee ?? 0m);

            // The self-booked choice is passed to the share calculation only when a contract is
            // set. The session type is in-person only when the therapist's UsualSessionTypes is
            // true, and null otherwise.
            var session = new Session
            {
                ClientId = after.ClientId,
                TherapistId = after.TherapistId,
                RoomId = after.RoomId,
                ServiceId = after.ServiceId,
                AppointmentDate = after.AppointmentDate,
                StartTime = after.StartTime,
                EndTime = after.EndTime,
                Status = CanonicalSessionStatus(after.Status),
                PaymentAmount = paymentAmount,
                CommissionPercent = string.IsNullOrWhiteSpace(after.TherapyServiceContract)
                    ? TherapyServiceDefinition.ContractualShare(after.Therapist, serviceId: after.ServiceId)
                    : TherapyServiceDefinition.ContractualShare(after.Therapist, serviceId: after.ServiceId,
                        selfBookedChoice: after.RegisteredBy),
                TherapyServiceContract = after.TherapyServiceContract,
                Notes = after.Notes,
                AppointmentId = after.Id,
                SessionType = after.Therapist?.UsualSessionTypes == true ? SessionModeCode.InPerson : null
            };

            // The package link and the sequence number are resolved from the appointment's
            // RegisteredBy value.
            var purch = ClinicManager.Core.Helpers.SessionPurchaseResolver.Resolve(after.RegisteredBy);
            session.SessionPackageId = purch.SessionPackageId;
            session.PackageSeq = purch.PackageSeq;

            db.Sessions.Add(session);
            writes.Add(new SyncWrite(session, OperationType.Upsert));

            // The payment is built as a cash session payment for the new session, dated with the
            // appointment date and received at its start time, with no receipt number and no
            // discount.
            var paymentFactory = new PaymentCreationFactory(db);
            var paymentResult = paymentFactory.Build(new PaymentCreationFactory.Command(
                ClientId: after.ClientId, TherapistId: after.TherapistId, Amount: paymentAmount,
                PaymentDate: after.Date, PaymentReceivedAt: after.StartTime,
                Method: PaymentMethods.Cash, Type: PaymentTypes.SessionPayment,
                ReceiptNumber: null,
                ReceiptNumberProvided: false, AllowAmountCorrectionOutsideDiscount: false,
                InterSessionInstallment: null, Notes: $"[AppointmentService_پرداخت_از_نوبت] پرداخت ثبت‌شده با بستن جلسه از نوبت #{after.Id}",
                ServiceId: after.ServiceId, TherapyServiceContract: after.TherapyServiceContract,
                Session: session, SessionPackageId: purch.SessionPackageId, PackageSeq: purch.PackageSeq,
                SessionCountInPackage: purch.SessionCountInPackage, DiscountAmount: 0m));
            Payment payment = paymentResult.Payment;
            session.Payment = payment;
            db.Payments.Add(payment);
            // The revision attached to the payment is the client's current revision plus one, or 1
            // when the client is not found.
            int paymentClientRevision = (db.Clients.FirstOrDefault(c => c.Id == payment.ClientId)?.Revision ?? 0) + 1;
            writes.Add(new SyncWrite(payment.AttachClientRevision(paymentClientRevision), OperationType.Upsert));
        }

        // The save happens only when something changed; any exception thrown above leaves the
        // store untouched.
        if (writes.Count > 0 || sessionsToRetire.Count > 0 || shouldCreateSession)
            await db.SaveChangesAsync();

        return writes;
    }
}
