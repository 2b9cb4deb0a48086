using System.Net.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Infrastructure;

/// <summary>
/// Central user-facing error wording. Anything technical (SQLite/EF, network
/// plumbing) is reduced to a calm Persian message — callers keep the
/// technical detail in their logs. If an exception's own message is already
/// readable (e.g. business validation in Persian), it passes through so
/// specific guidance like "لایسنس شلوغ است" survives.
/// </summary>
internal static class UserFacingError
{
    public const string NetworkMessage =
        "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.";

    public const string TimeoutMessage =
        "پاسخ سرور بیش از حد طول کشید. چند لحظه بعد دوباره تلاش کنید.";

    /// <summary>
    /// Returns a message safe to show in the UI. Walks the inner-exception
    /// chain for classifiable faults; otherwise surfaces <paramref name="fallback"/>
    /// unless the exception's own text is already Persian. Callers that put their own context
    /// before the result may leave the fallback out.
    /// </summary>
    public static string Safe(Exception exception, string fallback = "لطفاً دوباره تلاش کنید.")
    {
        // The first classifiable exception from the outermost inward wins; a database fault
        // wrapping a network error yields the fallback.
        for (var ex = exception; ex is not null; ex = ex.InnerException)
        {
            // Database errors are never shown in their own wording, even when their text happens
            // to contain Persian.
            if (ex is SqliteException
                || ex is DbUpdateException
                || ex.Message.Contains("SQLite", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("SQLITE", StringComparison.OrdinalIgnoreCase))
            {
                return fallback;
            }

            if (ex is HttpRequestException or System.Net.Sockets.SocketException)
                return NetworkMessage;

            // TaskCanceledException is treated as a timeout because HttpClient signals its timeout
            // that way.
            if (ex is TimeoutException or TaskCanceledException)
                return TimeoutMessage;
        }

        // Only the outermost message is checked for Persian, not inner ones.
        var message = exception.Message;
        if (!string.IsNullOrWhiteSpace(message) && IsPersian(message))
            return message;

        return fallback;
    }

    private static bool IsPersian(string text)
    {
        foreach (var ch in text)
        {
            // The Arabic Unicode block; a single character in it is enough to count the whole text
            // as readable.
            if (ch >= '\u0600' && ch <= '\u06FF')
                return true;
        }

        return false;
    }
}
