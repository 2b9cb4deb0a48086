/*
 * Describes one uploaded file in a therapist's record, with the same sync fields as the other
 * models. File types are lowercase codes that FileTypeDisplay shows in Persian, and
 * FileSizeDisplay formats the byte count in 1024-based units.
 */
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;

using System;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// مدارک و پرونده درمانگر
    /// </summary>
    public class TherapistDocument : ISyncable
    {
        #region Properties

        public int Id { get; set; }

        public int TherapistId { get; set; }
        public string? FileName { get; set; } = string.Empty;
        public string? FilePath { get; set; } = string.Empty;
        /// <summary>
        /// FileTypeDisplay matches only these lowercase codes. "License" with a capital letter is
        /// shown as stored, and a null FileType gives a null label.
        /// </summary>
        public string? FileType { get; set; } = "other"; // license, certificate, id_card, degree, contract, other
        public string? Description { get; set; }
        public long FileSizeBytes { get; set; }
        public string? FileExtension { get; set; }
        /// <summary>
        /// Only UploadedAt is stamped from ClinicClock.Now; CreatedAt and UpdatedAt stay
        /// DateTime.MinValue until set.
        /// </summary>
        public DateTime UploadedAt { get; set; } = ClinicClock.Now;
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // Navigation Properties
        public virtual Therapist Therapist { get; set; } = null!;

        #endregion

        #region Calculated Properties

        /// <summary>
        /// نوع فایل به فارسی
        /// </summary>
        public string FileTypeDisplay => FileType switch
        {
            "license" => "پروانه نظام",
            "certificate" => "گواهی‌نامه",
            "id_card" => "کارت ملی",
            "degree" => "مدرک تحصیلی",
            "contract" => "قرارداد",
            "other" => "سایر",
            _ => FileType
        };

        /// <summary>
        /// حجم فایل به فارسی
        /// </summary>
        public string FileSizeDisplay
        {
            get
            {
                // Example: 2048 bytes gives "2.0 KB" and 5242880 gives "5.0 MB". Sizes below 1024,
                // including negative ones, print as bytes.
                if (FileSizeBytes < 1024)
                    return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024)
                    return $"{FileSizeBytes / 1024.0:F1} KB";
                return $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
            }
        }

        #endregion
    }
}
