using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service interface for managing appointments and payments
/// </summary>
public interface IAppointmentService
{
    Task<bool> ChangeSessionStatusAsync(int sessionId, string status, string? notes = null, string? reason = null);
    /// <summary>
    /// When voidLinkedMoney is true, money tied to the appointment is voided along with it; by
    /// default it is left as is.
    /// </summary>
    Task<bool> DeleteAsync(int id, bool voidLinkedMoney = false);
    Task<List<Appointment>> SearchAsync(string query, int limit = 50);
    Task<List<Appointment>> GetByDateAsync(DateTime date);
    Task<List<Appointment>> GetByDateRangeAsync(DateTime startDate, DateTime endDate);
    Task<List<Appointment>> GetTodayAsync();
    Task<Appointment?> GetByIdAsync(int id);
    Task<Appointment?> GetByIdIncludeDeletedAsync(int id);
    /// <summary>
    /// Runs the conflict check that ForceCreateAsync skips.
    /// </summary>
    Task<Appointment> CreateAsync(Appointment appointment);
    /// <summary>
    /// Creates the appointment without the conflict re-check, for an admin who has
    /// deliberately chosen to override a double-booking after being shown it.
    /// </summary>
    Task<Appointment> ForceCreateAsync(Appointment appointment);
    Task<Appointment> UpdateAsync(Appointment appointment);
    Task<bool> CancelAsync(int id, string reason);
    /// <summary>
    /// Marks the appointment's session as no-show.
    /// </summary>
    Task<bool> MarkNoShowAsync(int id, string? reason = null);
    /// <summary>
    /// Slots carry IsAvailable and an optional Reason, so unavailable slots can be returned
    /// alongside free ones.
    /// </summary>
    Task<List<TimeSlot>> GetAvailableSlotsAsync(int therapistId, DateTime date);
    Task<List<Appointment>> GetByClientAsync(int clientId);
    Task<List<Appointment>> GetByTherapistAsync(int therapistId, DateTime? date = null);
    Task<int> GetTodayCountAsync();
    Task<List<Appointment>> GetByPackageAsync(int sessionPackageId);
    /// <summary>
    /// Creates the appointment together with its payment.
    /// </summary>
    Task<AppointmentWithPaymentResult> CreateWithPaymentAsync(Appointment appointment, Payment payment);

    /// <summary>
    /// A short, human-readable reason naming the scheduling conflict for the given slot, or
    /// null when the slot is free. The default implementation reports no conflict.
    /// </summary>
    Task<string?> CheckConflictDetailAsync(
        int therapistId,
        int? roomId,
        int clientId,
        DateTime date,
        TimeSpan startTime,
        TimeSpan endTime,
        int? excludeAppointmentId = null,
        bool checkServerWhenOnline = true,
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}

/// <summary>
/// Result of creating an appointment with payment
/// </summary>
public class AppointmentWithPaymentResult
{
    public bool Success { get; set; }
    public Appointment? Appointment { get; set; }
    public Payment? Payment { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Represents an available time slot
/// </summary>
public class TimeSlot
{
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsAvailable { get; set; } = true;
    public int? RoomId { get; set; }
    public string? Reason { get; set; }
    
    /// <summary>
    /// The hh format wraps at 24 hours, so a TimeSpan of a day or more shows only its hour-of-day
    /// part.
    /// </summary>
    public string Display => $"{StartTime:hh\\:mm} - {EndTime:hh\\:mm}";
    /// <summary>
    /// Truncates to whole minutes; an EndTime before StartTime gives a negative duration.
    /// </summary>
    public int DurationMinutes => (int)(EndTime - StartTime).TotalMinutes;
}
