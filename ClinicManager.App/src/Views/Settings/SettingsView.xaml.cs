/*
 * Code-behind for a settings screen. It resolves its view model and services from the app's
 * service container, shows one of several panels through navigation buttons, syncs a light/dark
 * theme selector, briefly shows a save-success banner, and handles license deactivation, SMS panel
 * top-up and a support call. The constructor only wires events. The Loaded handler loads settings,
 * then sets the theme selector, then attaches update events, and Unloaded detaches them. The
 * navigation arrays are built lazily on the first click or ShowPanel call.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.ViewModels;
using ClinicManager.App.Themes;
using WpfButton = System.Windows.Controls.Button;

namespace ClinicManager.App.Views.Settings;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// A new timer is created on each ShowSaveSuccess call, and the previous one is stopped first
    /// so it cannot hide a newer banner early.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _successTimer;
    /// <summary>
    /// Records the last index that ShowPanel actually displayed.
    /// </summary>
    private int _currentPanelIndex = 0;
    /// <summary>
    /// True only while InitializeThemeSelector sets the combo box, so that programmatic change does
    /// not call ThemeManager.SetTheme.
    /// </summary>
    private bool _isInitializingTheme;

    public SettingsView()
    {
        InitializeComponent();
              try
              {
                  // فقط ادمین/مدیر قیمت تست‌های روان‌سنجی را می‌بیند
                  var me = App.Current.GetService<ClinicManager.Core.Interfaces.IAuthService>().GetCurrentUser();
                  // A missing user or role becomes an empty string, and the button is visible only
                  // when IsManagerRole accepts the value.
                  TestPricesButton.Visibility = ClinicManager.Core.Models.RoleAccess.IsManagerRole(me?.Role ?? "")
                      ? Visibility.Visible : Visibility.Collapsed;

                  var viewModel = App.Current.GetService<SettingsViewModel>();
                DataContext = viewModel;
                
                // Dispatcher.Invoke runs ShowSaveSuccess on this view's thread, since it touches
                // the banner and creates a DispatcherTimer.
                viewModel.SettingsSaved += () => Dispatcher.Invoke(ShowSaveSuccess);

                // Detach update events when view unloads to prevent memory leaks
                Unloaded += (s, e) => viewModel.DetachUpdateEvents();

                 // Settings are loaded before the theme selector is set and update events are
                 // attached, so if loading throws, neither step runs and the error banner is shown
                 // instead.
                 Loaded += async (s, e) =>
                 {
                     try
                     {
                         LoadErrorBanner.Visibility = Visibility.Collapsed;
                         await viewModel.LoadSettingsCommand.ExecuteAsync(null);
                         InitializeThemeSelector();
                         // Re-attach after settings load
                         viewModel.AttachUpdateEvents();
                     }
                     catch (Exception ex)
                     {
                         LoadErrorText.Text = $"خطا در بارگذاری تنظیمات: {ex.Message}";
                         LoadErrorBanner.Visibility = Visibility.Visible;
                     }
                 };
        }
        catch (Exception ex)
        {
            // Catches failures while resolving services or wiring events; the banner controls
            // exist because InitializeComponent ran before the try.
            LoadErrorText.Text = $"خطا در بارگذاری صفحه تنظیمات: {ex.Message}";
            LoadErrorBanner.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Opens the billing dialog in price mode, modal over the window that hosts this view.
    /// </summary>
    private void OnTestPrices(object sender, RoutedEventArgs e)
    {
        var svc = App.Current.GetService<ClinicManager.Services.PsychTestBillingService>();
        var win = new ClinicManager.App.Views.PsychTests.TestBillingDialog(svc, prices: true) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    /// <summary>Rooms are listed, added, edited and deleted in the first start's RoomSetupView.</summary>
    private void OpenRooms_Click(object sender, RoutedEventArgs e) =>
        new ClinicManager.App.Views.Setup.RoomSetupView(App.Current.GetService<ClinicManager.Core.Interfaces.IRoomService>())
            { Owner = Window.GetWindow(this) }.ShowDialog();

    /// <summary>
    /// An empty array means navigation has not been built yet, which is what NavButton_Click and
    /// ShowPanel test for.
    /// </summary>
    private System.Windows.Controls.Button[] _navButtons = Array.Empty<WpfButton>();
    private System.Windows.Controls.Border[] _panels = Array.Empty<System.Windows.Controls.Border>();

    /// <summary>
    /// Both arrays have nine slots indexed by the same panel number, and a null slot means that
    /// index has no button or no panel. Index 5 has a panel but no button.
    /// </summary>
    private void InitializeNavigation()
    {
              // Indexes: 0=Clinic, 1=Rooms, 2=Appearance, 3=Security, 4=Backup,
              // 5=SMS, 6=POS, 7=Update, 8=About
              _navButtons = new[] {
                  NavClinic, NavRooms, NavAppearance, null, null, null, NavPos, NavUpdate, NavAbout
              };
              _panels = new[] {
                  Panel0, Panel1, Panel2, null, null, Panel5, Panel6, Panel7, Panel8
              };
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // Lazy initialize on first NavClick
        if (_navButtons.Length == 0) InitializeNavigation();
        
        // The button's Tag must parse as an integer. For example, Tag "2" shows the Appearance
        // panel, and a missing or non-numeric tag is ignored.
        if (sender is WpfButton btn && btn.Tag is string tag && int.TryParse(tag, out int index))
        {
            ShowPanel(index);
        }
    }

    public void ShowPanel(int index)
    {
        if (_navButtons.Length == 0 || _panels.Length == 0)
            InitializeNavigation();

        // Indexes outside 0–8, such as -1 or 9, leave the current panel unchanged.
        if (index < 0 || index >= _panels.Length) return;

        // ایندکس‌های تب‌های حذف‌شده (Security=3 Backup=4) نما و دکمه ندارند
        // و null می‌مانند؛ در ایندکس نامعتبر برگرد.
        if (_panels[index] == null) return;

        foreach (var p in _panels)
            if (p != null) p.Visibility = Visibility.Collapsed;

        // FindResource throws if either style key cannot be found, so both styles must be defined
        // where this control can reach them.
        var regularStyle = (System.Windows.Style)FindResource("NavButton");
        var activeStyle = (System.Windows.Style)FindResource("NavButtonActive");

        foreach (var btn in _navButtons)
            if (btn != null) btn.Style = regularStyle;

        _panels[index].Visibility = Visibility.Visible;
        // For index 5 the panel is shown but no button is marked active, because its button slot
        // is null.
        if (_navButtons[index] != null)
            _navButtons[index].Style = activeStyle;
        
        _currentPanelIndex = index;
    }
    
    private void InitializeThemeSelector()
    {
        _isInitializingTheme = true;
        try
        {
            // Dark mode maps to item 1 and light mode to item 0. The finally block resets the
            // guard even if the assignment throws.
            ThemeComboBox.SelectedIndex = ThemeManager.IsDarkMode ? 1 : 0;
        }
        finally
        {
            _isInitializingTheme = false;
        }
    }

    private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializingTheme) return;

        if (ThemeComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item)
        {
            // Any tag other than "dark", including a null tag, switches to the light theme.
            ThemeManager.SetTheme(item.Tag?.ToString() == "dark");
        }
    }
    
    public void ShowSaveSuccess()
    {
        SuccessBanner.Visibility = Visibility.Visible;
        _successTimer?.Stop();
        // The banner stays visible for three seconds after the most recent save.
        _successTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _successTimer.Tick += (s, e) =>
        {
            SuccessBanner.Visibility = Visibility.Collapsed;
            // Stopping here makes each timer fire only once.
            _successTimer.Stop();
        };
        _successTimer.Start();
    }

    private async void LogoutLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Any result other than Yes, including closing the dialog, cancels without touching the
        // license.
        if (ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
            "آیا مطمئنید که می‌خواهید از لایسنس فعلی خارج شوید؟\n\n" +
            "• فایل لایسنس فعلی پاک می‌شود.\n" +
            "• داده‌های لوکال (مراجعین، نوبت‌ها، جلسات) حفظ می‌شوند.\n" +
            "• برای ادامه کار باید لایسنس جدید را ایمپورت کنید (یا همان فایل قبلی).\n" +
            "• اپ بسته خواهد شد و باید آن را مجددا اجرا کنید.",
            "تایید خروج از لایسنس") != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var licenseService = App.Current.GetService<ClinicManager.Core.Interfaces.ILicenseService>();
            var success = await licenseService.DeactivateAsync();
            
            if (success)
            {
                ClinicManager.App.Services.ToastService.Success("لایسنس با موفقیت پاک شد. اپلیکیشن بسته می‌شود.\nلطفا دوباره اپ را اجرا کنید و لایسنس مورد نظرتان را ایمپورت کنید.");
                
                // Close app completely to ensure clean startup
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName?.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) == true))
                {
                    // Shutdown is skipped when a loaded assembly's name starts with "xunit"
                    // (case-insensitive), so a test run does not close its own host.
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            else
            {
                // Reached when DeactivateAsync reports false rather than throwing.
                ClinicManager.App.Views.Shared.MessageDialog.ShowError("خطا در پاک کردن فایل لایسنس.", "خطا");
            }
        }
        catch (Exception ex)
        {
            ClinicManager.App.Views.Shared.MessageDialog.ShowError("خطای غیرمنتظره: " + ex.Message, "خطا");
        }
    }

    // حداقل مبلغ شارژ پنل پیامک (تومان)
    private static readonly decimal MinSmsChargeToman = 50_000m;

    private async void SmsChargePanel_Click(object sender, RoutedEventArgs e)
    {
        // مبلغ به تومان از MoneyBox خوانده می‌شود
        var amount = SmsChargeAmountBox?.Amount ?? 0m;
        // A missing amount box counts as 0, so it is rejected along with any amount below 50,000
        // Toman.
        if (amount < MinSmsChargeToman)
        {
            ClinicManager.App.Services.ToastService.Warning($"حداقل مبلغ شارژ {ClinicManager.Core.Money.TomanText.Describe(MinSmsChargeToman)} است.");
            return;
        }
        // Disabling the button blocks repeat requests while one is pending. The finally block
        // re-enables it on every path, including the early return.
        SmsChargeButton.IsEnabled = false;
        // The cast to long drops any fraction, so 50,000.9 is sent as 50,000.
        try
        {
            // مبلغ به تومان
            var payUrl = await App.Current.GetService<ClinicManager.Api.IApiClient>().CreateSmsTopupAsync((long)amount);
            // Only an absolute http or https URL reaches the shell. An empty, relative or
            // other-scheme value shows the error toast instead.
            if (string.IsNullOrWhiteSpace(payUrl)
                || !Uri.TryCreate(payUrl, UriKind.Absolute, out var payUri)
                || (payUri.Scheme != Uri.UriSchemeHttps && payUri.Scheme != Uri.UriSchemeHttp))
            {
                ClinicManager.App.Services.ToastService.Error("ساخت لینک پرداخت ناموفق بود. اتصال اینترنت را بررسی کنید.");
                return;
            }
            // With UseShellExecute the URL opens in the user's default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = payUri.AbsoluteUri,
                UseShellExecute = true
            });
            ClinicManager.App.Services.ToastService.Info("صفحه پرداخت در مرورگر باز شد. پس از پرداخت، اعتبار به روز می شود.");
        }
        catch (Exception ex)
        {
            ClinicManager.App.Services.ToastService.Error("خطا در شروع شارژ: " + ex.Message);
        }
        finally
        {
            SmsChargeButton.IsEnabled = true;
        }
    }

    private void SmsSupport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The shell opens the tel: URI with whatever handler is registered; if Start throws,
            // the catch shows the number as text instead.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "tel:02100000000",
                UseShellExecute = true
            });
        }
        catch
        {
            ClinicManager.App.Services.ToastService.Info("شماره پشتیبانی: ۰۲۱-۰۰۰۰۰۰۰۰");
        }
    }
}
