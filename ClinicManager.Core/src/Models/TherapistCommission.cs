using System;
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>سهم کلینیک از هزینه جلسات درمانگر</summary>
    public class TherapistCommission : ISyncable
    {
        /// <summary>
        /// Commission split valid from EffectiveFrom to EffectiveTo inclusive; a null EffectiveTo
        /// means open-ended.
        /// </summary>
        public int Id { get; set; }
        public int TherapistId { get; set; }
        /// <summary>Clinic share of the appointment price (0..100).</summary>
        public decimal ClinicSharePercent { get; set; } = 30;

        /// <summary>Optional clinic share for appointments the therapist booked
        /// personally. NULL = not set.</summary>
        public decimal? SelfBookedClinicSharePercent { get; set; }

        public DateTime EffectiveFrom { get; set; }
        
        public DateTime? EffectiveTo { get; set; }
        
        public string? Notes { get; set; }
        
        public int CreatedById { get; set; }
        
        public DateTime CreatedAt { get; set; }
        
        public DateTime UpdatedAt { get; set; }

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>The therapist's share: 100 minus the clinic share. Read-only.</summary>
        public decimal TherapistSharePercent => 100 - ClinicSharePercent;

        // Navigation
        public Therapist Therapist { get; set; } = null!;

        /// <summary>True when active now (within its effective window)</summary>
        public bool IsActive => EffectiveFrom <= ClinicClock.Now
                                && (EffectiveTo == null || ClinicClock.Now <= EffectiveTo);
    }
}
