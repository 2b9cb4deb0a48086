/*
 * Keeps clinic refund records: it reads them with their client, session and package data, creates
 * them for session and package cancellations or by hand, and moves them through the pending,
 * approved, rejected, completed and cancelled states. Most writes go through
 * SaveAndReconcileAsync. Inside the callback given to _offlineFirst.RunInTransactionAsync, it
 * detaches per-session packages, checks the accounting period lock, and checks the refund against
 * what is left on its payment. It then saves and queues the refund and recomputes RefundedAmount
 * and Status on the old and new payments. Each method opens its own short-lived context from the
 * factory, so an entity loaded in one step is saved detached in the next. Amounts come from
 * CancellationPolicy, and the policy service supplies the default policy when a caller passes
 * none.
 */
using ClinicManager.Core.Events;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

public class RefundService : IRefundService
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so no tracked entity
    /// lives past a single call.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ICancellationPolicyService _policyService;

    /// <summary>
    /// وضعیت‌هایی که یک استرداد واقعاً به تسویه رسیده است.
    /// </summary>
    private static bool IsPaidOut(Refund refund) => refund.Status is "completed" or "paid";

    public RefundService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ICancellationPolicyService policyService)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _policyService = policyService;
    }

    /// <summary>
    /// Sorts newest first by RequestedAt before paging. With the defaults, this returns the 100
    /// most recent refunds that are not deleted. With skip 100 and take 100, it returns the 101st
    /// to 200th.
    /// </summary>
    public async Task<List<Refund>> GetAllAsync(int skip = 0, int take = 100)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Client)
            .Include(r => r.Session).Include(r => r.SessionPackage)
            .Where(r => !r.IsDeleted)
            .OrderByDescending(r => r.RequestedAt)
            .Skip(skip).Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// A soft-deleted refund returns null, just like a missing id. This is the only read that also
    /// loads the linked Payment.
    /// </summary>
    public async Task<Refund?> GetByIdAsync(int id)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Client)
            .Include(r => r.Session)
            .Include(r => r.SessionPackage)
            .Include(r => r.Payment)
            .FirstOrDefaultAsync(r => r.Id == id && !r.IsDeleted);
    }

    /// <summary>
    /// Has no paging and does not load Client, because every row belongs to the client that was
    /// asked for.
    /// </summary>
    public async Task<List<Refund>> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Session)
            .Include(r => r.SessionPackage)
            .Where(r => r.ClientId == clientId && !r.IsDeleted)
            .OrderByDescending(r => r.RequestedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Sorts oldest first, so a review queue handles requests in the order they came in.
    /// </summary>
    public async Task<List<Refund>> GetPendingAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Client)
            .Include(r => r.Session).Include(r => r.SessionPackage)
            .Where(r => r.Status == "pending" && !r.IsDeleted)
            .OrderBy(r => r.RequestedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Only refunds that are approved and still have a null PaidAt are returned, ordered by
    /// approval time. An approved row that already carries PaidAt is left out.
    /// </summary>
    public async Task<List<Refund>> GetApprovedUnpaidAsync()
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Client)
            .Include(r => r.Session).Include(r => r.SessionPackage)
            .Where(r => r.Status == "approved" && r.PaidAt == null && !r.IsDeleted)
            .OrderBy(r => r.ApprovedAt)
            .ToListAsync();
    }

    public async Task<Refund?> CreateForSessionCancellationAsync(
        Session session, CancellationPolicy policy, string reason)
    {
        // Cancellations made by the system are settled at once, so the refund is created as
        // completed with PaidAt set and counts toward the payment's refunded amount right away.
        // The session starts at its date plus StartTime; SessionDate holds the date only.
        var calculation = policy.CalculateRefund(session.SessionDate.Date + session.StartTime.GetValueOrDefault(), ClinicClock.Now, session.FinalCost);

        // Only money received for the session goes back: with no settled receipt no refund is
        // written, and the refund never exceeds what is left on the receipt it is paid from.
        var paymentId = await FindSettledPaymentIdAsync(session.ClientId, session.Id, session.SessionPackageId);
        // When the session has no settled receipt, no refund is written and the caller gets null
        // instead of a record.
        if (paymentId is null) return null;
        decimal paid;
        // The payment is read in a separate context. FirstAsync throws if that id is gone by the
        // time it is read.
        using (var db = _dbFactory.CreateDbContext())
            paid = (await db.Payments.FirstAsync(p => p.Id == paymentId)).EffectiveAmount;

        // The cap is applied only to RefundAmount. For example, a policy result of 800,000 against
        // an EffectiveAmount of 500,000 stores 500,000, while OriginalAmount still holds the full
        // FinalCost.
        var refund = new Refund
        {
            ClientId = session.ClientId,
            SessionId = session.Id,
            PaymentId = paymentId,
            RefundType = "session_cancellation",
            OriginalAmount = session.FinalCost,
            PenaltyPercent = calculation.PenaltyPercent,
            PenaltyAmount = calculation.PenaltyAmount,
            RefundAmount = Math.Min(calculation.RefundAmount, paid),
            Reason = reason,
            Status = "completed", // سیستم خودکار - بلافاصله تأیید و پرداخت
            RequestedAt = ClinicClock.Now,
            PaidAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now,
            Version = 1
        };

        // No previous payment is passed, so reconciliation skips the null id and recomputes only
        // the payment this refund is linked to.
        return await SaveAndReconcileAsync(refund, OperationType.Create);
    }

    /// <summary>
    /// For a per-session package, the calculation throws before anything is written. PaymentId may
    /// stay null here. In that case validation returns early and no payment is reconciled.
    /// </summary>
    public async Task<Refund> CreateForPackageCancellationAsync(
        SessionPackage package, CancellationPolicy policy, string reason)
    {
        var calculation = await CalculatePackageRefundAsync(package, policy);

        // OriginalAmount is the package's PaidAmount, not its FinalPrice, so it matches the base
        // the refund calculation deducts from.
        var refund = new Refund
        {
            ClientId = package.ClientId,
            SessionPackageId = package.Id,
            PaymentId = await FindSettledPaymentIdAsync(package.ClientId, null, package.Id),
            RefundType = "package_cancellation",
            OriginalAmount = package.PaidAmount, // واقعاً پرداخت شده
            PenaltyPercent = calculation.PenaltyPercent,
            PenaltyAmount = calculation.PenaltyAmount,
            RefundAmount = calculation.RefundAmount,
            Reason = reason,
            Status = "completed",
            RequestedAt = ClinicClock.Now,
            PaidAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now,
            Version = 1
        };

        return await SaveAndReconcileAsync(refund, OperationType.Create);
    }

    /// <summary>
    /// The caller's Status is kept, and a blank one becomes pending. A completed refund gets PaidAt
    /// stamped if it has none. A pending one is later checked against its payment balance but adds
    /// nothing to RefundedAmount until it is completed.
    /// </summary>
    public async Task<Refund> CreateManualAsync(Refund refund)
    {
        refund.LocalId = Guid.NewGuid();
        refund.SyncStatus = SyncStatus.Pending;
        refund.RequestedAt = ClinicClock.Now;

        if (string.IsNullOrWhiteSpace(refund.Status))
            refund.Status = "pending";

        if (refund.Status == "completed" && refund.PaidAt == null)
            refund.PaidAt = ClinicClock.Now;

        refund.CreatedAt = ClinicClock.Now;
        refund.UpdatedAt = ClinicClock.Now;
        refund.Version = 1;

        // A payment the caller chose is kept. Only a missing link triggers the
        // newest-settled-payment search.
        refund.PaymentId ??= await FindSettledPaymentIdAsync(
            refund.ClientId,
            refund.SessionId,
            refund.SessionPackageId);

        return await SaveAndReconcileAsync(refund, OperationType.Create);
    }

    /// <summary>
    /// The stored row is read before the save, because its PaymentId is needed later. It lets both
    /// the old and the new payment be reconciled when an edit moves the refund.
    /// </summary>
    public async Task<Refund> UpdateAsync(Refund refund)
    {
        // Snapshot رکورد قبلی را قبل از ذخیره می‌گیریم تا بتوانیم پرداخت‌های مرتبط را
        // بر اساس هر دو پرداخت قبلی و جدید به‌روزرسانی کنیم.
        Refund? existing;
        using (var db = _dbFactory.CreateDbContext())
        {
            existing = await db.Refunds.FirstOrDefaultAsync(r => r.Id == refund.Id);
        }

        if (existing is not null)
        {
            // The stored LocalId overrides whatever the caller sent, so the sync identity of the
            // record does not change across edits.
            refund.LocalId = existing.LocalId;
            ClinicalEditVersion.RequireCurrent(refund, existing);

            // If the caller cleared PaymentId, the stored link is restored instead of being
            // dropped.
            refund.PaymentId ??= existing.PaymentId;

        }

        refund.UpdatedAt = ClinicClock.Now;
        // This search runs only when neither the caller nor the stored row had a payment. It also
        // covers ids that are not in the database, since existing is then null.
        refund.PaymentId ??= await FindSettledPaymentIdAsync(
            refund.ClientId,
            refund.SessionId,
            refund.SessionPackageId);

        // For example, if the refund moves from payment 5 to payment 7, payment 5 is recomputed
        // without it and then payment 7 is recomputed with it.
        return await SaveAndReconcileAsync(refund, OperationType.Update, existing?.PaymentId);
    }

    /// <summary>
    /// This is a soft delete. The row is looked up without an IsDeleted filter, so an already
    /// deleted refund still returns true. It is saved again, and false comes back only for an
    /// unknown id.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        Refund? refund;
        using (var db = _dbFactory.CreateDbContext())
        {
            refund = await db.Refunds.FirstOrDefaultAsync(r => r.Id == id);
        }
        if (refund is null) return false;

        // Setting IsDeleted before the save makes SaveAndReconcileAsync skip the balance check. It
        // also drops this refund's amount when the linked payment is recomputed.
        refund.IsDeleted = true;
        refund.UpdatedAt = ClinicClock.Now;
        await SaveAndReconcileAsync(refund, OperationType.Delete);
        return true;
    }

    /// <summary>
    /// Only pending requests can be approved. An approved refund is not counted in RefundedAmount,
    /// so reconciling leaves the amount as it is but still bumps the payment's Version and queues
    /// it.
    /// </summary>
    public async Task<Refund> ApproveAsync(int id, int approvedById, string? notes = null)
    {
        Refund? refund;
        using (var db = _dbFactory.CreateDbContext())
        {
            refund = await db.Refunds.FirstOrDefaultAsync(r => r.Id == id);
        }
        if (refund is null)
            throw new InvalidOperationException("درخواست استرداد یافت نشد.");
        if (refund.Status != "pending")
            throw new InvalidOperationException("این درخواست قبلاً بررسی شده است.");

        refund.Status = "approved";
        refund.ApprovedAt = ClinicClock.Now;
        refund.ApprovedById = approvedById;
        if (!string.IsNullOrEmpty(notes)) refund.AdminNotes = notes;
        refund.UpdatedAt = ClinicClock.Now;

        // The current PaymentId is passed as the previous one, so the payment is reconciled
        // exactly once.
        return await SaveAndReconcileAsync(refund, OperationType.Update, refund.PaymentId);
    }

    /// <summary>
    /// A rejection reuses ApprovedAt and ApprovedById to record who decided and when. AdminNotes is
    /// overwritten with the reason rather than appended to.
    /// </summary>
    public async Task<Refund> RejectAsync(int id, int rejectedById, string reason)
    {
        Refund? refund;
        using (var db = _dbFactory.CreateDbContext())
        {
            refund = await db.Refunds.FirstOrDefaultAsync(r => r.Id == id);
        }
        if (refund is null)
            throw new InvalidOperationException("درخواست استرداد یافت نشد.");
        if (refund.Status != "pending")
            throw new InvalidOperationException("این درخواست قبلاً بررسی شده است.");

        // Rejected is not among the active statuses, so the save skips the balance check.
        refund.Status = "rejected";
        refund.ApprovedAt = ClinicClock.Now;
        refund.ApprovedById = rejectedById;
        refund.AdminNotes = reason;
        refund.UpdatedAt = ClinicClock.Now;

        return await SaveAndReconcileAsync(refund, OperationType.Update, refund.PaymentId);
    }

    /// <summary>
    /// Only approved refunds can be paid. Switching to completed is the step that makes this amount
    /// count toward the payment's RefundedAmount and status.
    /// </summary>
    public async Task<Refund> MarkAsPaidAsync(int id, string refundMethod, string? referenceNumber = null)
    {
        Refund? refund;
        using (var db = _dbFactory.CreateDbContext())
        {
            refund = await db.Refunds.FirstOrDefaultAsync(r => r.Id == id);
        }
        if (refund is null)
            throw new InvalidOperationException("درخواست استرداد یافت نشد.");
        if (refund.Status != "approved")
            throw new InvalidOperationException("این درخواست هنوز تأیید نشده است.");

        refund.Status = "completed";  // مدل مالی جدید: پرداخت = completed
        refund.RefundMethod = refundMethod;
        refund.ReferenceNumber = referenceNumber;
        refund.PaidAt = ClinicClock.Now;
        refund.UpdatedAt = ClinicClock.Now;

        return await SaveAndReconcileAsync(refund, OperationType.Update, refund.PaymentId);
    }

    /// <summary>
    /// The order of steps matters. The package link is cleared first so that the lock and balance
    /// checks see the final shape. The save comes before reconciliation, so the refund being
    /// written is included in the recomputed total.
    /// </summary>
    private async Task<Refund> SaveAndReconcileAsync(
        Refund refund,
        OperationType operationType,
        int? previousPaymentId = null)
    {
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            // A per_session package is not refunded as a whole, so its link is removed and the
            // refund hangs off the session and payment alone.
            if (refund.SessionPackageId is not null)
            {
                using var packageDb = _dbFactory.CreateDbContext();
                if (await packageDb.SessionPackages
                        .AnyAsync(package => package.Id == refund.SessionPackageId
                            && package.SaleKind == "per_session"))
                {
                    refund.SessionPackageId = null;
                }
            }

            // The lock check runs before validation and the save, so a refund in a locked
            // accounting period writes nothing.
            using (var periodDb = _dbFactory.CreateDbContext())
                await AccountingPeriodLock.EnsureWriteAsync(periodDb, refund);

            // A draft/cancelled refund is no longer money in flight; only an active
            // refund is constrained by the remaining payment balance.
            if (!refund.IsDeleted
                && refund.Status is "pending" or "approved" or "completed" or "paid")
                await ValidateRefundDoesNotExceedPaymentAsync(
                    refund,
                    editing: operationType == OperationType.Update);

            // The refund is saved before reconciliation, because ReconcilePaymentLocallyAsync sums
            // refunds straight from the database.
            await _offlineFirst.SaveAndQueueAsync(refund, operationType);

            // A null previous id returns at once. The second call is skipped when the link did not
            // change, so the same payment is never recomputed twice.
            await ReconcilePaymentLocallyAsync(previousPaymentId);
            if (refund.PaymentId != previousPaymentId)
                await ReconcilePaymentLocallyAsync(refund.PaymentId);
        });

        // This is raised only after the transaction callback finishes without an exception, since
        // a throw leaves the method before this line.
        ClinicDataEvents.NotifyPaymentsChanged();
        return refund;
    }

    /// <summary>
    /// A payment matches by the session id, by the session's appointment, or by the package. A
    /// criterion whose id is null is switched off by its HasValue guard. The newest settled payment
    /// wins, and null is returned when none is settled.
    /// </summary>
    private async Task<int?> FindSettledPaymentIdAsync(
        int clientId,
        int? sessionId,
        int? sessionPackageId)
    {
        using var db = _dbFactory.CreateDbContext();

        int? appointmentId = null;
        // The session is looked up only under the given client, so the appointment match comes
        // from this client's own session.
        if (sessionId is not null)
            appointmentId = await db
                .Sessions
                .Where(s => s.Id == sessionId && s.ClientId == clientId)
                .Select(s => s.AppointmentId)
                .FirstOrDefaultAsync();

        var candidates = await db.Payments
            .Where(p => p.ClientId == clientId && !p.IsDeleted
                && ((sessionId.HasValue && p.SessionId == sessionId)
                    || (appointmentId.HasValue && p.AppointmentId == appointmentId)
                    || (sessionPackageId.HasValue && p.SessionPackageId == sessionPackageId)))
            .OrderByDescending(p => p.PaymentDate)
            .ToListAsync();

        // The filter runs in memory after sorting, so a newer unsettled payment is skipped in
        // favour of an older settled one.
        return candidates.FirstOrDefault(p => PaymentSettlement.IsSettled(p.Status))?.Id;
    }

    /// <summary>
    /// A refund with no payment link is not checked at all. Otherwise the checks run in this order:
    /// the payment is settled, it belongs to the same client, the amount is not negative, and the
    /// active total fits within FinalAmount.
    /// </summary>
    private async Task ValidateRefundDoesNotExceedPaymentAsync(Refund refund, bool editing)
    {
        if (refund.PaymentId is null) return;

        using var db = _dbFactory.CreateDbContext();
        var payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == refund.PaymentId.Value && !p.IsDeleted);
        // Once a payment is fully refunded, its status is refunded, which does not count as
        // settled. This exception still lets an already saved refund of that same client and
        // payment be edited.
        var editingSettledRefund = editing
            && payment?.Status == "refunded"
            && await db.Refunds.AnyAsync(r => r.Id == refund.Id
                && r.PaymentId == payment.Id
                && r.ClientId == refund.ClientId
                && !r.IsDeleted);
        if (payment == null || (!PaymentSettlement.IsSettled(payment.Status) && !editingSettledRefund))
            throw new InvalidOperationException("فقط پرداخت‌های دریافت‌شده قابل استرداد هستند.");
        if (payment.ClientId != refund.ClientId)
            throw new InvalidOperationException("استرداد باید متعلق به مراجع پرداخت اصلی باشد.");
        if (refund.RefundAmount < 0)
            throw new ArgumentException("مبلغ استرداد نمی‌تواند منفی باشد.");

        // Other active refunds are loaded without the stored copy of this refund, so an edit is
        // not counted twice.
        var activeStatuses = new[] { "pending", "approved", "completed", "paid" };
        // SQLite has no DECIMAL SUM, so load the other active refund amounts and
        // total them in memory together with the draft being validated.
        var activeAmountsAfterDraft = await db.Refunds
            .Where(r => r.PaymentId == payment.Id && r.Id != refund.Id && !r.IsDeleted
                && activeStatuses.Contains(r.Status))
            .Select(r => r.RefundAmount)
            .ToListAsync();
        var otherActive = activeAmountsAfterDraft.Sum(amount => amount);
        // For example, with a FinalAmount of 1,000,000 and other active refunds of 600,000, a
        // 500,000 draft throws and a 400,000 draft passes.
        if (otherActive + refund.RefundAmount > payment.FinalAmount)
            throw new ArgumentException("جمع استردادها نمی‌تواند از مبلغ پرداخت بیشتر باشد.");
    }

    /// <summary>
    /// Recomputes the payment from the database rather than adding deltas, so repeated calls give
    /// the same totals. A null id, or a deleted or missing payment, leaves everything unchanged.
    /// </summary>
    private async Task ReconcilePaymentLocallyAsync(int? paymentId)
    {
        if (paymentId is null) return;

        // ثبت یک context جدید برای به‌روزرسانی پرداخت - به جای DetachAllDbLocalEntities
        using var db = _dbFactory.CreateDbContext();

        var payment = await db.Payments
            .FirstOrDefaultAsync(p => p.Id == paymentId.Value && !p.IsDeleted);
        if (payment is null) return;

        // Only completed and paid refunds count here. Pending and approved ones are limited by
        // validation but do not reduce the payment yet.
        var totalRefunded = (await db.Refunds
            .Where(r => r.PaymentId == payment.Id && !r.IsDeleted && (r.Status == "completed" || r.Status == "paid"))
            .Select(r => r.RefundAmount)
            .ToListAsync())
            .Sum(amount => amount);
        payment.RefundedAmount = totalRefunded;
        // With a FinalAmount of 1,000,000, a total of 1,000,000 gives refunded and 300,000 gives
        // partially_refunded. A total of 0 resets a refunded or partially_refunded payment to
        // completed and leaves any other status as it is.
        payment.Status = totalRefunded >= payment.FinalAmount
            ? "refunded"
            : totalRefunded > 0
                ? "partially_refunded"
                : payment.Status is "refunded" or "partially_refunded"
                    ? "completed"
                    : payment.Status;
        payment.UpdatedAt = ClinicClock.Now;
        // Fills in a sync identity for a payment that has never had one before it is queued.
        if (payment.LocalId == default)
            payment.LocalId = Guid.NewGuid();
        payment.SyncStatus = SyncStatus.Pending;
        payment.Version++;

        // The queue call receives this same context and runs before SaveChangesAsync writes the
        // payment.
        await (_offlineFirst?.QueueOperationOnlyAsync(db, payment, OperationType.Update) ?? Task.CompletedTask);
        await db.SaveChangesAsync();

        // a reconciled refund status is synced data
        _offlineFirst?.NudgePush("استرداد وجه");
    }

    /// <summary>
    /// Any refund that is not completed or paid can be cancelled, including ones already rejected
    /// or cancelled. The save goes straight to _offlineFirst, without the lock check, validation,
    /// payment reconciliation or the change event.
    /// </summary>
    public async Task<Refund> CancelAsync(int id, string reason)
    {
        Refund? refund;
        using (var db = _dbFactory.CreateDbContext())
        {
            refund = await db.Refunds.FirstOrDefaultAsync(r => r.Id == id);
        }

        if (refund is null)
            throw new InvalidOperationException("درخواست استرداد یافت نشد.");

        if (IsPaidOut(refund))
            throw new InvalidOperationException("درخواست پرداخت شده قابل لغو نیست.");

        refund.Status = "cancelled";
        // The reason is appended to AdminNotes after a line break, so earlier notes are kept.
        refund.AdminNotes = refund.AdminNotes + "\n[لغو: " + reason + "]";
        refund.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(refund, OperationType.Update);
        return refund;
    }

    /// <summary>
    /// The session start is SessionDate's date plus StartTime. When StartTime is missing, the start
    /// falls at midnight of the session day.
    /// </summary>
    public async Task<RefundCalculation> CalculateSessionRefundAsync(
        Session session, DateTime cancellationTime, CancellationPolicy? policy = null)
    {
        policy ??= await _policyService.GetDefaultAsync();
        return policy.CalculateRefund(session.SessionDate.Date + session.StartTime.GetValueOrDefault(), cancellationTime, session.FinalCost);
    }

    /// <summary>
    /// For example, with a FinalPrice of 1,000,000 over 10 sessions, each costs 100,000. After 3
    /// used sessions, the used value is 300,000. A PaidAmount of 1,000,000 leaves 700,000, and at
    /// 80 percent the refund is 560,000 with a penalty of 140,000.
    /// </summary>
    public async Task<PackageRefundCalculation> CalculatePackageRefundAsync(
        SessionPackage package, CancellationPolicy? policy = null)
    {
        if (package.IsPerSession)
            throw new InvalidOperationException("هر جلسه پکیج را جداگانه لغو و پول همان جلسه را عودت دهید");

        policy ??= await _policyService.GetDefaultAsync();

        // میانگین قیمت هر جلسه
        var pricePerSessionAverage = package.TotalSessions > 0
            ? package.FinalPrice / package.TotalSessions
            : package.PricePerSession;

        // ارزش جلسات مصرف شده (از دست می‌رود)
        var usedValue = package.UsedSessions * pricePerSessionAverage;
        var unusedValue = package.RemainingSessions * pricePerSessionAverage;

        var calculation = new PackageRefundCalculation
        {
            PackageId = package.Id,
            TotalSessions = package.TotalSessions,
            UsedSessions = package.UsedSessions,
            UnusedSessions = package.RemainingSessions,
            TotalPaid = package.PaidAmount,
            PricePerSession = package.PricePerSession,
            EffectivePricePerSession = pricePerSessionAverage,
            UsedValue = usedValue,
            UnusedValue = unusedValue
        };

        // تصمیم‌گیری بر اساس سیاست
        if (package.UsedSessions <= policy.MaxUsedSessionsForFullPackageRefund)
        {
            calculation.RefundPercent = policy.PackageUnusedRefundPercent;
            calculation.PolicyApplied = "full_package_refund";
        }
        else
        {
            // بیشتر استفاده شده - فقط مابه‌التفاوت
            calculation.RefundPercent = policy.PackageUnusedRefundPercent;
            calculation.PolicyApplied = "partial_package_refund";
        }

        // کسر محاسبه پس از جلسات استفاده شده
        var refundableAmount = package.PaidAmount - usedValue;
        // The result is clamped at zero, so a package whose used value exceeds what was paid
        // refunds nothing.
        calculation.RefundAmount = Math.Max(0, refundableAmount * calculation.RefundPercent / 100);
        calculation.PenaltyPercent = 100 - calculation.RefundPercent;
        calculation.PenaltyAmount = refundableAmount - calculation.RefundAmount;

        // تنظیم تخفیف
        if (policy.IncludePackageDiscountInRefund && package.DiscountPercent > 0)
        {
            calculation.IncludesDiscountAdjustment = true;
            // مبلغ تخفیف نسبت به جلسات استفاده شده
            var discountPerSession = package.DiscountAmount / package.TotalSessions;
            calculation.DiscountAdjustment = discountPerSession * package.UsedSessions;

            // کم کردن از مابه‌التفاوت
            calculation.RefundAmount = Math.Max(0, calculation.RefundAmount - calculation.DiscountAdjustment);
        }

        return calculation;
    }

    /// <summary>
    /// Both bounds include RequestedAt on the edge itself. Every matching row is loaded and
    /// totalled in memory.
    /// </summary>
    public async Task<RefundStatistics> GetStatisticsAsync(DateTime? from = null, DateTime? to = null)
    {
        using var db = _dbFactory.CreateDbContext();

        var query = db.Refunds.Where(r => !r.IsDeleted);
        if (from.HasValue)
            query = query.Where(r => r.RequestedAt >= from.Value);
        if (to.HasValue)
            query = query.Where(r => r.RequestedAt <= to.Value);

        var refunds = await query.ToListAsync();

        // Approved counts and amounts include refunds already paid out. PaidRequests is therefore
        // a subset of ApprovedRequests, not a separate group.
        var stats = new RefundStatistics
        {
            TotalRequests = refunds.Count,
            PendingRequests = refunds.Count(r => r.Status == "pending"),
            ApprovedRequests = refunds.Count(r => r.Status == "approved" || IsPaidOut(r)),
            RejectedRequests = refunds.Count(r => r.Status == "rejected"),
            PaidRequests = refunds.Count(IsPaidOut),
            TotalRequestedAmount = refunds.Sum(r => r.RefundAmount),
            TotalApprovedAmount = refunds.Where(r => r.Status == "approved" || IsPaidOut(r))
                .Sum(r => r.RefundAmount),
            TotalPaidAmount = refunds.Where(IsPaidOut).Sum(r => r.RefundAmount),
            TotalPenaltyCollected = refunds.Where(IsPaidOut).Sum(r => r.PenaltyAmount)
        };

        // The averages are set only when something was paid out, which avoids a division by zero
        // and Average throwing on an empty sequence.
        if (stats.PaidRequests > 0)
        {
            stats.AverageRefundAmount = stats.TotalPaidAmount / stats.PaidRequests;
            stats.AveragePenaltyPercent = refunds.Where(IsPaidOut).Average(r => r.PenaltyPercent);
        }

        return stats;
    }

    /// <summary>
    /// Only the date parts are compared, so an endDate at 00:00 still includes refunds requested
    /// later that same day.
    /// </summary>
    public async Task<List<Refund>> GetByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        return await db.Refunds
            .Include(r => r.Client)
            .Include(r => r.Session).Include(r => r.SessionPackage)
            .Where(r => !r.IsDeleted
                && r.RequestedAt.Date >= startDate.Date
                && r.RequestedAt.Date <= endDate.Date)
            .OrderByDescending(r => r.RequestedAt)
            .ToListAsync();
    }

    /// <summary>
    /// وضعیت legacy 'paid' را به 'completed' تغییر می‌دهد.
    /// </summary>
    public async Task<int> MigratePaidStatusToCompletedAsync()
    {
        // The rows are loaded in one context and then saved one at a time. If a save fails
        // partway, the earlier rows stay completed and the rest remain paid.
        List<Refund> legacy;
        using (var db = _dbFactory.CreateDbContext())
        {
            legacy = await db.Refunds
                .Where(r => r.Status == "paid" && !r.IsDeleted)
                .ToListAsync();
        }

        if (legacy.Count == 0) return 0;

        // Payments are not reconciled, because reconciliation counts paid and completed alike, so
        // the refunded totals do not change.
        foreach (var refund in legacy)
        {
            refund.Status = "completed";
            await _offlineFirst.SaveAndQueueAsync(refund, OperationType.Update);
        }

        return legacy.Count;
    }
}
