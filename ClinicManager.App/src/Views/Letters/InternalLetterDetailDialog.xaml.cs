/*
 * Shows one internal letter, fetched through the API client once the window has loaded, and lets
 * its recipient answer it. Replying opens the compose dialog aimed back at the sender, and this
 * window closes only when that dialog reports a sent letter.
 */
using System.Windows;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Views.Letters;

public partial class InternalLetterDetailDialog : Window
{
    private readonly IApiClient _apiClient;
    private readonly int _letterId;
    private Core.Models.InternalLetter? _letter;

    public InternalLetterDetailDialog(IApiClient apiClient, int letterId)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _letterId = letterId;
        Loaded += async (_, _) => await LoadLetterAsync();
    }

    private async Task LoadLetterAsync()
    {
        _letter = await _apiClient.GetInternalLetterAsync(_letterId)
            ?? throw new InvalidOperationException("نامه یافت نشد.");

        SubjectText.Text = _letter.Subject;
        FromText.Text = $"فرستنده: {_letter.SenderName}";
        RecipientText.Text = $"گیرنده: {_letter.RecipientName}";
        DateText.Text = _letter.PersianSentAt;
        BodyText.Text = _letter.Body;
        ConfidentialBadge.Visibility = _letter.IsConfidential ? Visibility.Visible : Visibility.Collapsed;

        // Only the letter's recipient is offered a reply, found by comparing the signed-in user's
        // Id with the letter's RecipientUserId.
        var currentUserId = App.Current.GetService<IAuthService>()?.GetCurrentUser()?.Id;
        ReplyButton.Visibility = currentUserId == _letter.RecipientUserId ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks that arrive before loading has set the letter.
        if (_letter == null)
        {
            return;
        }

        // The original sender becomes the preset recipient and the subject gets the reply prefix;
        // the compose dialog clips that subject to its box's maximum length.
        var dialog = new InternalLetterDialog(_apiClient, _letter.SenderUserId, $"پاسخ: {_letter.Subject}")
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
