/*
 * Builds a per-client debt summary from completed sessions, payments and psychological test
 * charges, either for a given set of clients or for all of them. All related rows are loaded up
 * front in a few batched queries, and the rest of the work happens in memory. Lookups keyed by
 * client feed DebtCalculator.ComputeWithCredit once per client. Test charges are netted against
 * the payments tied to them, and only clients with something to report get an entry in the result.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    private static async Task<Dictionary<int, ClientDebt>> ComputeClientDebtsAsync(ClinicDbContext db, IEnumerable<int>? clientIds = null)
    {
        // Only completed, non-deleted sessions count, and ExtraCharges are loaded with them so the
        // calculator can read them without more queries.
        var sessionsQ = db.Sessions.Include(s => s.ExtraCharges)
            .Where(s => !s.IsDeleted && s.Status == "completed");
        var paymentsQ = db.Payments.Where(p => !p.IsDeleted);
        // A null list means every client, while a non-null empty list filters every query down to
        // no rows.
        if (clientIds != null)
        {
            sessionsQ = sessionsQ.Where(s => clientIds.Contains(s.ClientId));
            paymentsQ = paymentsQ.Where(p => clientIds.Contains(p.ClientId));
        }
        var sessions = await sessionsQ.ToListAsync();
        var payments = await paymentsQ.ToListAsync();
        // A lookup returns an empty sequence for a missing key, so clients with no payments or no
        // charges need no special case below.
        var paymentsByClient = payments.ToLookup(p => p.ClientId);
        var charges = db.PsychTestCharges.Where(c => !c.IsDeleted);
        if (clientIds != null)
            charges = charges.Where(c => clientIds.Contains(c.ClientId));
        var chargesList = await charges.ToListAsync();
        var chargesByClient = chargesList.ToLookup(c => c.ClientId);
        var linkedSessionIds = payments.Where(p => p.SessionId.HasValue).Select(p => p.SessionId!.Value).Distinct().ToList();
        // Sessions linked from payments are fetched here without a status filter, so they may
        // include ones that are not completed. The count check skips a query with an empty id
        // list.
        var clientOfSession = linkedSessionIds.Count > 0
            ? await db.Sessions.Where(s => linkedSessionIds.Contains(s.Id) && !s.IsDeleted)
                .ToDictionaryAsync(s => s.Id, s => s.ClientId)
            : new Dictionary<int, int>();
        var linkedAppointmentIds = sessions.Where(s => s.AppointmentId.HasValue).Select(s => s.AppointmentId!.Value)
            .Union(payments.Where(p => p.AppointmentId.HasValue).Select(p => p.AppointmentId!.Value)).Distinct().ToList();
        var linkedAppointments = linkedAppointmentIds.Count > 0
            ? await db.Appointments.Where(a => linkedAppointmentIds.Contains(a.Id)).ToListAsync()
            : new List<Appointment>();
        var linkedPackageIds = sessions.Where(s => s.SessionPackageId.HasValue).Select(s => s.SessionPackageId!.Value)
            .Union(linkedAppointments.Where(a => a.SessionPackageId.HasValue).Select(a => a.SessionPackageId!.Value)).Distinct().ToList();
        var sessionPackages = linkedPackageIds.Count > 0
            ? await db.SessionPackages.Where(p => linkedPackageIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id)
            : new Dictionary<int, SessionPackage>();
        // When a payment is linked to several packages, only the first link row returned is kept,
        // and the query sets no order.
        var packageIdByPayment = linkedPackageIds.Count > 0
            ? (await db.SessionPackagePayments
                .Where(l => linkedPackageIds.Contains(l.SessionPackageId) && !l.IsDeleted)
                .Select(l => new { l.PaymentId, l.SessionPackageId })
                .ToListAsync())
                .GroupBy(l => l.PaymentId).ToDictionary(g => g.Key, g => g.First().SessionPackageId)
            : new Dictionary<int, int>();
        var therapistIds = sessions.Select(s => s.TherapistId)
            .Union(chargesList.Where(c => c.TherapistId.HasValue).Select(c => c.TherapistId!.Value)).Distinct().ToList();
        var therapistNames = await db.Therapists.Where(t => therapistIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.FullName);
        // SessionId → TherapistId
        var sessionTherapistIds = sessions.ToDictionary(s => s.Id, s => s.TherapistId);
        var result = new Dictionary<int, ClientDebt>();
        // Union removes duplicates, so each client is handled once even when it has sessions,
        // payments and charges.
        var clientIds2 = sessions.Select(s => s.ClientId)
            .Union(payments.Select(p => p.ClientId))
            .Union(chargesList.Select(c => c.ClientId));
        var sessionsByClient = sessions.ToLookup(s => s.ClientId);
        foreach (var clientId in clientIds2)
        {
            var (debts, paidOut) = DebtCalculator.ComputeWithCredit(
                sessionsByClient[clientId],
                linkedAppointments,
                paymentsByClient[clientId],
                sessionPackages, packageIdByPayment, clientOfSession);
            foreach (var d in debts)
                d.TherapistName = therapistNames.GetValueOrDefault(sessionTherapistIds[d.SessionId]) ?? "";
            var tests = chargesByClient[clientId]
                .Select(c =>
                {
                    // What was paid against this charge counts off its amount.
                    var paid = paymentsByClient[clientId].Where(p => p.PsychTestChargeId == c.Id)
                        .Sum(PaymentSettlement.SettledAmount);
                    // For example, a charge of 100 with 40 settled gives Remaining 60 and is kept,
                    // while a fully settled charge reaches 0 and is dropped by the filter below.
                    return new DebtTestSummary
                    {
                        ChargeId = c.Id, Title = c.Title, InstanceId = c.InstanceId, CompletedAt = c.CompletedAt,
                        TherapistName = c.TherapistId is int t ? therapistNames.GetValueOrDefault(t) ?? "" : "",
                        Amount = c.Amount, AmountPaid = paid, Remaining = c.Amount - paid
                    };
                })
                .Where(c => c.Remaining > 0).ToList();
            // A paidOut above zero is enough on its own to list a client, even with no open debts
            // or tests.
            if (debts.Count > 0 || paidOut > 0 || tests.Count > 0)
                result[clientId] = new ClientDebt(debts, paidOut) { Tests = tests };
        }
        return result;
    }
}
