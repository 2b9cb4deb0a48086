/*
 * Modal window that either creates a user or edits one that is passed in, with the constructor
 * used deciding the mode. In add mode the username field is hidden and the validated mobile number
 * becomes the username. In edit mode LoadUser fills the form and the password becomes optional.
 * Save_Click checks fields in a fixed order and stops at the first failure with a warning toast
 * and focus on that field. It then calls IUserService to create, or to update and optionally reset
 * the password, sets SavedUser and closes with DialogResult true; on a failed save the error is
 * shown and the dialog stays open.
 */
using ClinicManager.App.Services;
using ClinicManager.App.ViewModels;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Settings
{
    /// <summary>
    /// Interaction logic for UserFormDialog.xaml
    /// </summary>
    public partial class UserFormDialog : Window
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Null means add mode; each mode branch in Save_Click tests this field.
        /// </summary>
        private readonly User? _existingUser;

        /// <summary>
        /// Set only from the service's return value after a save call succeeds; it stays null when
        /// the dialog is cancelled or closed.
        /// </summary>
        public User? SavedUser { get; private set; }

        public UserFormDialog(IUserService userService)
        {
            InitializeComponent();
            _userService = userService;
            _existingUser = null;

            TitleText.Text = "افزودن کاربر جدید";
            // Hidden because in add mode the username is taken from the mobile number.
            UsernamePanel.Visibility = Visibility.Collapsed;
            MobileLabel.Text = "موبایل (نام کاربری) *";
            MobileHelp.Visibility = Visibility.Visible;
        }

        public UserFormDialog(IUserService userService, User user)
        {
            InitializeComponent();
            _userService = userService;
            _existingUser = user;

            TitleText.Text = "ویرایش کاربر";
            LoadUser(user);
        }

        private void LoadUser(User user)
        {
            FirstNameBox.Text = user.FirstName;
            LastNameBox.Text = user.LastName;
            UsernameBox.Text = user.Username;
            UsernameBox.IsReadOnly = true; // Username cannot be changed
            MobileBox.Text = user.Mobile;
            EmailBox.Text = user.Email;
            IsActiveCheckBox.IsChecked = user.IsActive;
            CanLoginCheckBox.IsChecked = user.CanLogin;

            // Select role
            for (int i = 0; i < RoleComboBox.Items.Count; i++)
            {
                // Matches on the item's Tag string against user.Role; if nothing matches, the
                // selection stays at whatever the markup sets.
                if (RoleComboBox.Items[i] is ComboBoxItem item && item.Tag?.ToString() == user.Role)
                {
                    RoleComboBox.SelectedIndex = i;
                    break;
                }
            }

            // Update password label for edit mode
            if (PasswordPanel.Children[0] is TextBlock label)
            {
                // Applied only when the panel's first child is a TextBlock. In edit mode an empty
                // password box keeps the current password.
                label.Text = "رمز عبور جدید (اختیاری)";
            }
        }

        private void RoleComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Validate
            if (string.IsNullOrWhiteSpace(FirstNameBox.Text))
            {
                ToastService.Warning("لطفاً نام را وارد کنید");
                FirstNameBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(LastNameBox.Text))
            {
                ToastService.Warning("لطفاً نام خانوادگی را وارد کنید");
                LastNameBox.Focus();
                return;
            }

            // Trimmed once and reused. In add mode it must be 11 digits starting with 09:
            // "09123456789" passes, while "9123456789" or "0912345678" fail.
            var mobile = (MobileBox.Text ?? "").Trim();
            if (_existingUser == null)
            {
                // در حالت افزودن، نام کاربری همان موبایل است
                if (!Regex.IsMatch(mobile, @"^09\d{9}$"))
                {
                    ToastService.Warning("شماره موبایل معتبر وارد کنید (۱۱ رقم و با ۰۹). همین شماره، نام کاربری ورود است.");
                    MobileBox.Focus();
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(UsernameBox.Text))
            {
                ToastService.Warning("لطفاً نام کاربری را وارد کنید");
                UsernameBox.Focus();
                return;
            }

            // Password validation for new users or when a new password is entered
            if (_existingUser == null || PasswordBox.Password.Length > 0)
            {
                // Runs for every new user, but in edit mode only when something was typed, since
                // an empty box means the password is unchanged.
                var passwordValidation = PasswordValidator.ValidateManagedUserPassword(PasswordBox.Password);
                if (!passwordValidation.IsValid)
                {
                    ToastService.Warning(passwordValidation.GetErrorMessage());
                    PasswordBox.Focus();
                    return;
                }
            }

            try
            {
                // Disabled while the awaits run so repeated clicks cannot start a second save; the
                // finally block restores it.
                SaveButton.IsEnabled = false;
                SaveButton.Content = "در حال ذخیره...";

                // Falls back to "Secretary" when no role is selected or the item has no Tag.
                var role = (RoleComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Secretary";

                if (_existingUser == null)
                {
                    // Create new user
                    var newUser = new User
                    {
                        Username = mobile,
                        FirstName = FirstNameBox.Text.Trim(),
                        LastName = LastNameBox.Text.Trim(),
                        Mobile = mobile,
                        Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                        Role = role,
                        IsActive = IsActiveCheckBox.IsChecked == true,
                        CanLogin = CanLoginCheckBox.IsChecked == true
                    };

                    SavedUser = await _userService.CreateAsync(newUser, PasswordBox.Password);
                }
                else
                {
                    // Update existing user
                    _existingUser.Username = UsernameBox.Text.Trim();
                    _existingUser.FirstName = FirstNameBox.Text.Trim();
                    _existingUser.LastName = LastNameBox.Text.Trim();
                    _existingUser.Mobile = (MobileBox.Text ?? "").Trim();
                    _existingUser.Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();
                    _existingUser.Role = role;
                    _existingUser.IsActive = IsActiveCheckBox.IsChecked == true;
                    _existingUser.CanLogin = CanLoginCheckBox.IsChecked == true;

                    // The passed-in User object is changed before this call, so the caller's
                    // instance holds the new values even if the update throws.
                    SavedUser = await _userService.UpdateAsync(_existingUser);

                    // Update password if provided
                    if (PasswordBox.Password.Length > 0)
                    {
                        // Runs after the profile update, so if the reset fails the profile changes
                        // are already saved and only the error is shown.
                        await _userService.ResetPasswordAsync(_existingUser.Id, PasswordBox.Password);
                    }
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from validation-free save steps lands here; the dialog stays open
                // so the user can correct the input and retry.
                MessageDialog.ShowError($"خطا در ذخیره کاربر: {ex.Message}", "خطا");
            }
            finally
            {
                // Runs on success as well, after Close has already been called.
                SaveButton.IsEnabled = true;
                SaveButton.Content = "💾 ذخیره";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel and the close button behave the same: false result and SavedUser left null.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
