/*
 * Runs a multi-step license setup window whose logic lives in a LicenseViewModel supplied through
 * the second constructor. The code-behind handles file browsing, the two password boxes, the
 * clipboard copy and closing. Picking a file stores its path on the view model and runs its
 * file-activation command. The admin password is read from whichever box is active, checked
 * against the Admin role rules, copied into both password fields of the view model and passed to
 * the completion command. When the view model reports IsStep3Visible as true, a one-shot
 * 1.5-second timer closes the window with DialogResult true.
 */
using ClinicManager.App.Services;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Security;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using System.Windows;

namespace ClinicManager.App.Views.License;

/// <summary>
/// View فعال‌سازی لایسنس
/// </summary>
public partial class LicenseActivationView : Window
{
    /// <summary>
    /// Casts DataContext on every access, so the handlers that use it rely on the window having
    /// been built with a view model.
    /// </summary>
    private LicenseViewModel ViewModel => (LicenseViewModel)DataContext;
    /// <summary>
    /// True means the plain text box is treated as the active password entry; the toggle flips
    /// between it and the masked box.
    /// </summary>
    private bool _isPasswordVisible = true;
    
    public LicenseActivationView()
    {
        InitializeComponent();

        // امکان کشیدن پنجره
        MouseLeftButtonDown += (s, e) =>
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        };
    }

    public LicenseActivationView(LicenseViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Subscribing here rather than in the parameterless constructor means only a window given
        // a view model reacts to step changes.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LicenseViewModel.IsStep3Visible) && ViewModel.IsStep3Visible)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            timer.Tick += (s, args) =>
            {
                // Stopping in the first tick makes the timer fire once, so the window is not
                // closed twice.
                timer.Stop();
                DialogResult = true;
                Close();
            };
            timer.Start();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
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
            SelectedFileName.Text = $"فایل: {System.IO.Path.GetFileName(openFileDialog.FileName)}";
            
            // ذخیره مسیر فایل
            ViewModel.LicenseFilePath = openFileDialog.FileName;

            if (ViewModel.ActivateWithFileCommand.CanExecute(null))
            {
                ViewModel.ActivateWithFileCommand.Execute(null);
            }
        }
    }

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        
        if (_isPasswordVisible)
        {
            // Each switch copies the current value into the control being shown, so both boxes
            // hold the same text and no typed input is lost.
            PasswordVisible.Text = PasswordHidden.Password;
            PasswordVisible.Visibility = Visibility.Visible;
            PasswordHidden.Visibility = Visibility.Collapsed;
            TogglePasswordBtn.Content = "🙈";
            TogglePasswordBtn.ToolTip = "مخفی کردن رمز";
        }
        else
        {
            PasswordHidden.Password = PasswordVisible.Text;
            PasswordHidden.Visibility = Visibility.Visible;
            PasswordVisible.Visibility = Visibility.Collapsed;
            TogglePasswordBtn.Content = "👁";
            TogglePasswordBtn.ToolTip = "نمایش رمز";
        }
    }
    
    private void PasswordHidden_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseViewModel vm)
        {
            // Only the masked box pushes its value to the view model while typing; the complete
            // handler reads the active box itself.
            vm.AdminPassword = PasswordHidden.Password;
        }
    }

    private void GoBack_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CurrentStep = 1;
    }

    private async void CompleteAndEnter_Click(object sender, RoutedEventArgs e)
    {
        // Reads whichever control is currently active, since the other one may hold an older
        // value.
        string password = _isPasswordVisible ? PasswordVisible.Text : PasswordHidden.Password;

        if (string.IsNullOrWhiteSpace(password))
        {
            ViewModel.ErrorMessage = "لطفاً رمز عبور را وارد کنید";
            return;
        }

        var checkResult = PasswordValidator.ValidateForRole(password, "Admin");
        if (!checkResult.IsValid)
        {
            ViewModel.ErrorMessage = checkResult.GetErrorMessage();
            return;
        }

        ViewModel.AdminPassword = password;
        // The confirmation is filled with the same value because this view takes the password only
        // once.
        ViewModel.AdminPasswordConfirm = password;

        if (ViewModel.CompleteSetupCommand.CanExecute(null))
        {
            ViewModel.CompleteSetupCommand.Execute(null);
        }
        else
        {
            // Reached when the view model's command refuses to run even though the local checks
            // above have passed.
            ViewModel.ErrorMessage = "خطا در ذخیره اطلاعات ورود. لطفاً دوباره تلاش کنید.";
        }
    }

    private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied and no toast is shown when there is no hardware id.
        if (!string.IsNullOrEmpty(ViewModel.HardwareId))
        {
            System.Windows.Clipboard.SetText(ViewModel.HardwareId);
            ToastService.Info("شناسه سخت‌افزار کپی شد");
        }
    }
}
