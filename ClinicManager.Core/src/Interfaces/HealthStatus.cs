namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Four health levels: Healthy is the zero default, followed by Warning, Critical and Unknown.
/// </summary>
public enum HealthStatus
{
    Healthy = 0,
    Warning,
    Critical,
    Unknown
}
