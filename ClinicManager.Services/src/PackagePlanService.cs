/*
 * Sells and manages session packages that are paid up front per session. It lists plans and sold
 * packages, and it prices a proposed schedule against a plan. On sale it writes one package row
 * plus an appointment and a completed payment for every scheduled session, all in one queued
 * batch. Every public method first passes Guard, then works through IOfflineFirstService, either
 * as a guarded read or inside RunInTransactionAsync, on a fresh context from the factory.
 * QuoteInsideAsync serves both QuoteAsync and SellAsync, so a sale is priced and conflict-checked
 * by the same code as its preview.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ClinicManager.Services;

// Product packages. Per-session packages expand into ordinary
// appointment and payment rows.
public sealed class PackagePlanService
{
    /// <summary>
    /// Each operation opens its own short-lived context from this factory and disposes it when that
    /// operation's delegate ends.
    /// </summary>
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// Wraps guarded reads, transactions and the save-and-queue writes used for every create,
    /// update and delete here.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IAuthService _auth;
    public PackagePlanService(Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicDbContext> factory,
        IOfflineFirstService offline, IAuthService auth)
    {
        _dbFactory = factory; _offlineFirst = offline; _auth = auth;
    }
    /// <summary>
    /// Manager roles always pass, and reception roles pass only when management is false. Anyone
    /// else, or no signed-in user, gets UnauthorizedAccessException. The user is returned so
    /// callers can stamp CreatedById.
    /// </summary>
    private User Guard(bool management = false)
    {
        var actor = _auth.GetCurrentUser();
        // Because && binds tighter than ||, this reads as: no user, or a non-manager who either
        // faces a management-only call or is not reception.
        if (actor is null || !RoleAccess.IsManagerRole(actor.Role) && (management || !RoleAccess.IsReceptionRole(actor.Role)))
            throw new UnauthorizedAccessException("دسترسی به پکیج جلسات مجاز نیست");
        return actor;
    }
    /// <summary>
    /// Soft-deleted plans are always excluded, and activeOnly also drops inactive ones. The order
    /// is SortOrder, with Id breaking ties.
    /// </summary>
    public Task<List<SessionPackagePlan>> PlansAsync(bool activeOnly = false)
    {
        Guard();
        return _offlineFirst.RunDbGuardedAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            return await db.SessionPackagePlans.Where(p => !p.IsDeleted && (!activeOnly || p.IsActive))
                .OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToListAsync();
        });
    }
    /// <summary>
    /// Supplies pick lists for the sale form: non-deleted clients sorted by last name, active
    /// therapists with their commissions loaded, and active rooms. The three queries run one after
    /// another on the same context.
    /// </summary>
    public Task<(List<Client> Clients, List<Therapist> Therapists, List<Room> Rooms)> OptionsAsync()
    {
        Guard();
        return _offlineFirst.RunDbGuardedAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            return (await db.Clients.Where(c => !c.IsDeleted).OrderBy(c => c.LastName).ToListAsync(),
                await db.Therapists.Include(t => t.Commissions).Where(t => !t.IsDeleted && t.IsActive).ToListAsync(),
                await db.Rooms.Where(r => !r.IsDeleted && r.IsActive).ToListAsync());
        });
    }
    /// <summary>
    /// A null clientId lists every client's non-deleted packages, newest first. The loaded list
    /// goes through SessionPackageService.ProjectPerSessionAsync before it is returned.
    /// </summary>
    public Task<List<SessionPackage>> SoldAsync(int? clientId = null)
    {
        Guard();
        return _offlineFirst.RunDbGuardedAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var packages = await db.SessionPackages.Include(p => p.Client).Include(p => p.Therapist)
                .Where(p => !p.IsDeleted && (clientId == null || p.ClientId == clientId))
                .OrderByDescending(p => p.CreatedAt).ToListAsync();
            await SessionPackageService.ProjectPerSessionAsync(db, packages);
            return packages;
        });
    }
    /// <summary>
    /// Builds paid and refunded totals for each appointment of one package. A receipt can be tied
    /// to an appointment directly or through a session whose AppointmentId points at it, so both
    /// links are collected before anything is summed.
    /// </summary>
    public Task<PackageSaleDetails> DetailsAsync(int id)
    {
        Guard();
        return _offlineFirst.RunDbGuardedAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var package = await db.SessionPackages.Include(p => p.Client).Include(p => p.Therapist)
                .SingleOrDefaultAsync(p => p.Id == id && !p.IsDeleted) ?? throw new InvalidOperationException("پکیج یافت نشد");
            // Ordered by the snapshotted package_seq only.
            var rows = await db.Appointments.Include(a => a.Therapist)
                .Where(a => a.SessionPackageId == id).OrderBy(a => a.PackageSeq).ToListAsync();
            // These ids include soft-deleted appointments, so receipts of deleted rows still reach
            // the package totals even though those rows get no summary.
            var ids = rows.Select(a => a.Id).ToList();
            // Only sessions of the package's own client that carry this package id serve as
            // parents for receipt matching.
            var sessionParents = await db.Sessions.Where(s => s.ClientId == package.ClientId
                && s.SessionPackageId == id)
                .Select(s => new { s.Id, s.AppointmentId }).ToListAsync();
            var sessionIds = sessionParents.Select(s => s.Id).ToList();
            // A receipt qualifies through the package id, an appointment id or a session id, and
            // it must belong to the package's client. Receipts linked only by package id feed the
            // package totals but no row.
            var receipts = await db.Payments
                .Where(p => !p.IsDeleted
                    && (p.SessionPackageId == id
                        || (p.AppointmentId != null && ids.Contains(p.AppointmentId.Value))
                        || (p.SessionId != null && sessionIds.Contains(p.SessionId.Value)))
                    && p.ClientId == package.ClientId)
                .ExcludingForgiveness().ToListAsync();
            var paymentIds = receipts.Select(p => p.Id).ToList();
            // Only completed or paid refunds count here, so pending or approved ones do not reduce
            // a row.
            var refunds = await db.Refunds.Where(r => !r.IsDeleted && r.PaymentId != null
                && paymentIds.Contains(r.PaymentId!.Value)
                && (r.Status == "completed" || r.Status == "paid")).ToListAsync();
            bool BelongsToAppointment(Payment receipt, int appointmentId) =>
                receipt.AppointmentId == appointmentId
                || (receipt.SessionId != null && sessionParents.Any(s => s.Id == receipt.SessionId
                    && s.AppointmentId == appointmentId));
            // Refunded receipts still count as paid because their refunds are subtracted
            // separately. For example, a fully refunded 200 receipt shows paid 200 and refunded
            // 200, which nets to 0.
            bool CountsAsPaid(Payment p) => PaymentSettlement.IsSettled(p.Status) || p.Status == "refunded";
            // Rows are built only for non-deleted appointments, kept in PackageSeq order. Each row
            // sums its own counted receipts and the refunds on those receipts.
            var summaries = rows.Where(a => !a.IsDeleted).Select(a => new PackageAppointmentSummary(a,
                receipts.Where(p => BelongsToAppointment(p, a.Id) && CountsAsPaid(p)).Sum(p => p.FinalAmount),
                refunds.Where(r => receipts.Any(p => p.Id == r.PaymentId
                    && BelongsToAppointment(p, a.Id))).Sum(r => r.RefundAmount))).ToList();
            // Package totals cover every matched receipt and refund, so they can exceed the sum of
            // the rows.
            return new PackageSaleDetails(package, summaries,
                receipts.Where(p => CountsAsPaid(p)).Sum(p => p.FinalAmount),
                refunds.Sum(r => r.RefundAmount));
        });
    }
    /// <summary>
    /// Cancels every upcoming open appointment of a per-session package and refunds the chosen
    /// amounts. The caller must send exactly one choice per such appointment, carrying its current
    /// Version.
    /// </summary>
    public async Task CancelAsync(int id, int expectedVersion,
        IReadOnlyList<PackageCancelRow> choices, string refundMethod,
        IAppointmentService appointments, IRefundService refunds)
    {
        var actor = Guard();
        // The refund method is checked before the transaction, so an invalid method never starts
        // one.
        if (refundMethod is not ("cash" or "card" or "pos" or "transfer"))
            throw new InvalidOperationException("روش عودت نامعتبر است");
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            // DetailsAsync runs Guard again and supplies each row's Paid and Refunded values,
            // which cap the refunds below.
            var details = await DetailsAsync(id);
            if (!details.Package.IsPerSession)
                throw new InvalidOperationException("جلسه\u200Cهای پکیج قدیمی را جداگانه مدیریت کنید");
            if (details.Package.Version != expectedVersion)
                throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
            // Only rows that are neither completed nor cancelled and are dated now or later can be
            // cancelled; past or closed sessions are left alone.
            var rows = details.Rows.Where(r => r.Appointment.Status is not ("completed" or "cancelled")
                && r.Appointment.DateTime >= ClinicClock.Now).ToList();
            // These checks force a one-to-one match: the counts are equal, no appointment id
            // repeats, and every row is matched by id and version. An empty set of upcoming rows
            // is also refused.
            if (rows.Count == 0 || choices.Count != rows.Count
                || choices.Select(c => c.AppointmentId).Distinct().Count() != choices.Count
                || rows.Any(r => !choices.Any(c => c.AppointmentId == r.Appointment.Id
                    && c.Version == r.Appointment.Version)))
                throw new InvalidOperationException("فهرست جلسه\u200Cهای پیش\u200Cرو عوض شده؛ صفحه را تازه کنید");
            // Every amount is checked before the first cancellation, so a bad amount on a later
            // row cannot leave earlier rows cancelled. An amount must be whole, non-negative and
            // no more than the row's net received; with 500 paid and 200 refunded the cap is 300.
            foreach (var row in rows)
            {
                var choice = choices.Single(c => c.AppointmentId == row.Appointment.Id);
                if (choice.RefundAmount < 0 || choice.RefundAmount != decimal.Truncate(choice.RefundAmount)
                    || choice.RefundAmount > row.Paid - row.Refunded)
                    throw new InvalidOperationException("مبلغ عودت از دریافتی همان جلسه بیشتر است");
            }
            foreach (var row in rows)
            {
                var choice = choices.Single(c => c.AppointmentId == row.Appointment.Id);
                // The appointment is cancelled even when its refund is zero; only the refund steps
                // are skipped.
                await appointments.CancelAsync(row.Appointment.Id, "لغو پکیج");
                if (choice.RefundAmount == 0) continue;
                await using var db = _dbFactory.CreateDbContext();
                var rowSessionIds = await db.Sessions.Where(s => s.AppointmentId == row.Appointment.Id
                    && s.ClientId == details.Package.ClientId)
                    .Select(s => s.Id).ToListAsync();
                // Receipts are matched to the row directly or through its sessions, oldest Id
                // first. Receipts with no settled amount are dropped, since nothing can be
                // refunded from them.
                var rowReceipts = (await db.Payments.Where(p => !p.IsDeleted && p.ClientId ==
                    details.Package.ClientId && (p.AppointmentId == row.Appointment.Id
                    || (p.SessionId != null && rowSessionIds.Contains(p.SessionId.Value))))
                    .ExcludingForgiveness().OrderBy(p => p.Id).ToListAsync())
                    .Where(p => PaymentSettlement.SettledAmount(p) > 0).ToList();
                var remaining = choice.RefundAmount;
                var rowReceiptIds = rowReceipts.Select(p => p.Id).ToList();
                var priorRefunds = await db.Refunds.Where(r => !r.IsDeleted && r.PaymentId != null
                    && rowReceiptIds.Contains(r.PaymentId.Value)
                    && (r.Status == "completed" || r.Status == "paid")).ToListAsync();
                // The refund is spread across the session's receipts in Id order, each taking at
                // most its final amount less the larger of its stored refunded amount and its paid-out
                // refunds; for example 300 against receipts of 200 and 200 yields refunds of 200 and 100.
                foreach (var receipt in rowReceipts)
                {
                    var amount = Math.Min(remaining, receipt.FinalAmount - Math.Max(receipt.RefundedAmount,
                        priorRefunds.Where(r => r.PaymentId == receipt.Id).Sum(r => r.RefundAmount)));
                    // A receipt whose refunds already reach its final amount yields zero or less
                    // and is skipped.
                    if (amount <= 0) continue;
                    await refunds.CreateManualAsync(new Refund { ClientId = details.Package.ClientId,
                        PaymentId = receipt.Id, SessionId = receipt.SessionId,
                        RefundType = "session_cancellation", OriginalAmount = receipt.FinalAmount,
                        RefundAmount = amount, Reason = "لغو جلسه پکیج", Status = "completed",
                        PaidAt = ClinicClock.Now, RefundMethod = refundMethod,
                        CreatedById = actor.Id });
                    remaining -= amount;
                }
                // Any amount left over means the receipts no longer cover the refund that was
                // checked earlier, so the operation fails with a refresh message.
                if (remaining != 0) throw new InvalidOperationException("دریافتی جلسه عوض شده؛ صفحه را تازه کنید");
            }
        });
    }
    // A per-session cancellation materializes a completed session refund.
    // This edits its final amount, or creates one when none exists.
    public async Task SetRowRefundAsync(int appointmentId, decimal total, string reason, IRefundService refunds)
    {
        // Reception users may call this as well. The total must be whole and non-negative, and
        // zero cancels every cancellation refund on the row.
        var actor = Guard();
        if (total < 0 || total != decimal.Truncate(total)) throw new InvalidOperationException("مبلغ عودت نامعتبر است");
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            // SingleAsync throws if the appointment is missing or soft-deleted.
            var appointment = await db.Appointments.SingleAsync(a => a.Id == appointmentId && !a.IsDeleted);
            // The appointment must belong to a per_session package of the same client; any other
            // appointment is refused.
            if (!await db.SessionPackages.AnyAsync(p => p.Id == appointment.SessionPackageId
                && p.ClientId == appointment.ClientId && p.SaleKind == "per_session"))
                throw new InvalidOperationException("جلسه پکیج یافت نشد");
            var rowSessionIds = await db.Sessions.Where(s => s.AppointmentId == appointmentId
                && s.ClientId == appointment.ClientId).Select(s => s.Id).ToListAsync();
            // Unlike CancelAsync, receipts are kept by status (settled or refunded) rather than by
            // settled amount, in Id order.
            var receipts = (await db.Payments.Where(p => !p.IsDeleted && p.ClientId == appointment.ClientId
                && (p.AppointmentId == appointmentId || (p.SessionId != null && rowSessionIds.Contains(p.SessionId.Value))))
                .ExcludingForgiveness().OrderBy(p => p.Id).ToListAsync())
                .Where(p => PaymentSettlement.IsSettled(p.Status) || p.Status == "refunded").ToList();
            var receiptIds = receipts.Select(p => p.Id).ToList();
            // All non-deleted refunds on these receipts are loaded untracked, whatever their
            // status, because the session_cancellation ones among them are rewritten below.
            var existing = await db.Refunds.AsNoTracking().Where(r => !r.IsDeleted
                && r.PaymentId != null && receiptIds.Contains(r.PaymentId.Value)).ToListAsync();
            // A receipt's capacity is its final amount minus its other refunds in a refundable
            // status, floored at zero. Session_cancellation refunds are left out because this
            // method replaces them. For example, a 200 receipt with a pending 50 refund can take
            // 150.
            decimal Refundable(Payment p) => Math.Max(0, p.FinalAmount - existing.Where(r => r.PaymentId == p.Id
                && r.RefundType != "session_cancellation" && RowsRefundableStatus(r)).Sum(r => r.RefundAmount));
            // Asking for more than all capacities combined fails before any write.
            if (total > receipts.Sum(p => Refundable(p)))
                throw new InvalidOperationException("مبلغ عودت از دریافتی همین جلسه بیشتر است");
            var remaining = total;
            // The total is spread greedily in Id order. With capacities of 150 and 200, a total of
            // 250 gives 150 and 100, and a total of 100 gives 100 and 0.
            foreach (var receipt in receipts)
            {
                var amount = Math.Min(remaining, Refundable(receipt));
                remaining -= amount;
                var rows = existing.Where(r => r.PaymentId == receipt.Id
                    && r.RefundType == "session_cancellation")
                    .OrderBy(r => r.Id).ToList();
                // Only one session_cancellation refund is kept per receipt. Any beyond the lowest
                // Id are zeroed, cancelled and cleared of PaidAt.
                foreach (var extra in rows.Skip(1))
                {
                    extra.RefundAmount = 0; extra.Status = "cancelled"; extra.PaidAt = null;
                    await refunds.UpdateAsync(extra);
                }
                // The lowest-Id refund is reused. When none exists, one is created only for a
                // positive amount, and its SessionId falls back to the row's first session when
                // the receipt has none.
                var row = rows.FirstOrDefault();
                // A reused refund takes the new amount. A zero amount turns it cancelled with no
                // PaidAt, so receipts beyond the point where the total runs out lose their earlier
                // refund.
                if (row != null)
                {
                    row.RefundAmount = amount;
                    row.Status = amount > 0 ? "completed" : "cancelled"; row.PaidAt = amount > 0 ? ClinicClock.Now : null;
                    await refunds.UpdateAsync(row);
                }
                else if (amount > 0)
                    await refunds.CreateManualAsync(new Refund { ClientId = appointment.ClientId,
                        PaymentId = receipt.Id, SessionId = receipt.SessionId ?? rowSessionIds.Cast<int?>().FirstOrDefault(),
                        RefundType = "session_cancellation", OriginalAmount = receipt.FinalAmount,
                        RefundAmount = amount, Reason = reason,
                        Status = "completed", PaidAt = ClinicClock.Now, CreatedById = actor.Id });
            }
        });
    }
    /// <summary>
    /// Null notes clear the field. Text longer than 2000 characters is refused before the
    /// transaction starts.
    /// </summary>
    public async Task SaveNotesAsync(int id, int expectedVersion, string? notes)
    {
        Guard();
        if (notes?.Length > 2000) throw new InvalidOperationException("یادداشت باید حداکثر ۲۰۰۰ نویسه باشد");
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var package = await db.SessionPackages.SingleOrDefaultAsync(p => p.Id == id && !p.IsDeleted)
                ?? throw new InvalidOperationException("پکیج یافت نشد");
            if (package.Version != expectedVersion)
                throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
            package.Notes = notes;
            await _offlineFirst.SaveAndQueueAsync(package, OperationType.Update);
        });
    }
    /// <summary>
    /// Only managers may delete a sale. After the version check, the deletion itself is handed to
    /// SessionPackageService.DeleteAsync.
    /// </summary>
    public async Task DeleteSaleAsync(int id, int expectedVersion)
    {
        Guard(true);
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var package = await db.SessionPackages.SingleOrDefaultAsync(p => p.Id == id && !p.IsDeleted)
                ?? throw new InvalidOperationException("پکیج یافت نشد");
            if (package.Version != expectedVersion)
                throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
            // The context opened here serves only the version check; the delegated service is
            // built over the same factory and offline layer.
            await new SessionPackageService(_dbFactory, _offlineFirst).DeleteAsync(id);
        });
    }
    /// <summary>
    /// Only managers may save plans. The same plan object is returned after saving, with ClinicId
    /// and, for updates, its stored identity fields filled in.
    /// </summary>
    public async Task<SessionPackagePlan> SavePlanAsync(SessionPackagePlan plan)
    {
        Guard(true);
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            plan.Validate();
            await using var db = _dbFactory.CreateDbContext();
            // SingleAsync expects exactly one clinic row and throws otherwise; every saved plan is
            // assigned to it.
            var clinicId = await db.Clinics.Select(c => c.Id).SingleAsync();
            // Names must be unique among the clinic's non-deleted plans, ignoring the plan's own
            // row.
            if (await db.SessionPackagePlans.AnyAsync(p => !p.IsDeleted && p.ClinicId == clinicId
                && p.Name == plan.Name && p.Id != plan.Id))
                throw new InvalidOperationException("قالبی با همین نام دارید");
            // An Id of 0 creates a new plan, which never carries a SeedKey. Any other Id must
            // match a stored plan of the same version, whose LocalId, SeedKey and CreatedAt are
            // copied over so an update cannot change them.
            if (plan.Id != 0)
            {
                var current = await db.SessionPackagePlans.AsNoTracking()
                    .SingleOrDefaultAsync(p => p.Id == plan.Id && p.ClinicId == clinicId && !p.IsDeleted)
                    ?? throw new InvalidOperationException("قالب پکیج یافت نشد");
                if (current.Version != plan.Version)
                    throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
                plan.LocalId = current.LocalId;
                plan.SeedKey = current.SeedKey;
                plan.CreatedAt = current.CreatedAt;
            }
            else plan.SeedKey = null;
            plan.ClinicId = clinicId;
            await _offlineFirst.SaveAndQueueAsync(plan,
                plan.Id == 0 ? OperationType.Create : OperationType.Update);
        });
        return plan;
    }
    /// <summary>
    /// This is a soft delete: the row stays with IsDeleted set, and a Delete operation is queued.
    /// </summary>
    public async Task DeletePlanAsync(int id, int expectedVersion)
    {
        Guard(true);
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var plan = await db.SessionPackagePlans.SingleOrDefaultAsync(p => p.Id == id && !p.IsDeleted)
                ?? throw new InvalidOperationException("قالب پکیج یافت نشد");
            if (plan.Version != expectedVersion)
                throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
            plan.IsDeleted = true;
            await _offlineFirst.SaveAndQueueAsync(plan, OperationType.Delete);
        });
    }
    // Server-side per-session quote. Applies the plan discount to each row's fee.
    public Task<PackageSaleQuote> QuoteAsync(int planId, int planVersion, int clientId,
        IReadOnlyList<PackageSaleRow> rows)
    {
        Guard();
        return _offlineFirst.RunDbGuardedAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            return await QuoteInsideAsync(db, planId, planVersion, clientId, rows);
        });
    }
    /// <summary>
    /// Checks the plan, client, therapists, rooms and each row's schedule, prices every row, and
    /// reports overlaps. The returned appointments are not saved. Invalid input throws, while
    /// overlaps are only reported.
    /// </summary>
    private static async Task<PackageSaleQuote> QuoteInsideAsync(ClinicDbContext db, int planId,
        int planVersion, int clientId, IReadOnlyList<PackageSaleRow> rows)
    {
        var plan = await db.SessionPackagePlans.AsNoTracking().SingleOrDefaultAsync(p => p.Id == planId && !p.IsDeleted)
            ?? throw new InvalidOperationException("قالب پکیج یافت نشد");
        if (!plan.IsActive) throw new InvalidOperationException("این قالب پکیج غیرفعال است");
        // Quotes must use the plan version the caller displayed, so a plan edited in between is
        // refused.
        if (plan.Version != planVersion) throw new InvalidOperationException("اطلاعات عوض شده؛ صفحه را تازه کنید");
        plan.Validate();
        // The number of rows must equal the plan's SessionCount exactly.
        if (rows.Count != plan.SessionCount) throw new InvalidOperationException("همه جلسه\u200Cهای پکیج را مشخص کنید");
        if (!await db.Clients.AnyAsync(c => c.Id == clientId && !c.IsDeleted))
            throw new InvalidOperationException("مراجع یافت نشد");
        var therapistIds = rows.Select(r => r.TherapistId).Distinct().ToList();
        // Inactive or deleted therapists are left out of this dictionary, so rows that name them
        // fail below.
        var therapists = await db.Therapists.Include(t => t.Commissions)
            .Where(t => !t.IsDeleted && t.IsActive && therapistIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id);
        var roomIds = await db.Rooms.Where(r => !r.IsDeleted && r.IsActive).Select(r => r.Id).ToListAsync();
        var clinic = await db.Clinics.SingleAsync();
        var appointments = new List<Appointment>();
        foreach (var row in rows)
        {
            if (!therapists.TryGetValue(row.TherapistId, out var therapist))
                throw new InvalidOperationException("درمانگر یافت نشد یا غیرفعال است");
            if (row.RoomId != null && !roomIds.Contains(row.RoomId.Value))
                throw new InvalidOperationException("اتاق یافت نشد");
            // Duration is the whole number of minutes from Start to End, truncated.
            var duration = (int)(row.End - row.Start).TotalMinutes;
            // A row must fall on today or later, stay within one day, last 15 to 120 minutes
            // inclusive, and have no seconds. For example, 10:00 to 10:50 gives 50 and passes,
            // 10:00 to 12:30 gives 150 and fails, and an End before Start gives a negative
            // duration and fails.
            var validSchedule = row.Date.Date >= ClinicClock.Today
                && row.Start >= TimeSpan.Zero && row.End < TimeSpan.FromDays(1)
                && duration is >= 15 and <= 120 && row.Start.Seconds == 0 && row.End.Seconds == 0;
            if (!validSchedule)
                throw new InvalidOperationException("روز و ساعت هر جلسه را درست مشخص کنید؛ مدت از ۱۵ تا ۱۲۰ دقیقه است");
            var commission = CommissionRates.ActiveAt(therapist.Commissions, ClinicClock.Now);
            var catalog = TherapyServiceDefinition.ParseCatalog(therapist.TherapyServicesJson);
            TherapyServiceDefinition.ApplyCurrentPrimaryCommission(catalog, commission);
            // A null ServiceKey looks up the "default" entry.
            var service = catalog.FirstOrDefault(s => s.Key == (row.ServiceKey ?? "default"));
            // A missing service is allowed only when the therapist has no catalog and the row asks
            // for no specific service. Otherwise the row is refused.
            if ((catalog.Count > 0 || row.ServiceKey is not null and not "default") && service is null)
                throw new InvalidOperationException("خدمت انتخاب\u200Cشده برای این درمانگر وجود ندارد");
            // The clinic share comes from the chosen service, then the first catalog entry, then
            // the clinic rate resolved from the active commission. If none of these gives a value,
            // the row fails.
            var clinicShare = service?.ClinicSharePercent
                ?? catalog.FirstOrDefault()?.ClinicSharePercent
                ?? CommissionRates.Resolve(commission, clinic, "clinic")
                ?? throw new InvalidOperationException("نرخ سهم خدمت در دسترس نیست؛ قرارداد درمانگر را بررسی کنید");
            // Writing the share back places it in the service contract stored on the appointment.
            if (service != null) service.ClinicSharePercent = clinicShare;
            // A chosen service prices the duration itself. Otherwise the therapist's default fee
            // is scaled by duration against the therapist's default session length.
            var fee = service?.FeeFor(duration)
                ?? SessionFeeCalculator.ComputeFee(therapist.DefaultSessionFee, duration,
                    SessionDurations.Resolve(therapist.DefaultSessionDurationMinutes));
            var discount = PackageSessionMoney.Discount(fee, plan.DiscountPercent);
            // Each session must still cost more than zero after the plan discount.
            if (fee - discount <= 0) throw new InvalidOperationException("مبلغ قابل پرداخت هر جلسه باید بیشتر از صفر باشد");
            // PackageSeq is the 1-based position in request order, which DetailsAsync later sorts
            // by.
            appointments.Add(new Appointment
            {
                ClientId = clientId, TherapistId = row.TherapistId, RoomId = row.RoomId,
                AppointmentDate = row.Date.Date, StartTime = row.Start, EndTime = row.End,
                DurationMinutes = duration,
                CustomFee = fee, DiscountAmount = discount, DiscountPercent = plan.DiscountPercent,
                DiscountReasonCode = "package", RegisteredBy = "clinic", ClinicSharePercent = clinicShare,
                TherapyServiceContract = service?.ToContract(),
                PackageSeq = appointments.Count + 1
            });
        }
        // Conflict candidates are every active appointment on any requested day, across all
        // therapists, rooms and clients.
        var days = rows.Select(r => r.Date.Date).Distinct().ToList();
        var existing = await db.Appointments.Where(a => !a.IsDeleted
                && a.Status != "cancelled" && a.Status != "no_show" && days.Contains(a.AppointmentDate)).ToListAsync();
        // Standalone sessions without an appointment become temporary appointments for the overlap
        // test. Start is the actual start or midnight. End is the actual end, or else start plus
        // DurationMinutes, using SessionDurations.Fallback when that is zero or less. They carry
        // no room, so they never cause room conflicts.
        existing.AddRange((await db.Sessions.Where(s => !s.IsDeleted && s.AppointmentId == null
                && s.Status != "cancelled" && s.Status != "no_show" && days.Contains(s.SessionDate)).ToListAsync())
            .Select(s => new Appointment { ClientId = s.ClientId, TherapistId = s.TherapistId,
                AppointmentDate = s.SessionDate.Date,
                StartTime = s.ActualStartTime?.TimeOfDay ?? TimeSpan.Zero,
                EndTime = s.ActualEndTime?.TimeOfDay ?? (s.ActualStartTime?.TimeOfDay ?? TimeSpan.Zero)
                    .Add(TimeSpan.FromMinutes(s.DurationMinutes <= 0 ? SessionDurations.Fallback : s.DurationMinutes)) }));
        // Each row is checked against existing bookings and against the quote's other rows,
        // excluding itself by reference, so two package rows that overlap each other are both
        // flagged.
        var quoteRows = appointments.Select((a, index) => new PackageQuoteRow(index, a,
            a.CustomFee!.Value, a.DiscountAmount, a.CustomFee.Value - a.DiscountAmount,
            Conflicts(a, existing.Concat(appointments.Where(b => !ReferenceEquals(a, b)))))).ToList();
        return new PackageSaleQuote(plan, quoteRows);
    }
    /// <summary>
    /// Two bookings overlap only when each starts before the other ends, so back-to-back slots such
    /// as 10:00–11:00 and 11:00–12:00 do not conflict. At most three messages come back, one each
    /// for therapist, room and client.
    /// </summary>
    private static IReadOnlyList<string> Conflicts(Appointment row, IEnumerable<Appointment> others)
    {
        var sameDay = others.Where(b => b.AppointmentDate.Date == row.AppointmentDate.Date
            && row.StartTime < b.EndTime && b.StartTime < row.EndTime).ToList();
        var messages = new List<string>();
        if (sameDay.Any(b => b.TherapistId == row.TherapistId)) messages.Add("این ساعت برای درمانگر پر است");
        // Room clashes are checked only when the row has a room.
        if (row.RoomId != null && sameDay.Any(b => b.RoomId == row.RoomId)) messages.Add("اتاق در این ساعت پر است");
        if (sameDay.Any(b => b.ClientId == row.ClientId)) messages.Add("مراجع در این ساعت نوبت دیگری دارد");
        return messages;
    }
    /// <summary>
    /// Sells a package as one batch and is idempotent per OperationId: a retry with an identical
    /// request returns the stored package instead of selling again.
    /// </summary>
    public async Task<SessionPackage> SellAsync(PackageSaleRequest request)
    {
        var actor = Guard();
        if (request.OperationId == Guid.Empty
            || request.PaymentMethod is not ("cash" or "card" or "pos" or "transfer")
            || request.Reference?.Length > 100 || request.Notes?.Length > 2000)
            throw new InvalidOperationException("اطلاعات پرداخت پکیج نامعتبر است");
        // The fingerprint is the hex-encoded SHA-256 of the serialized request, so a change to any
        // serialized field gives a different value.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request))));
        SessionPackage? result = null;
        await _offlineFirst.RunInTransactionAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            // OperationId is stored as the package LocalId and acts as the idempotency key.
            var existing = await db.SessionPackages.SingleOrDefaultAsync(p => p.LocalId == request.OperationId);
            if (existing != null)
            {
                // A reused id whose package is deleted or whose fingerprint differs is refused
                // rather than treated as a retry.
                if (existing.IsDeleted || existing.LocalSaleFingerprint != fingerprint)
                    throw new InvalidOperationException("این ثبت قبلاً با اطلاعات دیگری انجام شده؛ صفحه را تازه کنید");
                result = existing;
                return;
            }
            // Quoting inside the transaction, on the same context, rechecks plan version, schedule
            // and overlaps at the moment of sale.
            var quote = await QuoteInsideAsync(db, request.PlanId, request.PlanVersion, request.ClientId, request.Rows);
            if (quote.HasConflicts) throw new PackageRowConflictException(quote.Rows);
            // The full price must be paid: PaidTotal must equal the quoted final total exactly.
            if (request.PaidTotal != quote.TotalFinal) throw new InvalidOperationException("برای ثبت پکیج، کل مبلغ باید پرداخت شود");
            // TherapistId and PricePerSession come from the first row, while the totals cover all
            // rows. StartDate is the earliest row date.
            var package = new SessionPackage
            {
                LocalId = request.OperationId,
                PlanId = quote.Plan.Id,
                SaleKind = "per_session",
                LocalSaleFingerprint = fingerprint,
                ClientId = request.ClientId, TherapistId = request.Rows[0].TherapistId,
                Name = quote.Plan.Name, TotalSessions = quote.Rows.Count,
                StartDate = request.Rows.Min(r => r.Date).Date,
                PricePerSession = quote.Rows[0].Gross, TotalPrice = quote.TotalGross,
                DiscountAmount = quote.TotalDiscount, DiscountPercent = quote.Plan.DiscountPercent,
                FinalPrice = quote.TotalFinal, PaidAmount = quote.TotalFinal,
                CreatedById = actor.Id, CreatedAt = ClinicClock.Now, UpdatedAt = ClinicClock.Now,
                Notes = request.Notes
            };
            result = package;
            // The package write comes first, followed by each row's appointment and its payment.
            // They are linked through navigation properties, not ids.
            var writes = new List<SyncWrite> { new(package, OperationType.Create) };
            foreach (var row in quote.Rows)
            {
                var appointment = row.Appointment;
                appointment.SessionPackage = package;
                appointment.CreatedAt = appointment.UpdatedAt = ClinicClock.Now;
                var payment = new Payment
                {
                    ClientId = request.ClientId,
                    TherapistId = appointment.TherapistId,
                    Appointment = appointment,
                    Amount = row.Gross,
                    DiscountAmount = row.Discount,
                    DiscountPercent = quote.Plan.DiscountPercent,
                    DiscountReasonCode = "package",
                    FinalAmount = row.Final,
                    PaymentDate = ClinicClock.Now,
                    PaymentMethod = request.PaymentMethod,
                    ReferenceNumber = request.Reference,
                    CreatedById = actor.Id,
                    Status = "completed"
                };
                // QuoteInsideAsync always sets ClinicSharePercent or throws, so taking Value here
                // does not hit null.
                payment.CalculateSplitShares(appointment.ClinicSharePercent!.Value, null, null, null);
                writes.Add(new(appointment, OperationType.Create));
                writes.Add(new(payment, OperationType.Create));
            }
            await _offlineFirst.SaveAndQueueBatchAsync(writes, true);
        });
        // result holds either the existing package or the new one, and it is set before the batch
        // is saved.
        return result!;
    }
    /// <summary>
    /// Pending and approved refunds count toward a receipt's used capacity here, unlike the
    /// completed-or-paid filter used by DetailsAsync and CancelAsync.
    /// </summary>
    internal static bool RowsRefundableStatus(Refund r) =>
        r.Status is "pending" or "approved" or "completed" or "paid";
}
