/*
 * Data shapes for changes held back during desktop sync: each DesktopHeldChangeItem describes one
 * held operation on an entity, with its error, the actions allowed on it and optional appointment
 * details, and HeldChangesLoadResult wraps a list of them and notes whether it came from cache.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Interfaces;

public sealed class DesktopHeldChangeItem
{
    public int HeldId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public Guid? EntityLocalId { get; set; }
    /// <summary>
    /// EntityLocalId and ServerId are both nullable, so an item may carry either identifier, both
    /// or neither.
    /// </summary>
    public int? ServerId { get; set; }
    public string EntityLabel { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string OperationLabel { get; set; } = string.Empty;
    public string PlainReason { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// A new item starts with the status "held" until something sets another value.
    /// </summary>
    public string Status { get; set; } = "held";
    public DateTime? CreatedAt { get; set; }
    public bool CanApply { get; set; }
    public bool CanReschedule { get; set; }
    public bool CanDiscard { get; set; }
    public DesktopHeldAppointmentDto? Appointment { get; set; }
    public string Summary { get; set; } = string.Empty;
    public bool IsLocalOnly { get; set; }
    public bool CanEditLocally { get; set; }
}

public sealed class HeldChangesLoadResult
{
    public List<DesktopHeldChangeItem> Items { get; set; } = new();
    public bool FromCache { get; set; }
    public DateTime? CachedAtUtc { get; set; }
    public string? StatusMessage { get; set; }
}
