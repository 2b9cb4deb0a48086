/*
 * Carries a date, an hour, and optional room and therapist ids as settable properties.
 */
using System;

namespace ClinicManager.App.Views.Appointments
{
    public class CellInfo
    {
        public DateTime Date { get; set; }
        public int Hour { get; set; }
        public int? RoomId { get; set; }
        public int? TherapistId { get; set; }
    }
}
