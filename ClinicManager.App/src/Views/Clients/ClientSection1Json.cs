using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// The two lists of section 1 of the clinical file (<c>Client.FamilyMembers</c>,
/// <c>Client.IllnessRecords</c>) as the JSON text the client row stores. Written by
/// <see cref="ClientSection1Dialog"/>, read by the record report.
/// </summary>
public static class ClientSection1Json
{
    /// <summary>One member of the client's family.</summary>
    public sealed class FamilyMember
    {
        [JsonPropertyName("relationship")] public string? Relationship { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("age")] public int? Age { get; set; }
        [JsonPropertyName("education")] public string? Education { get; set; }
        [JsonPropertyName("job")] public string? Job { get; set; }
    }

    /// <summary>One past illness: type, when it began, and mild | moderate | severe.</summary>
    public sealed class IllnessRecord
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("onset")] public string? Onset { get; set; }
        [JsonPropertyName("severity")] public string? Severity { get; set; }
    }

    /// <summary>Empty or unreadable text reads as no members.</summary>
    public static List<FamilyMember> ReadFamily(string? json) => Read<FamilyMember>(json);

    /// <summary>Empty or unreadable text reads as no illnesses.</summary>
    public static List<IllnessRecord> ReadIllness(string? json) => Read<IllnessRecord>(json);

    /// <summary>An empty list is stored as null.</summary>
    public static string? Write<T>(IReadOnlyCollection<T> items)
        => items.Count == 0 ? null : JsonSerializer.Serialize(items);

    private static List<T> Read<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<List<T>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
