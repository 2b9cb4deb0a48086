/*
 * Lets the user pick a .lic file and activates it through the license service, then closes with
 * DialogResult true after a short success pause. Choosing a file in the browse dialog starts
 * activation at once, and the activate button retries with the same stored path. The _isActivating
 * flag is set at the start of each attempt and cleared only on failure. While it is set, the
 * close, browse and activate handlers ignore clicks, both during a request and during the success
 * pause. Callers read LicenseActivatedSuccessfully and ActivatedLicense after the dialog returns.
 */
using ClinicManager.Core.Interfaces;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using AppHelpers = ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.License;

/// <summary>
/// Dialog برای وارد کردن کلید مجوز
/// </summary>
public partial class EnterLicenseDialog : Window
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// True from the start of an activation until it fails; on success it is never cleared, so the
    /// window stays locked until it closes itself.
    /// </summary>
    private bool _isActivating;
    private string? _selectedFilePath;

    /// <summary>
    /// آیا لایسنس با موفقیت فعال شده است
    /// </summary>
    public bool LicenseActivatedSuccessfully { get; private set; }

    public EnterLicenseDialog()
    {
        InitializeComponent();
        _licenseService = App.Current.GetService<ILicenseService>();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // While an attempt or the success pause is running the close button does nothing, so the
        // dialog cannot end with DialogResult false after activation has already succeeded.
        if (!_isActivating)
        {
            DialogResult = false;
            Close();
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while an attempt or the success pause is running, which would
        // otherwise call ActivateAsync again.
        if (_isActivating) return;

        if (string.IsNullOrEmpty(_selectedFilePath))
        {
            ShowError("ابتدا فایل لایسنس را انتخاب کنید");
            return;
        }

        await ActivateLicenseFromFileAsync(_selectedFilePath);
    }

    private async void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        if (_isActivating) return;

        var dialog = new OpenFileDialog
        {
            Title = "انتخاب فایل لایسنس",
            Filter = "فایل لایسنس (*.lic)|*.lic",
            FilterIndex = 1
        };

        if (dialog.ShowDialog() == true)
        {
            // Stored so that a failed automatic attempt can be retried with the activate button
            // without browsing again.
            _selectedFilePath = dialog.FileName;
            FileNameText.Text = Path.GetFileName(_selectedFilePath);
            FileDropBorder.BorderBrush = (WpfBrush)AppHelpers.ThemeBrush.Get("SuccessBrush", 0x24A965);
            ActivateButton.IsEnabled = true;
            ErrorBorder.Visibility = Visibility.Collapsed;

            // Auto-activate
            await ActivateLicenseFromFileAsync(_selectedFilePath);
        }
    }

    private async Task ActivateLicenseFromFileAsync(string filePath)
    {
        _isActivating = true;
        ActivateButton.IsEnabled = false;
        ErrorBorder.Visibility = Visibility.Collapsed;
        LoadingBorder.Visibility = Visibility.Visible;

        try
        {
            // Any exception here, including one thrown by the service, is caught below, so the
            // async void handlers that await this method do not receive it.
            var result = await _licenseService.ActivateAsync(filePath);

            LoadingBorder.Visibility = Visibility.Collapsed;

            if (result.Success)
            {
                // Set before the success pause so the value is already in place when the dialog
                // returns to its caller.
                ActivatedLicense = result.License;
                await HandleSuccessfulActivationAsync();
            }
            else
            {
                ShowError(result.Message ?? "خطا در فعال‌سازی لایسنس");
                // Clearing the flag and re-enabling the button only on failure is what lets the
                // user retry or close the dialog.
                _isActivating = false;
                ActivateButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            LoadingBorder.Visibility = Visibility.Collapsed;
            ShowError($"خطا: {ex.Message}");
            _isActivating = false;
            ActivateButton.IsEnabled = true;
        }
    }
    
    /// <summary>
    /// اطلاعات لایسنس فعال شده
    /// </summary>
    public LicenseInfo? ActivatedLicense { get; private set; }

    private async Task HandleSuccessfulActivationAsync()
    {
        SuccessBorder.Visibility = Visibility.Visible;
        ActivateButton.Content = "موفق!";
        LicenseActivatedSuccessfully = true;

        // Brief delay to show success message
        await Task.Delay(1500);

        // After the 1.5-second pause the dialog closes itself with DialogResult true; the user
        // cannot close it sooner because the flag is still set.
        DialogResult = true;
        Close();
    }

    private void ShowError(string message)
    {
        // Also hides the success and loading panels so that only one status panel shows at a time.
        ErrorMessage.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
        SuccessBorder.Visibility = Visibility.Collapsed;
        LoadingBorder.Visibility = Visibility.Collapsed;
    }
}
