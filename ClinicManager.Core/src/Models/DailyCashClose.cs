using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// What the till should hold at the end of a day, and what it actually held.
///
/// This is a remittance, not a book transfer: the physical cash stays in the
/// drawer until the administrator withdraws it, and posting this row never
/// moves the clinic's money figure. One per day, thereafter corrected in place.
/// </summary>
public class DailyCashClose : ISyncable
{
    public int Id { get; set; }

    /// <summary>Tenant owner.</summary>
    public int ClinicId { get; set; }

    /// <summary>
    /// The calendar day this close is for. Held as its own column rather than
    /// as a timestamp, so the seven-day window can be queried without worrying
    /// about the moment of day the person happened to press the button.
    /// </summary>
    public DateTime CloseDate { get; set; } = ClinicClock.Today;

    /// <summary>What the person at the desk says is in the drawer.</summary>
    public decimal CountedCash { get; set; }

    /// <summary>
    /// What the day's own cash movement works out to on its own, carried along
    /// so a later edit still has the original figure to compare against rather
    /// than whatever the money page happens to show by then.
    /// </summary>
    public decimal ExpectedCash { get; set; }

    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public int? CreatedById { get; set; }

    /// <summary>How far the count is out from what the day's own movement implies.</summary>
    public decimal Diff => CountedCash - ExpectedCash;

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public DateTime? LastSyncedAt { get; set; }
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
}
