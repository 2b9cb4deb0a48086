/*
 * Holds a record's sync bookkeeping: its local id, entity type, last acknowledged version and
 * pending operation, if any.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Data;

public sealed class SyncRecordState
{
    public Guid LocalId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public int? LastAcknowledgedVersion { get; set; }
    public OperationType? PendingOperation { get; set; }
}
