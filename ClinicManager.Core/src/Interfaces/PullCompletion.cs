/*
 * Outcome of one pull; LatestDeferredAt defaults to 0 when omitted.
 */
namespace ClinicManager.Core.Interfaces;

public sealed record PullCompletion(
    long StartedAt,
    long SessionGeneration,
    int AppliedCount,
    long LatestDeferredAt = 0);
