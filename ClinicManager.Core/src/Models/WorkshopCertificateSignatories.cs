using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Models;

/// <summary>
/// Parses / serializes the <c>Workshop.CertificateSignatoriesJson</c> JSON blob and resolves
/// the effective block for a given workshop (saved JSON → the single facilitator/clinic pair the
/// PDF used to draw by default).
/// </summary>
public static class WorkshopCertificateSignatories
{
    /// <summary>
    /// Camel-case names and skipping null properties on write, so a signatory with no Name is
    /// stored without a "name" key; Parse reads with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static List<CertificateSignatory> Parse(string? json)
    {
        // Null, empty or whitespace JSON means "no saved list", which lets Resolve fall through to
        // the defaults.
        if (string.IsNullOrWhiteSpace(json)) return new List<CertificateSignatory>();
        // Malformed JSON is swallowed and treated as an empty list, so a corrupt blob renders the
        // default signatories instead of throwing.
        try
        {
            // A literal "null" document deserializes to null, which is also turned into an empty
            // list.
            return JsonSerializer.Deserialize<List<CertificateSignatory>>(json, JsonOpts)
                ?? new List<CertificateSignatory>();
        }
        catch { return new List<CertificateSignatory>(); }
    }

    /// <summary>
    /// Entries whose Caption and Name are both blank are dropped before saving; an entry with only
    /// one of them kept is stored. An empty input serializes to "[]", which Parse returns as an
    /// empty list.
    /// </summary>
    public static string? Serialize(IEnumerable<CertificateSignatory> items)
        => JsonSerializer.Serialize(
            items.Where(s => !string.IsNullOrWhiteSpace(s.Caption) || !string.IsNullOrWhiteSpace(s.Name)).ToList(),
            JsonOpts);

    /// <summary>
    /// Effective signatories for a workshop: the workshop's own list when it has one,
    /// otherwise the matching legacy default — the facilitator (when the name resolves) and
    /// the clinic — so existing workshops keep rendering exactly as before.
    /// </summary>
    public static List<CertificateSignatory> Resolve(Workshop workshop, string? clinicName, string? facilitatorName)
    {
        // Any saved entry, even one, replaces both defaults entirely.
        var saved = Parse(workshop.CertificateSignatoriesJson);
        if (saved.Count > 0) return saved;

        // Facilitator first, clinic second; this order is the order the defaults are returned in.
        var defaults = new List<CertificateSignatory>();
        if (!string.IsNullOrWhiteSpace(facilitatorName))
            defaults.Add(new CertificateSignatory { Caption = "مدرس دوره", Name = facilitatorName! });
        // The clinic entry is always added, even when clinicName is null, so its Name can be null
        // here.
        defaults.Add(new CertificateSignatory { Caption = "مهر و امضای کلینیک", Name = clinicName! });
        return defaults;
    }
}
