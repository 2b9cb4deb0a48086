/*
 * Window that shows either the received or the sent internal letters, fetched through IApiClient.
 * _showSent picks the folder. Every change of view calls LoadLettersAsync: the first load, the
 * folder buttons, retry, closing a letter's detail dialog, and a successful compose.
 * LoadLettersAsync marks the window busy, fetches the letters, then fills the list and the
 * folder-specific texts, or shows the error panel instead. SetBusy and ShowLoadError are its
 * helpers for button state and failure display.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using ClinicManager.Api;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Letters;

/// <summary>
/// Inbox/sent hub for internal letters.
/// </summary>
public partial class InternalLettersInboxDialog : Window
{
    private readonly IApiClient _apiClient;
    /// <summary>
    /// When true, the sent folder is shown. Set it before calling LoadLettersAsync, because both
    /// that method and SetBusy read it.
    /// </summary>
    private bool _showSent;

    public InternalLettersInboxDialog(IApiClient apiClient)
    {
        InitializeComponent();
        _apiClient = apiClient;
        // The first fetch waits until the window has loaded, so the named controls exist.
        Loaded += async (_, _) => await LoadLettersAsync();
    }

    private async Task LoadLettersAsync()
    {
        SetBusy(true);
        // Hiding the error panel here stops an earlier failure from staying on screen next to
        // fresh results.
        ErrorPanel.Visibility = Visibility.Collapsed;

        try
        {
            var letters = _showSent
                ? await _apiClient.GetSentInternalLettersAsync()
                : await _apiClient.GetInternalLetterInboxAsync();

            InboxList.ItemsSource = letters;
            InboxTitle.Text = _showSent ? "نامه‌های ارسالی" : "صندوق نامه‌های داخلی";
            InboxSubtitle.Text = _showSent
                ? "پیام‌هایی که برای همکاران ارسال کرده‌اید"
                : "پیام‌های همکاران و گردش داخلی کلینیک";
            InboxCount.Text = $"{letters.Count} نامه";
            // The button for the folder already shown is disabled. SetBusy(false) in the finally
            // block sets these two buttons to the same states again.
            InboxButton.IsEnabled = _showSent;
            SentButton.IsEnabled = !_showSent;
            EmptyTitle.Text = _showSent ? "هنوز نامه‌ای ارسال نکرده‌اید" : "نامه‌ای برای نمایش ندارید";
            EmptyDescription.Text = _showSent
                ? "با «نامه جدید» مکاتبه‌ی داخلی را آغاز کنید."
                : "با «نامه جدید» یک پیام داخلی برای همکار خود ارسال کنید.";
            EmptyState.Visibility = letters.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (HttpRequestException ex)
        {
            // The request exception's own message is shown. Any other exception gets the generic
            // text below instead.
            ShowLoadError(ex.Message);
        }
        catch (Exception)
        {
            ShowLoadError("دریافت نامه‌ها با مشکل روبه‌رو شد. اتصال اینترنت و وضعیت ورود را بررسی کنید.");
        }
        finally
        {
            // Runs on success and on failure, so the busy overlay never stays up after a load.
            SetBusy(false);
        }
    }

    private async void Inbox_Click(object sender, RoutedEventArgs e)
    {
        _showSent = false;
        await LoadLettersAsync();
    }

    private async void Sent_Click(object sender, RoutedEventArgs e)
    {
        _showSent = true;
        await LoadLettersAsync();
    }

    private void InboxList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (InboxList.SelectedItem is not InternalLetter letter)
            return;

        try
        {
            var dlg = new InternalLetterDetailDialog(_apiClient, letter.Id) { Owner = this };
            dlg.ShowDialog();
            // The reload is not awaited, so the list refreshes after the detail dialog closes
            // without blocking this handler. The catch below only covers errors from opening the
            // dialog, because LoadLettersAsync handles its own errors.
            _ = LoadLettersAsync();
        }
        catch (HttpRequestException ex)
        {
            ShowLoadError(ex.Message);
        }
    }

    private async void Compose_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InternalLetterDialog(_apiClient) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // A letter that was sent successfully is shown by switching to the sent folder.
            _showSent = true;
            await LoadLettersAsync();
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await LoadLettersAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetBusy(bool isBusy)
    {
        BusyOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        // While busy, all three buttons are off. When idle, only the button for the other folder
        // and Compose are enabled.
        InboxButton.IsEnabled = !isBusy && _showSent;
        SentButton.IsEnabled = !isBusy && !_showSent;
        ComposeButton.IsEnabled = !isBusy;
    }

    private void ShowLoadError(string message)
    {
        // Clearing the list and hiding the empty state leaves only the error panel visible.
        // Retry_Click reloads whichever folder _showSent still selects.
        InboxList.ItemsSource = null;
        EmptyState.Visibility = Visibility.Collapsed;
        ErrorMessage.Text = string.IsNullOrWhiteSpace(message)
            ? "دریافت نامه‌ها ممکن نشد. لطفاً دوباره تلاش کنید."
            : message;
        ErrorPanel.Visibility = Visibility.Visible;
    }
}
