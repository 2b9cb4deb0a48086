/*
 * Computes payment figures for the payment service: per-method receipt summaries, marking a
 * payment verified, and a payment's commission split. SetPaymentCalculationsAsync loads the
 * therapist, works out the origin, takes date, service and split details from the linked session,
 * and then picks a commission rate. A rate from a service contract wins over the clinic
 * percentage. Verification bumps the sync version and queues the update for offline sync.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    private static IReadOnlyList<PaymentMethodSummary> BuildPaymentMethodSummaries(
        IEnumerable<ShareReportReceiptDto> paymentReceipts, int therapistId)
    {
        var summaries = new List<PaymentMethodSummary>();
        // Count covers every receipt of a method, but Total adds only this therapist's Received:
        // receipts of 100 and 50 for the therapist plus 70 for another give Count 3, Total 150.
        foreach (var group in paymentReceipts.GroupBy(r => r.PaymentMethod))
        {
            summaries.Add(new PaymentMethodSummary
            {
                Method = group.Key,
                MethodDisplay = group.First().PaymentMethodDisplay,
                Count = group.Count(),
                Total = group.Sum(r => r.TherapistId == therapistId ? r.Received : 0m)
            });
        }
        return summaries;
    }

    private async Task MarkPaymentVerifiedAsync(int paymentId, int verifiedByUserId)
    {
        using var db = _dbFactory.CreateDbContext();
        var payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == paymentId);
        // A missing payment is ignored without an error.
        if (payment is null) return;
        payment.IsVerified = true;
        payment.VerifiedByUserId = verifiedByUserId;
        payment.VerifiedAt = ClinicClock.Now;
        payment.UpdatedAt = ClinicClock.Now;
        // A sync identity is given to payments that have none before they are marked Pending.
        if (payment.LocalId == Guid.Empty) payment.LocalId = Guid.NewGuid();
        payment.SyncStatus = SyncStatus.Pending;
        payment.Version++;
        // When no offline-first service is set, queuing is skipped and only the save runs.
        await (_offlineFirst?.QueueOperationOnlyAsync(db, payment, OperationType.Update) ?? Task.CompletedTask);
        await db.SaveChangesAsync();
    }

    public async Task<Payment> SetPaymentCalculationsAsync(int therapistId, Payment payment,
        string? originOverride = null, int? secondTherapistId = null,
        decimal? primaryTherapistPercent = null, decimal? secondTherapistPercent = null)
    {
        using var db = _dbFactory.CreateDbContext();
        var therapist = await db.Therapists
            .Include(t => t.Commissions)
            .FirstOrDefaultAsync(t => t.Id == therapistId);
        // An unknown therapist leaves the payment unchanged.
        if (therapist is null) return payment;
        var origin = originOverride ?? await RegisteredByForAsync(db, payment.SessionId, payment.AppointmentId);
        var paymentDate = payment.PaymentDate;
        // The session counts only if it belongs to the payment's client.
        var session = payment.SessionId is int sid
            ? await db.Sessions.FirstOrDefaultAsync(s => s.Id == sid && s.ClientId == payment.ClientId)
            : null;
        // With extras, the rate is looked up on the session date instead of the payment date.
        if (session?.ExtraTotal > 0m) paymentDate = session.SessionDate;
        if (session?.ServiceId is not null) payment.ServiceId = session.ServiceId;
        if (session?.ExtraTotal > 0m)
        {
            var earlier = await db.Payments
                .Where(p => p.SessionId == session.Id && !p.IsDeleted && p.ClientId == session.ClientId
                         && p.TherapistId == session.TherapistId && p.SecondTherapistId != null)
                .OrderByDescending(p => p.Id)
                .FirstOrDefaultAsync();
            if (earlier is not null)
            {
                // This overrides any split the caller passed. A stored share of 60 gives 60/40,
                // and a null share gives 50/50.
                secondTherapistId = earlier.SecondTherapistId;
                primaryTherapistPercent = earlier.TherapistSharePercent ?? 50m;
                secondTherapistPercent = 100m - primaryTherapistPercent;
            }
        }
        var service = await ServiceContractForAsync(db, payment, therapistId);
        decimal? rate = service is not null
            ? service.RateFor(origin)
            : await ResolveClinicPercentAsync(db, therapist, origin, paymentDate);
        // With neither a contract rate nor a clinic percentage, the call throws instead of
        // splitting.
        if (!rate.HasValue) throw CommissionRateUnavailable(therapist);
        var percent = rate.Value;
        payment.TherapistId = therapistId;
        await DiscountReceiptContext.PrepareAsync(db, payment);
        payment.CalculateSplitShares(percent, secondTherapistId, primaryTherapistPercent, secondTherapistPercent);
        return payment;
    }
}
