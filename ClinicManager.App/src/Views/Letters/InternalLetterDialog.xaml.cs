/*
 * Composes and sends an internal letter to a staff member. After load, the recipient list is
 * filled first from the local database for the signed-in user's clinic, then merged with the
 * server's staff list when that call returns entries, so a failed or unauthorized server call
 * still leaves local recipients available. Ticking the confidential box narrows the list to staff
 * who may receive confidential letters, keeping the current choice where possible. A successful
 * send sets DialogResult to true, which callers such as the letter detail window use to close
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Letters;

public partial class InternalLetterDialog : Window
{
    private readonly IApiClient _apiClient;
    private readonly int? _initialRecipientUserId;
    private readonly string? _initialSubject;
    private List<InternalLetterStaffItem> _staff = new();

    public InternalLetterDialog(IApiClient apiClient, int? initialRecipientUserId = null, string? initialSubject = null)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _initialRecipientUserId = initialRecipientUserId;
        _initialSubject = initialSubject;
        if (!string.IsNullOrWhiteSpace(_initialSubject))
        {
            // Assigning Text in code is not limited by MaxLength, so a prefilled subject, such as
            // a reply prefix plus the old subject, is cut to fit here.
            SubjectBox.Text = _initialSubject[..Math.Min(_initialSubject.Length, SubjectBox.MaxLength)];
        }

        Loaded += async (_, _) => await LoadStaffAsync();
    }

    private async Task LoadStaffAsync()
    {
        ErrorText.Text = string.Empty;
        SendButton.IsEnabled = false;
        try
        {
            _staff = await LoadStaffFromLocalAsync();
            ApplyRecipientFilter();
            UpdateSendButtonState();

            try
            {
                var serverStaff = await _apiClient.GetInternalLetterStaffAsync();
                if (serverStaff.Count > 0)
                {
                    // An empty server response is ignored so it cannot replace a usable local
                    // list.
                    _staff = InternalLetterStaffLocalLoader.Merge(_staff, serverStaff);
                    ApplyRecipientFilter();
                    UpdateSendButtonState();
                }
            }
            catch (HttpRequestException ex) when (IsUnauthorized(ex))
            {
                if (_staff.Count > 0)
                {
                    ErrorText.Text = "ارتباط با سرور برقرار نشد. گیرنده از فهرست محلی انتخاب شد.";
                }
                else
                {
                    ErrorText.Text = "نشست ورود منقضی شده است. لطفاً دوباره وارد شوید.";
                }

                UpdateSendButtonState();
            }
            catch (Exception ex) when (IsUnauthorized(ex))
            {
                if (_staff.Count > 0)
                {
                    ErrorText.Text = "ارتباط با سرور برقرار نشد. گیرنده از فهرست محلی انتخاب شد.";
                }
                else
                {
                    ErrorText.Text = "نشست ورود منقضی شده است. لطفاً دوباره وارد شوید.";
                }

                UpdateSendButtonState();
            }

            // The empty-list message appears only when no earlier error text already explains why
            // the list is empty.
            if (_staff.Count == 0 && string.IsNullOrEmpty(ErrorText.Text))
            {
                ErrorText.Text = "فهرست گیرنده خالی است.";
                SendButton.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"خطا در بارگذاری فهرست پرسنل: {ex.Message}";
            UpdateSendButtonState();
        }
    }

    private async Task<List<InternalLetterStaffItem>> LoadStaffFromLocalAsync()
    {
        var currentUser = App.Current.GetService<IAuthService>()?.GetCurrentUser();
        // With no signed-in user or no clinic Id, the result is an empty list rather than an
        // error.
        if (currentUser?.ClinicId is not { } clinicId)
        {
            return new List<InternalLetterStaffItem>();
        }

        var factory = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<Data.ClinicDbContext>>();
        if (factory == null)
        {
            return new List<InternalLetterStaffItem>();
        }

        await using var db = await factory.CreateDbContextAsync();
        return await InternalLetterStaffLocalLoader.LoadAsync(db, clinicId, currentUser.Id);
    }

    /// <summary>
    /// Recognises a 401 from the status code of an HttpRequestException. For exceptions without a
    /// status code it checks the message text instead: "401", "Unauthorized" in any case, or the
    /// phrase that also opens this dialog's expired-session message.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        if (ex is HttpRequestException httpEx && httpEx.StatusCode == HttpStatusCode.Unauthorized)
            return true;

        var message = ex.Message;
        return message.Contains("401", StringComparison.Ordinal)
            || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || message.Contains("نشست ورود", StringComparison.Ordinal);
    }

    private void UpdateSendButtonState()
    {
        SendButton.IsEnabled = _staff.Count > 0 && RecipientBox.SelectedItem is InternalLetterStaffItem;
    }

    private void ApplyRecipientFilter()
    {
        // Keeps the currently selected recipient, falling back to the initial recipient Id on the
        // first fill. If that person is filtered out, for example a preset recipient who cannot
        // receive confidential letters once the box is ticked, the first remaining item is chosen,
        // or none when the list is empty.
        var selectedId = (RecipientBox.SelectedItem as InternalLetterStaffItem)?.Id ?? _initialRecipientUserId;
        var filtered = ConfidentialBox.IsChecked == true
            ? _staff.Where(item => item.CanReceiveConfidential).ToList()
            : _staff;

        RecipientBox.ItemsSource = filtered;
        RecipientBox.SelectedItem = filtered.FirstOrDefault(item => item.Id == selectedId);
        if (RecipientBox.SelectedItem == null)
        {
            RecipientBox.SelectedIndex = filtered.Count > 0 ? 0 : -1;
        }

        UpdateSendButtonState();
    }

    private void ConfidentialBox_Changed(object sender, RoutedEventArgs e) => ApplyRecipientFilter();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (RecipientBox.SelectedItem is not InternalLetterStaffItem recipient
            || string.IsNullOrWhiteSpace(SubjectBox.Text)
            || string.IsNullOrWhiteSpace(BodyBox.Text))
        {
            ErrorText.Text = "گیرنده، موضوع و متن نامه الزامی است.";
            return;
        }

        try
        {
            // The button is disabled during the request so a second click cannot send a duplicate;
            // every failure path turns it back on.
            SendButton.IsEnabled = false;
            await _apiClient.SendInternalLetterAsync(new InternalLetterCreateRequest
            {
                RecipientUserId = recipient.Id,
                Subject = SubjectBox.Text.Trim(),
                Body = BodyBox.Text.Trim(),
                IsConfidential = ConfidentialBox.IsChecked == true
            });
            DialogResult = true;
        }
        catch (HttpRequestException httpEx) when (IsUnauthorized(httpEx))
        {
            // A blank message, or one mentioning 401, gets the standard expired-session text; any
            // other message is shown as the exception gave it.
            ErrorText.Text = string.IsNullOrWhiteSpace(httpEx.Message)
                || httpEx.Message.Contains("401", StringComparison.Ordinal)
                ? "نشست ورود منقضی شده است. لطفاً دوباره وارد شوید."
                : httpEx.Message;
            SendButton.IsEnabled = true;
        }
        catch (Exception ex) when (IsUnauthorized(ex))
        {
            ErrorText.Text = "نشست ورود منقضی شده است. لطفاً دوباره وارد شوید.";
            SendButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"ارسال نامه انجام نشد: {ex.Message}";
            SendButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
