using System.Text.Json.Serialization;

namespace ClinicManager.Core.Sync;

/// <summary>
/// A change the server held for review, as GET /api/sync/held lists it and as the apply and
/// discard calls return it. EntityLocalId arrives as a string and is parsed by the caller; Explain
/// is shown only when GuideVersion is 1 or higher.
/// </summary>
public class DesktopHeldChangeDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("entity_type")]
    public string EntityType { get; set; } = string.Empty;

    [JsonPropertyName("entity_local_id")]
    public string? EntityLocalId { get; set; }

    [JsonPropertyName("server_id")]
    public int? ServerId { get; set; }

    [JsonPropertyName("operation")]
    public string Operation { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "held";

    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("explain")]
    public string? Explain { get; set; }

    [JsonPropertyName("guide_version")]
    public int GuideVersion { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("can_apply")]
    public bool CanApply { get; set; }

    [JsonPropertyName("can_reschedule")]
    public bool CanReschedule { get; set; }

    [JsonPropertyName("can_discard")]
    public bool CanDiscard { get; set; }

    [JsonPropertyName("appointment")]
    public DesktopHeldAppointmentDto? Appointment { get; set; }
}
