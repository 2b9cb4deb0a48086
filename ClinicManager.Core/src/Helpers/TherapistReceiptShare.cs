/*
 * Splits the money actually settled on a payment between the clinic, the primary therapist and an
 * optional second therapist, and words the per-item Persian explanation. Allocate does the work:
 * it sorts a payment into write-off/debt, service, unrecorded, recorded-amount or rate-based
 * handling. Every share is scaled by settled/final amount, and a bad case becomes an "unresolved"
 * result with a message instead of an exception. Calculate reduces that result to one therapist's
 * figures. ExplainItem only formats figures it is given, using FormatFaNumber and FormatFaPercent.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Per-receipt, per-therapist share calculation. It splits what was actually
/// received on a receipt between the clinic, the primary therapist and an
/// optional second therapist. It also builds the Persian explanation text
/// shown for each settled item.
/// </summary>
public static class TherapistReceiptShare
{
    /// <summary>
    /// Delegates to <see cref="Allocate"/>. Service lines and receipts with
    /// nothing retained yield zero shares. An unresolved allocation throws.
    /// The second therapist receives only its own share.
    /// </summary>
    public static (decimal Retained, decimal ClinicAmount, decimal PrimaryAmount) Calculate(
        Payment payment, int therapistId, decimal fallbackPercent)
    {
        var a = Allocate(payment, fallbackPercent);
        // Zero results are returned before the Issue check. So an unresolved allocation with
        // nothing retained yields zeros instead of throwing.
        if (a.IsService || a.Retained <= 0m) return (0m, 0m, 0m);
        if (a.Issue is not null) throw new InvalidOperationException(a.Issue);
        // Any therapistId other than SecondTherapistId gets the retained total, the clinic share
        // and the primary share.
        if (payment.SecondTherapistId != therapistId) return (a.Retained, a.ClinicAmount, a.PrimaryAmount);
        return (0m, 0m, a.SecondAmount);
    }

    /// <summary>
    /// Returns the full breakdown of a receipt. It shows how much was retained,
    /// how much of that goes to the clinic, and how much goes to the primary and
    /// second therapist. Recorded clinic/therapist amounts are used when they add
    /// up to the final amount. Otherwise the receipt's own rate (or the fallback
    /// rate) is applied through <see cref="DiscountIncidence"/>.
    /// </summary>
    public static PaymentShareAllocation Allocate(
        Payment payment, decimal fallbackPercent,
        (decimal FinalAmount, decimal DiscountAmount, string DiscountBearer)? invoice = null,
        string fallbackSource = "historic")
    {
        // Write-offs and debts produce an all-zero "recorded" allocation before the settled amount
        // is even computed.
        if (payment.PaymentType == "write_off" || payment.PaymentType == "debt")
            return new(0, 0, 0, 0, 0, false, false, "recorded", null, null, null, null, null);

        // Settled amount as PaymentSettlement reports it. Every share below is this value times a
        // full-receipt amount divided by the final amount.
        var retained = PaymentSettlement.SettledAmount(payment);
        // Unresolved results keep the retained amount but zero all shares and carry the message as
        // Issue.
        PaymentShareAllocation Unresolved(string message) => new(
            retained, 0, 0, 0, 0, false, false, "unresolved", message, null, null, null, null);
        // A service line gives the whole retained amount to the clinic at rate 100, with IsService
        // set.
        if (payment.ServiceId != null ||
            string.Equals(payment.PaymentType, "service", StringComparison.OrdinalIgnoreCase))
            return new(
                retained, retained, 0, 0, 100, true, false, "service",
                null, payment.FinalAmount, 0, 0, null);
        var final = payment.FinalAmount;
        // A non-positive final amount ends here, which also keeps the later divisions by final
        // from dividing by zero.
        if (final <= 0) return new(0, 0, 0, 0, 0, false, false, "unrecorded", null, null, null, null, null);
        var clinicAmt = payment.ClinicAmount ?? 0m;
        var therapistAmt = payment.TherapistAmount ?? 0m;
        // Example: final 1,000,000 with clinic 400,000 and therapist 600,000 is consistent. Any
        // negative part, or a sum off by even 1, is not.
        var receiptAmountsConsistent = clinicAmt >= 0m && therapistAmt >= 0m && clinicAmt + therapistAmt == final;
        string? source = "recorded";
        var displayClinicAmt = clinicAmt;
        (decimal FinalAmount, decimal DiscountAmount, string DiscountBearer)? incidence = null;
        decimal clinicShare, therapistEarned, rate;

        if (receiptAmountsConsistent)
        {
            // With 500,000 retained: 400,000 × 500,000 / 1,000,000 = 200,000 to the clinic,
            // therapistEarned 600,000. The rate is the stored percent, or 40.00 computed from the
            // amounts.
            clinicShare = Math.Round(clinicAmt * retained / final, 0, MidpointRounding.AwayFromZero);
            therapistEarned = final - clinicAmt;
            rate = payment.ClinicSharePercent
                ?? Math.Round(clinicAmt * 100m / final, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            // Stored amounts that do not add up are reported as unresolved, not recomputed from a
            // rate.
            if (clinicAmt != 0m || therapistAmt != 0m)
                return Unresolved("جمع سهم‌های ذخیره‌شده با مبلغ دریافت یکسان نیست");
            var hasReceiptRate = (payment.ClinicSharePercent ?? 0m) != 0m;
            if (retained == 0m && !hasReceiptRate)
                return new(0, 0, 0, 0, 0, false, false, "unrecorded", null, null, null, null, null);
            // The receipt's own non-zero rate wins over the fallback, and source records which one
            // was used.
            rate = hasReceiptRate ? payment.ClinicSharePercent!.Value : fallbackPercent;
            source = hasReceiptRate ? "receipt_rate" : fallbackSource;
            // An explicit invoice tuple overrides the payment's own amount, discount and bearer.
            incidence = invoice ??
                (payment.Amount, payment.DiscountAmount ?? 0m, payment.DiscountBearer);
            var (incidenceBase, incidenceDiscount, incidenceBearer) = incidence.Value;
            try
            {
                // Only ArgumentException and InvalidOperationException from
                // DiscountIncidence.Receipt become unresolved results. Any other exception
                // propagates.
                var (clinicRetained, therapistPart) = DiscountIncidence.Receipt(
                    final, rate, incidenceBearer, incidenceBase, incidenceDiscount, false);
                clinicShare = Math.Round(clinicRetained * retained / final, 0, MidpointRounding.AwayFromZero);
                // The display amount is the clinic's full-receipt figure, while clinicShare is the
                // part scaled to what was retained.
                displayClinicAmt = clinicRetained;
                therapistEarned = therapistPart;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Unresolved(ex.Message);
            }
        }

        // The clinic share must lie between 0 and the retained amount, so the therapist pool below
        // is never negative.
        if (clinicShare < 0m || clinicShare > retained) return Unresolved("سهم کلینیک دریافت معتبر نیست");
        var paidTotal = retained - clinicShare;
        var secondShare = 0m;
        var secondRaw = 0m;
        if (payment.SecondTherapistId != null)
        {
            secondRaw = payment.SecondTherapistAmount ?? 0m;
            // secondRaw is a full-receipt amount, so it is checked against therapistEarned.
            // Example: retained 500,000 of 1,000,000 and secondRaw 300,000 scale to 150,000. That
            // is capped at the pool, leaving 150,000 for the primary out of a 300,000 pool.
            if (secondRaw < 0m || secondRaw > therapistEarned)
                return Unresolved("سهم درمانگر دوم بیشتر از سهم درمانگران یا منفی است");
            secondShare = Math.Min(
                Math.Round(secondRaw * retained / final, 0, MidpointRounding.AwayFromZero),
                paidTotal);
        }

        var rateMismatch = false;
        // The rate check runs only for consistent stored amounts that also have a stored percent.
        // It recomputes the clinic amount from that percent and flags a gap larger than 2.
        if (receiptAmountsConsistent && payment.ClinicSharePercent is decimal clinicPercent)
        {
            var percentOnly = payment.DiscountBearer == "both"
                || payment.DiscountBearer == "clinic"
                || payment.DiscountBearer == "therapist";
            // Any bearer other than "both", "clinic" or "therapist", including null, is treated as
            // "both".
            var bearer = percentOnly ? payment.DiscountBearer : "both";
            var discount = payment.DiscountAmount ?? 0m;
            // When Amount is not positive, the base is rebuilt as final plus discount.
            var baseTotal = payment.Amount > 0 ? payment.Amount : final + discount;
            if ((bearer == "both" || baseTotal == final + discount) && discount <= baseTotal)
            {
                try
                {
                    var expectedClinicAmt = DiscountIncidence.Receipt(
                        final, clinicPercent, bearer, baseTotal, discount, false).Item1;
                    // Any exception from the recomputation is swallowed, and rateMismatch stays
                    // false.
                    if (Math.Abs(clinicAmt - expectedClinicAmt) > 2m) rateMismatch = true;
                }
                catch { /* malformed historic discount metadata keeps recorded amounts */ }
            }
        }

        // The primary gets the pool minus the scaled second share. The full-receipt primary figure
        // is therapistEarned minus the raw second amount.
        return new PaymentShareAllocation(
            retained, clinicShare,
            paidTotal - secondShare, secondShare, rate,
            false, rateMismatch, source, null,
            displayClinicAmt,
            therapistEarned - secondRaw, secondRaw,
            incidence);
    }

    /// <summary>
    /// Rounds to a whole number away from zero and groups digits with the current culture's N0
    /// pattern. Only "," separators are swapped for the Persian separator before TomanText converts
    /// the digits. Example: 1234567.5 gives 1,234,568.
    /// </summary>
    public static string FormatFaNumber(decimal value) =>
        ClinicManager.Core.Money.TomanText.ToPersianDigits(Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("N0"))
            .Replace(",", "٬");

    /// <summary>
    /// Uses at most two decimals in invariant culture and the Persian decimal mark. Example: 12.345
    /// gives "12.35" shown as 12٫35, and 40.00 gives "40".
    /// </summary>
    public static string FormatFaPercent(decimal value)
    {
        var s = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return ClinicManager.Core.Money.TomanText.ToPersianDigits(s.Replace('.', '٫'));
    }

    public static string ExplainItem(
        string status, string contractType, string contractTypeLabel,
        decimal clinicPercent, decimal therapistPercent, decimal? primarySplitPercent,
        string? discountBearer, decimal gross, decimal discountTotal, decimal extrasTotal,
        decimal overtimeCharge, decimal net, decimal received, decimal refunded, decimal outstanding,
        decimal therapistShare, decimal secondTherapistShare, decimal clinicShare,
        string registeredBy, bool isManualOverride, bool isLegacyPackageUsage,
        bool isUnearnedCancelled, string roleInSession,
        string? secondTherapistName, string? primaryTherapistName)
    {
        // Secondary role returns early and shows 100 minus primarySplitPercent (default 50).
        // Example: 60 shows 40 percent.
        if (roleInSession == "secondary")
        {
            var primaryPercent = 100m - (primarySplitPercent ?? 50m);
            return $"هم‌درمانی (درمانگر دوم {FormatFaPercent(primaryPercent)}٪؛ درمانگر اصلی {primaryTherapistName ?? "—"})؛ " +
                   $"سهم شما {FormatFaNumber(secondTherapistShare)} تومان از استخر درمانگران";
        }

        // A cancellation with nothing received mentions the refund if there was one. Otherwise the
        // text depends on isUnearnedCancelled.
        if (status == "cancelled" && received == 0)
        {
            if (refunded > 0) return $"جلسه لغوشده؛ {FormatFaNumber(refunded)} تومان عودت شد و سهمی باقی نمانده است";
            return isUnearnedCancelled
                ? "جلسه لغوشده — دریافتی در انتظار تعیین تکلیف (بدون سهم)"
                : "جلسه لغوشده — بدون بدهی و بدون سهم";
        }

        // A no-show with nothing received follows the same refund/no-refund pattern.
        if (status == "no_show" && received == 0)
            return refunded > 0
                ? $"عدم حضور؛ {FormatFaNumber(refunded)} تومان عودت شد و سهمی باقی نمانده است"
                : "عدم حضور بدون دریافتی — بدون بدهی و بدون سهم";

        // Clinic services show only net, received and the clinic percent, with no therapist split.
        if (contractType == "clinic_service")
            return $"خدمت ثابت کلینیک؛ خالص {FormatFaNumber(net)}، دریافتی {FormatFaNumber(received)} <- {FormatFaPercent(clinicPercent)}٪ متعلق به کلینیک (خارج از تسویه درمانگر)";

        // A legacy package usage with nothing received reports the outstanding amount, plus extras
        // when there are any.
        if (isLegacyPackageUsage && received == 0)
        {
            var text = $"{contractTypeLabel}؛ پوشش از خرید جداگانه محاسبه شد. مانده این جلسه {FormatFaNumber(outstanding)} تومان";
            if (extrasTotal > 0) text += $" (خدمات اضافه {FormatFaNumber(extrasTotal)} تومان)";
            return text;
        }

        var parts = new List<string>();
        // A manual override replaces the percent split wording.
        var splitText = isManualOverride
            ? "تقسیم دستی ثبت‌شده"
            : $"{FormatFaPercent(therapistPercent)}٪ درمانگر / {FormatFaPercent(clinicPercent)}٪ کلینیک";
        // Co-therapy prefixes the split with the two names, defaulting to 50/50. Other contracts
        // get their label, except a "percent" contract whose label is exactly the standard one.
        if (contractType == "co_therapy")
        {
            var primaryShare = primarySplitPercent ?? 50m;
            var secondaryShare = 100m - primaryShare;
            splitText = $"هم‌درمانی ({FormatFaPercent(primaryShare)}٪ {primaryTherapistName ?? "درمانگر اول"} / {FormatFaPercent(secondaryShare)}٪ {secondTherapistName ?? "درمانگر دوم"})؛ {splitText}";
        }
        else if (contractType != "percent" || contractTypeLabel != "قرارداد درصدی")
            splitText = $"{contractTypeLabel}؛ {splitText}";
        // Registration by the therapist and a manual override each append a marker.
        if (registeredBy == "therapist") splitText += " (ثبت خود درمانگر)";
        if (isManualOverride) splitText += " [تعدیل دستی سهم]";
        parts.Add(splitText);

        // Penalty notes appear only when money was received.
        if (status == "cancelled" && received > 0) parts.Add("جریمه لغو");
        else if (status == "no_show" && received > 0) parts.Add("عدم حضور با دریافتی");

        if (discountTotal > 0)
        {
            // An unknown or null bearer is worded as shared by both.
            var bearerText = discountBearer switch { "clinic" => "از سهم کلینیک", "therapist" => "از سهم درمانگر", _ => "از سهم هر دو" };
            parts.Add($"از ناخالص {FormatFaNumber(gross)} با تخفیف {FormatFaNumber(discountTotal)} ({bearerText})، خالص {FormatFaNumber(net)}");
        }
        else parts.Add($"از خالص {FormatFaNumber(net)}");

        if (extrasTotal > 0 || overtimeCharge > 0)
        {
            var x = new List<string>();
            if (extrasTotal > 0) x.Add($"{FormatFaNumber(extrasTotal)} خدمات اضافه");
            if (overtimeCharge > 0) x.Add($"{FormatFaNumber(overtimeCharge)} اضافه‌وقت");
            parts.Add("شامل " + string.Join(" و ", x));
        }
        // Only the first matching case among refund, pending and partial collection is added.
        if (refunded > 0) parts.Add($"پس از کسر {FormatFaNumber(refunded)} عودت، وصولی مانده {FormatFaNumber(received)}");
        else if (received == 0 && outstanding > 0)
            parts.Add($"در انتظار دریافت (مانده {FormatFaNumber(outstanding)})؛ سهم از پول وصول‌شده محاسبه می‌شود");
        else if (received > 0 && received < net)
            parts.Add($"وصولی جزئی {FormatFaNumber(received)} (مانده {FormatFaNumber(outstanding)})");

        // Shares are listed only once money was received. Co-therapy lists three amounts.
        if (received > 0)
            parts.Add(contractType == "co_therapy"
                ? $"کلینیک {FormatFaNumber(clinicShare)}، درمانگر اول {FormatFaNumber(therapistShare)}، درمانگر دوم {FormatFaNumber(secondTherapistShare)}"
                : $"درمانگر {FormatFaNumber(therapistShare)}، کلینیک {FormatFaNumber(clinicShare)}");

        // Parts are joined with the Persian semicolon.
        return string.Join("؛ ", parts);
    }
}
