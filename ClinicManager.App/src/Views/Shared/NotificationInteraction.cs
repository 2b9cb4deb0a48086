namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Shared notification-open policy for every notification entry point.
/// Marking a notification read is a convenience side effect: it must never
/// prevent the detail text from appearing. The persistence gets a bounded
/// window; on slow/broken storage the caller still shows the full detail and
/// the notification naturally remains unread for the next refresh.
/// </summary>
internal static class NotificationInteraction
{
    /// <summary>
    /// Upper bound on the wait for the read marker. Past this the caller moves on, and the marker
    /// stays unset until the next refresh.
    /// </summary>
    private static readonly TimeSpan PersistTimeout = TimeSpan.FromSeconds(8);

    public static async Task<bool> MarkReadBestEffortAsync(
        int notificationId,
        Func<Task> persist)
    {
        try
        {
            // WaitAsync stops the wait but not the persist task itself, which may still finish
            // later. A synchronous throw from persist() lands in the general catch below.
            await persist().WaitAsync(PersistTimeout);
            return true;
        }
        catch (TimeoutException)
        {
            // A timeout is logged without an exception because nothing has failed yet, only run
            // slow. False tells the caller the item is still unread.
            Serilog.Log.Warning(
                "Notification {NotificationId} opened but its read marker timed out after {Seconds}s",
                notificationId,
                PersistTimeout.TotalSeconds);
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                ex,
                "Notification {NotificationId} opened but its read marker could not be persisted",
                notificationId);
            return false;
        }
    }
}
