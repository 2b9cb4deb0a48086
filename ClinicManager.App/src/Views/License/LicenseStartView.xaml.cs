/*
 * Shows the first license screen with the program version, and records whether the user chose to
 * activate a license or closed the window. Result stays None until one of the two buttons sets it.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Views.License;

/// <summary>
/// صفحه شروع و انتخاب مسیر فعال‌سازی
/// </summary>
public partial class LicenseStartView : Window
{
    /// <summary>
    /// نتیجه صفحه
    /// </summary>
    public enum StartResult
    {
        None,
        ActivateLicense,
        Closed
    }

    /// <summary>
    /// نتیجه انتخاب کاربر
    /// </summary>
    public StartResult Result { get; private set; } = StartResult.None;

    public LicenseStartView()
    {
        InitializeComponent();
        
        // نمایش شماره نسخه از اسمبلی
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null && VersionTextBlock != null)
        {
            VersionTextBlock.Text = $"نسخه {version.Major}.{version.Minor}.{version.Build}  •  © Renmeren";
        }
        
        // امکان کشیدن پنجره
        MouseLeftButtonDown += (s, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private void LicenseActivation_Click(object sender, RoutedEventArgs e)
    {
        Result = StartResult.ActivateLicense;
        // Only the activation choice returns DialogResult true; closing returns false with Result
        // set to Closed.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Result = StartResult.Closed;
        DialogResult = false;
        Close();
    }
}
