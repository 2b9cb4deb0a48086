using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Services.Sync.Records;

/// <summary>A per-entry acknowledgement read from the server: the held entry's id and an error code.</summary>
/// <remarks>The parse is pure — <see cref="Read"/> maps the JSON to this record with the default serializer options. An empty input or malformed JSON returns <see langword="null"/>.</remarks>
internal sealed record HeldAcknowledgement(
    [property: JsonPropertyName("heldId")]    int? HeldId,
    [property: JsonPropertyName("errorCode")] string? ErrorCode)
{
    /// <summary>Reads an acknowledgement JSON blob into a typed <see cref="HeldAcknowledgement"/>, or <see langword="null"/> when it is empty or not valid JSON.</summary>
    public static HeldAcknowledgement? Read(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // Property names match case-sensitively by default, and absent fields stay null. A
            // JSON "null" literal also yields null here.
            return JsonSerializer.Deserialize<HeldAcknowledgement>(json);
        }
        catch (JsonException)
        {
            // Whitespace-only input passes the emptiness check but throws JsonException, so it
            // ends here as null too.
            return null;
        }
    }
}
