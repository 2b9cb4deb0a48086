/*
 * Describes one file attached to a letter, linked by LetterId and the Letter navigation, with the
 * same sync fields as Letter and a helper that formats FileSize for display.
 */
using ClinicManager.Core.Sync;
using System;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// مدل پیوست نامه
    /// </summary>
    public class LetterAttachment : ISyncable
    {
        public int Id { get; set; }
        public int LetterId { get; set; }

        // === اطلاعات فایل ===
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// FilePath is held here but LetterAttachmentDto omits it while carrying the other file
        /// fields.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string ContentType { get; set; }
        public string Description { get; set; }

        // === تاریخ ===
        public DateTime CreatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;

        // === سینک ===
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // === Navigation Properties ===
        public Letter Letter { get; set; }

        // === Helper Properties ===
        
        /// <summary>حجم فایل به صورت خوانا</summary>
        public string FileSizeDisplay
        {
            get
            {
                // Uses 1024-based steps: below 1024 shows whole bytes, below 1,048,576 shows KB
                // with one decimal, anything larger MB; for example 1536 gives "1.5 KB" and
                // 5,242,880 gives "5.0 MB".
                if (FileSize < 1024) return $"{FileSize} بایت";
                if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
                return $"{FileSize / (1024.0 * 1024.0):F1} MB";
            }
        }
    }
}
