using System.Collections.Generic;

namespace ClinicManager.Core.Models;

/// <summary>
/// Anonymous user feedback / bug report. NO clinic or patient data
/// goes in here: structured fields plus app diagnostics only.
/// </summary>
public class FeedbackReport
{
    /// <summary>Idempotency key so an offline queue can retry without double reports.</summary>
    public string DedupeKey { get; set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to Other so a report built without an explicit category still has a valid value.
    /// </summary>
    public FeedbackCategory Category { get; set; } = FeedbackCategory.Other;

    /// <summary>The user's own words. No clinic-identifying info is added automatically.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Optional contact info the user entered themselves.</summary>
    public string? ContactPhone { get; set; }

    /// <summary>App diagnostics: a stable location key, a readable label, a recent path and the app version.</summary>
    public string? LocationKey { get; set; }   // e.g. "finance.expenses"
    public string? LocationLabel { get; set; } // e.g. "صفحهٔ هزینه ها > تعریف هزینه"
    public string? Route { get; set; }         // bounded recent path
    public string? AppVersion { get; set; }

    /// <summary>
    /// Stamped at construction in UTC, so a queued retry keeps the original creation time.
    /// </summary>
    public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>Free-form extra key/value pairs.</summary>
    public Dictionary<string, string> Diagnostics { get; set; } = new();

    // --- Offline, dedupe-aware outbox lifecycle ----------
    /// <summary>Submission attempts so far.</summary>
    public int Attempts { get; set; }
    /// <summary>The last transport/server error, kept for the failed row's detail.</summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Whitespace-only or under three trimmed characters is invalid; "  ab " fails, "abc" passes.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(Message) && Message.Trim().Length >= 3;
}

/// <summary>
/// Outcome of handing a report to the outbox: accepted either straight to
/// the network (<see cref="SentNow"/>) or durably queued for a retry later.
/// </summary>
public sealed record FeedbackSubmitResult(bool Accepted, bool SentNow, string Message)
{
    /// <summary>
    /// Sent and Queued both report Accepted; only SentNow tells whether the network was reached.
    /// </summary>
    public static FeedbackSubmitResult Sent() =>
        new(true, true, "بازخورد شما ثبت شد و به تیم lanneza رسید. سپاسگزاریم.");
    public static FeedbackSubmitResult Queued() =>
        new(true, false, "بازخورد شما ذخیره شد. چون اتصال به سرور برقرار نیست، به محض وصل شدن اینترنت خودکار فرستاده می شود.");
    /// <summary>
    /// Rejected is the only outcome with Accepted false; the caller supplies the reason shown.
    /// </summary>
    public static FeedbackSubmitResult Rejected(string message) => new(false, false, message);
}
