using ClinicManager.Core.Enums;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// Each call creates and disposes its own DbContext from the factory, so the service keeps no
/// context between calls.
/// </summary>
public class FinancialService : IFinancialService
{
    private readonly IDbContextFactory<ClinicDbContext> _factory;
    private readonly ICurrentUserContext? _currentUser;

    public FinancialService(IDbContextFactory<ClinicDbContext> factory, ICurrentUserContext? currentUser = null)
    {
        _factory = factory;
        _currentUser = currentUser;
    }

    public async Task<ReceiptShares> ComputeReceiptSharesAsync(DateTime from, DateTime to)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessFinancialSection, "مشاهده گزارش‌های مالی");
        // Runs the same financial-section role check as ComputeSummaryAsync before the DbContext
        // is created.
        using var db = _factory.CreateDbContext();
        return await ReceiptShareAccounting.ComputeAsync(db, from, to);
    }

    /// <summary>
    /// Static and works on receipts passed in, so it makes no role check and does no database
    /// access.
    /// </summary>
    public static ReceiptShares SplitRetained(IEnumerable<Payment> receipts)
        => ReceiptShareAccounting.SplitRetained(receipts);

    public async Task<FinancialSummary> ComputeSummaryAsync(DateTime from, DateTime to)
    {
        // RoleGuard first: a denied user must not even query the DB.
        RoleGuard.Require(_currentUser, RoleAccess.CanAccessFinancialSection, "مشاهده گزارش‌های مالی");
        // Access-scoping: the summary only adds the components the current role
        // may see. Without a known role every component is included.
        var role = _currentUser?.Current?.Role;
        // A null role, including when no user context was injected, turns on every component. A
        // known role only gets the parts LocalDataScope allows.
        bool haveExpenses = role is null || LocalDataScope.HasClinicExpenses(role);
        bool haveTherapistSettlement = role is null || LocalDataScope.HasAllTherapistSettlements(role);
        bool haveSalaries = role is null || LocalDataScope.HasStaffSalaries(role);

        using var db = _factory.CreateDbContext();

        // Days are compared as half-open ranges [lo, hiExclusive), so a timestamp late on the last
        // day still counts and midnight of the next day does not.
        var lo = from.Date;

        // Exclusive upper bound: end of the chosen #to# day, clamped to local
        // today.
        var hiExclusive = (to.Date > ClinicClock.Today ? ClinicClock.Today : to.Date).AddDays(1);

        // Workshop money has its own bookings; the clinic-revenue metrics must not
        // count it.
        var workshopPaymentIds = db.WorkshopParticipants
            .Where(w => w.PaymentId != null).Select(w => w.PaymentId!.Value);

        // Income IS money received, so it's keyed on the *receipt* date and read
        // off the Payment ledger directly, restricted to gross income and with
        // forgiveness and workshop money left out.
        var incomeAmounts = await PaymentRevenueFilter.ExcludingWorkshopMoney(
                PaymentRevenueFilter.ExcludingForgiveness(
                    PaymentSettlement.OnlyGrossIncome(
                        db.Payments.Where(p => !p.IsDeleted
                                               && p.PaymentDate >= lo && p.PaymentDate < hiExclusive))),
                workshopPaymentIds)
            .Select(p => p.FinalAmount).ToListAsync();
        // Amounts are summed in memory after ToListAsync. An empty range gives 0.
        decimal income = incomeAmounts.Sum();

        // Gross total discounts — full receipt amount, not this range's share.
        var discountAmounts = await PaymentRevenueFilter.ExcludingWorkshopMoney(
                PaymentRevenueFilter.ExcludingForgiveness(
                    PaymentSettlement.OnlyGrossIncome(
                        db.Payments.Where(p => !p.IsDeleted
                                               && p.PaymentDate >= lo && p.PaymentDate < hiExclusive
                                               && p.DiscountAmount != null))),
                workshopPaymentIds)
            .Select(p => p.DiscountAmount).ToListAsync();
        // The query already drops rows with a null DiscountAmount, but the projection still has a
        // nullable type, hence the ?? 0m.
        decimal totalDiscounts = discountAmounts.Sum(d => d ?? 0m);

        // Workshop receipts, so their refunds stay out of the clinic refund total.
        var workshopReceiptIds = db.Payments
            .Where(p => p.PaymentType == "workshop" || workshopPaymentIds.Contains(p.Id))
            .Select(p => p.Id);

        // Clinic refunds, keyed on PaidAt — the moment the outflow actually
        // happened — falling back to RequestedAt for legacy completed refunds
        // with no paid timestamp. Counts both completed and paid refunds:
        // status="completed" is how the app has always recorded an executed
        // refund, while status="paid" arrives via sync. Workshop refunds are
        // left out, as workshop income is.
        var clinicRefundRows = await db.Refunds
            .Where(r => !r.IsDeleted
                        && (r.Status == "completed" || r.Status == "paid")
                        && (r.PaymentId == null || !workshopReceiptIds.Contains(r.PaymentId.Value)))
            .Select(r => new { r.RefundAmount, r.PaidAt, r.RequestedAt })
            .ToListAsync();
        // Both ends use PaidAt ?? RequestedAt, so a paid refund counts on the day it was paid. The
        // date filter runs in memory after loading every completed or paid refund, so the query
        // pulls refunds from outside the range too.
        var clinicRefundRange = clinicRefundRows
            .Where(r => (r.PaidAt ?? r.RequestedAt) >= lo && (r.PaidAt ?? r.RequestedAt) < hiExclusive);
        decimal refunds = clinicRefundRange.Sum(r => r.RefundAmount);

        // Outflows, all keyed on the period the money actually left.
        // Therapist settlements: clinic's share paid to therapists.
        decimal? settlements = null;
        if (haveTherapistSettlement)
        {
            // A settlement counts only once it has a PaidAt inside the window. A null Status
            // counts, and any casing of "cancelled" is left out.
            var stAmounts = await db.TherapistSettlements
                .Where(s => !s.IsDeleted && s.PaidAt != null
                                         && (s.Status == null || s.Status.ToLower() != "cancelled")
                                         && s.PaidAt >= lo && s.PaidAt < hiExclusive)
                .Select(s => s.AmountPaid).ToListAsync();
            settlements = stAmounts.Sum();
        }

        // Staff salaries actually paid in the window (Paid AND the paid date
        // inside it).
        decimal? salaries = null;
        if (haveSalaries)
        {
            // The "paid" status and PaidAt must both hold. A salary row marked paid with no PaidAt
            // is left out.
            var salAmounts = await db.StaffSalaries
                .Where(s => !s.IsDeleted
                            && s.Status.ToLower() == "paid" && s.PaidAt != null
                            && s.PaidAt >= lo && s.PaidAt < hiExclusive)
                .Select(s => s.NetSalary).ToListAsync();
            salaries = salAmounts.Sum();
        }

        // Clinic expenses by category — already period-keyed (ExpenseDate).
        var expensesByCategory = new List<ExpenseCategoryAmount>();
        decimal? expenses = null;
        if (haveExpenses)
        {
            var expRows = await db.ClinicExpenses
                .Where(e => !e.IsDeleted && e.ExpenseDate >= lo && e.ExpenseDate < hiExclusive)
                .Select(e => new { e.Category, e.Amount })
                .ToListAsync();
            // Rows are grouped in memory after loading. CategoryDisplay falls back to the raw key
            // when the category is not in ClinicOptions.ExpenseCategories.
            expensesByCategory = expRows
                .GroupBy(r => r.Category)
                .Select(g => new ExpenseCategoryAmount
                {
                    Category = g.Key,
                    CategoryDisplay = ClinicOptions.DisplayOf(ClinicOptions.ExpenseCategories, g.Key, g.Key),
                    Total = g.Sum(x => x.Amount),
                })
                .OrderByDescending(c => c.Total)
                .ToList();
            // Summing the grouped totals gives the same figure as summing the raw rows. It is 0,
            // not null, when the role may see expenses but the period has none.
            expenses = expensesByCategory.Sum(c => c.Total);
        }

        // A denied component is "unavailable", not zero, and then no total or
        // net is given.
        var unavailable = new List<string>();
        if (!haveExpenses) unavailable.Add("هزینه‌های کلینیک");
        if (!haveTherapistSettlement) unavailable.Add("تسویه‌ی درمانگران");
        if (!haveSalaries) unavailable.Add("حقوق پرسنل");

        // The total is null as soon as any bucket is unavailable, so a partial sum is never passed
        // off as the full outflow. The ?? 0m only covers the types; when the list is empty all
        // three buckets were filled. Example: expenses 500, settlements 300, salaries 200, refunds
        // 50 gives 1050.
        decimal? totalOut = unavailable.Count == 0
            ? (expenses ?? 0m) + (settlements ?? 0m) + (salaries ?? 0m) + refunds
            : null;

        // Itemized outflow, biggest first. An unavailable bucket is omitted
        // rather than shown as 0.
        var outflow = expensesByCategory
            .Select(c => new OutflowLine { Label = c.CategoryDisplay, Amount = c.Total })
            .ToList();
        // "is > 0" leaves out both a null (denied) bucket and a zero one, so nothing shows as a 0
        // line.
        if (settlements is > 0) outflow.Add(new OutflowLine { Label = "تسویه‌ی درمانگران", Amount = settlements.Value });
        if (salaries is > 0) outflow.Add(new OutflowLine { Label = "حقوق پرسنل", Amount = salaries.Value });
        if (refunds > 0) outflow.Add(new OutflowLine { Label = "استرداد به مراجعین", Amount = refunds });
        // Category lines come in sorted by total, but the added settlement, salary and refund
        // lines are not, so the whole list is sorted again.
        outflow = outflow.OrderByDescending(l => l.Amount).ToList();

        // ToDate is the requested day as given, not the day clamped to today, so it can be later
        // than the last day actually counted.
        return new FinancialSummary
        {
            FromDate = lo,
            ToDate = to.Date,
            Income = income,
            TotalDiscount = totalDiscounts,
            Expenses = expenses,
            Settlements = settlements,
            Salaries = salaries,
            Refunds = refunds,
            TotalOut = totalOut,
            Net = totalOut is null ? null : income - totalOut.Value,
            ExpensesByCategory = expensesByCategory,
            OutflowBreakdown = outflow,
            UnavailableComponents = unavailable,
        };
    }

}
