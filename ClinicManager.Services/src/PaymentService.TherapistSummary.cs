using ClinicManager.Core.Configuration;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Linq.Expressions;
using ClinicManager.Api;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    private static async Task<decimal> ClinicSharePercentForAsync(
        ClinicDbContext db, Payment payment, string origin)
    {
        // خدمات خدماتی و پرداخت مستقیم مرکز → همیشه 100٪
        if (payment.ServiceId.HasValue || payment.PaymentType == "service")
            return 100m;

        // درصد انحرافی پرداخت دارای اولویت است؛ در غیر این صورت از قیمت
        // مصوب مرکز (با حفظ مقطع زمانی نرخ: تاریخ شمسی پرداخت) و در نبود
        // آن پیش‌فرض سراسری.
        if (payment.ClinicSharePercent.HasValue && payment.ClinicSharePercent.Value != 0)
            return payment.ClinicSharePercent.Value;

        var therapist = await db.Therapists
            .Include(t => t.Commissions)
            .FirstOrDefaultAsync(t => t.Id == (int?)payment.TherapistId);

        // A missing therapist id is passed as 0, so the contract lookup still runs with a value
        // that matches no therapist.
        var serviceDef = await ServiceContractForAsync(db, payment, payment.TherapistId.GetValueOrDefault());
        var sid = payment.SessionId;
        // The session counts only if it belongs to the same client and therapist and is not
        // deleted; otherwise it is ignored and no extras rule applies.
        Session? session = sid == null ? null :
            await db.Sessions.FirstOrDefaultAsync(s =>
                s.Id == (int)sid &&
                s.ClientId == payment.ClientId &&
                !s.IsDeleted &&
                s.TherapistId == (int?)payment.TherapistId);

        // جلسه دارای هزینه اضافی خدماتی → سهم کامل مرکز
        if (session != null && session.ExtraTotal > 0 &&
            session.ServiceId != null)
            return 100m;

        // A session carrying extras is priced at its own session date, otherwise at the payment
        // date, so the rate in force at that moment is used rather than today's.
        DateTime rateDate = (session != null && session.ExtraTotal > 0)
            ? session.SessionDate
            : payment.PaymentDate;
        // Lookup order is the service contract rate for this origin, then the therapist's resolved
        // clinic percent, then the global default; a missing therapist skips the middle step.
        return serviceDef?.RateFor(origin)
            ?? (therapist == null ? null
                : await ResolveClinicPercentAsync(db, therapist, origin, rateDate))
            ?? ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;
    }
    public async Task<TherapistFinancialSummary> GetTherapistFinancialSummaryAsync(
        int therapistId, DateTime from, DateTime to)
    {
        using var db = _dbFactory.CreateDbContext();

        var therapist = await db.Therapists
            .Include(t => t.Commissions)
            .FirstOrDefaultAsync(t => t.Id == therapistId);

        var report = therapist is null
            ? null
            : LocalShareReportService.Build(db, from, to, therapistId: therapistId,
                includeReceipts: false);
        // Single() throws unless the report built for one therapist holds exactly one row; when
        // the therapist is not found there is no report and every total falls back to zero.
        var totals = report?.Rows.Single();

        // فی جلسه کلینیک که روی ردیف خدماتی کوچک گروه کلینیک قرار گرفته، به
        // این گزارش مالی متعلق به درمانگر تعلقی ندارد؛ فاکتورهای آزاد همچنان
        // شمرده می‌شوند زیرا بخشی از درآمد کار درمانگر هستند.
        var paymentReceipts = report?.Items
            .Where(i => i.ContractType != "clinic_service")
            .SelectMany(i => i.Receipts)
            .Where(p => !string.Equals(p.PaymentType,
                ShareReportSettlementPolicy.ClinicServiceRevenue, StringComparison.Ordinal))
            .ToList();
        paymentReceipts ??= new List<ShareReportReceiptDto>();

        // مجموع تسویه‌های ثبت‌شده درمانگر؛ فقط برای نقش‌هایی که به همه
        // تسویه‌ها دسترسی دارند محاسبه می‌شود و در غیر این صورت نامشخص می‌ماند.
        decimal? paidToTherapist = null;
        var role = _currentUser?.Current?.Role;
        // With no current user role the full settlement total is still computed; only a role that
        // lacks access to all settlements leaves it null.
        if (role is null || LocalDataScope.HasAllTherapistSettlements(role))
        {
            var settlements = await db.TherapistSettlements.Where(s =>
                s.TherapistId == therapistId && !s.IsDeleted &&
                s.PaidAt.HasValue && s.Status != "cancelled").ToListAsync();
            // Only paid, non-cancelled, non-deleted settlements count; an empty set sums to 0, not
            // null.
            paidToTherapist = settlements.Sum(s => s.AmountPaid);
        }

        // درصد سهم کلینیک: قرارداد فعال درمانگر، سپس پیش‌فرض مرکز و در نبود
        // آن پیش‌فرض سراسری.
        decimal? contractSharePercent = ActiveClinicSharePercent(therapist);
        var clinicDefaultPercent = await db.Clinics
                .Where(c => !c.IsDeleted)
                .Select(c => (decimal?)c.DefaultClinicSharePercent)
                .FirstOrDefaultAsync();
        var contractPercent = contractSharePercent
            ?? clinicDefaultPercent
            ?? ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;

        var clinicSum = totals?.ClinicShare ?? 0m;
        var therapistSum = totals?.TherapistShare ?? 0m;

        return new TherapistFinancialSummary
        {
            TherapistId = therapistId,
            TherapistName = therapist?.FullName ?? "نامشخص",
            FromDate = from,
            ToDate = to,
            TotalSessions = totals?.SessionCount ?? 0,
            TotalIncome = totals?.TotalRevenue ?? 0m,
            ClinicShare = clinicSum,
            TherapistShare = therapistSum,
            ClinicSharePercent = contractPercent,
            PaidToTherapist = paidToTherapist,
            UnpaidBalance = paidToTherapist is null ? null
                : therapistSum + (totals?.JournalAdjustmentTotal ?? 0m) - paidToTherapist.Value,
            ClinicSharePercentIsFallback = contractSharePercent is null && clinicDefaultPercent is null,
            ByPaymentMethod = BuildPaymentMethodSummaries(paymentReceipts, therapistId)
        };
    }
}
