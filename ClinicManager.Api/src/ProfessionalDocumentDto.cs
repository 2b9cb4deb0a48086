/*
 * Shapes one uploaded evidence-file entry received as JSON, with snake_case wire names and type
 * and size given as preformatted display strings rather than raw values.
 */
using System.Text.Json.Serialization;
namespace ClinicManager.Api;

/// <summary>The specialist's evidence file (assessor_eval evaluation document) — area 20.</summary>
public sealed class ProfessionalDocumentDto
{
    public int Id { get; set; }
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = "";
    [JsonPropertyName("file_type_display")]
    public string TypeDisplay { get; set; } = "";
    [JsonPropertyName("file_size_display")]
    public string SizeDisplay { get; set; } = "";
    [JsonPropertyName("uploaded_at")]
    public DateTime UploadedAt { get; set; }
}
