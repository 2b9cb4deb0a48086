/*
 * Moves one appointment to a different client, together with its live sessions and any payments
 * and refunds tied to them. ReassignAsync runs a chain of guards and returns a failure message at
 * the first one that trips. The guards cover a package link, the same client, a missing or deleted
 * target, clinical notes, package usage, money owned by someone else and a time clash on the
 * destination. Only when every guard passes are the loaded entities edited in memory and handed as
 * one batch of update writes to the offline-first service.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// Reassign a clinic-visit appointment (its sessions + payments + refunds) to a
/// different client.
/// </summary>
public class SessionClientReassignService : ISessionClientReassignService
{
    /// <summary>
    /// A new context is created for each call, so entities loaded in one reassignment are never
    /// shared with another.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// Receives the batch of writes; the method never calls SaveChanges on its own context.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// Optional, so every use goes through the null-conditional operator.
    /// </summary>
    private readonly ILogger<SessionClientReassignService>? _logger;

    public SessionClientReassignService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ILogger<SessionClientReassignService>? logger = null)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _logger = logger;
    }

    /// <summary>
    /// Returns Fail with a user-facing message at the first failing guard, or Ok with the target's
    /// label and the counts of moved sessions, payments and refunds.
    /// </summary>
    public async Task<ReassignOutcome> ReassignAsync(int appointmentId, int newClientId)
    {
        using var db = _dbFactory.CreateDbContext();

        var appointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
        if (appointment == null)
            return ReassignOutcome.Fail("این نوبت پیدا نشد.");

        // ── Hard fail closed: things we will NOT silently move ──────────────
        if (appointment.SessionPackageId != null)
            return ReassignOutcome.Fail(
                "این نوبت جزو پکیج مراجع است و به پرونده دیگری منتقل نمی‌شود؛ " +
                "اگر لازم است، همین جلسه را لغو و پول را عودت دهید");

        // Picking the current client is reported as a failure rather than treated as a silent
        // no-op.
        if (appointment.ClientId == newClientId)
            return ReassignOutcome.Fail("این نوبت از قبل برای همین مراجع ثبت شده است.");

        var target = await db.Clients.FirstOrDefaultAsync(
            c => c.Id == newClientId && !c.IsDeleted);
        if (target == null)
            return ReassignOutcome.Fail("مراجع انتخاب شده پیدا نشد یا حذف شده است.");

        // Only live (not soft-deleted) sessions of the appointment are moved.
        var sessions = await db.Sessions
            .Where(s => s.AppointmentId == appointmentId && !s.IsDeleted)
            .OrderBy(s => s.Id)
            .ToListAsync();
        // These ids drive the later lookups of notes, package usages, payments and refunds.
        var sessionIds = sessions.Select(s => s.Id).ToList();

        // ── Clinical / package / money content guards ──────────────────────
        var hasClinicalContent = sessionIds.Count > 0 &&
            await db.SessionNotes.Where(n => sessionIds.Contains(n.SessionId) && !n.IsDeleted)
                .ToListAsync() is var notes
                ? notes.Any(HasNoteContent)
                  || sessions.Any(HasClinicalContent)
                : sessions.Any(HasClinicalContent);
        // True if any live note of these sessions has a filled field, or any session has filled
        // clinical text. With no sessions the notes query is skipped, and the check runs over an
        // empty list, which yields false.
        if (hasClinicalContent)
            return ReassignOutcome.Fail(
                "این جلسه یادداشت بالینی دارد و یادداشت درباره همان فردی است که در " +
                "جلسه حاضر بوده؛ انتقالش به پرونده شخص دیگر درست نیست.\n\n" +
                "ابتدا یادداشت بالینی را از جلسه بردارید، سپس مراجع را اصلاح کنید.");

        // A session linked to a package directly short-circuits the usage query below.
        var isPackage = sessions.Any(s => s.SessionPackageId != null);

        var usageExists = isPackage || (sessionIds.Count > 0 &&
            await db.SessionPackageUsages.AnyAsync(
                u => sessionIds.Contains(u.SessionId) && !u.IsDeleted));
        if (usageExists)
            return ReassignOutcome.Fail(
                "این جلسه از پکیج جلسات مراجع قبلی مصرف شده است. ابتدا مصرف پکیج را " +
                "برگردانید، سپس مراجع را اصلاح کنید.");

        // A payment is picked up through the appointment or through one of its sessions. A row
        // matching both still comes back once.
        var payments = await db.Payments
            .Where(p => !p.IsDeleted && (p.AppointmentId == appointmentId ||
                        (p.SessionId != null && sessionIds.Contains(p.SessionId.Value))))
            .ToListAsync();
        var paymentIds = payments.Select(p => p.Id).ToList();

        // A refund is picked up through a moved session or through one of the payments just
        // loaded.
        var refunds = await db.Refunds
            .Where(r => !r.IsDeleted && ((r.SessionId != null && sessionIds.Contains(r.SessionId.Value))
                        || (r.PaymentId != null && paymentIds.Contains(r.PaymentId.Value))))
            .ToListAsync();

        // Any attached money row that does NOT belong to the old client means
        // this is no longer a simple single-client visit → do not proceed.
        if (payments.Any(p => p.ClientId != appointment.ClientId) ||
            refunds.Any(r => r.ClientId != appointment.ClientId))
            return ReassignOutcome.Fail(
                "به این نوبت پولی وصل است که مال مراجع دیگری است؛ جابه‌جا کردن خودکارش " +
                "درست نیست. ابتدا آن رسید را در بخش مالی بررسی و اصلاح کنید.");

        // Destination must be free at that hour (live appointments only, and not
        // this one — it hasn't been re-pointed yet so it can never match itself).
        if (!IsFree(appointment.Status))
        {
            // The check only runs when this appointment still occupies time. It loads the
            // destination's other live appointments on the same calendar day, from midnight up to
            // the next midnight.
            var day = appointment.AppointmentDate.Date;
            var conflict = await db.Appointments
                .Where(a => a.ClientId == newClientId && a.Id != appointmentId && !a.IsDeleted
                            && a.AppointmentDate >= day && a.AppointmentDate < day.AddDays(1))
                .ToListAsync();
            // Overlap uses strict comparisons, so back-to-back slots do not clash: one ending at
            // 10:00 and another starting at 10:00 pass. Cancelled and no-show appointments on the
            // destination are ignored.
            if (conflict.Any(o => !IsFree(o.Status)
                                  && appointment.StartTime < o.EndTime
                                  && o.StartTime < appointment.EndTime))
                return ReassignOutcome.Fail("مراجع انتخاب‌شده در همین ساعت نوبت دیگری دارد.");
        }

        // Next session number after the highest existing one on the destination.
        var baseNumber = (await db.Sessions
            .Where(s => s.ClientId == newClientId && !s.IsDeleted)
            .MaxAsync(s => (int?)s.SessionNumber) ?? 0) + 1;

        // One timestamp is shared by every row updated in this reassignment.
        var ev = ClinicClock.Now;
        var writes = new List<SyncWrite>();

        // Captured before overwriting so the log can show the old owner.
        var oldClientId = appointment.ClientId;
        appointment.ClientId = newClientId;
        appointment.UpdatedAt = ev;
        writes.Add(new SyncWrite(appointment, OperationType.Update));

        foreach (var s in sessions)
        {
            s.ClientId = newClientId;
            // Moved sessions are renumbered in Id order after the destination's highest live
            // number. A maximum of 4 gives 5 and 6 to two sessions; a client with no sessions
            // starts at 1.
            s.SessionNumber = baseNumber++;
            s.UpdatedAt = ev;
            writes.Add(new SyncWrite(s, OperationType.Update));
        }
        foreach (var p in payments)
        {
            p.ClientId = newClientId;
            p.UpdatedAt = ev;
            writes.Add(new SyncWrite(p, OperationType.Update));
        }
        foreach (var r in refunds)
        {
            r.ClientId = newClientId;
            r.UpdatedAt = ev;
            writes.Add(new SyncWrite(r, OperationType.Update));
        }

        // All edits are collected first and submitted in a single call, after every guard has
        // passed.
        await _offlineFirst.SaveAndQueueBatchAsync(writes, true);

        _logger?.LogInformation(
            "Session client reassigned: appointment={ApptId} {From} → {To} " +
            "(sessions={S}, payments={P}, refunds={R})",
            appointmentId, oldClientId, newClientId,
            sessions.Count, payments.Count, refunds.Count);

        // The counts come from the lists loaded above, so they match the rows included in the
        // batch.
        return ReassignOutcome.Ok(target.ListLabel, sessions.Count, payments.Count, refunds.Count);
    }

    // ── Pure decision helpers (unit-testable) ───────────────────────────────

    /// <summary>Cancelled / no-show no longer occupy the client's timeline.</summary>
    private static bool IsFree(string? status) =>
        string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "no_show", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A field that is null, empty or only whitespace counts as empty.
    /// </summary>
    private static bool HasClinicalContent(Session s) =>
        !string.IsNullOrWhiteSpace(s.Notes)
        || !string.IsNullOrWhiteSpace(s.PrivateNotes)
        || !string.IsNullOrWhiteSpace(s.MainTopics)
        || !string.IsNullOrWhiteSpace(s.Homework)
        || !string.IsNullOrWhiteSpace(s.NextSessionGoals)
        || !string.IsNullOrWhiteSpace(s.MoodRating);

    /// <summary>
    /// Besides text fields, a set ProgressRating or NextSessionDate alone is enough to count as
    /// content.
    /// </summary>
    private static bool HasNoteContent(SessionNote n) =>
        !string.IsNullOrWhiteSpace(n.Subjective)
        || !string.IsNullOrWhiteSpace(n.Objective)
        || !string.IsNullOrWhiteSpace(n.Assessment)
        || !string.IsNullOrWhiteSpace(n.Plan)
        || !string.IsNullOrWhiteSpace(n.ReportedEmotions)
        || !string.IsNullOrWhiteSpace(n.MoodState)
        || !string.IsNullOrWhiteSpace(n.CooperationLevel)
        || !string.IsNullOrWhiteSpace(n.CognitiveState)
        || !string.IsNullOrWhiteSpace(n.AlertSymptoms)
        || n.ProgressRating.HasValue
        || !string.IsNullOrWhiteSpace(n.DiagnosisCodes)
        || !string.IsNullOrWhiteSpace(n.InterventionsUsed)
        || !string.IsNullOrWhiteSpace(n.Homework)
        || n.NextSessionDate.HasValue
        || !string.IsNullOrWhiteSpace(n.AdditionalNotes);
}
