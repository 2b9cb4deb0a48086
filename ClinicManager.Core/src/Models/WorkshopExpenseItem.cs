namespace ClinicManager.Core.Models;

/// <summary>
/// A single non-instructor expense registered against a workshop (material, venue cost,
/// refreshments, ...). Deducted from revenue in the workshop's finance summary.
/// </summary>
public class WorkshopExpenseItem
{
    public int Id { get; set; }
    public int WorkshopId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Whole-number amount in the same unit as the finance summary's totals.
    /// </summary>
    public int Amount { get; set; }
    /// <summary>
    /// Optional; an expense may be recorded without a date.
    /// </summary>
    public DateTime? SpentOn { get; set; }
    public string? Notes { get; set; }
}
