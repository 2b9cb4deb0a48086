using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Sync;

/// <summary>
/// Fires an outbox push as a detached background task so a local save never blocks on the
/// server's network round-trip. A failed push is only logged as a warning; the operation stays
/// queued for the next sync.
/// </summary>
public static class BackgroundSync
{
    public static void FireAndForget(Func<Task> push, Microsoft.Extensions.Logging.ILogger? logger = null, string? what = null)
    {
        if (push is null) return;
        // The task is discarded, so the caller never observes the push. The catch below is the
        // only handling, and nothing it catches reaches the caller.
        _ = Task.Run(async () =>
        {
            try { await push().ConfigureAwait(false); }
            catch (Exception ex) { logger?.LogWarning(ex, "ارسال فوری «{What}» به سرور ناموفق بود؛ عملیات در صف میماند و با همگام‌سازی بعدی فرستاده میشود.", what ?? "عملیات"); }
        });
    }
}
