namespace ClinicManager.Core.Models;

/// <summary>
/// Kind of feedback a user can send from the mobile help screen. Long key
/// is the Persian label shown to users; the short wire key lasts forever
/// because the server only ever sees short keys.
/// </summary>
public static class FeedbackCategories
{
    /// <summary>
    /// The array order is the display order; each enum value must appear once, or ToWire and Label
    /// throw.
    /// </summary>
    private static readonly (FeedbackCategory Enum, string Key, string Label)[] Map =
    {
        (FeedbackCategory.Bug,        "bug",        "مشکل یا خرابی"),
        (FeedbackCategory.Suggestion, "suggestion", "پیشنهاد"),
        (FeedbackCategory.Complaint,  "complaint",  "انتقاد"),
        (FeedbackCategory.Praise,     "praise",     "تشکر"),
        (FeedbackCategory.Question,   "question",   "پرسش"),
        (FeedbackCategory.Other,      "other",      "سایر"),
    };

    /// <summary>Every category, in display order.</summary>
    public static IReadOnlyList<FeedbackCategory> All { get; } =
        Map.Select(m => m.Enum).ToArray();

    /// <summary>The wire key of every category, in display order.</summary>
    public static IReadOnlyList<string> AllWireKeys { get; } =
        Map.Select(m => m.Key).ToArray();

    public static string ToWire(FeedbackCategory category) =>
        Map.First(m => m.Enum == category).Key;

    public static string Label(FeedbackCategory category) =>
        Map.First(m => m.Enum == category).Label;

    public static FeedbackCategory FromWire(string? wire)
    {
        // Null, blank and unknown keys all become Other; matching ignores case and surrounding
        // spaces.
        var normalized = (wire ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var (en, key, _) in Map)
        {
            if (key == normalized)
            {
                return en;
            }
        }
        return FeedbackCategory.Other;
    }
}
