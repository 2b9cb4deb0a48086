/*
 * Result of reassigning a session's client, created through Fail or Ok; Ok builds the user message
 * from the transferred counts.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Interfaces
{
    public record ReassignOutcome(
        bool Success,
        string Message,
        int SessionCount = 0,
        int PaymentCount = 0,
        int RefundCount = 0)
    {
        /// <summary>
        /// A failure leaves all three counts at their default of zero.
        /// </summary>
        public static ReassignOutcome Fail(string message)
            => new(false, message);

        public static ReassignOutcome Ok(string clientLabel, int sessions, int payments, int refunds)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (sessions > 0) parts.Add($"{sessions} جلسه");
            if (payments > 0) parts.Add($"{payments} پرداخت");
            if (refunds > 0) parts.Add($"{refunds} استرداد");
            // Only nonzero counts are listed. For example, 2 sessions, 0 payments and 1 refund
            // name just the sessions and the refund, and all zeros give no bracketed tail.
            var tail = parts.Count > 0 ? " (" + string.Join(" و ", parts) + " هم منتقل شد)" : "";
            return new ReassignOutcome(
                true,
                $"مراجع این جلسه به «{clientLabel}» اصلاح شد{tail}.",
                sessions, payments, refunds);
        }
    }
}
