/*
 * Declares reading and saving clinic settings, plus working days, holidays and per-date queries
 * for holiday status, working-day status and working hours.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClinicService
{
    /// <summary>
    /// Returns null when no clinic record is found.
    /// </summary>
    Task<Clinic?> GetClinicAsync();

    /// <summary>
    /// Saving returns a ClinicSaveResult rather than the clinic. queueForSync is true unless the
    /// caller passes false.
    /// </summary>
    Task<ClinicSaveResult> SaveClinicAsync(Clinic clinic, bool queueForSync = true);

    Task<bool> IsClinicSetupCompleteAsync();

    Task<List<WorkingDay>> GetWorkingDaysAsync();

    Task<bool> SaveWorkingDaysAsync(List<WorkingDay> workingDays);

    Task<List<Holiday>> GetHolidaysAsync();

    Task<bool> AddHolidayAsync(Holiday holiday);

    Task<bool> RemoveHolidayAsync(int holidayId);

    Task<bool> IsHolidayAsync(DateTime date);

    Task<bool> IsWorkingDayAsync(DateTime date);

    Task<WorkingHours> GetWorkingHoursAsync(DateTime date);
}
