/*
 * Works out which completed sessions a client still owes money on, and how much paid money is left
 * over as general credit, using only in-memory collections. Each session is costed first. Each
 * payment is then routed to a specific session, to a package pool, or to global credit. Package
 * pools are spread over that package's sessions from oldest to newest. Any remaining global credit
 * then settles the oldest debts first. Compute is the same calculation as ComputeWithCredit with
 * the leftover credit discarded.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Services;

public static class DebtCalculator
{
    public static decimal PackageUnitPrice(SessionPackage package)
    {
        // Per-session packages carry their own price for each session, so no unit price is derived
        // for them. Otherwise the price is floored: 1000 over 3 sessions gives 333, and zero or
        // negative TotalSessions gives 0.
        if (package.IsPerSession) throw new InvalidOperationException("بهای هر جلسه پکیج جداگانه ثبت شده است");
        return package.TotalSessions <= 0 ? 0 : Math.Floor(package.FinalPrice / package.TotalSessions);
    }

    /// <summary>نوبت آینده زنده که هنوز برگزار نشده (تکمیل/لغو/بی حضور خودش جلسه می سازد).</summary>
    public static bool IsLiveNotYetHeld(Appointment appointment) =>
        !appointment.IsDeleted && (appointment.Status ?? "").ToLowerInvariant() is not ("cancelled" or "no_show" or "completed");

    // هزینه ردیف بدهی با مبنای درآمد یکسان است (Session.EffectiveCost).
    public static decimal CostOf(Session session, Appointment? appointment, SessionPackage? package)
        => session.EffectiveCost(appointment, package);

    public static List<DebtSessionSummary> Compute(
        IEnumerable<Session> completedSessions,
        IEnumerable<Appointment> appointments,
        IEnumerable<Payment> payments,
        IReadOnlyDictionary<int, SessionPackage> packages,
        IReadOnlyDictionary<int, int> packageOfPayment,  // PaymentId → PackageId (برای پرداخت بدون جلسه)
        IReadOnlyDictionary<int, int> clientOfSession) => ComputeWithCredit(completedSessions, appointments, payments, packages, packageOfPayment, clientOfSession).Debts;

    /// <summary>انواع پرداختی که مازادشان اعتبار سراسری می شود</summary>
    public static readonly IReadOnlySet<string> CreditTypes = new HashSet<string>
        { "deposit", "session", "debt", "write_off", "service", "appointment" };

    /// <summary>همراه بدهی ردیف ها، مازاد پس از تسویه کامل بدهی ها برای امانت های سراسری</summary>
    public static (List<DebtSessionSummary> Debts, decimal GlobalCredit) ComputeWithCredit(
        IEnumerable<Session> completedSessions,
        IEnumerable<Appointment> appointments,
        IEnumerable<Payment> payments,
        IReadOnlyDictionary<int, SessionPackage> packages,
        IReadOnlyDictionary<int, int> packageOfPayment,
        IReadOnlyDictionary<int, int> clientOfSession)
    {
        // Grouping by Id tolerates duplicate appointments and keeps the first occurrence of each.
        var appointmentsById = appointments.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        var costed = new List<(Session s, decimal cost)>();
        foreach (var s in completedSessions)
        {
            // A session with no appointment looks up key 0; a missed lookup leaves the appointment
            // null for the cost calculation.
            appointmentsById.TryGetValue(s.AppointmentId ?? 0, out var appointment);
            SessionPackage? package = null;
            if (s.SessionPackageId is int pkgId) packages.TryGetValue(pkgId, out package);
            var cost = CostOf(s, appointment, package);
            // Sessions costing zero or less are dropped here, so they never appear as debts and
            // cannot absorb payments.
            if (cost > 0) costed.Add((s, cost));
        }

        // نگاشت پرداخت→جلسه (بخش‌بندی: ابتدا مرتبط‌ها/پکیج، بعد پاس سراسری)
        var sessionByAppointment = costed.Where(e => e.s.AppointmentId != null)
            .GroupBy(e => e.s.AppointmentId!.Value).ToDictionary(g => g.Key, g => g.First().s.Id);
        var paidBySession = new Dictionary<int, decimal>();
        var packagePool = new Dictionary<int, decimal>();
        decimal globalCredit = 0;
        foreach (var p in payments)
        {
            // Deleted payments and refunds are skipped, as are payments whose settled amount is
            // not positive.
            if (p.IsDeleted || p.PaymentType == "refund") continue;
            var settled = PaymentSettlement.SettledAmount(p);
            if (settled <= 0) continue;

            // A direct session link counts only when that session belongs to the same client as
            // the payment.
            int? sessionId = p.SessionId is int sid && clientOfSession.TryGetValue(sid, out var sc) && sc == p.ClientId ? sid : null;
            // Otherwise a payment for an appointment is credited to the costed session created
            // from that appointment.
            if (sessionId == null && p.AppointmentId is int aid && sessionByAppointment.TryGetValue(aid, out var linked))
                sessionId = linked;
            // This block handles an appointment payment whose appointment has no costed session.
            // It is ignored entirely if the appointment is still upcoming or belongs to a
            // per-session package. Otherwise it falls through to the package or global routing
            // below.
            if (sessionId == null && p.AppointmentId is int aid2
                && appointmentsById.TryGetValue(aid2, out var appForPay)
                && appForPay.ClientId == p.ClientId
                && !appForPay.IsDeleted)
            {
                if (IsLiveNotYetHeld(appForPay)) continue;
                if (appForPay.SessionPackageId is int pkId && packages.TryGetValue(pkId, out var pkg) && pkg.IsPerSession)
                    continue;
            }

            if (sessionId is int sidv) paidBySession[sidv] = paidBySession.GetValueOrDefault(sidv) + settled;
            else
            {
                // A package reference written on the payment takes precedence over the
                // packageOfPayment map.
                int? pkgRef = p.SessionPackageId is int pr ? pr
                    : (packageOfPayment.TryGetValue(p.Id, out var pr2) ? pr2 : null);
                // Per-session package payments are not pooled. They, like unlinked payments,
                // become global credit only when their type is in CreditTypes; any other type is
                // dropped.
                if (pkgRef is int pid && !(packages.TryGetValue(pid, out var pkg) && pkg.IsPerSession))
                    packagePool[pid] = packagePool.GetValueOrDefault(pid) + settled;
                else if (CreditTypes.Contains(p.PaymentType ?? "")) globalCredit += settled;  // پاس سراسری
            }
        }

        // پخش پاس پکیج بین جلسات پکیجی به ترتیب زمان
        var packagePaidBySession = new Dictionary<int, decimal>();
        // Sessions are ordered by date, with Id breaking ties, so earlier package sessions are
        // paid from the pool first.
        foreach (var e in costed.OrderBy(e => e.s.SessionDate).ThenBy(e => e.s.Id))
        {
            if (e.s.SessionPackageId is not int pid || !packages.ContainsKey(pid) || packages[pid].IsPerSession) continue;
            var pool = packagePool.GetValueOrDefault(pid);
            // The pool covers only the part of the cost above ExtraTotal. For example, with cost
            // 500, extras 100 and a pool of 300, the session gets 300 and the next package session
            // gets 0.
            var apply = Math.Min(pool, Math.Max(0, e.cost - e.s.ExtraTotal));
            packagePaidBySession[e.s.Id] = apply;
            packagePool[pid] = pool - apply;
        }

        // Direct payments and package shares are combined, and sessions that are already fully
        // paid are left out before global credit is applied.
        var list = costed.Select(e =>
        {
            var paid = paidBySession.GetValueOrDefault(e.s.Id) + packagePaidBySession.GetValueOrDefault(e.s.Id);
            return new DebtSessionSummary
            {
                SessionId = e.s.Id,
                SessionDate = e.s.SessionDate,
                SessionNumber = e.s.SessionNumber,
                Fee = e.cost,
                AmountPaid = paid,
                Remaining = e.cost - paid,
                TherapistName = e.s.Therapist?.FullName ?? "",
                SessionPackageId = e.s.SessionPackageId
            };
        }).Where(u => u.Remaining > 0).OrderBy(u => u.SessionDate).ThenBy(u => u.SessionId).ToList();
        // Global credit clears debts oldest first. For example, 150 of credit against debts of 100
        // and 80 clears the first, leaves 30 on the second, and ends at 0.
        foreach (var item in list)
        {
            if (globalCredit <= 0) break;
            if (item.Remaining <= 0) continue;
            var apply = Math.Min(globalCredit, item.Remaining);
            item.AmountPaid += apply;
            item.Remaining -= apply;
            globalCredit -= apply;
        }
        // Rows that the credit cleared completely are filtered out, and any credit still unused is
        // returned alongside the remaining debts.
        return (list.Where(u => u.Remaining > 0).ToList(), globalCredit);
    }
}
