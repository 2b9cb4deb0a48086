namespace ClinicManager.Core.Models;

/// <summary>بهای مؤثر یک جلسه: بهای خود جلسه، یا اگر صفر باشد حق‌الزحمهٔ سفارشی نوبت منهای تخفیف؛
/// در بستهٔ غیرجلسه‌ای حداکثر به اندازهٔ سهم هر جلسه از بهای نهایی بسته؛ به‌اضافهٔ هزینهٔ اضافه‌زمان
/// و جمع اقلام اضافی جلسه.</summary>
public static class SessionCostExtensions
{
    /// <summary>
    /// The session's own fee wins when it is positive. Otherwise the appointment fee minus its
    /// discount is used. A package can only lower the base, never raise it.
    /// </summary>
    public static decimal EffectiveCost(this Session? session, Appointment? appointment = null, SessionPackage? package = null)
    {
        // The floor stops a discount from going below zero. For example, fee 500,000 with discount
        // 600,000 gives 0, not -100,000.
        decimal fee = Math.Max(0m, (appointment?.CustomFee ?? 0m) - (appointment?.DiscountAmount ?? 0m));
        decimal baseCost = session is { Fee: > 0 } ? session.Fee : fee;

        // In a bundled package, one session is capped at floor(FinalPrice / TotalSessions). For
        // example, 1,000,000 over 3 sessions gives 333,333. A package with zero sessions caps the
        // base at 0.
        if (package is { IsPerSession: false })
            baseCost = Math.Min(baseCost,
                package.TotalSessions > 0
                    ? Math.Floor(package.FinalPrice / package.TotalSessions)
                    : 0m);

        // Overtime and extra items are added after the package cap, so the cap never reduces them.
        return baseCost + (session?.OvertimeCharge ?? 0m) + (session?.ExtraTotal ?? 0m);
    }
}
