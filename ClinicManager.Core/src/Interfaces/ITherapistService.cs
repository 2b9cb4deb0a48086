/*
 * Declares the contract for therapist records, for dated commission rates and their history, for
 * activity stats and settlements over a date range, for weekly availability and free time slots,
 * and for finding the therapist row that a login user is charged to. Every therapist-scoped method
 * takes the therapist's int id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>Therapist, commission and settlement services.</summary>
public interface ITherapistService
{
    Task<List<Therapist>> GetAllAsync();
    Task<Therapist?> GetByIdAsync(int id);
    Task<List<Therapist>> GetActiveAsync();
    Task<List<Therapist>> SearchAsync(string query);
    Task<Therapist> CreateAsync(Therapist therapist);
    Task<Therapist> UpdateAsync(Therapist therapist);
    /// <summary>
    /// Self-service profile save used by the therapist's own edit dialog.
    /// </summary>
    Task<Therapist?> UpdateOwnProfessionalProfileAsync(Therapist therapist);
    Task<bool> DeleteAsync(int id);
    Task<bool> SetActiveAsync(int id, bool isActive);

    Task<decimal> GetCurrentCommissionAsync(int therapistId);
    Task<EffectiveCommission> GetEffectiveCommissionAsync(int therapistId);
    Task<decimal> GetClinicDefaultCommissionAsync();
    /// <summary>
    /// The date argument, together with effectiveFrom in SetCommissionAsync, lets a rate change
    /// without altering the rate already in force on earlier dates.
    /// </summary>
    Task<decimal> GetCommissionAtDateAsync(int therapistId, DateTime date);
    /// <summary>
    /// clinicSharePercent names the clinic's share. The self-booked rate is a separate optional
    /// value, paired with the updateSelfBooked flag, which defaults to false.
    /// </summary>
    Task<TherapistCommission> SetCommissionAsync(
        int therapistId, decimal clinicSharePercent, DateTime effectiveFrom,
        string? notes = null, int? createdByUserId = null,
        bool updateSelfBooked = false, decimal? selfBookedClinicSharePercent = null);
    Task<CommissionRatePair> GetCommissionRatesAsync(int therapistId);
    Task<CommissionRatePair> GetClinicDefaultRatesAsync();
    Task<List<TherapistCommission>> GetCommissionHistoryAsync(int therapistId);

    Task<TherapistStats> GetStatsAsync(int therapistId, DateTime from, DateTime to);

    Task<List<TherapistSettlement>> GetSettlementsAsync(int therapistId);
    Task<TherapistSettlement> CreateSettlementAsync(TherapistSettlement settlement);
    Task<TherapistSettlement> UpdateSettlementAsync(TherapistSettlement settlement);
    /// <summary>
    /// Returns a TherapistSettlementCalculation, a different type from the TherapistSettlement rows
    /// that CreateSettlementAsync and UpdateSettlementAsync take.
    /// </summary>
    Task<TherapistSettlementCalculation> CalculateSettlementAsync(
        int therapistId, DateTime periodStart, DateTime periodEnd);

    Task<TherapistAvailability?> GetAvailabilityAsync(int therapistId, DateTime date);
    Task<List<TherapistAvailability>> GetWeeklyScheduleAsync(int therapistId);
    Task<TherapistAvailability> SetAvailabilityAsync(TherapistAvailability availability);
    /// <summary>
    /// The calendar day and the time-of-day range are passed separately, as a DateTime and two
    /// TimeSpans.
    /// </summary>
    Task<bool> IsAvailableAsync(int therapistId, DateTime date, TimeSpan startTime, TimeSpan endTime);
    /// <summary>
    /// Callers that omit slotDurationMinutes get 45-minute slots.
    /// </summary>
    Task<List<TimeSlot>> GetAvailableTimeSlotsAsync(int therapistId, DateTime date, int slotDurationMinutes = 45);
    Task<bool> DeleteAvailabilityAsync(int availabilityId);

    /// <summary>
    /// Resolve the TherapistId of the Therapist row that should be charged for the
    /// given user. Returns null when no charge target exists.
    /// </summary>
    Task<int?> ResolveTherapistIdForUserAsync(User? user);
}
