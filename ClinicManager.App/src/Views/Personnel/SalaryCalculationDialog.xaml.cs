using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Personnel
{
    /// <summary>
    /// A staff member's pay for one Persian month: worked out from attendance by the staff
    /// service, with bonus and deductions entered here, saved as a pay slip, then paid or
    /// cancelled; the slips saved so far are listed beside it. PersonnelView opens it.
    /// </summary>
    public partial class SalaryCalculationDialog : HandyControl.Controls.Window
    {

        private readonly IStaffService _staffService;
        private readonly int _staffId;
        private StaffSalary? _salary;

        public SalaryCalculationDialog(int staffId, string staffName)
        {
            InitializeComponent();
            _staffService = App.Current.GetService<IStaffService>();
            _staffId = staffId;
            StaffNameText.Text = staffName;

            // The Persian calendar gives the year and month of ClinicClock.Now. The rest of the
            // dialog works in Persian years and months 1 to 12.
            var pc = new PersianCalendar();
            var year = pc.GetYear(ClinicClock.Now);
            MonthComboBox.ItemsSource = JalaliDate.MonthNames;
            // MonthNames is indexed from zero, so month 7 selects index 6. SelectedMonth adds the
            // 1 back.
            MonthComboBox.SelectedIndex = pc.GetMonth(ClinicClock.Now) - 1;
            // This offers the current year and the two before it, newest first. For year 1403 the
            // list is 1403, 1402, 1401.
            YearComboBox.ItemsSource = Enumerable.Range(year - 2, 3).Reverse().ToList();
            YearComboBox.SelectedItem = year;

            // The task is not awaited. LoadAsync catches its own exceptions and reports them as a
            // toast.
            _ = LoadAsync();
        }

        /// <summary>
        /// If no int year is selected, the current Persian year is used.
        /// </summary>
        private int SelectedYear => YearComboBox.SelectedItem is int y ? y : new PersianCalendar().GetYear(ClinicClock.Now);
        private int SelectedMonth => MonthComboBox.SelectedIndex + 1;

        /// <summary>Shows the saved slip of the chosen month, if any, and the slip history.</summary>
        private async Task LoadAsync()
        {
            try
            {
                HistoryGrid.ItemsSource = await _staffService.GetSalaryHistoryAsync(_staffId);
                var saved = await _staffService.GetSalaryAsync(_staffId, SelectedYear, SelectedMonth);
                // When the month has no saved slip, _salary stays null until Calculate is pressed.
                // Until then Save, Pay and Cancel return at once.
                if (saved != null) Show(saved);
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا در بارگذاری حقوق: {ex.Message}");
            }
        }

        private async void CalculateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A month already saved is shown as saved; otherwise it is worked out afresh from
                // the month's attendance.
                var saved = await _staffService.GetSalaryAsync(_staffId, SelectedYear, SelectedMonth);
                if (saved != null)
                {
                    Show(saved);
                    return;
                }

                var salary = await _staffService.CalculateSalaryAsync(_staffId, SelectedYear, SelectedMonth);
                Show(salary);
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا در محاسبه حقوق: {ex.Message}");
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing has been calculated or loaded yet.
            if (_salary == null) return;

            // All five boxes are read before any is written. One bad box therefore leaves _salary
            // unchanged.
            if (!TryReadAmount(BonusBox, out var bonus) || !TryReadAmount(OtherEarningsBox, out var otherEarnings)
                || !TryReadAmount(LoanDeductionBox, out var loan) || !TryReadAmount(AbsenceDeductionBox, out var absence)
                || !TryReadAmount(OtherDeductionsBox, out var otherDeductions))
            {
                ToastService.Warning("مبلغ‌ها را به عدد و بدون علامت منفی وارد کنید");
                return;
            }

            _salary.Bonus = bonus;
            _salary.OtherEarnings = otherEarnings;
            _salary.LoanDeduction = loan;
            _salary.AbsenceDeduction = absence;
            _salary.OtherDeductions = otherDeductions;

            try
            {
                // Show takes the slip the service returns. Its Id is no longer 0, so Pay and
                // Cancel become available.
                Show(await _staffService.SaveSalaryAsync(_salary));
                HistoryGrid.ItemsSource = await _staffService.GetSalaryHistoryAsync(_staffId);
                ToastService.Success("فیش حقوق ذخیره شد");
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private async void PayButton_Click(object sender, RoutedEventArgs e)
        {
            // An Id of 0 is a slip that was calculated but never saved. Only saved slips can be
            // paid or cancelled.
            if (_salary == null || _salary.Id == 0) return;

            // With no item selected or no Tag on it, the method is "Cash". A blank reference is
            // sent as null, and any other reference is trimmed.
            var method = (PaymentMethodComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Cash";
            var reference = string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim();
            try
            {
                var paid = await _staffService.PaySalaryAsync(_salary.Id, method, reference);
                // If the service returns null, the old figures stay on screen, but the history is
                // still reloaded.
                if (paid != null) Show(paid);
                HistoryGrid.ItemsSource = await _staffService.GetSalaryHistoryAsync(_staffId);
                ToastService.Success("پرداخت حقوق ثبت شد");
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private async void CancelSalaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_salary == null || _salary.Id == 0) return;

            if (MessageDialog.ShowConfirmResult("این فیش حقوق لغو شود؟", "تأیید لغو") != MessageBoxResult.Yes)
                return;

            try
            {
                // The status changes only on this copy and only when the service reports success.
                // The slip is not read again.
                if (await _staffService.CancelSalaryAsync(_salary.Id))
                {
                    _salary.Status = "Cancelled";
                    Show(_salary);
                }
                HistoryGrid.ItemsSource = await _staffService.GetSalaryHistoryAsync(_staffId);
            }
            catch (Exception ex) { ToastService.Error($"خطا: {ex.Message}"); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Show(StaffSalary salary)
        {
            _salary = salary;
            var saved = salary.Id != 0;
            // A slip can be edited while unsaved or pending. Once paid or cancelled, it is
            // read-only.
            var editable = !saved || salary.IsPending;

            StatusText.Text = saved
                ? $"فیش {salary.PeriodDisplay}: {salary.StatusDisplay}"
                : $"محاسبه {salary.PeriodDisplay} (هنوز ذخیره نشده)";
            DaysText.Text = JalaliDate.ToPersianDigits($"{salary.WorkingDays} / {salary.PresentDays} / {salary.AbsentDays} / {salary.LeaveDays}");
            BaseSalaryText.Text = Money(salary.BaseSalary);
            AllowancesText.Text = Money(salary.HousingAllowance + salary.TransportAllowance + salary.FoodAllowance + salary.FamilyAllowance);
            OvertimeText.Text = JalaliDate.ToPersianDigits(salary.OvertimeHours.ToString("0.#")) + " ساعت · " + Money(salary.OvertimePay);

            // Amounts are written with no decimals. A fractional amount is rounded in its box, and
            // saving again stores the rounded value.
            BonusBox.Text = salary.Bonus.ToString("0");
            OtherEarningsBox.Text = salary.OtherEarnings.ToString("0");
            LoanDeductionBox.Text = salary.LoanDeduction.ToString("0");
            AbsenceDeductionBox.Text = salary.AbsenceDeduction.ToString("0");
            OtherDeductionsBox.Text = salary.OtherDeductions.ToString("0");

            GrossText.Text = Money(salary.GrossTotal);
            InsuranceText.Text = Money(salary.InsuranceDeduction);
            TaxText.Text = Money(salary.TaxDeduction);
            DeductionsText.Text = Money(salary.TotalDeductions);
            NetText.Text = Money(salary.NetSalary);

            FiguresPanel.IsEnabled = true;
            BonusBox.IsEnabled = OtherEarningsBox.IsEnabled = LoanDeductionBox.IsEnabled =
                AbsenceDeductionBox.IsEnabled = OtherDeductionsBox.IsEnabled = SaveButton.IsEnabled = editable;
            PayButton.IsEnabled = CancelSalaryButton.IsEnabled = saved && salary.IsPending;
        }

        private static bool TryReadAmount(TextBox box, out decimal amount)
        {
            // Digits are converted to ASCII and both kinds of thousands separator are removed, so
            // "۱٬۲۰۰" reads as 1200. A blank box counts as 0. A negative amount fails the check.
            var text = JalaliDate.ToEnglishDigits(box.Text.Trim()).Replace(",", "").Replace("٬", "");
            if (text.Length == 0) { amount = 0m; return true; }
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount >= 0m;
        }

        /// <summary>
        /// The amount is grouped with invariant commas, then its digits are converted. 1250000
        /// becomes "1,250,000" in Persian digits, followed by the unit.
        /// </summary>
        private static string Money(decimal amount) => JalaliDate.ToPersianDigits(amount.ToString("N0", CultureInfo.InvariantCulture)) + " تومان";
    }
}
