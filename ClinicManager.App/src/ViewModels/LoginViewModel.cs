/*
 * Backs the login screen. The constructor fills the mobile field from the current license when one
 * is loaded and, if a sync service exists, starts a sync half a second later in the background.
 * LoginAsync checks that both fields are filled, calls IAuthService, and on failure may offer a
 * clinic switch instead of an error. On success it waits briefly for that background sync, waits
 * longer for a first sync when the token is a real online one, then starts another sync without
 * waiting for it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Security;

namespace ClinicManager.App.ViewModels
{
    /// <summary>
    /// ViewModel صفحه ورود
    /// </summary>
    public partial class LoginViewModel : ViewModelBase
    {
        private readonly IAuthService _authService;
        private readonly ILicenseService? _licenseService;
        private readonly ISyncService? _syncService;
        private readonly IOfflineFirstService? _offlineFirst;

        // همگام‌سازی پس‌زمینه که هنگام ساخت صفحه ورود شروع می‌شود
        private Task? _backgroundPrefetchTask;

        /// <summary>
        /// The toolkit generates the public bindable properties, such as Mobile, from these fields.
        /// </summary>
        [ObservableProperty]
        private string _mobile = string.Empty;

        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private string? _statusMessage;

        [ObservableProperty]
        private bool _rememberMe;

        public LoginViewModel(IAuthService authService, ILicenseService? licenseService = null,
            ISyncService? syncService = null, IOfflineFirstService? offlineFirst = null)
        {
            _authService = authService;
            _licenseService = licenseService;
            _syncService = syncService;
            _offlineFirst = offlineFirst;

            // Writing the field directly skips change notification, which is enough because this
            // runs before any view binds.
            var licenseMobile = _licenseService?.CurrentLicense?.Mobile;
            if (!string.IsNullOrWhiteSpace(licenseMobile))
                _mobile = licenseMobile;

            if (_syncService != null)
            {
                // Exceptions from this sync are swallowed, so the stored task always completes
                // without faulting and can later be awaited safely.
                _backgroundPrefetchTask = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(500);
                        await _syncService.SyncAsync();
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// The toolkit generates a LoginCommand that runs this method.
        /// </summary>
        [RelayCommand]
        private async Task LoginAsync()
        {
            if (string.IsNullOrWhiteSpace(Mobile))
            {
                ShowError("لطفاً شماره موبایل را وارد کنید");
                return;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                ShowError("لطفاً رمز عبور را وارد کنید");
                return;
            }

            // The delegate runs inside the base class's ExecuteAsync, which receives the given
            // text along with it.
            await ExecuteAsync(async () =>
            {
                var result = await _authService.LoginAsync(Mobile, Password);

                if (!result.Success)
                {
                    // کاربر متعلق به کلینیک دیگری است: به‌جای پیام خطا، پیشنهاد تغییر کلینیک
                    if (result.SwitchToClinicId is int redirectToClinicId &&
                        ClinicManager.App.Services.ClinicSwitchService.OfferSwitchIfDifferentClinic(
                            redirectToClinicId, null, null))
                        return;

                    // Reached when there is no SwitchToClinicId or no switch was accepted.
                    ShowError(result.Message ?? "نام کاربری یا رمز عبور اشتباه است");
                    return;
                }

                try
                {
                    // Waits at most two seconds for the constructor's sync, e.g. a sync still
                    // running after two seconds is left running and login goes on.
                    if (_backgroundPrefetchTask != null && !_backgroundPrefetchTask.IsCompleted)
                        await Task.WhenAny(_backgroundPrefetchTask, Task.Delay(2000));

                    // اگر هنوز هیچ همگام‌سازی انجام نشده، تا سقف ۲۰ ثانیه برای دریافت داده‌ها صبر کن
                    if (HasRealOnlineToken(result) && _offlineFirst != null)
                    {
                        // Only when no sync has ever completed does login block, for up to twenty
                        // seconds, with a status message shown meanwhile.
                        if (!_offlineFirst.LastSyncTime.HasValue && _syncService != null)
                        {
                            StatusMessage = "در حال دریافت اطلاعات کلینیک از سرور…";
                            await Task.WhenAny(_syncService.SyncAsync(),
                                Task.Delay(System.TimeSpan.FromSeconds(20)));
                            StatusMessage = null;
                        }
                    }

                    if (_syncService != null)
                    {
                        // Fire-and-forget; its result and errors are not observed here.
                        _ = Task.Run(() => _syncService.SyncAsync());
                    }
                }
                catch { }
            }, "خطا در ورود");
        }

        private static bool HasRealOnlineToken(LoginResult result)
            => ClinicManager.Core.Security.AuthTokens.IsRealOnlineToken(result.AccessToken);

        /// <summary>
        /// بررسی ورود کاربر
        /// </summary>
        public bool IsLoggedIn => _authService.IsLoggedIn;
    }
}
