/*
 * Each test builds its own ServiceHost, signs in as admin through JobSeed, seeds a client and
 * therapist, and then drives IPaymentService, IRefundService and AppointmentPosCollectionService.
 * It asserts the debts, shares and statuses that result. Debt is read back through
 * GetClientDebtAsync, GetSessionRemainingAsync and the debtor list. Each scenario therefore checks
 * how receipts, package pools, deposits, refunds and deletions net against session fees. Dates in
 * this file come from ClinicClock, so session ages and payment dates share one clock.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Payments and debtors, as PaymentView, AdvancedPaymentDialog and the cancellation dialog drive them.</summary>
public class PaymentJobTests
{
    /// <summary>
    /// Traced to the asserted total: s2 is left with 50,000 and s3 with its whole 200,000, so the
    /// one debtor owes 50,000 + 200,000 = 250,000. s1 is fully covered and drops out of the unpaid
    /// list.
    /// </summary>
    [Fact]
    public async Task Debt_spends_package_money_on_its_sessions_at_the_package_rate_then_open_credit_oldest_first_and_ignores_other_clients_links()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var other = await JobSeed.ClientAsync(host, "رضا", "09130000000");
        var therapist = await JobSeed.TherapistAsync(host);
        var package = await host.Get<ISessionPackageService>().CreateAsync(new SessionPackage
        {
            ClientId = client.Id, TherapistId = therapist.Id, Name = "پکیج ۳ جلسه‌ای", TotalSessions = 3, PricePerSession = 300_000m, StartDate = ClinicClock.Today
        });
        var sessions = host.Get<ISessionService>();
        // Sessions are dated daysAgo before today, so s1 (3 days) is the oldest and s3 (1 day) the
        // newest. The oldest-first allocation checked below depends on this spacing.
        Task<Session> Completed(decimal fee, int daysAgo, int? packageId = null) => sessions.CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = ClinicClock.Today.AddDays(-daysAgo), Fee = fee, Status = "completed", SessionPackageId = packageId
        });
        var s1 = await Completed(400_000m, 3, package.Id);
        var s2 = await Completed(400_000m, 2, package.Id);
        var s3 = await Completed(200_000m, 1);
        var payments = host.Get<IPaymentService>();
        // Every receipt is a completed cash payment dated now. sessionId and packageId say what it
        // is tied to, and leaving both null, as the deposit does, makes open credit.
        Task<Payment> Pay(int clientId, decimal amount, string type, int? sessionId = null, int? packageId = null) => payments.CreateAsync(new Payment
        {
            ClientId = clientId, SessionId = sessionId, SessionPackageId = packageId, Amount = amount,
            PaymentType = type, PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });

        // This receipt is tied to the package rather than a session, so the money is spread over
        // the package's sessions.
        await Pay(client.Id, 450_000m, "package", packageId: package.Id);
        await Pay(client.Id, 100_000m, "deposit");
        // Another client's receipt pointing at this client's session pays nothing for it.
        await Pay(other.Id, 200_000m, "session", sessionId: s3.Id);

        // Package sessions cost 300,000 each (900,000 / 3): the pool pays s1 whole and s2 half,
        // the deposit takes 100,000 more off s2, the oldest debt.
        var debtor = Assert.Single(await payments.GetAllDebtorsAsync());
        // Only this client is in the debtor list; the other client owes nothing and does not
        // appear.
        Assert.Equal((client.Id, 250_000m), (debtor.ClientId, debtor.TotalDebt));
        // Fee here is the package rate of 300,000, not the 400,000 stored on s2. Sorting by
        // SessionDate keeps the comparison independent of the order the service returns rows in.
        Assert.Equal([(s2.Id, 300_000m, 50_000m), (s3.Id, 200_000m, 200_000m)],
            debtor.UnpaidSessions.OrderBy(d => d.SessionDate).Select(d => (d.SessionId, d.Fee, d.Remaining)));
        Assert.DoesNotContain(s1.Id, debtor.UnpaidSessions.Select(d => d.SessionId));
        // The other client's receipt is held as their credit.
        Assert.Equal(-200_000m, await payments.GetClientDebtAsync(other.Id));
    }

    /// <summary>
    /// Open claims reserve part of the 1,000,000 receipt. With 600,000 already open, 500,000 more
    /// would reach 1,100,000 and is refused. Once that claim is rejected, a 300,000 claim fits.
    /// </summary>
    [Fact]
    public async Task Refund_claims_share_one_cap_per_receipt_go_pending_approved_paid_and_a_policy_cancellation_is_held_to_it_too()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var other = await JobSeed.ClientAsync(host, "رضا", "09130000000");
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var payments = host.Get<IPaymentService>();
        var refunds = host.Get<IRefundService>();
        var session = await host.Get<ISessionService>().CreateAsync(new Session
        {
            ClientId = client.Id, TherapistId = therapist.Id, SessionDate = ClinicClock.Today.AddDays(3), Fee = 1_000_000m, Status = "scheduled"
        });
        var paid = await payments.CreateAsync(new Payment
        {
            ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = 1_000_000m,
            PaymentType = "session", PaymentMethod = "card", Status = "completed", PaymentDate = ClinicClock.Now
        });
        // Every claim targets the same receipt; only the amount and the claiming client vary.
        Refund Claim(decimal amount, int clientId) => new() { ClientId = clientId, PaymentId = paid.Id, RefundType = "other", RefundAmount = amount, Reason = "درخواست مراجع" };

        // Open claims hold their part of the receipt; a rejected one frees it; only paid-out money moves the receipt.
        var first = await refunds.CreateManualAsync(Claim(600_000m, client.Id));
        // ArgumentException marks an amount above what the receipt still allows.
        await Assert.ThrowsAsync<ArgumentException>(() => refunds.CreateManualAsync(Claim(500_000m, client.Id)));
        // 100,000 would fit under the 400,000 still free, so this InvalidOperationException comes
        // from the claimant not being the payer.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refunds.CreateManualAsync(Claim(100_000m, other.Id)));
        await refunds.RejectAsync(first.Id, 1, "اشتباه");
        var second = await refunds.CreateManualAsync(Claim(300_000m, client.Id));
        // A pending claim cannot be paid out until it is approved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refunds.MarkAsPaidAsync(second.Id, "card"));
        await refunds.ApproveAsync(second.Id, 1);
        var approved = await payments.GetByIdAsync(paid.Id);
        // Approval alone leaves RefundedAmount and Status of the receipt untouched.
        Assert.Equal((0m, "completed"), (approved!.RefundedAmount, approved.Status));
        await refunds.MarkAsPaidAsync(second.Id, "card", "TR-1");
        var afterPaid = await payments.GetByIdAsync(paid.Id);
        // After payout, RefundedAmount is 300,000, and the receipt is partially_refunded because
        // 700,000 of it remains.
        Assert.Equal((300_000m, "partially_refunded"), (afterPaid!.RefundedAmount, afterPaid.Status));

        // Cancelled three days ahead the policy would refund the whole fee: only what the receipt still holds comes back.
        var policy = (await host.Get<ICancellationPolicyService>().GetDefaultAsync())!;
        // The cap is traced as 1,000,000 paid minus 300,000 already refunded, which leaves
        // 700,000. That is less than the full fee the policy would return for a cancellation three
        // days ahead.
        Assert.Equal(700_000m, (await refunds.CreateForSessionCancellationAsync(session, policy, "انصراف"))!.RefundAmount);
    }

    /// <summary>
    /// CollectAsync gets the reader's reply from the supplied callback. An empty reply yields an
    /// Error result and leaves an unapproved hold, found by client id, carrying the receipt id and
    /// amount. The hold blocks further collections for that client and becomes a payment only
    /// through RecordAsync with a reference number.
    /// </summary>
    [Fact]
    public async Task Card_collection_with_no_reader_answer_is_held_for_review_then_recorded_once_from_the_verified_receipt()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var collections = host.Get<AppointmentPosCollectionService>();
        var booking = new Appointment { ClientId = client.Id, TherapistId = therapist.Id, AppointmentDate = ClinicClock.Today, StartTime = new(10, 0, 0), EndTime = new(10, 45, 0) };
        // A fresh draft is built on each call, so the refused second collection gets its own
        // object.
        Payment Draft() => new()
        {
            ClientId = client.Id, TherapistId = therapist.Id, Amount = 800_000m, FinalAmount = 800_000m,
            PaymentType = "session", PaymentMethod = "pos", Status = "completed", PaymentDate = ClinicClock.Now
        };

        // No reader answers here, so the charge is unknown: the hold stays for review, and a second
        // charge for the same client is refused until it is settled.
        var (result, receiptId) = await collections.CollectAsync(booking, Draft(), () => Task.FromResult(""));
        Assert.Equal((false, PosTransactionStatus.Error), (result.Success, result.Status));
        var review = await collections.FindAsync(client.Id);
        Assert.Equal((receiptId, 800_000m, false), (review!.Id, review.Amount, review.Approved));
        await Assert.ThrowsAsync<InvalidOperationException>(() => collections.CollectAsync(booking, Draft(), () => Task.FromResult("")));
        // Recording without a reference number is refused, and the hold stays for the next step.
        await Assert.ThrowsAsync<InvalidOperationException>(() => collections.RecordAsync(receiptId));

        // Staff match the bank receipt: the payment is stored under the receipt id, and only once.
        var recorded = await collections.RecordAsync(receiptId, "123456");
        // The stored payment reuses the hold's receipt id as its LocalId and keeps the draft's
        // 800,000.
        Assert.Equal((receiptId, "123456", 800_000m, "completed"), (recorded.LocalId, recorded.ReferenceNumber, recorded.FinalAmount, recorded.Status));
        Assert.Null(await collections.FindAsync(client.Id));
        // The hold is gone after recording, so a repeat with the same reference is refused instead
        // of writing a second payment.
        await Assert.ThrowsAsync<InvalidOperationException>(() => collections.RecordAsync(receiptId, "123456"));
        Assert.Single(await host.Get<IPaymentService>().GetByClientAsync(client.Id));
    }

    /// <summary>
    /// With clinicPercent 40, the 1,000,000 receipt splits into 400,000 for the clinic and 600,000
    /// for the therapist. Each later step changes what nets against the session's fee.
    /// </summary>
    [Fact]
    public async Task Payment_lowers_the_debt_a_correction_keeps_its_split_whole_a_paid_out_refund_raises_the_debt_and_a_deleted_receipt_reopens_it()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var client = await JobSeed.ClientAsync(host);
        var therapist = await JobSeed.TherapistAsync(host, clinicPercent: 40m);
        var session = await JobSeed.CompletedSessionAsync(host, client, therapist, 1_000_000m, ClinicClock.Today);
        var payments = host.Get<IPaymentService>();
        var paid = await payments.CreateAsync(new Payment
        {
            ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = 1_000_000m,
            PaymentType = "session", PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });
        Assert.Equal((400_000m, 600_000m), (paid.ClinicAmount, paid.TherapistAmount));

        // EditPaymentDialog: the amount is corrected on a copy of the stored row.
        var edit = (await payments.GetByIdAsync(paid.Id))!;
        // Changing Amount alone is enough, because FinalAmount and the split are recomputed.
        // 700,000 × 40% gives 280,000 to the clinic and 420,000 to the therapist, leaving 300,000
        // owed on the 1,000,000 fee.
        edit.Amount = 700_000m;
        var corrected = await payments.UpdateAsync(edit);
        Assert.Equal((700_000m, 280_000m, 420_000m), (corrected.FinalAmount, corrected.ClinicAmount, corrected.TherapistAmount));
        Assert.Equal((300_000m, 300_000m), (await payments.GetClientDebtAsync(client.Id), await payments.GetSessionRemainingAsync(session.Id)));

        // A paid-out part refund counts back onto the debt, and the receipt is not corrected below it.
        await host.Get<IRefundService>().CreateManualAsync(new Refund
        {
            ClientId = client.Id, PaymentId = paid.Id, RefundType = "other", RefundAmount = 500_000m, Status = "completed"
        });
        // A refund created with Status completed counts at once, without the approve and pay steps
        // a pending claim needs. The debt becomes 300,000 + 500,000 = 800,000.
        var below = (await payments.GetByIdAsync(paid.Id))!;
        Assert.Equal((500_000m, "partially_refunded", 800_000m), (below.RefundedAmount, below.Status, await payments.GetClientDebtAsync(client.Id)));
        // 400,000 would be below the 500,000 already refunded, so the update throws.
        below.Amount = 400_000m;
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.UpdateAsync(below));

        // Deleting the receipt returns the debt to the full 1,000,000 fee; the refund no longer
        // adds to it.
        Assert.True(await payments.DeleteAsync(paid.Id));
        Assert.Null(await payments.GetByIdAsync(paid.Id));
        Assert.Equal(1_000_000m, await payments.GetClientDebtAsync(client.Id));
    }
}
