/*
 * Models an SMS campaign tied to one landing page, sent either with a single text or as an A/B
 * test between two texts, and moving through the phase strings listed on Phase. Counters record
 * targets, sends, views, clicks and registrations. The not-mapped properties turn the phase into a
 * Persian label and badge colors and build the public link. That link stays empty until the record
 * has real ids and a Synced status.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// A/B SMS test + broadcast for a ServiceLanding.
    /// </summary>
    public class ServiceLandingCampaign : ISyncable
    {
        public int Id { get; set; }

        public int ClinicId { get; set; }
        public int LandingId { get; set; }

        /// <summary>Single SMS template when false; A/B when true (SmsTextA/SmsTextB).</summary>
        public bool IsAbTest { get; set; }

        public string Title { get; set; } = string.Empty;
        public string SmsTextA { get; set; } = string.Empty;
        public string? SmsTextB { get; set; }

        /// <summary>draft | ab_testing | ab_evaluated | full_launch | completed | cancelled.</summary>
        public string Phase { get; set; } = "draft";

        public string? WinningVariant { get; set; }

        public int TargetCount { get; set; }
        public int SentCount { get; set; }
        public int ClickCount { get; set; }
        public int RegistrationCount { get; set; }
        public int ViewCount { get; set; }

        /// <summary>
        /// The A/B round and the full send each have their own scheduled time, and either may be
        /// null.
        /// </summary>
        public DateTime? AbScheduledAt { get; set; }
        public DateTime? FullScheduledAt { get; set; }

        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        // ISyncable
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        public Clinic? Clinic { get; set; }
        public ServiceLanding? Landing { get; set; }

        /// <summary>
        /// A link needs a positive Id, a positive ClinicId and Synced status. For example, an
        /// unsaved campaign with Id 0, or a saved one still Pending, has no link.
        /// </summary>
        [NotMapped]
        public bool HasPublicLink => Id > 0 && ClinicId > 0 && SyncStatus == SyncStatus.Synced;

        /// <summary>Public share URL; empty until the campaign is synced.</summary>
        [NotMapped]
        public string PublicUrl => HasPublicLink
            ? $"https://c.clinic-links.example/{ClinicId}/{Id}"
            : string.Empty;

        /// <summary>
        /// A phase string outside the listed six is shown as its raw value instead of a label.
        /// </summary>
        [NotMapped]
        public string PhaseDisplay => Phase switch
        {
            "draft" => "پیش‌نویس",
            "ab_testing" => "در حال تست A/B",
            "ab_evaluated" => "ارزیابی تست A/B",
            "full_launch" => "ارسال عمومی فعال",
            "completed" => "پایان‌یافته",
            "cancelled" => "متوقف‌شده",
            _ => Phase
        };

        /// <summary>
        /// For unknown phases the badge colors fall back to default values, so an unexpected Phase
        /// still renders a badge.
        /// </summary>
        [NotMapped]
        public string PhaseBadgeBackground => Phase switch
        {
            "draft" => "#F1F5F9",
            "ab_testing" => "#FEF3C7",
            "ab_evaluated" => "#E0E7FF",
            "full_launch" => "#DCFCE7",
            "completed" => "#E2E8F0",
            "cancelled" => "#FEE2E2",
            _ => "#F1F5F9"
        };

        [NotMapped]
        public string PhaseBadgeForeground => Phase switch
        {
            "draft" => "#475569",
            "ab_testing" => "#B45309",
            "ab_evaluated" => "#4338CA",
            "full_launch" => "#15803D",
            "completed" => "#64748B",
            "cancelled" => "#B91C1C",
            _ => "#334155"
        };

        /// <summary>
        /// Builds a one-line Persian summary from ViewCount, ClickCount and RegistrationCount, and
        /// leaves out TargetCount and SentCount.
        /// </summary>
        [NotMapped]
        public string PerformanceSummary =>
            $"بازدید: {ViewCount} | کلیک: {ClickCount} | درخواست‌ها: {RegistrationCount}";

        /// <summary>
        /// Only the two sending phases count as running. Draft, evaluated, completed, cancelled and
        /// unknown phases all return false.
        /// </summary>
        [NotMapped]
        public bool IsRunning => Phase is "ab_testing" or "full_launch";
    }
}
