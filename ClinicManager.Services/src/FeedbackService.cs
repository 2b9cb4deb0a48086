/*
 * Builds a feedback report, tries to send it through the API client, and on refusal or a
 * network-type failure appends it to a pending list that is mirrored to a JSON outbox file. The
 * list is read from disk once, cached in _pending, and after that only mutated in memory and
 * written back by Save. Every access to the list goes through a single-permit semaphore. The first
 * send in SubmitAsync happens outside that lock, while FlushPendingAsync holds the lock for all of
 * its resends, dropping each report the server accepts and rewriting the file at the end.
 */
using System.Reflection;
using System.Text.Json;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// Hands feedback to the clinic server through <see cref="IApiClient"/>; a report the server
/// does not take now is kept in an outbox file and sent again by <see cref="FlushPendingAsync"/>.
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IApiClient _api;
    private readonly ILogger<FeedbackService>? _logger;
    private readonly string? _outboxPath;
    /// <summary>
    /// One permit: Pending waits on it synchronously, SubmitAsync and FlushPendingAsync wait
    /// asynchronously, and none of them re-enters while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first Load; from then on Load returns this same instance, so changes made
    /// through Load() are what Save writes.
    /// </summary>
    private List<FeedbackReport>? _pending;

    public FeedbackService(IApiClient api, ILogger<FeedbackService>? logger = null, string? outboxPath = null)
    {
        _api = api;
        _logger = logger;
        _outboxPath = outboxPath;
    }

    /// <summary>
    /// Computed on every access rather than stored, and an explicit outboxPath from the constructor
    /// always takes precedence.
    /// </summary>
    private string OutboxPath => _outboxPath ?? Path.Combine(ClinicWorkspace.Root!, "feedback_outbox.json");

    public int PendingCount => Pending().Count;

    public IReadOnlyList<FeedbackReport> Pending()
    {
        _lock.Wait();
        // A copy is returned so callers cannot change the cached list outside the lock.
        try { return Load().ToList(); }
        finally { _lock.Release(); }
    }

    public async Task<FeedbackSubmitResult> SubmitAsync(
        FeedbackCategory category,
        string message,
        string? locationKey = null,
        string? locationLabel = null,
        string? route = null,
        string? contactPhone = null,
        IReadOnlyDictionary<string, string>? extraDiagnostics = null,
        CancellationToken cancellationToken = default)
    {
        var report = new FeedbackReport
        {
            Category = category,
            Message = message?.Trim() ?? string.Empty,
            LocationKey = locationKey,
            LocationLabel = locationLabel,
            Route = route,
            ContactPhone = string.IsNullOrWhiteSpace(contactPhone) ? null : contactPhone.Trim(),
            AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
        };
        // Each supplied key is written by indexer, so it replaces any entry of the same name
        // already in Diagnostics.
        if (extraDiagnostics != null)
            foreach (var (key, value) in extraDiagnostics)
                report.Diagnostics[key] = value;
        // An invalid report is answered at once and is neither sent nor queued.
        if (!report.IsValid())
            return FeedbackSubmitResult.Rejected("متن بازخورد باید دست‌کم سه نویسه داشته باشد.");

        // Only after this attempt fails is the lock taken, so a concurrent flush is not held up by
        // the network call.
        if (await TrySendAsync(report, cancellationToken))
            return FeedbackSubmitResult.Sent();

        await _lock.WaitAsync(cancellationToken);
        try
        {
            Load().Add(report);
            Save();
        }
        finally { _lock.Release(); }
        return FeedbackSubmitResult.Queued();
    }

    public async Task<int> FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var sent = 0;
            // Looping over a copy lets successful reports be removed from the cached list inside
            // the loop.
            foreach (var report in Load().ToList())
            {
                // Cancelling between reports throws before Save, so reports already removed from
                // memory are dropped from the file only at the next Save.
                cancellationToken.ThrowIfCancellationRequested();
                if (!await TrySendAsync(report, cancellationToken)) continue;
                Load().Remove(report);
                sent++;
            }
            Save();
            return sent;
        }
        finally { _lock.Release(); }
    }

    private async Task<bool> TrySendAsync(FeedbackReport report, CancellationToken cancellationToken)
    {
        // Every attempt counts, including the first one in SubmitAsync, so a report queued after
        // one failed submit is stored with Attempts at 1.
        report.Attempts++;
        try
        {
            if (await _api.SubmitFeedbackAsync(report, cancellationToken)) return true;
            report.LastError = "سرور بازخورد را نپذیرفت";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // When the caller cancelled, the exception propagates instead of being recorded; a
            // TaskCanceledException without caller cancellation, such as a timeout, is kept as a
            // failure.
            if (cancellationToken.IsCancellationRequested) throw;
            report.LastError = ex.Message;
            _logger?.LogInformation(ex, "Feedback kept for a later send");
        }
        return false;
    }

    private List<FeedbackReport> Load()
    {
        if (_pending != null) return _pending;
        try
        {
            // A missing file or a file holding JSON null gives an empty list; only JsonException
            // is caught, so I/O errors reach the caller.
            _pending = File.Exists(OutboxPath)
                ? JsonSerializer.Deserialize<List<FeedbackReport>>(File.ReadAllText(OutboxPath), JsonOptions) ?? new()
                : new();
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "Feedback outbox unreadable; starting a new one");
            _pending = new();
        }
        return _pending;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OutboxPath)!);
        var temp = OutboxPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Load(), JsonOptions));
        // Writing a temporary file and then moving it over the outbox leaves the previous outbox
        // whole if the write fails.
        File.Move(temp, OutboxPath, true);
    }
}
