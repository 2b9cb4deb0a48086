/*
 * Shapes the server's workshop installment data for one participant. The context holds the
 * principal, the amount paid and permission flags, and optionally a plan with a schedule of dated
 * installments, recorded receipts and reminder records. Multi-word members carry JsonPropertyName
 * attributes that give snake_case JSON names, while single-word members follow the serializer's
 * naming settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ClinicManager.Api
{
    /// <summary>مصدر الخطة والمحصل والجدول من الخادم؛ لا تحسب الواجهة أرصدة مجموعة.</summary>
    public sealed class WorkshopInstallmentContextDto
    {
        /// <summary>
        /// The context and the plan each carry their own ParticipantVersion; nothing here requires
        /// the two to match.
        /// </summary>
        [JsonPropertyName("participant_version")]
        public int ParticipantVersion { get; set; }
        public decimal Principal { get; set; }
        [JsonPropertyName("amount_paid")]
        public decimal AmountPaid { get; set; }
        public WorkshopInstallmentPlanDto? Plan { get; set; }
        [JsonPropertyName("can_receive")]
        public bool CanReceive { get; set; } = true;
        [JsonPropertyName("can_configure")]
        public bool CanConfigure { get; set; } = true;
    }

    public sealed class WorkshopInstallmentPlanDto
    {
        public int Id { get; set; }
        public int Version { get; set; }
        [JsonPropertyName("participant_version")]
        public int ParticipantVersion { get; set; }
        public decimal Principal { get; set; }
        [JsonPropertyName("opening_paid")]
        public decimal OpeningPaid { get; set; }
        public decimal Collected { get; set; }
        public decimal Remaining { get; set; }
        [JsonPropertyName("reminders_enabled")]
        public bool RemindersEnabled { get; set; }
        [JsonPropertyName("reminder_days_before")]
        public int ReminderDaysBefore { get; set; }
        [JsonPropertyName("reminder_hour")]
        public int ReminderHour { get; set; }
        [JsonPropertyName("remind_on_due")]
        public bool RemindOnDue { get; set; }
        public List<WorkshopInstallmentEntryDto> Installments { get; set; } = new();
        public List<WorkshopInstallmentReceiptDto> Receipts { get; set; } = new();
        public List<WorkshopInstallmentReminderDto> Reminders { get; set; } = new();
    }

    public sealed class WorkshopInstallmentEntryDto
    {
        /// <summary>
        /// Installment entries are keyed by Guid, while the plan, receipts and reminders use int
        /// ids.
        /// </summary>
        public Guid Id { get; set; }
        [JsonPropertyName("due_date")]
        public DateTime DueDate { get; set; }
        public decimal Amount { get; set; }
        public decimal Paid { get; set; }
        public decimal Remaining { get; set; }
        public bool Overdue { get; set; }
    }

    public sealed class WorkshopInstallmentReceiptDto
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        [JsonPropertyName("paid_on")]
        public DateTime PaidOn { get; set; }
        /// <summary>
        /// A receipt's void state is a flag plus an optional reason, which start as false and null.
        /// </summary>
        [JsonPropertyName("is_void")]
        public bool IsVoid { get; set; }
        [JsonPropertyName("void_reason")]
        public string? VoidReason { get; set; }
    }

    public sealed class WorkshopInstallmentReminderDto
    {
        public int Id { get; set; }
        public string Status { get; set; } = "";
        public string? Error { get; set; }
    }
}
