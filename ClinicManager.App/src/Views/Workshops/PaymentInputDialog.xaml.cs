/*
 * Collects one payment amount toward a participant's fee. The fee and the amount already paid are
 * fixed at construction and shown in Persian digits. Each change to the amount box runs
 * UpdateRemaining, which redraws the after-payment preview and enables Save only for a positive
 * amount. Save checks the amount again and asks for confirmation of small amounts before setting
 * Amount and closing with a true result. Escape cancels, while Enter closes nothing.
 */
using System;
using System.Windows;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Money;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClinicManager.App.Views.Workshops;

public partial class PaymentInputDialog : Window
{
    private readonly decimal _fee;
    private readonly decimal _alreadyPaid;

    public decimal Amount { get; private set; }

    public PaymentInputDialog(string participantName, decimal fee, decimal currentPaid)
    {
        InitializeComponent();
        _fee = fee;
        _alreadyPaid = currentPaid;

        TxtParticipantName.Text = participantName;
        TxtFee.Text = PersianCalendarHelper.ToPersianDigits(fee.ToString("N0")) + " تومان";
        TxtAlreadyPaid.Text = PersianCalendarHelper.ToPersianDigits(currentPaid.ToString("N0")) + " تومان";

        // Set before the handler is attached, so no event fires; the explicit UpdateRemaining call
        // below disables Save at zero.
        TxtAmount.Amount = 0m;
        TxtAmount.AmountChanged += (_, _) => UpdateRemaining();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape closes with a false result, so Amount stays 0.
                DialogResult = false;
                Close();
            }
            // Enter should not close the dialog — only the Save button should
            // close it after validation passes.
        };

        UpdateRemaining();
    }

    private decimal ParseAmount() => TxtAmount.Amount;

    private void UpdateRemaining()
    {
        // Clamped at zero when the participant has already overpaid: fee 500,000 with 600,000 paid
        // shows 0.
        var remaining = Math.Max(0m, _fee - _alreadyPaid);
        TxtRemaining.Text = PersianCalendarHelper.ToPersianDigits(remaining.ToString("N0")) + " تومان";

        var payAmount = ParseAmount();
        // Fee 1,000,000 and paid 400,000: paying 250,000 leaves 350,000 and shows red. Paying
        // 600,000 or more gives 0 or less and shows the green settled message.
        var after = _fee - (_alreadyPaid + payAmount);
        if (payAmount <= 0m)
        {
            TxtAfterPayment.Text = "";
        }
        else if (after <= 0m)
        {
            TxtAfterPayment.Text = "با این پرداخت، بدهی کامل تسویه می‌شود.";
            TxtAfterPayment.Foreground = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#10B981"));
        }
        else
        {
            TxtAfterPayment.Text = "مانده پس از این پرداخت: " + PersianCalendarHelper.ToPersianDigits(after.ToString("N0")) + " تومان";
            TxtAfterPayment.Foreground = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#EF4444"));
        }

        BtnSave.IsEnabled = payAmount > 0m;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var amount = ParseAmount();
        // Checked again here, not just through the disabled button, so Save never accepts zero or
        // a negative amount.
        if (amount <= 0m)
        {
            ToastService.Warning("مبلغ پرداختی را وارد کنید.");
            return;
        }

        // Amounts that TomanText flags as small need an explicit yes. Answering no keeps the
        // dialog open with Amount unchanged.
        if (TomanText.IsSmallPaymentAmount(amount) &&
            !MessageDialog.ShowConfirm(
                TomanText.SmallPaymentConfirmationMessage(amount),
                "تایید مبلغ کمتر از ۱٬۰۰۰ تومان",
                confirmText: "بله",
                cancelText: "خیر",
                owner: this))
        {
            return;
        }

        // Amount is set only here, after both checks pass.
        Amount = amount;
        DialogResult = true;
        Close();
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

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
