/*
 * Renders a list of period contract rates into a WPF panel, adding one wrapped TextBlock per rate,
 * or a single placeholder message when the list is empty. Each block has three lines: the contract
 * label with registrant and source label, a rate line with clinic and optional pool percentages,
 * and an amount line with clinic and therapist shares, all formatted through TherapistReceiptShare
 * helpers.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Financial;

internal static class PeriodContractRates
{
    internal static void Render(Panel panel, IReadOnlyList<PeriodContractRate> rates)
    {
        // An empty list yields only the placeholder and returns early, so the panel is never left
        // blank.
        if (rates.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "نرخ قرارداد برای این بازه در دسترس نیست",
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        foreach (var rate in rates)
        {
            // Any unrecognized contract type, null included, falls through to the
            // percentage-contract label.
            var contractLabel = rate.ContractType switch
            {
                "package" => "پکیج",
                "co_therapy" => "هم\u200Cدرمانی",
                "clinic_service" => "خدمت ثابت کلینیک",
                "psych_test" => "آزمون روان\u200Cشناسی",
                "adhoc" => "دریافت مستقل",
                _ => "قرارداد درصدی",
            };
            // Any value other than "therapist" is shown as clinic-registered.
            var registeredBy = rate.RegisteredBy == "therapist"
                ? "ثبت خود درمانگر"
                : "ثبت کلینیک";
            // With no ClinicPercent, a "manual" source gets a note that amounts were entered by
            // hand, and any other source says the rate is unavailable.
            var ratePart = rate.ClinicPercent is { } clinicPct
                ? $"سهم قرارداد کلینیک {TherapistReceiptShare.FormatFaPercent(clinicPct)}٪"
                : rate.Source == "manual"
                    ? "درصد ثابتی ندارد؛ مبلغ\u200Cها دستی ثبت شده\u200Cاند"
                    : "نرخ قرارداد در دسترس نیست";
            // The pool percentage is appended whichever rate text was chosen above.
            if (rate.TherapistPoolPercent is { } poolPct)
            {
                ratePart +=
                    $"، سهم این درمانگر از استخر {TherapistReceiptShare.FormatFaPercent(poolPct)}٪";
            }

            var amountPart =
                $"کلینیک {TherapistReceiptShare.FormatFaNumber(rate.ClinicShare)} تومان، درمانگر {TherapistReceiptShare.FormatFaNumber(rate.TherapistShare)} تومان";
            // Only clinic_service amounts get a suffix marking them as outside the therapist's
            // settlement.
            if (rate.ContractType == "clinic_service")
            {
                amountPart += "، خارج از تسویه درمانگر";
            }

            var block = new TextBlock
            {
                Text =
                    $"{contractLabel}، {registeredBy}، {rate.SourceLabel}\n{ratePart}\n{amountPart}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
            };
            panel.Children.Add(block);
        }
    }
}
