namespace ClinicManager.Core.Events;

/// <summary>
/// Central notification for payment-record changes. It is raised after a
/// payment mutation so that subscribers (such as reports) can refresh.
/// </summary>
public static class ClinicDataEvents
{
    /// <summary>
    /// This is a static event, so subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event EventHandler? PaymentsChanged;

    /// <summary>
    /// The sender is always null; handlers run synchronously on the caller's thread.
    /// </summary>
    public static void NotifyPaymentsChanged() => PaymentsChanged?.Invoke(null, EventArgs.Empty);
}
