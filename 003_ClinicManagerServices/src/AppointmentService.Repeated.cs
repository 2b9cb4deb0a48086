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
// (AppointmentService.5.cs), the local slot check (AppointmentService.6.cs) and the session status
// change (AppointmentService.4.cs). Kept in the repository, left out of the build.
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
        // If the drift service cannot be reached, the check proceeds as if there were zero drift,
        // so the local overlap check still runs.
        TimeSpan behind;
        try
        {
            behind = ClinicManager.Core.Helpers.ClockDrift.BehindBy(
                await ClinicManager.Core.Helpers.ClockDrift.QueryAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (ClinicManager.Core.Helpers.ClockDriftUnavailableException)
        {
            // سرور در دسترس نیست
            behind = TimeSpan.Zero;
        }

        // Drift beyond the tolerance rejects the slot before any database query, so a clock
        // running too far behind cannot book against a stale view of the schedule.
        if (behind > ServerClockTolerance)
        {
            _logger.LogWarning(
                "Create-slot clock drift rejection: {BehindMinutes:F1} min", behind.TotalMinutes);
            return ClockAheadMessage(behind);
        }

        // Only the message is returned. A null or blank result means no conflict, and UpdateAsync
        // treats any non-blank text as a rejection.
        return (await CheckTimeSlotConflictDetailedAsync(
            therapistId, roomId, clientId, date, startTime, endTime, excludeAppointmentId)).Conflict;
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
    /// Two intervals overlap when each one starts before the other ends. Slots that only touch,
    /// such as 10:00–10:30 and 10:30–11:00, do not count as overlapping.
    /// </summary>
    private async Task<(ConflictKind Conflict, string? ConflictMessage)> CheckTimeSlotConflictDetailedAsync(
        int therapistId, int? roomId, int clientId,
        DateTime date, TimeSpan startTime, TimeSpan endTime,
        int? excludeAppointmentId, ClinicDbContext? ctx = null)
    {
        // When no context is passed in, a new one is created here and is never disposed in this
        // method. A caller that passes its own context keeps ownership of it.
        var db = ctx ?? _dbFactory.CreateDbContext();
        // The date comparison uses date.Date, so any time-of-day part of the argument is ignored.
        // Soft-deleted rows are skipped, and so is the appointment being edited, so it cannot
        // conflict with itself.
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
        // Only active bookings count as real conflicts. Cancelled and no-show rows are kept in
        // candidates so the free-slot room check below can still see them.
        var conflicts = candidates.Where(a => IsActiveStatus(a.Status)).ToList();

        // Passing the free-slot room flag separately lets the evaluator tell a live clash apart
        // from a freed slot that still holds the room. The messages are shown to the user as they
        // stand.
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
        using var db = _dbFactory.CreateDbContext();
        var session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
        if (session == null) return false;

        var oldStatus = session.Status;

        // A status change is checked against the current time, with no historical patching
        // allowed.
        CompensationEffectiveDate.RequireAllowed(
            compensationEffectiveDate: null,
            usageDate: ClinicClock.Now,
            callerEntryDateTime: ClinicClock.Now,
            allowHistoricalPatch: false,
            isAdmin: _currentUser?.Current?.IsAdmin == true);

        // This flag is computed before the status is overwritten, because it depends on the old
        // status.
        var oldIsReversalException =
            !string.IsNullOrWhiteSpace(reason)
            && session.SessionPackageId is not null
            && oldStatus is "no_show" or "cancelled" && session.TherapistResponse is null
            && status is "confirmed" or "completed";

        session.Status = status;
        session.Notes = notes;
        session.UpdatedAt = ClinicClock.Now;

        ClearCancellationMetadataForOperationalTransition(session, status);
        var reasonCode = ReferencedCodeResolver.NormalizedOptional(
            reason, ClinicConstants.CancellationReasonCodes);
        // Cancelled and no-show statuses clear the package's extra charges and record who
        // cancelled the session and why.
        if (IsFreeStatus(status))
        {
            session.CancellationReasonCode = reasonCode;
            // The notes text is used as the cancellation time when it parses as a date.
            if (DateTime.TryParse(notes, out var cancellationAt))
                session.CancelledAt = cancellationAt;
            if (!string.IsNullOrWhiteSpace(reason))
                session.Notes = reason;
            var cancelledBy = reasonCode == "therapist_other"
                ? CancellationActorCode.Therapist
                : CancellationActorCode.Admin;
            session.CancelledByCode = cancelledBy;
            var lateWarned = reasonCode == "late_no_cancel"
                || cancelledBy != CancellationActorCode.Therapist;
            var grace = ClinicManager.Core.Helpers.CancellationGrace.Evaluate(session.AppointmentDate,
                session.StartTime, session.CreatedAt, session.CancelledAt, true);
            bool rejectedOperationalTransition = false;
            var isOnShift = ClinicManager.Core.Bootstrap.AppBootstrap.StayClock?.IsOnShift == true;
            switch (ClinicManager.Core.Helpers.CancellationGrace.EnsureActiveBeforeCancel(
                session.SessionPackageId, session.PackageSeq,
                session.SessionPackage?.TotalSessions, session.PackageCarryoverAbsorbed,
                reason, session.CancellationReasonCode, session.TherapyServiceContract,
                session.CustomFee, session.PaymentAmount, isOnShift))
            {
                // When the restoration is forbidden, the linked booking is not red-flagged below.
                case Fifteen.ForbiddenRestoration:
                    rejectedOperationalTransition = true;
                    break;
                case Fifteen.ReinstatedAsCarryover:
                    session.PackageCarryoverAbsorbed = true;
                    break;
            }

            var canceledBefore = session.IsCanceled;
            session.IsCanceled = IsFreeStatus(status);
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
                if (reasonCode is not null && reasonCode != ClinicConstants.LateNoCancelReasonCode
                    && session.AppointmentId is { } appointmentId)
                {
                    var appointment = rejectedOperationalTransition
                        ? null
                        : await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
                    if (appointment is not null)
                    {
                        appointment.CancelationRedFlagged = true;
                        appointment.RedFlagStartedAt = session.CancelCustomerCommittedAt ?? session.CancelledAt;
                        appointment.RedFlagResultCode = null;
                        appointment.UpdatedAt = ClinicClock.Now;
                    }
                }
                // A freed session is soft-deleted.
                session.IsDeleted = true;
            }
            else if (oldIsReversalException)
            {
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
                    var previousUsedCount = package.UsedSessions;
                    package.UsedSessions++;
                    // A total of zero means no session limit, so the package is never marked
                    // completed.
                    if (package.TotalSessions > 0 && package.UsedSessions >= package.TotalSessions)
                        package.Status = "completed";
                    package.UpdatedAt = ClinicClock.Now;

                    var hasUsage = await db.SessionPackageUsages.AnyAsync(u =>
                        u.SessionPackageId == pkgId && u.SessionId == sessionId && !u.IsDeleted);

                    if (!hasUsage)
                    {
                        // When no position is stored, the formula reduces to UsedSessions. For
                        // example, with a total of 10 and 3 used, the position is 10 − (10 − 3) =
                        // 3.
                        var nextSeq = session.PackageSeq ?? (package.TotalSessions > 0
                            ? package.TotalSessions - (package.TotalSessions - package.UsedSessions)
                            : package.UsedSessions);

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

            // Package settlements for this session are cleared on every status change, whichever
            // branch ran above.
            var settlements = await db.PackageSettlements
                .Where(s => s.SessionId == sessionId && !s.IsDeleted)
                .ToListAsync();
            foreach (var settlement in settlements)
            {
                settlement.IsDeleted = true;
                settlement.UpdatedAt = ClinicClock.Now;
            }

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
                // A no-show is recorded as a leave balance. It burns one package unit only when
                // the session had been counting against a package.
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

            // This runs for every status, so even a confirmed or completed session is soft-deleted
            // here.
            session.IsDeleted = true;
            session.UpdatedAt = ClinicClock.Now;

            var deletedInvoice = await db.Invoices.Where(i => i.SessionId == session.Id && !i.IsDeleted).FirstOrDefaultAsync();
            if (deletedInvoice is not null)
            {
                // The invoice's discount is moved into a reception-borne allocation before the
                // invoice's discount fields are cleared.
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
                // The revision is increased so the invoice edit is synced.
                deletedInvoice.Revision++;
                ClearAccountingDiscountInheritance(deletedInvoice);
            }
            var client = await db.Clients.FindAsync(session.ClientId);
            // A null laser amount subtracts nothing.
            if (client != null)
                client.LaserBurnTotal -= session.LaserBundleJoules ?? 0m;
        }

        await db.SaveChangesAsync();
        return true;
    }
}
