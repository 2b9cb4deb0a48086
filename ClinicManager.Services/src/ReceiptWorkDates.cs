using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// التاريخ التقويمي الذي تنتمي إليه عملية الدفع: تاريخ الموعد إذا كان لنفس العميل
/// وتابعاً لخطة تُباع بالجلسة، وإلا تاريخ الجلسة إذا كانت لنفس العميل، وإلا تاريخ الدفع نفسه.
/// </summary>
internal static class ReceiptWorkDates
{
    /// <summary>خريطة معرّف الدفع إلى تاريخ عمله.</summary>
    public static async Task<Dictionary<int, DateTime>> BuildAsync(
        ClinicDbContext db, IReadOnlyList<Payment> payments)
    {
        var sessionIds = payments.Where(p => p.SessionId != null)
            .Select(p => p.SessionId!.Value).Distinct().ToList();
        var sessions = await db.Sessions.Where(s => sessionIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id);
        // Appointments reached through sessions are loaded too, so a payment with only a session
        // can still take its appointment date.
        var appointmentIds = payments.Where(p => p.AppointmentId != null)
            .Select(p => p.AppointmentId!.Value)
            .Concat(sessions.Values.Where(s => s.AppointmentId != null)
                .Select(s => s.AppointmentId!.Value))
            .Distinct().ToList();
        var appointments = await db.Appointments.Where(a => appointmentIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id);
        // موعد الخطة التي تُباع بالجلسة يحدد تاريخ الدفعة؛ ما عداه يتبع الجلسة ثم يوم الدفع.
        var packageIds = appointments.Values.Where(a => a.SessionPackageId != null)
            .Select(a => a.SessionPackageId!.Value).Distinct().ToList();
        var sessionBackedPackages = await db.SessionPackages
            .Where(p => packageIds.Contains(p.Id) && p.SaleKind == "per_session")
            .Select(p => p.Id).ToListAsync();
        var result = new Dictionary<int, DateTime>();
        foreach (var p in payments)
        {
            sessions.TryGetValue((p.SessionId ?? 0), out var s);
            // The payment's own appointment wins over its session's. Without either id the key is
            // 0.
            appointments.TryGetValue((p.AppointmentId ?? s?.AppointmentId ?? 0), out var a);
            // Each date is used only when its record has the payment's client. The appointment
            // date also needs a per_session package, otherwise the session date, then the payment
            // date, applies.
            result[p.Id] = a != null && a.ClientId == p.ClientId
                && a.SessionPackageId is { } pid && sessionBackedPackages.Contains(pid)
                ? a.AppointmentDate.Date
                : (s != null && s.ClientId == p.ClientId ? s.SessionDate.Date : p.PaymentDate.Date);
        }
        return result;
    }
}
