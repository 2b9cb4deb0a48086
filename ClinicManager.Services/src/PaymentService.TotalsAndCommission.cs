/*
 * Reads payment totals, a client's financial summary and the clinic-wide debtor list, and resolves
 * the commission inputs for one payment. Each public method opens its own context from
 * `_dbFactory` and disposes it when the method returns. So entities handed back are detached, and
 * any navigation they need is loaded before returning. Debt figures come from
 * `ComputeClientDebtsAsync` in every method that reports debt, so a single client's balance, their
 * summary and the debtor list agree. Settled amounts always go through `PaymentSettlement`, both
 * to filter the query and to sum each payment.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;

namespace ClinicManager.Services;

public partial class PaymentService : IPaymentService
{
    /// <summary>بازپرداخت‌های در انتظار، به ترتیب تاریخ پرداخت.</summary>
    public async Task<List<Payment>> GetPendingRefundsAsync()
    {
        // The client and therapist are included eagerly because the context is disposed when this
        // method returns, so callers cannot load them afterwards.
        using var db = _dbFactory.CreateDbContext();
        return await db.Payments
            .Include(p => p.Client)
            .Include(p => p.Therapist)
            .Where(p => p.PaymentType == "refund" && p.Status == "pending" && !p.IsDeleted)
            .OrderBy(p => p.PaymentDate)
            .ToListAsync();
    }

    /// <summary>
    /// مجموع پرداخت‌های تسویه‌شدهٔ یک بیمار، هر پرداخت با مبلغ تسویه‌شدهٔ خودش.
    /// </summary>
    public async Task<decimal> GetClientTotalAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        // `OnlySettled` narrows the query before it runs. The sum happens in memory with
        // `SettledAmount`, taking each payment's settled portion rather than its full amount. With
        // no settled payments the result is 0.
        var decrypted = await PaymentSettlement.OnlySettled(
                db.Payments.Where(p => p.ClientId == clientId && !p.IsDeleted))
            .ToListAsync();
        return decrypted.Sum(PaymentSettlement.SettledAmount);
    }

    /// <summary>
    /// بدهی فعلی یک بیمار، از همان مبدا محاسبهٔ بدهکاران.
    /// </summary>
    public async Task<decimal> GetClientDebtAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Passing a one-element array limits the debt computation to this client. A client absent
        // from the result has no debt and reads as 0.
        var debts = await ComputeClientDebtsAsync(db, new[] { clientId });
        return debts.TryGetValue(clientId, out var debt) ? debt.Balance : 0m;
    }

    /// <summary>
    /// خلاصه مالی کامل یک بیمار.
    /// </summary>
    public async Task<ClientFinancialSummary> GetClientFinancialSummaryAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();

        // `FindAsync` returns null for an unknown id, which the summary covers with a placeholder
        // name instead of failing.
        var client   = await db.Clients.FindAsync(clientId);
        var sessions = await db.Sessions
            .Where(s => s.ClientId == clientId && !s.IsDeleted)
            .ToListAsync();

        // Newest-first order matters below: `FirstOrDefault` gives the last payment date and
        // `Take(5)` the recent payments.
        var payments = await db.Payments
            .Where(p => p.ClientId == clientId && !p.IsDeleted)
            .OrderByDescending(p => p.PaymentDate)
            .ToListAsync();

        var completedSessions = sessions.Where(s => s.Status == "completed").ToList();

        var debts = await ComputeClientDebtsAsync(db, new[] { clientId });
        decimal outstanding = debts.TryGetValue(clientId, out var debt) ? debt.Balance : 0m;

        decimal totalSessionFees = await SumEffectiveCostAsync(db, completedSessions);

        // هزینه تست‌های روانشناسی
        var testCharges = await db.PsychTestCharges
            .Where(c => c.ClientId == clientId && !c.IsDeleted)
            .ToListAsync();
        decimal totalTestFees = testCharges.Sum(c => c.Amount);
        decimal totalDue      = totalSessionFees + totalTestFees;

        // Paid is derived from due minus outstanding rather than summed from payments, so it
        // always agrees with the debt figure. Example: sessions 800 plus tests 200 is 1000 due;
        // with 300 outstanding, paid is 700.
        decimal totalPayments = totalDue - outstanding;

        // `PendingRefunds` sums `FinalAmount` of pending refunds. A completed session counts as
        // unpaid when no payment with a positive settled amount matches it. A payment matches by
        // its session id or, if it has no session, by the session's appointment id. A session
        // without an appointment can only match by session id.
        return new ClientFinancialSummary
        {
            ClientId             = clientId,
            ClientName           = client?.FullName ?? "نامشخص",
            TotalSessionFees     = totalSessionFees,
            TotalTestFees        = totalTestFees,
            TotalPayments        = totalPayments,
            TotalDebt            = outstanding,
            PendingRefunds       = payments.Where(p => p.PaymentType == "refund" && p.Status == "pending")
                                           .Sum(p => p.FinalAmount),
            TotalSessions        = sessions.Count,
            CompletedSessions    = completedSessions.Count,
            UnpaidSessions       = completedSessions.Count(s =>
                !payments.Any(p =>
                    // پرداخت با کلید جلسه، یا بدون جلسه با کلید همان نوبت
                    (p.SessionId == s.Id
                        || (p.SessionId == null
                            && s.AppointmentId != null && p.AppointmentId == s.AppointmentId))
                    && PaymentSettlement.SettledAmount(p) > 0)),
            LastPaymentDate      = payments.FirstOrDefault()?.PaymentDate,
            RecentPayments       = payments.Take(5).ToList()
        };
    }

    /// <summary>لیست بدهکاران همه بیماران همراه با جزئیات</summary>
    public async Task<List<DebtorSummary>> GetAllDebtorsAsync()
    {
        // The role check runs before any context is opened, so an unauthorized caller causes no
        // database work.
        RoleGuard.Require(_currentUser, RoleAccess.CanViewAllPayments, "مشاهده بدهکاران کلینیک");

        using var db = _dbFactory.CreateDbContext();
        // Only non-deleted clients are keyed here. Debts belonging to deleted clients are dropped
        // by the lookup in the loop.
        var clients = await db.Clients
            .Where(c => !c.IsDeleted)
            .ToDictionaryAsync(c => c.Id);
        // A null id list asks for the debts of every client in one pass instead of one query per
        // client.
        var debts = await ComputeClientDebtsAsync(db, null);

        var result = new List<DebtorSummary>();
        foreach (var (clientId, debt) in debts)
        {
            // Clients whose outstanding amount is zero or negative (nothing owed, or in credit)
            // are not debtors and are skipped.
            if (debt.Outstanding <= 0) continue;
            if (!clients.TryGetValue(clientId, out var client)) continue;
            // Unpaid sessions are listed newest first, while the final list is ordered by total
            // debt.
            result.Add(new DebtorSummary
            {
                ClientId = client.Id,
                ClientName = client.FirstName + " " + client.LastName,
                Mobile = client.Phone,
                TotalDebt = debt.Outstanding,
                UnpaidTests = debt.Tests,
                UnpaidSessions = debt.Debts.OrderByDescending(s => s.SessionDate).ToList()
            });
        }

        // Sort by highest debt
        return result.OrderByDescending(d => d.TotalDebt).ToList();
    }

    /// <summary>هزینه مؤثر مجموعه جلسات، با نوبت‌ها و بسته‌های مربوطه از پایگاه داده.</summary>
    private static async Task<decimal> SumEffectiveCostAsync(
        ClinicDbContext db, List<Session> sessions)
    {
        // Distinct ids keep the `Contains` list short. The query is skipped entirely when no
        // session has an appointment.
        var appointmentIds = sessions
            .Where(s => s.AppointmentId != null)
            .Select(s => s.AppointmentId!.Value)
            .Distinct()
            .ToList();
        var appointments = appointmentIds.Count > 0
            ? await db.Appointments.Where(a => appointmentIds.Contains(a.Id)).ToListAsync()
            : new List<Appointment>();

        var packageIds = sessions
            .Where(s => s.SessionPackageId != null)
            .Select(s => s.SessionPackageId!.Value)
            .Distinct()
            .ToList();
        // Packages are keyed by id for direct lookup. An id missing from the database simply
        // leaves that session without a package.
        var packages = packageIds.Count > 0
            ? await db.SessionPackages.Where(p => packageIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id)
            : new Dictionary<int, SessionPackage>();

        // Each session is costed with its appointment and package, either of which may be null,
        // and `CostOf` decides how those inputs change the cost. An empty session list sums to 0.
        return sessions.Sum(s =>
        {
            var appointment = appointments.FirstOrDefault(a => a.Id == s.AppointmentId);
            SessionPackage? package = null;
            if (s.SessionPackageId is { } packageId
                && packages.TryGetValue(packageId, out var found)) package = found;
            return DebtCalculator.CostOf(s, appointment, package);
        });
    }

    public async Task<decimal> GetTodayTotalAsync()
    {
        // Passing today as both bounds makes this a one-day total, because both bounds are
        // inclusive.
        return await GetTotalByDateRangeAsync(ClinicClock.Today, ClinicClock.Today);
    }

    public async Task<decimal> GetTotalByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbFactory.CreateDbContext();
        // Both bounds compare dates only, so the whole end day is included regardless of its time
        // part. Only settled payments count, and forgiveness and workshop-type payments are
        // removed. Start and end on the same day therefore give that day's settled revenue.
        var payments = await PaymentRevenueFilter.ExcludingWorkshopType(PaymentRevenueFilter.ExcludingForgiveness(
                PaymentSettlement.OnlySettled(
                    db.Payments.Where(p =>
                        p.PaymentDate.Date >= startDate.Date &&
                        p.PaymentDate.Date <= endDate.Date &&
                        !p.IsDeleted))))
            .ToListAsync();
        return payments.Sum(PaymentSettlement.SettledAmount);
    }

    // ── Commission Calculation ──────────────────────────────────

    /// <summary>
    /// Percent kept by the clinic for <paramref name="therapist"/>, taken from
    /// the therapist's commission rule active now. Null when no rule is set.
    /// </summary>
    private static decimal? ActiveClinicSharePercent(Therapist? therapist)
    {
        // `therapist` may be null, in which case a null collection is passed to `ActiveAt`. No
        // active rule yields null rather than a default percent.
        var rule = CommissionRates.ActiveAt(therapist?.Commissions,
            ClinicClock.Now);
        return rule?.ClinicSharePercent;
    }

    /// <summary>
    /// نرخ سهم کلینیک برای درمانگر، با قاعدهٔ کمیسیون فعال در لحظهٔ پرداخت.
    /// </summary>
    internal static async Task<decimal?> ResolveClinicPercentAsync(
        ClinicDbContext db, Therapist therapist, string? registeredBy,
        DateTime? paymentDate = null)
    {
        // The first non-deleted clinic is read without tracking because it is only consulted,
        // never modified.
        var clinic = await db.Clinics.AsNoTracking().FirstOrDefaultAsync(c => !c.IsDeleted);
        // A missing payment date is passed as `DateTime`'s default value, leaving `MomentFor` to
        // pick between it and the current time.
        var moment = CommissionRates.MomentFor(paymentDate.GetValueOrDefault(), ClinicClock.Now);
        var activeRule = CommissionRates.ActiveAt(
            therapist.Commissions, moment);
        return CommissionRates.Resolve(activeRule, clinic, registeredBy);
    }

    /// <summary>
    /// Contract selected for the persistent service the patient actually
    /// received. A linked session is the narrower fact than its originating
    /// appointment, so it wins; the direct appointment path has no session.
    /// </summary>
    private static async Task<TherapyServiceDefinition?> ServiceContractForAsync(
        ClinicDbContext db, Payment payment, int therapistId)
    {
        // The session is tried first. Both lookups also require the record's client and therapist
        // to match the payment and therapist id, so a contract from another client's or
        // therapist's record is never used.
        string? append = null;
        if (payment.SessionId is { } sid)
        {
            append = await db.Sessions
                .Where(s => s.Id == sid && s.ClientId == payment.ClientId
                    && s.TherapistId == therapistId)
                .Select(s => s.TherapyServiceContract)
                .FirstOrDefaultAsync();
        }

        // The appointment is consulted only when no session was linked or the session lookup
        // returned no contract.
        if (append == null && payment.AppointmentId is { } aid)
        {
            append = await db.Appointments
                .Where(a => a.Id == aid && a.ClientId == payment.ClientId
                    && a.TherapistId == therapistId)
                .Select(a => a.TherapyServiceContract)
                .FirstOrDefaultAsync();
        }

        // `ReadContract` receives null when neither lookup found a contract.
        return TherapyServiceDefinition.ReadContract(append);
    }

    /// <summary>
    /// Resolves the commission percentages for a persisted payment.
    /// </summary>
    public Task<Payment> CalculateCommissionAsync(
        Payment payment,
        int therapistId,
        int? secondTherapistId = null,
        decimal? primaryTherapistPercent = null,
        decimal? secondTherapistPercent = null)
        => SetPaymentCalculationsAsync(therapistId, payment, null, secondTherapistId,
            primaryTherapistPercent, secondTherapistPercent);

    /// <summary>
    /// Same computation with the origin the payment was registered by.
    /// </summary>
    public Task<Payment> CalculateCommissionForOriginAsync(
        Payment payment,
        int therapistId,
        string? registeredBy,
        int? secondTherapistId = null,
        decimal? primaryTherapistPercent = null,
        decimal? secondTherapistPercent = null)
        => SetPaymentCalculationsAsync(therapistId, payment, registeredBy, secondTherapistId,
            primaryTherapistPercent, secondTherapistPercent);

    /// <summary>
    /// Who registered the work a payment pays for: its session's origin, else its appointment's,
    /// else the clinic.
    /// </summary>
    private static async Task<string> RegisteredByForAsync(ClinicDbContext db, int? sessionId, int? appointmentId)
    {
        // The session's origin wins. The appointment is queried only when the session is absent or
        // has no recorded origin, and "clinic" is the final fallback.
        var origin = sessionId is int sid
            ? await db.Sessions.AsNoTracking().Where(s => s.Id == sid).Select(s => s.RegisteredBy).FirstOrDefaultAsync()
            : null;
        if (origin is null && appointmentId is int aid)
            origin = await db.Appointments.AsNoTracking().Where(a => a.Id == aid).Select(a => a.RegisteredBy).FirstOrDefaultAsync();
        return origin ?? "clinic";
    }

    /// <summary>
    /// <see cref="RegisteredByForAsync"/> for many payments at once; payments whose origin is not
    /// recorded are left out, for the caller to read as the clinic.
    /// </summary>
    internal static async Task<Dictionary<int, string>> RegisteredByBulkAsync(ClinicDbContext db, IEnumerable<Payment> payments)
    {
        // The payments are materialized once because they are enumerated three times below.
        var list = payments.ToList();
        var sessionIds = list.Where(p => p.SessionId != null).Select(p => p.SessionId!.Value).Distinct().ToList();
        var appointmentIds = list.Where(p => p.AppointmentId != null).Select(p => p.AppointmentId!.Value).Distinct().ToList();
        // Rows with a null `RegisteredBy` are excluded, so a missing key later means "not
        // recorded" and lets the appointment be tried.
        var bySession = await db.Sessions.AsNoTracking()
            .Where(s => sessionIds.Contains(s.Id) && s.RegisteredBy != null).ToDictionaryAsync(s => s.Id, s => s.RegisteredBy!);
        var byAppointment = await db.Appointments.AsNoTracking()
            .Where(a => appointmentIds.Contains(a.Id) && a.RegisteredBy != null).ToDictionaryAsync(a => a.Id, a => a.RegisteredBy!);
        // Same precedence as the single-payment version: session origin first, then appointment.
        // Payments matching neither stay out of the dictionary rather than being set to "clinic".
        var origins = new Dictionary<int, string>();
        foreach (var p in list)
            if ((p.SessionId is int sid && bySession.TryGetValue(sid, out var origin))
                || (p.AppointmentId is int aid && byAppointment.TryGetValue(aid, out origin)))
                origins[p.Id] = origin;
        return origins;
    }

    /// <summary>
    /// The exception is only built and returned here, so the caller decides where to throw it.
    /// </summary>
    private InvalidOperationException CommissionRateUnavailable(Therapist therapist)
    {
        // On a device that does not hold therapist_commissions rows for this
        // role, "not set by the manager" is the wrong story — the rate lives
        // elsewhere, so the message asks for a sync instead.
        string? role = _currentUser?.Current?.Role;
        // With no current user (a system call), the rows are assumed present and the "not set by
        // the manager" message is chosen.
        bool haveCommissionRows =
            role == null || LocalDataScope.HasTherapistCommissions(role);
        string name = string.IsNullOrWhiteSpace(therapist.FullName)
            ? "این درمانگر" : therapist.FullName;

        // Logging is skipped when no logger was supplied. The message itself still explains the
        // failure to the user.
        _logger?.LogError(
            "Commission rate unavailable for therapist {TherapistId} (role={Role}, rowsOnDevice={OnDevice}) " +
            "— refusing to fabricate a 30/70 split",
            therapist.Id, role ?? "(system)", haveCommissionRows);

        return new InvalidOperationException(haveCommissionRows
            ? $"درصد سهم کلینیک برای «{name}» هنوز تعیین نشده است. تا وقتی مدیر آن را در بخش «درمانگرها» ثبت نکند، تقسیم سهم این پرداخت قابل محاسبه نیست و پرداخت ثبت نمی\u200Cشود."
            : $"درصد سهم کلینیک برای «{name}» روی این دستگاه در دسترس نیست (نقش کاربری شما این اطلاعات را دریافت نمی\u200Cکند). لطفا پس از همگام\u200Cسازی دوباره تلاش کنید یا ثبت را به مدیر بسپارید.");
    }
}
