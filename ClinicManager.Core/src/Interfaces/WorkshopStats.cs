/*
 * Carries summary counts and revenue totals across workshops as a plain settable data holder.
 */
namespace ClinicManager.Core.Interfaces;

/// <summary>Aggregate figures over all workshops.</summary>
public class WorkshopStats
{
    public int TotalWorkshops { get; set; }

    public int ActiveWorkshops { get; set; }

    public int UpcomingWorkshops { get; set; }

    public int CompletedWorkshops { get; set; }

    public int TotalParticipants { get; set; }

    /// <summary>
    /// Decimal keeps summed revenue exact for currency amounts.
    /// </summary>
    public decimal TotalRevenue { get; set; }
}
