/*
 * Describes a public landing page for a workshop or a clinical service, holding its display text,
 * pricing, capacity and deadline, theme and call-to-action text, and a registration SMS flag. It
 * also carries the sync fields and navigations to the linked Workshop or ClinicalService, and it
 * has no behavior of its own.
 */
using System;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// A public landing page for a workshop or a clinical service.
    /// </summary>
    public class ServiceLanding : ISyncable
    {
        public int Id { get; set; }

        public int ClinicId { get; set; }

        /// <summary>
        /// Both target ids are nullable, and nothing in this class ties either one to ServiceType,
        /// so callers must keep the id and the type consistent.
        /// </summary>
        public int? WorkshopId { get; set; }
        public int? ServiceId { get; set; }
        public string ServiceType { get; set; } = "workshop";
        public int? TherapistId { get; set; }

        public string Title { get; set; } = string.Empty;
        public string? Subtitle { get; set; }
        public string? Description { get; set; }
        public string? InstructorName { get; set; }
        public string? InstructorBio { get; set; }

        public string? CoverImageUrl { get; set; }

        public decimal BasePrice { get; set; }
        /// <summary>
        /// DiscountedPrice is stored separately from the HasDiscount flag and may be null.
        /// </summary>
        public bool HasDiscount { get; set; }
        public decimal? DiscountedPrice { get; set; }

        public bool ShowPrice { get; set; } = true;

        public int? CapacityLimit { get; set; }
        public DateTime? RegistrationDeadline { get; set; }

        public string ThemeId { get; set; } = "template_01_editorial";

        public string CtaText { get; set; } = "پیش‌ثبت‌نام";

        public bool SendRegistrationSms { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public bool IsArchived { get; set; }

        /// <summary>
        /// Both timestamps are read from ClinicClock when the object is constructed, so they keep
        /// that moment unless a loader or caller overwrites them.
        /// </summary>
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        // ISyncable
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        public Workshop? Workshop { get; set; }
        public ClinicalService? Service { get; set; }
    }
}
