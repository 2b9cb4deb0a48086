/*
 * A modal dialog that will not close until a user flagged with MustChangePassword has set a new
 * password. Save validates the three password boxes with PasswordChangePolicy, then calls
 * ChangePasswordAsync. On success it clears the flag and sets DialogResult to true. Until then,
 * OnClosing cancels every other close.
 */
using System;
using System.Windows;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;

namespace ClinicManager.App.Views.Shared;

public partial class ForcedPasswordChangeDialog : Window
{
    private readonly IUserService _userService;
    private readonly User _user;

    public ForcedPasswordChangeDialog(User user, IUserService userService)
    {
        InitializeComponent();
        _user = user;
        _userService = userService;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var current = CurrentPasswordBox.Password ?? "";
        var newPass = NewPasswordBox.Password ?? "";
        var confirm = ConfirmPasswordBox.Password ?? "";
        // A non-null return is the message to show, and no service call is made.
        var validationError = PasswordChangePolicy.ValidateSelfService(current, newPass, confirm);
        if (validationError != null)
        {
            ShowError(validationError);
            return;
        }

        try
        {
            var success = await _userService.ChangePasswordAsync(_user.Id, current, newPass);
            // A false result is reported as a wrong current password.
            if (!success)
            {
                ShowError("رمز عبور فعلی اشتباه است");
                return;
            }

            // Cleared before Close so that OnClosing lets the window close.
            _user.MustChangePassword = false;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancels title-bar and other closes while the flag is still set, including closes with
        // DialogResult false.
        if (DialogResult != true && _user.MustChangePassword)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
