namespace ClinicManager.Core.Interfaces;

/// <summary>
/// One slot of a room's day; the appointment fields are null when the slot is free.
/// </summary>
public class RoomScheduleSlot
{
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsOccupied { get; set; }
    public int? AppointmentId { get; set; }
    public string? ClientName { get; set; }
    public string? TherapistName { get; set; }
}
