namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Outcome of sending one SMS. A failure carries its reason in Error instead of an exception.
/// </summary>
public class SmsResult
{
    public bool Success { get; set; }
    public string? PhoneNumber { get; set; }

    /// <summary>The server's id for the message; null when it gave none.</summary>
    public string? MessageId { get; set; }
    public string? Error { get; set; }
}
