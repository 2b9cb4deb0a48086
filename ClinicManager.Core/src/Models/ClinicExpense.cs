using ClinicManager.Core.Enums;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>Money out of the clinic: rent, utilities, wages, supplies.</summary>
public class ClinicExpense : ISyncable
{
    public int Id { get; set; }

    /// <summary>Tenant owner.</summary>
    public int ClinicId { get; set; }

    /// <summary>
    /// Defaults come from the clinic clock, so a new row is dated by the clinic's own day.
    /// </summary>
    public DateTime ExpenseDate { get; set; } = ClinicClock.Today;

    /// <summary>A string code, stable across versions - see ClinicOptions.ExpenseCategories.</summary>
    public string Category { get; set; } = "misc";

    public string? Vendor { get; set; }
    public decimal Amount { get; set; }

    /// <summary>A string code - see ClinicOptions.PaymentMethods.</summary>
    public string PaymentMethod { get; set; } = "cash";

    /// <summary>True for rent, salaries, subscriptions.</summary>
    public bool IsRecurring { get; set; }

    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public int? CreatedById { get; set; }

    /// <summary>Display label for the report and the table.</summary>
    public string CategoryDisplay => ClinicOptions.DisplayOf(ClinicOptions.ExpenseCategories, Category, Category);

    /// <summary>
    /// LocalId, sync status, version and the soft-delete flag are the sync fields; a new row starts
    /// Pending at version 1.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public DateTime? LastSyncedAt { get; set; }
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }
}
