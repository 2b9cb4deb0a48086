/*
 * Keeps a lock-guarded list of handler subscriptions and calls each matching handler synchronously
 * when an event is published; a subscription without an entity kind receives every event.
 * Subscribe hands back the subscription itself as the IDisposable, and disposing it removes it
 * from the list under the same lock. Publish copies the list under the lock and calls handlers
 * outside it, so handlers may subscribe or unsubscribe during delivery. A handler that throws is
 * reported to debug output and does not stop the handlers after it.
 */
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Services;

/// <summary>
/// Delivers data-change events to the handlers subscribed in this process, on the publisher's
/// thread; views marshal to their own dispatcher.
/// </summary>
public sealed class EventAggregator : IEventAggregator
{
    /// <summary>
    /// Publish, Add and Subscription.Dispose all take this lock before touching _subscriptions.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Subscription> _subscriptions = new();

    public void Publish(DataChangedEvent dataEvent)
    {
        ArgumentNullException.ThrowIfNull(dataEvent);
        Subscription[] targets;
        // Delivery works on this snapshot, so a handler added during the loop waits for the next
        // Publish, and one disposed during the loop may still be called in this pass.
        lock (_gate) targets = _subscriptions.ToArray();
        foreach (var subscription in targets)
        {
            // A change for All concerns every kind; a typed handler otherwise sees only its kind.
            if (subscription.EntityType is { } type && type != dataEvent.EntityType && dataEvent.EntityType != DataEntityType.All)
                continue;
            // Handlers run in subscription order, and one handler's exception is logged and
            // swallowed so the rest still receive the event.
            try { subscription.Handler(dataEvent); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"EventAggregator handler failed: {ex}"); }
        }
    }

    public IDisposable Subscribe(Action<DataChangedEvent> handler) => Add(null, handler);

    public IDisposable Subscribe(DataEntityType entityType, Action<DataChangedEvent> handler) => Add(entityType, handler);

    /// <summary>
    /// A null entityType marks an untyped subscription, which the filter in Publish never skips.
    /// </summary>
    private IDisposable Add(DataEntityType? entityType, Action<DataChangedEvent> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var subscription = new Subscription(this, entityType, handler);
        lock (_gate) _subscriptions.Add(subscription);
        return subscription;
    }

    private sealed class Subscription(EventAggregator owner, DataEntityType? entityType, Action<DataChangedEvent> handler) : IDisposable
    {
        public DataEntityType? EntityType { get; } = entityType;
        public Action<DataChangedEvent> Handler { get; } = handler;

        public void Dispose()
        {
            // Subscription does not override equality, so this removes this exact instance; a
            // second Dispose finds nothing and does nothing.
            lock (owner._gate) owner._subscriptions.Remove(this);
        }
    }
}
