/*
 * Records the charge for one completed psychological test: its definition and instance, the
 * client, an optional therapist, the amount and the clinic's percent share, with the sync fields
 * ISyncable requires.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models;

/// <summary>حسابداریِ یک تست روان‌سنجی تکمیل‌شده — سمت کلینیک ثبت می‌شود.</summary>
public sealed class PsychTestCharge : ISyncable
{
    public int Id { get; set; }
    /// <summary>
    /// A fresh Guid for each new object, while Id stays zero until it is set.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public int ClinicId { get; set; }
    public string DefinitionKey { get; set; } = "";
    public int InstanceId { get; set; }
    public string Title { get; set; } = "";
    public int ClientId { get; set; }
    public int? TherapistId { get; set; }
    public decimal Amount { get; set; }
    public decimal ClinicSharePercent { get; set; }
    public DateTime CompletedAt { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
