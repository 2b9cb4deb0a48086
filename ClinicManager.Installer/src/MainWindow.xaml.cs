/*
 * Drives a four-page wizard (welcome, license, install path and progress, finish) inside one
 * content host. ShowStep is the single entry point: it records the current step, restyles the step
 * indicators, sets the buttons, then creates the page on first use and swaps it in. The window and
 * the install and welcome pages share one InstallService, so the path, install, launch and
 * uninstall all go through the same instance. Already-installed state is read once at load and
 * decides whether the welcome page offers Next or only the reinstall and uninstall actions that
 * the page raises.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.Installer.Services;
using ClinicManager.Installer.Steps;

namespace ClinicManager.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Indexed by step minus one, so indicator steps must stay within 1 to 4.
    /// </summary>
    private static readonly string[] StepDigits = { "۱", "۲", "۳", "۴" };

    private readonly InstallService _installService;
    /// <summary>
    /// Set once in MainWindow_Loaded before the first ShowStep, so UpdateNavigationButtons already
    /// sees it on the welcome page.
    /// </summary>
    private bool _isInstalled;

    // Step instances
    private WelcomeStep? _welcomeStep;
    private LicenseStep? _licenseStep;
    private InstallStep? _installStep;
    private FinishStep? _finishStep;

    /// <summary>
    /// Every navigation decision (buttons, Back, Cancel, Next) branches on this value, and only
    /// ShowStep changes it.
    /// </summary>
    private int _currentStep = 1;

    public MainWindow()
    {
        InitializeComponent();
        _installService = new InstallService();
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _isInstalled = _installService.IsInstalled();
        ShowStep(1);
    }

    /// <summary>
    /// The indicators and buttons are updated before the page is built, so they reflect the new
    /// step even for a page created here for the first time.
    /// </summary>
    private void ShowStep(int step)
    {
        _currentStep = step;
        UpdateStepIndicators();
        UpdateNavigationButtons();

        switch (step)
        {
            case 1:
                if (_welcomeStep == null)
                {
                    _welcomeStep = new WelcomeStep(_installService);
                    // Reinstall skips straight to the license page, the same place Next would
                    // lead.
                    _welcomeStep.ReinstallRequested += () => ShowStep(2);
                    _welcomeStep.UninstallRequested += OnUninstallRequested;
                }
                StepContent.Content = _welcomeStep;
                break;
            case 2:
                _licenseStep ??= new LicenseStep();
                StepContent.Content = _licenseStep;
                break;
            case 3:
                // The step is created before GetInstallPath runs, so the default-path fallback
                // there does not apply; the call writes the box's own trimmed text back into it,
                // and the page's Loaded handler fills the default when the box is empty.
                _installStep ??= new InstallStep(_installService);
                _installStep.SetInstallPath(GetInstallPath());
                StepContent.Content = _installStep;
                break;
            case 4:
                _finishStep ??= new FinishStep();
                // Step 4 has no Back or Next button, so the finish page's own button is the way
                // out; a ticked launch box starts the app before shutting down.
                _finishStep.CloseRequested += () => Application.Current.Shutdown();
                _finishStep.LaunchRequested += () =>
                {
                    _installService.LaunchApp();
                    Application.Current.Shutdown();
                };
                StepContent.Content = _finishStep;
                break;
        }
    }

    private string GetInstallPath()
    {
        // Falls back to the service default only while no install page exists.
        return _installStep?.InstallPath ?? _installService.GetDefaultInstallPath();
    }

    private void UpdateStepIndicators()
    {
        // Every indicator is first reset to its digit and active or inactive style; the loop below
        // must run afterwards, or the digits would overwrite the checkmarks. At step 3, for
        // example, circles 1 and 2 show ✓, 3 is active and 4 is inactive.
        SetStepActive(Step1Circle, Step1Number, Step1Label, 1, _currentStep == 1);
        SetStepActive(Step2Circle, Step2Number, Step2Label, 2, _currentStep == 2);
        SetStepActive(Step3Circle, Step3Number, Step3Label, 3, _currentStep == 3);
        SetStepActive(Step4Circle, Step4Number, Step4Label, 4, _currentStep == 4);

        // Apply "completed" style to previous steps
        for (int i = 1; i < _currentStep; i++)
        {
            SetStepCompleted(i);
        }
    }

    /// <summary>
    /// Reads the application-level resource dictionary, not this window's.
    /// </summary>
    private static Brush Theme(string key)
        => (Brush)Application.Current.Resources[key];

    private void SetStepActive(Border circle, TextBlock number, TextBlock label, int step, bool active)
    {
        // عدد مرحله به اعداد فارسی تا منطبق با سایر عدد‌های نصب‌کننده باشد.
        number.Text = StepDigits[step - 1];
        if (active)
        {
            circle.Background = Theme("TextOnPrimaryBrush");
            circle.BorderThickness = new Thickness(0);
            number.Foreground = Theme("Brand800Brush");
            number.FontWeight = FontWeights.Bold;
            label.Foreground = Theme("TextOnPrimaryBrush");
            label.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            circle.Background = Brushes.Transparent;
            circle.BorderThickness = new Thickness(2);
            circle.BorderBrush = Theme("ScrimRingBrush");
            number.Foreground = Theme("ScrimTextSecondaryBrush");
            number.FontWeight = FontWeights.Normal;
            label.Foreground = Theme("ScrimTextSecondaryBrush");
            label.FontWeight = FontWeights.Normal;
        }
    }

    private void SetStepCompleted(int step)
    {
        // Any step outside 1 to 4 maps to null and is left untouched.
        var circle = step switch { 1 => Step1Circle, 2 => Step2Circle, 3 => Step3Circle, 4 => Step4Circle, _ => null };
        var number = step switch { 1 => Step1Number, 2 => Step2Number, 3 => Step3Number, 4 => Step4Number, _ => null };
        var label = step switch { 1 => Step1Label, 2 => Step2Label, 3 => Step3Label, 4 => Step4Label, _ => null };

        if (circle != null && number != null && label != null)
        {
            circle.Background = Theme("ScrimVeilBrush");
            circle.BorderThickness = new Thickness(0);
            number.Text = "✓";
            number.FontWeight = FontWeights.Bold;
            number.Foreground = Theme("Brand900Brush");
            label.Foreground = Theme("ScrimTextSecondaryBrush");
        }
    }

    private void UpdateNavigationButtons()
    {
        switch (_currentStep)
        {
            case 1: // Welcome
                BtnBack.Visibility = Visibility.Collapsed;
                // When the product is already installed, the welcome page offers only its own
                // reinstall and uninstall actions, so Next is hidden.
                BtnNext.Visibility = _isInstalled ? Visibility.Collapsed : Visibility.Visible;
                BtnNext.Content = "بعدی";
                BtnCancel.Content = "خروج";
                BtnCancel.Visibility = Visibility.Visible;
                break;
            case 2: // License
                BtnBack.Visibility = Visibility.Visible;
                BtnNext.Visibility = Visibility.Visible;
                BtnNext.Content = "بعدی";
                BtnCancel.Content = "انصراف";
                BtnCancel.Visibility = Visibility.Visible;
                // Only this case moves Back into column 1 and aligns it left; the other steps
                // collapse Back, so its placement matters only here.
                Grid.SetColumn(BtnBack, 1);
                BtnBack.HorizontalAlignment = HorizontalAlignment.Left;
                break;
            case 3: // Installing
                BtnBack.Visibility = Visibility.Collapsed;
                BtnNext.Visibility = Visibility.Visible;
                BtnNext.Content = "نصب";
                BtnCancel.Content = "انصراف";
                BtnCancel.Visibility = Visibility.Visible;
                break;
            case 4: // Finished
                BtnBack.Visibility = Visibility.Collapsed;
                // All three buttons are hidden; only the finish page's button remains.
                BtnNext.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        switch (_currentStep)
        {
            case 1:
                ShowStep(2);
                break;
            case 2:
                // Blocks moving on until the license page reports acceptance.
                if (_licenseStep != null && !_licenseStep.IsAccepted)
                {
                    MessageBox.Show("لطفاً ابتدا موافقت‌نامه را بخوانید و بپذیرید.",
                        "توجه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ShowStep(3);
                break;
            case 3:
                // Next on step 3 does not navigate; it starts the install, and success moves on to
                // step 4.
                StartInstallation();
                break;
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Back is visible only on step 2 by UpdateNavigationButtons, so in practice this returns
        // from the license page to the welcome page.
        if (_currentStep > 1)
        {
            ShowStep(_currentStep - 1);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to close mid-install; the flag is cleared by the page's finally block once the
        // install ends, whether or not it succeeded.
        if (_currentStep == 3 && (_installStep?.IsInstalling ?? false))
        {
            MessageBox.Show("نصب در حال انجام است. لطفاً صبر کنید.",
                "توجه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show("آیا می‌خواهید از نصب انصراف دهید؟", "تأیید خروج",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            Application.Current.Shutdown();
        }
    }

    private async void StartInstallation()
    {
        // async void, so exceptions must be caught here; the catch below shows them instead of
        // letting them escape to the dispatcher.
        if (_installStep == null) return;

        // Disabling Next stops a second click from starting a second install while the first is
        // awaited.
        BtnNext.IsEnabled = false;
        BtnCancel.IsEnabled = false;

        try
        {
            // The path is the page's trimmed text box value, not the service default.
            var installPath = _installStep.InstallPath;
            await _installStep.RunInstallAsync(installPath);
            ShowStep(4);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"خطا در نصب نرم‌افزار:\n{ex.Message}",
                "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            // On failure both buttons are re-enabled so the user can retry or cancel; the page
            // stays on step 3.
            BtnNext.IsEnabled = true;
            BtnCancel.IsEnabled = true;
        }
    }

    private async void OnUninstallRequested()
    {
        var result = MessageBox.Show(
            "آیا مطمئن هستید که می‌خواهید نرم‌افزار را حذف کنید؟",
            "تأیید حذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        // The whole window is disabled during the uninstall so no navigation can run alongside it,
        // and it is re-enabled on both outcomes before any message box.
        IsEnabled = false;
        try
        {
            await _installService.UninstallAsync();
            IsEnabled = true;
            MessageBox.Show("نرم‌افزار با موفقیت حذف شد.", "حذف موفق",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // After a successful removal the installer exits rather than returning to the wizard.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            IsEnabled = true;
            MessageBox.Show($"خطا در حذف نرم‌افزار:\n{ex.Message}",
                "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
