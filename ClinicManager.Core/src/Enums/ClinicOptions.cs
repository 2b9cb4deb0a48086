/*
 * Holds fixed value and Persian label lists for form choices, helpers that turn stored codes into
 * labels, a mapping from staff positions to login roles, and UserRoleLabels, which labels login
 * roles. Lookups in ClinicOptions match codes exactly and case-sensitively, mostly without
 * trimming, while UserRoleLabels trims and ignores case. Blank input gives different results per
 * helper: "-" for education and staff roles, "—" for workshop mode and audience, and "عمومی" for
 * workshop type and empty specialty. DefaultTherapistClinicSharePercent is read from configuration
 * on every access.
 */
using ClinicManager.Core.Configuration;

namespace ClinicManager.Core.Enums;

/// <summary>
/// گزینه انتخاب فرم.
/// </summary>
public sealed record ClinicOption(string Value, string Display);

/// <summary>
/// گزینه‌های ثابت فرم‌ها.
/// </summary>
public static class ClinicOptions
{
    /// <summary>
    /// مقدار &quot;سایر&quot;.
    /// </summary>
    public const string OtherValue = "other";

    /// <summary>
    /// مقدار دلخواه سمت سازمانی عضو تیم؛ نقش ورود آن
    /// (<see cref="ToLoginAccessRole"/>) &quot;Custom&quot; است.
    /// </summary>
    public const string CustomValue = "custom";

    /// <summary>
    /// رمز ورود پیش‌فرض هر کاربر تازه.
    /// </summary>
    public const string DefaultLoginPassword = "123456789";

    /// <summary>
    /// رمز ورود پیش‌فرض قدیمی.
    /// </summary>
    public const string LegacyDefaultLoginPassword = "123456";

    /// <summary>
    /// سهم پیش‌فرض مرکز از هر درآمد درمانگر - همان
    /// <c>ClinicSettings.DefaultCommissionPercent</c>.
    /// </summary>
    public static decimal DefaultTherapistClinicSharePercent =>
        AppSettings.DefaultCommissionPercent;

    /// <summary>
    /// تحصیلات به شکل خوانا.
    /// </summary>
    public static string EducationDisplay(string? value)
    {
        // Null, empty and whitespace-only values all return a hyphen before any lookup, so the
        // Trim calls below never see null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }
        // The trimmed text is both the lookup key and the fallback: " bachelor " gives "لیسانس",
        // while an unlisted code such as "phd" comes back as "phd".
        return DisplayOf(EducationLevels, value!.Trim(), value!.Trim());
    }

    /// <summary>«عمومی / تخصصی» - ترجمهٔ مقدار فنی نوع کارگاه.</summary>
    public static string WorkshopTypeDisplay(string? value)
    {
        // No trimming or case folding happens here, and null or any unlisted value falls back to
        // "عمومی"; for example "specialized " with a trailing space shows as general, not
        // specialized.
        return DisplayOf(WorkshopTypes, value, fallback: "عمومی");
    }

    /// <summary>حضوری / غیرحضوری / نیمه حضوری / ترکیبی.</summary>
    public static string WorkshopModeDisplay(string? value)
    {
        // Blank and unlisted values both become an em dash, so the caller cannot tell a missing
        // mode from an unknown one; " online" with a leading space counts as unlisted.
        return string.IsNullOrWhiteSpace(value)
            ? "—"
            : DisplayOf(WorkshopModes, value, fallback: "—");
    }

    /// <summary>عموم مردم / متخصصان.</summary>
    public static string WorkshopAudienceDisplay(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }
        var normalized = value.Trim();
        // Both these codes are shown with the professionals label before the table is consulted,
        // since neither is a key in WorkshopAudiences.
        if (normalized == "counselor" || normalized == "therapist")
        {
            return "متخصصان";
        }

        // Unknown audiences show their own trimmed text instead of a dash.
        return DisplayOf(WorkshopAudiences, normalized, fallback: normalized);
    }

    public static string DisplayOf(IReadOnlyList<ClinicOption> options, string? value, string fallback)
    {
        // Returns the label of the first option whose Value equals value exactly, ordinal and
        // case-sensitive; a null value matches no option, because none has a null Value, so it
        // yields fallback.
        return options.FirstOrDefault(o => o.Value == value)?.Display ?? fallback;
    }

    public static string StaffRoleDisplay(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return "-";
        }
        // The four StaffRoles entries win first; the switch below only labels codes outside that
        // list, and an unlisted code such as "Driver" is shown unchanged. The role is not trimmed,
        // so " Secretary" misses both and is returned as is.
        var match = StaffRoles.FirstOrDefault(o => o.Value == role);
        if (match is not null)
        {
            return match.Display;
        }

        return role switch
        {
            "Custodian" => "خدمه",
            "ContentManager" => "مسئول محتوا",
            OtherValue => "سایر",
            _ => role,
        };
    }

    public static string ToLoginAccessRole(string? staffRole)
    {
        // Every arm yields one of the five StaffLoginAccessRoles entries. Matching is exact:
        // "manager" maps to Admin and "other" to Secretary, while lower-case "secretary", null and
        // any unlisted position fall to Custom.
        return staffRole switch
        {
            "TechnicalManager" => "TechnicalManager",
            "InternalManager" => "InternalManager",
            "Secretary" => "Secretary",
            "Admin" => "Admin",
            "manager" => "Admin",
            "Custodian" or "ServiceStaff" or "ContentManager" => "Custom",
            OtherValue => "Secretary",
            "Custom" or CustomValue => "Custom",
            _ => "Custom",
        };
    }

    public static bool IsPresetStaffRole(string? role)
    {
        // True only for the four StaffRoles codes, so "Custodian" counts as non-preset even though
        // StaffRoleDisplay has a label for it.
        return !string.IsNullOrWhiteSpace(role)
               && StaffRoles.Any(o => o.Value == role);
    }

    public static string TherapistSpecialtyDisplay(string? specialty)
    {
        // The arms match English codes, not the Persian values stored from Specialties; a Persian
        // specialty reaches the default arm and is returned unchanged, which is already its label.
        // Null, empty and "general" give "عمومی", but whitespace-only text is returned as is.
        return specialty switch
        {
            "clinical" => "روانشناسی بالینی",
            "counseling" => "مشاوره",
            "child" => "کودک و نوجوان",
            "family" => "خانواده درمانی",
            "couple" => "زوج درمانی",
            "neuropsychology" => "نوروسایکولوژی",
            "psychiatry" => "روان\u200Cپزشکی",
            "general" or "" or null => "عمومی",
            _ => specialty,
        };
    }

    public static bool IsPresetSpecialty(string? specialty)
    {
        // Compares against the Persian values in Specialties exactly, so a trailing space or an
        // English code such as "clinical" is not preset.
        return !string.IsNullOrWhiteSpace(specialty)
               && Specialties.Any(o => o.Value == specialty);
    }

    /// <summary>
    /// Its "other" value equals OtherValue, as do the last entries of ReferralSources and
    /// WorkshopModes.
    /// </summary>
    public static readonly IReadOnlyList<ClinicOption> Genders =
        new[]
        {
            new ClinicOption("male", "مرد"),
            new ClinicOption("female", "زن"),
            new ClinicOption("other", "سایر"),
        };

    /// <summary>
    /// سمت سازمانی عضو تیم.
    /// </summary>
    public static readonly IReadOnlyList<ClinicOption> StaffRoles =
        new[]
        {
            new ClinicOption("TechnicalManager", "مسئول فنی(سوپروایزر)"),
            new ClinicOption("InternalManager", "مدیر داخلی"),
            new ClinicOption("Secretary", "مسئول پذیرش"),
            new ClinicOption("ServiceStaff", "نیروی خدماتی"),
        };

    /// <summary>
    /// تخصص درمانگر. مقدار ذخیره‌شده همان برچسب فارسی است.
    /// </summary>
    public static readonly IReadOnlyList<ClinicOption> Specialties =
        new[]
        {
            new ClinicOption("روانشناس و مشاور", "روانشناس و مشاور"),
            new ClinicOption("روانپزشک", "روانپزشک"),
            new ClinicOption("مددکار", "مددکار"),
            new ClinicOption("گفتار درمانگر", "گفتار درمانگر"),
            new ClinicOption("کاردرمانگر", "کاردرمانگر"),
        };

    /// <summary>«نحوه آشنایی».</summary>
    public static readonly IReadOnlyList<ClinicOption> ReferralSources =
        new[]
        {
            new ClinicOption("friend", "معرفی دوستان"),
            new ClinicOption("instagram", "اینستاگرام"),
            new ClinicOption("google", "گوگل"),
            new ClinicOption("doctor", "پزشک معرف"),
            new ClinicOption("referred_by_client", "سایر مراجعان"),
            new ClinicOption("other", "سایر"),
        };

    /// <summary>
    /// دسته‌های هزینه‌های ثابت ماهیانه.
    /// </summary>
    public static readonly IReadOnlyList<ClinicOption> ExpenseCategories =
        new[]
        {
            new ClinicOption("rent", "اجاره"),
            new ClinicOption("utilities", "قبوض (آب/برق/گاز/اینترنت)"),
            new ClinicOption("repair", "تعمیر و نگهداری"),
            new ClinicOption("equipment", "تجهیزات"),
            new ClinicOption("non_staff_salary", "حقوق غیرپرسنلی (خدمه/نظافت)"),
            new ClinicOption("sms_charge", "شارژ پیامک"),
            new ClinicOption("misc", "متفرقه"),
        };

    /// <summary>حالت برگزاری کارگاه.</summary>
    public static readonly IReadOnlyList<ClinicOption> WorkshopModes =
        new[]
        {
            new ClinicOption("in_person", "حضوری"),
            new ClinicOption("online", "غیرحضوری"),
            new ClinicOption("hybrid", "نیمه\u200Cحضوری"),
            new ClinicOption("blended", "ترکیبی"),
            new ClinicOption("other", "سایر"),
        };

    /// <summary>عمومی/تخصصی.</summary>
    public static readonly IReadOnlyList<ClinicOption> WorkshopTypes =
        new[]
        {
            new ClinicOption("general", "عمومی"),
            new ClinicOption("specialized", "تخصصی"),
        };

    /// <summary>مخاطب کارگاه.</summary>
    public static readonly IReadOnlyList<ClinicOption> WorkshopAudiences =
        new[]
        {
            new ClinicOption("public", "عموم مردم"),
            new ClinicOption("professionals", "متخصصان"),
        };

    /// <summary>
    /// نام دسته‌های پیش‌فرض کارگاه.
    /// </summary>
    public static readonly IReadOnlyList<string> WorkshopCategoryDefaults =
        [
            "زوج",
            "خانواده",
            "کودک و نوجوان",
            "بالینی",
            "شغلی",
            "بحران",
            "تحصیلی",
            "عمومی",
            "سایر",
        ];

    /// <summary>
    /// دسته‌های پیش‌فرض کارگاه برای یک کلینیک تازه، با توضیح، رنگ و ترتیب.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label, string Color, int SortOrder)> WorkshopCategorySeed =
        Array.AsReadOnly(new (string, string, string, int)[]
        {
            ("زوج", "کارگاه\u200Cهای زوج\u200Cدرمانی و روابط زوجین", "#F472B6", 1),
            ("خانواده", "کارگاه\u200Cهای خانواده و روابط", "#EC4899", 2),
            ("کودک و نوجوان", "کارگاه\u200Cهای ویژه کودکان و نوجوانان", "#F59E0B", 3),
            ("بالینی", "کارگاه\u200Cهای بالینی و تخصصی", "#EF4444", 4),
            ("شغلی", "کارگاه\u200Cهای مهارت\u200Cهای شغلی و حرفه\u200Cای", "#10B981", 5),
            ("بحران", "کارگاه\u200Cهای مدیریت بحران و استرس", "#8B5CF6", 6),
            ("تحصیلی", "کارگاه\u200Cهای تحصیلی و مهارت\u200Cهای یادگیری", "#0EA5E9", 7),
            ("عمومی", "کارگاه\u200Cهای عمومی و آزاد", "#6366F1", 8),
            ("سایر", "دسته\u200Cبندی\u200Cنشده", "#94A3B8", 9),
        });

    /// <summary>نگاشت شمارهٔ قدیمی <c>WorkshopType.Id</c> به دستهٔ کارگاه.</summary>
    public static readonly IReadOnlyDictionary<int, string> LegacyWorkshopTypeToCategory =
        new Dictionary<int, string>
        {
            [1] = "خانواده",
            [2] = "کودک و نوجوان",
            [3] = "بالینی",
            [4] = "شغلی",
            [5] = "بحران",
            [6] = "سایر",
        };

    /// <summary>سطح تحصیلات.</summary>
    public static readonly IReadOnlyList<ClinicOption> EducationLevels =
        new[]
        {
            new ClinicOption("illiterate", "بی\u200Cسواد"),
            new ClinicOption("elementary", "ابتدایی"),
            new ClinicOption("middle_school", "راهنمایی"),
            new ClinicOption("high_school", "دبیرستان"),
            new ClinicOption("diploma", "دیپلم"),
            new ClinicOption("associate", "فوق دیپلم"),
            new ClinicOption("bachelor", "لیسانس"),
            new ClinicOption("master", "فوق لیسانس"),
            new ClinicOption("doctorate", "دکترا"),
            new ClinicOption("post_doctorate", "فوق دکترا"),
        };

    /// <summary>
    /// نقش‌های ورود به برنامه برای اعضای تیم.
    /// </summary>
    public static readonly string[] StaffLoginAccessRoles =
    [
        "TechnicalManager",
        "InternalManager",
        "Secretary",
        "Admin",
        "Custom",
    ];
}

/// <summary>
/// برچسب فارسی هر نقش ورود در برنامه.
/// </summary>
public static class UserRoleLabels
{
    /// <summary>برچسب فارسی نقش؛ برای نقش ناشناخته «کاربر».</summary>
    public static string Display(string role)
    {
        // Null-or-whitespace and unknown roles get the same generic "کاربر" label, so the result
        // is never empty.
        if (string.IsNullOrWhiteSpace(role)) return "کاربر";
        // Trimmed and case-insensitive: " Admin " gives "مدیر کلینیک". Each of the five login
        // roles produced by ToLoginAccessRole resolves, for example "InternalManager" through the
        // "internalmanager" key.
        return Map.TryGetValue(role.Trim(), out var label) ? label : "کاربر";
    }

    /// <summary>
    /// Yields all sixteen keys including aliases, so several roles share one label; Dictionary does
    /// not promise an order.
    /// </summary>
    public static IEnumerable<string> KnownRoles => Map.Keys;

    /// <summary>
    /// Static fields are initialized before any static member runs, so Display can use Map although
    /// it is declared later; snake_case and joined spellings of the same role are both keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["admin"] = "مدیر کلینیک",
            ["manager"] = "مدیر کلینیک",
            ["internal_manager"] = "مدیر داخلی",
            ["internalmanager"] = "مدیر داخلی",
            ["therapist"] = "روان\u200Cشناس و مشاور",
            ["psychologist"] = "روان\u200Cشناس و مشاور",
            ["psychiatrist"] = "روان\u200Cشناس و مشاور",
            ["counselor"] = "روان\u200Cشناس و مشاور",
            ["secretary"] = "مسئول پذیرش",
            ["receptionist"] = "مسئول پذیرش",
            ["technical_manager"] = "مسئول فنی(سوپروایزر)",
            ["technicalmanager"] = "مسئول فنی(سوپروایزر)",
            ["service_staff"] = "نیروی خدماتی",
            ["servicestaff"] = "نیروی خدماتی",
            ["accountant"] = "حسابدار",
            ["custom"] = "سمت سازمانی",
        };
}
