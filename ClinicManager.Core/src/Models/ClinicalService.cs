using System.ComponentModel.DataAnnotations.Schema;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// The table name is fixed here, so renaming the class does not rename the table.
/// </summary>
[Table("clinic_services")]
public class ClinicalService : ISyncable
{
    public int Id { get; set; }

    /// <summary>Tenant owner.</summary>
    public int ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? ServiceCode { get; set; }
    /// <summary>
    /// New services default to 45 minutes and the colour below unless set.
    /// </summary>
    public int DefaultDurationMinutes { get; set; } = 45;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public string Color { get; set; } = "#0284c7";

    /// <summary>Defaults applied when this service is booked on a session.</summary>
    public decimal BaseFee { get; set; }

    /// <summary>Display alias kept stable for WPF XAML bindings (= BaseFee).</summary>
    [NotMapped]
    public decimal SessionPrice { get => BaseFee; set => BaseFee = value; }
    /// <summary>
    /// Used as a percentage, e.g. 40 means 40.
    /// </summary>
    public decimal OperatorSharePercent { get; set; }
    public int? RoomId { get; set; }

    /// <summary>Legacy single-room JSON ids (superseded by AllowedRoleIds/AllowedStaffIds).</summary>
    public string? RoomIds { get; set; }

    /// <summary>JSON array of staff-role ids (e.g. ["3"]) - receptionists only.</summary>
    public string? AllowedRoleIds { get; set; }

    /// <summary>JSON array of therapist user ids (e.g. ["11"]) - therapists only.</summary>
    public string? AllowedStaffIds { get; set; }

    public Room? Room { get; set; }
    public Clinic? Clinic { get; set; }
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public DateTime? LastSyncedAt { get; set; }
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Formatted N0 with no decimals, e.g. 1500000 shows as "1,500,000 تومان" under an
    /// invariant-style culture.
    /// </summary>
    public string BaseFeeDisplay => $"{BaseFee:N0} تومان";
}
