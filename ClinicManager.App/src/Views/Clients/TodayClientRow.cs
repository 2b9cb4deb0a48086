using System.Collections.Generic;
using System.Windows.Media;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// Represents a single client row in today's activity summary
/// </summary>
public class TodayClientRow
{
    /// <summary>
    /// The client's name
    /// </summary>
    public string ClientName { get; set; } = string.Empty;
    
    /// <summary>
    /// Scheduled time as a display string (e.g., "15:30")
    /// </summary>
    public string TimeDisplay { get; set; } = string.Empty;
    
    /// <summary>
    /// Therapist assigned to this appointment
    /// </summary>
    public string TherapistName { get; set; } = string.Empty;
    
    /// <summary>
    /// Room name (optional, may be null)
    /// </summary>
    public string? RoomName { get; set; }
    
    /// <summary>
    /// Appointment end time as display string
    /// </summary>
    public string EndTimeDisplay { get; set; } = string.Empty;
    
    /// <summary>
    /// Raw status value (e.g., "scheduled", "in_progress", "completed", "no_show")
    /// </summary>
    public string Status { get; set; } = string.Empty;
    
    /// <summary>
    /// True when the client has a remaining balance
    /// </summary>
    public bool IsUnpaid { get; set; }

    /// <summary>
    /// Second row of badges: "until HH:mm · therapist · room" 
    /// </summary>
    public string DetailLine
    {
        get
        {
            // The end time and therapist are always included, even when empty; only the room is
            // optional. With end "16:30", therapist "Sara" and room "2", this yields "تا 16:30  ·
            // Sara  ·  اتاق 2".
            var parts = new List<string> { $"تا {EndTimeDisplay}", TherapistName };
            // A null, empty or whitespace-only room name is omitted, so no dangling separator or
            // bare room label appears.
            if (!string.IsNullOrWhiteSpace(RoomName)) parts.Add($"اتاق {RoomName}");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Human-readable Persian label for the appointment status
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "scheduled"   => "رزرو شده",
        "confirmed"   => "تایید شده",
        "in_progress" => "در حال انجام",
        "completed"   => "تکمیل شده",
        "no_show"     => "عدم حضور",
        _             => Status
    };

    /// <summary>
    /// Only completed, in_progress and no_show get their own colours; scheduled, confirmed and any
    /// unknown status share the muted fallback.
    /// </summary>
    public Brush StatusBackground => Status switch
    {
        "completed"   => ThemeBrush.Get("SuccessLightBrush", 0xE7F8EF),
        "in_progress" => ThemeBrush.Get("InfoLightBrush",    0xDFF2FE),
        "no_show"     => ThemeBrush.Get("ErrorLightBrush",   0xFEE9EA),
        _             => ThemeBrush.Get("MutedBrush",        0xF1F4F7)
    };

    /// <summary>
    /// Must stay paired with StatusBackground: each status here uses the text colour matching its
    /// light background, with the same fallback for unlisted statuses.
    /// </summary>
    public Brush StatusForeground => Status switch
    {
        "completed"   => ThemeBrush.Get("SuccessTextBrush",  0x008746),
        "in_progress" => ThemeBrush.Get("PrimaryBrush",      0x0069A8),
        "no_show"     => ThemeBrush.Get("ErrorTextBrush",    0xE7000B),
        _             => ThemeBrush.Get("TextSecondaryBrush",0x6C6C6C)
    };
}
