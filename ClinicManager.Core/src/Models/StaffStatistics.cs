namespace ClinicManager.Core.Models;

/// <summary>Head counts of the personnel and what is still open for them.</summary>
public class StaffStatistics
{
    public int TotalCount { get; set; }
    public int ActiveCount { get; set; }
    public int InactiveCount { get; set; }
    public int SecretaryCount { get; set; }
    public int TechnicalManagerCount { get; set; }
    public int PendingLeaveCount { get; set; }

    /// <summary>Salaries calculated and not yet paid, and their net total.</summary>
    public int UnpaidSalaryCount { get; set; }
    public decimal TotalUnpaidSalary { get; set; }
}

/// <summary>
/// One staff member's attendance in a Persian month. The average clock times stay null when no
/// time was punched.
/// </summary>
public class AttendanceSummary
{
    public int StaffId { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int WorkingDays { get; set; }
    public int PresentDays { get; set; }
    public int AbsentDays { get; set; }
    public int LeaveDays { get; set; }
    public int HolidayDays { get; set; }
    public decimal TotalWorkedHours { get; set; }
    public decimal TotalOvertimeHours { get; set; }
    public TimeSpan? AverageClockIn { get; set; }
    public TimeSpan? AverageClockOut { get; set; }
}
