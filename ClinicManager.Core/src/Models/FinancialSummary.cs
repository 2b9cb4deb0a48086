namespace ClinicManager.Core.Models;

public class FinancialSummary
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal Income { get; set; }
    public decimal TotalDiscount { get; set; }
    public List<ExpenseCategoryAmount> ExpensesByCategory { get; set; } = new();
    // Null rather than 0 when the expense/settlement/salary source
    // could not be read.
    public decimal? Expenses { get; set; }
    public decimal? Settlements { get; set; }
    public decimal? Salaries { get; set; }
    public decimal Refunds { get; set; }
    // The UI displays this single stored value rather than summing the
    // rows itself.
    public decimal? TotalOut { get; set; }
    /// <summary>
    /// Nullable like TotalOut; treat null as unknown rather than as zero net.
    /// </summary>
    public decimal? Net { get; set; }
    // One row per outflow line, for inline display near the totals.
    public List<OutflowLine> OutflowBreakdown { get; set; } = new();
    // Set by the service when at least one component could not be read; the
    // view warns instead of silently presenting the other components' partial
    // sums as if the whole report were present.
    public List<string> UnavailableComponents { get; set; } = new();
    /// <summary>
    /// Derived from the list, so clearing UnavailableComponents is what marks the report complete
    /// again.
    /// </summary>
    public bool IsPartial => UnavailableComponents.Count > 0;
}

public class OutflowLine
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Amount is decimal while the other totals may be null; a line always carries a concrete
    /// value.
    /// </summary>
    public decimal Amount { get; set; }
}
