/*
 * Appointment status changes and appointment queries, which read through short-lived database
 * contexts from _dbFactory. Cancelling and marking a no-show load the row, edit it after its
 * context is disposed, then save it with any writes from BuildLinkedWritesAsync as one batch
 * through _offlineFirst, which is then nudged to push. Slot and today-count queries ask the API
 * first while _offlineFirst reports online, and fall back to local tables if it is offline or the
 * call throws. CacheAppointmentAsync stores server copies locally behind _writeGate.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public partial class AppointmentService : IAppointmentService
{
    /// <summary>
    /// Returns false only when no row has this id. The row is not deleted but set to "cancelled"
    /// with its reason and time. It is saved with its linked writes in one batch, and a change
    /// event is published if an aggregator exists.
    /// </summary>
    public async Task<bool> CancelAsync(int id, string reason)
    {
        Appointment? appointment;
        using (var db = _dbFactory.CreateDbContext())
        {
            // The context is disposed straight after this read, so the edits below are not tracked
            // by it and are only persisted by the batch save.
            appointment = await db.Appointments.FirstOrDefaultAsync(x => x.Id == id);
        }
        if (appointment is null) return false;

        appointment.Status = "cancelled";
        appointment.CancellationReason = reason;
        appointment.UpdatedAt = ClinicClock.Now;

        var writes = new List<Core.Sync.SyncWrite>
        {
            new(appointment, Core.Sync.OperationType.Update)
        };
        writes.AddRange(await BuildLinkedWritesAsync(appointment: appointment));

        await _offlineFirst.SaveAndQueueBatchAsync(writes);
        _offlineFirst.NudgePush("لغو نوبت");
        _eventAggregator?.Publish(new ClinicManager.Core.Events.DataChangedEvent(ClinicManager.Core.Events.DataEntityType.Appointment, ClinicManager.Core.Events.DataChangeType.Updated, id));
        return true;
    }

    /// <summary>
    /// Same flow as CancelAsync with status "no_show", but no change event is published.
    /// </summary>
    public async Task<bool> MarkNoShowAsync(int id, string? reason = null)
    {
        Appointment? appointment;
        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments.FirstOrDefaultAsync(x => x.Id == id);
        }
        if (appointment is null) return false;

        appointment.Status = "no_show";
        // A null reason leaves any earlier CancellationReason in place instead of clearing it.
        if (reason is not null) appointment.CancellationReason = reason;
        appointment.UpdatedAt = ClinicClock.Now;

        var writes = new List<Core.Sync.SyncWrite>
        {
            new(appointment, Core.Sync.OperationType.Update)
        };
        writes.AddRange(await BuildLinkedWritesAsync(appointment: appointment));

        await _offlineFirst.SaveAndQueueBatchAsync(writes);
        _offlineFirst.NudgePush("ثبت عدم حضور");
        return true;
    }

    public async Task<List<TimeSlot>> GetAvailableSlotsAsync(int therapistId, DateTime date)
    {
        try
        {
            // When offline the API is not tried; when online, a thrown call is logged and the
            // local computation below is used instead.
            if (_offlineFirst.IsOnline)
            {
                return await _apiClient.GetAvailableSlotsAsync(therapistId, date);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        using var db = _dbFactory.CreateDbContext();
        // Takes the first clinic that is not deleted. If none exists, empty working-day and
        // holiday lists are passed on.
        var clinic = await db.Clinics
            .AsNoTracking()
            .Include(c => c.WorkingDays)
            .Include(c => c.Holidays)
            .AsSplitQuery()
            .FirstOrDefaultAsync(c => !c.IsDeleted);
        // Availability is matched by weekday, so a Monday date uses every Monday entry for the
        // therapist.
        var availability = await db.TherapistAvailabilities
            .AsNoTracking()
            .Where(a => a.TherapistId == therapistId && a.DayOfWeek == date.DayOfWeek && !a.IsDeleted)
            .ToListAsync();
        var appointments = await db.Appointments
            .AsNoTracking()
            .Where(a => a.TherapistId == therapistId && a.AppointmentDate.Date == date.Date && !a.IsDeleted)
            .ToListAsync();

        // Slot computation is delegated with the constant 45 and the current clinic clock, plus
        // the day's non-deleted appointments.
        return TherapistFirstFree.Slots(
            therapistId, date, 45, ClinicClock.Now,
            availability, clinic?.WorkingDays ?? Array.Empty<WorkingDay>(),
            clinic?.Holidays ?? Array.Empty<Holiday>(), appointments);
    }

    public async Task<List<Appointment>> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Newest appointment date first, with therapist, room and package loaded for display.
        return await db.Appointments
            .Include(a => a.Therapist)
            .Include(a => a.Room)
            .Include(a => a.SessionPackage)
            .Where(a => a.ClientId == clientId && !a.IsDeleted)
            .OrderByDescending(a => a.AppointmentDate)
            .ToListAsync();
    }

    public async Task<List<Appointment>> GetByPackageAsync(int sessionPackageId)
    {
        try
        {
            using var db = _dbFactory.CreateDbContext();
            // Ordering runs in memory after loading, by date and then start time; any failure is
            // logged and yields an empty list rather than an exception.
            return (await db.Appointments
                .Include(a => a.Therapist)
                .Include(a => a.Room)
                .Include(a => a.SessionPackage)
                .Where(a => a.SessionPackageId == sessionPackageId && !a.IsDeleted)
                .ToListAsync())
                .OrderBy(a => a.AppointmentDate)
                .ThenBy(a => a.StartTime)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading appointments for package {PackageId}", sessionPackageId);
            return new List<Appointment>();
        }
    }

    public async Task<List<Appointment>> GetByTherapistAsync(int therapistId, DateTime? date = null)
    {
        using var db = _dbFactory.CreateDbContext();
        var query = db.Appointments
            .Include(a => a.Client)
            .Include(a => a.Room)
            .Include(a => a.SessionPackage)
            .Where(a => a.TherapistId == therapistId && !a.IsDeleted);

        // Without a date every non-deleted appointment of the therapist is returned.
        if (date.HasValue)
            query = query.Where(a => a.AppointmentDate.Date == date.Value.Date);

        // Sorted in memory by StartTime only, so with no date filter appointments from different
        // days interleave by time of day.
        return (await query.ToListAsync()).OrderBy(a => a.StartTime).ToList();
    }

    public async Task<int> GetTodayCountAsync()
    {
        try
        {
            if (_offlineFirst.IsOnline)
            {
                // The online count is the length of the list GetTodayAsync returns.
                var remoteToday = await GetTodayAsync();
                return remoteToday.Count;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "API call failed, falling back to local data");
        }

        using var db = _dbFactory.CreateDbContext();
        // The local count includes every status, cancelled and no-show too, as long as the row is
        // not deleted.
        return await db.Appointments
            .CountAsync(a => a.AppointmentDate.Date == ClinicClock.Today && !a.IsDeleted);
    }

    private async Task CacheAppointmentAsync(Appointment appointment)
    {
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var existing = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointment.Id);

            // A new row is added as Synced, with a fresh LocalId if it has none.
            if (existing is null)
            {
                if (appointment.LocalId == Guid.Empty) appointment.LocalId = Guid.NewGuid();
                appointment.SyncStatus = Core.Sync.SyncStatus.Synced;
                appointment.LastSyncedAt = ClinicClock.Now;
                db.Appointments.Add(appointment);
            }
            else if (existing.SyncStatus == Core.Sync.SyncStatus.Synced)
            {
                // SetValues would copy the incoming LocalId, so the stored one is kept and put
                // back.
                var localId = existing.LocalId;
                db.Entry(existing).CurrentValues.SetValues(appointment);
                existing.LocalId = localId;
                existing.SyncStatus = Core.Sync.SyncStatus.Synced;
                existing.LastSyncedAt = ClinicClock.Now;
            }

            await db.SaveChangesAsync();
        });
    }
}
