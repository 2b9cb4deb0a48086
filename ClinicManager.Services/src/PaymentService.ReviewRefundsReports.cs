/*
 * Review, refund and reporting operations for payments, all working on fresh database contexts
 * from _dbFactory. Commission recalculation, refund creation and audit logging do their writes
 * inside _writeGate.RunAsync. Changed rows are marked SyncStatus.Pending and queued through
 * _offlineFirst. NudgePush then asks for prompt delivery. Confirm and reject read a payment in a
 * short-lived context, change the detached entity, save and queue it through SaveAndQueueAsync,
 * and record before and after JSON via LogActionAsync. Cancellation refunds work out a tiered
 * amount and pass it to CreateRefundAsync. The daily report totals settled takings by payment
 * method.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Core.Events;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using ClinicManager.Services.Sync;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    /// <summary>محاسبه مجدد همه پرداخت‌های یک درمانگر وقتی نرخ کلی او عوض می‌شود</summary>
    public async Task RecalculateAllCommissionsAsync(int therapistId)
    {
        // The load, recalculation and save all run inside one gated call, so every payment changed
        // here is committed by the single SaveChangesAsync below; NudgePush runs only after that
        // work has finished.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var therapist = await db.Therapists
                .Include(t => t.Commissions)
                .FirstOrDefaultAsync(t => t.Id == therapistId);

            // An unknown therapist id is a silent no-op, not an error.
            if (therapist == null) return;

            // If the therapist-level "clinic" rate does not resolve, the method throws before any
            // payment has been changed.
            var clinicPercent = await ResolveClinicPercentAsync(db, therapist, "clinic");
            if (clinicPercent is not decimal resolvedClinicPercent)
            {
                throw CommissionRateUnavailable(therapist);
            }

            var payments = await db.Payments
                .Where(p => p.TherapistId == therapistId && !p.IsDeleted)
                .ToListAsync();

            foreach (var payment in payments)
            {
                // حفظ تقسیم موجود
                var existingPrimaryPct = payment.SecondTherapistId.HasValue
                    ? payment.TherapistSharePercent
                    : (decimal?)null;
                // An existing split is kept only for payments with a second therapist: a stored
                // primary share of 60 gives a second share of 40. Single-therapist payments pass
                // null for both, so their split is computed afresh.
                var existingSecondPct = existingPrimaryPct.HasValue
                    ? 100m - existingPrimaryPct.Value
                    : (decimal?)null;

                var contractRegisteredBy = await RegisteredByForAsync(db, payment.SessionId, payment.AppointmentId);

                // A service contract found for the payment takes priority, priced for whoever
                // registered the session or appointment. Otherwise the rate is resolved for that
                // registrar as of the payment date. A missing rate throws, which aborts the whole
                // batch with nothing saved.
                var registeredService = await ServiceContractForAsync(db, payment, therapistId);
                decimal effectiveClinicPercent;
                if (registeredService is not null)
                    effectiveClinicPercent = registeredService.RateFor(contractRegisteredBy);
                else
                {
                    var registeredByServiceRate = await ResolveClinicPercentAsync(db, therapist,
                        contractRegisteredBy, payment.PaymentDate);
                    if (registeredByServiceRate is not decimal registeredRate)
                    {
                        throw CommissionRateUnavailable(therapist);
                    }

                    effectiveClinicPercent = registeredRate;
                }

                // Runs for each payment before its shares are recalculated.
                await DiscountReceiptContext.PrepareAsync(db, payment);
                payment.CalculateSplitShares(
                    effectiveClinicPercent,
                    payment.SecondTherapistId,
                    existingPrimaryPct,
                    existingSecondPct
                );

                payment.UpdatedAt = ClinicClock.Now;
                // Rows without a LocalId get one here, so the queued update has an identity.
                // Version rises by one on every recalculation.
                if (payment.LocalId == Guid.Empty)
                    payment.LocalId = Guid.NewGuid();
                payment.SyncStatus = SyncStatus.Pending;
                payment.Version = payment.Version + 1;

                // صف همگام‌سازی فقط (بدون فراخوانی API مجزا، فیلد محاسبه‌شده sync می‌شود)
                await (_offlineFirst?.QueueOperationOnlyAsync(db, payment, OperationType.Update) ?? Task.CompletedTask);
            }

            // One save commits all payment changes together with anything QueueOperationOnlyAsync
            // added to this same context.
            await db.SaveChangesAsync();
        });

        // تحویل بدون تأخیر تجمیع بازمحاسبهٔ جمعی
        _offlineFirst?.NudgePush("بازمحاسبه سهم پرداخت‌ها");
    }

    /// <summary>تأیید پرداخت</summary>
    public async Task<bool> ConfirmAsync(int id)
    {
        Payment? payment;
        // The context is disposed straight after the read; the entity changed below is detached
        // and handed to SaveAndQueueAsync.
        using (var db = _dbFactory.CreateDbContext())
            payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == id);

        if (payment == null) return false;

        // The snapshot is taken before the status change, so the audit entry holds both the before
        // and after state.
        var oldValues = JsonSerializer.Serialize(payment, _jsonOptions);

        payment.Status = "completed";
        payment.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(payment, OperationType.Update);

        // The audit entry uses user id 0 and a fixed name. The action recorded is "verified" while
        // the status becomes "completed".
        await LogActionAsync(id, "verified", oldValues, JsonSerializer.Serialize(payment, _jsonOptions), 0, "سیستم");

        ClinicDataEvents.NotifyPaymentsChanged();
        return true;
    }

    /// <summary>
    /// رد پرداخت — دلیل رد در یادداشت پرداخت ذخیره می‌شود.
    /// </summary>
    public async Task<bool> RejectAsync(int id, string reason)
    {
        Payment? payment;
        using (var db = _dbFactory.CreateDbContext())
            payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == id);
        if (payment == null) return false;

        var oldValues = JsonSerializer.Serialize(payment, _jsonOptions);
        // The reason replaces any existing Notes text.
        payment.Status = "cancelled";
        payment.Notes = reason;
        payment.UpdatedAt = ClinicClock.Now;

        await _offlineFirst.SaveAndQueueAsync(payment, OperationType.Update);

        await LogActionAsync(id, "cancelled", oldValues,
            JsonSerializer.Serialize(payment, _jsonOptions), 0, "سیستم");

        // ردشده بی‌درنگ به سرور فرستاده می‌شود، بدون انتظار همگام‌سازی دوره‌ای.
        if (_offlineFirst.IsOnline)
        {
            // The server call runs in the background, so its outcome does not affect the true
            // returned below. The local cancellation has already been saved and queued whether or
            // not this branch runs.
            ClinicManager.Services.Sync.BackgroundSync.FireAndForget(
                () => _apiClient.RejectPaymentAsync(id, reason), _logger, "رد پرداخت");
        }

        return true;
    }

    /// <summary>تاریخچه تغییرات پرداخت</summary>
    public async Task<List<PaymentAuditLog>> GetAuditLogsAsync(int paymentId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Newest entries first.
        return await db.PaymentAuditLogs
            .Where(l => l.PaymentId == paymentId)
            .OrderByDescending(l => l.ActionAt)
            .ToListAsync();
    }

    /// <summary>ایجاد پرداخت منفی (استرداد)</summary>
    public async Task<Payment> CreateRefundAsync(int originalPaymentId, decimal amount, string reason, int createdByUserId)
    {
        // The role check comes before the amount check and before any database access.
        ClinicManager.Core.Models.RoleGuard.Require(_currentUser, ClinicManager.Core.Models.RoleAccess.CanCreatePayment, "درخواست استرداد");
        if (amount <= 0)
            throw new ArgumentException("مبلغ استرداد باید بزرگتر از صفر باشد");

        var refund = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // The refund row, its sync queue entry and the audit entry are committed together at
            // the CommitAsync below. An exception before that point leaves the transaction
            // uncommitted.
            using var transaction = await db.Database.BeginTransactionAsync();

            var original = await db.Payments
                .FirstOrDefaultAsync(p => p.Id == originalPaymentId && !p.IsDeleted);
            if (original == null)
                throw new InvalidOperationException("پرداخت اصلی یافت نشد");

            // Checked against the original payment's date, not the current date.
            await EnsurePeriodNotClosedAsync(original.PaymentDate, 0);

            // A refund cannot itself be refunded, and only completed, partial or
            // partially_refunded payments qualify.
            if (original.PaymentType == "refund" || (original.Status != "completed" && original.Status != "partial" && original.Status != "partially_refunded"))
                throw new InvalidOperationException("فقط پرداخت دریافت‌شده قابل استرداد است");

            // Requests in these statuses count as already reserved against the original. Older
            // refunds are refund-type Payment rows pointing back through RefundId; newer ones are
            // Refund rows.
            var reserved = new[] { "pending", "approved", "completed", "paid" };
            var legacy = await db.Payments.Where(p => p.RefundId == originalPaymentId &&
                p.PaymentType == "refund" && !p.IsDeleted &&
                reserved.Contains(p.Status)).Select(p => p.FinalAmount).ToListAsync();
            var modern = await db.Refunds.Where(r => r.PaymentId == originalPaymentId &&
                !r.IsDeleted && reserved.Contains(r.Status))
                .Select(r => r.RefundAmount).ToListAsync();
            // Example: FinalAmount 1,000,000, RefundedAmount 200,000 and open requests summing
            // 300,000. The larger of the two, 300,000, plus a new 600,000 gives 900,000, which is
            // allowed. A new 800,000 gives 1,100,000, which is rejected.
            var reservedTotal = Math.Max(original.RefundedAmount, legacy.Sum() + modern.Sum()) + amount;
            if (reservedTotal > original.FinalAmount)
                throw new ArgumentException("مجموع درخواست‌های استرداد از مبلغ باقی‌مانده پرداخت بیشتر است.");

            // The refund starts pending at version 1 and copies the original's payment method.
            var refund = new Refund
            {
                ClientId = original.ClientId,
                PaymentId = original.Id,
                SessionId = original.SessionId,
                SessionPackageId = original.SessionPackageId,
                RefundType = "other",
                OriginalAmount = original.FinalAmount,
                RefundAmount = amount,
                Status = "pending",
                Reason = reason,
                RefundMethod = original.PaymentMethod,
                RequestedAt = ClinicClock.Now,
                CreatedById = createdByUserId,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                Version = 1
            };
            db.Refunds.Add(refund);
            // This first save fills refund.Id before it is serialised into the audit entry and
            // copied into the returned object.
            await db.SaveChangesAsync();

            // صف همگام‌سازی در همان تراکنش جاری
            await _offlineFirst.QueueOperationOnlyAsync(db, refund, OperationType.Create);

            // رکورد حسابرسی در همان تراکنش
            db.PaymentAuditLogs.Add(new PaymentAuditLog
            {
                PaymentId = original.Id,
                Action = "refund_requested",
                NewValues = JsonSerializer.Serialize(refund, _jsonOptions),
                UserId = createdByUserId,
                UserName = "سیستم",
                ActionAt = ClinicClock.Now
            });
            await db.SaveChangesAsync();

            await transaction.CommitAsync();

            // This Payment is never saved; it is an in-memory view of the refund. Its Id is the
            // Refund's id, RefundId points at the original payment, and the amount is positive.
            return new Payment
            {
                Id = refund.Id,
                ClientId = original.ClientId,
                TherapistId = original.TherapistId,
                SessionId = original.SessionId,
                PaymentType = "refund",
                Amount = amount,
                FinalAmount = amount,
                Status = "pending",
                PaymentDate = ClinicClock.Now,
                RefundId = original.Id,
                LocalId = refund.LocalId,
                SyncStatus = SyncStatus.Pending,
                Notes = reason,
                CreatedById = createdByUserId,
                Version = 1
            };
        });

        // تحویل بدون تأخیر درخواست استرداد
        _offlineFirst.NudgePush("درخواست استرداد");

        // Listeners are notified only after the transaction has committed.
        ClinicDataEvents.NotifyPaymentsChanged();
        return refund;
    }

    /// <summary>استرداد خودکار هنگام لغو نوبت</summary>
    public async Task<Payment?> ProcessAppointmentCancellationRefundAsync(int appointmentId, int createdByUserId)
    {
        Session? session;
        Appointment? appointment;
        Payment? payment;

        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appointment == null) return null;

            session = await db.Sessions.FirstOrDefaultAsync(s => s.AppointmentId == appointmentId);
            if (session == null) return null;

            payment = await db.Payments
                .FirstOrDefaultAsync(p => p.SessionId == session.Id && p.Status == "completed" && !p.IsDeleted);
        }

        if (payment == null) return null;

        // A negative value, meaning the appointment has already started, falls through to no
        // refund.
        var hours = (appointment.DateTime - ClinicClock.Now).TotalHours;

        decimal refundAmount;
        // Example with FinalAmount 800,000: 30 hours ahead refunds 800,000, 15 hours refunds
        // 400,000, 5 hours refunds 200,000, and 1 hour refunds nothing.
        if (hours >= 24) refundAmount = payment.FinalAmount;        // 100%
        else if (hours >= 12) refundAmount = payment.FinalAmount * 0.5m;   // 50%
        else if (hours >= 2) refundAmount = payment.FinalAmount * 0.25m;   // 25%
        else return null;                                    // کمتر از 2 ساعت — بدون استرداد

        // The reason records the appointment's Jalali date and start time.
        var reason = "لغو نوبت مورخ " + JalaliDate.ShortAscii(appointment.AppointmentDate) + " ساعت " +
                     WireDate.ToWireHourMinute(appointment.StartTime);

        // Routed through CreateRefundAsync, so the same role, period and remaining-amount checks
        // apply, and it can throw as well as return.
        return await CreateRefundAsync(payment.Id, refundAmount, reason, createdByUserId);
    }

    /// <summary>ثبت عملیات در لاگ حسابرسی</summary>
    public async Task LogActionAsync(int paymentId, string action, string? oldValues, string? newValues, int userId, string userName)
    {
        // ActionAt is stamped when the entry is built, before waiting for the write gate.
        var log = new PaymentAuditLog
        {
            PaymentId = paymentId,
            Action = action,
            OldValues = oldValues,
            NewValues = newValues,
            UserId = userId,
            UserName = userName,
            ActionAt = ClinicClock.Now
        };

        // Each audit entry gets its own context and save, separate from any save made by the
        // caller.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            db.PaymentAuditLogs.Add(log);
            await db.SaveChangesAsync();
        });
    }

    /// <summary>The month's report carries no figures of its own yet; the daily report holds the takings.</summary>
    public Task<MonthlyFinancialReport> GetMonthlyReportAsync(int year, int month) =>
        Task.FromResult(new MonthlyFinancialReport());

    /// <summary>گزارش مالی روزانه</summary>
    public async Task<DailyFinancialReport> GetDailyReportAsync(DateTime date)
    {
        using var db = _dbFactory.CreateDbContext();
        // Matches on the calendar day of PaymentDate, ignoring the time of day.
        var all = await db.Payments
            .Where(p => p.PaymentDate.Date == date.Date && !p.IsDeleted)
            .ToListAsync();
        // Totals use only settled payments, without forgiveness or workshop types, and add each
        // payment's settled amount rather than its FinalAmount. Pending figures come from the
        // unfiltered day list and add FinalAmount instead.
        var payments = PaymentRevenueFilter.ExcludingWorkshopType(
            PaymentRevenueFilter.ExcludingForgiveness(PaymentSettlement.OnlySettled(all))).ToList();
        var pending = all.Where(p => p.Status == "pending").ToList();

        return new DailyFinancialReport
        {
            Date = date,
            TotalPayments = payments.Count,
            TotalAmount = payments.Sum(PaymentSettlement.SettledAmount),
            CashAmount = payments.Where(p => p.PaymentMethod == "cash").Sum(PaymentSettlement.SettledAmount),
            CardAmount = payments.Where(p => p.PaymentMethod == "card" || p.PaymentMethod == "pos").Sum(PaymentSettlement.SettledAmount),
            TransferAmount = payments.Where(p => p.PaymentMethod == "transfer").Sum(PaymentSettlement.SettledAmount),
            PendingCount = pending.Count,
            PendingAmount = pending.Sum(p => p.FinalAmount)
        };
    }
}
