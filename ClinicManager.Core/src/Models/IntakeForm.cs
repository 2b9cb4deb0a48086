/*
 * Models intake forms sent to clients, with Persian labels for their status and filler, along with
 * result wrappers for send and fetch operations. The send result, with its SMS outcome and public
 * link, is folded into an operation result through FromSend. Success or failure is read from a
 * shared IntakeOperationStatus instead of exceptions. Fetch results carry either a list of forms
 * or an error message.
 */
namespace ClinicManager.Core.Models;

public class IntakeFormRecord
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int CurrentStep { get; set; }
    public bool ConsentAccepted { get; set; }
    public string? FilledBy { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int ResendCount { get; set; }
    public DateTime? LastSentAt { get; set; }
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Only the exact lowercase "completed" counts, so "Completed" would read as not completed.
    /// </summary>
    public bool IsCompleted => Status == "completed";

    /// <summary>
    /// Any status outside the five known ones, including an empty string, is shown as its raw text.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "defined" => "ساخته شد (هنوز ارسال نشده)",
        "sent" => "لینک ارسال شد",
        "in_progress" => "در حال تکمیل توسط مراجع",
        "completed" => "تکمیل شد",
        "expired" => "منقضی/باطل شد",
        _ => Status
    };

    /// <summary>
    /// A null FilledBy, or any other value, shows an em dash.
    /// </summary>
    public string FilledByDisplay => FilledBy switch
    {
        "client" => "خود مراجع",
        "staff" => "کارکنان کلینیک",
        _ => "—"
    };
}

public class IntakeSendResult
{
    public int IntakeFormId { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool SmsSent { get; set; }
    public string? SmsError { get; set; }
    public string? SmsErrorCode { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? PublicUrl { get; set; }
}

public class IntakeOperationResult
{
    public IntakeOperationStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? PublicUrl { get; init; }
    public bool SmsSent { get; init; }
    public bool IsSuccess => Status == IntakeOperationStatus.Success;

    /// <summary>
    /// Always reports Success, even when the SMS was not sent, and copies PublicUrl and SmsSent so
    /// the caller can still show the link to share by hand.
    /// </summary>
    public static IntakeOperationResult FromSend(IntakeSendResult result, string message)
        => new()
        {
            Status = IntakeOperationStatus.Success,
            Message = message,
            PublicUrl = result.PublicUrl,
            SmsSent = result.SmsSent
        };

    public static IntakeOperationResult Ok(string message)
        => new()
        {
            Status = IntakeOperationStatus.Success,
            Message = message
        };

    /// <summary>
    /// The status comes from the caller and IsSuccess compares it with Success, so the caller picks
    /// the failure kind.
    /// </summary>
    public static IntakeOperationResult Failure(IntakeOperationStatus status, string message)
        => new()
        {
            Status = status,
            Message = message
        };
}

public class IntakeFetchResult
{
    /// <summary>
    /// Defaults to an empty array, so a Failed result still exposes a non-null, empty Forms.
    /// </summary>
    public IReadOnlyList<IntakeFormRecord> Forms { get; init; } = Array.Empty<IntakeFormRecord>();
    public IntakeOperationStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsOk => Status == IntakeOperationStatus.Success;

    public static IntakeFetchResult Ok(IReadOnlyList<IntakeFormRecord> forms)
        => new()
        {
            Status = IntakeOperationStatus.Success,
            Forms = forms
        };

    public static IntakeFetchResult Failed(IntakeOperationStatus status, string message)
        => new()
        {
            Status = status,
            ErrorMessage = message
        };
}
