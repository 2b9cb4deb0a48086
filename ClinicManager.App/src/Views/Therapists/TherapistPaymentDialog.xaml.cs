/*
 * Shows one therapist's settlement for a chosen date range and lists their recent settlements. The
 * constructor fills default dates and starts loading the history list without waiting for it.
 * Calculate_Click checks the range, asks the therapist service for the settlement and writes the
 * totals, contract rates and adjustment lines into the result panel, which stays hidden until the
 * figures are filled in. Amounts are shown in Tomans through Fa, and both close buttons end the
 * dialog with a false result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.App.Services;

namespace ClinicManager.App.Views.Therapists
{
    public partial class TherapistPaymentDialog : Window
    {
        private readonly ITherapistService _therapistService;
        private readonly Therapist _therapist;

        public TherapistPaymentDialog(ITherapistService therapistService, Therapist therapist)
        {
            InitializeComponent();

            _therapistService = therapistService;
            _therapist = therapist;

            TherapistNameText.Text = _therapist.FullName;

            // Set default dates: from the therapist's creation date (or one month back) to today
            EndDatePicker.SelectedDate = ClinicClock.Today;
            // A creation date no later than year 1 counts as unset: a default CreatedAt gives a
            // start date one month before today.
            StartDatePicker.SelectedDate = _therapist.CreatedAt.Date > DateTime.MinValue.AddYears(1)
                                               ? _therapist.CreatedAt.Date
                                               : ClinicClock.Today.AddMonths(-1);

            // Not awaited, so the constructor returns while the history loads; the method catches
            // its own errors.
            LoadSettlementsHistoryAsync();
        }

        private async System.Threading.Tasks.Task LoadSettlementsHistoryAsync()
        {
            try
            {
                var settlements = await _therapistService.GetSettlementsAsync(_therapist.Id);

                // With no settlements, the placeholder text replaces the list.
                if (settlements.Count > 0)
                {
                    // Sorting before Take keeps the ten with the latest PeriodEnd, newest first.
                    SettlementsList.ItemsSource = settlements
                        .OrderByDescending(s => s.PeriodEnd)
                        .Take(10); // Show last 10 settlements

                    NoSettlementsText.Visibility = Visibility.Collapsed;
                    SettlementsList.Visibility = Visibility.Visible;
                }
                else
                {
                    NoSettlementsText.Visibility = Visibility.Visible;
                    SettlementsList.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // Silently fail - not critical
            }
        }

        private async void Calculate_Click(object sender, RoutedEventArgs e)
        {
            var startDate = StartDatePicker.SelectedDate;
            var endDate = EndDatePicker.SelectedDate;

            // Validate returns null for a valid range, otherwise a message; the old result is
            // hidden so stale figures don't stay on screen.
            var rangeError = ReportRange.Validate(startDate, endDate);
            if (rangeError != null)
            {
                CalculationResultPanel.Visibility = Visibility.Collapsed;
                ToastService.Warning(rangeError);
                return;
            }

            // The code relies on Validate having rejected missing dates, so both values are set
            // here.
            var start = startDate!.Value.Date;
            var end = endDate!.Value.Date;

            // Hidden before the call, so a failed calculation leaves no earlier figures visible.
            CalculationResultPanel.Visibility = Visibility.Collapsed;

            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingText.Text = "در حال محاسبه...";

            try
            {
                // The end day becomes inclusive: day D is sent as D at 23:59:59. The local end
                // stays at midnight for the adjustment filter below.
                var calc = await _therapistService.CalculateSettlementAsync(
                    _therapist.Id,
                    start,
                    end.AddDays(1).AddSeconds(-1));

                // Update UI. Money is presented in Tomans.
                SessionCountText.Text = TherapistReceiptShare.FormatFaNumber(calc.SessionCount) + " جلسه";
                TotalRevenueText.Text = Fa(calc.TotalRevenue);
                ClinicShareText.Text = Fa(calc.ClinicShare);
                TherapistShareText.Text = Fa(calc.TherapistShare);

                AdjustmentAmountText.Text = Financial.TherapistMonthlyPanel.AdjustmentAmount(calc.AdjustmentTotal);
                AdjustmentLine.Visibility = calc.Adjustments.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Cleared first so repeated calculations don't stack rate rows.
                ContractRatePanel.Children.Clear();
                Financial.PeriodContractRates.Render(ContractRatePanel, calc.ContractRates);

                AdjustmentPanel.Children.Clear();
                // Each adjustment gives two possible lines: minus Delta at its earning month's
                // start and plus Delta at its settlement month's start. For example, with Delta
                // 500 and a range that covers only the settlement month, only the +500 line
                // appears.
                foreach (var entry in calc.Adjustments)
                {
                    AddAdjustmentLine(MonthlySettlementAllocation.Bounds(
                        entry.EarningMonth).Start, -entry.Delta, start, end, entry);
                    AddAdjustmentLine(MonthlySettlementAllocation.Bounds(
                        entry.SettlementMonth).Start, entry.Delta, start, end, entry);
                }

                // These totals come from the service as they are; nothing is recomputed here.
                PayableText.Text = "سهم قابل تسویه پس از اصلاحیه: " + Fa(calc.AdjustedTherapistShare);
                PaidText.Text = "پرداخت‌شده در این بازه: " + Fa(calc.PaidAmount);
                RemainingText.Text = "مانده تسویه: " + Fa(calc.AmountDue);

                CalculationResultPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On failure the result panel stays hidden, and the finally block still removes
                // the loading overlay.
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("خطا در محاسبه: " + ex.Message, "خطا");
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both this handler and Close_Click close with a false DialogResult.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // Formats an amount in Tomans.
        internal static string Fa(decimal amount)
            => TherapistReceiptShare.FormatFaNumber(amount) + " تومان";

        /// <summary>
        /// Adds one text line for an adjustment if the given month start falls within the range.
        /// The caller passes either the earning or the settlement month start, with a matching sign
        /// on the amount.
        /// </summary>
        private void AddAdjustmentLine(
            DateTime settlementMonthStart,
            decimal amount,
            DateTime start,
            DateTime end,
            TherapistShareAdjustment entry)
        {
            var settlementMonthStartDate = settlementMonthStart;
            // Both bounds are inclusive and compared as dates, so a month starting on the range's
            // first or last day is shown.
            if (settlementMonthStartDate < start.Date || settlementMonthStartDate > end.Date)
                return;

            var text = $"اصلاحیه: {Financial.TherapistMonthlyPanel.AdjustmentMoney(amount)}، {entry.Reason}، " +
                       $"ماه کارکرد {Financial.TherapistMonthlyPanel.MonthLabel(entry.EarningMonth)}، " +
                       $"ماه تسویه {Financial.TherapistMonthlyPanel.MonthLabel(entry.SettlementMonth)}";
            AdjustmentPanel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        }
    }
}
