/*
 * Calculates a therapist's financial summary for a date range and records a settlement payment
 * against it. Services come from the application's service provider. The therapist list loads on
 * Loaded, and the therapist-specific constructor waits for that load before selecting the
 * therapist and calculating. Each calculation stores the summary along with the exact range it
 * used, and changing the therapist clears it. Confirm checks the entered amount against the stored
 * summary, then builds and saves a TherapistSettlement and exposes the saved result through
 * CreatedSettlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Views.Payments
{
    public partial class TherapistSettlementDialog : Window
    {
        /// <summary>
        /// These stay null when the running application provides no services. Every use checks for
        /// null before calling.
        /// </summary>
        private readonly IPaymentService? _paymentService;
        private readonly ITherapistService? _therapistService;
        private List<Therapist> _therapists = new();
        /// <summary>
        /// Null means there is no usable calculation. While it is null, the confirm button is
        /// disabled and ValidateInput rejects confirmation.
        /// </summary>
        private TherapistFinancialSummary? _currentSummary;
        /// <summary>
        /// Assigned by Dialog_Loaded so that the extra Loaded handler from the therapist
        /// constructor can await the list load.
        /// </summary>
        private Task? _loadTherapistsTask;
        /// <summary>
        /// The range is captured when a calculation succeeds. If the date pickers are edited
        /// afterwards without recalculating, the saved period does not change.
        /// </summary>
        private DateTime _summaryFrom;
        private DateTime _summaryTo;

        public TherapistSettlement? CreatedSettlement { get; private set; }

        public TherapistSettlementDialog()
        {
            InitializeComponent();
            var services = (Application.Current as App)?.Services;
            if (services != null)
            {
                _paymentService = services.GetService<ClinicManager.Core.Interfaces.IPaymentService>();
                _therapistService = services.GetService<ClinicManager.Core.Interfaces.ITherapistService>();
            }

            // The default range runs from ClinicPeriod.MonthStart of today's clinic date to the
            // current clinic time.
            FromDatePicker.SelectedDate = ClinicPeriod.MonthStart(ClinicClock.Today);
            ToDatePicker.SelectedDate = ClinicClock.Now;

            Loaded += Dialog_Loaded;
            // Lets the user drag the window by pressing the left button anywhere on it.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
        }

        public TherapistSettlementDialog(Therapist therapist) : this()
        {
            // Dialog_Loaded is attached first, in this(), so it runs first. It assigns
            // _loadTherapistsTask as soon as LoadTherapistsAsync returns its task, before
            // yielding. Awaiting that task here ensures ItemsSource is set before SelectedValue
            // is, because otherwise no item would match.
            Loaded += async (s, e) =>
            {
                if (_loadTherapistsTask != null) await _loadTherapistsTask;
                // Changing the selection raises Therapist_Changed, which resets any summary before
                // the calculation below runs.
                TherapistSelector.SelectedValue = therapist.Id;
                await CalculateSettlementAsync();
            };
        }

        private async void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            await (_loadTherapistsTask = LoadTherapistsAsync());
        }

        private async Task LoadTherapistsAsync()
        {
            try
            {
                // With no service the selector stays empty, so every later calculation stops at
                // the "select a therapist" error.
                if (_therapistService == null) return;
                _therapists = await _therapistService.GetAllAsync();
                // Only active therapists are listed. Given an inactive therapist, the
                // constructor's selection finds no match and the calculation reports that no
                // therapist is selected.
                TherapistSelector.ItemsSource = _therapists.Where(t => t.IsActive);
                TherapistSelector.DisplayMemberPath = "FullName";
                TherapistSelector.SelectedValuePath = "Id";
            }
            catch (System.Exception ex)
            {
                ShowError($"خطا در بارگذاری درمانگران: {ex.Message}");
            }
        }

        private void Therapist_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ResetSummary();
        }

        private async void Calculate_Click(object sender, RoutedEventArgs e)
        {
            await CalculateSettlementAsync();
        }

        /// <summary>
        /// Checks the selection, the presence of both dates, and from ≤ to, in that order. The
        /// first failure shows its message and stops.
        /// </summary>
        private async Task CalculateSettlementAsync()
        {
            var therapist = TherapistSelector.SelectedItem as Therapist;
            if (therapist == null)
            {
                ShowError("لطفاً درمانگر را انتخاب کنید.");
                return;
            }

            if (!FromDatePicker.SelectedDate.HasValue || !ToDatePicker.SelectedDate.HasValue)
            {
                ShowError("لطفاً بازه تاریخ را مشخص کنید.");
                return;
            }

            var from = FromDatePicker.SelectedDate.Value;
            var to = ToDatePicker.SelectedDate.Value;

            if (from > to)
            {
                ShowError("تاریخ شروع نمی‌تواند بعد از تاریخ پایان باشد.");
                return;
            }

            HideError();

            try
            {
                ShowLoading(true, "در حال محاسبه...");

                // Returning here still runs the finally block, so the overlay is hidden even when
                // the service is missing.
                if (_paymentService == null) return;
                _currentSummary = await _paymentService.GetTherapistFinancialSummaryAsync(therapist.Id, from, to);
                // The range is recorded only after the fetch succeeds, so a failed fetch leaves
                // the previous values in place.
                _summaryFrom = from;
                _summaryTo = to;

                // اگر مانده قابل تسویه با سطح دسترسی فعلی قابل محاسبه نباشد، ثبت تسویه ممکن است
                // پرداخت تکراری بسازد؛ پس ثبت غیرفعال می‌شود و پیام خطا نمایش داده می‌شود.
                if (_currentSummary.UnpaidBalance == null)
                {
                    // Clearing the summary makes ValidateInput refuse confirmation even if the
                    // button were somehow clicked.
                    _currentSummary = null;
                    EmptyState.Visibility = Visibility.Visible;
                    SummaryPanel.Visibility = Visibility.Collapsed;
                    ConfirmButton.IsEnabled = false;
                    ShowError("تاریخچه‌ی تسویه‌ی درمانگران با سطح دسترسی شما روی این دستگاه نگهداری نمی‌شود، پس «مانده قابل تسویه» قابل محاسبه نیست و ثبت تسویه ممکن است پرداخت تکراری بسازد. این کار باید توسط مدیر کلینیک انجام شود.");
                    return;
                }

                UpdateSummaryDisplay();

                EmptyState.Visibility = Visibility.Collapsed;
                SummaryPanel.Visibility = Visibility.Visible;
                ConfirmButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError($"خطا در محاسبه: {ex.Message}");
            }
            finally
            {
                ShowLoading(false);
            }
        }

        private void UpdateSummaryDisplay()
        {
            // Reached only with a summary whose UnpaidBalance has a value, because
            // CalculateSettlementAsync returns before this call when it is null.
            if (_currentSummary == null) return;

            SessionsCountText.Text = $"{_currentSummary.TotalSessions} جلسه";
            TotalIncomeText.Text = $"{_currentSummary.TotalIncome:N0} تومان";
            // اگر درصد واقعی سهم کلینیک در دسترس نباشد، درصد نمایش داده نمی‌شود.
            ClinicShareLabelText.Text = _currentSummary.ClinicSharePercentIsFallback
                ? "سهم کلینیک (درصد واقعی در دسترس نیست):"
                : $"سهم کلینیک ({_currentSummary.ClinicSharePercent}%):";
            ClinicShareText.Text = $"{_currentSummary.ClinicShare:N0} تومان";
            TherapistShareText.Text = $"{_currentSummary.TherapistShare:N0} تومان";
            PreviouslyPaidText.Text = $"{_currentSummary.PaidToTherapist!.Value:N0} تومان";
            var remaining = _currentSummary.UnpaidBalance!.Value;
            PayableAmountText.Text = $"{remaining:N0} تومان";
            // Prefills the settlement with the full remaining balance. With N0 formatting, 1250000
            // becomes "1,250,000", and ValidateInput and CreateSettlement strip the commas before
            // parsing.
            SettlementAmountBox.Text = remaining.ToString("N0");
        }

        private void ResetSummary()
        {
            _currentSummary = null;
            SummaryPanel.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            ConfirmButton.IsEnabled = false;
        }

        /// <summary>
        /// Runs ValidateInput, builds the record, saves it through the therapist service, and
        /// closes with DialogResult true only after the save returns. Any exception leaves the
        /// dialog open and shows the error.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput()) return;

            try
            {
                ShowLoading(true, "در حال ثبت تسویه...");

                var settlement = CreateSettlement();
                if (_therapistService == null)
                {
                    ShowError("خطا در اتصال به سرویس. لطفاً برنامه را مجدداً راه‌اندازی کنید.");
                    return;
                }
                CreatedSettlement = await _therapistService.CreateSettlementAsync(settlement);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError($"خطا در ثبت تسویه: {ex.Message}");
            }
            finally
            {
                ShowLoading(false);
            }
        }

        /// <summary>
        /// The amount must parse after commas are removed and must satisfy 0 &lt; amount ≤
        /// UnpaidBalance. For example, with an unpaid balance of 500,000, "600,000" is rejected and
        /// "500,000" passes.
        /// </summary>
        private bool ValidateInput()
        {
            if (_currentSummary == null)
            {
                ShowError("ابتدا محاسبه تسویه را انجام دهید.");
                return false;
            }

            if (!(TherapistSelector.SelectedItem is Therapist))
            {
                ShowError("لطفاً درمانگر را انتخاب کنید.");
                return false;
            }

            if (!decimal.TryParse(SettlementAmountBox.Text.Replace(",", ""), out decimal amount) || amount <= 0)
            {
                ShowError("لطفاً مبلغ معتبر وارد کنید.");
                return false;
            }

            if (_currentSummary.UnpaidBalance == null)
            {
                ShowError("مانده قابل تسویه با سطح دسترسی شما قابل محاسبه نیست.");
                return false;
            }

            if (amount > _currentSummary.UnpaidBalance.Value)
            {
                ShowError("مبلغ تسویه نمی‌تواند بیشتر از مانده قابل تسویه باشد.");
                return false;
            }

            HideError();
            return true;
        }

        private TherapistSettlement CreateSettlement()
        {
            var therapist = (Therapist)TherapistSelector.SelectedItem;
            // The parse result is ignored because ValidateInput has just parsed the same text
            // successfully.
            decimal.TryParse(SettlementAmountBox.Text.Replace(",", ""), out decimal amountPaid);

            // Status is "completed" when the paid amount covers AmountDue and "partial" otherwise.
            // For example, 200,000 paid against 500,000 due gives "partial". Each record gets a
            // new LocalId and a Pending sync status.
            return new TherapistSettlement
            {
                TherapistId = therapist.Id,
                PeriodStart = _summaryFrom,
                PeriodEnd = _summaryTo,
                SessionCount = _currentSummary!.TotalSessions,
                TotalRevenue = _currentSummary.TotalIncome,
                ClinicShare = _currentSummary.ClinicShare,
                TherapistShare = _currentSummary.TherapistShare,
                PreviousPayments = _currentSummary.PaidToTherapist!.Value,
                AmountDue = _currentSummary.UnpaidBalance!.Value,
                AmountPaid = amountPaid,
                PaymentMethod = GetPaymentMethod(),
                ReferenceNumber = ReferenceTextBox.Text.Trim(),
                PaidAt = ClinicClock.Now,
                Status = amountPaid >= _currentSummary.UnpaidBalance!.Value ? "completed" : "partial",
                Notes = NotesTextBox.Text.Trim(),
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now
            };
        }

        /// <summary>
        /// Falls back to "cash" when no method radio button is checked.
        /// </summary>
        private string GetPaymentMethod()
        {
            if (MethodCash.IsChecked == true) return "cash";
            if (MethodCard.IsChecked == true) return "card";
            if (MethodCheque.IsChecked == true) return "cheque";
            return "cash";
        }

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

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            ClinicManager.App.Services.ToastService.Info("قابلیت چاپ در نسخه‌های بعدی اضافه خواهد شد.");
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            ClinicManager.App.Services.ToastService.Info("قابلیت خروجی Excel در نسخه‌های بعدی اضافه خواهد شد.");
        }

        /// <summary>
        /// A null text leaves the previous loading message in place. This is why the finally blocks
        /// can call ShowLoading(false) without a text.
        /// </summary>
        private void ShowLoading(bool show, string? text = null)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (text != null) LoadingText.Text = text;
        }

        /// <summary>
        /// The error stays visible until HideError runs, which happens after successful input
        /// checks in a calculation or in ValidateInput.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }
    }
}
