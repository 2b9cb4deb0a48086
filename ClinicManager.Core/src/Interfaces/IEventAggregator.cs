/*
 * Declares publishing DataChangedEvent and subscribing to it, either to all events or filtered by
 * DataEntityType. Each Subscribe returns an IDisposable.
 */
using ClinicManager.Core.Events;

namespace ClinicManager.Core.Interfaces;

public interface IEventAggregator
{
    void Publish(DataChangedEvent dataEvent);

    IDisposable Subscribe(Action<DataChangedEvent> handler);

    IDisposable Subscribe(DataEntityType entityType, Action<DataChangedEvent> handler);
}
