/*
 * Builds display rows for the payment screens. One row turns a Payment into a client name, a
 * Persian short date, a whole-number toman amount and a method symbol, all fixed when the row is
 * built. The other copies an Appointment, its sequence number, its remaining balance and an
 * optional Session into settable fields. Its date, time and fee text are worked out again from
 * those fields on every read.
 */
using System;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Payments
{
    // ──────────────────────── Payment history row ────────────────────────
    public class PaymentHistoryItem
    {
        public string ClientName { get; }
        public string DateDisplay { get; }
        public string AmountDisplay { get; }
        public string MethodIcon { get; }

        public PaymentHistoryItem(Payment p)
        {
            // The client's full name comes first, then the payment's own ClientName, then fixed
            // fallback text, so the row never shows null.
            ClientName = p.Client?.FullName ?? p.ClientName ?? "نامشخص";
            DateDisplay = PersianCalendarHelper.FormatShortDate(p.PaymentDate);
            AmountDisplay = $"{p.FinalAmount:N0} تومان";
            // A method string that is unknown or null gets the default symbol, and "transfer" and
            // "card" share one symbol.
            MethodIcon = p.PaymentMethod switch
            {
                "cash" => "💵",
                "pos" => "🖥️",
                "transfer" => "💳",
                "card" => "💳",
                _ => "💰"
            };
        }
    }

    // ──────────────────────── Appointment debt row ────────────────────────
    public class AppointmentDebtItem
    {
        public int Id { get; set; }
        public DateTime AppointmentDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string TherapistName { get; set; } = "";
        public int? TherapistId { get; set; }
        public decimal? CustomFee { get; set; }
        public int SequenceNumber { get; set; }
        public int? SessionId { get; set; }
        public decimal RemainingBalance { get; set; }
        public decimal OvertimeCharge { get; set; }
        public int OvertimeMinutes { get; set; }

        public AppointmentDebtItem() { }

        public AppointmentDebtItem(Appointment a, int seq, decimal remainingBalance,
                                   Session? session = null)
        {
            Id = a.Id;
            AppointmentDate = a.AppointmentDate;
            StartTime = a.StartTime;
            EndTime = a.EndTime;
            TherapistName = a.Therapist?.FullName ?? "نامشخص";
            TherapistId = a.TherapistId;
            CustomFee = a.CustomFee;
            SequenceNumber = seq;
            // With no session, SessionId stays null and both overtime values become zero.
            SessionId = session?.Id;
            RemainingBalance = remainingBalance;
            OvertimeCharge = session?.OvertimeCharge ?? 0m;
            OvertimeMinutes = session?.OvertimeMinutes ?? 0;
        }

        public string DateDisplay => PersianCalendarHelper.FormatShortDate(AppointmentDate);
        /// <summary>
        /// The backslash escapes the colon in the custom TimeSpan format, and hh shows only the
        /// hours part, so any whole days in the span are dropped.
        /// </summary>
        public string TimeDisplay => $"{StartTime:hh\\:mm} - {EndTime:hh\\:mm}";

        /// <summary>
        /// Explicit fee amount for this appointment.
        /// Priority: tracked session balance → custom per-appt fee.
        /// </summary>
        public decimal FeeAmount =>
            RemainingBalance > 0m ? RemainingBalance : (CustomFee ?? 0m);

        /// <summary>
        /// For example, a RemainingBalance of 0 with a CustomFee of 150000 shows as 150,000 tomans,
        /// with the digit separator taken from the current culture. A negative balance also falls
        /// back to CustomFee, and a zero or null result shows the placeholder text.
        /// </summary>
        public string FeeDisplay => FeeAmount > 0m
            ? $"{FeeAmount:N0} تومان"
            : "مبلغ تعیین نشده";
    }
}
