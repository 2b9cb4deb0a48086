/*
 * Corrects or removes recorded receipts and bookings. Each public method runs inside the write
 * gate with its own context and, outside an ambient LocalTransactionScope, its own transaction.
 * UpdatePayment checks an edited payment against the stored row, copies the allowed fields,
 * recomputes the share split, stages the row for sync, reconciles package totals and writes an
 * audit entry. DeletePayment and DeleteBooking soft-delete rows through RemovePaymentAndQueueAsync
 * and StageAndQueueAsync, which bump version, timestamp and sync status and may queue an offline
 * operation. ReconcilePackageReceipt must run after the payment row has changed, using the settled
 * amount captured before the change.
 */
using System.Text.Json;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ClinicManager.Services;

internal static class BookingCorrections
{
    /// <summary>
    /// Every caller in this class passes clinic id 0, explicitly or by default, and the arguments
    /// are reordered for AccountingPeriodLock.EnsureOpenAsync.
    /// </summary>
    private static Task EnsurePeriodNotClosedAsync(ClinicDbContext db, DateTime date, int clinicId = 0) =>
        AccountingPeriodLock.EnsureOpenAsync(db, clinicId, date);

    // Inside an open LocalTransactionScope the context already takes part in the scope's
    // transaction, which the outermost caller commits or rolls back; outside one a correction
    // begins and commits its own.
    private static async Task<IDbContextTransaction?> BeginOwnTransactionAsync(ClinicDbContext db) =>
        LocalTransactionScope.Current is null ? await db.Database.BeginTransactionAsync() : null;

    public static async Task<Payment> UpdatePayment(IDbContextFactory<ClinicDbContext> factory, IOfflineFirstService offline, IDbWriteGate gate, Payment incoming, User? actor, Guid? destinationLocalId = null)
    {
        // Captured by the gate callback so the saved row can be returned after RunAsync completes.
        Payment? saved = null;
        await gate.RunAsync(async () =>
        {
            using var db = factory.CreateDbContext();
            // When tx is null, await using does nothing. A transaction disposed without a commit
            // is rolled back by EF Core, so any throw below discards every staged change.
            await using var tx = await BeginOwnTransactionAsync(db);
            // incoming is a detached copy from the caller; row is the tracked entity that is
            // actually changed and saved.
            var row = await db.Payments.FirstOrDefaultAsync(p => p.Id == incoming.Id);
            if (row is null) throw new InvalidOperationException("پرداخت یافت نشد.");
            // Edits are refused while this receipt has a RelinkPayment operation queued under its
            // LocalId in any state other than Conflict.
            if (await db.PendingOperations.AnyAsync(op => op.LocalId == row.LocalId && op.Status != OperationStatus.Conflict && op.OperationTypeName == "RelinkPayment")) throw new InvalidOperationException("انتقال این دریافت در انتظار تأیید سرور است؛ وضعیت همگام‌سازی را بررسی کنید.");
            // Managers skip the accounting-period lock entirely. Other users need the stored date
            // open, and also the new date open when the day changes.
            var managerApproved = actor is not null && RoleAccess.IsManagerRole(actor.Role);
            if (!managerApproved)
                await EnsurePeriodNotClosedAsync(db, row.PaymentDate, 0);
            if (!managerApproved && incoming.PaymentDate.Date != row.PaymentDate.Date)
                await EnsurePeriodNotClosedAsync(db, incoming.PaymentDate, 0);
            // Runs before any field is copied, so the comparison still sees the stored values.
            ClinicalEditVersion.RequireCurrent(incoming, row);
            Session? destination = null;
            // Relink path: only taken when a destination session LocalId is supplied.
            if (destinationLocalId is { } relinkId)
            {
                if (actor is null || !RoleAccess.IsManagerRole(actor.Role)) throw new InvalidOperationException("انتقال دریافت به جلسه فقط برای مدیریت مجاز است.");
                // Co-therapy fields must be unchanged in the same call as a relink.
                if (incoming.SecondTherapistId != row.SecondTherapistId
                    || incoming.TherapistSharePercent != row.TherapistSharePercent)
                    throw new InvalidOperationException("ترکیب هم‌درمانی را جداگانه از انتقال دریافت اصلاح کنید.");
                destination = await db.Sessions.FirstOrDefaultAsync(s => s.LocalId == relinkId && !s.IsDeleted)
                    ?? throw new InvalidOperationException("جلسه مقصد یا نوع دریافت برای انتقال معتبر نیست.");
                var currentAnchors = await RelinkAnchorsAsync(db, row);
                // The destination must belong to the same client, and the receipt must not be tied
                // to a psych-test charge or be a refund, write_off, debt or workshop row.
                if (destination.ClientId != row.ClientId || row.PsychTestChargeId.HasValue
                    || row.PaymentType is "refund" or "write_off" or "debt" or "workshop")
                    throw new InvalidOperationException("جلسه مقصد یا نوع دریافت برای انتقال معتبر نیست.");
                // A receipt anchored to an appointment may only move to a session of that
                // appointment. The error shows the settled amount, e.g. 1500000 formatted with N0
                // as "1,500,000", its comma replaced by the Arabic thousands separator and its
                // digits converted to Persian.
                if (currentAnchors.Item1 is not null && destination.AppointmentId != currentAnchors.Item1.Id)
                {
                    var settled = PaymentSettlement.SettledAmount(row);
                    var formatted = JalaliDate.ToPersianDigits(settled.ToString("N0").Replace(',', '٬'));
                    throw new InvalidOperationException($"مانده دریافت این ردیف بسته {formatted} تومان است؛ دریافت فقط به جلسه همین نوبت بسته پیوند می‌خورد. برای برگشت مبلغ، عودت همان دریافت را ثبت کنید.");
                }
                // A receipt anchored to a package may only move to a session of that same package.
                if (currentAnchors.Item2 is { } expectedPackageId
                    && destination.SessionPackageId != expectedPackageId)
                    throw new InvalidOperationException("دریافت کلی یک بسته فقط به جلسه همان بسته منتقل می‌شود.");
                // The move is only recorded here, as a destination and a fresh operation id. The
                // update staged below carries it, and SessionId itself stays unchanged.
                row.RelinkDestinationLocalId = destinationLocalId;
                row.RelinkOperationId = Guid.NewGuid();
                destination = null;
            }
            // Ownership fields never change in an edit. Moving to another session goes only
            // through the relink path above; a receipt taken on a booking before its session
            // existed (a deposit) may only join that booking's session, as a new receipt does.
            var joinsBookingSession = row.SessionId is null && row.AppointmentId is not null && incoming.SessionId is not null
                && await db.Sessions.AnyAsync(s => s.Id == incoming.SessionId && s.AppointmentId == row.AppointmentId && s.ClientId == row.ClientId && !s.IsDeleted);
            // Example of the allowed SessionId change: stored SessionId null and AppointmentId 5,
            // incoming SessionId 9. This passes only if session 9 is live, has AppointmentId 5 and
            // belongs to the same client.
            if (incoming.ClientId != row.ClientId
                || incoming.TherapistId != row.TherapistId
                || incoming.SessionId != row.SessionId && !joinsBookingSession
                || incoming.AppointmentId != row.AppointmentId
                || incoming.PaymentType != row.PaymentType
                || incoming.PsychTestChargeId != row.PsychTestChargeId)
                throw new InvalidOperationException("مالکیت رسید در اصلاح پرداخت قابل تغییر نیست.");
            // The discount bearer can change here only for receipts tied to neither an appointment
            // nor a session.
            if (incoming.DiscountBearer != row.DiscountBearer && (row.AppointmentId is not null || row.SessionId is not null))
                throw new InvalidOperationException("محل کسر تخفیف جلسه را از جزئیات نوبت اصلاح کنید تا همه دریافت‌های آن هماهنگ شوند.");
            // A null discount counts as 0. Amount must be above 0 and at most 100 billion, and the
            // discount must lie between 0 and the amount.
            var newDiscount = incoming.DiscountAmount ?? 0m;
            if (incoming.Amount <= 0 || incoming.Amount > 100_000_000_000m
                || newDiscount < 0 || newDiscount > incoming.Amount)
                throw new InvalidOperationException("مبلغ یا تخفیف نامعتبر است.");
            var grossChanged = incoming.Amount != row.Amount || newDiscount != (row.DiscountAmount ?? 0m);
            // FinalAmount is recomputed only when amount or discount changes, e.g. 1,000,000 minus
            // 200,000 gives 800,000; otherwise the stored final amount is kept.
            var newFinal = grossChanged ? incoming.Amount - newDiscount : row.FinalAmount;
            var completedRefunds = await db.Refunds
                .Where(r => r.PaymentId == row.Id && !r.IsDeleted && (r.Status == "completed" || r.Status == "paid" || r.Status == "pending" || r.Status == "approved"))
                .Select(r => new { r.Status, r.RefundAmount })
                .ToListAsync();
            var completedRefunded = completedRefunds.Where(r => r.Status is "completed" or "paid").Sum(r => r.RefundAmount);
            // Settled refunds use the larger of the stored mirror and the completed/paid total;
            // pending and approved refunds are then added. Example: stored 100,000, completed
            // 150,000, pending 50,000 gives 200,000, so newFinal must be at least 200,000.
            var refundedAmount = Math.Max(row.RefundedAmount, completedRefunded)
                + completedRefunds.Where(r => r.Status is "pending" or "approved").Sum(r => r.RefundAmount);
            if (newFinal < refundedAmount)
                throw new InvalidOperationException("مبلغ نهایی نمی‌تواند کمتر از عودت ثبت‌شده یا در انتظار باشد.");
            PsychTestCharge? charge = null;
            // A psych_test row with no charge id finds no charge and is rejected. A linked charge
            // must match client, therapist and payment type, and allows no second therapist.
            if (row.PsychTestChargeId.HasValue || row.PaymentType == "psych_test")
            {
                charge = await db.PsychTestCharges.FirstOrDefaultAsync(c => c.Id == row.PsychTestChargeId && !c.IsDeleted);
                if (charge is null || row.ClientId != charge.ClientId || row.TherapistId != charge.TherapistId || row.PaymentType != "psych_test"
                    || incoming.SecondTherapistId is not null)
                    throw new InvalidOperationException("پیوند مالی آزمون معتبر نیست.");
                var settledAmount = await db.Payments
                    .Where(p => p.Id != row.Id && p.PsychTestChargeId == charge.Id && !p.IsDeleted)
                    .ToListAsync();
                // Despite its name, remaining is what the charge's other live receipts already
                // settle.
                var remaining = settledAmount.Sum(PaymentSettlement.SettledAmount);
                // The candidate counts only if this row currently settles anything, e.g. charge
                // 3,000,000, others 2,000,000, newFinal 1,200,000 with nothing refunded gives
                // 3,200,000 and is rejected.
                var candidate = PaymentSettlement.SettledAmount(row) > 0
                    ? Math.Max(0m, newFinal - row.RefundedAmount) : 0m;
                if (remaining + candidate > charge.Amount)
                    throw new InvalidOperationException("مبلغ از بدهی باقی‌مانده آزمون بیشتر است.");
            }
            // When stored shares add up to the final amount, the percent is derived exactly, e.g.
            // clinic 240,000 of final 800,000 gives 30.
            var clinicSharePercent = row.FinalAmount > 0 && row.ClinicAmount.HasValue && row.TherapistAmount.HasValue && row.ClinicAmount.Value + row.TherapistAmount.Value == row.FinalAmount
                ? row.ClinicAmount.Value * 100 / row.FinalAmount : row.ClinicSharePercent ?? 0m;
            // A stored percent that reproduces the stored clinic amount after whole-unit rounding
            // replaces the derived fraction.
            if (row.ClinicSharePercent is { } percent && row.ClinicAmount is { } amount
                && Math.Round(row.FinalAmount * percent / 100m, 0, MidpointRounding.AwayFromZero) == amount)
                clinicSharePercent = percent;
            // Unless the bearer is "both" before and after the edit, a stored percent is used
            // whenever one exists.
            if (row.DiscountBearer != "both" || incoming.DiscountBearer != "both")
                clinicSharePercent = row.ClinicSharePercent ?? clinicSharePercent;
            if (clinicSharePercent < 0 || clinicSharePercent > 100) throw new InvalidOperationException("تقسیم سهم رسید نامعتبر است.");
            // A psych-test charge's own clinic percent overrides everything above.
            if (charge is not null) clinicSharePercent = charge.ClinicSharePercent;
            if (incoming.SecondTherapistId is { } second && (second == row.TherapistId || !await db.Therapists.AnyAsync(t => t.Id == second && !t.IsDeleted))) throw new InvalidOperationException("درمانگر دوم معتبر نیست.");
            // Snapshot taken before any field changes, for the audit entry; IgnoreCycles lets
            // navigation loops serialize instead of throwing.
            var materialSnapshot = JsonSerializer.Serialize(row, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });
            // Captured before amounts change, so package reconciliation can remove this receipt's
            // old contribution.
            var previousSettled = PaymentSettlement.SettledAmount(row);
            var linkedPackageChanged = incoming.DiscountBearer != row.DiscountBearer
                || incoming.SecondTherapistId != row.SecondTherapistId
                || incoming.TherapistSharePercent != row.TherapistSharePercent;
            if (grossChanged)
            {
                row.Amount = incoming.Amount;
                row.DiscountAmount = newDiscount;
                row.FinalAmount = newFinal;
            }
            // Only completed or paid refunds are mirrored onto the row; pending ones count only in
            // the limit check above.
            var settledRefunds = Math.Max(row.RefundedAmount, completedRefunded);
            // Status is recomputed only from these three states, e.g. final 800,000 with 800,000
            // refunded gives refunded and with 300,000 gives partially_refunded.
            if (settledRefunds > 0 && (row.Status is "completed" or "partially_refunded" or "refunded"))
            {
                row.RefundedAmount = settledRefunds;
                row.Status = settledRefunds >= newFinal ? "refunded" : "partially_refunded";
            }
            // Amount is above 0 after validation, so the division holds, e.g. 200,000 of 1,000,000
            // gives 20.
            if (grossChanged) row.DiscountPercent = Math.Round(newDiscount * 100m / row.Amount, 0, MidpointRounding.AwayFromZero);
            row.PaymentDate = incoming.PaymentDate;
            row.PaymentMethod = incoming.PaymentMethod;
            row.ReferenceNumber = incoming.ReferenceNumber;
            row.Notes = incoming.Notes;
            row.DiscountBearer = incoming.DiscountBearer;
            // SessionId can differ here only in the booking-session join accepted by the ownership
            // check.
            row.SessionId = incoming.SessionId;
            // Called after bearer and session are copied and before the split is recomputed.
            await DiscountReceiptContext.PrepareAsync(db, row);
            // A null stored share makes the sum null, which compares unequal to FinalAmount and
            // forces a recomputation.
            if (grossChanged || linkedPackageChanged || row.ClinicAmount + row.TherapistAmount != row.FinalAmount)
            {
                var therapistSharePercent = incoming.TherapistSharePercent;
                // With the second therapist unchanged and no percent supplied, the first
                // therapist's percent is derived from stored amounts, e.g. therapist 500,000 and
                // second 200,000 give 60.
                if (therapistSharePercent is null && incoming.SecondTherapistId == row.SecondTherapistId
                    && row.SecondTherapistAmount > 0 && row.TherapistAmount is { } prior && row.SecondTherapistAmount < prior)
                    therapistSharePercent = 100m * (prior - row.SecondTherapistAmount.Value) / prior;
                // Without a second therapist both co-therapy percents are passed as null;
                // otherwise the second therapist gets 100 minus the first therapist's percent.
                row.CalculateSplitShares(clinicSharePercent, incoming.SecondTherapistId,
                    incoming.SecondTherapistId is null ? null : therapistSharePercent,
                    incoming.SecondTherapistId is null || therapistSharePercent is null ? null : 100m - therapistSharePercent);
            }
            row.ModifiedByUserId = actor?.Id;
            // Bumps version and queues an Update that also carries any relink fields set above.
            await StageAndQueueAsync(db, offline, row, OperationType.Update);
            await ReconcilePackageReceipt(db, offline, row, previousSettled);
            // With no actor, the entry records user id 0 and a default name.
            db.PaymentAuditLogs.Add(new PaymentAuditLog
            {
                PaymentId = row.Id,
                Action = "modified",
                OldValues = materialSnapshot,
                NewValues = JsonSerializer.Serialize(row, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles }),
                UserId = actor?.Id ?? 0,
                UserName = actor?.FullName ?? "سیستم",
                Description = "اصلاح پرداخت ثبت‌شده"
            });
            // One save and commit covers the payment, refund mirrors, package changes and audit
            // entry; inside an ambient scope the outer caller commits instead.
            await db.SaveChangesAsync();
            if (tx is not null) await tx.CommitAsync();
            saved = row;
        });
        // The push label depends on whether this call was a relink.
        if (offline.IsOnline)
            offline.NudgePush(destinationLocalId is null ? "اصلاح پرداخت" : "انتقال دریافت");
        // saved is assigned only as the last step of the callback, after the commit.
        return saved!;
    }

    /// <summary>
    /// Returns the appointment and package a receipt is anchored to, read without tracking, and
    /// used positionally by UpdatePayment as Item1 and Item2.
    /// </summary>
    internal static async Task<(Appointment? Appointment, int? PackageId)> RelinkAnchorsAsync(
        ClinicDbContext db, Payment payment)
    {
        var aid = payment.AppointmentId;
        // With no direct appointment, the appointment is taken from the linked session, provided
        // that session belongs to the same client.
        if (aid is null && payment.SessionId is { } sid)
        {
            aid = await db.Sessions.AsNoTracking()
                .Where(s => s.Id == sid && s.ClientId == payment.ClientId)
                .Select(s => s.AppointmentId).FirstOrDefaultAsync();
        }
        // A null aid matches no appointment, so the first element is then null; an appointment of
        // another client is also ignored.
        var appointment = await db.Appointments.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == aid && a.ClientId == payment.ClientId);
        // A direct package id wins; otherwise the first live package link of this receipt is used.
        var packageId = payment.SessionPackageId ?? await db.SessionPackagePayments.AsNoTracking()
            .Where(link => link.PaymentId == payment.Id && !link.IsDeleted)
            .Select(link => (int?)link.SessionPackageId).FirstOrDefaultAsync();
        return (appointment, packageId);
    }
    /// <summary>
    /// Soft-deletes or updates a syncable row. Operation defaults to Delete, and enqueue decides
    /// whether an offline operation is queued as well as the row being staged.
    /// </summary>
    private async static Task StageAndQueueAsync<T>(ClinicDbContext db, IOfflineFirstService offline, T row, OperationType operation = OperationType.Delete, bool enqueue = true) where T : class, ISyncable
    {
        // Deleting an already deleted row changes nothing, so a row reached through two paths is
        // not bumped twice.
        if (operation == OperationType.Delete && row.IsDeleted) return;
        if (operation == OperationType.Delete) row.IsDeleted = true;
        row.Version++;
        row.UpdatedAt = ClinicClock.Now;
        row.SyncStatus = SyncStatus.Pending;
        // Rows without a sync identity get one before being queued.
        if (row.LocalId == Guid.Empty) row.LocalId = Guid.NewGuid();
        if (enqueue)
            await offline.QueueOperationOnlyAsync(db, row, operation);
    }

    // Deletes this payment together with its refunds and their refund credits, then
    // reconciles the package receipts it was linked to.
    private static async Task RemovePaymentAndQueueAsync(
        ClinicDbContext db, IOfflineFirstService offline, Payment payment, bool enqueue = false)
    {
        // Read before the delete flags are set, for the package reconciliation at the end.
        var previousSettled = PaymentSettlement.SettledAmount(payment);
        var refunds = await db.Refunds
            .Where(r => r.PaymentId == payment.Id && !r.IsDeleted).ToListAsync();
        foreach (var refund in refunds)
            await StageAndQueueAsync(db, offline, refund, OperationType.Delete, false);
        var refundIds = refunds.Select(r => r.Id).ToList();
        // Refund-credit payments are found through their RefundId among this payment's live
        // refunds.
        var refundCredits = await db.Payments
            .Where(p => p.PaymentType == "refund" && p.RefundId != null && refundIds.Contains(p.RefundId.Value) && !p.IsDeleted)
            .ToListAsync();
        foreach (var credit in refundCredits)
            await StageAndQueueAsync(db, offline, credit, OperationType.Delete, false);
        // Only the payment itself may be queued; refunds and credits are staged without queueing.
        // enqueue defaults to false.
        await StageAndQueueAsync(db, offline, payment, OperationType.Delete, enqueue);
        // Runs after IsDeleted is set, so the receipt's package links are deleted and its settled
        // amount leaves the package totals.
        await ReconcilePackageReceipt(db, offline, payment, previousSettled);
    }

    private static async Task ReconcilePackageReceipt(
        ClinicDbContext db, IOfflineFirstService offline, Payment payment, decimal previousSettled)
    {
        // Package accounting must follow the ledger, not only the receipt.  We keep the package
        // links structurally stable and reconcile their amount/cash mirrors after every change.
        var links = await db.SessionPackagePayments.Where(l => l.PaymentId == payment.Id && !l.IsDeleted).ToListAsync();
        var ids = links.Select(l => l.SessionPackageId).ToHashSet();
        // Packages reached by link or by the receipt's direct package id are both reconciled.
        if (payment.SessionPackageId is { } direct) ids.Add(direct);
        foreach (var link in links)
        {
            if (payment.IsDeleted) await StageAndQueueAsync(db, offline, link, OperationType.Delete, false);
            else if (link.Amount != payment.FinalAmount)
            {
                // The link carries the receipt's whole final amount.
                link.Amount = payment.FinalAmount;
                await StageAndQueueAsync(db, offline, link, OperationType.Update, false);
            }
        }
        // Packages are processed in ascending id order.
        foreach (var id in ids.Order())
        {
            var package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == id)
                ?? throw new InvalidOperationException("پکیج این دریافت یافت نشد.");
            // Live filtering happens in memory, because the query returns already tracked
            // instances whose unsaved IsDeleted flags the database would not see.
            var allLinks = (await db.SessionPackagePayments.Where(l => l.SessionPackageId == id).ToListAsync())
                .Where(l => !l.IsDeleted).ToList();
            var receiptIds = allLinks.Select(l => l.PaymentId).ToList();
            var receipts = await db.Payments.Where(p => p.ClientId == package.ClientId
                && (p.SessionPackageId == id || receiptIds.Contains(p.Id))).ToListAsync();
            receipts = receipts.Where(p => !p.IsDeleted).ToList();
            var cashBase = receipts.Sum(PaymentSettlement.SettledAmount);
            // oldSettled is the receipt total before this change: today's sum with this receipt's
            // current amount swapped for previousSettled.
            var oldSettled = cashBase - receipts.Where(p => p.Id == payment.Id).Sum(PaymentSettlement.SettledAmount)
                + previousSettled;
            // Paid amount beyond the old receipt total is kept. Example: PaidAmount 5,000,000,
            // receipts 4,000,000 including this one at 1,000,000, edited to 800,000: base
            // 3,800,000, oldSettled 4,000,000, new PaidAmount 4,800,000.
            cashBase += Math.Max(0, package.PaidAmount - oldSettled);
            // The deposit flag stays set only while a live deposit-type link's receipt still
            // settles something.
            var hasDeposit = allLinks.Any(l => l.PaymentType == "deposit" && receipts.Any(p => p.Id == l.PaymentId && PaymentSettlement.SettledAmount(p) > 0));
            // The package is restaged only when a value actually changes.
            if (package.PaidAmount != cashBase || package.IsDepositPaid != hasDeposit)
            {
                package.PaidAmount = cashBase; package.IsDepositPaid = hasDeposit;
                await StageAndQueueAsync(db, offline, package, OperationType.Update, false);
            }
        }
    }

    /// <summary>
    /// Returns false when no payment has this id; the period lock applies here without a manager
    /// bypass.
    /// </summary>
    public static async Task<bool> DeletePayment(IDbContextFactory<ClinicDbContext> factory, IOfflineFirstService offline, IDbWriteGate gate, int id)
    {
        var found = false;
        await gate.RunAsync(async () =>
        {
            using var db = factory.CreateDbContext();
            await using var tx = await BeginOwnTransactionAsync(db);
            var payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == id);
            if (payment is not null)
            {
                await EnsurePeriodNotClosedAsync(db, payment.PaymentDate);
            found = true;
                // This is the only call in the class that queues the payment deletion itself.
                await RemovePaymentAndQueueAsync(db, offline, payment, true);
                await db.SaveChangesAsync();
                if (tx is not null) await tx.CommitAsync();
            }
        });
        if (found && offline.IsOnline)
            offline.NudgePush("اصلاح دریافت اشتباه");
        return found;
    }

    // voidMoney voids dependent payments and refunds in the same transaction as the delete.
    // Without it, a booking with money attached throws InvalidOperationException.
    public static async Task<bool> DeleteBooking(IDbContextFactory<ClinicDbContext> factory, IOfflineFirstService offline, IDbWriteGate gate, int id, bool appointment, bool voidMoney)
    {
        var found = false;
        await gate.RunAsync(async () =>
        {
            using var db = factory.CreateDbContext(); await using var tx = await BeginOwnTransactionAsync(db);
            var parent = appointment ? (int?)null : (await db.Sessions.FirstOrDefaultAsync(s => s.Id == id))?.AppointmentId;
            var appt = appointment ? await db.Appointments.FirstOrDefaultAsync(a => a.Id == id) : parent is null ? null : await db.Appointments.FirstOrDefaultAsync(a => a.Id == parent);
            // A missing target returns from the callback with found still false.
            if ((appointment ? appt : (object?)await db.Sessions.FirstOrDefaultAsync(s => s.Id == id)) is null) return;
            found = true;
            // Deleting an appointment covers all its live sessions; deleting a session covers only
            // that one.
            var sessionIds = appointment ? (await db.Sessions.Where(s => s.AppointmentId == id && !s.IsDeleted).ToListAsync()).Select(s => s.Id).ToList() : [id];
            // Appointment-level receipts go only when the appointment itself is removed.
            var apptGoes = appt is not null && (appointment || (await db.Sessions.Where(s => s.AppointmentId == appt.Id && !s.IsDeleted).ToListAsync()).All(s => sessionIds.Contains(s.Id)));
            // Appointment-level receipts go only when the appointment goes, e.g. deleting session
            // 8 while sibling session 7 is live keeps them, but deleting 8 after 7 is deleted
            // removes them.
            var payments = await db.Payments.Where(p => !p.IsDeleted && (p.SessionId != null && sessionIds.Contains(p.SessionId.Value) || appt != null && apptGoes && p.AppointmentId == appt.Id && p.SessionId == null)).ToListAsync();
            var paymentIds = payments.Select(p => p.Id).ToList();
            // Refunds on the affected sessions and refunds of the affected payments are both
            // collected.
            var refunds = await db.Refunds.Where(r => !r.IsDeleted && (r.SessionId != null && sessionIds.Contains(r.SessionId.Value) || r.PaymentId != null && paymentIds.Contains(r.PaymentId.Value))).ToListAsync();
            if (!voidMoney && (payments.Count > 0 || refunds.Count > 0))
                throw new InvalidOperationException("این جلسه پرداخت ثبت‌شده دارد. برای حذف، ابطال دریافت‌ها و عودت‌های وابسته را هم تأیید کنید.");
            // All period checks run before anything is staged, so a closed period aborts with no
            // changes.
            foreach (var payment in payments)
                await EnsurePeriodNotClosedAsync(db, payment.PaymentDate);
            foreach (var refund in refunds)
                await EnsurePeriodNotClosedAsync(db, refund.PaidAt ?? refund.RequestedAt);
            // Financial history is deleted with its parent.
            foreach (var payment in payments)
                await RemovePaymentAndQueueAsync(db, offline, payment);
            // Refunds already deleted through their payment hit the early return in
            // StageAndQueueAsync.
            foreach (var refund in refunds)
                await StageAndQueueAsync(db, offline, refund, OperationType.Delete, false);
            foreach (var session in appointment ? await db.Sessions.Where(s => s.AppointmentId == id && !s.IsDeleted).ToListAsync() : [(await db.Sessions.FirstOrDefaultAsync(s => s.Id == id)!)!])
            {
                foreach (var child in await db.SessionExtraCharges.Where(e => e.SessionId == session.Id && !e.IsDeleted).ToListAsync()) await StageAndQueueAsync(db, offline, child, OperationType.Delete, false);
                foreach (var note in await db.SessionNotes.Where(n => n.SessionId == session.Id && !n.IsDeleted).ToListAsync()) await StageAndQueueAsync(db, offline, note, OperationType.Delete, false);
                // The package usage is released: its usage row is deleted, UsedSessions drops by
                // one but not below 0, and a completed package becomes active again.
                if (session.SessionPackageId is { } packageId)
                {
                    var usage = await db.SessionPackageUsages.FirstOrDefaultAsync(u => u.SessionPackageId == packageId && u.SessionId == session.Id && !u.IsDeleted);
                    var package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted);
                    if (usage is not null && package is not null)
                    {
                        await StageAndQueueAsync(db, offline, usage, OperationType.Delete, false);
                        package.UsedSessions = Math.Max(0, package.UsedSessions - 1);
                        if (package.Status == "completed") package.Status = "active";
                        await StageAndQueueAsync(db, offline, package, OperationType.Update, false);
                    }
                    session.SessionPackageId = null;
                }
                // A session is queued only when deleted alone; for a whole appointment only the
                // appointment's deletion is queued.
                await StageAndQueueAsync(db, offline, session, OperationType.Delete, !appointment);
            }
            // Same condition as apptGoes, evaluated again after the sessions have been staged.
            if (appt is not null && (appointment || (await db.Sessions.Where(s => s.AppointmentId == appt.Id && !s.IsDeleted).ToListAsync()).All(s => sessionIds.Contains(s.Id))))
                await StageAndQueueAsync(db, offline, appt, OperationType.Delete, appointment);
            await db.SaveChangesAsync(); if (tx is not null) await tx.CommitAsync();
        });
        // found is true whenever the target existed, even when the transaction belonged to an
        // outer scope.
        if (found && offline.IsOnline)
            offline.NudgePush("حذف جلسه و محاسبات وابسته");
        return found;
    }
}
