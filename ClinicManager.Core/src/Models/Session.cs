/*
 * Records one therapy or service session, including its schedule, room, package link, clinical
 * notes, fee and discount fields, actual clock times with overtime, and sync bookkeeping. Computed
 * properties derive display text and checks from these fields and from loaded navigations. Client,
 * SessionPackage, SessionNote and ExtraCharges must be loaded for those properties to give more
 * than their fallback values. The final cost comes from the EffectiveCost extension, while
 * ExtraTotal sums line items only for completed, non-deleted sessions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json.Serialization;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Money;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models
{
    public class Session : ISyncable
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int TherapistId { get; set; }
        public int? AppointmentId { get; set; }
        public int? RoomId { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public string? RegisteredBy { get; set; }
        public string? TherapyServiceContract { get; set; }
        public int? SessionPackageId { get; set; }
        public string Status { get; set; } = "scheduled";

        /// <summary>Who bears the discount; defaults to "both".</summary>
        public string DiscountBearer { get; set; } = "both";

        /// <summary>Display label for DiscountBearer.</summary>
        [NotMapped]
        [JsonIgnore]
        public string DiscountBearerDisplay =>
            DiscountIncidence.Label(DiscountBearer);

        /// <summary>
        /// Callers set this flag in memory; it is neither stored nor serialized, so it starts false
        /// on every newly constructed instance.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool IsUnpaid { get; set; }

        /// <summary>
        /// Position within the package, read by PackageBadge; it can be null even when
        /// SessionPackageId is set.
        /// </summary>
        public int? PackageSeq { get; set; }

        // Session Date and Time
        public DateTime SessionDate { get; set; }

        public int SessionNumber { get; set; }

        // Duration and Session Details
        public int DurationMinutes { get; set; }
        public string? SessionType { get; set; }
        public string? MainTopics { get; set; }
        public string? Notes { get; set; }

        /// <summary>Private therapist notes.</summary>
        public string? PrivateNotes { get; set; } // internal only
        public string? Homework { get; set; }
        public string? NextSessionGoals { get; set; }
        /// <summary>Overall/mood rating selected by the therapist.</summary>
        public string? MoodRating { get; set; }
        public string? CancellationReason { get; set; }
        // Financial
        public decimal Fee { get; set; }
        /// <summary>
        /// Null means the session stays editable without limit; see CanEdit.
        /// </summary>
        public DateTime? CanEditUntil { get; set; }

        // Service/event session fields (null for normal clinical sessions)
        public int? ServiceId { get; set; }
        public int? OperatorUserId { get; set; }
        /// <summary>Fee before any discount.</summary>
        public decimal? BaseFee { get; set; }
        /// <summary>
        /// The amount and percent discounts are stored side by side, and this class does not derive
        /// one from the other.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? DiscountReasonCode { get; set; }
        public string? DiscountReasonText { get; set; }

        // Actual clock times + overtime
        public DateTime? ActualStartTime { get; set; }
        public DateTime? ActualEndTime { get; set; }
        /// <summary>
        /// The actual-duration and overtime values are stored as given; nothing in this class
        /// computes them from ActualStartTime and ActualEndTime.
        /// </summary>
        public int? ActualDurationMinutes { get; set; }
        public int? OvertimeMinutes { get; set; }
        public decimal? OvertimeCharge { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // Navigation Properties
        public Client? Client { get; set; }
        public Therapist? Therapist { get; set; }
        public SessionNote? SessionNote { get; set; }
        /// <summary>Sum of this session's active extra charges. Only counted
        /// for completed, non-deleted sessions.</summary>
        public decimal ExtraTotal => IsDeleted || Status != "completed"
            ? 0m
            : ExtraCharges.Where(e => !e.IsDeleted && e.SessionId == Id).Sum(e => e.Amount);
        public SessionPackage? SessionPackage { get; set; }
        public ClinicalService? Service { get; set; }
        public User? OperatorUser { get; set; }

        /// <summary>
        /// A session counts as a service session only by having a ServiceId.
        /// </summary>
        public bool IsServiceSession => ServiceId.HasValue;

        /// <summary>
        /// Editable when no deadline is set or the deadline is still after ClinicClock.Now; once
        /// the deadline moment is reached, the session is locked.
        /// </summary>
        public bool CanEdit => CanEditUntil == null || CanEditUntil > ClinicClock.Now;

        /// <summary>Single-source cost used for display surfaces.</summary>
        public decimal FinalCost => this.EffectiveCost();

        /// <summary>
        /// Needs the SessionNote navigation loaded; an unloaded note and a draft note both give
        /// false.
        /// </summary>
        public bool HasSessionNote => SessionNote is not null && !SessionNote.IsDraft;

        /// <summary>
        /// Status strings other than the four listed fall through and are shown raw.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "scheduled" => "برنامه‌ریزی شده",
            "completed" => "تکمیل شده",
            "cancelled" => "لغو شده",
            "no_show" => "عدم حضور",
            _ => Status
        };

        public string? ClientName => Client?.FullName;

        public DateTime DateTime => SessionDate; // Alias for SessionDate

        /// <summary>
        /// A null value and zero both count as no overtime, and OvertimeDisplay is then empty.
        /// </summary>
        public bool HasOvertime => OvertimeMinutes.HasValue && OvertimeMinutes.Value > 0;

        public string OvertimeDisplay => HasOvertime ? $"{OvertimeMinutes} دقیقه اضافه وقت" : string.Empty;

        public bool IsPartOfPackage => SessionPackageId.HasValue;

        public string? PackageDisplay => SessionPackage?.Name;

        /// <summary>Badge text for package sessions, null otherwise.</summary>
        public string? PackageBadge
        {
            get
            {
                // Worked cases: with no package id the badge is null. With a package id but no
                // PackageSeq or no loaded package, it is the generic package label. With seq 3 of
                // a 10-session package, it is the label with both numbers in Persian digits.
                if (!SessionPackageId.HasValue) return null;
                if (!PackageSeq.HasValue || SessionPackage is null) return "پکیج";
                return $"پکیج {TomanText.ToPersianDigits(PackageSeq.Value.ToString())} از {TomanText.ToPersianDigits(SessionPackage.TotalSessions.ToString())}";
            }
        }

        // Navigation for line items
        [JsonIgnore]
        public List<SessionExtraCharge> ExtraCharges { get; set; } = new();

        // ISyncable implementation
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
    }
}
