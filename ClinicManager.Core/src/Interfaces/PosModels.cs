namespace ClinicManager.Core.Interfaces;

/// <summary>
/// The line to a card reader: a serial port or a TCP connection. Disposing it closes the line.
/// </summary>
public interface IPosTransport : IDisposable
{
    /// <summary>Where the line goes, for logs and messages.</summary>
    string Description { get; }

    bool IsConnected { get; }

    /// <summary>Raised when the line drops on its own.</summary>
    event EventHandler? OnDisconnected;

    Task ConnectAsync(CancellationToken ct = default);

    Task SendAsync(byte[] data, CancellationToken ct = default);

    /// <summary>
    /// Sends one frame and returns the reply up to the terminator byte and trailerLength bytes
    /// after it, or what arrived when responseTimeout ran out.
    /// </summary>
    Task<byte[]> SendAndReceiveFrameAsync(
        byte[] data,
        byte terminator,
        int trailerLength,
        TimeSpan responseTimeout,
        CancellationToken ct = default);
}

/// <summary>
/// What a driver got from the device. Amounts are in rial. Unconfirmed means the request may have
/// reached the card and its outcome is not known.
/// </summary>
public class PosDriverResult
{
    public bool Success { get; set; }
    public bool Unconfirmed { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>Empty on success; otherwise a code such as "TIMEOUT" or "USER_CANCELLED".</summary>
    public string ErrorCode { get; set; } = string.Empty;
    public long AmountRials { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? Rrn { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? MaskedCardNumber { get; set; }
    public string? TerminalId { get; set; }
    public DateTime? Timestamp { get; set; }
    public string? RawResponse { get; set; }
}

/// <summary>
/// A card payment as the app sees it. The amount is in toman; Error is null on success.
/// </summary>
public class PosResult
{
    public bool Success { get; set; }
    public decimal Amount { get; set; }
    public PosTransactionStatus Status { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? TraceNumber { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? CardNumber { get; set; }
    public DateTime TransactionTime { get; set; }
    public string? Error { get; set; }
}

/// <summary>Outcome of checking the card reader setup, with a Persian message for the user.</summary>
public sealed record PosDiagnosisResult(PosDiagnosis Diagnosis, string Message)
{
    public bool Ok => Diagnosis == PosDiagnosis.Ok;
}

/// <summary>
/// A past transaction looked up on the device by its trace number.
/// </summary>
public class PosTransactionInfo
{
}
