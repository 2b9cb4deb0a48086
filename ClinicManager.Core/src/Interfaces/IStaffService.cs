/*
 * Declares staff management, grouped into records and logins, attendance, salary, leave, documents
 * and statistics. Most calls take a staff id, while some attendance, salary, leave and document
 * calls take that row's own id instead. Salary can be computed from a month's attendance, saved,
 * then paid or cancelled. Leave requests can be approved, rejected or cancelled, and there is a
 * check for date conflicts.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for staff/employee management
/// </summary>
public interface IStaffService
{
    // Staff CRUD
    Task<List<Staff>> GetAllAsync();
    Task<Staff?> GetByIdAsync(int id);
    Task<List<Staff>> GetActiveAsync();
    Task<List<Staff>> GetByRoleAsync(string role);
    Task<List<Staff>> SearchAsync(string query);
    Task<Staff> CreateAsync(Staff staff);
    /// <summary>
    /// Creates a staff record together with its login.
    /// </summary>
    Task<Staff?> CreateWithLoginAsync(Staff staff, string plainPassword, IUserService userService);
    Task<Staff> UpdateAsync(Staff staff);
    Task<bool> DeleteAsync(int id);
    Task<bool> SetActiveAsync(int id, bool isActive);
    
    // Validation
    Task<bool> IsNationalIdUniqueAsync(string nationalId, int? excludeId = null);
    /// <summary>
    /// The optional excludeId is passed through so one record can be left out of the uniqueness
    /// check.
    /// </summary>
    Task<bool> IsUsernameUniqueAsync(string username, int? excludeId = null);
    
    // Login
    Task<bool> SetPasswordAsync(int staffId, string password);
    /// <summary>
    /// Unlike SetPasswordAsync, this also takes the current password.
    /// </summary>
    Task<bool> ChangePasswordAsync(int staffId, string currentPassword, string newPassword);
    Task<bool> VerifyPasswordAsync(int staffId, string password);
    Task<Staff?> GetByUsernameAsync(string username);
    
    // Attendance
    Task<StaffAttendance> ClockInAsync(int staffId);
    /// <summary>
    /// Unlike ClockInAsync, this and the break and today lookups return a nullable record, so
    /// callers must handle null.
    /// </summary>
    Task<StaffAttendance?> ClockOutAsync(int staffId);
    Task<StaffAttendance?> StartBreakAsync(int staffId);
    Task<StaffAttendance?> EndBreakAsync(int staffId);
    Task<StaffAttendance?> GetTodayAttendanceAsync(int staffId);
    Task<List<StaffAttendance>> GetMonthlyAttendanceAsync(int staffId, int year, int month);
    Task<List<StaffAttendance>> GetAttendanceRangeAsync(int staffId, DateTime from, DateTime to);
    Task<StaffAttendance> SaveAttendanceAsync(StaffAttendance attendance);
    /// <summary>
    /// Deletes a single attendance row by id.
    /// </summary>
    Task<bool> DeleteAttendanceAsync(int attendanceId);
    Task<AttendanceSummary> GetAttendanceSummaryAsync(int staffId, int year, int month);
    
    // Auto-calculation of salary from attendance
    Task<StaffSalary> CalculateSalaryAsync(int staffId, int year, int month);

    // Salary
    Task<StaffSalary> SaveSalaryAsync(StaffSalary salary);
    /// <summary>
    /// Looks up by staff id, year and month, and the result is nullable.
    /// </summary>
    Task<StaffSalary?> GetSalaryAsync(int staffId, int year, int month);
    Task<List<StaffSalary>> GetSalaryHistoryAsync(int staffId);
    Task<List<StaffSalary>> GetPaidSalariesAsync(DateTime from, DateTime to);
    /// <summary>
    /// Takes a salary row id rather than a staff id, and the result is nullable.
    /// </summary>
    Task<StaffSalary?> PaySalaryAsync(int salaryId, string paymentMethod, string? referenceNumber = null);
    /// <summary>
    /// Cancels a salary.
    /// </summary>
    Task<bool> CancelSalaryAsync(int salaryId);
    /// <summary>
    /// Synchronous and takes no staff id: the result depends only on the base salary and overtime
    /// hours passed in.
    /// </summary>
    decimal CalculateOvertimePay(decimal baseSalary, decimal overtimeHours);
    
    // Leave
    Task<StaffLeave> RequestLeaveAsync(StaffLeave leave);
    Task<StaffLeave?> ApproveLeaveAsync(int leaveId, int approverId);
    Task<StaffLeave?> RejectLeaveAsync(int leaveId, string rejectionNote);
    Task<bool> CancelLeaveRequestAsync(int leaveId);
    Task<List<StaffLeave>> GetLeavesAsync(int staffId);
    Task<List<StaffLeave>> GetPendingLeavesAsync();
    /// <summary>
    /// Returns a whole-number balance for one staff member and one year.
    /// </summary>
    Task<int> GetAnnualLeaveBalanceAsync(int staffId, int year);
    /// <summary>
    /// The optional excludeLeaveId names a leave to leave out of the conflict check.
    /// </summary>
    Task<bool> HasLeaveConflictAsync(int staffId, DateTime startDate, DateTime endDate, int? excludeLeaveId = null);
    
    // Documents
    Task<StaffDocument> UploadDocumentAsync(int staffId, string filePath, string fileType, string? description = null);
    Task<List<StaffDocument>> GetDocumentsAsync(int staffId);
    Task<bool> DeleteDocumentAsync(int documentId);
    Task<StaffDocument?> UpdateDocumentDescriptionAsync(int documentId, string description);
    
    // Statistics
    Task<StaffStatistics> GetStatisticsAsync();
}
