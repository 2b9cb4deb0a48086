namespace ClinicManager.Core.Helpers;

/// <summary>
/// Who bears a discount on a receipt, and how the amount received is split
/// between therapist and clinic. The receipt records the bearer so the print
/// shows what each side paid.
///
/// Kept here rather than on the view so the rule is a public, unit-tested
/// contract.
/// </summary>
public static class DiscountIncidence
{
    /// <summary>The values <c>Receipt.DiscountBearer</c> may hold.</summary>
    public static readonly (string Value, string Label)[] Choices =
    {
        ("both", "هر دو (روال قبلی)"),
        ("therapist", "فقط درمانگر"),
        ("clinic", "فقط کلینیک"),
    };

    /// <summary>Persian label for a stored bearer value.</summary>
    public static string Label(string? bearer)
        => Choices.FirstOrDefault(x => x.Value == bearer).Label ?? Choices[0].Label;

    /// <summary>
    /// The values the receipt persists. With both sides bearing the discount the
    /// paid amount is split by percentage (a clinic service puts it all in the
    /// first share); any other bearer goes through <see cref="Split"/>.
    /// </summary>
    public static (decimal TherapistAmt, decimal ClinicAmt) Receipt(
        decimal paid, decimal percent, string bearer,
        decimal gross, decimal discount, bool clinicService = false)
    {
        // For any bearer other than "both", the computation is handled by Split, which also
        // validates the inputs.
        if (bearer != "both")
            return Split(gross, discount, percent, bearer, paid);

        // For clinic services the full paid amount lands in the first share, so the clinic share
        // is zero.
        var therapist = clinicService
            ? paid
            : Math.Round(paid * percent / 100m, 0, MidpointRounding.AwayFromZero);
        return (therapist, paid - therapist);
    }

    /// <summary>
    /// Largest discount by who bears it: both → the whole gross, clinic → the
    /// percentage share of the gross, therapist → the rest of the gross. The
    /// share is rounded to whole toman.
    /// </summary>
    public static decimal Cap(decimal gross, decimal percent, string bearer)
    {
        // The gross must be whole toman, the percent must lie in 0–100, and the bearer must be a
        // known choice; Split relies on this call for checking them.
        if (gross < 0m || gross != decimal.Truncate(gross) ||
            percent is < 0m or > 100m ||
            !Array.Exists(Choices, x => x.Value == bearer))
            throw new ArgumentException("محل کسر تخفیف یا مبلغ معتبر نیست.");

        // This is the percentage share of the gross, rounded to whole toman; for example, 150,000
        // at 35% gives 52,500.
        var hospital = Math.Round(
            gross * percent / 100m, 0, MidpointRounding.AwayFromZero);
        return bearer switch
        {
            "both" => gross,
            "clinic" => hospital,
            _ => gross - hospital
        };
    }

    /// <summary>
    /// Splits the received amount. <paramref name="received"/> defaults to the
    /// discounted gross. With both sides bearing the discount the first share is
    /// the percentage of what was received; otherwise it is the percentage share
    /// of the gross (less the discount when the clinic bears it), in proportion
    /// to the discounted gross. The first share is kept between zero and the
    /// amount received.
    /// </summary>
    public static (decimal TherapistAmt, decimal ClinicAmt) Split(
        decimal gross, decimal discount, decimal percent,
        string bearer = "both", decimal? received = null)
    {
        // The cap stays here even though the view also validates discounts, so
        // a direct caller cannot get an over-cap deduction.
        var bearerCap = Cap(gross, percent, bearer);

        // Fractional toman are refused so the rounded shares add up exactly to the amount
        // received.
        if (discount != decimal.Truncate(discount) ||
            (received is not null && received.Value != decimal.Truncate(received.Value)))
            throw new ArgumentException("مبلغ باید تومان صحیح و بدون اعشار باشد.");

        // For example, with gross 200,000 at 40% and the clinic bearing it, the cap is 80,000, so
        // a discount of 80,001 is refused.
        if (discount < 0m || discount > bearerCap)
            throw new InvalidOperationException(
                "حداکثر تخفیف از سهم انتخاب‌شده " +
                new string(bearerCap.ToString("N0")
                    .Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c)
                    .ToArray()) +
                " تومان است.");

        var discountedGross = gross - discount;
        var settlementTotal = received ?? discountedGross;
        if (settlementTotal < 0m)
            throw new ArgumentException("مبلغ دریافتی معتبر نیست.");

        // For example, with gross 200,000 at 40%, a clinic-borne discount of 20,000 leaves a share
        // of 60,000, and the therapist-borne case leaves 80,000.
        var share = Math.Round(gross * percent / 100m, 0, MidpointRounding.AwayFromZero)
                    - (bearer == "clinic" ? discount : 0m);
        // A zero discounted gross, such as a full discount, gives 0 instead of dividing by zero.
        var therapist = bearer == "both"
            ? Math.Round(settlementTotal * percent / 100m, 0, MidpointRounding.AwayFromZero)
            : discountedGross == 0m
                ? 0m
                : Math.Round(settlementTotal * share / discountedGross, 0, MidpointRounding.AwayFromZero);
        // The clamp keeps both shares non-negative, even when the received amount differs from the
        // discounted gross.
        therapist = Math.Clamp(therapist, 0m, settlementTotal);
        return (therapist, settlementTotal - therapist);
    }
}
