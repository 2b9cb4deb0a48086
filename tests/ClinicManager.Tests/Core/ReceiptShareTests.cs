/*
 * Checks how TherapistReceiptShare divides what a receipt kept after refunds between the clinic,
 * the primary therapist and the second therapist, and how it handles stored shares that do not add
 * up or a receipt for a service.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.Tests.Core;

public class ReceiptShareTests
{
    [Fact]
    public void Receipt_splits_what_was_kept_between_clinic_and_therapists()
    {
        var receipt = new Payment
        {
            Status = "partially_refunded", FinalAmount = 1_000_000m, RefundedAmount = 500_000m,
            ClinicAmount = 300_000m, TherapistAmount = 700_000m,
            SecondTherapistId = 9, SecondTherapistAmount = 200_000m,
        };
        var split = TherapistReceiptShare.Allocate(receipt, 40m);
        // Half the receipt was refunded, so each stored share is halved: clinic 150,000, second
        // therapist 100,000, and the therapists' 350,000 minus 100,000 leaves 250,000 for the
        // primary.
        Assert.Equal((500_000m, 150_000m, 250_000m, 100_000m), (split.Retained, split.ClinicAmount, split.PrimaryAmount, split.SecondAmount));
        // The rate comes from the stored clinic share (300,000 of 1,000,000), not from the 40
        // passed in.
        Assert.Equal(30m, split.Rate);
        Assert.Equal((0m, 0m, 100_000m), TherapistReceiptShare.Calculate(receipt, 9, 40m));

        receipt.TherapistAmount = 600_000m; // stored shares no longer add up to the final amount
        // Shares summing to 900,000 against a final amount of 1,000,000 are reported through
        // Issue, while Calculate throws instead.
        Assert.NotNull(TherapistReceiptShare.Allocate(receipt, 40m).Issue);
        Assert.Throws<InvalidOperationException>(() => TherapistReceiptShare.Calculate(receipt, 1, 40m));

        var service = new Payment { Status = "completed", FinalAmount = 200_000m, ServiceId = 5 };
        // A receipt with a ServiceId goes wholly to the clinic, so no therapist receives anything
        // from it.
        Assert.Equal(200_000m, TherapistReceiptShare.Allocate(service, 40m).ClinicAmount);
        Assert.Equal((0m, 0m, 0m), TherapistReceiptShare.Calculate(service, 1, 40m));
    }
}
