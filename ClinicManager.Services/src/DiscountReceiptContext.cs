/*
 * Keeps discount details on sessions, appointments and payments consistent before they are written
 * or synced. PrepareWritesAsync is the main path. It validates the appointments and sessions in a
 * batch of writes and lets new sessions inherit their appointment's fee and discount. It then
 * walks each affected session's stored payments, recomputes their discount basis and share split,
 * and queues the changed ones, refusing changes that reach a settled therapist share. FromSession
 * and FromAppointment copy a discount basis onto a payment through UseInvoice, and PrepareAsync
 * chooses between them for payments whose session is not in the batch. Bearer values are limited
 * to "both", "clinic" and "therapist".
 */
using System;
using System.Linq;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

// جزئیات تخفیف با رسید/پرداخت همگام می‌شوند تا خلاصه و صندوق و تسویه هم‌زمان باشند.
internal static class DiscountReceiptContext
{
    // محل کسر تخفیف از رسید هم خوانده می‌شود تا حساب‌ها پایدار بمانند.
    public static string ReadBearer(System.Collections.Generic.Dictionary<string, object?> data, string? current)
    {
        // When the key is present, a null value falls back to "both". When the key is absent, the
        // caller's current value is kept, so a null current with no key fails the check below.
        var b = data.TryGetValue("discount_bearer", out var v) ? v?.ToString() ?? "both" : current;
        if (b is not ("both" or "clinic" or "therapist"))
            throw new System.InvalidOperationException("محل کسر تخفیف معتبر نیست.");
        return b;
    }

    /// <summary>
    /// Checks the payment's own stored shares, and only when the server data has both share keys
    /// and both shares are set. Each share must be non-negative and the two must add up to
    /// FinalAmount, e.g. 300000 + 200000 for a final of 500000.
    /// </summary>
    public static void AcceptServerReceipt(Payment p, System.Collections.Generic.Dictionary<string, object?> data)
    {
        if (data.ContainsKey("clinic_amount") && data.ContainsKey("therapist_amount")
            && p.ClinicAmount is not null && p.TherapistAmount is not null
            && (p.ClinicAmount < 0 || p.TherapistAmount < 0
                || p.ClinicAmount + p.TherapistAmount != p.FinalAmount))
            throw new System.InvalidOperationException("تقسیم سهم رسید سرور معتبر نیست.");
    }

    /// <summary>
    /// Copies fee and discount from an appointment onto a newly created session. It does nothing
    /// for a deleted appointment or one with a different client or therapist.
    /// </summary>
    public static async System.Threading.Tasks.Task InheritSessionAsync(ClinicDbContext db, Session s, Appointment a)
    {
        if (a.IsDeleted || s.ClientId != a.ClientId || s.TherapistId != a.TherapistId) return;
        // The therapist is loaded because, without it, FromAppointment falls back to the payment
        // amount instead of the therapist's prorated default fee.
        a.Therapist ??= await db.Therapists.AsNoTracking().FirstOrDefaultAsync(t => t.Id == a.TherapistId);
        // The throwaway payment only serves to reuse FromAppointment's gross rule; its Amount is
        // what that rule falls back to when no fee source exists.
        var probe = new Payment { Amount = s.Fee + s.DiscountAmount };
        FromAppointment(probe, a);
        var gross = probe.DiscountBasisGross;
        // Example: a gross of 500000 and an appointment discount of 50000 give a linked fee of
        // 450000; a discount larger than the gross clamps the fee to 0.
        var linkedFee = Math.Max(0, gross.GetValueOrDefault() - a.DiscountAmount);
        // Amounts match when the session is still blank (fee 0, no base fee), or when it already
        // has the linked fee with either no discount or the appointment's discount. Discount
        // fields are copied only then, so a session entered with its own amounts keeps them.
        var sameAmounts = (s.Fee == 0 && s.BaseFee is null)
            || s.Fee == linkedFee && (s.DiscountAmount == 0 || s.DiscountAmount == a.DiscountAmount);
        if (s.Fee == 0 && s.BaseFee is null) { s.BaseFee = gross; s.Fee = linkedFee; }
        if (sameAmounts && s.BaseFee is null) s.BaseFee = gross;
        // Registration, contract and service are filled only when the session has none.
        s.RegisteredBy ??= a.RegisteredBy;
        s.TherapyServiceContract ??= a.TherapyServiceContract;
        s.ServiceId ??= a.ServiceId;
        if (sameAmounts) {
            s.DiscountAmount = a.DiscountAmount;
            s.DiscountPercent = a.DiscountPercent;
            s.DiscountReasonCode = a.DiscountReasonCode;
            s.DiscountReasonText = a.DiscountReasonText;
            s.DiscountBearer = a.DiscountBearer;
        }
    }

    /// <summary>
    /// Rejects a session whose discount disagrees with its linked appointment. For a bearer other
    /// than "both", it also checks that the discount can be split at the applicable clinic percent.
    /// </summary>
    public static async System.Threading.Tasks.Task ValidateSessionAsync(
        ClinicDbContext db, Session s, Appointment? parent = null, Session? previous = null)
    {
        // Looks up the parent only when none was passed in. The query excludes deleted or
        // mismatched appointments, and the next check drops a passed-in parent that fails the same
        // rules.
        if (parent is null && s.AppointmentId is int aid)
            parent = await db.Appointments.AsNoTracking().FirstOrDefaultAsync(a =>
                a.Id == aid && !a.IsDeleted
                && a.ClientId == s.ClientId && a.TherapistId == s.TherapistId);
        if (parent is not null && (parent.IsDeleted || parent.ClientId != s.ClientId
                                   || parent.TherapistId != s.TherapistId)) parent = null;
        if (parent is not null) s.ServiceId = parent.ServiceId; // مانع از خارج‌شدن جلسه از قرارداد نوبت می‌شود

        // For a new session (no previous), any nonzero discount is checked. For an update, only a
        // changed discount is checked, so an unchanged mismatch already stored does not block
        // other edits.
        if ((previous is null ? s.DiscountAmount != 0 : previous.DiscountAmount != s.DiscountAmount) && parent is not null && parent.DiscountAmount != s.DiscountAmount)
            throw new InvalidOperationException(LinkedDiscountMessage(s, parent));
        if (s.DiscountBearer == "both" && (parent is null || parent.DiscountBearer == "both")) return;

        // Service-based sessions keep 100. Otherwise the percent comes from the stored contract
        // for the registering party (defaulting to "clinic"), then from the therapist's commission
        // lookup, and a missing value aborts.
        var percent = 100m;
        if (s.ServiceId is null) {
            var therapist = await db.Therapists.Include(t => t.Commissions).FirstOrDefaultAsync(t => t.Id == s.TherapistId)
                ?? throw new InvalidOperationException("درمانگر یافت نشد.");
            var contract = TherapyServiceDefinition.ReadContract(s.TherapyServiceContract);
            percent = contract?.RateFor(s.RegisteredBy ?? "clinic")
                ?? await PaymentService.ResolveClinicPercentAsync(db, therapist, s.RegisteredBy, s.SessionDate)
                   ?? throw new System.InvalidOperationException("سهم درمانگر در دسترس نیست؛ ابتدا همگام‌سازی کنید.");
        }
        // The split's result is not used; the call only runs its checks, and any exception stops
        // validation. The gross is fee plus discount, e.g. 450000 + 50000.
        DiscountIncidence.Split(s.Fee + s.DiscountAmount, s.DiscountAmount, percent, s.DiscountBearer);
        // Once a one-sided bearer is involved, a linked session must have exactly the
        // appointment's bearer and discount amount.
        if (parent is not null && (parent.DiscountBearer != s.DiscountBearer || parent.DiscountAmount != s.DiscountAmount))
            throw new InvalidOperationException(LinkedDiscountMessage(s, parent));
    }

    private static string LinkedDiscountMessage(Session session, Appointment parent)
    {
        // Example: 1234567 formats as "1,234,567"; the commas then become the Arabic thousands
        // separator before PersianNumber.Convert runs.
        static string Money(decimal amount) =>
            PersianNumber.Convert(amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', '٬'));
        return $"تخفیف جلسه {Money(session.DiscountAmount)} تومان و تخفیف ثبت شده نوبت {Money(parent.DiscountAmount)} تومان است. "
             + "تخفیف جلسه متصل را از جزئیات نوبت اصلاح کنید. "
             + "اگر تغییر قبلی روی سرور منتظر بررسی است، در پنل کلینیک به «تغییرات منتظر بررسی» بروید و «هماهنگ کردن تخفیف و ثبت» را بزنید.";
    }

    public static async System.Threading.Tasks.Task ValidateAppointmentAsync(ClinicDbContext db, Appointment a)
    {
        if (a.DiscountBearer == "both") return;
        var therapist = await db.Therapists.Include(t => t.Commissions).FirstOrDefaultAsync(t => t.Id == a.TherapistId)
            ?? throw new InvalidOperationException("درمانگر یافت نشد.");
        var contract = TherapyServiceDefinition.ReadContract(a.TherapyServiceContract);
        // The gross is taken in this order: custom fee, contract fee for the duration, then the
        // therapist's default fee prorated by minutes. For example, 600000 for 60 minutes gives
        // 450000 for 45. Math.Max keeps a zero default duration from dividing by zero.
        var gross = a.CustomFee ?? contract?.FeeFor(a.DurationMinutes)
            ?? Math.Round(therapist.DefaultSessionFee * a.DurationMinutes
                          / Math.Max(1, therapist.DefaultSessionDurationMinutes), 0, MidpointRounding.AwayFromZero);
        var percent = a.ServiceId is null
            ? contract?.RateFor(a.RegisteredBy ?? "clinic")
              ?? await PaymentService.ResolveClinicPercentAsync(db, therapist, a.RegisteredBy, a.AppointmentDate)
                 ?? throw new System.InvalidOperationException("سهم درمانگر در دسترس نیست؛ ابتدا همگام‌سازی کنید.")
            : 100;
        DiscountIncidence.Split(gross, a.DiscountAmount, percent, a.DiscountBearer);
    }

    /// <summary>
    /// Returns the writes to send: the input plus any appointment or payment updates added here.
    /// managementCorrection lets an unlinked session's payments move to a new therapist or service
    /// and skips the settlement-lock checks.
    /// </summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<SyncWrite>> PrepareWritesAsync(
        ClinicDbContext db, System.Collections.Generic.IReadOnlyList<SyncWrite> input, bool managementCorrection = false)
    {
        var due = input.ToList();
        // Deleted extra charges are flagged first, so the copies merged into a session's
        // ExtraCharges below carry the deletion.
        foreach (var w in input.Where(w => w.Operation == OperationType.Delete))
            if (w.Entity is SessionExtraCharge deleted) deleted.IsDeleted = true;
        var sessions = new System.Collections.Generic.Dictionary<int, Session>();
        var changedSessions = new System.Collections.Generic.Dictionary<int, Session>();
        foreach (var w in input.Where(w => !w.Entity.IsDeleted && w.Operation != OperationType.Delete)) {
            if (w.Entity is Appointment appointment)
                await ValidateAppointmentAsync(db, appointment);
            if (w.Entity is Session s) {
                Appointment? parentRow = null;
                // A parent appointment in the same batch is preferred over the stored row. There
                // is no client or therapist filter here because the inherit and validate steps
                // drop mismatches.
                if (s.AppointmentId is int appointmentId)
                    parentRow = input.Select(x => x.Entity).OfType<Appointment>()
                        .FirstOrDefault(a => a.Id == appointmentId)
                        ?? await db.Appointments.AsNoTracking().FirstOrDefaultAsync(a => a.Id == appointmentId);
                Appointment? parent = parentRow;
                if (w.Operation == OperationType.Create && parent is not null)
                    await InheritSessionAsync(db, s, parent);
                Session? previous = null;
                if (w.Operation == OperationType.Update) {
                    previous = await db.Sessions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == s.Id);
                }
                await ValidateSessionAsync(db, s, parent, previous);
                // Records the stored version only for unlinked sessions whose therapist or service
                // changed under a management correction. It is needed to find the payments still
                // filed under the old therapist.
                if (managementCorrection && s.AppointmentId is null && previous is not null
                    && (s.TherapistId != previous.TherapistId || s.ServiceId != previous.ServiceId))
                    changedSessions[s.Id] = previous;
                // When a linked session's fee is edited and the appointment's derived basis
                // differs, the appointment's custom fee is set to the session gross and the
                // appointment is queued once, so both report the same gross.
                if (w.Operation == OperationType.Update && s.DiscountBearer != "both"
                    && parent is not null && previous is not null && previous.Fee != s.Fee) {
                    // نوبت منبع نرخ آینده می‌ماند؛ این رسید با مبلغ مطبوع جلسه پیوند داده می‌شود.
                    var gross = s.Fee + s.DiscountAmount;
                    var probe = new Payment();
                    FromAppointment(probe, parent);
                    if (probe.DiscountBasisGross != gross) {
                        parent.CustomFee = gross;
                        if (!due.Any(x => x.Entity is Appointment linked && linked.Id == parent.Id))
                            due.Add(new SyncWrite(parent, OperationType.Update));
                    }
                    s.BaseFee = gross;
                }
                // New sessions without a stored id are skipped, because no stored payment can
                // point at them yet.
                if (s.Id > 0) sessions[s.Id] = s;
            }
        }
        // Writes that only touch extra charges still change their session's totals, so the stored
        // parent session is pulled in.
        foreach (var e in input.Select(w => w.Entity).OfType<SessionExtraCharge>())
            if (!sessions.ContainsKey(e.SessionId)
                && await db.Sessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == e.SessionId && !s.IsDeleted) is { } parentSession)
                sessions[parentSession.Id] = parentSession;
        foreach (var s in sessions.Values) {
            // Stored charges are loaded, then batch charges replace any with the same LocalId, so
            // ExtraTotal reflects pending edits.
            s.ExtraCharges = await db.SessionExtraCharges.AsNoTracking()
                .Where(e => e.SessionId == s.Id).ToListAsync();
            foreach (var e in input.Select(w => w.Entity).OfType<SessionExtraCharge>().Where(e => e.SessionId == s.Id)) {
                s.ExtraCharges.RemoveAll(x => x.LocalId == e.LocalId);
                s.ExtraCharges.Add(e);
            }
            var corrected = changedSessions.TryGetValue(s.Id, out var original);
            // For a corrected session, payments are searched under the old therapist, since they
            // have not been moved yet.
            var invoiceProvider = original?.TherapistId ?? s.TherapistId;
            // Matches this client's payments that are tied to the session, or that have no session
            // but share its appointment. Payments with no therapist are included.
            var existing = await db.Payments.AsNoTracking().Where(p => !p.IsDeleted
                && p.ClientId == s.ClientId && (p.TherapistId == invoiceProvider || p.TherapistId == null)
                && (p.SessionId == s.Id || (p.SessionId == null && p.AppointmentId == s.AppointmentId
                    && p.AppointmentId != null))).ToListAsync();
            // A corrected session gets a fresh percent for its new therapist, or 100 for a
            // service. Otherwise the rate is null, so each payment keeps its own
            // ClinicSharePercent.
            decimal? rate = corrected
                ? s.ServiceId is null
                    ? (await PaymentService.ResolveClinicPercentAsync(
                        db, await db.Therapists.Include(t => t.Commissions)
                            .FirstAsync(t => t.Id == s.TherapistId), s.RegisteredBy, s.SessionDate))
                        ?? throw new System.InvalidOperationException("سهم درمانگر در دسترس نیست؛ ابتدا همگام‌سازی کنید.")
                    : 100
                : null;
            foreach (var old in existing) {
                // If the batch holds the same payment (matched by LocalId), that copy is edited
                // instead of the stored one, so pending changes are kept.
                var matched = input.Select(w => w.Entity).OfType<Payment>().FirstOrDefault(x => x.LocalId == old.LocalId);
                var p = matched ?? old;
                var before = (p.DiscountBearer, p.ClinicAmount, p.TherapistAmount, p.SecondTherapistAmount);
                if (corrected) {
                    p.TherapistId = s.TherapistId;
                    p.ServiceId = s.ServiceId;
                    // The second therapist is dropped when it would equal the new primary or when
                    // the payment now belongs to a service.
                    if (p.SecondTherapistId == p.TherapistId || p.ServiceId is not null) {
                        p.SecondTherapistId = null;
                        p.TherapistSharePercent = null;
                    }
                }
                // A payment and session both at "both" need no new split unless the session was
                // corrected.
                if (!corrected && p.DiscountBearer == "both" && s.DiscountBearer == "both") continue;
                FromSession(p, s);
                // The second-therapist share is the stored percent and its complement, e.g. 60
                // gives 60 and 40.
                p.CalculateSplitShares(rate ?? p.ClinicSharePercent ?? 0, p.SecondTherapistId,
                    p.TherapistSharePercent, p.TherapistSharePercent is { } pct ? 100 - pct : null);
                // Stored payments of a corrected session are updated on the context directly
                // rather than queued, and they bypass the lock check below.
                if (corrected && matched is null) { db.Payments.Update(p); continue; }
                if (before == (p.DiscountBearer, p.ClinicAmount, p.TherapistAmount, p.SecondTherapistAmount)) continue;
                if (!managementCorrection) {
                    // A settlement counts as worked when it is completed, partial or paid, or when
                    // it has a nonzero paid amount and is not cancelled. IsPostedShareLocked
                    // decides whether this session's date falls under it.
                    var workedSettlements = await db.TherapistSettlements.AsNoTracking().Where(x => !x.IsDeleted
                        && (x.TherapistId == s.TherapistId || x.TherapistId == p.SecondTherapistId)
                        && (x.Status == "completed" || x.Status == "partial" || x.Status == "paid"
                            || (x.PaidAt != null && x.AmountPaid != 0 && x.Status != "cancelled"))).ToListAsync();
                    var workDates = new System.Collections.Generic.Dictionary<int, DateTime> { [s.Id] = s.SessionDate };
                    if (workedSettlements.Any(x => AppointmentService.IsPostedShareLocked(x, p, workDates)))
                        throw new InvalidOperationException("این جلسه تسویه شده است؛ ابتدا تسویه را اصلاح کنید.");
                }
                // Each payment is queued at most once, matched by LocalId.
                if (!due.Any(x => x.Entity.LocalId == p.LocalId && x.Entity is Payment))
                    due.Add(new SyncWrite(p, OperationType.Update));
            }
        }
        // Every payment being written, whether given in the input or added above, gets its basis
        // refreshed and its shares checked.
        foreach (var p in due.Select(w => w.Entity).OfType<Payment>().Where(x => !x.IsDeleted)) {
            // A batch session applies only when client and therapist agree; otherwise PrepareAsync
            // looks up the stored session or appointment.
            var session = sessions.Values.FirstOrDefault(s => s.Id == p.SessionId && s.ClientId == p.ClientId
                && (p.TherapistId is null || s.TherapistId == p.TherapistId));
            if (session is not null) FromSession(p, session);
            else await PrepareAsync(db, p);
            if (p.DiscountBearer == "therapist" && p.TherapistId is null && session is null && p.SessionId is null)
                throw new System.InvalidOperationException(
                    "دریافت بدون درمانگر سهم درمانگری ندارد؛ تخفیف را «از سهم هر دو» یا «فقط کلینیک» ثبت کنید.");
            // Shares are recomputed for one-sided bearers, or when they no longer add up to the
            // final amount.
            if (p.DiscountBearer != "both" || p.ClinicAmount + p.TherapistAmount != p.FinalAmount)
                p.CalculateSplitShares(p.ClinicSharePercent ?? 0, p.SecondTherapistId,
                    p.TherapistSharePercent, p.TherapistSharePercent is { } pct ? 100 - pct : null);
            var persisted = p.Id <= 0 ? null : await db.Payments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == p.Id);
            // Only stored payments with a one-sided bearer before or after, whose shares or final
            // amount actually changed, are checked against settlements.
            if (managementCorrection || persisted is null
                || persisted.DiscountBearer == "both" && p.DiscountBearer == "both") continue;
            if ((persisted.ClinicAmount, persisted.TherapistAmount, persisted.SecondTherapistAmount, persisted.FinalAmount)
                == (p.ClinicAmount, p.TherapistAmount, p.SecondTherapistAmount, p.FinalAmount)) continue;
            var workDates = new System.Collections.Generic.Dictionary<int, DateTime>();
            // When the payment has no therapist, the session's therapist stands in. The session
            // date is the work date passed to the lock check.
            int? primary = p.TherapistId;
            if (p.SessionId is int sid
                && (session ?? await db.Sessions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == sid)) is { } workedSession) {
                workDates[sid] = workedSession.SessionDate;
                primary ??= workedSession.TherapistId;
            }
            var workedSettlements = await db.TherapistSettlements.AsNoTracking().Where(x => !x.IsDeleted
                && (x.TherapistId == primary || x.TherapistId == p.SecondTherapistId)
                && (x.Status == "completed" || x.Status == "partial" || x.Status == "paid"
                    || (x.PaidAt != null && x.AmountPaid != 0 && x.Status != "cancelled"))).ToListAsync();
            if (workedSettlements.Any(x => AppointmentService.IsPostedShareLocked(x, p, workDates)))
                throw new InvalidOperationException("این جلسه تسویه شده است؛ ابتدا تسویه را اصلاح کنید.");
        }
        return due;
    }

    /// <summary>
    /// Returns false when the payment has its own consistent positive discount that is neither the
    /// new discount nor the previous one, leaving the payment on its own basis. Example: amount
    /// 500000, discount 50000, final 450000, previousDiscount 50000 and a new discount of 80000
    /// give discount 80000 and amount 530000, so the final amount stays the same.
    /// </summary>
    private static bool UseInvoice(Payment p, decimal discount, decimal? previousDiscount)
    {
        p.DiscountBasisGross = p.Amount; p.DiscountBasisValue = p.DiscountAmount ?? 0;
        if (p.DiscountAmount > 0 && p.FinalAmount == p.Amount - p.DiscountAmount && p.DiscountAmount != discount
            && previousDiscount != p.DiscountAmount) return false;
        // A payment with no positive discount, or whose final is not amount minus discount, keeps
        // its amounts; the caller then sets the basis.
        if (p.DiscountAmount <= 0 || p.FinalAmount != p.Amount - p.DiscountAmount) return true;
        p.DiscountAmount = discount; p.Amount = p.FinalAmount + discount; return true;
    }

    public static void FromSession(Payment p, Session s, decimal? previousDiscount = null)
    {
        if (!UseInvoice(p, s.DiscountAmount, previousDiscount)) return;
        if (s.ServiceId is not null) p.ServiceId = s.ServiceId;
        p.DiscountBearer = s.DiscountBearer;
        p.DiscountBasisValue = s.DiscountAmount;
        // The gross includes overtime and extra charges, e.g. fee 450000, discount 50000, overtime
        // 20000 and extras 30000 give 550000.
        p.DiscountBasisGross = s.Fee + s.DiscountAmount + (s.OvertimeCharge ?? 0) + s.ExtraTotal;
    }

    public static void FromAppointment(Payment p, Appointment a, decimal? previousDiscount = null)
    {
        if (!UseInvoice(p, a.DiscountAmount, previousDiscount)) return;
        if (a.ServiceId is not null) p.ServiceId = a.ServiceId;
        p.DiscountBearer = a.DiscountBearer;
        p.DiscountBasisValue = a.DiscountAmount;
        // The contract fee is used after CustomFee. When neither exists and the therapist is not
        // loaded, the gross falls back to the payment amount plus the appointment discount.
        var contract = TherapyServiceDefinition.ReadContract(a.TherapyServiceContract);
        // تخفیف همیشه از سند تجاری بستهٔ قراردادی یا مبلغ مطبوع نقدی محاسبه می‌شود.
        p.DiscountBasisGross = a.CustomFee ?? contract?.FeeFor(a.DurationMinutes)
            ?? (a.Therapist == null
            ? p.Amount + a.DiscountAmount
            : Math.Round(a.Therapist.DefaultSessionFee * a.DurationMinutes
                / Math.Max(1, a.Therapist.DefaultSessionDurationMinutes), 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Fills the discount basis from the payment's stored session, or else its stored appointment.
    /// Each is used only if the client matches, the row is not deleted and any set therapist
    /// agrees. With neither, the payment's own amount and discount remain the basis.
    /// </summary>
    public static async System.Threading.Tasks.Task PrepareAsync(ClinicDbContext db, Payment p)
    {
        // A therapist-borne discount needs a therapist somewhere, so a payment with no therapist,
        // session or appointment is refused.
        if (p.DiscountBearer == "therapist" && p.TherapistId is null && p.SessionId is null
            && p.AppointmentId is null)
            throw new System.InvalidOperationException(
                "دریافت بدون درمانگر سهم درمانگری ندارد؛ تخفیف را «از سهم هر دو» یا «فقط کلینیک» ثبت کنید.");
        p.DiscountBasisGross = p.Amount;
        p.DiscountBasisValue = p.DiscountAmount ?? 0;
        // Extra charges are loaded so that FromSession's gross counts them.
        if (p.SessionId is int sid && await db.Sessions.Include(x => x.ExtraCharges)
            .FirstOrDefaultAsync(x => x.Id == sid && x.ClientId == p.ClientId && !x.IsDeleted) is { } session
            && (p.TherapistId is null || p.TherapistId == session.TherapistId)) {
            FromSession(p, session); return;
        }
        // The therapist is loaded so that FromAppointment can prorate the default fee.
        if (p.AppointmentId is int aid
            && await db.Appointments.Include(x => x.Therapist)
                .FirstOrDefaultAsync(x => x.Id == aid && x.ClientId == p.ClientId && !x.IsDeleted) is { } appt
            && (p.TherapistId is null || p.TherapistId == appt.TherapistId))
            FromAppointment(p, appt);
    }
}
