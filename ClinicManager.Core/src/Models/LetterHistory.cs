/*
 * Records one entry in a letter's change log: the letter, an action string, who acted, free text,
 * and optional old and new statuses, plus the shared sync fields.
 */
using ClinicManager.Core.Sync;
using System;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// تاریخچه تغییرات نامه
    /// </summary>
    public class LetterHistory : ISyncable
    {
        public int Id { get; set; }
        public int LetterId { get; set; }

        // === عملیات ===
        /// <summary>عملیات: created/updated/status_changed/approved/sent/delivered/rejected</summary>
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// UserName is a stored copy beside the nullable UserId, so an entry keeps a name even with
        /// no user id.
        /// </summary>
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }

        // === تغییرات وضعیت ===
        public LetterStatus? OldStatus { get; set; }
        /// <summary>
        /// Both are nullable; entries that are not status changes can leave them null.
        /// </summary>
        public LetterStatus? NewStatus { get; set; }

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
        public User User { get; set; }
    }
}
