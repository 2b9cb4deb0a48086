using System.Net;

namespace ClinicManager.Core.Errors;

/// <summary>
/// Why a read from the clinic's server failed, told to the person in one title and one sentence
/// of cause and remedy. The device's own state (offline, no or invalid licence) explains a
/// failure before the server's status code does.
/// </summary>
public static class ServerAccessDiagnosis
{
    /// <summary>What the device knows about itself when the request failed.</summary>
    public sealed record LocalState(bool DeviceOnline, bool HasLicense, bool LicenseValid);

    /// <summary>A title and the explanation with what to do, ready to show.</summary>
    public sealed record Result(string Title, string Combined);

    /// <summary>
    /// <paramref name="statusCode"/> is null when no response arrived; <paramref name="inner"/> is
    /// the failure's own message, shown only when nothing more specific applies.
    /// </summary>
    public static Result Explain(HttpStatusCode? statusCode, string? inner, LocalState state)
    {
        if (!state.DeviceOnline)
            return new Result("اتصال به سرور برقرار نیست",
                "این دستگاه اکنون به اینترنت وصل نیست. با برقراری اتصال دوباره تلاش کنید.");

        if (!state.HasLicense || !state.LicenseValid || statusCode == HttpStatusCode.PaymentRequired)
            return new Result("لایسنس فعال نیست",
                "این بخش از سرور کلینیک خوانده می‌شود و به لایسنس معتبر نیاز دارد. وضعیت لایسنس را در تنظیمات بررسی کنید.");

        return statusCode switch
        {
            null => new Result("پاسخی از سرور نرسید",
                "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید."),
            HttpStatusCode.Unauthorized => new Result("نشست ورود منقضی شده است",
                "لطفاً یک بار خارج و دوباره وارد شوید."),
            HttpStatusCode.Forbidden => new Result("دسترسی مجاز نیست",
                "حساب شما اجازه دیدن این بخش را ندارد. با مدیر کلینیک هماهنگ کنید."),
            HttpStatusCode.NotFound => new Result("این بخش روی سرور یافت نشد",
                "احتمالاً نسخه نرم‌افزار قدیمی است؛ به‌روزرسانی کنید."),
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => new Result("سرور پاسخ نداد",
                "چند لحظه بعد دوباره تلاش کنید."),
            _ when (int)statusCode >= 500 => new Result("سرور در دسترس نیست",
                "سرور در حال حاضر پاسخ نمی‌دهد. چند لحظه بعد دوباره تلاش کنید."),
            _ => new Result("خواندن از سرور ناموفق بود",
                string.IsNullOrWhiteSpace(inner) ? "دوباره تلاش کنید." : inner + " — دوباره تلاش کنید."),
        };
    }
}
