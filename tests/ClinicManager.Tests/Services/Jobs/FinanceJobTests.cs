/*
 * Checks the figures behind the finance screens. The first test starts from one completed session
 * paid in cash, a card deposit with no therapist and a rent expense; those three amounts feed the
 * period summary, the receipt shares, the offline monthly share report and the daily cash close,
 * so each expected number can be traced back to them. The second test writes a closed accounting
 * period row directly and checks that payments, expenses and refunds dated inside it are refused.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Finance, as FinancialView, its share-report panel and the expense form drive it.</summary>
public class FinanceJobTests
{
    [Fact]
    public async Task Session_receipt_is_split_by_the_therapist_share_and_with_an_expense_gives_the_period_net_and_the_cash_close()
    {
        using var host = new ServiceHost();
        await JobSeed.ClinicAsync(host);
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        // The clinic keeps 40 percent of this therapist's receipts.
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var session = await JobSeed.CompletedSessionAsync(host, client, therapist, 1_000_000m, ClinicClock.Today);
        await host.Get<IPaymentService>().CreateAsync(new Payment
        {
            ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = 1_000_000m,
            PaymentType = "session", PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });
        // A deposit with no therapist has no split: it stays with the clinic, unsplit.
        await host.Get<IPaymentService>().CreateAsync(new Payment
        {
            ClientId = client.Id, Amount = 100_000m, PaymentType = "deposit", PaymentMethod = "card", Status = "completed", PaymentDate = ClinicClock.Now
        });
        await host.Get<IClinicExpenseService>().CreateAsync(new ClinicExpense { Vendor = "مالک", Category = "rent", Amount = 300_000m, ExpenseDate = ClinicClock.Today });

        var financial = host.Get<IFinancialService>();
        var summary = await financial.ComputeSummaryAsync(ClinicClock.Today.AddDays(-1), ClinicClock.Today);
        // Income is both receipts, 1,000,000 + 100,000 = 1,100,000, and the net is 1,100,000 −
        // 300,000 = 800,000.
        Assert.Equal((1_100_000m, 300_000m), (summary.Income, summary.Expenses));
        Assert.Equal(800_000m, summary.Net);
        var shares = await financial.ComputeReceiptSharesAsync(ClinicClock.Today, ClinicClock.Today);
        // 40 percent of the 1,000,000 session receipt gives 400,000 to the clinic and 600,000 to
        // the therapist; the 100,000 deposit has no therapist, so it stays unsplit.
        Assert.Equal((400_000m, 600_000m, 100_000m), (shares.Clinic, shares.Therapists, shares.Unsplit));

        // The server is unreachable, so the monthly share report is built from the local mirror.
        var report = await host.Get<TherapistMonthlyService>().ShareReportAsync();
        Assert.True(report.IsOfflineLocal);
        var row = Assert.Single(report.Report.Rows, r => r.TherapistId == therapist.Id);
        // The report totals only the therapist's 1,000,000 receipt and leaves out the deposit,
        // with the same 400,000 / 600,000 split.
        Assert.Equal((1_000_000m, 400_000m, 600_000m), (report.Report.Totals.Received, report.Report.Totals.ClinicShare, row.TherapistShare));

        // The daily cash close compares the counted cash with the day's cash receipts; saving again updates the same close.
        var closes = new DailyCashCloseService(host.Get<IDbContextFactory<ClinicDbContext>>(), host.Get<IOfflineFirstService>());
        var close = await closes.SaveCloseAsync(ClinicClock.Today, 950_000m, "کسری");
        // Expected cash is the 1,000,000 cash receipt alone, because the 100,000 deposit was paid
        // by card.
        Assert.Equal((1_000_000m, 950_000m), (close.ExpectedCash, close.CountedCash));
        await closes.SaveCloseAsync(ClinicClock.Today, 1_000_000m);
        // The day still has one close, now holding the second count.
        Assert.Equal(1_000_000m, Assert.Single(await closes.GetByDateRangeAsync(ClinicClock.Today, ClinicClock.Today)).CountedCash);
    }

    [Fact]
    public async Task Closed_accounting_month_refuses_payments_expenses_and_refunds_dated_in_it()
    {
        using var host = new ServiceHost();
        await JobSeed.ClinicAsync(host);
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var payments = host.Get<IPaymentService>();
        var lastMonth = ClinicClock.Today.AddDays(-40);
        // Written before the period row exists, so it is accepted; it becomes the receipt the
        // refused refund points at.
        var paid = await payments.CreateAsync(new Payment
        {
            ClientId = client.Id, Amount = 500_000m, PaymentType = "deposit", PaymentMethod = "cash", Status = "completed", PaymentDate = lastMonth
        });
        // The period runs five days either side of lastMonth, so it ends 35 days before today and
        // today's month stays open.
        using (var db = host.Get<IDbContextFactory<ClinicDbContext>>().CreateDbContext())
        {
            // A month closed on the server reaches this device as a closed period row.
            db.AccountingPeriods.Add(new AccountingPeriod
            {
                ClinicId = db.Clinics.Single().Id, Title = "ماه گذشته", Status = "closed", ClosedAt = ClinicClock.Now,
                StartDate = lastMonth.AddDays(-5), EndDate = lastMonth.AddDays(5), LocalId = Guid.NewGuid()
            });
            db.SaveChanges();
        }

        Func<Task>[] writes =
        [
            () => payments.CreateAsync(new Payment
            {
                ClientId = client.Id, Amount = 100_000m, PaymentType = "deposit", PaymentMethod = "cash", Status = "completed", PaymentDate = lastMonth
            }),
            () => host.Get<IClinicExpenseService>().CreateAsync(new ClinicExpense { Vendor = "اداره برق", Amount = 50_000m, ExpenseDate = lastMonth }),
            // A refund paid today against a receipt of the closed month would change that month's receipts.
            () => host.Get<IRefundService>().CreateManualAsync(
                new Refund { ClientId = client.Id, PaymentId = paid.Id, RefundType = "other", RefundAmount = 100_000m, Status = "completed" }),
        ];
        // Each write must throw InvalidOperationException whose message carries the text checked
        // here.
        foreach (var write in writes)
            Assert.Contains("بسته شده", (await Assert.ThrowsAsync<InvalidOperationException>(write)).Message);
        // The refused refund leaves the receipt's refunded amount at 0.
        Assert.Equal(0m, (await payments.GetByIdAsync(paid.Id))!.RefundedAmount);

        // Today's month is open.
        await host.Get<IClinicExpenseService>().CreateAsync(new ClinicExpense { Vendor = "اداره برق", Amount = 50_000m, ExpenseDate = ClinicClock.Today });
    }
}
