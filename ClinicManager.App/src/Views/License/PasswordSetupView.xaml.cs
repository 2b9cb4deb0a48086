/*
 * Collects the first admin username and password for the clinic named by the license and passes
 * them to the auth service's initial-admin setup. The username is prefilled from the license
 * mobile number, or set to an editable default when there is none. A plain-text box and a password
 * box hold the password alternately. Each edit rescores it into a three-bar strength meter that
 * also enables Continue, while Continue itself applies the admin password policy before calling
 * the service. SetupCompleted and the dialog result report success to the caller.
 */
using System.Windows;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Security;
using ClinicManager.Core.Validation;

namespace ClinicManager.App.Views.License;

/// <summary>
/// Password Setup Dialog for setting initial admin password after license verification.
/// </summary>
public partial class PasswordSetupView : Window
{
    private readonly IAuthService _authService;
    private readonly LicenseInfo _licenseInfo;
    /// <summary>
    /// True means the plain-text box is the active input. It starts true, which is why loading
    /// focuses that box, and Continue reads whichever box this flag names.
    /// </summary>
    private bool _isPasswordVisible = true;

    /// <summary>
    /// Whether the password was successfully set.
    /// </summary>
    public bool SetupCompleted { get; private set; }

    public PasswordSetupView(IAuthService authService, LicenseInfo licenseInfo)
    {
        InitializeComponent();

        _authService = authService;
        _licenseInfo = licenseInfo;

        // Setup clinic info
        ClinicNameRun.Text = licenseInfo.ClinicName;
        UsernameTextBox.Text = licenseInfo.Mobile;

        // If no mobile, use default admin
        if (string.IsNullOrEmpty(licenseInfo.Mobile))
        {
            UsernameTextBox.Text = "admin";
            UsernameTextBox.IsReadOnly = false;
            UsernameHint.Visibility = Visibility.Visible;
        }
        else
        {
            UsernameHint.Visibility = Visibility.Collapsed;
        }

        // Enable dragging
        MouseLeftButtonDown += (s, e) =>
        {
            // DragMove throws unless the left button is down, so the press is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };

        // Focus password field on load
        Loaded += (s, e) => PasswordVisible.Focus();
    }

    #region Password Strength

    private void Password_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ValidatePassword(PasswordVisible.Text);
    }

    private void PasswordBox_Changed(object sender, RoutedEventArgs e)
    {
        ValidatePassword(PasswordHidden.Password);
    }

    private void ValidatePassword(string password)
    {
        // Each edit clears a previous error so a stale message does not linger.
        ErrorBorder.Visibility = Visibility.Collapsed;

        if (string.IsNullOrEmpty(password))
        {
            ContinueButton.IsEnabled = false;
            StrengthPanel.Visibility = Visibility.Collapsed;
            return;
        }

        StrengthPanel.Visibility = Visibility.Visible;

        // Calculate strength
        var score = 0;
        // One point each for at least 8 characters, at least 12 characters, mixed upper and lower
        // case, and any character that is not a letter or digit, so the score runs from 0 to 4.
        // For example, "Abcdefgh" scores 2 and shows as medium, while "Abcdefgh!" scores 3 and
        // shows as strong.
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Any(char.IsUpper) && password.Any(char.IsLower)) score++;
        if (password.Any(c => !char.IsLetterOrDigit(c))) score++;

        var borderBrush = Helpers.ThemeBrush.Get("BorderBrush", 0xE5E5E5);
        var successBrush = Helpers.ThemeBrush.Get("SuccessTextBrush", 0x008746);
        var warningBrush = Helpers.ThemeBrush.Get("WarningTextBrush", 0xAB6400);
        var errorBrush = Helpers.ThemeBrush.Get("ErrorTextBrush", 0xE7000B);

        // Length is checked before score: anything under 8 characters is short and blocks Continue
        // whatever its other points. A 12-character all-lowercase password scores only 2 and stays
        // medium.
        if (password.Length < 8)
        {
            // Too short
            Strength1.Background = errorBrush;
            Strength2.Background = borderBrush;
            Strength3.Background = borderBrush;
            StrengthText.Text = "کوتاه";
            StrengthText.Foreground = errorBrush;
            ContinueButton.IsEnabled = false;
        }
        else if (score <= 2)
        {
            // Medium
            Strength1.Background = warningBrush;
            Strength2.Background = warningBrush;
            Strength3.Background = borderBrush;
            StrengthText.Text = "متوسط";
            StrengthText.Foreground = warningBrush;
            ContinueButton.IsEnabled = true;
        }
        else
        {
            // Strong
            Strength1.Background = successBrush;
            Strength2.Background = successBrush;
            Strength3.Background = successBrush;
            StrengthText.Text = "قوی";
            StrengthText.Foreground = successBrush;
            ContinueButton.IsEnabled = true;
        }
    }

    #endregion

    #region Event Handlers

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        // Before visibility is swapped, the text is copied from the box being hidden into the one
        // being shown, so both hold the same password and the copy raises that box's change event,
        // which rescores it.
        _isPasswordVisible = !_isPasswordVisible;

        if (_isPasswordVisible)
        {
            // Show plain text
            PasswordVisible.Text = PasswordHidden.Password;
            PasswordVisible.Visibility = Visibility.Visible;
            PasswordHidden.Visibility = Visibility.Collapsed;
            TogglePasswordBtn.Content = "🙈";
            TogglePasswordBtn.ToolTip = "مخفی کردن رمز";
        }
        else
        {
            // Show hidden
            PasswordHidden.Password = PasswordVisible.Text;
            PasswordHidden.Visibility = Visibility.Visible;
            PasswordVisible.Visibility = Visibility.Collapsed;
            TogglePasswordBtn.Content = "👁";
            TogglePasswordBtn.ToolTip = "نمایش رمز";
        }
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Reads from whichever box is active, since only that one tracks the latest typing.
        var password = _isPasswordVisible ? PasswordVisible.Text : PasswordHidden.Password;
        var username = UsernameTextBox.Text.Trim();

        // Validate username
        if (string.IsNullOrWhiteSpace(username))
        {
            ShowError("لطفاً نام کاربری را وارد کنید");
            return;
        }

        // Username checks run in order: non-blank, at least 3 characters, then the login-safe
        // character rule. The first failure shows its message and stops.
        if (username.Length < 3)
        {
            ShowError("نام کاربری باید حداقل ۳ کاراکتر باشد");
            return;
        }

        if (!UsernameValidator.IsLoginSafe(username))
        {
            ShowError("نام کاربری فقط می‌تواند شامل حروف انگلیسی، اعداد و نشانه‌های . _ - باشد");
            return;
        }

        // Validate password
        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("لطفاً رمز عبور را وارد کنید");
            return;
        }

        // The strength meter only gates the button; the role-based policy here decides whether the
        // password is actually accepted.
        var passwordValidation = PasswordValidator.ValidateForRole(password, "Admin");
        if (!passwordValidation.IsValid)
        {
            ShowError(passwordValidation.GetErrorMessage());
            return;
        }

        // Disables Continue and both password inputs while the service call runs; the finally
        // block re-enables them whether the call succeeds, fails or throws.
        SetLoading(true);

        try
        {
            var result = await _authService.SetupInitialAdminAsync(username, password);
            if (result.Success)
            {
                // The caller can read SetupCompleted or the dialog result to learn that the admin
                // setup succeeded.
                SetupCompleted = true;
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.Message ?? "خطا در ذخیره رمز عبور");
            }
        }
        catch (Exception ex)
        {
            ShowError($"خطا: {ex.Message}");
        }
        finally
        {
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
        ContinueButton.IsEnabled = !isLoading;
        PasswordVisible.IsEnabled = !isLoading;
        PasswordHidden.IsEnabled = !isLoading;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing from the window's own button reports false, so SetupCompleted stays false.
        DialogResult = false;
        Close();
    }

    #endregion
}
