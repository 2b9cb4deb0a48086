/*
 * A modal window that both creates and edits a clinical service. The constructor fills the fields
 * either from the passed service or from defaults. Save_Click parses the duration and operator
 * share, builds a ClinicalServiceInput and awaits SaveAsync on the injected service. On success it
 * keeps the returned record in ResultService and sets DialogResult to true, which closes a window
 * shown with ShowDialog. Argument and access errors are shown as warnings, and the dialog stays
 * open for correction.
 */
using ClinicManager.App.Services;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Views.ClinicServices;

public partial class ServiceFormDialog : Window
{
    private readonly IClinicalServiceService _services;
    /// <summary>
    /// Null means a new service is being created. Its Id goes into the input, so the Id is null
    /// when creating.
    /// </summary>
    private readonly ClinicalService? _originalService;

    /// <summary>
    /// Set only after SaveAsync succeeds. It stays null when the user cancels or the save fails.
    /// </summary>
    public ClinicalService? ResultService { get; private set; }

    /// <summary>
    /// اگر خدمت ارسال شود یعنی ویرایش؛ در غیر این صورت تعریف خدمت جدید.
    /// </summary>
    public ServiceFormDialog(ClinicalService? service = null)
    {
        InitializeComponent();
        _originalService = service;
        _services = App.Current.GetService<IClinicalServiceService>();

        if (service != null)
        {
            TxtDialogTitle.Text = "ویرایش خدمت کلینیکی";
            TxtName.Text = service.Name;
            TxtServiceCode.Text = service.ServiceCode ?? string.Empty;
            TxtDuration.Text = service.DefaultDurationMinutes.ToString();
            MoneyBoxFee.Amount = service.BaseFee;
            // The "0.##" format shows at most two decimals, so 12.5 shows as "12.5" and 30 as
            // "30".
            TxtOperatorShare.Text = service.OperatorSharePercent.ToString("0.##", CultureInfo.InvariantCulture);
            TxtDescription.Text = service.Description ?? string.Empty;
            ChkIsActive.IsChecked = service.IsActive;
        }
        else
        {
            TxtDialogTitle.Text = "تعریف خدمت جدید";
            // Defaults for a new service: 45 minutes, zero fee, zero share and active.
            TxtDuration.Text = "45";
            MoneyBoxFee.Amount = 0m;
            TxtOperatorShare.Text = "0";
            ChkIsActive.IsChecked = true;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The text is passed through InputParsing.ToLatinDigits and trimmed before int.TryParse. A
        // non-numeric value warns, focuses the box and returns without calling the service.
        if (!int.TryParse(InputParsing.ToLatinDigits(TxtDuration.Text).Trim(), out int duration))
        {
            ToastService.Warning("مدت جلسه را به دقیقه و با عدد وارد کنید.");
            TxtDuration.Focus();
            return;
        }

        // Parsed with the invariant culture, as the box is filled, so "12.5" reads back as 12.5.
        if (!decimal.TryParse(InputParsing.ToLatinDigits(TxtOperatorShare.Text).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal operatorShare))
        {
            ToastService.Warning("سهم اپراتور را به درصد و با عدد وارد کنید.");
            TxtOperatorShare.Focus();
            return;
        }

        // Name, code and description are passed exactly as typed. An indeterminate checkbox counts
        // as active.
        var input = new ClinicalServiceInput(
            _originalService?.Id,
            TxtName.Text,
            TxtServiceCode.Text,
            TxtDescription.Text,
            MoneyBoxFee.Amount,
            duration,
            operatorShare,
            ChkIsActive.IsChecked ?? true);

        // Disabling the button stops a second click from starting another save while the first is
        // awaited. The finally block re-enables it on every path.
        BtnSave.IsEnabled = false;
        try
        {
            ResultService = await _services.SaveAsync(input);

            // The message depends on whether the dialog was opened with an existing service.
            ToastService.Success(_originalService == null ? "خدمت با موفقیت تعریف شد." : "اطلاعات خدمت با موفقیت به\u200Cروزرسانی شد.");
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
        {
            // خطای اعتبارسنجی یا عدم دسترسی مدیر: پیام کاربرپسند از سرویس
            ToastService.Warning(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure is shown as an error with its message appended. DialogResult is
            // not set, so the window stays open.
            ToastService.Error("خطا در ذخیره خدمت: " + ex.Message);
        }
        finally
        {
            BtnSave.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // ResultService stays null, and the caller sees a false result.
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is called only while the left button is down, because WPF throws otherwise.
            DragMove();
        }
    }
}
