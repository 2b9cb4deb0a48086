using ClinicManager.Core.Models;

namespace ClinicManager.Core.Scheduling;

/// <summary>
/// A therapist row enriched with its own first free slot.
/// <see cref="FirstFreeDate"/> stays <c>null</c> — never faked, and
/// <b>never "today"</b> — when a therapist has no bookable day at all, so a
/// caller can instead show a caption and disable its search button.
/// </summary>
public sealed record TherapistFirstFreeEntry(
    Therapist Therapist,
    DateTime? FirstFreeDate,
    TimeSpan? FirstFreeStart,
    bool HasOwnAvailability);
