/*
 * Covers session packages in two forms. PackagePlanService quotes and sells a plan as booked rows
 * and later cancels them with a refund per row; a sale must be paid in full, and no row may refund
 * more than its receipts still hold. ISessionPackageService with PackageConsumption covers a
 * package with a fixed session count, used up by completed sessions and given back when a usage is
 * reversed. Versions read from the package details are passed back on cancel.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Session packages, as PackagePlanDialog, PackageSaleDialog, PackageCancelDialog, SessionPackageDialog and the visit's completion drive them.</summary>
public class PackageJobTests
{
    [Fact]
    public async Task Plan_sold_with_full_payment_then_cancelled_with_a_refund_no_larger_than_what_was_paid()
    {
        using var host = new ServiceHost();
        await JobSeed.ClinicAsync(host);
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        var service = host.Get<PackagePlanService>();
        // Two sessions at 10 percent off, so the quote's final total falls below its gross.
        var plan = await service.SavePlanAsync(new SessionPackagePlan { Name = "دو جلسه", SessionCount = 2, DiscountPercent = 10m });

        var day = ClinicClock.Today.AddDays(3);
        // Two 45-minute rows with the same therapist, both at 10:00 and a week apart, so they do
        // not clash with each other.
        PackageSaleRow[] rows = [new(therapist.Id, null, day, new(10, 0, 0), new(10, 45, 0)), new(therapist.Id, null, day.AddDays(7), new(10, 0, 0), new(10, 45, 0))];
        var quote = await service.QuoteAsync(plan.Id, plan.Version, client.Id, rows);
        Assert.False(quote.HasConflicts);
        // One unit short of the quoted final total is refused; the sale needs the full amount.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SellAsync(
            new PackageSaleRequest(Guid.NewGuid(), plan.Id, plan.Version, client.Id, rows, quote.TotalFinal - 1, "cash")));
        var sold = await service.SellAsync(new PackageSaleRequest(Guid.NewGuid(), plan.Id, plan.Version, client.Id, rows, quote.TotalFinal, "cash"));

        var details = await service.DetailsAsync(sold.Id);
        // Both rows are booked, and the money paid and the package price both equal the quoted
        // final total.
        Assert.Equal((2, quote.TotalFinal, quote.TotalFinal), (details.Rows.Count, details.MoneyPaid, sold.FinalPrice));
        Assert.Equal(quote.TotalGross - quote.TotalFinal, quote.TotalDiscount);
        Assert.True(quote.TotalDiscount > 0);

        // A refund above what a session's row received is refused before anything is cancelled.
        var first = details.Rows[0];
        var second = details.Rows[1];
        // The first row asks for one more than it received, so the whole cancel is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CancelAsync(sold.Id, details.Package.Version,
            [new(first.Appointment.Id, first.Appointment.Version, first.Paid + 1), new(second.Appointment.Id, second.Appointment.Version, 0)],
            "cash", host.Get<IAppointmentService>(), host.Get<IRefundService>()));
        // The refused call cancelled nothing: no row reads cancelled.
        Assert.All((await service.DetailsAsync(sold.Id)).Rows, r => Assert.NotEqual("cancelled", r.Appointment.Status));

        // The first row's full receipt comes back, and the second row is cancelled with no refund.
        await service.CancelAsync(sold.Id, details.Package.Version,
            [new(first.Appointment.Id, first.Appointment.Version, first.Paid), new(second.Appointment.Id, second.Appointment.Version, 0)],
            "cash", host.Get<IAppointmentService>(), host.Get<IRefundService>());
        var after = await service.DetailsAsync(sold.Id);
        Assert.All(after.Rows, r => Assert.Equal("cancelled", r.Appointment.Status));
        // The package's refund total is the first row's payment alone.
        Assert.Equal((first.Paid, first.Paid, 0m), (after.MoneyRefunded, after.Rows[0].Refunded, after.Rows[1].Refunded));
    }

    [Fact]
    public async Task Cancelling_a_session_refunds_only_what_its_receipts_still_hold()
    {
        using var host = new ServiceHost();
        await JobSeed.ClinicAsync(host);
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        var service = host.Get<PackagePlanService>();
        var refunds = host.Get<IRefundService>();
        // No discount, so each row's receipt is simply its share of the sale.
        var plan = await service.SavePlanAsync(new SessionPackagePlan { Name = "دو جلسه", SessionCount = 2, DiscountPercent = 0m });
        var day = ClinicClock.Today.AddDays(3);
        PackageSaleRow[] rows = [new(therapist.Id, null, day, new(10, 0, 0), new(10, 45, 0)), new(therapist.Id, null, day.AddDays(7), new(10, 0, 0), new(10, 45, 0))];
        var quote = await service.QuoteAsync(plan.Id, plan.Version, client.Id, rows);
        var sold = await service.SellAsync(new PackageSaleRequest(Guid.NewGuid(), plan.Id, plan.Version, client.Id, rows, quote.TotalFinal, "cash"));
        var details = await service.DetailsAsync(sold.Id);
        var (first, second) = (details.Rows[0], details.Rows[1]);
        // An extra 200,000 paid against the first booking on top of its share of the sale.
        var extra = await host.Get<IPaymentService>().CreateAsync(new Payment
        {
            ClientId = client.Id, AppointmentId = first.Appointment.Id, TherapistId = therapist.Id, Amount = 200_000m,
            PaymentType = "appointment", PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });
        using (var db = host.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicManager.Data.ClinicDbContext>>().CreateDbContext())
        {
            // The sale's own receipts in id order, first row first, leaving out the extra payment.
            var receipts = db.Payments.Where(p => !p.IsDeleted && p.Id != extra.Id).OrderBy(p => p.Id).ToList();
            // The first session's receipt was refunded in full before receipts kept a refunded amount (it reads 0).
            db.Refunds.Add(new Refund { ClientId = client.Id, PaymentId = receipts[0].Id, RefundType = "other", RefundAmount = receipts[0].FinalAmount,
                Status = "completed", Reason = "قدیمی", RequestedAt = ClinicClock.Now, PaidAt = ClinicClock.Now, LocalId = Guid.NewGuid() });
            db.SaveChanges();
            // The second session's receipt is partly refunded as the refund screen records it.
            await refunds.CreateManualAsync(new Refund { ClientId = client.Id, PaymentId = receipts[1].Id, RefundType = "other", RefundAmount = 100_000m, Status = "completed", Reason = "درخواست مراجع" });
        }
        // Read again so the rows reflect both refunds and carry current versions.
        details = await service.DetailsAsync(sold.Id);
        (first, second) = (details.Rows[0], details.Rows[1]);
        // The old full refund counts against the first row, so all it still holds is the extra
        // 200,000; the second row shows the 100,000 partial refund.
        Assert.Equal((200_000m, 100_000m), (first.Paid - first.Refunded, second.Refunded));

        // Each row asks for exactly what it still holds.
        await service.CancelAsync(sold.Id, details.Package.Version,
            [new(first.Appointment.Id, first.Appointment.Version, first.Paid - first.Refunded), new(second.Appointment.Id, second.Appointment.Version, second.Paid - second.Refunded)],
            "cash", host.Get<IAppointmentService>(), refunds);
        var after = await service.DetailsAsync(sold.Id);
        // After the cancel, each row's refunded amount equals what it received.
        Assert.Equal((first.Paid, second.Paid), (after.Rows[0].Refunded, after.Rows[1].Refunded));
        // The first row's remaining 200,000 came back from the extra receipt, the only one with
        // money left.
        Assert.Equal(200_000m, (await refunds.GetAllAsync()).Where(r => r.PaymentId == extra.Id).Sum(r => r.RefundAmount));
    }

    [Fact]
    public async Task Bundled_package_is_used_once_per_completed_session_until_spent_and_a_cancelled_session_is_given_back()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host);
        var packages = host.Get<ISessionPackageService>();
        // Two sessions at 500,000 each, starting today.
        var package = await packages.CreateAsync(new SessionPackage
        {
            ClientId = client.Id, TherapistId = therapist.Id, Name = "پکیج ۲ جلسه‌ای", TotalSessions = 2, PricePerSession = 500_000m, StartDate = ClinicClock.Today
        });
        var s1 = await JobSeed.CompletedSessionAsync(host, client, therapist, 500_000m, ClinicClock.Today.AddDays(-2));
        var s2 = await JobSeed.CompletedSessionAsync(host, client, therapist, 500_000m, ClinicClock.Today.AddDays(-1));
        var s3 = await JobSeed.CompletedSessionAsync(host, client, therapist, 500_000m, ClinicClock.Today);

        // The first use of s1 gives a result; repeating it for the same session gives null and
        // counts nothing more.
        Assert.NotNull(await PackageConsumption.TryConsumeAsync(packages, package.Id, s1.Id));
        Assert.Null(await PackageConsumption.TryConsumeAsync(packages, package.Id, s1.Id));
        // One of two sessions used, so the package stays active.
        Assert.Equal((1, "active"), ((await packages.GetByIdAsync(package.Id))!.UsedSessions, (await packages.GetByIdAsync(package.Id))!.Status));
        await PackageConsumption.TryConsumeAsync(packages, package.Id, s2.Id);
        // The second session spends the package, which turns completed.
        Assert.Equal("completed", (await packages.GetByIdAsync(package.Id))!.Status);
        // A third session finds nothing left, and the result begins with the message checked here.
        Assert.StartsWith("جلسه تکمیل شد ولی از پکیج کسر نشد", await PackageConsumption.TryConsumeAsync(packages, package.Id, s3.Id));

        // Reversing s2's use gives one session back and reopens the package.
        Assert.True(await packages.ReverseSessionUsageAsync(package.Id, s2.Id));
        var back = await packages.GetByIdAsync(package.Id);
        Assert.Equal((1, "active"), (back!.UsedSessions, back.Status));
        // Only s1's usage remains undeleted in the history.
        Assert.Single(await packages.GetUsageHistoryAsync(package.Id), u => !u.IsDeleted);
    }
}
