using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Events;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ClinicManager.Services;

public partial class AppointmentService : IAppointmentService
{
    /// <summary>
    /// Updates a session status with the offline-first flush discipline: the
    /// status mutation plus any cascade writes (usage / time-wallet /
    /// package) are staged and committed as ONE batch via
    /// <see cref="OfflineFirstSaveService.SaveAndQueueBatchAsync"/>, which
    /// flushes the tracked-entity cache. Without the flush,
    /// <c>PackageService.ComputeSessionValueAsync</c> (which freezes the
    /// monetary value of a tariff-less session) could read the stale
    /// pre-update snapshot of the parent session from the cache and store a
    /// zero value — permanently, because SessionPayment must then be treated
    /// as immutable.
    /// </summary>
    public async Task<bool> ChangeSessionStatusAsync(int sessionId, string status, string? notes = null, string? reason = null)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanCreateSession, "تغییر وضعیت جلسه");
        if (notes != null)
        {
            // Clinical notes are clinician territory; a rejected field is
            // silently absent from the mutation.
            RoleGuard.Require(_currentUser, RoleAccess.CanEditSessionClinicalNotes, "ویرایش یادداشت بالینی جلسه");
        }
        // The choice-first refund flow leaves a session "pending" until it
        // is explicitly completed or cancelled; terminal decisions only.
        if (status is not ("completed" or "cancelled"))
            throw new ArgumentException("وضعیت جلسه نامعتبر است.");

        // Both entities are read in a short-lived context that is disposed before mutation; the
        // writes are committed by the batch save, not by this context.
        Appointment? linkedAppointment = null;
        Session? session;
        await using (var authDb = _dbFactory.CreateDbContext())
        {
            // A soft-deleted or unknown session returns false instead of throwing.
            session = await authDb.Sessions.FirstOrDefaultAsync(s =>
                s.Id == sessionId && !s.IsDeleted);
            if (session == null)
                return false;

            var current = _currentUser?.Current;
            // Therapist roles may only change sessions whose therapist record is linked to their
            // own user; with no current user this ownership check is skipped.
            if (current != null && RoleAccess.IsTherapistRole(current.Role) &&
                !await authDb.Therapists.AnyAsync(t => t.Id == session.TherapistId &&
                                                       t.UserId == current.Id && !t.IsDeleted))
                throw new UnauthorizedAccessException("فقط وضعیت جلسه خودتان را می توانید تغییر دهید.");

            // A session with a null, zero or negative AppointmentId is treated as standalone and
            // skips the appointment checks and cascade.
            if (session.AppointmentId is > 0)
            {
                linkedAppointment = await authDb.Appointments.FirstOrDefaultAsync(a =>
                    a.Id == session.AppointmentId && !a.IsDeleted);
                // A linked appointment that is gone or belongs to a different client or therapist
                // aborts the whole update rather than cascading to the wrong record.
                if (linkedAppointment == null
                    || linkedAppointment.ClientId != session.ClientId
                    || linkedAppointment.TherapistId != session.TherapistId)
                    throw new InvalidOperationException("نوبت متصل به این جلسه معتبر نیست؛ ابتدا اطلاعات را تازه کنید.");
            }
        }

        // Server-equivalent of SessionOutcomePolicy's structural invariant:
        // a session is a record of something the therapist has already done,
        // so neither the session date nor the linked appointment date may
        // lie after today.
        if (status == "completed"
            && (session.SessionDate.Date > ClinicClock.Today
                || (linkedAppointment?.AppointmentDate.Date is DateTime appointmentDate
                    && appointmentDate > ClinicClock.Today)))
            throw new InvalidOperationException("این جلسه هنوز نرسیده است و نمی توان آن را «تکمیل شده» ثبت کرد.");

        var writes = new List<SyncWrite>();
        if (linkedAppointment != null)
        {
            linkedAppointment.Status = status;
            if (status == "cancelled") { linkedAppointment.CancellationReason = reason; }
            linkedAppointment.UpdatedAt = ClinicClock.Now;
            writes.Add(new SyncWrite(linkedAppointment, OperationType.Update));
            // Cascade writes are built from the mutated appointment, so its status and timestamps
            // must be set before this call.
            writes.AddRange(await BuildLinkedWritesAsync(null, linkedAppointment));

            // The linked writes may already carry this session; mutate that
            // instance so the batch holds a single copy of it.
            session = writes.Select(w => w.Entity).OfType<Session>()
                .FirstOrDefault(s => s.Id == sessionId) ?? session;
        }
        // A cancellation reverses what the session consumed — its package
        // allowance, its withdrawal from the therapist's time wallet — and
        // those reversal writes ride the SAME batch as the status mutation,
        // so a batch that cannot complete fails as one.
        else if (status == "cancelled" && session.SessionPackageId != null)
            writes.AddRange(await BuildPackageReversalWritesAsync(session));

        // A reason is stored only for cancellations; completing a session leaves any earlier
        // CancellationReason as it was.
        session.Status = status;
        // A null notes argument leaves the existing notes untouched, while an empty string clears
        // them.
        if (notes != null) { session.Notes = notes; }
        if (status == "cancelled") { session.CancellationReason = reason; }
        session.UpdatedAt = ClinicClock.Now;
        // Add the session only when no staged write already holds this exact instance, so the
        // batch never carries two updates for one session.
        if (!writes.Any(w => ReferenceEquals(w.Entity, session)))
            writes.Add(new SyncWrite(session, OperationType.Update));

        // Every write must already carry its identity before the batch is
        // committed.
        foreach (var entity in writes.Select(w => w.Entity).OfType<ISyncable>())
        {
            // Entities still on an empty LocalId get a fresh one here, since a batch write has to
            // carry its identity.
            if (entity.LocalId == Guid.Empty) { entity.LocalId = Guid.NewGuid(); }
        }

        // ONE durable queue batch for the status flip and every cascade
        // write together.
        await _offlineFirst.SaveAndQueueBatchAsync(writes, false);

        // Nudge OUTSIDE the batch so a fast push drain does not wait on our
        // own lock.
        _offlineFirst.NudgePush("تغییر وضعیت جلسه");
        // The event goes out only after the batch save returns, so listeners reload data that has
        // already been committed.
        _eventAggregator?.Publish(new DataChangedEvent(DataEntityType.Session, DataChangeType.Updated, sessionId));
        return true;
    }
}
