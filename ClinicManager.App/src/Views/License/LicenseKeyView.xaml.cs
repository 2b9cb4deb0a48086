/*
 * Takes a .lic file from a file picker and activates it at once with the license service passed to
 * the constructor; there is no separate activate step. On success the service result is kept in
 * ActivationResult and the window closes with DialogResult true. On failure or an exception a
 * message is shown and the window stays open for another pick. Back and Close both return false,
 * and WentBack tells the caller which of them was used.
 */
using ClinicManager.Core.Interfaces;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Views.License;

/// <summary>
/// View وارد کردن فایل لایسنس (Final Scope: فقط فایل)
/// </summary>
public partial class LicenseKeyView : Window
{
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// نتیجه فعال‌سازی
    /// </summary>
    public LicenseActivationResult? ActivationResult { get; private set; }

    /// <summary>
    /// بازگشت به صفحه کاربر رایگان
    /// </summary>
    public bool WentBack { get; private set; }

    public LicenseKeyView(ILicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;

        MouseLeftButtonDown += (s, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private async void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "انتخاب فایل لایسنس",
            Filter = "فایل لایسنس (*.lic)|*.lic",
            FilterIndex = 1,
            CheckFileExists = true
        };

        if (openFileDialog.ShowDialog() == true)
        {
            FileSelectedBorder.Visibility = Visibility.Visible;
            SelectedFileName.Text = $"فایل: {Path.GetFileName(openFileDialog.FileName)}";
            
            // فعال‌سازی مستقیم
            await ActivateWithFileAsync(openFileDialog.FileName);
        }
    }

    private async Task ActivateWithFileAsync(string filePath)
    {
        SetLoading(true);
        // Clears any message from an earlier attempt so an old error is not shown beside the
        // loading panel.
        ErrorBorder.Visibility = Visibility.Collapsed;

        try
        {
            var result = await _licenseService.ActivateAsync(filePath);
            if (result.Success)
            {
                ActivationResult = result;
                DialogResult = true;
                Close();
            }
            else
            {
                // A failure that comes back without a message gets a generic invalid-file text.
                ShowError(result.Message ?? "فایل لایسنس نامعتبر است");
            }
        }
        catch (Exception ex)
        {
            ShowError("خطا در خواندن فایل: " + ex.Message);
        }
        finally
        {
            // Runs after success (after Close) as well as after failure, so the loading panel is
            // hidden once every attempt ends.
            SetLoading(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Set only here, so a caller that sees DialogResult false can tell going back apart from
        // closing.
        WentBack = true;
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
