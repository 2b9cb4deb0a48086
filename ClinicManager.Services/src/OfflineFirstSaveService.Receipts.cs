using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// The receipt rules of the offline-first engine: discounts and receipt shares of a saved batch are
/// completed and validated together, and pulled receipts are checked before they are kept.
/// </summary>
public sealed partial class OfflineFirstSaveService
{
    partial void PrepareReceipts(ClinicDbContext db, List<SyncWrite> input, ref Task<List<SyncWrite>>? prepared) =>
        prepared = DiscountReceiptContext.PrepareWritesAsync(db, input);

    partial void ApplyServerReceipt(ClinicDbContext db, ISyncable row, EntityChange change, ref Task? done) =>
        done = ApplyServerReceiptAsync(db, row, change);

    private async Task ApplyServerReceiptAsync(ClinicDbContext db, ISyncable row, EntityChange change)
    {
        switch (row)
        {
            case Payment p:
                p.DiscountBearer = DiscountReceiptContext.ReadBearer(change.Data, p.DiscountBearer);
                DiscountReceiptContext.AcceptServerReceipt(p, change.Data);
                break;
            case Appointment a:
                a.DiscountBearer = DiscountReceiptContext.ReadBearer(change.Data, a.DiscountBearer);
                break;
            case Session s:
                s.DiscountBearer = DiscountReceiptContext.ReadBearer(change.Data, s.DiscountBearer);
                // A linked session that never took its appointment's discount is repaired here and
                // the repair goes back to the server.
                if (!s.IsDeleted && s.AppointmentId is int aid
                    && await db.Appointments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == aid) is { } parent)
                {
                    var before = s.DiscountAmount;
                    await DiscountReceiptContext.InheritSessionAsync(db, s, parent);
                    if (s.DiscountAmount != before)
                    {
                        s.Version++;
                        s.SyncStatus = SyncStatus.Pending;
                        await QueueOperationOnlyAsync(db, s, OperationType.Update);
                        Interlocked.Increment(ref _discountRepairs);
                    }
                }
                break;
        }
    }
}
