using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Job 7: payments and debtors, as PaymentView, AdvancedPaymentDialog and the cancellation dialog drive them.</summary>
public class PaymentJobTests
{
    [Fact]
    public async Task Payment_lowers_the_debt_and_a_paid_out_refund_marks_the_payment_refunded()
    {
        using var host = new ServiceHost();
        await FinanceJobData.SignInManagerAsync(host);
        var client = await FinanceJobData.ClientAsync(host);
        var therapist = await FinanceJobData.TherapistAsync(host);
        var session = await FinanceJobData.CompletedSessionAsync(host, client, therapist, 1_000_000m, ClinicClock.Today);
        var payments = host.Get<IPaymentService>();

        Assert.Equal(1_000_000m, Assert.Single(await payments.GetAllDebtorsAsync()).TotalDebt);
        var paid = await payments.CreateAsync(new Payment
        {
            ClientId = client.Id, SessionId = session.Id, TherapistId = therapist.Id, Amount = 600_000m,
            PaymentType = "session", PaymentMethod = "cash", Status = "completed", PaymentDate = ClinicClock.Now
        });
        Assert.Equal(400_000m, await payments.GetClientDebtAsync(client.Id));
        Assert.Equal(400_000m, await payments.GetSessionRemainingAsync(session.Id));

        // A paid-out part refund counts back onto the debt; pending claims above what is left are refused.
        var refunds = host.Get<IRefundService>();
        await refunds.CreateManualAsync(new Refund
        {
            ClientId = client.Id, PaymentId = paid.Id, RefundType = "other", RefundAmount = 200_000m, Status = "completed", Reason = "انصراف"
        });
        var stored = await payments.GetByIdAsync(paid.Id);
        Assert.Equal((200_000m, "partially_refunded"), (stored!.RefundedAmount, stored.Status));
        Assert.Equal(600_000m, await payments.GetClientDebtAsync(client.Id));
        await Assert.ThrowsAsync<ArgumentException>(() => refunds.CreateManualAsync(new Refund
        {
            ClientId = client.Id, PaymentId = paid.Id, RefundType = "other", RefundAmount = 500_000m, Status = "pending"
        }));
    }
}
