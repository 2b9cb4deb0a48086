namespace ClinicManager.Core.Models;

public static partial class ClinicSections
{
    /// <summary>
    /// The stored form of a section list: trimmed, lower-case catalog keys, each once, in catalog
    /// order. Unknown keys and blanks are dropped; null gives an empty list.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string?>? sections)
    {
        var wanted = (sections ?? Enumerable.Empty<string?>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        return Catalog.Select(x => x.Key).Where(wanted.Contains).ToList();
    }
}
