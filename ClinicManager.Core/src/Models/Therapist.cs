/*
 * Therapist profile, synced like the other models, holding personal and professional details, fee
 * defaults, optional login credentials and links to commissions, availability, sessions,
 * appointments and documents. Read-only properties build display values from these fields. Login
 * access needs the CanLogin flag, a username and a password hash together.
 */
using ClinicManager.Core.Enums;
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;

using System;
using System.Collections.Generic;

namespace ClinicManager.Core.Models
{
    public class Therapist : ISyncable
    {
        public int Id { get; set; }

        // اطلاعات شخصی
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;

        public string? Email { get; set; }
        public string Mobile { get; set; } = string.Empty;

        public string? NationalId { get; set; }

        // تخصص و مشخصات حرفه‌ای
        public string? Specialty { get; set; } // گفتاردرمانی، کاردرمانی، شناخت‌درمانی و...

        /// <summary>خدمات درمانی (JSON)</summary>
        public string? TherapyServicesJson { get; set; }

        public string? LicenseNumber { get; set; }

        public string? Education { get; set; }

        public string? Bio { get; set; }

        // تعرفه
        public decimal DefaultSessionFee { get; set; } = 0;

        /// <summary>
        /// New therapists default to a zero session fee and 45-minute sessions.
        /// </summary>
        public int DefaultSessionDurationMinutes { get; set; } = 45;

        // وضعیت
        public bool IsActive { get; set; } = true;

        // تنظیمات نمایش در اپلیکیشن
        public string? Color { get; set; }

        public int DisplayOrder { get; set; } = 0;

        /// <summary>
        /// Unlike the sync fields, CreatedAt and UpdatedAt have no initializer, so they hold
        /// DateTime.MinValue until set.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public string? ProfileImagePath { get; set; }

        public decimal? ClientRatingAverage { get; set; }
        /// <summary>
        /// ClientRatingCount defaults to 0 while ClientRatingAverage is nullable, so a therapist
        /// with no ratings can have no average.
        /// </summary>
        public int ClientRatingCount { get; set; }

        #region Authentication & Login

        /// <summary>نام کاربری ورود به سیستم</summary>
        public string? Username { get; set; }

        /// <summary>هش رمز عبور</summary>
        public string? PasswordHash { get; set; }

        /// <summary>آیا دسترسی ورود دارد؟</summary>
        public bool CanLogin { get; set; } = true;

        /// <summary>تاریخ آخرین ورود</summary>
        public DateTime? LastLoginAt { get; set; }

        #endregion

        #region User Integration

        /// <summary>شناسه کاربر مرتبط (اختیاری)</summary>
        public int? UserId { get; set; }

        #endregion

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // Navigation Properties
        public ICollection<TherapistCommission>? Commissions { get; set; }
        public ICollection<TherapistAvailability>? Availabilities { get; set; }
        public ICollection<Session>? Sessions { get; set; }
        public ICollection<Appointment>? Appointments { get; set; }
        public ICollection<TherapistDocument>? Documents { get; set; }

        // Calculated Properties
        public string FullName => $"{FirstName} {LastName}".Trim();

        /// <summary>
        /// Takes the first UTF-16 character of FirstName, falling back to "د" when FirstName is
        /// null or empty. FullName above is trimmed, so a missing last name leaves no trailing
        /// space.
        /// </summary>
        public string Initial => !string.IsNullOrEmpty(FirstName)
            ? FirstName.Substring(0, 1)
            : "د";

        /// <summary>
        /// Passes Specialty, which may be null, to ClinicOptions for its label.
        /// </summary>
        public string SpecialtyDisplay => ClinicOptions.TherapistSpecialtyDisplay(Specialty);

        public string StatusDisplay => IsActive ? "فعال" : "غیرفعال";

        /// <summary>
        /// All three conditions must hold: CanLogin defaults to true, but without a Username or
        /// PasswordHash there is still no login access.
        /// </summary>
        public bool HasLoginAccess => CanLogin && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(PasswordHash);
    }
}
