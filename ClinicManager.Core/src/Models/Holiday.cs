using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// A clinic holiday: one day, or Date through EndDate inclusive. A recurring holiday matches the
/// same month and day every year (see TherapistFirstFree.HolidayMatches). Only active, undeleted
/// rows close the clinic.
/// </summary>
public class Holiday : ISyncable
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    public DateTime Date { get; set; }
    /// <summary>Null means the holiday covers only <see cref="Date"/>.</summary>
    public DateTime? EndDate { get; set; }
    public bool IsRecurringYearly { get; set; }
    public bool IsActive { get; set; } = true;

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

}
