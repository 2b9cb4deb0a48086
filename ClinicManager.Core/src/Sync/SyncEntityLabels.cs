namespace ClinicManager.Core.Sync;

/// <summary>
/// Persian label of a synced entity type, for the sync review lists. The type may come as the
/// class name ("SessionNote") or the server's wire name ("session_note"); an unknown type shows
/// under its raw name.
/// </summary>
public static class SyncEntityLabels
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Client"] = "مراجع",
        ["Appointment"] = "نوبت",
        ["Session"] = "جلسه",
        ["SessionNote"] = "یادداشت جلسه",
        ["Payment"] = "پرداخت",
        ["Refund"] = "بازپرداخت",
        ["Therapist"] = "درمانگر",
        ["Room"] = "اتاق",
        ["Clinic"] = "مطب",
        ["ClinicalService"] = "خدمت",
        ["ClinicService"] = "خدمت",
        ["ClinicExpense"] = "هزینه",
        ["SessionPackage"] = "بستهٔ جلسات",
        ["Staff"] = "پرسنل",
        ["Workshop"] = "کارگاه",
        ["WorkshopParticipant"] = "شرکت‌کنندهٔ کارگاه",
        ["Letter"] = "نامه",
        ["User"] = "کاربر",
        ["WorkingDay"] = "روز کاری",
        ["Holiday"] = "تعطیلی",
    };

    public static string For(string? entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType)) return string.Empty;
        return Labels.TryGetValue(entityType.Replace("_", ""), out var label) ? label : entityType;
    }
}
