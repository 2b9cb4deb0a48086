/*
 * Holds one titled amount charged on top of a session, linked by SessionId and ClinicId,
 * soft-deleted through IsDeleted, and carrying the local id, version and sync status fields of
 * ISyncable.
 */
using System.Text.Json.Serialization;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models;

/// <summary>یک قلم هزینهٔ اضافهٔ جلسه.</summary>
public sealed class SessionExtraCharge : ISyncable
{
    public int Id { get; set; }
    public int ClinicId { get; set; }
    public int SessionId { get; set; }

    /// <summary>عنوان قلم.</summary>
    public string Title { get; set; } = "";

    /// <summary>مبلغ قلم.</summary>
    public decimal Amount { get; set; }

    /// <summary>حذفِ نرم.</summary>
    public bool IsDeleted { get; set; }

    public int? CreatedById { get; set; }

    /// <summary>
    /// Left out of JSON, so a serialized charge carries only SessionId and not the session object.
    /// </summary>
    [JsonIgnore] public Session? Session { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public DateTime? LastSyncedAt { get; set; }
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
}
