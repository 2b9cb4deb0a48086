using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ClinicManager.Core.Models;

/// <summary>
/// Turns a failure reading the evaluation report into a sentence that tells
/// the person what happened and what to do.
///
/// Extracted from the two dialogs that embed it, because the obvious thing to
/// do - <c>ex.Message</c> - surfaced <c>"Response status code does not indicate
/// success: 403 (Forbidden)."</c> to the manager, and that is not an error you
/// can act on.
/// </summary>
public static class EvaluationFailureMessage
{
    /// <summary>
    /// Which report the failure came from. The report serves two audiences -
    /// the manager's report, and a person's own evaluations - and a 403 is
    /// not the same complaint from both.
    /// </summary>
    public enum Surface
    {
        ManagerReport,
        OwnEvaluations
    }

    public static string Describe(Exception ex, Surface surface = Surface.ManagerReport)
    {
        // 404 needs a Persian sentence that names the real cause, because an
        // older client asking a newer endpoint would otherwise get a vague error.
        if (ex is HttpRequestException http)
        {
            // A null status means the request never got a response, so the message points to the
            // network.
            return http.StatusCode switch
            {
                null => "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.",
                HttpStatusCode.Unauthorized => "نشست شما منقضی شده است. لطفاً خارج شوید و دوباره وارد شوید.",
                HttpStatusCode.Forbidden => surface == Surface.OwnEvaluations
                    ? "دسترسی به ارزیابی های شما ممکن نشد. لطفاً یک بار خارج و دوباره وارد شوید؛ اگر باز هم تکرار شد با مدیر کلینیک هماهنگ کنید."
                    : "حساب شما اجازه دیدن گزارش ارزیابی را ندارد. این گزارش برای مدیر کلینیک، مدیر داخلی و مسئول فنی است.",
                HttpStatusCode.PaymentRequired => "برای ادامه کار به لایسنس فعال نیاز است.",
                HttpStatusCode.NotFound => "این بخش روی سرور یافت نشد. احتمالاً نسخه نرم افزار قدیمی است؛ به روزرسانی کنید.",
                HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout
                    => "سرور پاسخ نداد. چند لحظه بعد دوباره تلاش کنید.",
                _ when (int)http.StatusCode >= 500
                    => "سرور در حال حاضر پاسخ نمی دهد. چند لحظه بعد دوباره تلاش کنید.",
                _ => "خواندن اطلاعات ارزیابی ناموفق بود. دوباره تلاش کنید."
            };
        }

        // TaskCanceledException derives from OperationCanceledException and is listed only for
        // clarity; both are treated as timeouts.
        if (ex is TaskCanceledException or OperationCanceledException)
        {
            return "زمان پاسخ سرور تمام شد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.";
        }

        // A response that cannot be parsed is blamed on a client and server version mismatch.
        if (ex is JsonException)
        {
            return "پاسخ سرور قابل خواندن نبود. احتمالاً نسخه نرم افزار با سرور هماهنگ نیست؛ به روزرسانی کنید.";
        }

        return "خواندن اطلاعات ارزیابی ناموفق بود. دوباره تلاش کنید.";
    }
}
