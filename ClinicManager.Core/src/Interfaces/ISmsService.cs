using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for SMS messaging via provider API
/// </summary>
public interface ISmsService
{
    // Send SMS
    Task<SmsResult> SendAsync(string phoneNumber, string message);
    /// <summary>
    /// Returns one result per number, so a partial failure shows up per recipient.
    /// </summary>
    Task<List<SmsResult>> SendBulkAsync(List<string> phoneNumbers, string message);
    
    // Send appointment reminders
    Task<SmsResult> SendAppointmentReminderAsync(int appointmentId);
    Task<SmsResult> SendAppointmentConfirmationAsync(int appointmentId);
    Task<SmsResult> SendAppointmentCancellationAsync(int appointmentId);
    
    // Credit management
    Task<SmsClinicCredit> GetClinicCreditAsync();
    
    // Bulk with summary
    Task<SmsSendSummary> SendBulkWithSummaryAsync(List<string> phoneNumbers, string message);
    
    // Status check
    Task<SmsStatus> GetStatusAsync(string messageId);
    
    // Outbound SMS history
    Task<List<SmsHistory>> GetHistoryAsync(DateTime? startDate = null, DateTime? endDate = null);
    /// <summary>Paged log list with optional status filter.</summary>
    Task<List<SmsHistory>> GetLogsPagedAsync(int skip, int limit, string? status = null);
    
    // Statistics
    Task<SmsStatsSummary> GetStatsAsync(int days = 30);
    
    // Templates
    Task<List<SmsTemplate>> GetTemplatesAsync();
    
    // Specific templates
    Task<SmsResult> SendWelcomeAsync(int clientId);
    /// <summary>
    /// Takes a client id; the phone number and message come from the client record.
    /// </summary>
    Task<SmsResult> SendBirthdayAsync(int clientId);
    Task<SmsResult> SendReminderTemplateAsync(int appointmentId);
    /// <summary>
    /// The survey link is optional; null sends the message without a caller-supplied link.
    /// </summary>
    Task<SmsResult> SendSurveyAsync(int sessionId, string? surveyLink = null);
}
