/*
 * First installer page. On load it asks InstallationVersionPolicy how the existing installation
 * compares with this installer's version, then shows either the fresh-install panel or the
 * already-installed panel. Its buttons raise ReinstallRequested or UninstallRequested for the
 * hosting window to act on, so the control itself installs nothing.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Updates;
using ClinicManager.Installer.Services;

namespace ClinicManager.Installer.Steps;

public partial class WelcomeStep : UserControl
{
    private readonly InstallService _installService;

    /// <summary>
    /// Raised for both the reinstall and the update wording of the same button.
    /// </summary>
    public event Action? ReinstallRequested;
    public event Action? UninstallRequested;

    public WelcomeStep(InstallService installService)
    {
        InitializeComponent();
        _installService = installService;
        Loaded += WelcomeStep_Loaded;
    }

    /// <summary>
    /// Runs on every Loaded event, so the panels reflect the registry each time the step is shown.
    /// </summary>
    private void WelcomeStep_Loaded(object sender, RoutedEventArgs e)
    {
        var installed = _installService.IsInstalled();
        var version = _installService.GetInstalledVersion();
        var action = InstallationVersionPolicy.Decide(installed, version, AppInfo.Version);

        // Any action other than a fresh install, updates included, shows the installed panel; only
        // an update also rewrites the title, description and button text.
        if (action != InstallationAction.FreshInstall)
        {
            FreshInstallPanel.Visibility = Visibility.Collapsed;
            AlreadyInstalledPanel.Visibility = Visibility.Visible;
            // A blank or missing registry version shows a generic message instead of a number.
            InstalledVersionText.Text = string.IsNullOrWhiteSpace(version)
                ? "نسخه نصب‌شده روی سیستم شما مشخص نیست"
                : $"نسخه {AppInfo.ToPersianDigits(version)} روی سیستم شما موجود است";

            if (action == InstallationAction.Update)
            {
                InstalledTitleText.Text = "به‌روزرسانی آماده است";
                InstalledDescriptionText.Text =
                    $"نسخه {AppInfo.ToPersianDigits(AppInfo.Version)} جایگزین نسخه {AppInfo.ToPersianDigits(version!)} می‌شود. اطلاعات و پایگاه‌داده شما حفظ خواهد شد.";
                BtnReinstall.Content = "به‌روزرسانی";
                // Uninstall is hidden for updates, leaving only the update button.
                BtnUninstall.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            FreshInstallPanel.Visibility = Visibility.Visible;
            AlreadyInstalledPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnReinstall_Click(object sender, RoutedEventArgs e)
    {
        ReinstallRequested?.Invoke();
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        UninstallRequested?.Invoke();
    }
}
