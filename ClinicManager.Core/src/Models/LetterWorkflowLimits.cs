namespace ClinicManager.Core.Models;

/// <summary>
/// Workflow thresholds for letters.
/// </summary>
public static class LetterWorkflowLimits
{
    /// <summary>
    /// A letter may be endorsed at most this many times total.
    /// </summary>
    public const int MaxEndorsements = 4;
}
