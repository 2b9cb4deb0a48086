using System;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// One inquiry submitted from a public landing form. The lead itself is
/// kept even when no matching client exists yet (Client may be null) so
/// staff can follow it up and decide manually.
/// </summary>
public class LandingLead : ISyncable
{
    public int Id { get; set; }
    public int ClinicId { get; set; }

    /// <summary>
    /// Which landing page this lead came from. Stored rather than derived,
    /// so the historical origin of a lead does not silently change.
    /// </summary>
    public int LandingId { get; set; }
    /// <summary>
    /// Nullable, so a lead can exist without a campaign.
    /// </summary>
    public int? CampaignId { get; set; }

    /// <summary>
    /// The matched client, if any. Null when no match was found
    /// (inquiry only).
    /// </summary>
    public int? ClientId { get; set; }

    /// <summary>The visitor's own contact mobile.</summary>
    public string Mobile { get; set; } = string.Empty;

    /// <summary>Optional at submission time.</summary>
    public string? FullName { get; set; }

    /// <summary>
    /// True when the inquiry is on behalf of a family member — then
    /// <see cref="FamilyMemberMobile"/> may be set.
    /// </summary>
    public bool IsForFamilyMember { get; set; }
    public string? FamilyMemberMobile { get; set; }

    public string? PreferredCallTime { get; set; }
    public string? ClientNote { get; set; }

    public int? AssignedUserId { get; set; }

    /// <summary>One of <see cref="LeadStatuses"/>.</summary>
    public string Status { get; set; } = LeadStatuses.New;

    /// <summary>Staff call-level note: what was said/agreed, TO the client.</summary>
    public string? StaffCallNotes { get; set; }

    /// <summary>Staff task-level note: what the team must do later, about the lead.</summary>
    public string? StaffTodoNotes { get; set; }

    /// <summary>
    /// True when a to-do note has been left for the team.
    /// </summary>
    public bool HasTodoNotes => !string.IsNullOrWhiteSpace(StaffTodoNotes);

    /// <summary>
    /// Optional call-back time set by staff alongside the to-do note.
    /// </summary>
    public DateTime? FollowUpReminderAt { get; set; }

    /// <summary>
    /// Independent of HasTodoNotes; a reminder can exist without a to-do note.
    /// </summary>
    public bool HasFollowUpReminder => FollowUpReminderAt.HasValue;

    public string? FollowUpReminderDisplay => FollowUpReminderAt.HasValue
        ? JalaliDate.ShortWithTime(FollowUpReminderAt.Value)
        : null;

    /// <summary>Workshop participant the lead was converted into, if any.</summary>
    public int? ConvertedWorkshopParticipantId { get; set; }

    /// <summary>Appointment the lead was converted into, if any.</summary>
    public int? ConvertedAppointmentId { get; set; }
    public DateTime? ConvertedAt { get; set; }

    public DateTime? LastContactedAt { get; set; }
    /// <summary>Stamped with the clinic clock when the lead is created.</summary>
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    /// <summary>
    /// Both timestamps use the clinic clock at construction, not UTC.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

    /// <summary>
    /// A new GUID per instance; entities loaded from storage get theirs overwritten by the stored
    /// value.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; }

    public ServiceLanding? Landing { get; set; }
    public Client? Client { get; set; }
    public WorkshopParticipant? WorkshopParticipant { get; set; }
    public Appointment? Appointment { get; set; }

    /// <summary>Human-facing name shown in staff lists: the contact's own
    /// given name when provided, else the matched client's, else the raw
    /// mobile. Computed, never stored.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(FullName) ? FullName : (Client?.FullName ?? Mobile);

    /// <summary>
    /// Only the status string decides this; the converted ids may be set without it.
    /// </summary>
    public bool IsConverted => Status == LeadStatuses.Converted;

    public string StatusDisplay => LeadStatuses.Label(Status);

    /// <summary>
    /// Unknown statuses get a neutral grey; keep this in step with StatusBadgeForeground.
    /// </summary>
    public string StatusBadgeBackground => Status switch
    {
        LeadStatuses.New => "#E0F2FE",
        LeadStatuses.InProgress => "#FEF3C7",
        LeadStatuses.NoAnswer => "#FFEDD5",
        LeadStatuses.Converted => "#DCFCE7",
        LeadStatuses.Dropped => "#F1F5F9",
        _ => "#F3F4F6"
    };

    public string StatusBadgeForeground => Status switch
    {
        LeadStatuses.New => "#0369A1",
        LeadStatuses.InProgress => "#B45309",
        LeadStatuses.NoAnswer => "#C2410C",
        LeadStatuses.Converted => "#15803D",
        LeadStatuses.Dropped => "#475569",
        _ => "#374151"
    };
}

/// <summary>
/// Status values and their WORK ORDER for staff follow-up (the persian
/// labels and list sorting). "Converted" and "dropped" come last.
/// </summary>
public static class LeadStatuses
{
    public const string New = "new";
    public const string InProgress = "in_progress";
    public const string NoAnswer = "no_answer";
    public const string Converted = "converted";
    public const string Dropped = "dropped";

    /// <summary>
    /// Order here is the work order: NoAnswer sorts before InProgress, unlike the constants above.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        New, NoAnswer, InProgress, Converted, Dropped
    };

    /// <summary>Shown in the manual status picker; "converted" is not
    /// offered here.</summary>
    public static readonly IReadOnlyList<string> ManuallySelectable = new[]
    {
        New, InProgress, NoAnswer, Dropped
    };

    /// <summary>
    /// Ordinal, case-sensitive match against All; null is never known.
    /// </summary>
    public static bool IsKnown(string? status) => status != null && All.Contains(status);

    public static int WorkOrder(string? status)
    {
        // Linear scan over five entries; the index doubles as the sort key.
        for (var i = 0; i < All.Count; i++)
        {
            if (All[i] == status)
            {
                return i;
            }
        }
        // Returns 5 for null or unknown values, placing them after Dropped.
        return All.Count; // unknown -> after every known status
    }

    /// <summary>
    /// Null and unknown values both map to the same "unknown" label.
    /// </summary>
    public static string Label(string? status) => status switch
    {
        New => "تازه",
        InProgress => "در حال پیگیری",
        NoAnswer => "پاسخ نداد",
        Converted => "ثبت‌نام قطعی",
        Dropped => "منصرف شد",
        _ => "نامشخص"
    };
}
