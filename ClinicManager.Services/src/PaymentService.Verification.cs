/*
 * Marks a payment as verified and works out whose registered name each payment is credited to.
 * VerifyPaymentAsync reads the payment in a short-lived context and writes the verification
 * through the shared write gate. It then copies the same fields onto its detached copy, so the
 * audit entry can compare the before and after snapshots before listeners are notified. Both
 * resolvers read sessions and appointments without tracking and pass the name they find through
 * CommissionRates.Normalize. The batch version needs two queries at most, while the single version
 * queries per payment.
 */
using System.Text.Json;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services
{
    public partial class PaymentService : IPaymentService
    {
        public async Task<Payment> VerifyPaymentAsync(int paymentId, int verifiedByUserId)
        {
            Payment? payment;
            using (var db = _dbFactory.CreateDbContext())
                payment = await db.Payments.FirstOrDefaultAsync(p => p.Id == paymentId);
            if (payment == null)
                throw new InvalidOperationException("پرداخت یافت نشد");
            // Captured before the write so the audit log records the state as it was read.
            var beforeJson = JsonSerializer.Serialize(payment, _jsonOptions);

            // Only the verification fields are changed and queued for the cloud record. If this
            // write throws, the local object stays unchanged and no audit entry or change event is
            // produced.
            await _writeGate.RunAsync(() => MarkPaymentVerifiedAsync(paymentId, verifiedByUserId));
            // With no offline-first component present, the null-conditional call skips the push.
            _offlineFirst?.NudgePush("تایید پرداخت");

            // The context that loaded this object is already disposed, so these assignments change
            // only the returned object and the after-snapshot. Their time values come from fresh
            // clock reads.
            payment.IsVerified = true;
            payment.VerifiedByUserId = verifiedByUserId;
            payment.VerifiedAt = ClinicClock.Now;
            payment.UpdatedAt = ClinicClock.Now;

            // If no user matches the id, the log falls back to the placeholder name.
            User? verifyingUser;
            using (var db2 = _dbFactory.CreateDbContext())
                verifyingUser = await db2.Users.FindAsync(verifiedByUserId);
            await LogActionAsync(paymentId, "verified", beforeJson,
                JsonSerializer.Serialize(payment, _jsonOptions),
                verifiedByUserId, verifyingUser?.FullName ?? "نامشخص");

            ClinicDataEvents.NotifyPaymentsChanged();
            return payment;
        }

        /// <summary>
        /// نام گزارش‌دهنده هر پرداخت را از جلسه و نوبت مرتبط با آن پیدا می‌کند.
        /// این متد فقط خواندنی است و چیزی ذخیره نمی‌کند.
        /// </summary>
        private static async Task<Dictionary<int, string>> ResolvePaymentReporterNamesAsync(ClinicDbContext db,
            IEnumerable<Payment> payments)
        {
            var list = payments.ToList();
            // Distinct keeps repeated session ids out of the query's id list, and an empty list
            // skips the query entirely.
            var sessionIds = list.Where(p => p.SessionId.HasValue).Select(p => p.SessionId!.Value).Distinct().ToList();
            var sessionRows = sessionIds.Count == 0
                ? new Dictionary<int, (string? RegisteredBy, int? AppointmentId)>()
                : await db.Sessions.AsNoTracking()
                    .Where(s => sessionIds.Contains(s.Id))
                    .Select(s => new { s.Id, s.RegisteredBy, s.AppointmentId })
                    .ToDictionaryAsync(s => s.Id, s => (s.RegisteredBy, s.AppointmentId));

            // Appointments reached through sessions are added here, so both fallbacks below are
            // served by this one query. For example, payment 7 with session 3, whose appointment
            // is 12, adds id 12.
            var appointmentIds = list.Where(p => p.AppointmentId.HasValue)
                .Select(p => p.AppointmentId!.Value)
                .Concat(sessionRows.Values.Where(v => v.AppointmentId.HasValue).Select(v => v.AppointmentId!.Value))
                .Distinct()
                .ToList();
            var appointmentRows = appointmentIds.Count == 0
                ? new Dictionary<int, string?>()
                : await db.Appointments.AsNoTracking()
                    .Where(a => appointmentIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.RegisteredBy })
                    .ToDictionaryAsync(a => a.Id, a => a.RegisteredBy);

            var result = new Dictionary<int, string>();
            foreach (var p in list)
            {
                string? reporter = null;
                // The session's own name comes first, then the session's appointment.
                if (p.SessionId.HasValue && sessionRows.TryGetValue(p.SessionId.Value, out var session))
                {
                    reporter = session.RegisteredBy;
                    if (reporter == null &&
                        session.AppointmentId.HasValue &&
                        appointmentRows.TryGetValue(session.AppointmentId.Value, out var sessionAppointment))
                        reporter = sessionAppointment;
                }
                // Only a null name triggers this fallback; an empty string from a session is kept
                // as it is.
                if (reporter == null &&
                    p.AppointmentId.HasValue &&
                    appointmentRows.TryGetValue(p.AppointmentId.Value, out var paymentAppointment))
                    reporter = paymentAppointment;

                // Every payment gets an entry, and a null reporter is passed to Normalize
                // unchanged.
                result[p.Id] = CommissionRates.Normalize(reporter);
            }
            return result;
        }

        /// <summary>
        /// نام گزارش‌دهنده یک پرداخت را از جلسه و در غیر این صورت از نوبت آن پیدا می‌کند.
        /// </summary>
        private static async Task<string> ResolveReporterNameAsync(ClinicDbContext db, int? sessionId, int? appointmentId)
        {
            // Zero or negative ids count as absent.
            if (sessionId is int sid && sid > 0)
            {
                var session = await db.Sessions.AsNoTracking()
                    .Where(x => x.Id == sid)
                    .Select(x => new { x.RegisteredBy, x.AppointmentId })
                    .FirstOrDefaultAsync();
                if (session != null)
                {
                    // Unlike the batch version, a blank or whitespace name here falls through to
                    // the appointment.
                    if (!string.IsNullOrWhiteSpace(session.RegisteredBy))
                        return CommissionRates.Normalize(session.RegisteredBy);
                    // An appointment id given by the caller takes precedence over the session's.
                    appointmentId ??= session.AppointmentId;
                }
            }

            if (appointmentId is int aid && aid > 0)
            {
                var registeredBy = await db.Appointments.AsNoTracking()
                    .Where(a => a.Id == aid)
                    .Select(a => a.RegisteredBy)
                    .FirstOrDefaultAsync();
                return CommissionRates.Normalize(registeredBy);
            }

            // Reached when neither id is usable.
            return "clinic";
        }
    }
}
