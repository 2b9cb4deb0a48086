/*
 * Holds one clinic's price for a single test definition key, with the same sync, version and
 * soft-delete fields as a charge.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models;

/// <summary>جدول قیمت تست‌های روان‌سنجی در سمت کلینیک.</summary>
public sealed class PsychTestPrice : ISyncable
{
    public int Id { get; set; }
    /// <summary>
    /// Set to a new Guid on construction.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public int ClinicId { get; set; }
    public string DefinitionKey { get; set; } = "";
    public decimal Amount { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
