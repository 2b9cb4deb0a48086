/*
 * Plain data holders: ClinicSaveResult reports whether a clinic save succeeded, with an optional
 * message and clinic, and WorkingHours holds one day's times, optional break and working flag.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public class ClinicSaveResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Clinic? Clinic { get; set; }
}

public class WorkingHours
{
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public TimeSpan? BreakStartTime { get; set; }
    public TimeSpan? BreakEndTime { get; set; }
    public bool IsWorkingDay { get; set; }
}
