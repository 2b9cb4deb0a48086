namespace ClinicManager.Core.Models;

/// <summary>
/// A workshop's finance rollup: expected revenue vs. collected tuition, the running external
/// instructor cost, any other registered costs, and the resulting profit (negative = loss).
/// </summary>
public class WorkshopFinanceSummary
{
    /// <summary>
    /// Amounts are whole ints with no currency unit stated.
    /// </summary>
    public int WorkshopId { get; set; }
    public int Fee { get; set; }
    /// <summary>
    /// NetProfit can go negative when RunningExpenses exceed what was collected.
    /// </summary>
    public int ExpectedRevenue { get; set; }
    /// <summary>Paid tuition + confirmed non-tuition registrations.</summary>
    public int Collected { get; set; }
    /// <summary>Running external-instructor cost (derived from the workshop's own disclosure fields).</summary>
    public int InstructorCost { get; set; }
    /// <summary>Sum of registered <see cref="WorkshopExpenseItem"/> (excludes instructor cost, which is counted once above).</summary>
    public int OtherCosts { get; set; }
    /// <summary>Every confirmed deduction including the instructor cost
    /// (<c>InstructorCost + OtherCosts</c>).</summary>
    public int RunningExpenses { get; set; }
    /// <summary>Resulting profit. Negative = deficit.</summary>
    public int NetProfit { get; set; }
    /// <summary>Name / phone of an external instructor, when applicable — for the finance UI.</summary>
    public string? ExternalInstructorName { get; set; }
    public string? ExternalInstructorPhone { get; set; }
}
