/*
 * Declares room management: create, update, delete and toggle the active flag, list rooms, check
 * availability for a slot and build a room's daily schedule.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for room management and scheduling.
/// </summary>
public interface IRoomService
{
    // CRUD Operations
    Task<List<Room>> GetAllAsync();
    Task<List<Room>> GetActiveAsync();
    Task<Room?> GetByIdAsync(int id);
    Task<Room> CreateAsync(Room room);
    Task<Room> UpdateAsync(Room room);
    Task<bool> DeleteAsync(int id);
    
    // Availability
    Task<List<Room>> GetAvailableAsync(DateTime date, TimeSpan startTime, TimeSpan endTime);
    /// <summary>
    /// The date comes separately from the start and end times, which are TimeSpan values rather
    /// than DateTimes.
    /// </summary>
    Task<bool> IsAvailableAsync(int roomId, DateTime date, TimeSpan startTime, TimeSpan endTime);
    
    // Schedule
    Task<List<RoomScheduleSlot>> GetDailyScheduleAsync(int roomId, DateTime date);
    
    // Toggle active status
    Task<bool> SetActiveAsync(int id, bool isActive);
}
