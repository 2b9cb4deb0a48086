using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// The clinic's hours on one Persian weekday. A weekday may have no row; ClinicWorkingWeek fills
/// the missing days. Break times are both null when the day has no break.
/// </summary>
public class WorkingDay : ISyncable
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    /// <summary>The server's id for this row, once synced; null before.</summary>
    public int? ServerId { get; set; }
    public DayOfWeekPersian DayOfWeek { get; set; }
    public bool IsWorkingDay { get; set; } = true;
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public TimeSpan? BreakStartTime { get; set; }
    public TimeSpan? BreakEndTime { get; set; }

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

}
