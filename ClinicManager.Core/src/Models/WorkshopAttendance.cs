/*
 * Records one participant's attendance at one workshop session, linking WorkshopSessionId to
 * ParticipantId, and carries the same sync bookkeeping fields as the other workshop models.
 * AttendanceStatus has no initializer, so a new row takes the enum's default value.
 * AttendanceStatusDisplay maps the four listed states to Persian labels and shows the enum name
 * for any other value.
 */
using System;
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    public class WorkshopAttendance : ISyncable
    {
        public int Id { get; set; }
        public int WorkshopSessionId { get; set; }
        public int ParticipantId { get; set; }
        public WorkshopAttendanceStatus AttendanceStatus { get; set; }
        /// <summary>
        /// Check-in and check-out times are optional, and nothing here ties them to
        /// AttendanceStatus.
        /// </summary>
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string? Notes { get; set; }

        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
        public DateTime? LastSyncedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; } = false;

        public WorkshopSession? Session { get; set; }
        public WorkshopParticipant? Participant { get; set; }

        public string AttendanceStatusDisplay => AttendanceStatus switch
        {
            WorkshopAttendanceStatus.Present => "حاضر",
            WorkshopAttendanceStatus.Absent => "غایب",
            WorkshopAttendanceStatus.Excused => "موجه",
            WorkshopAttendanceStatus.Late => "تاخیر",
            _ => AttendanceStatus.ToString()
        };
    }
}
