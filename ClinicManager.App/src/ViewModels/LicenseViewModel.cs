/*
 * Drives a three-step license and first-run setup screen through bindable properties and commands.
 * Step 1 activates a license from a file or a key through ILicenseService. Step 2 sets the initial
 * admin password through IAuthService. Step 3 is reached when setup is done. Every setter raises
 * PropertyChanged so the view stays in sync, and CurrentStep alone decides which step panel is
 * visible. The constructor reads the hardware id at once and loads any saved license in the
 * background, and the two command classes at the end adapt plain and async delegates to ICommand.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.ViewModels
{
    /// <summary>
    /// ViewModel برای صفحه لایسنس
    /// </summary>
    public class LicenseViewModel : INotifyPropertyChanged
    {
        private readonly ILicenseService _licenseService;
        private readonly IAuthService _authService;

        private bool _isLoading;
        private string? _errorMessage;
        private string? _successMessage;
        private string? _licenseFilePath;
        private string? _licenseKey;
        private bool _isActivated;
        private LicenseInfo? _currentLicense;
        private string? _clinicName;
        private string? _licenseType;
        private string? _expiryDate;
        private int _daysRemaining;
        private string? _hardwareId;
        private string? _adminUsername;
        private string? _adminPassword;
        private string? _adminPasswordConfirm;
        private bool _mustChangePassword;
        private DefaultAdminInfo? _defaultAdmin;
        /// <summary>
        /// Starts at 0, which no step panel matches; the visible panel only follows this value once
        /// something assigns CurrentStep, so until then IsStep1Visible keeps its initial true.
        /// </summary>
        private int _currentStep;
        private bool _isStep1Visible = true;
        private bool _isStep2Visible;
        private bool _isStep3Visible;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Setters raise PropertyChanged even when the new value equals the old one; computed
        /// properties such as HasError get their own notification from the setter they depend on.
        /// </summary>
        public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        public string? ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public string? SuccessMessage { get => _successMessage; set { _successMessage = value; OnPropertyChanged(nameof(SuccessMessage)); OnPropertyChanged(nameof(HasSuccess)); } }
        public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
        public string? LicenseFilePath { get => _licenseFilePath; set { _licenseFilePath = value; OnPropertyChanged(nameof(LicenseFilePath)); } }
        /// <summary>
        /// Only this setter tells a command to re-query CanExecute, so the key-activation button
        /// can enable as soon as text is typed.
        /// </summary>
        public string? LicenseKey { get => _licenseKey; set { _licenseKey = value; OnPropertyChanged(nameof(LicenseKey)); (ActivateWithKeyCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); } }
        public bool IsActivated { get => _isActivated; set { _isActivated = value; OnPropertyChanged(nameof(IsActivated)); } }
        public LicenseInfo? CurrentLicense { get => _currentLicense; set { _currentLicense = value; OnPropertyChanged(nameof(CurrentLicense)); OnPropertyChanged(nameof(HasLicense)); } }
        public bool HasLicense => CurrentLicense != null;
        public string? ClinicName { get => _clinicName; set { _clinicName = value; OnPropertyChanged(nameof(ClinicName)); } }
        public string? LicenseType { get => _licenseType; set { _licenseType = value; OnPropertyChanged(nameof(LicenseType)); } }
        public string? ExpiryDate { get => _expiryDate; set { _expiryDate = value; OnPropertyChanged(nameof(ExpiryDate)); } }
        public int DaysRemaining { get => _daysRemaining; set { _daysRemaining = value; OnPropertyChanged(nameof(DaysRemaining)); } }
        public string? HardwareId { get => _hardwareId; set { _hardwareId = value; OnPropertyChanged(nameof(HardwareId)); } }
        public string? AdminUsername { get => _adminUsername; set { _adminUsername = value; OnPropertyChanged(nameof(AdminUsername)); } }
        public string? AdminPassword { get => _adminPassword; set { _adminPassword = value; OnPropertyChanged(nameof(AdminPassword)); } }
        public string? AdminPasswordConfirm { get => _adminPasswordConfirm; set { _adminPasswordConfirm = value; OnPropertyChanged(nameof(AdminPasswordConfirm)); } }
        public bool MustChangePassword { get => _mustChangePassword; set { _mustChangePassword = value; OnPropertyChanged(nameof(MustChangePassword)); } }
        public DefaultAdminInfo? DefaultAdmin { get => _defaultAdmin; set { _defaultAdmin = value; OnPropertyChanged(nameof(DefaultAdmin)); } }
        /// <summary>
        /// Assigning any step re-derives all three visibility flags, so callers never set the
        /// IsStepNVisible properties directly.
        /// </summary>
        public int CurrentStep { get => _currentStep; set { _currentStep = value; OnPropertyChanged(nameof(CurrentStep)); UpdateStepVisibility(); } }
        public bool IsStep1Visible { get => _isStep1Visible; set { _isStep1Visible = value; OnPropertyChanged(nameof(IsStep1Visible)); } }
        public bool IsStep2Visible { get => _isStep2Visible; set { _isStep2Visible = value; OnPropertyChanged(nameof(IsStep2Visible)); } }
        public bool IsStep3Visible { get => _isStep3Visible; set { _isStep3Visible = value; OnPropertyChanged(nameof(IsStep3Visible)); } }

        public ICommand BrowseLicenseFileCommand { get; }
        public ICommand ActivateWithFileCommand { get; }
        public ICommand ActivateWithKeyCommand { get; }
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }
        public ICommand CompleteSetupCommand { get; }
        public ICommand DeactivateCommand { get; }
        public ICommand CopyHardwareIdCommand { get; }

        public LicenseViewModel(ILicenseService licenseService, IAuthService authService)
        {
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));

            BrowseLicenseFileCommand = new RelayCommand(BrowseLicenseFile);
            // Each async command is disabled while IsLoading is true, and AsyncRelayCommand also
            // disables it while its own delegate is still running.
            ActivateWithFileCommand = new AsyncRelayCommand(ActivateWithFileAsync, () => !IsLoading && !string.IsNullOrEmpty(LicenseFilePath));
            ActivateWithKeyCommand = new AsyncRelayCommand(ActivateWithKeyAsync, () => !IsLoading && !string.IsNullOrEmpty(LicenseKey));
            NextStepCommand = new RelayCommand(NextStep, () => CanGoNext());
            PreviousStepCommand = new RelayCommand(PreviousStep, () => CurrentStep > 1);
            CompleteSetupCommand = new AsyncRelayCommand(CompleteSetupAsync, () => !IsLoading && ValidateAdminSetup());
            DeactivateCommand = new AsyncRelayCommand(DeactivateAsync, () => !IsLoading && IsActivated);
            CopyHardwareIdCommand = new RelayCommand(CopyHardwareId);

            HardwareId = _licenseService.GetHardwareId();
            // The task is discarded, so the constructor returns before the saved license is read
            // and the screen first shows the unactivated state.
            _ = LoadExistingLicenseAsync();
        }

        /// <summary>
        /// Asks the service to load a stored license; only when that reports true and a license
        /// object exists are the display fields filled.
        /// </summary>
        private async Task LoadExistingLicenseAsync()
        {
            IsLoading = true;
            try
            {
                if (await _licenseService.LoadSavedLicenseAsync())
                {
                    var license = _licenseService.CurrentLicense;
                    if (license != null)
                    {
                        UpdateLicenseInfo(license);
                        // Activation comes from the service's validity check rather than being
                        // forced true, so an expired stored license is shown but not marked
                        // active.
                        IsActivated = _licenseService.IsLicenseValid;
                    }
                }
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Only clears ErrorMessage; it does not change LicenseFilePath.
        /// </summary>
        private void BrowseLicenseFile()
        {
            ErrorMessage = null;
        }

        private async Task ActivateWithFileAsync()
        {
            // Guards against direct calls; through the command this case is already excluded by
            // CanExecute.
            if (string.IsNullOrEmpty(LicenseFilePath))
            { ErrorMessage = "لطفاً فایل لایسنس را انتخاب کنید"; return; }

            // Both messages are cleared first so a stale success or error from an earlier attempt
            // is not shown beside the new result.
            IsLoading = true; ErrorMessage = null; SuccessMessage = null;

            try
            {
                var result = await _licenseService.ActivateAsync(LicenseFilePath);

                if (result.Success && result.License != null)
                {
                    // لایسنس متعلق به کلینیک دیگری است؟ پیشنهاد تغییر آزادسازی به‌جای اعلام خطای خشک
                    if (ClinicManager.App.Services.ClinicSwitchService.OfferSwitchIfDifferentClinic(
                        result.License.ClinicId, result.License.ClinicName, null, true))
                        return;

                    // Reached only when OfferSwitchIfDifferentClinic returned false; when it
                    // returns true the method exits without touching any license state.
                    UpdateLicenseInfo(result.License);
                    DefaultAdmin = result.DefaultAdmin;
                    IsActivated = true;
                    SuccessMessage = "لایسنس با موفقیت فعال شد";

                    // اگر ادمین پیش‌فرض جدید وجود دارد، به مرحله تنظیم ادمین برو
                    if (result.DefaultAdmin != null)
                    {
                        // A default admin in the result means the admin step is next, prefilled
                        // with that username and its must-change flag; without one the flow goes
                        // straight to step 3.
                        AdminUsername = result.DefaultAdmin.Username;
                        MustChangePassword = result.DefaultAdmin.MustChangePassword;
                        CurrentStep = 2;
                    }
                    else
                    {
                        CurrentStep = 3;
                    }
                }
                else
                {
                    // A service-supplied message wins; the enum is mapped to text only when
                    // Message is null, e.g. Message null with Error FileNotFound gives the
                    // file-not-found text.
                    ErrorMessage = result.Message ?? GetErrorMessage(result.Error);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"خطا در فعال‌سازی: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Same flow as file activation except that there is no clinic-switch check and success
        /// always moves to step 2, whether or not a default admin was returned.
        /// </summary>
        private async Task ActivateWithKeyAsync()
        {
            if (string.IsNullOrEmpty(LicenseKey))
            { ErrorMessage = "لطفاً کلید لایسنس را وارد کنید"; return; }

            IsLoading = true; ErrorMessage = null; SuccessMessage = null;

            try
            {
                var result = await _licenseService.ActivateWithKeyAsync(LicenseKey);

                if (result.Success && result.License != null)
                {
                    UpdateLicenseInfo(result.License);
                    DefaultAdmin = result.DefaultAdmin;
                    IsActivated = true;
                    SuccessMessage = "لایسنس با موفقیت فعال شد";
                    CurrentStep = 2;
                }
                else
                {
                    ErrorMessage = result.Message ?? GetErrorMessage(result.Error);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"خطا در فعال‌سازی: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// On success resets the license display fields and returns to step 1; HardwareId,
        /// DefaultAdmin and the admin form fields are left as they were.
        /// </summary>
        private async Task DeactivateAsync()
        {
            IsLoading = true; ErrorMessage = null;

            try
            {
                var result = await _licenseService.DeactivateAsync();

                if (result)
                {
                    CurrentLicense = null;
                    IsActivated = false;
                    ClinicName = null;
                    LicenseType = null;
                    ExpiryDate = null;
                    DaysRemaining = 0;
                    SuccessMessage = "لایسنس غیرفعال شد";
                    CurrentStep = 1;
                }
                else
                {
                    ErrorMessage = "خطا در غیرفعال‌سازی لایسنس";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"خطا: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Copies the license into the display properties: the type enum becomes a label,
        /// ValidUntil is formatted with the Persian-calendar helper, and DaysRemaining is taken as
        /// is.
        /// </summary>
        private void UpdateLicenseInfo(LicenseInfo license)
        {
            CurrentLicense = license;
            ClinicName = license.ClinicName;
            LicenseType = GetLicenseTypeName(license.Type);
            ExpiryDate = ClinicManager.App.Helpers.PersianCalendarHelper.FormatShortDate(license.ValidUntil);
            DaysRemaining = license.DaysRemaining;
        }

        private void NextStep()
        {
            if (CanGoNext()) CurrentStep++;
        }

        private void PreviousStep()
        {
            if (CurrentStep > 1) CurrentStep--;
        }

        /// <summary>
        /// Step 1 needs an active license and step 2 a valid password pair; step 3 and the initial
        /// 0 fall to false, e.g. CurrentStep 3 with everything valid still cannot go next.
        /// </summary>
        private bool CanGoNext()
        {
            return CurrentStep switch
            {
                1 => IsActivated,
                2 => ValidateAdminSetup(),
                _ => false
            };
        }

        /// <summary>
        /// Rejects an empty or whitespace password, then requires an exact, case-sensitive match
        /// with the confirmation, and only then applies the Admin role rules of PasswordValidator;
        /// the username is not checked here.
        /// </summary>
        private bool ValidateAdminSetup()
        {
            if (string.IsNullOrWhiteSpace(AdminPassword))
                return false;
            if (AdminPassword != AdminPasswordConfirm)
                return false;

            var validation = ClinicManager.Core.Security.PasswordValidator.ValidateForRole(AdminPassword, "Admin");
            return validation.IsValid;
        }

        /// <summary>
        /// Runs the same validation as CanExecute again before any service call, because the
        /// command can be invoked while CanExecute is stale.
        /// </summary>
        private async Task CompleteSetupAsync()
        {
            if (!ValidateAdminSetup())
            { ErrorMessage = "لطفاً اطلاعات مدیر را تکمیل کنید"; return; }

            IsLoading = true; ErrorMessage = null;

            try
            {
                // The username is passed exactly as the form holds it, whether it came from the
                // default admin or was typed.
                var result = await _authService.SetupInitialAdminAsync(AdminUsername!, AdminPassword!);

                if (result.Success)
                {
                    CurrentStep = 3;
                    SuccessMessage = "تنظیمات با موفقیت ذخیره شد";
                }
                else
                {
                    ErrorMessage = result.Message ?? "خطا در ذخیره اطلاعات مدیر";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"خطا: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        private void CopyHardwareId()
        {
            if (!string.IsNullOrEmpty(HardwareId)) { }
        }

        /// <summary>
        /// Exactly one flag is true for steps 1 to 3; any other value, such as 0, hides all three
        /// panels.
        /// </summary>
        private void UpdateStepVisibility()
        {
            IsStep1Visible = CurrentStep == 1;
            IsStep2Visible = CurrentStep == 2;
            IsStep3Visible = CurrentStep == 3;
        }

        /// <summary>
        /// A null error, or any value not listed, falls to the unknown-error text.
        /// </summary>
        private string GetErrorMessage(LicenseActivationError? error)
        {
            return error switch
            {
                LicenseActivationError.InvalidLicenseKey => "کلید لایسنس نامعتبر است",
                LicenseActivationError.LicenseExpired => "لایسنس منقضی شده است",
                LicenseActivationError.LicenseAlreadyUsed => "این لایسنس قبلاً استفاده شده است",
                LicenseActivationError.HardwareMismatch => "سخت‌افزار سیستم مطابقت ندارد",
                LicenseActivationError.NetworkError => "خطا در اتصال به سرور",
                LicenseActivationError.ServerError => "خطا در سرور",
                LicenseActivationError.InvalidFile => "فایل لایسنس نامعتبر است",
                LicenseActivationError.FileNotFound => "فایل لایسنس یافت نشد",
                _ => "خطای ناشناخته"
            };
        }

        /// <summary>
        /// Maps the license type enum to a display label, with a fallback label for values not
        /// listed.
        /// </summary>
        private string GetLicenseTypeName(ClinicManager.Core.Interfaces.LicenseType type)
        {
            return type switch
            {
                ClinicManager.Core.Interfaces.LicenseType.Basic => "پایه",
                ClinicManager.Core.Interfaces.LicenseType.Professional => "حرفه‌ای",
                ClinicManager.Core.Interfaces.LicenseType.Enterprise => "سازمانی",
                ClinicManager.Core.Interfaces.LicenseType.Trial => "آزمایشی",
                _ => "نامشخص"
            };
        }

        /// <summary>
        /// Setters pass the name explicitly; CallerMemberName only fills it when a call omits the
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Implementation of ICommand for MVVM</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;
        public event EventHandler? CanExecuteChanged;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
        /// <summary>
        /// With no predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Async version of RelayCommand</summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        /// <summary>
        /// Set for the whole await of the delegate, so a second Execute during that time returns
        /// immediately and CanExecute reports false.
        /// </summary>
        private bool _isExecuting;

        public event EventHandler? CanExecuteChanged;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// async void is needed to fit ICommand.Execute; the finally block clears the flag even
        /// when the delegate throws.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (_isExecuting) return;
            _isExecuting = true;
            // Raised before awaiting so bound controls disable immediately, then raised again in
            // finally to re-enable them.
            RaiseCanExecuteChanged();
            try { await _execute(); }
            finally { _isExecuting = false; RaiseCanExecuteChanged(); }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
