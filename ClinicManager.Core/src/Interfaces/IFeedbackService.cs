/*
 * Declares submitting feedback with a category and message. Location, route, contact phone, extra
 * diagnostics and cancellation are all optional. Pending reports are exposed through PendingCount
 * and Pending.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IFeedbackService
{
    Task<FeedbackSubmitResult> SubmitAsync(
        FeedbackCategory category,
        string message,
        string? locationKey = null,
        string? locationLabel = null,
        string? route = null,
        string? contactPhone = null,
        IReadOnlyDictionary<string, string>? extraDiagnostics = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an int count, and can be cancelled.
    /// </summary>
    Task<int> FlushPendingAsync(CancellationToken cancellationToken = default);

    int PendingCount { get; }

    IReadOnlyList<FeedbackReport> Pending();
}
