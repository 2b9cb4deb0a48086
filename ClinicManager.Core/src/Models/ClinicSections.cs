using System.Text.Json;

namespace ClinicManager.Core.Models;

/// <summary>
/// The modules a clinic can be granted. Pure logic with no EF types so it is
/// testable without touching the database.
///
/// Stored as a JSON array of section keys.
/// </summary>
public static partial class ClinicSections
{
    /// <summary>Every section a clinic can be granted, with the Persian label
    /// shown to the system administrator when assembling a custom roster.</summary>
    public static IReadOnlyList<(string Key, string Label)> Catalog { get; } = new[]
    {
        ("clients", "مراجعین"),
        ("files", "پرونده\u200Cها"),
        ("sessions", "جلسات"),
        ("packages", "پکیج جلسات"),
        ("workshops", "کارگاه\u200Cها"),
        ("services", "خدمات کلینیک"),
        ("campaigns", "کمپین\u200Cها"),
        ("therapists", "درمانگران"),
        ("staff", "کارکنان"),
        ("rooms", "اتاق\u200Cها"),
        ("financial", "مالی"),
        ("debtors", "بدهکاران"),
        ("reports", "گزارشات"),
        ("sms", "پنل پیامکی"),
        ("letters", "نامه\u200Cنگاری"),
        ("inbox", "نامه\u200Cهای داخلی"),
        ("surveys", "نظرسنجی"),
        ("psych_tests", "آزمون\u200Cهای روان\u200Cشناسی"),
        ("notifications", "اعلان\u200Cها"),
        ("audit", "گزارش فعالیت\u200Cها"),
        ("info", "اطلاعات کلینیک"),
        ("commitment", "محرمانگی"),
        ("support", "تمدید پشتیبانی"),
        ("app", "دریافت اپلیکیشن"),
        ("settings", "تنظیمات")
    };

    /// <summary>
    /// Keys is an ordinal set of the catalog keys, so lookups are case-sensitive.
    /// </summary>
    public static IReadOnlyCollection<string> Keys { get; } =
        Catalog.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Several sections map to one menu ("letters" and "inbox" both give "Letters"), and sections
    /// such as "sms", "info" or "app" have no menu and add nothing.
    /// </summary>
    private static readonly Dictionary<string, string> SectionToMenu = new(StringComparer.Ordinal)
    {
        ["clients"] = "Clients",
        ["files"] = "ClinicalFiles",
        ["sessions"] = "Sessions",
        ["packages"] = "Payments",
        ["workshops"] = "Workshops",
        ["services"] = "Services",
        ["campaigns"] = "Campaigns",
        ["therapists"] = "Therapists",
        ["staff"] = "Personnel",
        ["rooms"] = "Rooms",
        ["financial"] = "Financial",
        ["debtors"] = "Debtors",
        ["reports"] = "Reports",
        ["letters"] = "Letters",
        ["inbox"] = "Letters",
        ["surveys"] = "Surveys",
        ["psych_tests"] = "PsychTests",
        ["notifications"] = "Notifications",
        ["settings"] = "Settings"
    };

    public static string Label(string key)
    {
        // A key missing from the catalog yields a default tuple whose Label is null, so the key
        // itself is returned.
        return Catalog.FirstOrDefault(x => x.Key == key).Label ?? key;
    }

    /// <summary>
    /// MyAccount is always among the allowed menus; Dashboard is put first
    /// only when the sessions section is granted.
    /// </summary>
    public static string[] MenusFor(IEnumerable<string> sections)
    {
        // MyAccount is always present; duplicates are skipped, so the result holds each menu once.
        var menus = new List<string> { "MyAccount" };
        var set = Normalize(sections);
        if (set.Contains("sessions"))
        {
            // Dashboard is inserted at index 0, ahead of MyAccount, only when sessions is granted.
            menus.Insert(0, "Dashboard");
        }

        foreach (var section in set)
        {
            if (SectionToMenu.TryGetValue(section, out var menu) && !menus.Contains(menu))
            {
                menus.Add(menu);
            }
        }

        return menus.ToArray();
    }

    public static List<string> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<string>();
        }

        try
        {
            var trimmed = json.Trim();
            // Anything not starting with "[" is read as a comma list, e.g. "clients,sessions".
            if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                // Tolerate comma-separated input from hand-edits.
                return Normalize(trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries));
            }

            var parsed = JsonSerializer.Deserialize<List<string>>(trimmed);
            return Normalize(parsed);
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    public static string Serialize(IEnumerable<string> sections)
    {
        // The output goes through Normalize, so it is in the same form that Parse returns.
        return JsonSerializer.Serialize(Normalize(sections));
    }
}
