using System.Text.Json.Serialization;

namespace ClinicManager.Core.Sync;

/// <summary>
/// DTO for a pending held appointment at GET /api/sync/held-appointments,
/// carrying its scheduling fields.
/// </summary>
public class DesktopHeldAppointmentDto
{
    /// <summary>
    /// Date and times arrive as raw strings and are parsed by the caller; null means the server
    /// left the field out.
    /// </summary>
    [JsonPropertyName("appointment_date")]
    public string? AppointmentDate { get; set; }

    [JsonPropertyName("start_time")]
    public string? StartTime { get; set; }

    [JsonPropertyName("end_time")]
    public string? EndTime { get; set; }

    /// <summary>
    /// Null means no room is assigned or the field was absent; the same holds for TherapistId.
    /// </summary>
    [JsonPropertyName("room_id")]
    public int? RoomId { get; set; }

    [JsonPropertyName("therapist_id")]
    public int? TherapistId { get; set; }
}

/// <summary>
/// Request body for applying a resolution to a held appointment. Carries
/// the user's chosen Auto-Fix values.
/// </summary>
public class DesktopHeldApplyRequest
{
    /// <summary>
    /// Fields left null are still written as JSON null, because no WhenWritingNull ignore is set
    /// here.
    /// </summary>
    [JsonPropertyName("appointment_date")]
    public string? AppointmentDate { get; set; }

    [JsonPropertyName("start_time")]
    public string? StartTime { get; set; }

    [JsonPropertyName("end_time")]
    public string? EndTime { get; set; }

    [JsonPropertyName("room_id")]
    public int? RoomId { get; set; }

    /// <summary>
    /// Free text attached to the resolution; it is optional.
    /// </summary>
    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
