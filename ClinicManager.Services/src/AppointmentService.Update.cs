/*
 * Validates an edit to an appointment, saves it, and carries the change to the sessions recorded
 * from it and to their packages, all in one queued sync batch. UpdateAsync runs the field checks,
 * loads the stored row, checks the referenced client, therapist and room and settles the service
 * contract and fee. It then keeps package-bound fees and discounts, runs local and then server
 * conflict checks when the slot changed, and enforces the edit version before building the writes.
 * Each helper opens its own short-lived context from the factory. IsPostedShareLocked is a
 * standalone check of whether a payment's share falls inside a posted therapist settlement.
 */
using ClinicManager.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using System.Text.Json;

namespace ClinicManager.Services;

public partial class AppointmentService : IAppointmentService
{
    /// <summary>اعتبارسنجی ارزش\u200Cها</summary>
    private void ValidateAppointment(Appointment appointment, bool isUpdate = false)
    {
        // Errors are collected rather than thrown one by one, so the caller gets every field
        // problem at once in a single ArgumentException joined by newlines.
        var errors = new List<string>();

        if (appointment.ClientId <= 0) errors.Add("مراجع الزامی است.");
        // A service booking may go without an operator (therapist 0); a therapy session may not.
        if (appointment.TherapistId <= 0 && !appointment.IsServiceAppointment) errors.Add("درمانگر الزامی است.");
        if (appointment.StartTime >= appointment.EndTime) errors.Add("زمان شروع باید قبل از زمان پایان باشد.");

        // When start is not before end the duration is zero or negative, so the same booking also
        // fails the 15-minute rule. For example, 10:00 to 09:30 gives -30 minutes and reports two
        // errors.
        var duration = appointment.EndTime - appointment.StartTime;
        // The limits are inclusive: exactly 15 minutes or exactly 4 hours passes, while 14 minutes
        // or 4 hours 1 minute fails.
        if (duration.TotalMinutes < 15) errors.Add("مدت نوبت باید حداقل ۱۵ دقیقه باشد.");
        if (duration.TotalHours > 4) errors.Add("مدت نوبت نمی‌تواند بیش از ۴ ساعت باشد.");

        if (errors.Count > 0)
            throw new ArgumentException(string.Join("\n", errors));
    }

    /// <summary>
    /// Uses a separate context from the one used for the reference checks, and any exception from
    /// the discount check reaches the caller unchanged.
    /// </summary>
    private async Task ValidateDiscountBearerAsync(Appointment appointment)
    {
        using var db = _dbFactory.CreateDbContext();
        await DiscountReceiptContext.ValidateAppointmentAsync(db, appointment);
    }

    /// <summary>
    /// A reference is only looked up when it is new or differs from the stored row. An edit that
    /// keeps a client who has since been deleted still passes. After the reference checks, this
    /// method also rewrites TherapyServiceContract and may set CustomFee on the passed appointment.
    /// </summary>
    private async Task ValidateReferencedEntitiesAsync(Appointment appointment, Appointment? existing = null)
    {
        var errors = new List<string>();
        using var db = _dbFactory.CreateDbContext();
        if (existing is null || existing.ClientId != appointment.ClientId)
        {
            var client = await db.Clients.AnyAsync(c => c.Id == appointment.ClientId && !c.IsDeleted);
            if (!client) errors.Add("مراجع انتخاب‌شده یافت نشد یا حذف شده است.");
        }

        // A zero therapist on a service booking means no operator was chosen, so no lookup is made.
        if (appointment.TherapistId > 0 && (existing is null || existing.TherapistId != appointment.TherapistId))
        {
            var therapist = await db.Therapists.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == appointment.TherapistId && !t.IsDeleted);
            // An inactive therapist is refused only for bookings dated today or later by the
            // clinic clock, so past-dated bookings can still name them.
            if (therapist is null)
                errors.Add("درمانگر انتخاب‌شده یافت نشد یا حذف شده است.");
            else if (!therapist.IsActive && appointment.AppointmentDate.Date >= ClinicClock.Now.Date)
                errors.Add("این درمانگر غیرفعال است و برای او نوبت آینده ثبت نمی‌شود.");
        }

        if (appointment.RoomId is > 0 && (existing is null || existing.RoomId != appointment.RoomId))
        {
            var room = await db.Rooms.AnyAsync(r => r.Id == appointment.RoomId!.Value && !r.IsDeleted);
            if (!room) errors.Add("اتاق انتخاب‌شده یافت نشد یا حذف شده است.");
        }

        // Reference errors are thrown together before any contract or fee logic runs, so the
        // contract code can assume the therapist exists when one is named.
        if (errors.Count > 0) throw new ArgumentException(string.Join("\n", errors));

        // A service booking must carry no therapist contract, and it returns here with its fee
        // left exactly as the caller sent it.
        if (appointment.ServiceId.HasValue)
        {
            if (appointment.TherapyServiceContract is not null)
                throw new InvalidOperationException("قرارداد خدمات درمانگر برای نوبت دستگاه مجاز نیست");
            return;
        }

        // The therapist is loaded again with Commissions, which the catalog and share fallback
        // need. A therapist id of 0 or a deleted therapist ends here with the contract and fee
        // untouched.
        var serviceTherapist = await db.Therapists.Include(t => t.Commissions)
            .FirstOrDefaultAsync(t => t.Id == appointment.TherapistId && !t.IsDeleted);
        if (serviceTherapist is null)
            return;

        var incoming = TherapyServiceDefinition.ReadContract(appointment.TherapyServiceContract);
        var previous = TherapyServiceDefinition.ReadContract(existing?.TherapyServiceContract);
        // Same therapist with a stored contract: if the form sent no contract or the same service
        // key, the stored contract is kept as is instead of being rebuilt from today's catalog.
        if (existing?.TherapistId == appointment.TherapistId && previous is not null)
        {
            // همان خدمت قبلی — از جمله تعرفه دستی — چون ممکن است دقیقاً طبق کاتالوگ فعلی نباشد،
            // از طریق کاتالوگ بازخوانده نمی‌شود.
            if (incoming is null || incoming.Key == previous.Key)
            {
                appointment.TherapyServiceContract = existing!.TherapyServiceContract;
                // The fee is only recalculated when the stored fee was empty or matched the tariff
                // for the stored duration. For example, a stored fee equal to FeeFor(60) with a
                // new duration of 90 becomes FeeFor(90). A hand-set stored fee is left alone, and
                // so is a new fee the caller typed.
                if (!existing.CustomFee.HasValue
                    || existing.CustomFee == previous.FeeFor(existing.DurationMinutes))
                {
                    if (appointment.CustomFee.HasValue && appointment.CustomFee != existing.CustomFee)
                        return;
                    appointment.CustomFee = previous.FeeFor(appointment.DurationMinutes);
                }
                return;
            }
        }

        // The catalog comes from the therapist's JSON, with the commission rates active at the
        // current clinic time applied to the primary entry.
        var catalog = TherapyServiceDefinition.ParseCatalog(serviceTherapist.TherapyServicesJson);
        TherapyServiceDefinition.ApplyCurrentPrimaryCommission(catalog,
            CommissionRates.ActiveAt(serviceTherapist.Commissions, ClinicClock.Now));
        // A therapist with no catalog cannot accept a chosen service. Without one, any leftover
        // contract is cleared.
        if (catalog.Count == 0)
        {
            if (incoming is not null) throw new InvalidOperationException("خدمت انتخاب‌شده برای این درمانگر وجود ندارد");
            appointment.TherapyServiceContract = null;
            return;
        }

        // When the form sent no contract, the entry keyed "default" is used. If there is no such
        // entry, the edit is refused.
        var selected = catalog.FirstOrDefault(s => s.Key == (incoming?.Key ?? "default"))
            ?? throw new InvalidOperationException("خدمت انتخاب‌شده برای این درمانگر وجود ندارد");
        // Any difference between the form's copy and the current catalog means the form is stale.
        // The clinic share is compared only when both sides have a value, so a form without a
        // share does not fail on it.
        if (incoming is not null
            && (incoming.Name != selected.Name || incoming.SessionFee != selected.SessionFee
                || incoming.DurationMinutes != selected.DurationMinutes
                || (incoming.ClinicSharePercent.HasValue && selected.ClinicSharePercent.HasValue
                    && incoming.ClinicSharePercent != selected.ClinicSharePercent)
                || incoming.SelfBookedClinicSharePercent != selected.SelfBookedClinicSharePercent))
            throw new InvalidOperationException("تعرفه یا سهم خدمت تغییر کرده؛ فرم نوبت را تازه کنید");
        // اگر خدمت سهمی ندارد، سهم نخستین خدمت و در نبود آن نرخ فعال قرارداد پیش از ذخیره در قرارداد خدمت نوبت قفل می‌شود.
        if (!selected.ClinicSharePercent.HasValue)
        {
            // Share fallback order: the service's own share, then the first catalog entry's share,
            // then the rate resolved from the active commission rates and the first clinic row. If
            // none of these gives a value, the save is refused.
            selected.ClinicSharePercent = catalog[0].ClinicSharePercent;
            if (!selected.ClinicSharePercent.HasValue)
            {
                var clinic = await db.Clinics.FirstOrDefaultAsync();
                var active = CommissionRates.ActiveAt(serviceTherapist.Commissions, ClinicClock.Now);
                selected.ClinicSharePercent = CommissionRates.Resolve(active, clinic, "clinic")
                    ?? throw new InvalidOperationException("نرخ سهم خدمت در دسترس نیست؛ قرارداد درمانگر را بررسی کنید");
            }
        }
        // The resolved entry is frozen into the booking. A fee the caller changed, or any fee on a
        // booking with no stored row, wins over the tariff. Otherwise the tariff for the booking's
        // duration is written.
        appointment.TherapyServiceContract = selected.ToContract();
        if (appointment.CustomFee.HasValue
            && (existing is null || appointment.CustomFee != existing.CustomFee)) return;
        appointment.CustomFee = selected.FeeFor(appointment.DurationMinutes);
    }

    /// <summary>بروزرسانی نوبت موجود (offline-first: ذخیره محلی + صف همگام‌سازی).</summary>
    public async Task<Appointment> UpdateAsync(Appointment appointment)
    {
        // The registrar value is passed through ForBooking with no role before any validation, so
        // the stored value is always in that form.
        if (appointment.RegisteredBy is not null)
            appointment.RegisteredBy = CommissionRates.ForBooking(appointment.RegisteredBy, role: null);
        ValidateAppointment(appointment, isUpdate: true);

        // شناسه سراسری را کلید می‌دانیم، سپس برای رکوردهای پیشین شناسه محلی را جست‌وجو می‌کنیم.
        Appointment? existing;
        // The stored row is found by global Id first, then by LocalId for rows that were saved
        // offline and not yet given a server Id.
        using (var db = _dbFactory.CreateDbContext())
        {
            existing = await db.Appointments.AsNoTracking().FirstOrDefaultAsync(a => a.Id == appointment.Id);
            if (existing is null)
                existing = await db.Appointments.AsNoTracking().FirstOrDefaultAsync(a => a.LocalId == appointment.LocalId);
        }
        await ValidateReferencedEntitiesAsync(appointment, existing);
        await ValidateDiscountBearerAsync(appointment);
        // Only a package whose sale kind is "per_session" freezes the booking. The client cannot
        // change, and the fee, package link and sequence come back from the stored row. Discount
        // fields are restored too unless the current user is an admin.
        if (existing?.SessionPackageId is { } frozenPackageId)
        {
            using (var packageDb = _dbFactory.CreateDbContext())
            {
                var currentPackage = await packageDb.SessionPackages.AnyAsync(p =>
                    p.Id == frozenPackageId && p.SaleKind == "per_session");
                if (currentPackage)
                {
                    if (appointment.ClientId != existing.ClientId)
                        throw new InvalidOperationException("این نوبت جزو پکیج مراجع است و به پرونده دیگری منتقل نمی‌شود؛ همین جلسه را لغو و پول را عودت دهید");
                    appointment.CustomFee = existing.CustomFee;
                    if (_currentUser?.Current?.IsAdmin != true)
                    {
                        appointment.DiscountAmount = existing.DiscountAmount;
                        appointment.DiscountPercent = existing.DiscountPercent;
                        appointment.DiscountReasonCode = existing.DiscountReasonCode;
                        appointment.DiscountReasonText = existing.DiscountReasonText;
                        appointment.DiscountBearer = existing.DiscountBearer;
                    }
                    appointment.SessionPackageId = existing.SessionPackageId;
                    appointment.PackageSeq = existing.PackageSeq;
                }
            }
        }
        // جلسه و پرداختی که ثبت شده متعلق به همان روزِ انجام است: نوبت برگزار‌شده را به روزهای آینده
        // نتوان برد.
        if (existing is not null
            && string.Equals(existing.Status, "completed", StringComparison.OrdinalIgnoreCase)
            && appointment.AppointmentDate.Date != existing.AppointmentDate.Date
            && appointment.AppointmentDate.Date > ClinicClock.Now.Date)
            throw new InvalidOperationException("این نوبت برگزار شده و جلسه و پرداختش ثبت است؛ نمی‌شود آن را به روزهای آینده برد. برای جلسه بعدی یک نوبت تازه ثبت کنید.");
        // A cancelled or no-show booking being made active again must pass the conflict checks
        // even when its times are unchanged, because others may have taken the slot meanwhile.
        var reactivatingFreeSlot = existing is not null
            && IsFreeStatus(existing.Status) && !IsFreeStatus(appointment.Status);
        // Here the full AppointmentDate value is compared, while BuildLinkedWritesAsync compares
        // only its Date part to decide whether sessions move.
        var slotUnchanged = existing is not null
            && !reactivatingFreeSlot
            && existing.AppointmentDate == appointment.AppointmentDate
            && existing.StartTime == appointment.StartTime
            && existing.EndTime == appointment.EndTime
            && existing.TherapistId == appointment.TherapistId
            && existing.RoomId == appointment.RoomId
            && existing.ClientId == appointment.ClientId;

        // The booking's own Id is passed only when positive, so an unsaved booking is not excluded
        // from the overlap search.
        if (!slotUnchanged)
        {
            // The local database check runs first. The server check runs only after it passes.
            var conflictResult = await CheckConflictDetailsAsync(
                appointment.TherapistId, appointment.AppointmentDate, appointment.StartTime,
                appointment.EndTime, appointment.ClientId, appointment.RoomId, null,
                appointment.Id > 0 ? appointment.Id : null);
            var conflict = conflictResult.Kind;
            if (conflict != ConflictKind.None)
                throw new InvalidOperationException(conflictResult.Message ?? ConflictMessage(conflict));

            // No cancellation token is passed. Any non-blank message from the server blocks the
            // save, and a blank or null message lets it continue.
            var serverMessage = await CheckServerConflictAsync(
                appointment.TherapistId, appointment.ClientId, appointment.RoomId,
                appointment.Id > 0 ? appointment.Id : null,
                appointment.AppointmentDate, appointment.StartTime, appointment.EndTime,
                CancellationToken.None);
            if (!string.IsNullOrWhiteSpace(serverMessage))
                throw new InvalidOperationException(serverMessage);
        }

        if (existing is not null)
        {
            // LocalId is copied from the stored row so the queued write targets the same local
            // record even when the form only carried the global Id. The version check runs after
            // the conflict checks and before anything is written.
            appointment.LocalId = existing.LocalId;
            ClinicalEditVersion.RequireCurrent(appointment, existing);
        }

        // The appointment write is placed first, and the session and package writes built from it
        // follow in the same batch.
        var writes = new List<SyncWrite>
        {
            new(appointment, OperationType.Update)
        };
        // When no existing booking was found, existing is null here, and the linked writes follow
        // only the booking's status.
        writes.AddRange(await BuildLinkedWritesAsync(existing, appointment));
        // All writes go through one SaveAndQueueBatchAsync call, so the booking and its sessions
        // are saved and queued together.
        await _offlineFirst.SaveAndQueueBatchAsync(writes);

        var publishedAppointment = appointment;

        _logger?.LogInformation("Appointment updated: Id={Id}, ClientId={ClientId}, Date={Date}",
            appointment.Id, appointment.ClientId, appointment.AppointmentDate);
        // A push is only nudged while online. Offline, the queued batch waits for the sync
        // service.
        if (_offlineFirst.IsOnline)
            _offlineFirst.NudgePush("ثبت یا ویرایش نوبت");
        _eventAggregator?.Publish(new DataChangedEvent(
            DataEntityType.Appointment, DataChangeType.Updated, publishedAppointment.Id));

        return publishedAppointment;
    }

    /// <summary>
    /// Comparison ignores case, and a null status is not free.
    /// </summary>
    private static bool IsFreeStatus(string? status) =>
        string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "no_show", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// آیا سهم این پرداخت در تسویهٔ ثبت‌شدهٔ درمانگر قفل شده است؛ تخصیص ماهانهٔ نامعتبر همیشه قفل حساب می‌شود.
    /// </summary>
    internal static bool IsPostedShareLocked(
        TherapistSettlement payout, Payment payment,
        IReadOnlyDictionary<int, DateTime> originalWorkDates, DateTime? packageEarnedDate = null)
    {
        // With monthly allocations present, anything malformed counts as locked. This covers empty
        // or null JSON, a sum other than AmountPaid, a zero entry, or an entry whose sign differs
        // from the payout's. For example, entries 100 and 150 against AmountPaid 300 sum to 250,
        // so the share is locked.
        if (!string.IsNullOrEmpty(payout.MonthlyAllocationsJson))
        {
            Dictionary<string, long>? allocations;
            try
            {
                allocations = JsonSerializer.Deserialize<Dictionary<string, long>>(payout.MonthlyAllocationsJson);
                if (allocations is null || allocations.Count == 0
                    || allocations.Values.Sum(v => (decimal)v) != payout.AmountPaid
                    || allocations.Values.Any(v => v == 0 || (v > 0) != (payout.AmountPaid > 0m)))
                    return true;
                // Bounds is called only to validate each month key. Its exceptions fall into the
                // catch blocks below and mark the share as locked.
                foreach (var month in allocations.Keys)
                    ClinicManager.Core.Helpers.MonthlySettlementAllocation.Bounds(month);
            }
            catch (JsonException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }

            // Only months with positive amounts count. A negative payout has only negative
            // entries, so this set is empty and the share is reported unlocked.
            var paidMonths = allocations!.Where(pair => pair.Value > 0).Select(pair => pair.Key).ToHashSet();
            if (paidMonths.Count == 0) return false;
            // The work date is the package earned date if given. Otherwise, for a session payment,
            // it is the session's original work date from the dictionary. A session missing from
            // the dictionary is treated as locked. Failing both, the payment date is used.
            var workDate = packageEarnedDate ?? payment.PaymentDate;
            if (!packageEarnedDate.HasValue && payment.SessionId.HasValue
                && !originalWorkDates.TryGetValue(payment.SessionId.Value, out workDate))
                return true;
            return paidMonths.Contains(ClinicManager.Core.Helpers.MonthlySettlementAllocation.MonthKey(workDate));
        }
        // Without allocations, the payout period is an inclusive date range. For example, a period
        // of the 1st to the 30th locks a share earned on the 30th.
        var earned = (packageEarnedDate ?? payment.PaymentDate).Date;
        if (payout.PeriodStart.Date <= earned) return payout.PeriodEnd.Date >= earned;
        return false;
    }

    /// <summary>
    /// The sessions recorded from this booking follow it in the same batch: a cancelled or no-show
    /// booking frees them (a packaged session gives its package use back), a deleted booking
    /// deletes them, and a moved booking moves them. Without <paramref name="before"/> only the
    /// status and deletion are followed.
    /// </summary>
    private async Task<List<SyncWrite>> BuildLinkedWritesAsync(Appointment? before = null, Appointment appointment = null!)
    {
        // Each session is loaded without tracking and modified in memory. The SyncWrite entries
        // carry the changed objects to the batch save.
        var writes = new List<SyncWrite>();
        // A booking that was never stored has no sessions yet.
        if (appointment.Id <= 0) return writes;
        List<Session> sessions;
        using (var db = _dbFactory.CreateDbContext())
            sessions = await db.Sessions.AsNoTracking()
                .Where(s => s.AppointmentId == appointment.Id && !s.IsDeleted).ToListAsync();
        var freed = IsFreeStatus(appointment.Status);
        var moved = before is not null
            && (before.AppointmentDate.Date != appointment.AppointmentDate.Date
                || before.StartTime != appointment.StartTime || before.EndTime != appointment.EndTime
                || before.TherapistId != appointment.TherapistId || before.RoomId != appointment.RoomId
                || before.ClientId != appointment.ClientId);
        foreach (var s in sessions)
        {
            // A session is untouched unless the booking is deleted, the booking is freed while the
            // session is still active, or the booking moved.
            if (!appointment.IsDeleted && !(freed && !IsFreeStatus(s.Status)) && !moved) continue;
            if (freed && !IsFreeStatus(s.Status))
            {
                // The session takes the booking's exact status, cancelled or no-show, and only a
                // packaged session hands back its package use.
                s.Status = appointment.Status;
                if (s.SessionPackageId is not null) writes.AddRange(await BuildPackageReversalWritesAsync(s));
            }
            if (moved)
            {
                // Sessions keep only the date part of the appointment date, matching the Date-only
                // comparison that decided the move.
                s.SessionDate = appointment.AppointmentDate.Date;
                s.StartTime = appointment.StartTime;
                s.EndTime = appointment.EndTime;
                s.TherapistId = appointment.TherapistId;
                s.RoomId = appointment.RoomId;
                s.ClientId = appointment.ClientId;
            }
            // The OR assignment can only set the deleted flag. A restored booking never undeletes
            // its sessions here.
            s.IsDeleted |= appointment.IsDeleted;
            s.UpdatedAt = ClinicClock.Now;
            // A deleted booking queues a delete for each affected session, and every other case
            // queues an update.
            writes.Add(new SyncWrite(s, appointment.IsDeleted ? OperationType.Delete : OperationType.Update));
        }
        return writes;
    }

    /// <summary>
    /// Must run before the session write is queued, since it clears the session's package link on
    /// the same object.
    /// </summary>
    private async Task<List<SyncWrite>> BuildPackageReversalWritesAsync(Session s)
    {
        var writes = new List<SyncWrite>();
        var packageId = s.SessionPackageId!.Value;
        SessionPackageUsage? usage;
        SessionPackage? package;
        using (var db = _dbFactory.CreateDbContext())
        {
            usage = await db.SessionPackageUsages.FirstOrDefaultAsync(u =>
                u.SessionPackageId == packageId && u.SessionId == s.Id && !u.IsDeleted);
            package = await db.SessionPackages.FirstOrDefaultAsync(p => p.Id == packageId);
        }

        // A per-session package keeps its link and count, because that session was sold on its
        // own.
        if (package?.IsPerSession == true) return writes;

        s.SessionPackageId = null;
        // The link is dropped even when the usage row or package is missing. In that case no usage
        // or package write is produced.
        if (usage is null || package is null) return writes;

        usage.IsDeleted = true;
        usage.UpdatedAt = ClinicClock.Now;
        writes.Add(new SyncWrite(usage, OperationType.Delete));

        package.UsedSessions = Math.Max(0, package.UsedSessions - 1);
        if (package.Status == "completed") package.Status = "active";
        package.UpdatedAt = ClinicClock.Now;
        // The package loses one use, never going below 0, and a completed package reopens. For
        // example, 5 of 5 used and completed becomes 4 used and active.
        writes.Add(new SyncWrite(package, OperationType.Update));
        return writes;
    }

}
