namespace ClinicManager.Core.Models;

/// <summary>
/// A ready-made, editable certificate-text template (<see cref="Template"/> supports
/// the <c>{NAME}</c> / <c>{WORKSHOP}</c> / <c>{HOURS}</c> / <c>{DATE}</c> / <c>{CLINIC}</c>
/// placeholders). Language-aware: each preset declares its <see cref="Language"/>, and the
/// workshop dialog offers the presets matching the chosen certificate language (fa→Persian,
/// en→English) with a "free text" entry that simply skips the preset list. Kept in Core so the
/// list is unit-testable.
/// </summary>
public sealed record CertificateTextPreset(string Id, string DisplayName, string Template,
    string Language = "fa");

public static class CertificateTextPresets
{
    /// <summary>
    /// Stable id of the first Persian preset; it is the only preset id exposed as a constant, so
    /// callers that need a fallback preset can refer to it without repeating the literal.
    /// </summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Order here is the order the presets are listed in. Persian presets omit the language
    /// argument and rely on the "fa" default, while English ones pass "en" explicitly. Only
    /// "formal_en" uses {CLINIC}.
    /// </summary>
    public static IReadOnlyList<CertificateTextPreset> All { get; } = new[]
    {
        new CertificateTextPreset(DefaultId, "پیش‌فرض (پایان دوره)",
            "بدین‌وسیله گواهی می‌شود که\n\n{NAME}\n\nدر کارگاه «{WORKSHOP}» به مدت {HOURS} ساعت شرکت نموده و آن را با موفقیت به پایان رسانده است."),
        new CertificateTextPreset("participation", "گواهی شرکت",
            "گواهی می‌شود {NAME}\n\nدر کارگاه «{WORKSHOP}» به مدت {HOURS} ساعت حضور فعال داشته است."),
        new CertificateTextPreset("formal", "رسمی (دانشگاهی)",
            "بدین‌وسیله تأیید می‌گردد که جناب آقای/سرکار خانم\n\n{NAME}\n\nدوره آموزشی «{WORKSHOP}» به مدت {HOURS} ساعت را با موفقیت به پایان رسانده است."),
        new CertificateTextPreset("short", "کوتاه",
            "این گواهی به {NAME} بابت شرکت در «{WORKSHOP}» ({HOURS} ساعت) اعطا می‌شود."),
        new CertificateTextPreset("default_en", "English — Completion",
            "This is to certify that\n\n{NAME}\n\nhas successfully completed the «{WORKSHOP}» workshop, a {HOURS}-hour programme.", "en"),
        new CertificateTextPreset("participation_en", "English — Participation",
            "This certifies that {NAME}\n\nactively participated in the «{WORKSHOP}» workshop ({HOURS} hours).", "en"),
        new CertificateTextPreset("formal_en", "English — Formal",
            "It is hereby confirmed that\n\n{NAME}\n\nhas completed the training programme «{WORKSHOP}» ({HOURS} hours) at {CLINIC}.", "en"),
    };

    /// <summary>Presets offered for a certificate language. English certificates get only the
    /// English presets, Persian ones only the Persian presets; any other language gets the
    /// whole list.</summary>
    public static IReadOnlyList<CertificateTextPreset> ForLanguage(string? languageId)
        => CertificateLanguages.Normalize(languageId) switch
        {
            "en" => All.Where(p => p.Language == "en").ToList(),
            "fa" => All.Where(p => p.Language == "fa").ToList(),
            _ => All,
        };

    /// <summary>Template for a preset id, or null when none matches (e.g. "free text").</summary>
    public static string? TemplateFor(string presetId)
        => All.FirstOrDefault(p => p.Id == presetId)?.Template;
}
