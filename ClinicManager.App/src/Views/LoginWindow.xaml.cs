/*
 * Runs the sign-in window: it checks the typed credentials, calls the auth service, and on success
 * remembers the username, may wait for a first data sync, then opens the main window and closes
 * itself. Wrong sign-ins are counted per window instance, which drives a remaining-attempts
 * warning and, at the limit, disables the login button until the program is reopened. Rate-limit
 * and forbidden replies and other-clinic accounts are reported without being counted. Closing the
 * window without a successful login shuts the application down unless an xunit assembly is loaded,
 * and a separate button releases the device's license and then exits.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.App.Infrastructure;

namespace ClinicManager.App.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor from the application's service lookup and used by every
        /// login attempt.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Holds only the last successful username, which is read when the window loads and written
        /// after a successful login.
        /// </summary>
        private readonly ICredentialStorage _credentialStorage;

        /// <summary>
        /// Counts wrong sign-ins for this window only and is never reset, so reopening the program
        /// is the only way back to a full allowance; 429 and 403 replies and other-clinic results
        /// never increment it.
        /// </summary>
        private int _failedAttempts;
        /// <summary>
        /// Set just before the main window opens so that OnClosed, which runs when this window
        /// closes itself, does not shut the application down.
        /// </summary>
        private bool _isLoggedIn;
        /// <summary>
        /// With a limit of 20 and a threshold of 10, the warning first appears after the 10th
        /// failure (10 remaining); after 9 failures, 11 remain and nothing is shown.
        /// </summary>
        private const int MaxLoginAttempts = 20;
        private const int ShowWarningThreshold = 10;

        public LoginWindow() : this(null) { }

        /// <summary>
        /// A non-blank session message is shown in the error area as soon as the window is built.
        /// </summary>
        public LoginWindow(string? sessionMessage)
        {
            InitializeComponent();
            _authService = App.Current.GetService<IAuthService>();
            _credentialStorage = App.Current.GetService<ICredentialStorage>();

            if (!string.IsNullOrWhiteSpace(sessionMessage))
            {
                ShowError(sessionMessage);
            }

            // Show version number
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null && VersionTextBlock != null)
            {
                VersionTextBlock.Text = $"نسخه {version.Major}.{version.Minor}.{version.Build}";
            }

            // Prefill order is the saved username first, then the license mobile number, otherwise
            // just focus on the username box; whenever a name is filled in, focus goes to the
            // password box.
            Loaded += (s, e) =>
            {
                try
                {
                    // Pre-fill last username (never pre-fill a password)
                    var savedUsername = _credentialStorage?.GetValue("last_username");
                    if (!string.IsNullOrEmpty(savedUsername))
                    {
                        UsernameTextBox.Text = savedUsername;
                        PasswordBox.Focus();
                    }
                    else
                    {
                        // First login on this PC: pre-fill the mobile number from the
                        // installed license (after a successful login, "last_username"
                        // takes over as above).
                        try
                        {
                            var licenseService = App.Current.GetService<ClinicManager.Core.Interfaces.ILicenseService>();
                            var mobile = licenseService?.CurrentLicense?.Mobile;
                            if (!string.IsNullOrWhiteSpace(mobile))
                            {
                                UsernameTextBox.Text = mobile;
                                PasswordBox.Focus();
                                // Returning here leaves the lambda and skips the username focus
                                // below.
                                return;
                            }
                        }
                        catch { /* license lookup is best effort */ }

                        UsernameTextBox.Focus();
                    }
                }
                catch
                {
                    // Any failure while reading storage still leaves the window usable, with focus
                    // on the username box.
                    UsernameTextBox.Focus();
                }
            };

            // Allow window dragging (for custom chrome if needed)
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    DragMove();
            };

            // Handle Enter key
            PasswordBox.KeyDown += (s, e) =>
            {
                // Enter in the password box goes through the same handler as the button, so
                // validation, attempt counting and loading state all apply to it too.
                if (e.Key == Key.Enter)
                {
                    LoginButton_Click(s, e);
                }
            };
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Once the limit is reached, each further click or Enter only shows the error; the
            // button is disabled by then, but the password box stays enabled, so Enter can still
            // arrive here.
            if (_failedAttempts >= MaxLoginAttempts)
            {
                ShowError("تعداد تلاش‌های مجاز به پایان رسید. لطفاً برنامه را مجدداً باز کنید.");
                return;
            }

            // Only the username is trimmed; the password is sent exactly as typed, surrounding
            // spaces included.
            var username = UsernameTextBox.Text.Trim();
            var password = PasswordBox.Password;

            // Validation
            if (string.IsNullOrEmpty(username))
            {
                ShowError("لطفاً نام کاربری را وارد کنید");
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("لطفاً رمز عبور را وارد کنید");
                PasswordBox.Focus();
                return;
            }

            // SetLoading disables the button and both inputs during the await, so neither a click
            // nor Enter can start a second login in parallel.
            SetLoading(true);
            HideError();

            try
            {
                var result = await _authService.LoginAsync(username, password);

                // Success alone is not enough: the result must carry a user and the auth service
                // must also report a current user, otherwise the else branch counts it as a failed
                // attempt.
                if (result.Success && result.User != null && _authService.GetCurrentUser() != null)
                {
                    try
                    {
                        _credentialStorage?.StoreValue("last_username", username);
                    }
                    catch { /* username prefill is best effort */ }

                    // Awaited before the main window is created so its first screen can use the
                    // synced data; this can hold the login for up to 20 seconds.
                    await TryFirstHydrationAsync(result);

                    _isLoggedIn = true;
                    var mainWindow = new MainWindow();
                    mainWindow.Show();
                    this.Close();
                }
                else
                {
                    // The account belongs to another clinic: the program offers to reopen with
                    // that clinic's data (ClinicSwitchService restarts it); this is not a wrong
                    // password, so it does not count as an attempt.
                    if (result.SwitchToClinicId is int switchToClinicId)
                    {
                        // When OfferSwitchIfDifferentClinic returns false, the server message or a
                        // default text is shown instead.
                        if (!ClinicManager.App.Services.ClinicSwitchService.OfferSwitchIfDifferentClinic(
                                switchToClinicId, null, this))
                            ShowError(result.Message ?? "این حساب مال کلینیک دیگری است.");
                        return;
                    }

                    // 429 and 403 open the warning area with a hint that depends on the code and
                    // return before the counter is touched.
                    if (result.ServerStatusCode == 429 || result.ServerStatusCode == 403)
                    {
                        ShowError(result.Message ?? "ورود امکان‌پذیر نیست");
                        AttemptsWarningBorder.Visibility = Visibility.Visible;
                        AttemptsWarningText.Text = result.ServerStatusCode == 429
                            ? "این قفل موقتی است و خودبه‌خود باز می‌شود؛ رمز عبور را عوض نکنید."
                            : "برای رفع این مورد با مدیر کلینیک تماس بگیرید.";
                        return;
                    }

                    // Example: on the 15th failure remaining is 5 and the warning shows 5; on the
                    // 20th it is 0, the lock text appears and the button is disabled.
                    _failedAttempts++;
                    var remaining = MaxLoginAttempts - _failedAttempts;
                    // The default text depends on result.Success: true here means the server
                    // accepted the credentials but the user checks above failed.
                    ShowError(result.Message ?? (result.Success
                        ? "ورود کامل نشد. لطفاً دوباره تلاش کنید."
                        : "نام کاربری یا رمز عبور اشتباه است"));

                    if (remaining <= ShowWarningThreshold && remaining > 0)
                    {
                        AttemptsWarningBorder.Visibility = Visibility.Visible;
                        AttemptsWarningText.Text = $"تعداد تلاش‌های باقی‌مانده: {remaining}";
                    }
                    else if (remaining <= 0)
                    {
                        AttemptsWarningBorder.Visibility = Visibility.Visible;
                        AttemptsWarningText.Text = "حساب قفل شد. برنامه را مجدداً باز کنید.";
                        LoginButton.IsEnabled = false;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from the auth call or from opening the main window get one generic
                // message and are not counted as attempts.
                ShowError("ورود انجام نشد. نام کاربری و رمز عبور را بررسی کنید و دوباره تلاش کنید.");
            }
            finally
            {
                // Runs on every path, including the early returns in the failure branch.
                SetLoading(false);
            }
        }

        /// <summary>
        /// Real online login of a pristine clinic: pull the clinic's data ONCE before the
        /// first window opens, so the first screen shows real patients instead of an
        /// empty list that refreshes seconds later. Capped at 20s; later logins are skipped.
        /// </summary>
        private async System.Threading.Tasks.Task TryFirstHydrationAsync(ClinicManager.Core.Interfaces.LoginResult result)
        {
            try
            {
                // Only a real online token triggers the sync; any other login goes straight on to
                // the main window.
                if (!HasRealOnlineToken(result))
                    return;

                var offlineFirst = App.Current.GetService<IOfflineFirstService>();
                var sync = App.Current.GetService<ISyncService>();
                if (offlineFirst == null || sync == null) return;
                // A recorded sync time means data was pulled before, so only the very first login
                // waits here.
                if (offlineFirst.LastSyncTime.HasValue) return; // not a first login

                if (LoadingStatusText != null)
                    LoadingStatusText.Text = "در حال دریافت اطلاعات کلینیک از سرور…";

                // WhenAny returns when either the sync or the 20 second delay finishes; it neither
                // cancels the sync nor rethrows its exceptions, and the sync task is left
                // unawaited.
                await System.Threading.Tasks.Task.WhenAny(
                    sync.SyncAsync(),
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(20)));
            }
            catch { /* first sync is best effort */ }
        }

        private static bool HasRealOnlineToken(ClinicManager.Core.Interfaces.LoginResult result)
        {
            return ClinicManager.Core.Security.AuthTokens.IsRealOnlineToken(result.AccessToken);
        }

        private void SetLoading(bool isLoading)
        {
            // Keeps the button disabled after the limit even when loading ends, so the finally
            // block in LoginButton_Click cannot re-enable it.
            LoginButton.IsEnabled = !isLoading && _failedAttempts < MaxLoginAttempts;
            UsernameTextBox.IsEnabled = !isLoading;
            PasswordBox.IsEnabled = !isLoading;
            LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // If login window is closed without logging in, shut the application down (unless under test)
            if (!_isLoggedIn && !IsTestEnvironment())
            {
                // Under xunit the window simply closes and the application keeps running.
                System.Windows.Application.Current?.Shutdown();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Use application shutdown to ensure background hosts stop cleanly
            if (!IsTestEnvironment())
            {
                System.Windows.Application.Current?.Shutdown();
            }
            else
            {
                this.Close();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Declining the confirmation leaves the license and the window unchanged.
            if (!Views.Shared.ConfirmDialog.Show(
                "لایسنس از این دستگاه آزاد می شود و برنامه بسته خواهد شد.\n\n" +
                "پس از آن می توانید لایسنس دیگری را روی همین دستگاه فعال کنید، یا همین لایسنس را روی دستگاه دیگری به کار ببرید.\n\n" +
                "هیچ اطلاعاتی پاک نمی شود: مراجعین، جلسات، پرداخت ها و پرونده ها همگی سر جایشان می مانند.",
                title: "خروج از لایسنس این دستگاه",
                confirmText: "آزادسازی لایسنس", cancelText: "انصراف", type: Views.Shared.ConfirmType.Warning, owner: this))
                return;

            try
            {
                DeactivateLicenseButton.IsEnabled = false;
                HideError();
                // The button stays disabled during the call and is re-enabled on failure or
                // exception so the user can retry.
                var ok = await App.Current.GetService<ClinicManager.Core.Interfaces.ILicenseService>().DeactivateAsync();
                if (!ok)
                {
                    ShowError("آزادسازی لایسنس انجام نشد. اگر دستگاه به اینترنت وصل نیست، پس از اتصال دوباره تلاش کنید.");
                    DeactivateLicenseButton.IsEnabled = true;
                    return;
                }

                Views.Shared.MessageDialog.ShowInfo(
                    "لایسنس آزاد شد. برنامه اکنون بسته می شود؛ در اجرای بعدی می توانید لایسنس تازه را فعال کنید.",
                    "خروج از لایسنس");
                // _isLoggedIn stays false here, so outside tests OnClosed would also call Shutdown
                // if the window closes.
                if (!IsTestEnvironment()) System.Windows.Application.Current?.Shutdown();
                else Close();
            }
            catch (Exception ex)
            {
                // The exception is turned into display text by UserFacingError.Safe, with the
                // given fallback message.
                ShowError(UserFacingError.Safe(ex, "آزادسازی لایسنس انجام نشد."));
                DeactivateLicenseButton.IsEnabled = true;
            }
        }

        private static bool IsTestEnvironment()
        {
            // Detects a test run by looking for any loaded assembly whose full name starts with
            // xunit, ignoring case; a null FullName counts as no match.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.FullName?.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) ?? false);
        }
    }
}
