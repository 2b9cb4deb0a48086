namespace ClinicManager.Core.Helpers;

/// <summary>
/// When a therapist may open and write the clinical report of a session: from the session's
/// start until 24 hours after it (the same day-long window a completed session's CanEditUntil
/// gives), and only while the report is not finalized. Other roles are not held to it.
/// </summary>
public static class SessionConfidentiality
{
    /// <summary>How long after the session's start the report stays open to its therapist.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(24);

    public enum AccessResult
    {
        Editable,
        NotStarted,
        Finalized,
        Expired
    }

    public static AccessResult Evaluate(DateTime sessionStart, DateTime? finalizedAt, DateTime now)
    {
        if (now < sessionStart) return AccessResult.NotStarted;
        if (finalizedAt.HasValue) return AccessResult.Finalized;
        return now > sessionStart + Window ? AccessResult.Expired : AccessResult.Editable;
    }

    /// <summary>The reason shown to the therapist; empty when the report is editable.</summary>
    public static string PersianReason(AccessResult result, DateTime sessionStart) => result switch
    {
        AccessResult.NotStarted => $"گزارش بالینی این جلسه از زمان شروع آن ({JalaliDate.ShortWithTime(sessionStart)}) باز می‌شود.",
        AccessResult.Finalized => "گزارش بالینی این جلسه نهایی شده است و برای حفظ محرمانگی دیگر برای درمانگر باز نمی‌شود.",
        AccessResult.Expired => "مهلت ثبت گزارش بالینی این جلسه (۲۴ ساعت پس از شروع جلسه) به پایان رسیده است.",
        _ => string.Empty
    };
}
