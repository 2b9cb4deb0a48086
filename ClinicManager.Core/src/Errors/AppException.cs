/*
 * Wraps an application error code in an exception, taking the base message from
 * ErrorMessages.GetMessage and the title, message and recovery text from ErrorMessages.Get. An
 * optional Context dictionary carries debug values, and three formatters turn the exception into a
 * short user text, a user text with recovery advice, or a log line. AppErrors gives one factory
 * per case, each bound to a fixed code such as "AUTH_001" or "PAY_004". Some factories also pass
 * an inner exception, and some put their argument into Context under a fixed key.
 */
namespace ClinicManager.Core.Errors;

/// <summary>
/// Exception پایه برنامه با پشتیبانی از کدهای خطا و ترجمه
/// </summary>
public class AppException : Exception
{
    /// <summary>
    /// کد خطا
    /// </summary>
    public string ErrorCode { get; }

    /// <summary>
    /// اطلاعات خطا
    /// </summary>
    public ErrorInfo ErrorInfo { get; }

    /// <summary>
    /// اطلاعات اضافی برای Debug
    /// </summary>
    public Dictionary<string, object?>? Context { get; }

    /// <summary>
    /// Context stays null here, so GetLogMessage writes only the code and message.
    /// </summary>
    public AppException(string errorCode, Exception? innerException = null)
        : base(ErrorMessages.GetMessage(errorCode), innerException)
    {
        ErrorCode = errorCode;
        ErrorInfo = ErrorMessages.Get(errorCode);
    }

    /// <summary>
    /// Context can still be null through this overload, because ValidationFailed and the id-based
    /// factories pass null when they have nothing to record.
    /// </summary>
    public AppException(string errorCode, Dictionary<string, object?> context, Exception? innerException = null)
        : base(ErrorMessages.GetMessage(errorCode), innerException)
    {
        ErrorCode = errorCode;
        ErrorInfo = ErrorMessages.Get(errorCode);
        Context = context;
    }

    /// <summary>
    /// پیام کاربرپسند با عنوان
    /// </summary>
    public string GetUserMessage()
    {
        // Title and message are separated by one blank line.
        return $"{ErrorInfo.Title}\n\n{ErrorInfo.Message}";
    }

    /// <summary>
    /// پیام کاربرپسند با عملیات پیشنهادی
    /// </summary>
    public string GetUserMessageWithRecovery()
    {
        // Recovery follows after a second blank line, marked with a lightbulb.
        return $"{ErrorInfo.Title}\n\n{ErrorInfo.Message}\n\n💡 {ErrorInfo.Recovery}";
    }

    /// <summary>
    /// پیام دقیق برای لاگ
    /// </summary>
    public string GetLogMessage()
    {
        // Message is the text the base constructor received from
        // ErrorMessages.GetMessage(errorCode).
        var msg = $"[{ErrorCode}] {Message}";
        // Example: DuplicateRecord("Email") logs "[DATA_002] <message> | Context: Field=Email".
        // When Context is null or empty, the " | Context:" part is left out.
        if (Context != null && Context.Count > 0)
        {
            // Values are formatted through string interpolation, so a null value shows as nothing
            // after "=".
            msg += $" | Context: {string.Join(", ", Context.Select(kv => $"{kv.Key}={kv.Value}"))}";
        }
        return msg;
    }
}

/// <summary>
/// Helper برای ایجاد سریع Exception ها
/// </summary>
public static class AppErrors
{
    // ═══ Auth ═══
    public static AppException InvalidCredentials() => new("AUTH_001");
    public static AppException SessionExpired() => new("AUTH_002");
    public static AppException AccessDenied() => new("AUTH_003");
    public static AppException AccountLocked() => new("AUTH_004");
    public static AppException InvalidToken() => new("AUTH_005");

    // ═══ Network ═══
    public static AppException ConnectionFailed(Exception? inner = null) => new("NET_001", inner);
    public static AppException ServerNotResponding() => new("NET_002");
    public static AppException Timeout() => new("NET_003");
    public static AppException ServiceUnavailable() => new("NET_005");

    // ═══ Sync ═══
    public static AppException SyncFailed(Exception? inner = null) => new("SYNC_001", inner);
    public static AppException ConflictDetected() => new("SYNC_002");
    public static AppException InsufficientStorage() => new("SYNC_003");

    // ═══ Data ═══
    public static AppException ValidationFailed(Dictionary<string, object?>? context = null) => new("DATA_001", context);
    /// <summary>
    /// DuplicateRecord, NotFound and RequiredFieldMissing each store their single argument under a
    /// fixed key ("Field" or "Entity"), so it appears in the log line.
    /// </summary>
    public static AppException DuplicateRecord(string field) => new("DATA_002", new Dictionary<string, object?> { ["Field"] = field });
    public static AppException NotFound(string entity) => new("DATA_003", new Dictionary<string, object?> { ["Entity"] = entity });
    public static AppException RequiredFieldMissing(string field) => new("DATA_004", new Dictionary<string, object?> { ["Field"] = field });

    // ═══ Client ═══
    public static AppException ClientNotFound(int? id = null) => new("CLT_001", id.HasValue ? new Dictionary<string, object?> { ["ClientId"] = id.Value } : null);
    /// <summary>
    /// The phone is stored in Context, so it ends up in the log message.
    /// </summary>
    public static AppException DuplicatePhone(string phone) => new("CLT_002", new Dictionary<string, object?> { ["Phone"] = phone });

    // ═══ Appointment ═══
    public static AppException AppointmentNotFound(int? id = null) => new("APT_001", id.HasValue ? new Dictionary<string, object?> { ["AppointmentId"] = id.Value } : null);
    public static AppException TimeConflict() => new("APT_002");
    public static AppException RoomOccupied() => new("APT_003");
    public static AppException TherapistBusy() => new("APT_004");
    public static AppException PastDateTime() => new("APT_005");

    // ═══ Session ═══
    public static AppException SessionNotFound(int? id = null) => new("SES_001", id.HasValue ? new Dictionary<string, object?> { ["SessionId"] = id.Value } : null);
    public static AppException SessionAlreadyCompleted() => new("SES_002");

    // ═══ Payment ═══
    public static AppException PaymentNotFound() => new("PAY_001");
    public static AppException InvalidAmount() => new("PAY_002");
    public static AppException PosConnectionFailed() => new("PAY_003");
    public static AppException TransactionFailed() => new("PAY_004");

    // ═══ License ═══
    public static AppException InvalidLicense() => new("LIC_001");
    public static AppException LicenseExpired() => new("LIC_002");

    // ═══ System ═══
    public static AppException InternalError(Exception? inner = null) => new("SYS_001", inner);
    public static AppException OperationCancelled() => new("SYS_002");
    /// <summary>
    /// SYS_999 is the catch-all code; it may carry the original exception as the inner exception.
    /// </summary>
    public static AppException Unknown(Exception? inner = null) => new("SYS_999", inner);
}
