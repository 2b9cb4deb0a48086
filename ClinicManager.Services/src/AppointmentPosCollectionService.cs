/*
 * Runs card-terminal payments for appointments through one persisted hold row per clinic and
 * client. CollectAsync checks the booking, amount and share split, saves a waiting row with a
 * reserved invoice number and a serialized payment snapshot, and then asks the terminal to charge.
 * Success marks the row approved, an exact decline or cancel deletes it, and any other outcome
 * leaves it waiting for review. RecordAsync turns an approved row into a captured payment and then
 * deletes it, while ClearUnchargedAsync deletes only a row that is still waiting. The three public
 * commands take one semaphore, and each database write runs through the write gate with its own
 * fresh context.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ClinicManager.Services;

public sealed class AppointmentPosCollectionService(
    IDbContextFactory<ClinicDbContext> database,
    IDbWriteGate writeGate,
    ICurrentUserContext user,
    IPaymentService payments,
    IPosService terminal)
{
    private const string Waiting = "waiting";
    private const string Approved = "approved";
    /// <summary>
    /// Allows one command at a time per service instance, so a charge, record or clear cannot
    /// interleave with another. FindAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);

    /// <summary>
    /// Returns null instead of throwing when there is no permitted user, no client or no hold. The
    /// hold is matched by the client's LocalId, not its Id.
    /// </summary>
    public async Task<AppointmentPosReview?> FindAsync(int clientId)
    {
        if (user.Current is not { } actor || !RoleAccess.CanCreatePayment(actor.Role)) return null;
        var clinic = ClinicId();
        using var db = database.CreateDbContext();
        var client = await db.Clients.FindAsync(clientId);
        if (client is null) return null;
        var row = await db.AppointmentPosCollections.AsNoTracking()
            .SingleOrDefaultAsync(row => row.ClinicId == clinic && row.ClientLocalId == client.LocalId);
        // The amount shown comes from the stored snapshot, so later edits to the client or booking
        // do not change it.
        return row is null ? null
            : new AppointmentPosReview(row.Id, row.Invoice, ReadReceipt(row).Payment.FinalAmount, row.State == Approved);
    }

    public async Task<(PosResult Result, Guid ReceiptId)> CollectAsync(
        Appointment appointment,
        Payment draft,
        Func<Task<string>> checkBooking)
    {
        await _commands.WaitAsync();
        try
        {
            var clinic = ClinicId();
            // The booking check runs inside the semaphore, so a non-blank conflict message stops
            // the flow before any row is written or any charge is made.
            var conflict = await checkBooking();
            if (!string.IsNullOrWhiteSpace(conflict)) throw new InvalidOperationException(conflict);

            if (draft.FinalAmount <= 0 || draft.PaymentMethod != "pos"
                || draft.ClientId != appointment.ClientId)
                throw new InvalidOperationException("مبلغ دریافت کارتخوان یا پرونده معتبر نیست.");
            PaymentService.ValidatePayment(draft);
            var requestedPrimaryShare = draft.TherapistSharePercent;
            // The second share is the complement of the first. For example, a primary of 60 passes
            // 40, and a null primary passes null for both.
            if (draft.TherapistId is { } therapistId && therapistId > 0 && draft.ClinicSharePercent is null)
            {
                // A generic payment may leave shares unset until posting. A POS hold must already know its audited split.
                decimal? secondTherapistShare = requestedPrimaryShare is { } value ? 100 - value : null;
                await payments.CalculateCommissionAsync(
                    draft, therapistId, draft.SecondTherapistId, requestedPrimaryShare, secondTherapistShare);
                if (draft.ClinicSharePercent is null)
                    throw new InvalidOperationException("اطلاعات سهم دریافت کامل نیست. قبل از پرداخت، تنظیمات درمانگر را بررسی کنید.");
            }
            // The requested primary share is kept apart from the possibly recalculated draft
            // shares, so RecordAsync can restore the operator's choice.
            var snapshot = new ReceiptSnapshot(draft, requestedPrimaryShare);
            var intent = await writeGate.RunAsync(async () => {
                // Reserve a stable, audited row before the reader is touched.
                RequireClinic(clinic);
                using var db = database.CreateDbContext();
                await AccountingPeriodLock.EnsureOpenAsync(db, 0, draft.PaymentDate);
                var client = await db.Clients.FindAsync(appointment.ClientId)
                    ?? throw new InvalidOperationException("پرونده مراجع پیدا نشد.");
                // At most one hold exists per clinic and client. A second collection throws until
                // the first is recorded or cleared.
                if (await db.AppointmentPosCollections.AnyAsync(row => row.ClinicId == clinic
                    && row.ClientLocalId == client.LocalId))
                    throw new InvalidOperationException("دریافت قبلی این مراجع در انتظار بررسی است. قبل از دریافت دوباره، رسید کارتخوان را بررسی کنید.");
                var row = new AppointmentPosCollection
                {
                    Id = Guid.NewGuid(),
                    ClinicId = clinic,
                    ClientLocalId = client.LocalId,
                    AppointmentLocalId = appointment.LocalId,
                    Invoice = terminal.ReserveInvoiceNumber(),
                    State = Waiting,
                    ReceiptData = JsonSerializer.Serialize(snapshot)
                };
                db.AppointmentPosCollections.Add(row);
                await db.SaveChangesAsync();
                return row;
            });
            // The terminal call runs outside the write gate but still inside the semaphore, so the
            // row is already committed while the device works.
            PosResult result = await terminal.RequestPaymentAsync(draft.FinalAmount, "پرداخت نوبت", intent.Invoice);
            if (result.Success)
            {
                // The reference is the first non-blank of ReferenceNumber and TraceNumber,
                // trimmed, and otherwise the invoice. For example, a blank reference and a trace
                // of "123 " store "123".
                await StoreApprovalAsync(clinic, intent.Id, new[] { result.ReferenceNumber, result.TraceNumber }
                    .FirstOrDefault(reference => !string.IsNullOrWhiteSpace(reference))?.Trim() ?? intent.Invoice);
            }
            else if (result.Status is PosTransactionStatus.Declined or PosTransactionStatus.Cancelled)
                await RemoveAsync(clinic, intent.Id); // Only exact device declines are safe to discard.
            return (result, intent.Id);
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// When a verified reference is given, the row is approved first. If the row was already
    /// approved, that step does nothing and the stored reference is kept.
    /// </summary>
    public async Task<Payment> RecordAsync(Guid receiptId, string? verifiedReference = null)
    {
        await _commands.WaitAsync();
        try
        {
            var clinic = ClinicId();
            if (!string.IsNullOrWhiteSpace(verifiedReference))
                await StoreApprovalAsync(clinic, receiptId, verifiedReference.Trim()); // Auto-approved device result.
            using (var db = database.CreateDbContext())
            {
                var intent = await ReadAsync(db, clinic, receiptId);
                if (intent.State != Approved)
                    throw new InvalidOperationException("نتیجه کارتخوان هنوز مشخص نیست. ابتدا رسید دستگاه را بررسی کنید.");
                var snapshot = ReadReceipt(intent);
                var draft = snapshot.Payment;
                // The client is resolved again by LocalId and must not be deleted, because the
                // stored snapshot's Id may no longer match.
                int? clientId = await db.Clients.Where(row => row.LocalId == intent.ClientLocalId && !row.IsDeleted)
                    .Select(row => (int?)row.Id).SingleOrDefaultAsync();
                if (clientId is null) throw new InvalidOperationException("پرونده دریافت کارتخوان پیدا نشد؛ رسید دستگاه را نگه دارید.");
                draft.ClientId = clientId.Value;
                draft.AppointmentId = await db.Appointments.Where(row => row.LocalId == intent.AppointmentLocalId
                    && row.ClientId == clientId.Value && !row.IsDeleted)
                    .Select(row => (int?)row.Id).SingleOrDefaultAsync();
                if (draft.AppointmentId is null)
                {
                    // If the booking disappeared, preserve the authorized cash and label it without staff commission.
                    draft.Status = "completed";
                    // With empty notes the concatenation ends in " | ", and TrimEnd strips it, so
                    // only the label remains.
                    draft.Notes = ("دریافت کارتخوان برای نوبت ثبت نشده | " + draft.Notes).TrimEnd(' ', '|');
                }
                else
                {
                    // Refresh the reviewed booking share, then restore the operator's audited physician choice.
                    draft.ClinicSharePercent = null;
                    // The snapshot's draft carries the calculated share. This line puts back the
                    // share that was requested at collection time.
                    draft.TherapistSharePercent = snapshot.RequestedPrimaryShare;
                }
                RequireClinic(clinic);
                // The payment is created before the hold is deleted, so if creation throws, the
                // approved row stays for another attempt.
                var receipt = await payments.CreateCapturedPosAsync(draft, intent.Id);
                await RemoveAsync(clinic, receiptId);
                return receipt;
            }
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Deletes a hold only while it is still waiting. An approved hold throws, because it has to be
    /// recorded instead.
    /// </summary>
    public async Task ClearUnchargedAsync(Guid receiptId)
    {
        await _commands.WaitAsync();
        try
        {
            var clinic = ClinicId();
            await RemoveAsync(clinic, receiptId, onlyWaiting: true);
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Returns early when the row is already approved, so the first stored reference is never
    /// overwritten.
    /// </summary>
    private Task StoreApprovalAsync(int clinic, Guid id, string reference) => writeGate.RunAsync(async () => {
        using var db = database.CreateDbContext();
        var row = await ReadAsync(db, clinic, id);
        if (row.State == Approved) return;
        var snapshot = ReadReceipt(row);
        snapshot.Payment.ReferenceNumber = reference;
        row.ReceiptData = JsonSerializer.Serialize(snapshot);
        row.State = Approved;
        await db.SaveChangesAsync();
    });

    private Task RemoveAsync(int clinic, Guid id, bool onlyWaiting = false) => writeGate.RunAsync(async () => {
        using var db = database.CreateDbContext();
        var row = await ReadAsync(db, clinic, id);
        if (onlyWaiting && row.State != Waiting)
            throw new InvalidOperationException("کارتخوان دریافت را تایید کرده است. رسید را ثبت کنید.");
        db.AppointmentPosCollections.Remove(row); await db.SaveChangesAsync();
    });
    /// <summary>
    /// Rows are matched by clinic and id together. A missing row throws, so recording or clearing
    /// the same id twice fails on the second call.
    /// </summary>
    private static async Task<AppointmentPosCollection> ReadAsync(ClinicDbContext db, int clinic, Guid id)
        => await db.AppointmentPosCollections.SingleOrDefaultAsync(row => row.ClinicId == clinic && row.Id == id)
            ?? throw new InvalidOperationException("این درخواست کارتخوان پیش\u200cتر بررسی شده است.");

    // Keep the reviewed receipt separate from a resulting payment.
    private static ReceiptSnapshot ReadReceipt(AppointmentPosCollection intent)
        => JsonSerializer.Deserialize<ReceiptSnapshot>(intent.ReceiptData)
            ?? throw new InvalidOperationException("اطلاعات دریافت در دسترس نیست.");
    /// <summary>
    /// Throws when the user is absent or not allowed to take payments, and maps a null clinic id to
    /// 0.
    /// </summary>
    private int ClinicId() => user.Current is { } actor && RoleAccess.CanCreatePayment(actor.Role)
        ? actor.ClinicId.GetValueOrDefault() : throw new UnauthorizedAccessException("شما به دریافت کارتخوان دسترسی ندارید.");
    private void RequireClinic(int clinic) { if (ClinicId() != clinic) throw new UnauthorizedAccessException("کلینیک فعال تغییر کرده است."); }

    /// <summary>
    /// The Payment plus the requested primary share, serialized into ReceiptData.
    /// </summary>
    private sealed record ReceiptSnapshot(Payment Payment, decimal? RequestedPrimaryShare);
}
