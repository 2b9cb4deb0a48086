namespace ClinicManager.Core.Models;

/// <summary>
/// Result of restoring a clinic backup snapshot.
/// </summary>
public class CloudRestoreResult
{
    /// <summary>
    /// Counts are only meaningful when Success is true; Message carries the reason otherwise.
    /// </summary>
    public bool Success { get; set; }
    public int RestoredClients { get; set; }
    public int RestoredRooms { get; set; }
    public string Message { get; set; } = string.Empty;
}
