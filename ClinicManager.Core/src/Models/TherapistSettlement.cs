/*
 * Defines four synced therapist records: a payout settlement for a period, a manager star rating,
 * a free-text performance review and a weekly availability row. Each one implements ISyncable. A
 * new instance starts with a fresh LocalId, Version 1 and Pending sync status, so it can be
 * identified and queued before the database gives it an Id. The settlement and availability
 * classes add computed read-only members: a Persian status label and remaining balance for
 * settlements, and a day name, hours text and an IsActive check against EffectiveTo for
 * availability.
 */
using System;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Core.Models
{
    public class TherapistSettlement : ISyncable
    {
        public int Id { get; set; }
        public int TherapistId { get; set; }

        /// <summary>First day of the therapist settlement period.</summary>
        public DateTime PeriodStart { get; set; }

        /// <summary>Inclusive last day of the settlement period.</summary>
        public DateTime PeriodEnd { get; set; }
        public int SessionCount { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }

        /// <summary>Net of payouts that existed when this month’s allocation was snapshotted.</summary>
        public decimal PreviousPayments { get; set; }
        public decimal AmountDue { get; set; }
        public decimal AmountPaid { get; set; }

        /// <summary>Per-source share allocation: [{"key":"s:3|a:0","due":55555}].</summary>
        public string MonthlyAllocationsJson { get; set; }

        /// <summary>Fingerprint of the payment components of the payout request.</summary>
        public string PayoutRequestFingerprint { get; set; }

        /// <summary>
        /// Status is a plain string, not an enum. StatusDisplay maps the four listed values and
        /// shows any other value as stored.
        /// </summary>
        public string Status { get; set; } = "pending"; // pending, partial, completed, cancelled
        public string PaymentMethod { get; set; } // cash, card_to_card, bank_transfer, paya
        public string ReferenceNumber { get; set; }
        public DateTime? PaidAt { get; set; }
        public string Notes { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        // Nav
        public Therapist Therapist { get; set; }

        // Computed
        public string StatusDisplay => Status switch
        {
            "pending" => "در انتظار",
            "partial" => "پرداخت جزئی",
            "completed" => "واریز شد",
            "cancelled" => "لغو شده",
            _ => Status
        };

        /// <summary>
        /// Not clamped at zero. For example, due 500,000 and paid 200,000 gives 300,000, while an
        /// overpayment gives a negative result.
        /// </summary>
        public decimal RemainingAmount => AmountDue - AmountPaid;

        /// <summary>
        /// A partly paid settlement still counts as open. Completed, cancelled and any unrecognised
        /// status give false.
        /// </summary>
        public bool IsPending => Status is "pending" or "partial";
        /// <summary>
        /// Set when the object is built, so the row has a stable identity across sync before it is
        /// saved.
        /// </summary>
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }
    }

    public class TherapistManagerRating : ISyncable
    {
        public int Id { get; set; }
        public int TherapistId { get; set; }
        /// <summary>
        /// The 1-5 range is not enforced in this class.
        /// </summary>
        public int Stars { get; set; } // 1-5
        public string Comment { get; set; }
        public int? RatedById { get; set; }
        /// <summary>
        /// The default is the clinic clock at construction time, not at save time. Assign it
        /// explicitly when recording a rating for another moment.
        /// </summary>
        public DateTime RatedAt { get; set; } = Time.ClinicClock.Now;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }
        public Therapist Therapist { get; set; }
    }

    public class TherapistPerformanceReview : ISyncable
    {
        public int Id { get; set; }
        public int TherapistId { get; set; }
        public string ReviewText { get; set; } = string.Empty;
        public int? ReviewedById { get; set; }
        /// <summary>
        /// Like RatedAt, this defaults to the clinic clock when the object is created.
        /// </summary>
        public DateTime ReviewedAt { get; set; } = Time.ClinicClock.Now;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }
        public Therapist Therapist { get; set; }
    }

    public class TherapistAvailability : ISyncable
    {
        public int Id { get; set; }
        public int TherapistId { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public bool IsAvailable { get; set; } = true;
        /// <summary>
        /// A new row defaults to a 09:00–17:00 day.
        /// </summary>
        public TimeSpan StartTime { get; set; } = new TimeSpan(9, 0, 0);
        public TimeSpan EndTime { get; set; } = new TimeSpan(17, 0, 0);
        /// <summary>
        /// Break times are optional, and WorkingHoursDisplay does not include them.
        /// </summary>
        public TimeSpan? BreakStartTime { get; set; }
        public TimeSpan? BreakEndTime { get; set; }
        /// <summary>
        /// The date part of the clinic clock is the default start, and a null EffectiveTo leaves
        /// the row open-ended.
        /// </summary>
        public DateTime EffectiveFrom { get; set; } = Time.ClinicClock.Today;
        public DateTime? EffectiveTo { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }

        // Nav
        public Therapist Therapist { get; set; }

        // Computed
        public bool IsActive => EffectiveTo == null || Time.ClinicClock.Now <= EffectiveTo;
        public string DayOfWeekDisplay => DayOfWeek switch
        {
            DayOfWeek.Saturday => "شنبه",
            DayOfWeek.Sunday => "یکشنبه",
            DayOfWeek.Monday => "دوشنبه",
            DayOfWeek.Tuesday => "سه\u200Cشنبه",
            DayOfWeek.Wednesday => "چهارشنبه",
            DayOfWeek.Thursday => "پنج\u200Cشنبه",
            DayOfWeek.Friday => "جمعه",
            _ => ""
        };
        /// <summary>
        /// The colon is escaped because TimeSpan custom formats treat an unescaped ':' as invalid.
        /// When IsAvailable is false, a fixed Persian closed label is shown instead of hours.
        /// </summary>
        public string WorkingHoursDisplay => IsAvailable
            ? $"{StartTime:hh\\:mm} - {EndTime:hh\\:mm}"
            : "تعطیل";
    }
}
