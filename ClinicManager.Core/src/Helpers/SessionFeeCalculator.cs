namespace ClinicManager.Core.Helpers;

/// <summary>
/// A therapist's session fee prorated to another length, the same rule as
/// TherapyServiceDefinition.FeeFor: linear in minutes, rounded to a whole amount.
/// </summary>
public static class SessionFeeCalculator
{
    /// <summary>
    /// The fee for <paramref name="minutes"/> when <paramref name="fee"/> is the price of
    /// <paramref name="referenceMinutes"/>; for example 900,000 for 45 minutes gives 1,200,000 for
    /// 60. A non-positive reference leaves the fee as it is.
    /// </summary>
    public static decimal ComputeFee(decimal fee, int minutes, int referenceMinutes) =>
        referenceMinutes <= 0 || minutes == referenceMinutes
            ? fee
            : decimal.Round(fee * minutes / referenceMinutes, 0, MidpointRounding.AwayFromZero);
}
