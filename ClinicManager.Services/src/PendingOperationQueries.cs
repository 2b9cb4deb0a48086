using ClinicManager.Core.Sync;
using ClinicManager.Data;

namespace ClinicManager.Services;

/// <summary>
/// A single named definition of a “queued” operation, so every caller — the
/// drain, the progress counter, the pull-side guard — means exactly the same
/// thing by it.
/// </summary>
public static class PendingOperationQueries
{
    /// <summary>
    /// Operations still on their way to the server: waiting to be taken,
    /// currently in the hand of a delivery attempt, or failed but with retries
    /// left.
    /// </summary>
    public static IQueryable<PendingOperation> StillOnTheirWay(this IQueryable<PendingOperation> operations)
        => operations.Where(p => p.Status == OperationStatus.Pending
                                 || p.Status == OperationStatus.Processing
                                 || (p.Status == OperationStatus.Failed && p.RetryCount < p.MaxRetries));
}
