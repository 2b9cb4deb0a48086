/*
 * Works out which of the given appointments or sessions are still unpaid. It loads every related
 * record for the clients involved, prices each booking, and spreads the clients' payments over
 * what they owe. Each public entry point filters its input and loads the clients' appointments,
 * sessions, extra charges, therapists, services, packages, package payment links, package usages,
 * payments and refunds. It lays the passed-in records over the stored ones and hands everything to
 * ResolvePackageAndPrepaidCoverage. That method prices each booking through EffectiveBookingPrice
 * and returns the ids it considers covered. The entry point then reports the passed ids that are
 * not in that set.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Configuration;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// مُقيّم مشترك يحدّد الحجوزات والجلسات غير المدفوعة لمجموعة من العملاء.
/// <para>يوزّع على كل حجز أو جلسة الدفعاتِ المرتبطة بها مباشرةً، ثم دفعاتِ الباقات، ثم الدفعاتِ
/// الدائنة غير المرتبطة، بعد طرح الاستردادات المكتملة (كما في <see cref="DebtCalculator"/>).</para>
/// <para>الحالات الصفرية (ملغى/غياب) لا تُعدّ غير مدفوعة.</para>
/// </summary>
public static class UnpaidAppointmentEvaluator
{
    // ───────────────── أدوات السعر والعرض ─────────────────

    /// <summary>
    /// حالة صفرية بطبيعتها: حجز أو جلسة ملغاة أو غياب، لا تستحق سعرًا.
    /// </summary>
    private static bool IsZeroStatus(string? status)
    {
        // Status is trimmed and lower-cased first, so " Cancelled " and "NO_SHOW" both count as
        // zero-priced states.
        var s = NormStatus(status);
        return s is "cancelled" or "no_show";
    }

    /// <summary>الحالة مقصوصة بأحرف صغيرة.</summary>
    private static string NormStatus(string? status) => (status ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Fallback chain for the base session length: the therapist's own default when positive, else
    /// the app-wide setting when positive, else SessionDurations.Fallback. The result is used when
    /// an appointment has no positive duration and as the divisor for prorating the therapist fee.
    /// </summary>
    private static int TherapistDefaultDuration(Therapist? therapist)
        => therapist is { DefaultSessionDurationMinutes: > 0 } t
            ? t.DefaultSessionDurationMinutes
            : AppSettings.DefaultSessionDurationMinutes > 0
                ? AppSettings.DefaultSessionDurationMinutes
                : ClinicManager.Core.Scheduling.SessionDurations.Fallback;

    /// <summary>
    /// الإجمالي والخصم لحجز، دون غرامات لأن الغرامة في الجلسة المرتبطة.
    /// </summary>
    private static (decimal gross, decimal discount) AppointmentGrossAndDiscount(
        Appointment appt, Therapist? therapist, ClinicalService? service)
    {
        // Gross comes from the first source that applies, in this order: a manual custom fee, a
        // therapy service contract, the linked service price, then the therapist's default fee
        // scaled by duration.
        decimal gross;
        if (appt.CustomFee.HasValue)
        {
            // سعر مُعدَّل يدويًا هو الإجمالي المقرّر نفسه.
            gross = appt.CustomFee.Value;
        }
        else if (!string.IsNullOrWhiteSpace(appt.TherapyServiceContract))
        {
            // A non-positive appointment duration is replaced by the therapist default before
            // asking the contract for its fee.
            var dur = appt.DurationMinutes > 0 ? appt.DurationMinutes : TherapistDefaultDuration(therapist);
            // If the contract text cannot be read, ReadContract yields null and gross falls to 0.
            var c = TherapyServiceDefinition.ReadContract(appt.TherapyServiceContract);
            gross = c?.FeeFor(dur) ?? 0m;
        }
        else if (appt.ServiceId.HasValue && service != null)
        {
            // This branch needs both a ServiceId and a service found in the lookup. With a
            // ServiceId but no loaded service, pricing drops to the therapist branch.
            gross = service.SessionPrice;
        }
        else
        {
            // A missing therapist means a base fee of 0, which makes gross 0 below.
            var baseFee = therapist?.DefaultSessionFee ?? 0m;
            var baseDur = TherapistDefaultDuration(therapist);
            var dur = appt.DurationMinutes > 0 ? appt.DurationMinutes : baseDur;
            // Fee is prorated only when the duration differs from the base. Example: a base fee of
            // 100 for 60 minutes, booked for 50 minutes, gives 100*50/60 = 83.33, rounded to 83. A
            // 60-minute booking keeps 100.
            if (baseFee > 0 && baseDur > 0 && dur > 0 && dur != baseDur)
                gross = Math.Round(baseFee * dur / baseDur, 0, MidpointRounding.AwayFromZero);
            else
                gross = Math.Max(0, baseFee);
        }

        // A fixed discount amount takes precedence; the percentage is used only when the amount is
        // zero. Example: gross 250 at 15% gives 37.5, which rounds away from zero to 38.
        var discount = Math.Max(0, appt.DiscountAmount);
        if (discount == 0 && appt.DiscountPercent > 0 && gross > 0)
            discount = Math.Round(gross * appt.DiscountPercent / 100m, 0, MidpointRounding.AwayFromZero);

        // Both values are clamped to zero or more, but the discount may still exceed the gross.
        // Callers subtract it with their own clamp.
        return (Math.Max(0, gross), Math.Max(0, discount));
    }

    /// <summary>
    /// سعر الحجز الفعّال. حجز أو جلسة محذوفة أو بحالة صفرية ⇒ 0.
    /// </summary>
    /// <remarks>
    /// <paramref name="extraTotals"/>: إجمالي الغرامات المحسوب لكل جلسة؛ عند غيابه يُؤخذ
    /// <see cref="Session.ExtraTotal"/>.
    /// </remarks>
    private static decimal EffectiveBookingPrice(
        Appointment? appt, Session? sess, Therapist? therapist, ClinicalService? service, SessionPackage? package,
        IReadOnlyDictionary<int, decimal>? extraTotals = null)
    {
        // A deleted or cancelled/no-show appointment or session prices at 0, which makes the
        // allocator treat the booking as covered.
        if (appt is { IsDeleted: true } || appt is { } a0 && IsZeroStatus(a0.Status)) return 0m;
        if (sess is { IsDeleted: true } || sess is { } s0 && IsZeroStatus(s0.Status)) return 0m;

        decimal listed;
        decimal discount;
        // A session without an appointment has no listed price; only the session's own discount is
        // carried.
        if (appt == null)
        {
            listed = 0m;
            discount = Math.Max(0, sess?.DiscountAmount ?? 0m);
        }
        else
        {
            var gd = AppointmentGrossAndDiscount(appt, therapist, service);
            listed = gd.gross;
            discount = gd.discount;
        }

        if (sess != null)
        {
            // A positive session fee replaces the appointment-derived price outright, and the
            // appointment discount is then not subtracted. Otherwise the fee is listed minus
            // discount, floored at 0.
            var fee = sess.Fee > 0 ? sess.Fee : Math.Max(0, listed - discount);
            if (package is { IsPerSession: false })
            {
                // سعر الجلسة ضمن باقة غير مسعّرة بالجلسة لا يتجاوز حصّتها من سعر الباقة.
                var share = package.TotalSessions > 0 ? Math.Floor(package.FinalPrice / package.TotalSessions) : 0m;
                // Example: a package with final price 1000 over 3 sessions gives a share of
                // floor(333.33) = 333, so a session fee of 400 is cut to 333. A package with zero
                // TotalSessions yields a share of 0, so the fee becomes 0.
                fee = Math.Min(fee, share);
            }
            // Extras default to 0 for any status other than completed.
            decimal sessExtra = 0m;
            // When extraTotals has an entry for the session, that loaded sum is used. A session
            // with no loaded charges falls back to its stored ExtraTotal.
            if (NormStatus(sess.Status) == "completed")
            {
                // الغرامات تُحتسب للجلسات المكتملة فقط.
                sessExtra = extraTotals != null && extraTotals.TryGetValue(sess.Id, out var emap)
                    ? emap
                    : sess.ExtraTotal;
            }
            // A null overtime charge counts as 0, and the total is never negative.
            return Math.Max(0, fee + (sess.OvertimeCharge ?? 0) + sessExtra);
        }

        // This path covers an appointment with no session: listed minus discount, floored at 0.
        var eff = Math.Max(0, listed - discount);
        // A zero price on a package not priced per session falls back to the package share, unless
        // a custom fee was set. Example: final price 1200 over 4 sessions gives a share of 300;
        // with a discount of 50 the price is 250.
        if (eff == 0m && package is { IsPerSession: false }
            && appt is not { CustomFee: not null } // سعر مُعدَّل يدويًا هو الأولوية
            && package.FinalPrice > 0)
        {
            var share = package.TotalSessions > 0 ? Math.Floor(package.FinalPrice / package.TotalSessions) : 0m;
            eff = Math.Max(0, share - discount);
        }
        return eff;
    }

    /// <summary>
    /// المبلغ المسدَّد فعلًا لدفعة: final - max(refundedAmount, مجموع الاستردادات المكتملة)
    /// كما في <see cref="DebtCalculator"/>. دفعات الاسترداد والشطب والدين تُستثنى دائمًا.
    /// </summary>
    private static decimal EffectiveSettledAmount(Payment p, IReadOnlyDictionary<int, decimal> completedRefundsByPayment)
    {
        // Refund, write-off and debt entries never count as settled money, whatever their status.
        if (p.IsDeleted || NormStatus(p.PaymentType) is "refund" or "write_off" or "debt")
            return 0m;
        var status = NormStatus(p.Status);
        // A payment counts only when PaymentSettlement.IsSettled accepts its status or the status
        // is literally "paid"; pending or failed payments contribute 0.
        if (!PaymentSettlement.IsSettled(status) && status != "paid")
            return 0m;
        // The larger of the stored RefundedAmount and the sum of completed refunds is used, never
        // their total. Example: final 500 with RefundedAmount 100 and completed refunds of 150
        // gives 500 - 150 = 350.
        var refunded = Math.Max(p.RefundedAmount,
            completedRefundsByPayment.TryGetValue(p.Id, out var lk) ? lk : 0m);
        return Math.Max(0, p.FinalAmount - refunded);
    }

    /// <summary>
    /// Builds the total refunded per payment id. Deleted refunds, refunds with no payment, and
    /// refunds not completed or paid are skipped. Several refunds on one payment are added
    /// together.
    /// </summary>
    private static Dictionary<int, decimal> BuildCompletedRefundsByPayment(IEnumerable<Refund> refunds)
    {
        var lookup = new Dictionary<int, decimal>();
        foreach (var r in refunds)
        {
            if (r.IsDeleted) continue;
            if (r.PaymentId is not { } pid) continue;
            var st = NormStatus(r.Status);
            if (st != "completed" && st != "paid") continue;
            lookup[pid] = lookup.GetValueOrDefault(pid) + r.RefundAmount;
        }
        return lookup;
    }

    // ───────────────── التوزيع المشترك ─────────────────

    /// <summary>
    /// يوزّع دفعات العملاء على حجوزاتهم وجلساتهم ويُرجع الحجوزات والجلسات المغطّاة
    /// (مدفوعة كليًا أو جزئيًا، أو بلا سعر).
    /// </summary>
    private static (HashSet<int> coveredAppts, HashSet<int> coveredSessions) ResolvePackageAndPrepaidCoverage(
        IEnumerable<int> clientIds,
        IReadOnlyList<Appointment> allAppts,
        IReadOnlyList<Session> allSessions,
        IReadOnlyList<SessionPackage> allPackages,
        IReadOnlyList<SessionPackagePayment> pkgPayments,
        IReadOnlyList<SessionPackageUsage> pkgUsages,
        IReadOnlyList<Payment> allClientPayments,
        IReadOnlyDictionary<int, decimal> completedRefundsByPayment,
        IReadOnlyDictionary<int, Therapist> therapistsById,
        IReadOnlyDictionary<int, ClinicalService> servicesById,
        IReadOnlyDictionary<int, decimal> extraTotals,
        IReadOnlySet<int> apptsWithAnyHistoricalPayment)
    {
        // Deleted and cancelled packages are dropped, and a repeated id keeps its first record, so
        // ToDictionary cannot hit a duplicate key.
        var packagesById = allPackages
            .Where(p => !p.IsDeleted && NormStatus(p.Status) != "cancelled")
            .GroupBy(p => p.Id).Select(g => g.First()).ToDictionary(p => p.Id);

        // pkgApplied holds, per package, the payment ids from non-deleted link rows.
        var pkgApplied = new Dictionary<int, HashSet<int>>();
        // packagesWithPkgPayments and allLinkedPkgPaymentIds include deleted link rows, because
        // they are filled before the IsDeleted check. So a payment ever linked to a package is
        // never treated as free credit.
        var packagesWithPkgPayments = pkgPayments.Select(p => p.SessionPackageId).ToHashSet();
        var allLinkedPkgPaymentIds = new HashSet<int>();
        foreach (var pp in pkgPayments)
        {
            allLinkedPkgPaymentIds.Add(pp.PaymentId);
            if (pp.IsDeleted) continue;
            if (!pkgApplied.TryGetValue(pp.SessionPackageId, out var set))
                pkgApplied[pp.SessionPackageId] = set = [];
            set.Add(pp.PaymentId);
        }
        // A later usage row for the same session overwrites an earlier one.
        var pkgUsageBySession = new Dictionary<int, int>();
        foreach (var u in pkgUsages)
            if (!u.IsDeleted) pkgUsageBySession[u.SessionId] = u.SessionPackageId;

        // Appointment ids must be unique here, since ToDictionary throws on a repeated key.
        var appointmentOwners = allAppts
            .Where(a => !a.IsDeleted)
            .ToDictionary(a => a.Id, a => a.ClientId);
        // At most one session is attached to each appointment: the lowest-id non-deleted session
        // of the same client, thanks to the ordering and TryAdd. Sessions of another client are
        // not attached.
        var sessionsByAppointmentId = new Dictionary<int, Session>();
        foreach (var s in allSessions.Where(s => !s.IsDeleted).OrderBy(s => s.Id))
        {
            if (s.AppointmentId is not { } aid) continue;
            if (appointmentOwners.GetValueOrDefault(aid) != s.ClientId) continue;
            sessionsByAppointmentId.TryAdd(aid, s);
        }
        // حجز ملغى/غائب يبقى مالكًا لدفعاته فقط إن كان ضمن باقة مسعّرة بالجلسة.
        var reservedAppointmentOwners = allAppts
            .Where(a => !a.IsDeleted && (!IsZeroStatus(a.Status) || a.SessionPackageId is { } prepaidPkgId
                && packagesById.GetValueOrDefault(prepaidPkgId)?.IsPerSession == true))
            .ToDictionary(a => a.Id, a => a.ClientId);
        // sessionOwners lets IsUnlinkedCredit see whether a payment's linked session belongs to
        // the client being processed.
        var sessionOwners = allSessions.Where(s => !s.IsDeleted)
            .ToDictionary(s => s.Id, s => s.ClientId);

        // Each payment's effective settled amount is computed once here and reused by every step
        // below.
        var paymentsByClient = allClientPayments
            .GroupBy(p => p.ClientId).ToDictionary(
                g => g.Key,
                g => g.ToList().Select(p => (p, eff: EffectiveSettledAmount(p, completedRefundsByPayment))).ToList());

        // apptsByClient holds non-deleted appointments only; zero-status ones are still included
        // and handled in the loop.
        var apptsByClient = allAppts.Where(a => !a.IsDeleted)
            .GroupBy(a => a.ClientId).ToDictionary(g => g.Key, g => g.ToList());
        // الجلسات التي لا يملكها حجز للعميل نفسه تُقيَّم منفردة.
        var sessionsByClient = allSessions
            .Where(s => !s.IsDeleted
                && !(s.AppointmentId is { } aid && appointmentOwners.GetValueOrDefault(aid) == s.ClientId))
            .GroupBy(s => s.ClientId).ToDictionary(g => g.Key, g => g.ToList());
        // Only packages that survived the filter above can feed a package pool.
        var packagesByClient = packagesById.Values
            .GroupBy(p => p.ClientId).ToDictionary(g => g.Key, g => g.ToList());

        var coveredAppts = new HashSet<int>();
        var coveredSessions = new HashSet<int>();

        // Coverage is resolved per client; payments from one client never cover another client's
        // bookings.
        foreach (var cid in clientIds)
        {
            // coverage collects this client's bookings that still owe money after their directly
            // linked payments.
            var payments = paymentsByClient.GetValueOrDefault(cid) ?? [];
            var coverage = new List<CoverageItem>();

            // دفعة دائنة غير مرتبطة بباقة ولا بحجز/جلسة يملكها العميل.
            bool IsUnlinkedCredit((Payment p, decimal eff) x)
            {
                // Credit counts as unlinked only when all of these hold: it has a positive
                // effective amount and a credit type; it has no package tag or package link; it is
                // not tied to a session this client owns; and, if it is tied to an appointment,
                // that appointment is not one the client keeps reserved. Example: a payment on a
                // cancelled appointment outside a per-session package becomes free credit.
                if (x.eff <= 0 || !DebtCalculator.CreditTypes.Contains(NormStatus(x.p.PaymentType)))
                    return false;
                if (x.p.SessionPackageId != null || allLinkedPkgPaymentIds.Contains(x.p.Id))
                    return false;
                if (x.p.SessionId is { } linkedSid && sessionOwners.GetValueOrDefault(linkedSid) == cid)
                    return false;
                if (x.p.AppointmentId is { } linkedAid)
                    return reservedAppointmentOwners.GetValueOrDefault(linkedAid) != cid;
                return true;
            }

            var appts = apptsByClient.GetValueOrDefault(cid) ?? [];
            foreach (var a in appts)
            {
                sessionsByAppointmentId.TryGetValue(a.Id, out var sess);
                // A cancelled or no-show appointment, or one whose session is in that state, is
                // covered at once and gets no share of any pool.
                if (IsZeroStatus(a.Status) || sess is { } && IsZeroStatus(sess.Status))
                {
                    coveredAppts.Add(a.Id);
                    if (sess != null) coveredSessions.Add(sess.Id);
                    continue;
                }
                // The package comes from the appointment first, then the session, then a usage
                // record for the session.
                var pkgId = a.SessionPackageId ?? sess?.SessionPackageId
                    ?? (sess != null && pkgUsageBySession.TryGetValue(sess.Id, out var pid) ? pid : (int?)null);
                var pkg = pkgId is { } v && packagesById.TryGetValue(v, out var pkgRec) ? pkgRec : null;
                // A missing therapist or service leaves null, and EffectiveBookingPrice copes with
                // that through its fallbacks.
                therapistsById.TryGetValue(a.TherapistId, out var therapist);
                ClinicalService? service = null;
                if (a.ServiceId is { } sid) servicesById.TryGetValue(sid, out service);
                var price = EffectiveBookingPrice(a, sess, therapist, service, pkg, extraTotals);
                // A booking with no positive price counts as covered.
                if (price <= 0m) { coveredAppts.Add(a.Id); if (sess != null) coveredSessions.Add(sess.Id); continue; }
                // Direct coverage sums positive payments linked to the appointment or to its
                // attached session.
                var cov = payments
                    .Where(x => x.eff > 0
                        && (x.p.AppointmentId == a.Id || sess != null && x.p.SessionId == sess.Id))
                    .Sum(x => x.eff);
                // Any partial direct payment already marks the booking covered, even before the
                // pools run.
                if (cov > 0) { coveredAppts.Add(a.Id); if (sess != null) coveredSessions.Add(sess.Id); }
                // Fully paid bookings need nothing from the pools and are not queued.
                if (cov >= price) continue;

                // A booking counts as completed when either the appointment or its session is
                // completed; this drives priority in the unlinked credit pass.
                var isCompleted = NormStatus(a.Status) == "completed"
                    || (sess != null && NormStatus(sess.Status) == "completed");
                // Example: a price of 400 with 150 linked gives Remaining 250. The booking is
                // already in the covered set, but it still competes for pool money.
                coverage.Add(new CoverageItem
                {
                    ApptId = a.Id, SessionId = sess?.Id, PackageId = pkgId,
                    Date = (sess?.SessionDate ?? a.AppointmentDate).Date, Start = a.StartTime, SortId = a.Id,
                    Remaining = price - cov, IsCompleted = isCompleted
                });
            }
            // جلسات بلا حجز مملوك للعميل
            var sessOwner = sessionsByClient.GetValueOrDefault(cid) ?? [];
            // Sessions not attached to an appointment are priced alone, without therapist or
            // service. Their price therefore comes from the session fee, package cap, overtime and
            // extras.
            foreach (var s in sessOwner)
            {
                if (IsZeroStatus(s.Status)) continue;
                var pkgId = s.SessionPackageId
                    ?? (pkgUsageBySession.TryGetValue(s.Id, out var pid) ? pid : (int?)null);
                var pkg = pkgId is { } v && packagesById.TryGetValue(v, out var pkgRec) ? pkgRec : null;
                // With no appointment the listed price is 0, so a session without a positive fee
                // costs only its overtime and completed extras.
                var price = EffectiveBookingPrice(null, s, null, null, pkg, extraTotals);
                if (price <= 0m) { coveredSessions.Add(s.Id); continue; }
                var cov = payments.Where(x => x.eff > 0 && x.p.SessionId == s.Id).Sum(x => x.eff);
                if (cov > 0) coveredSessions.Add(s.Id);
                if (cov >= price) continue;
                // Start is zero here, so within a day these sessions sort before appointments.
                coverage.Add(new CoverageItem
                {
                    ApptId = null, SessionId = s.Id, PackageId = pkgId,
                    Date = s.SessionDate.Date, Start = TimeSpan.Zero, SortId = s.Id,
                    Remaining = price - cov, IsCompleted = NormStatus(s.Status) == "completed"
                });
            }

            // With nothing outstanding, the pools are skipped for this client.
            if (coverage.Count == 0) continue;

            // دفعات الباقة غير المرتبطة بحجز أو جلسة تُوزَّع على بنود الباقة حسب التاريخ.
            foreach (var pkg in packagesByClient.GetValueOrDefault(cid) ?? [])
            {
                // linkedPids may be null when the package has no non-deleted link rows.
                pkgApplied.TryGetValue(pkg.Id, out var linkedPids);
                // The package pool takes payments tagged with the package or linked through
                // package payment rows. Only payments not tied to an appointment or session are
                // included, since those were already counted directly.
                var poolTotal = payments.Where(x =>
                    x.p.SessionPackageId == pkg.Id
                    || (linkedPids != null && linkedPids.Contains(x.p.Id))
                ).Where(x => x.p is { AppointmentId: null, SessionId: null }).ToList();
                decimal pool;
                // When no such payments exist, a package not priced per session falls back to its
                // recorded PaidAmount. That fallback is dropped to 0 once any link row or tagged
                // payment exists. A per-session package with no pool is skipped.
                if (poolTotal.Count > 0)
                    pool = poolTotal.Sum(x => x.eff);
                else if (!pkg.IsPerSession)
                    // بلا دفعات باقة مسجّلة يُعتمد المبلغ المدفوع المسجّل على الباقة نفسها.
                    pool = packagesWithPkgPayments.Contains(pkg.Id) || payments.Any(x => x.p.SessionPackageId == pkg.Id) ? 0m
                        : Math.Max(0, pkg.PaidAmount);
                else continue;
                if (pool <= 0) continue;
                // Only items of this package receive money. For a per-session package, only
                // appointment items that never had a payment linked to them are eligible. Items
                // are served by date, start time, then id.
                foreach (var it in coverage
                    .Where(it => !it.Covered && it.PackageId == pkg.Id
                                 && (!pkg.IsPerSession || it.ApptId is { } rid && !apptsWithAnyHistoricalPayment.Contains(rid)))
                    .OrderBy(it => it.Date).ThenBy(it => it.Start).ThenBy(it => it.SortId)
                    .ToList())
                {
                    if (pool <= 0) break;
                    var add = Math.Min(it.Remaining, pool);
                    // Example: a pool of 500 over items owing 300 and 400 pays the first in full
                    // and leaves the second owing 200. Both are marked covered.
                    if (add > 0) { pool -= add; it.Remaining -= add; it.Covered = true; }
                }
            }

            // الرصيد الدائن غير المرتبط يُوزَّع على المتبقّي، المكتملة أولًا ثم حسب التاريخ.
            var unlinkedPool = payments.Where(IsUnlinkedCredit).Sum(x => x.eff);
            // The unlinked credit pool is spread over everything still owing, completed bookings
            // first, then by date, start and id. Example: credit 100 with a completed item owing
            // 80 and an earlier uncompleted one owing 50 pays 80 to the completed item and 20 to
            // the other.
            if (unlinkedPool > 0)
            {
                foreach (var it in coverage
                    .Where(it => it.Remaining > 0)
                    .OrderBy(it => it.IsCompleted ? 0 : 1)
                    .ThenBy(it => it.Date).ThenBy(it => it.Start).ThenBy(it => it.SortId)
                    .ToList())
                {
                    if (unlinkedPool <= 0) break;
                    var add = Math.Min(it.Remaining, unlinkedPool);
                    if (add > 0) { unlinkedPool -= add; it.Remaining -= add; it.Covered = true; }
                }
            }

            // An item that received any pool money counts as covered, even if it still owes part
            // of its price.
            foreach (var it in coverage)
            {
                if (!it.Covered) continue;
                if (it.ApptId is { } apptId) coveredAppts.Add(apptId);
                if (it.SessionId is { } sessionId) coveredSessions.Add(sessionId);
            }
        }

        return (coveredAppts, coveredSessions);
    }

    // ═════════════════════════════════════════════════════════════════════
    // نقطة الدخول العامة
    // ═════════════════════════════════════════════════════════════════════

    /// <summary>
    /// معرّفات الحجوزات الممرَّرة (غير المحذوفة وغير الصفرية) التي لم تغطّها أي دفعة.
    /// </summary>
    public static async Task<HashSet<int>> LoadUnpaidAppointmentIdsAsync(
        ClinicDbContext db, IEnumerable<Appointment> appointments, CancellationToken ct = default)
    {
        // Null, deleted and cancelled/no-show appointments are dropped; with none left, the result
        // is empty and nothing is loaded.
        var merged = appointments.Where(a => a != null && !a.IsDeleted && !IsZeroStatus(a.Status)).ToList();
        if (merged.Count == 0) return [];

        // Everything below is loaded for whole clients, because any of a client's payments may be
        // spread over any of that client's bookings.
        var clientIds = merged.Select(a => a.ClientId).Distinct().ToList();
        var allSessions = await db.Sessions.AsNoTracking()
            .Where(s => !s.IsDeleted && clientIds.Contains(s.ClientId))
            .OrderBy(s => s.Id).ToListAsync(ct);
        var dbAppts = await db.Appointments.AsNoTracking()
            .Where(a => !a.IsDeleted && clientIds.Contains(a.ClientId)).ToListAsync(ct);

        // النسخ الممرَّرة تعلو على المحفوظة.
        var mergedAppts = dbAppts.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        // Passed-in appointments replace stored copies with the same id, so unsaved edits to fee,
        // status or package affect the pricing.
        foreach (var a in merged) mergedAppts[a.Id] = a;
        var allAppts = mergedAppts.Values.ToList();

        // Extra charges are summed per session from non-deleted rows; this sum overrides
        // Session.ExtraTotal for completed sessions.
        var sessIds = allSessions.Select(s => s.Id).ToList();
        var extraTotals = new Dictionary<int, decimal>();
        if (sessIds.Count > 0)
        {
            var extras = await db.SessionExtraCharges.AsNoTracking()
                .Where(e => !e.IsDeleted && sessIds.Contains(e.SessionId))
                .Select(e => new { e.SessionId, e.Amount }).ToListAsync(ct);
            foreach (var x in extras) extraTotals[x.SessionId] = extraTotals.GetValueOrDefault(x.SessionId) + x.Amount;
        }
        // Therapists and services are loaded only for ids the appointments reference, skipping the
        // query when there are none.
        var therapistIds = allAppts.Select(a => a.TherapistId).Distinct().ToList();
        var therapistsById = therapistIds.Count == 0 ? new Dictionary<int, Therapist>()
            : await db.Therapists.AsNoTracking().Where(t => therapistIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, ct);
        var serviceIds = allAppts.Where(a => a.ServiceId.HasValue).Select(a => a.ServiceId!.Value).Distinct().ToList();
        var servicesById = serviceIds.Count == 0 ? new Dictionary<int, ClinicalService>()
            : await db.ClinicServices.AsNoTracking().Where(s => serviceIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, ct);
        var allPackages = await db.SessionPackages.AsNoTracking()
            .Where(p => !p.IsDeleted && clientIds.Contains(p.ClientId)).ToListAsync(ct);
        var pkgIds = allPackages.Select(p => p.Id).ToList();
        // Link rows are loaded without a deletion filter, because the allocator uses deleted links
        // too when deciding what is free credit.
        var pkgPayments = pkgIds.Count > 0
            ? await db.SessionPackagePayments.AsNoTracking().Where(pp => pkgIds.Contains(pp.SessionPackageId)).ToListAsync(ct)
            : [];
        var pkgUsages = pkgIds.Count > 0
            ? await db.SessionPackageUsages.AsNoTracking().Where(pu => !pu.IsDeleted && pkgIds.Contains(pu.SessionPackageId)).ToListAsync(ct)
            : [];
        // All payment rows are loaded regardless of state; EffectiveSettledAmount reduces
        // unsettled or deleted ones to 0.
        var allClientPayments = await db.Payments.AsNoTracking()
            .Where(p => clientIds.Contains(p.ClientId)).ToListAsync(ct);
        var paymentIds = allClientPayments.Select(p => p.Id).ToList();
        // Refunds are fetched only for this set of payments, then reduced to completed totals per
        // payment.
        var completedRefundsByPayment = paymentIds.Count > 0
            ? BuildCompletedRefundsByPayment(await db.Refunds.AsNoTracking()
                .Where(r => !r.IsDeleted && r.PaymentId != null && paymentIds.Contains(r.PaymentId!.Value)).ToListAsync(ct))
            : [];
        // Any payment row tied to an appointment owned by the payment's client counts here,
        // whatever its status or deletion. That excludes the appointment from per-session package
        // pools.
        var apptsWithAnyHistoricalPayment = allClientPayments
            .Where(p => p.AppointmentId is { } aid && mergedAppts.GetValueOrDefault(aid)?.ClientId == p.ClientId)
            .Select(p => p.AppointmentId!.Value).ToHashSet();

        var coveredApptIds = ResolvePackageAndPrepaidCoverage(
            clientIds, allAppts, allSessions, allPackages, pkgPayments, pkgUsages,
            allClientPayments, completedRefundsByPayment, therapistsById, servicesById,
            extraTotals, apptsWithAnyHistoricalPayment).coveredAppts;

        // Only the passed appointments are reported, even though coverage was resolved for every
        // appointment of their clients.
        var result = new HashSet<int>();
        foreach (var a in merged)
            if (!coveredApptIds.Contains(a.Id))
                result.Add(a.Id);
        return result;
    }

    /// <summary>
    /// مرآة <see cref="LoadUnpaidAppointmentIdsAsync"/> على الجلسات: معرّفات الجلسات الممرَّرة
    /// غير المدفوعة. الجلسة التابعة لحجز يملكه العميل (أو غير المحفوظة بعد) تأخذ حكم حجزها.
    /// </summary>
    public static async Task<HashSet<int>> LoadUnpaidSessionIdsAsync(
        ClinicDbContext db, IEnumerable<Session> sessions, CancellationToken ct = default)
    {
        // Null, deleted and cancelled/no-show sessions are dropped; with none left, nothing is
        // loaded.
        var merged = sessions.Where(s => s is { IsDeleted: false } && !IsZeroStatus(s.Status)).ToList();
        if (merged.Count == 0) return [];

        var clientIds = merged.Select(s => s.ClientId).Distinct().ToList();

        // Appointments here come only from the store, since this entry point receives sessions.
        var allAppts = await db.Appointments.AsNoTracking()
            .Where(a => !a.IsDeleted && clientIds.Contains(a.ClientId)).ToListAsync(ct);
        var dbSessions = await db.Sessions.AsNoTracking()
            .Where(s => !s.IsDeleted && clientIds.Contains(s.ClientId))
            .OrderBy(s => s.Id).ToListAsync(ct);

        // النسخ الممرَّرة المحفوظة تعلو على المحفوظة في القاعدة.
        var sessionsById = dbSessions.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        // Only passed sessions with a positive id replace stored copies; unsaved sessions are not
        // added to the set being priced.
        foreach (var s in merged.Where(s => s.Id > 0)) sessionsById[s.Id] = s;
        var allSessions = sessionsById.Values.ToList();

        var sessIds = allSessions.Select(s => s.Id).ToList();
        var extraTotals = new Dictionary<int, decimal>();
        if (sessIds.Count > 0)
        {
            var extras = await db.SessionExtraCharges.AsNoTracking()
                .Where(e => !e.IsDeleted && sessIds.Contains(e.SessionId))
                .Select(e => new { e.SessionId, e.Amount }).ToListAsync(ct);
            foreach (var x in extras) extraTotals[x.SessionId] = extraTotals.GetValueOrDefault(x.SessionId) + x.Amount;
        }
        var therapistIds = allAppts.Select(a => a.TherapistId).Distinct().ToList();
        var therapistsById = therapistIds.Count == 0 ? new Dictionary<int, Therapist>()
            : await db.Therapists.AsNoTracking().Where(t => therapistIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, ct);
        var serviceIds = allAppts.Where(a => a.ServiceId.HasValue).Select(a => a.ServiceId!.Value).Distinct().ToList();
        var servicesById = serviceIds.Count == 0 ? new Dictionary<int, ClinicalService>()
            : await db.ClinicServices.AsNoTracking().Where(s => serviceIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, ct);
        var allPackages = await db.SessionPackages.AsNoTracking()
            .Where(p => !p.IsDeleted && clientIds.Contains(p.ClientId)).ToListAsync(ct);
        var pkgIds = allPackages.Select(p => p.Id).ToList();
        var pkgPayments = pkgIds.Count > 0
            ? await db.SessionPackagePayments.AsNoTracking().Where(pp => pkgIds.Contains(pp.SessionPackageId)).ToListAsync(ct)
            : [];
        var pkgUsages = pkgIds.Count > 0
            ? await db.SessionPackageUsages.AsNoTracking().Where(pu => !pu.IsDeleted && pkgIds.Contains(pu.SessionPackageId)).ToListAsync(ct)
            : [];
        var allClientPayments = await db.Payments.AsNoTracking()
            .Where(p => clientIds.Contains(p.ClientId)).ToListAsync(ct);
        var paymentIds = allClientPayments.Select(p => p.Id).ToList();
        var completedRefundsByPayment = paymentIds.Count > 0
            ? BuildCompletedRefundsByPayment(await db.Refunds.AsNoTracking()
                .Where(r => !r.IsDeleted && r.PaymentId != null && paymentIds.Contains(r.PaymentId!.Value)).ToListAsync(ct))
            : [];

        // Ownership is taken from stored appointments and decides whether a session follows its
        // appointment's verdict.
        var appointmentOwners = allAppts.ToDictionary(a => a.Id, a => a.ClientId);
        var apptsWithAnyHistoricalPayment = allClientPayments
            .Where(p => p.AppointmentId is { } aid && appointmentOwners.GetValueOrDefault(aid) == p.ClientId)
            .Select(p => p.AppointmentId!.Value).ToHashSet();

        var (coveredAppts, coveredSessions) = ResolvePackageAndPrepaidCoverage(
            clientIds, allAppts, allSessions, allPackages, pkgPayments, pkgUsages,
            allClientPayments, completedRefundsByPayment, therapistsById, servicesById,
            extraTotals, apptsWithAnyHistoricalPayment);

        var out_ = new HashSet<int>();
        foreach (var s in merged)
        {
            // An unsaved session with an appointment, or a saved session whose appointment belongs
            // to the same client, takes the appointment's verdict. Any other session is judged by
            // its own coverage.
            if (s.AppointmentId is { } aid && (s.Id < 0 || appointmentOwners.GetValueOrDefault(aid) == s.ClientId))
            {
                if (!coveredAppts.Contains(aid))
                    out_.Add(s.Id);
                continue;
            }
            if (!coveredSessions.Contains(s.Id))
                out_.Add(s.Id);
        }
        return out_;
    }

    /// <summary>
    /// Mutable allocation record for one outstanding booking. The pools decrease Remaining and set
    /// Covered as money is assigned, and the date, start and id fields give the allocation order.
    /// </summary>
    private sealed class CoverageItem
    {
        public int? ApptId { get; init; }
        public int? SessionId { get; init; }
        public int? PackageId { get; init; }
        public DateTime Date { get; init; }
        public TimeSpan Start { get; init; }
        public int SortId { get; init; }
        /// <summary>
        /// Starts as price minus directly linked payments and only decreases during the pool
        /// passes.
        /// </summary>
        public decimal Remaining { get; set; }
        public bool IsCompleted { get; init; }
        /// <summary>
        /// Set by the pool passes only; bookings covered by direct payments are recorded in the
        /// result sets instead.
        /// </summary>
        public bool Covered { get; set; }
    }
}
