namespace ClinicManager.Core.Scheduling;

/// <summary>
/// The canonical clinic-wide session-length vocabulary (15 minutes … 2 hours
/// in 15-minute steps), plus the duration fallback rule.
///
/// This set concerns the *duration* — how long a new appointment itself is.
/// A 1- or 5-minute session is almost never a real booking, so the finest
/// selectable duration is 15 minutes. It is independent of how finely
/// booking conflicts are detected.
/// </summary>
public static class SessionDurations
{
    public const int Min = 15;
    public const int Max = 120;

    /// <summary>Default length used when neither a therapist nor a clinic
    /// default is available.</summary>
    public const int Fallback = 45;

    /// <summary>True iff <paramref name="minutes"/> falls inside the
    /// selectable <see cref="Min"/>..<see cref="Max"/> range.</summary>
    public static bool IsValid(int minutes) => minutes >= Min && minutes <= Max;

    /// <summary>Resolution chain: the therapist's own default (if in range)
    /// → the clinic default (if positive) → <see cref="Fallback"/>.</summary>
    public static int Resolve(int? therapistDefault, int? clinicDefault = null)
    {
        // A therapist default outside 15–120 is ignored, but a clinic default is only required to
        // be positive, so a clinic value like 200 is returned as is.
        if (therapistDefault is { } t && IsValid(t)) return t;
        if (clinicDefault is { } c && c > 0) return c;
        return Fallback;
    }

    /// <summary>Snaps an off-grid value to the closest canonical option,
    /// ties preferring the smaller one.</summary>
    public static int NearestOption(int minutes)
    {
        // Ties go to the smaller option, so 22 and 23 snap to 15 and 30 respectively, and 22.5
        // cannot occur since the input is an int; values of 120 or above give 120.
        return Options.OrderBy(o => Math.Abs(o - minutes)).ThenBy(o => o).First();
    }

    /// <summary>Single source of truth for the 15-step option list, in
    /// ascending order, as raw whole-number minutes. Callers that need a
    /// display label format each value themselves.</summary>
    public static IReadOnlyList<int> Options { get; } = new[] { 15, 30, 45, 60, 75, 90, 105, 120 };
}
