using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// The clinic's profile: one row per clinic database, with its working days and holidays.
/// </summary>
public class Clinic : ISyncable
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Description { get; set; }
    public byte[]? LogoData { get; set; }

    /// <summary>Clinic share percent when a therapist has no commission row of her own.</summary>
    public decimal DefaultClinicSharePercent { get; set; } = 30m;
    /// <summary>Clinic share for therapist-registered work; null means the same as the default.</summary>
    public decimal? DefaultSelfBookedSharePercent { get; set; }

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

    public ICollection<WorkingDay> WorkingDays { get; set; } = new List<WorkingDay>();
    public ICollection<Holiday> Holidays { get; set; } = new List<Holiday>();
}
