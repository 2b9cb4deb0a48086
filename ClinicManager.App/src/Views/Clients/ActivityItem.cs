using System;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// Represents a single item in the "today's activity" list
/// </summary>
public class ActivityItem
{
    /// <summary>
    /// Gets or sets the description of the activity
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the human-readable time ago (e.g., "5 دقیقه پیش")
    /// </summary>
    public string TimeAgo { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the sort time for ordering activities
    /// </summary>
    public DateTime SortTime { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;
}
