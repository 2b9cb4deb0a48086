/*
 * Checks whether a proposed booking on a given date and time range clashes with existing
 * appointments or with sessions that have no appointment, and returns the first clash with a
 * Persian message for the user. CheckConflictDetailsAsync loads that day's active appointments
 * once and tests them in memory in a fixed order: therapist, then client, then room. It then
 * checks standalone sessions for therapist and client clashes. Messages are built by
 * BuildConflictMessage or inline, and both use FormatTimeRange and the same TimesOverlap rule.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public partial class AppointmentService : IAppointmentService
{
    /// <summary>
    /// Says which check found the clash; None comes with a null message.
    /// </summary>
    private enum ConflictKind
    {
        None = 0,
        Therapist = 1,
        Room = 2,
        Client = 3,
    }

    /// <summary>Slots that only touch, such as 10:00–10:30 and 10:30–11:00, do not overlap.</summary>
    private static bool TimesOverlap(TimeSpan start, TimeSpan end, TimeSpan otherStart, TimeSpan otherEnd) =>
        start < otherEnd && otherStart < end;

    /// <summary>
    /// Formats both ends as hh:mm and passes the whole text through PersianNumber.Convert, so
    /// appointment and session messages show ranges the same way.
    /// </summary>
    private static string FormatTimeRange(TimeSpan start, TimeSpan end) =>
        ClinicManager.Core.Helpers.PersianNumber.Convert($"{start:hh\\:mm} تا {end:hh\\:mm}");

    /// <summary>
    /// Names the booking that holds the slot, in the same words as the session clashes below;
    /// therapist callers are not shown the other client's name.
    /// </summary>
    private static string BuildConflictMessage(ConflictKind kind, Appointment existing, bool isTherapistCaller)
    {
        var range = FormatTimeRange(existing.StartTime, existing.EndTime);
        // A null name makes the switch below leave out the client part of the therapist message;
        // client and room messages still name the therapist or room when one is loaded.
        var clientName = isTherapistCaller ? null : existing.Client?.FullName;
        return kind switch
        {
            ConflictKind.Therapist => $"درمانگر در بازه {range}{(string.IsNullOrWhiteSpace(clientName) ? "" : $" برای «{clientName}»")} نوبت ثبت\u200Cشده دیگری دارد.",
            ConflictKind.Client => $"مراجع در بازه {range}{(string.IsNullOrWhiteSpace(existing.Therapist?.FullName) ? "" : $" با «{existing.Therapist!.FullName}»")} نوبت ثبت\u200Cشده دیگری دارد.",
            _ => $"اتاق{(string.IsNullOrWhiteSpace(existing.Room?.Name) ? "" : $" «{existing.Room!.Name}»")} در بازه {range} نوبت ثبت\u200Cشده دیگری دارد.",
        };
    }

    /// <summary>
    /// Returns the first clash found, so a slot blocked both by the therapist and by the room
    /// reports only the therapist. When ctx is null, a context is created here and disposed in the
    /// finally block; a context passed in is left open for the caller.
    /// </summary>
    private async Task<(ConflictKind Kind, string? Message)> CheckConflictDetailsAsync(
        int therapistId,
        DateTime date,
        TimeSpan startTime,
        TimeSpan endTime,
        int clientId,
        int? roomId,
        ClinicDbContext? ctx,
        int? excludeAppointmentId = null)
    {
        var db = ctx ?? _dbFactory.CreateDbContext();
        try
        {
            // A user whose normalized role is Therapist gets messages without the other client's
            // name.
            var isTherapistCaller = RoleAccess.NormalizeRole(_currentUser?.Current?.Role) == "Therapist";
            // Includes load the client, therapist and room that the messages name. Passing
            // excludeAppointmentId leaves that appointment out, so an existing booking does not
            // clash with itself.
            var query = db.Appointments
                .Include(a => a.Client)
                .Include(a => a.Therapist)
                .Include(a => a.Room)
                .Where(a =>
                    a.AppointmentDate.Date == date.Date &&
                    a.Status != "cancelled" &&
                    a.Status != "no_show" &&
                    !a.IsDeleted &&
                    (excludeAppointmentId == null || a.Id != excludeAppointmentId));

            // The whole day's active appointments are read once, and the three checks below filter
            // this list in memory.
            var candidates = await query.ToListAsync();
            // A therapistId of zero (a service booking without an operator) skips the therapist checks.
            var sameTherapist = candidates.FirstOrDefault(a =>
                therapistId > 0 && a.TherapistId == therapistId && TimesOverlap(startTime, endTime, a.StartTime, a.EndTime));
            if (sameTherapist != null)
            {
                _logger?.LogWarning("Therapist time conflict: TherapistId={TherapistId}, Date={Date}, Time={StartTime}-{EndTime}",
                    therapistId, date, startTime, endTime);
                return (ConflictKind.Therapist, BuildConflictMessage(ConflictKind.Therapist, sameTherapist, isTherapistCaller));
            }

            // A clientId of zero or less skips the client check.
            if (clientId > 0)
            {
                var sameClient = candidates.FirstOrDefault(a =>
                    a.ClientId == clientId && TimesOverlap(startTime, endTime, a.StartTime, a.EndTime));
                if (sameClient != null)
                {
                    _logger?.LogWarning("Client double-booking: ClientId={ClientId}, Date={Date}, Time={StartTime}-{EndTime}",
                        clientId, date, startTime, endTime);
                    return (ConflictKind.Client, BuildConflictMessage(ConflictKind.Client, sameClient, isTherapistCaller));
                }
            }

            // With no room given, room clashes are not checked.
            if (roomId.HasValue)
            {
                var sameRoom = candidates.FirstOrDefault(a =>
                    a.RoomId == roomId && TimesOverlap(startTime, endTime, a.StartTime, a.EndTime));
                if (sameRoom != null)
                {
                    _logger?.LogWarning("Room time conflict: RoomId={RoomId}, Date={Date}, Time={StartTime}-{EndTime}",
                        roomId, date, startTime, endTime);
                    return (ConflictKind.Room, BuildConflictMessage(ConflictKind.Room, sameRoom, isTherapistCaller));
                }
            }

            // Only sessions without an AppointmentId are read, because a session tied to an
            // appointment is already covered by the checks above. Sessions with no actual start
            // time have no position on the clock and are skipped.
            var sessionCandidates = await db.Sessions
                .Include(s => s.Client)
                .Include(s => s.Therapist)
                .Where(s =>
                    !s.IsDeleted &&
                    s.SessionDate.Date == date.Date &&
                    s.Status != "cancelled" &&
                    s.Status != "no_show" &&
                    s.AppointmentId == null &&
                    s.ActualStartTime.HasValue)
                .ToListAsync();

            foreach (var s in sessionCandidates)
            {
                var sStart = s.ActualStartTime!.Value.TimeOfDay;
                // With no actual end, a session is taken to last DurationMinutes but never less
                // than 15. A 10:00 start with duration 0 ends at 10:15, and one with duration 50
                // ends at 10:50.
                var sEnd = s.ActualEndTime.HasValue ? s.ActualEndTime!.Value.TimeOfDay : sStart.Add(TimeSpan.FromMinutes(Math.Max(15, s.DurationMinutes)));
                if (!TimesOverlap(startTime, endTime, sStart, sEnd))
                    continue;

                var existingRange = FormatTimeRange(sStart, sEnd);
                // Sessions are checked only for therapist and client clashes, not for rooms. The
                // first overlapping session that matches either one ends the loop.
                if (therapistId > 0 && s.TherapistId == therapistId)
                {
                    var clientName = isTherapistCaller ? null : s.Client?.FullName;
                    return (ConflictKind.Therapist, $"درمانگر در بازه {existingRange}{(string.IsNullOrWhiteSpace(clientName) ? "" : $" برای «{clientName}»")} جلسه ثبت\u200Cشده دیگری دارد.");
                }

                if (clientId > 0 && s.ClientId == clientId)
                {
                    var therapistName = s.Therapist?.FullName;
                    return (ConflictKind.Client, $"مراجع در بازه {existingRange}{(string.IsNullOrWhiteSpace(therapistName) ? "" : $" با «{therapistName}»")} جلسه ثبت\u200Cشده دیگری دارد.");
                }
            }

            return (ConflictKind.None, null);
        }
        finally
        {
            // Only a context created in this method is disposed, even when a query throws.
            if (ctx == null) db.Dispose();
        }
    }
}
