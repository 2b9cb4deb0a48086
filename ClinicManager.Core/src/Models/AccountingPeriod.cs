/*
 * A synced accounting period for one clinic, covering StartDate to EndDate, with a string status,
 * an optional close time and snapshot text, and the ISyncable identity, sync status and version
 * fields.
 */
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using System;

namespace ClinicManager.Core.Models;

public class AccountingPeriod : ISyncable
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    public int? CreatedById { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = "open"; // open | closed | overdue

    public DateTime? ClosedAt { get; set; }
    public string? SnapshotJson { get; set; }

    /// <summary>
    /// Both timestamps come from ClinicClock when the instance is constructed, and nothing in this
    /// class updates UpdatedAt afterwards.
    /// </summary>
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; } = false;

    /// <summary>
    /// Each new instance gets its own fresh Guid unless one is assigned.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
}
