/*
 * Checks the money rules: which payments belong to an appointment and what counts as paid, how a
 * discount is shared by its bearer, the effective cost of a session, cancellation penalties, and
 * parsing and wording of toman amounts.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;

namespace ClinicManager.Tests.Core;

public class MoneyRulesTests
{
    [Fact]
    public void Appointment_money_links_the_clients_live_rows_and_counts_only_settled_amounts()
    {
        var deposit = new Payment { Id = 1, ClientId = 7, AppointmentId = 10, PaymentType = "deposit", Status = "completed", FinalAmount = 300 };
        var bySession = new Payment { Id = 2, ClientId = 7, SessionId = 20, Status = "partially_refunded", FinalAmount = 1000, RefundedAmount = 300 };
        var pending = new Payment { Id = 3, ClientId = 7, AppointmentId = 10, Status = "pending", FinalAmount = 500 };
        var payments = new[]
        {
            deposit, bySession, pending,
            new Payment { Id = 4, ClientId = 8, AppointmentId = 10, Status = "completed", FinalAmount = 900 },
            new Payment { Id = 5, ClientId = 7, AppointmentId = 10, Status = "completed", FinalAmount = 900, IsDeleted = true },
            new Payment { Id = 6, ClientId = 7, AppointmentId = 11, Status = "completed", FinalAmount = 900 },
        };
        // Payment 4 is another client's, 5 is deleted and 6 is for another appointment; 2 is
        // linked only through session 20, so passing null for the session drops it.
        var linked = AppointmentMoney.Linked(payments, 10, 20, 7);
        Assert.Equal(new[] { 1, 2, 3 }, linked.Select(p => p.Id));
        Assert.Equal(new[] { 1, 3 }, AppointmentMoney.Linked(payments, 10, null, 7).Select(p => p.Id));
        // Paid = 300 (deposit) + 1000 − 300 refunded = 1000, and the pending 500 is not counted.
        Assert.Equal((1000m, 300m, 1000m),
            (AppointmentMoney.Paid(linked), AppointmentMoney.DepositPaid(linked), AppointmentMoney.RefundableOnCancel(linked)));
    }

    [Fact]
    public void Discount_is_capped_by_its_bearer_and_the_received_amount_split_accordingly()
    {
        // percent is the clinic's share, the first share of the split
        Assert.Equal((200_000m, 80_000m, 120_000m),
            (DiscountIncidence.Cap(200_000, 40, "both"), DiscountIncidence.Cap(200_000, 40, "clinic"), DiscountIncidence.Cap(200_000, 40, "therapist")));
        // With "both", the net 180,000 is split 40/60, giving 72,000 and 108,000.
        Assert.Equal((72_000m, 108_000m), DiscountIncidence.Split(200_000, 20_000, 40, "both"));
        // The clinic bears the whole discount: 80,000 − 20,000 = 60,000, while the therapist keeps
        // 120,000.
        Assert.Equal((60_000m, 120_000m), DiscountIncidence.Split(200_000, 20_000, 40, "clinic"));
        Assert.Equal((80_000m, 100_000m), DiscountIncidence.Split(200_000, 20_000, 40, "therapist"));
        // 90,000 received is half of the net 180,000, so each share from the "clinic" case is
        // halved.
        Assert.Equal((30_000m, 60_000m), DiscountIncidence.Split(200_000, 20_000, 40, "clinic", received: 90_000));
        // 80,001 exceeds the clinic's cap of 80,000 (40% of 200,000).
        Assert.Throws<InvalidOperationException>(() => DiscountIncidence.Split(200_000, 80_001, 40, "clinic"));
        // A fractional discount, like an unknown bearer below, is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DiscountIncidence.Split(200_000, 100.5m, 40, "both"));
        Assert.Throws<ArgumentException>(() => DiscountIncidence.Split(200_000, 0, 40, "nobody"));
        Assert.Equal("فقط کلینیک", DiscountIncidence.Label("clinic"));
    }

    [Fact]
    public void Effective_session_cost_prefers_own_fee_floors_discount_and_caps_by_bundled_package()
    {
        // The session's own fee (400,000) plus overtime (50,000) gives 450,000.
        Assert.Equal(450_000m, new Session { Fee = 400_000, OvertimeCharge = 50_000 }.EffectiveCost());
        var overDiscounted = new Appointment { CustomFee = 500_000, DiscountAmount = 600_000 };
        // A discount larger than the fee floors the cost at 0 instead of going negative.
        Assert.Equal(0m, new Session().EffectiveCost(overDiscounted));

        var appointment = new Appointment { CustomFee = 500_000, DiscountAmount = 100_000 };
        var bundle = new SessionPackage { TotalSessions = 3, FinalPrice = 1_000_000 };
        // The appointment's 400,000 is capped at 1,000,000 / 3 = 333,333 per session, and overtime
        // is added on top: 343,333.
        Assert.Equal(343_333m, new Session { OvertimeCharge = 10_000 }.EffectiveCost(appointment, bundle));
        // A "per_session" package does not cap the cost, so the appointment's 400,000 stands.
        Assert.Equal(400_000m, new Session().EffectiveCost(appointment, new SessionPackage { SaleKind = "per_session", TotalSessions = 3, FinalPrice = 300 }));
    }

    [Fact]
    public void A_minimum_penalty_above_the_session_fee_takes_the_fee_and_refunds_nothing()
    {
        var policy = new CancellationPolicy { SameDayPenaltyPercent = 50, MinimumPenaltyAmount = 300_000 };
        var session = new DateTime(2026, 12, 14, 10, 0, 0);
        // Cancelling 2 hours before is same-day: 50% of 200,000 is 100,000, but the 300,000
        // minimum exceeds the fee, so the penalty is held at the full fee.
        var result = policy.CalculateRefund(session, session.AddHours(-2), 200_000);
        Assert.Equal((200_000m, 0m), (result.PenaltyAmount, result.RefundAmount));
    }

    [Fact]
    public void Toman_entry_accepts_grouped_whole_amounts_and_refuses_fractions_negatives_and_rials()
    {
        static (bool, decimal) Parse(string text) => (TomanText.TryParseEntry(text, out var amount, out _), amount);
        Assert.Equal((true, 1_500_000m), Parse("۱٬۵۰۰٬۰۰۰ تومان"));
        // The dot is read as a thousands separator, so "1.500" is 1,500; see "1.5" and "1500."
        // refused below.
        Assert.Equal((true, 1_500m), Parse("1.500"));
        // Blank input is accepted as zero.
        Assert.Equal((true, 0m), Parse("  "));
        foreach (var bad in new[] { "1.5", "1500.", "-5", "500 ریال", "12abc", "1234567890123" })
        {
            Assert.False(TomanText.TryParseEntry(bad, out var amount, out var error), bad);
            Assert.Equal(0m, amount);
            Assert.NotNull(error);
        }
        Assert.Equal("۱ میلیون و ۵۰۰ هزار و ۲۵۰ تومان", TomanText.Describe(1_500_250));
        Assert.Equal("صد و بیست و پنج تومان", TomanText.InWords(125));
        // Amounts from 1 to 999 are small; 1,000 and 0 are not.
        Assert.Equal((true, false, false), (TomanText.IsSmallPaymentAmount(999), TomanText.IsSmallPaymentAmount(1000), TomanText.IsSmallPaymentAmount(0)));
        Assert.StartsWith("مبلغ واردشده ۱ تومان (یک تومان) کمتر از", TomanText.SmallPaymentConfirmationMessage(1));
    }
}
