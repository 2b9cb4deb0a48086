/*
 * Blocks saving financial records whose dates fall in a closed accounting month. EnsureWriteAsync
 * filters to the money-related record types. It checks the incoming record's date and the stored
 * row's date through EnsureOpenAsync. EnsureOpenAsync resolves a clinic and queries
 * AccountingPeriods for each date. For refunds tied to a receipt, it also locks the receipt's
 * month and rejects the write when a matching therapist settlement reports the share as posted.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>Rejects financial writes dated in a closed accounting month.</summary>
internal static class AccountingPeriodLock
{
    public static async Task EnsureOpenAsync(ClinicDbContext db, int clinicId, params DateTime[] dates)
    {
        // A clinic id of 0 falls back to some clinic's id; if there are no clinics, it falls back
        // to the one clinic that owns accounting periods, and stays 0 when no periods exist.
        if (clinicId == 0)
            clinicId = await db.Clinics.Select(c => c.Id).FirstOrDefaultAsync();
        if (clinicId == 0)
        {
            var clinicIds = await db.AccountingPeriods.Select(p => p.ClinicId).Distinct().ToListAsync();
            if (clinicIds.Count == 1) clinicId = clinicIds[0];
            if (clinicIds.Count > 1)
                throw new InvalidOperationException("اطلاعات مرکز کامل نیست؛ صفحه را دوباره باز کنید.");
        }
        foreach (var d in dates)
        {
            // Unspecified dates are taken as clinic-local already; Utc or Local dates go through
            // UTC into the clinic clock before their date part is used.
            var day = d.Kind == DateTimeKind.Unspecified ? d.Date : ClinicClock.FromUtc(d.ToUniversalTime()).Date;
            // Both range ends are inclusive, and deleted periods or any status other than "closed"
            // never block.
            if (await db.AccountingPeriods.AnyAsync(p => p.ClinicId == clinicId && !p.IsDeleted && p.Status == "closed" && p.StartDate <= day && p.EndDate >= day))
                throw new InvalidOperationException("ماه این تاریخ بسته شده است و امکان تغییر وجود ندارد.");
        }
    }

    public static async Task EnsureWriteAsync<T>(ClinicDbContext db, T incoming) where T : class, ISyncable
    {
        // Accounting periods can never be written through this path.
        if (incoming is AccountingPeriod)
            throw new InvalidOperationException("بستن ماه فقط از صفحه مالی انجام می شود.");
        if (incoming is not (Payment or Refund or ClinicExpense or StaffSalary or TherapistSettlement)) return;

        var oldDay = Day(incoming);
        // A new row (Id 0) has no stored version to check; an existing one is read untracked, so
        // the context's tracked entity is left alone.
        var current = incoming.Id == 0 ? null : await db.Set<T>().AsNoTracking().FirstOrDefaultAsync(row => row.Id == incoming.Id);
        var newDay = current is null ? null : Day(current);
        // Only expenses carry a clinic id, so the other types rely on the fallback in
        // EnsureOpenAsync.
        var clinicId = incoming is ClinicExpense e ? e.ClinicId : 0;
        if (oldDay.HasValue) await EnsureOpenAsync(db, clinicId, oldDay.Value);
        if (newDay.HasValue) await EnsureOpenAsync(db, clinicId, newDay.Value);

        // Removing/changing a refund changes receipt net and its posted therapist share; lock both months.
        var refund = incoming as Refund;
        if (refund?.PaymentId is not null)
        {
            var receipt = await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => (int?)p.Id == refund.PaymentId);
            if (receipt is not null)
            {
                var receiptAppointmentId = receipt.AppointmentId;
                // When a receipt has no appointment, one is taken from its session, but only if
                // that session belongs to the same client.
                if (receiptAppointmentId is null && receipt.SessionId is not null)
                    receiptAppointmentId = await db.Sessions.Where(s => s.Id == receipt.SessionId && s.ClientId == receipt.ClientId).Select(s => s.AppointmentId).FirstOrDefaultAsync();
                // A date is found only for an appointment sold from a "per_session" package;
                // otherwise the receipt's own payment date is locked.
                var packageDay = await db.Appointments.Join(db.SessionPackages, appointment => appointment.SessionPackageId, package => (int?)package.Id, (appointment, package) => new { appointment, package })
                    .Where(x => x.appointment.Id == receiptAppointmentId && x.appointment.ClientId == receipt.ClientId && x.package.SaleKind == "per_session")
                    .Select(x => (DateTime?)x.appointment.AppointmentDate).FirstOrDefaultAsync();
                await EnsureOpenAsync(db, 0, packageDay ?? receipt.PaymentDate);
                if (packageDay.HasValue)
                {
                    // Settlements count if they are paid, completed, partial, or have a PaidAt
                    // with a nonzero amount and are not cancelled, for either therapist on the
                    // receipt.
                    var settlements = await db.TherapistSettlements
                        .Where(s => !s.IsDeleted && (s.TherapistId == receipt.TherapistId || s.TherapistId == receipt.SecondTherapistId)
                            && (s.Status == "paid" || s.Status == "completed" || s.Status == "partial"
                                || (s.PaidAt != null && s.AmountPaid != 0 && s.Status != "cancelled")))
                        .ToListAsync();
                    if (settlements.Any(s => AppointmentService.IsPostedShareLocked(s, receipt, new Dictionary<int, DateTime>(), packageDay)))
                        throw new InvalidOperationException("سهم این جلسه در دوره تسویه شده قرار دارد. ابتدا تسویه آن دوره را اصلاح کنید.");
                }
            }
        }
    }

    /// <summary>
    /// Unpaid salaries and settlements yield null and so skip the period check; refunds use PaidAt
    /// and fall back to RequestedAt.
    /// </summary>
    private static DateTime? Day(ISyncable row) => row switch
    {
        Payment p => p.PaymentDate,
        ClinicExpense x => x.ExpenseDate,
        Refund r => r.PaidAt ?? r.RequestedAt,
        StaffSalary s => s.PaidAt,
        TherapistSettlement t => t.PaidAt,
        _ => null
    };
}
