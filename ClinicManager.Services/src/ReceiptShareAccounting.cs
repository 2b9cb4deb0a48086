/*
 * Totals the settled, non-deleted payments in a day range into clinic, therapist and held-back
 * amounts. ComputeAsync filters the payments by date, passes them through the PaymentRevenueFilter
 * steps, loads them and hands them to SplitRetained. A receipt whose clinic and therapist amounts
 * do not add up to its final amount counts as retained. A receipt the allocator reports an issue
 * for counts as unresolved.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// توزيع الإيصالات المسوّاة في الفترة بين نصيب العيادة ونصيب المعالجين.
/// الإيصال الذي لا تتطابق مبالغه يُعدّ محتجزاً، والذي يتعذّر توزيعه يُعدّ غير محسوم.
/// </summary>
internal static class ReceiptShareAccounting
{
    /// <summary>
    /// يقرأ دفعات الفترة المسوّاة، دون الإعفاءات وأموال الورش، ثم يوزّعها.
    /// </summary>
    public static async Task<ReceiptShares> ComputeAsync(
        ClinicDbContext db, DateTime from, DateTime to)
    {
        var lo = from.Date;
        // The exclusive bound is midnight of the day after `to`, so any time on the last day is
        // included; to = 5th 14:00 gives < 6th 00:00.
        var hiExclusive = to.Date.AddDays(1);
        var participants = db.WorkshopParticipants
            .Where(w => w.PaymentId != null)
            .Select(w => w.PaymentId!.Value);
        var receipts = await PaymentRevenueFilter.ExcludingWorkshopMoney(
            PaymentRevenueFilter.ExcludingForgiveness(
                PaymentSettlement.OnlySettled(db.Payments.Where(p => !p.IsDeleted
                    && p.PaymentDate >= lo && p.PaymentDate < hiExclusive))),
            participants).ToListAsync();
        return SplitRetained(receipts);
    }

    public static ReceiptShares SplitRetained(IEnumerable<Payment> receipts)
    {
        var clinic = 0m;
        var therapist = 0m;
        var retained = 0m;
        var unresolved = 0m;
        foreach (var p in receipts)
        {
            var settled = PaymentSettlement.SettledAmount(p);
            // A zero or negative settled amount is skipped and adds to no total.
            if (settled <= 0) continue;
            if (p.FinalAmount <= 0
                || p.ClinicAmount is not { } clinicAmount
                || p.TherapistAmount is not { } therapistAmount
                || clinicAmount + therapistAmount != p.FinalAmount)
            { retained += settled; continue; }
            var allocation = TherapistReceiptShare.Allocate(
                p, 0m, null, "historic");
            if (allocation.Issue != null)
            { unresolved += settled; continue; }
            clinic += allocation.ClinicAmount;
            therapist += allocation.PrimaryAmount + allocation.SecondAmount;
        }
        // The third total is retained plus unresolved; Unresolved is also kept on its own.
        return new ReceiptShares(clinic, therapist, retained + unresolved) { Unresolved = unresolved };
    }
}
