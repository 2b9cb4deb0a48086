/*
 * Records clinic payments and reports how much is still owed on a session. CreatePaymentAsync runs
 * in a fixed order: it refuses test payments, checks roles, confirms the accounting period is
 * open, validates, then stamps identity and sync fields. It then fills in missing service, session
 * and therapist links from the appointment and session before computing commission. Each lookup
 * opens its own short-lived context from the factory, and the saved row is logged, a push is
 * nudged and listeners are notified.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;

namespace ClinicManager.Services;

/// <summary>
/// Payment recording and revenue/commission split.
/// Every successful save nudges a push so the row reaches the cloud without waiting for a manual sync.
/// </summary>
public partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Returns 0 when the session is missing or deleted, or when the client's computed debts have
    /// no line for it; otherwise that line's Remaining, worked out across all the client's debts.
    /// </summary>
    public async Task<decimal> GetSessionRemainingAsync(int sessionId)
    {
        using var db = _dbFactory.CreateDbContext();
        var s = await db.Sessions.FirstOrDefaultAsync(x => x.Id == sessionId && !x.IsDeleted);
        if (s == null) return 0;
        var d = await ComputeClientDebtsAsync(db, new[] { s.ClientId });
        return d.TryGetValue(s.ClientId, out var cd)
            ? cd.Debts.FirstOrDefault(x => x.SessionId == sessionId)?.Remaining ?? 0
            : 0;
    }

    /// <summary>Checks shared with the POS collection path before a payment is stored.</summary>
    internal static void ValidatePayment(Payment payment)
    {
        // Every failing rule is collected so the thrown ArgumentException lists all problems at
        // once, joined by newlines.
        var errors = new List<string>();
        if (payment.ClientId <= 0) errors.Add("مراجع پرداخت مشخص نیست.");
        if (payment.Amount <= 0) errors.Add("مبلغ پرداخت باید بیشتر از صفر باشد.");
        // A null discount passes; Amount 100 with discount 120 fails.
        if (payment.DiscountAmount is < 0 || payment.DiscountAmount > payment.Amount)
            errors.Add("تخفیف باید بین صفر و مبلغ پرداخت باشد.");
        if (string.IsNullOrWhiteSpace(payment.PaymentMethod)) errors.Add("روش پرداخت مشخص نیست.");
        if (errors.Count > 0) throw new ArgumentException(string.Join("\n", errors));
    }

    public async Task<Payment> CreatePaymentAsync(Payment payment, Guid? capturedReceiptId = null)
    {
        // Test charges are refused here whatever the user's role.
        if (payment.PaymentType == "psych_test" || payment.PsychTestChargeId != null)
            throw new InvalidOperationException("دریافت آزمون فقط از آزمون\u200Cهای اخیر یا بدهی آزمون ثبت می\u200Cشود.");
        // Write-offs and debt entries need the forgive-debt right on top of the create right
        // checked next.
        if (payment.PaymentType == "write_off" || payment.PaymentType == "debt")
            RoleGuard.Require(_currentUser, RoleAccess.CanForgiveDebt, "بخشودگی بدهی");
        RoleGuard.Require(_currentUser, RoleAccess.CanCreatePayment, "ثبت پرداخت");
        await EnsurePeriodNotClosedAsync(payment.PaymentDate);
        ValidatePayment(payment);
        // A receipt id captured earlier is reused as LocalId; otherwise a new one is made.
        payment.LocalId = capturedReceiptId ?? Guid.NewGuid();
        payment.SyncStatus = SyncStatus.Synced;
        payment.CreatedAt = ClinicClock.Now;
        payment.UpdatedAt = ClinicClock.Now;
        payment.Version = 1;
        // Derived only when the caller left FinalAmount at 0: Amount 500 with discount 50 gives
        // 450, and a null discount counts as 0.
        if (payment.FinalAmount == 0) payment.FinalAmount = payment.Amount - payment.DiscountAmount.GetValueOrDefault();

        // If no service was picked, resolve it from the referenced appointment.
        if (payment.ServiceId == null && payment.AppointmentId != null)
        {
            using var db = _dbFactory.CreateDbContext();
            var svcId = await db.Appointments.Where(a => a.Id == payment.AppointmentId.Value).Select(a => a.ServiceId).FirstOrDefaultAsync();
            if (svcId != null)
            {
                payment.ServiceId = svcId;
                // A "session" payment whose appointment has a service is relabelled "service".
                if (payment.PaymentType == "session") payment.PaymentType = "service";
            }
        }
        if (payment.AppointmentId != null && payment.SessionId == null)
        {
            using var db = _dbFactory.CreateDbContext();
            // Only a non-deleted session of the same client for that appointment is linked.
            var sessId = await db.Sessions.Where(s => s.AppointmentId == payment.AppointmentId.Value && s.ClientId == payment.ClientId && !s.IsDeleted).Select(s => (int?)s.Id).FirstOrDefaultAsync();
            if (sessId != null) payment.SessionId = sessId;
        }
        // Resolve therapist/commission from a referenced session.
        if (payment.SessionId is int extraSessionId)
        {
            using var db = _dbFactory.CreateDbContext();
            var sess = await db.Sessions.FirstOrDefaultAsync(s => s.Id == extraSessionId && s.ClientId == payment.ClientId && !s.IsDeleted);
            // Only sessions with extras overwrite therapist and service; clearing
            // ClinicSharePercent makes the commission step below run.
            if (sess != null && sess.ExtraTotal > 0)
            {
                payment.TherapistId = sess.TherapistId;
                payment.ServiceId = sess.ServiceId;
                payment.ClinicSharePercent = null;
            }
        }
        // Commission is computed only when no clinic share is set at this point.
        if (payment.TherapistId != null && payment.ClinicSharePercent == null)
        {
            // With a second therapist, the percent passed on is the remainder of the primary
            // share, so 60 gives 40; with one therapist it is null.
            decimal? cSharePct = payment.SecondTherapistId != null ? 100 - payment.TherapistSharePercent : null;
            await CalculateCommissionAsync(payment, payment.TherapistId.Value,
                payment.SecondTherapistId, payment.TherapistSharePercent, cSharePct);
        }
        // The returned row carries the Id used for the audit log entry.
        var saved = await _offlineFirst.SaveAndQueueAsync(payment, OperationType.Create);
        await LogActionAsync(saved.Id, "created", null, JsonSerializer.Serialize(saved, _jsonOptions), payment.CreatedById, "سیستم");
        _offlineFirst.NudgePush("ثبت پرداخت");
        ClinicDataEvents.NotifyPaymentsChanged();
        return saved;
    }
}
