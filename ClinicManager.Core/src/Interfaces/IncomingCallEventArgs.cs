/*
 * Event data for an incoming call: the number, the time taken from ClinicClock.Now at construction
 * unless set, and any matched client details.
 */
namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Event args for incoming call
/// </summary>
public class IncomingCallEventArgs : EventArgs
{
    public string PhoneNumber { get; set; } = string.Empty;
    public DateTime CallTime { get; set; } = Time.ClinicClock.Now;
    public string? CallerName { get; set; }
    public int? ClientId { get; set; }
    public bool IsKnownClient { get; set; }
}
