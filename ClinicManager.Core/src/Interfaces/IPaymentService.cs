using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for managing payments
/// </summary>
public interface IPaymentService
{
    // CRUD
    Task<Payment?> GetByIdAsync(int id);
    /// <summary>
    /// Returns the stored payment; for a terminal charge that already went through, use
    /// CreateCapturedPosAsync so the payment is linked to its receipt.
    /// </summary>
    Task<Payment> CreateAsync(Payment payment);
    /// <summary>
    /// Creates a payment for an already-captured POS transaction and links it to the
    /// given receipt.
    /// </summary>
    Task<Payment> CreateCapturedPosAsync(Payment payment, Guid receiptId);
    Task<Payment> UpdateAsync(Payment payment);
    /// <summary>Moves a payment to a different session.</summary>
    Task<Payment> RelinkAsync(Payment payment, Session destination);
    /// <summary>Other sessions this payment could be moved to, for the relink picker.</summary>
    Task<List<Session>> GetRelinkDestinationsAsync(Payment payment);
    /// <summary>
    /// Returns false rather than throwing when nothing was deleted, so callers must check the
    /// result.
    /// </summary>
    Task<bool> DeleteAsync(int id);
    
    // Queries
    Task<List<Payment>> GetAllAsync(int skip = 0, int take = 50);
    Task<List<Payment>> GetByClientAsync(int clientId);
    Task<List<Payment>> GetTodayAsync();
    Task<List<Payment>> GetByDateRangeAsync(DateTime startDate, DateTime endDate);
    /// <summary>
    /// Both bounds are optional; a null bound leaves that side of the range open.
    /// </summary>
    Task<List<Payment>> GetByTherapistAsync(int therapistId, DateTime? from = null, DateTime? to = null);
    Task<List<Payment>> SearchAsync(PaymentSearchCriteria criteria);
    /// <summary>
    /// Takes the same criteria as SearchAsync so a paged list and its total count agree.
    /// </summary>
    Task<int> GetSearchCountAsync(PaymentSearchCriteria criteria);
    Task<List<Payment>> GetPendingPaymentsAsync();
    Task<List<Payment>> GetPendingRefundsAsync();
    
    // Summary methods
    Task<decimal> GetClientTotalAsync(int clientId);
    /// <summary>
    /// Debt is a decimal amount per client; GetAllDebtorsAsync gives the clinic-wide list.
    /// </summary>
    Task<decimal> GetClientDebtAsync(int clientId);
    Task<decimal> GetSessionRemainingAsync(int sessionId);
    Task<ClientFinancialSummary> GetClientFinancialSummaryAsync(int clientId);
    Task<List<DebtorSummary>> GetAllDebtorsAsync();
    Task<TherapistFinancialSummary> GetTherapistFinancialSummaryAsync(int therapistId, DateTime from, DateTime to);
    
    // Daily/Today methods
    Task<decimal> GetTodayTotalAsync();
    Task<decimal> GetTotalByDateRangeAsync(DateTime startDate, DateTime endDate);
    
    // Commission
    Task<Payment> CalculateCommissionAsync(Payment payment, int therapistId, int? secondTherapistId = null, decimal? primaryTherapistPercent = null, decimal? secondTherapistPercent = null);
    /// <summary>
    /// Works over one therapist's payments; with many payments this can be a long call.
    /// </summary>
    Task RecalculateAllCommissionsAsync(int therapistId);
    /// <summary>Computes a payment's commission taking <paramref name="registeredBy"/> into
    /// account and returns the payment.</summary>
    Task<Payment> CalculateCommissionForOriginAsync(Payment payment, int therapistId, string registeredBy,
        int? secondTherapistId = null, decimal? primaryTherapistPercent = null, decimal? secondTherapistPercent = null);
    
    // Status management
    Task<bool> ConfirmAsync(int id);
    Task<Payment> VerifyPaymentAsync(int paymentId, int verifiedByUserId);
    Task<bool> RejectAsync(int id, string reason);
    
    // Refund management
    Task<Payment> CreateRefundAsync(int originalPaymentId, decimal amount, string reason, int createdByUserId);
    /// <summary>
    /// Takes an appointment id, not a payment id; the payment to refund is found from the
    /// appointment.
    /// </summary>
    Task<Payment> ProcessAppointmentCancellationRefundAsync(int appointmentId, int createdByUserId);
    
    // Audit trail
    Task<List<PaymentAuditLog>> GetAuditLogsAsync(int paymentId);
    /// <summary>
    /// Old and new values are nullable strings, so an action with nothing to compare can still be
    /// logged.
    /// </summary>
    Task LogActionAsync(int paymentId, string action, string? oldValues, string? newValues, int userId, string userName);
    
    // Reports
    Task<DailyFinancialReport> GetDailyReportAsync(DateTime date);
    Task<MonthlyFinancialReport> GetMonthlyReportAsync(int year, int month);
}
