/*
 * Immutable description of a data change. It holds the kind of entity, the kind of change, and an
 * id that is null when no single entity is meant.
 */
namespace ClinicManager.Core.Events;

/// <summary>
/// رویداد تغییر داده (Reactive Pattern)
/// </summary>
public class DataChangedEvent
{
    public DataEntityType EntityType { get; }
    public DataChangeType ChangeType { get; }
    public int? EntityId { get; }

    public DataChangedEvent(DataEntityType entityType, DataChangeType changeType, int? entityId = null)
    {
        EntityType = entityType;
        ChangeType = changeType;
        EntityId = entityId;
    }
}
