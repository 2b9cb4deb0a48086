using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Thrown when a workshop is already at capacity and a lead cannot be booked into it.
/// </summary>
public sealed class WorkshopFullException : InvalidOperationException
{
    /// <summary>
    /// Message is in Persian and shows the current count against the capacity, e.g. "(12 of 12)".
    /// </summary>
    public WorkshopFullException(string workshopTitle, int active, int max)
        : base($"ظرفیت کارگاه «{workshopTitle}» تکمیل است ({active} از {max} نفر).")
    {
        Active = active;
        Max = max;
    }

    public int Active { get; }
    public int Max { get; }
}

/// <summary>
/// Per-status counters over a set of landing leads: the total plus the new, in-progress,
/// no-answer, converted and dropped counts.
/// </summary>
public sealed record LeadCounts(int Total, int New, int InProgress, int NoAnswer, int Converted, int Dropped)
{
    /// <summary>Counts the leads in each of the five statuses.</summary>
    public static LeadCounts From(IEnumerable<LandingLead> leads)
    {
        // Materializes once so the six Count passes do not re-enumerate a lazy sequence.
        var list = leads as IReadOnlyCollection<LandingLead> ?? leads.ToList();
        // Total counts every lead, so leads with any other status are included in Total but in
        // none of the five buckets; the five never need to add up to Total. Status matching is
        // exact and case-sensitive.
        return new LeadCounts(
            list.Count,
            New:        list.Count(l => l.Status == "new"),
            InProgress: list.Count(l => l.Status == "in_progress"),
            NoAnswer:   list.Count(l => l.Status == "no_answer"),
            Converted:  list.Count(l => l.Status == "converted"),
            Dropped:    list.Count(l => l.Status == "dropped"));
    }
}
