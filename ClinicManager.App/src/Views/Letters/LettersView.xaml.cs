/*
 * Code-behind for the letters page, which has two panes: official letters from ILetterService and
 * internal letters from IApiClient. On load it applies role rules and then fills the stats row and
 * the official list. Search text, filter buttons, letter events from the aggregator and closed
 * dialogs all lead back to LoadLettersAsync, and that method picks one query from the current
 * search and filter state. The internal pane loads lazily on its first visit and again on inbox or
 * sent switches and after a letter is opened. Load failures go to the top error banner or into the
 * internal pane's empty-state area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClinicManager.Api;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Letters
{
    /// <summary>
    /// Letters view - lists all letters with filter and search
    /// </summary>
    public partial class LettersView : Page
    {
        private readonly ILetterService _letterService;
        private readonly IAuthService _authService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Holds the last query result and is replaced wholesale on each load, never merged.
        /// </summary>
        private List<Letter> _allLetters = new();
        /// <summary>
        /// Holds either "All" or the Tag of the clicked filter button. Any other value is parsed as
        /// a LetterStatus name.
        /// </summary>
        private string _currentFilter = "All";
        /// <summary>
        /// Debounce timer. Each keystroke replaces it, so only a pause of 300 ms after the last
        /// keystroke starts a reload.
        /// </summary>
        private System.Timers.Timer? _searchTimer;
        private IDisposable? _eventSubscription;
        /// <summary>
        /// Remembers the role-based visibility of the add button, so SelectTab can restore it when
        /// the user leaves the internal tab. It stays Collapsed if no user is signed in.
        /// </summary>
        private Visibility _canCreateLetter = Visibility.Collapsed;

        // Internal letters
        private bool _internalShowSent;

        /// <summary>
        /// Set only after a successful internal load, so a failed first load is retried on the next
        /// click of the internal tab.
        /// </summary>
        private bool _internalLoaded;

        public LettersView()
        {
            InitializeComponent();

            _letterService = App.Current.GetService<ILetterService>();
            _authService = App.Current.GetService<IAuthService>();
            _eventAggregator = App.Current.GetService<IEventAggregator>();
            _apiClient = App.Current.GetService<IApiClient>();

            // Subscribe to data changes
            _eventSubscription = _eventAggregator?.Subscribe(DataEntityType.Letter, OnDataChanged);

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Releasing the subscription stops the aggregator from calling back into this page
            // after it leaves the visual tree.
            _eventSubscription?.Dispose();
            _searchTimer?.Dispose();
        }

        private async void OnDataChanged(DataChangedEvent dataEvent)
        {
            // Moves the reload onto the UI thread whichever thread raises the event, because both
            // loads touch controls.
            await Dispatcher.InvokeAsync(async () =>
            {
                await LoadLettersAsync();
                await LoadStatsAsync();
            });
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Check permissions based on role
            ConfigureUIForRole();

            // Stats load before the list, so the counters fill while the list shows its loading
            // panel.
            await LoadStatsAsync();
            await LoadLettersAsync();
        }

        private void ConfigureUIForRole()
        {
            var user = _authService.GetCurrentUser();
            // With no user, the add button and tabs keep their XAML defaults.
            if (user == null) return;

            // Hide add button for roles that may not create letters
            if (!RoleAccess.CanCreateLetter(user.Role))
            {
                BtnAdd.Visibility = Visibility.Collapsed;
            }
            else
            {
                BtnAdd.Visibility = Visibility.Visible;
            }
            _canCreateLetter = BtnAdd.Visibility;

            bool internalAllowed = RoleAccess.CanUseInternalLetters(user.Role);
            // Both the internal tab and the whole tab strip are hidden for roles without internal
            // letters, which leaves only the official pane reachable.
            TabInternal.Visibility = internalAllowed ? Visibility.Visible : Visibility.Collapsed;
            LettersTabs.Visibility = internalAllowed ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task LoadStatsAsync()
        {
            try
            {
                var stats = await _letterService.GetLetterStatsAsync();
                TxtTotalLetters.Text = stats.TotalLetters.ToString();
                TxtDraftLetters.Text = stats.DraftLetters.ToString();
                TxtSentLetters.Text = stats.SentLetters.ToString();
            }
            catch (Exception)
            {
                // Stats are not critical, continue silently
            }
        }

        private async Task LoadLettersAsync()
        {
            // Clears any error from an earlier attempt before the new one starts.
            LoadErrorBanner.Visibility = Visibility.Collapsed;
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                LettersList.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Collapsed;

                var searchText = TxtSearch.Text?.Trim();

                // Search overrides the status filter. A single character is ignored, so typing "a"
                // falls through to the filter branch, while "ab" runs a search.
                if (!string.IsNullOrEmpty(searchText) && searchText.Length >= 2)
                {
                    _allLetters = await _letterService.SearchLettersAsync(searchText);
                }
                else if (_currentFilter != "All")
                {
                    // Enum.Parse throws on a Tag that is not a LetterStatus member name, and the
                    // catch below turns that into the banner.
                    var status = Enum.Parse<LetterStatus>(_currentFilter);
                    _allLetters = await _letterService.GetLettersByStatusAsync(status);
                }
                else
                {
                    _allLetters = await _letterService.GetAllLettersAsync();
                }

                // On an empty result the list stays collapsed and its old ItemsSource is left in
                // place, so only the empty state shows.
                if (_allLetters.Count > 0)
                {
                    LettersList.ItemsSource = _allLetters;
                    LettersList.Visibility = Visibility.Visible;
                }
                else
                {
                    EmptyState.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                LoadErrorText.Text = ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "بارگذاری نامه‌ها انجام نشد. لطفاً دوباره تلاش کنید.");
                LoadErrorBanner.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on success and failure alike, so the spinner never stays visible.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping and disposing the old timer cancels a pending reload, which makes the timer
            // a debounce rather than a queue.
            _searchTimer?.Stop();
            _searchTimer?.Dispose();

            _searchTimer = new System.Timers.Timer(300);
            // Elapsed fires on a thread-pool thread, hence the Dispatcher hop before touching the
            // UI.
            _searchTimer.Elapsed += async (s, args) =>
            {
                // System.Timers.Timer repeats by default. Stopping it here makes one reload happen
                // per pause, not one every 300 ms.
                _searchTimer?.Stop();
                await Dispatcher.InvokeAsync(async () => await LoadLettersAsync());
            };
            _searchTimer.Start();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            // A button with no Tag counts as "All".
            _currentFilter = button.Tag?.ToString() ?? "All";
            UpdateFilterButtons(button);
            // Not awaited. Errors are handled inside LoadLettersAsync and shown in its banner.
            _ = LoadLettersAsync();
        }

        private void UpdateFilterButtons(Button activeButton)
        {
            // Reset all buttons
            var buttons = new[] { FilterAll, FilterDraft, FilterSent };
            foreach (var btn in buttons)
            {
                // Only buttons whose template has an element named "border" are restyled. Others
                // keep their look.
                if (btn.Template.FindName("border", btn) is Border border)
                {
                    if (btn == activeButton)
                    {
                        // FindResource throws if a brush key is missing from the resource tree.
                        border.Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
                        if (border.Child is TextBlock tb)
                        {
                            tb.Foreground = (System.Windows.Media.Brush)FindResource("TextOnPrimaryBrush");
                            tb.FontWeight = FontWeights.SemiBold;
                        }
                        // The active button has no outline. Inactive ones get a 1-pixel border in
                        // BorderBrush.
                        border.BorderThickness = new Thickness(0);
                    }
                    else
                    {
                        border.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
                        if (border.Child is TextBlock tb)
                        {
                            tb.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                            tb.FontWeight = FontWeights.Normal;
                        }
                        border.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                        border.BorderThickness = new Thickness(1);
                    }
                }
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LetterEditorDialog(_letterService) { Owner = Window.GetWindow(this) };
            // The list and stats refresh only when the dialog returns true and actually produced a
            // letter.
            if (dialog.ShowDialog() == true && dialog.SavedLetter != null)
            {
                _ = LoadLettersAsync();
                _ = LoadStatsAsync();
                ToastService.Success($"نامه «{dialog.SavedLetter.Title}» با موفقیت ایجاد شد.");
            }
        }

        private void BtnTemplates_Click(object sender, RoutedEventArgs e)
        {
            new LetterTemplateManagerDialog(_letterService) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        // ==================== نامه داخلی ====================

        private void BtnInternalSend_Click(object sender, RoutedEventArgs e)
        {
            // Sending does not reload the internal list, so the sent box shows the new letter
            // after the next load.
            var dialog = new InternalLetterDialog(_apiClient) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ToastService.Success("نامه داخلی با موفقیت ارسال شد.");
            }
        }

        private void TabOfficial_Click(object sender, RoutedEventArgs e)
        {
            SelectTab(internalTab: false);
        }

        private async void TabInternal_Click(object sender, RoutedEventArgs e)
        {
            SelectTab(internalTab: true);
            // بارگذاری فقط در نخستین بازکردن
            if (!_internalLoaded)
            {
                await LoadInternalLettersAsync();
            }
        }

        private void SelectTab(bool internalTab)
        {
            // The tab buttons are marked through their Tag: "selected" on the active one and null
            // on the other.
            TabOfficial.Tag = internalTab ? null : "selected";
            TabInternal.Tag = internalTab ? "selected" : null;

            var officialVisibility = internalTab ? Visibility.Collapsed : Visibility.Visible;
            StatsRow.Visibility = officialVisibility;
            SearchRow.Visibility = officialVisibility;
            OfficialPane.Visibility = officialVisibility;

            // The add button belongs to the official pane only. Coming back restores the
            // role-based value rather than forcing it visible.
            BtnAdd.Visibility = internalTab ? Visibility.Collapsed : _canCreateLetter;
            InternalPane.Visibility = internalTab ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void InternalInbox_Click(object sender, RoutedEventArgs e)
        {
            _internalShowSent = false;
            await LoadInternalLettersAsync();
        }

        private async void InternalSent_Click(object sender, RoutedEventArgs e)
        {
            _internalShowSent = true;
            await LoadInternalLettersAsync();
        }

        private async Task LoadInternalLettersAsync()
        {
            // The inactive button gets its own name as Tag instead of null, and the active one
            // gets "selected".
            BtnInternalInbox.Tag = _internalShowSent ? "inbox" : "selected";
            BtnInternalSentBox.Tag = _internalShowSent ? "selected" : "sent";

            try
            {
                var letters = _internalShowSent
                    ? await _apiClient.GetSentInternalLettersAsync()
                    : await _apiClient.GetInternalLetterInboxAsync();

                InternalList.ItemsSource = letters;

                InternalEmptyTitle.Text = _internalShowSent
                    ? "هنوز نامه‌ای ارسال نکرده‌اید"
                    : "نامه‌ای برای نمایش ندارید";
                InternalEmptyBody.Text = _internalShowSent
                    ? "با «نامه داخلی جدید» مکاتبه داخلی را آغاز کنید."
                    : "با «نامه داخلی جدید» یک پیام برای همکار خود بفرستید.";
                // The list and the empty-state panel are set together, so the empty text is ready
                // whenever the result is empty.
                InternalEmptyState.Visibility = letters.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;

                // شمارنده خوانده‌نشده
                if (!_internalShowSent)
                {
                    // Unread means ReadAt is null. For example, three inbox letters with two null
                    // ReadAt give 2, and the badge shows that count.
                    int unread = letters.Count(l => l.ReadAt == null);
                    InternalUnreadCount.Text = ToPersianDigits(unread);
                    InternalUnreadBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                // The badge is only updated for the inbox, so viewing the sent box leaves the last
                // inbox count in place.
                _internalLoaded = true;
            }
            catch (Exception ex)
            {
                ShowInternalLoadProblem(ex);
            }
        }

        /// <summary>
        /// نمایش مشکل بارگذاری صندوق نامه داخلی.
        /// </summary>
        private void ShowInternalLoadProblem(Exception ex)
        {
            // Only an HttpRequestException supplies a status code and message. Any other exception
            // passes nulls to the diagnosis.
            var statusCode = (ex as System.Net.Http.HttpRequestException)?.StatusCode;
            var inner = (ex as System.Net.Http.HttpRequestException)?.Message;

            // Each local flag defaults to true, so a missing service or a failed lookup is treated
            // as online and licensed.
            bool deviceOnline = true, hasLicense = true, licenseValid = true;
            try
            {
                var sync = App.Current.GetService<ISyncService>();
                if (sync != null) deviceOnline = sync.IsOnline;
                var lic = App.Current.GetService<ILicenseService>();
                if (lic != null)
                {
                    hasLicense = lic.CurrentLicense != null;
                    licenseValid = lic.IsLicenseValid;
                }
            }
            catch { }

            var diagnosis = ClinicManager.Core.Errors.ServerAccessDiagnosis.Explain(
                statusCode, inner,
                new ClinicManager.Core.Errors.ServerAccessDiagnosis.LocalState(deviceOnline, hasLicense, licenseValid));

            // Clearing the list makes the empty-state area the only content, and it now carries
            // the diagnosis instead of the normal empty text.
            InternalList.ItemsSource = null;
            InternalEmptyTitle.Text = diagnosis.Title;
            InternalEmptyBody.Text = diagnosis.Combined;
            InternalEmptyState.Visibility = Visibility.Visible;
            InternalUnreadBadge.Visibility = Visibility.Collapsed;
        }

        private static string ToPersianDigits(int value)
        {
            // Each ASCII digit d is replaced by the character at index d of this table, and other
            // characters are copied as they are. For example, -12 gives "-12" in invariant form,
            // and the sign is kept while 1 and 2 are mapped.
            const string persian = "۰۱۲۳۴۵۶۷۸۹";
            var latin = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var sb = new System.Text.StringBuilder(latin.Length);
            foreach (var c in latin)
                sb.Append(c >= '0' && c <= '9' ? persian[c - '0'] : c);
            return sb.ToString();
        }

        private void InternalLetterCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            if (border.DataContext is not InternalLetter letter) return;
            // Marked handled so the click does not also reach parent elements.
            e.Handled = true;

            try
            {
                var dialog = new InternalLetterDetailDialog(_apiClient, letter.Id)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();

                // صندوق را تازه می‌کنیم تا نشان خوانده‌نشده و پاسخ‌ها به‌روز بمانند
                // (کنترل به صورت ناهمگام برمی‌گردد؛ بارگذاری مجدد بی‌صدا انجام می‌شود)
                _ = LoadInternalLettersAsync();
            }
            catch (Exception ex)
            {
                // Dialog failures go to the banner above the page, not into the internal pane.
                ShowLoadError("بازکردن نامه داخلی ممکن نشد: " + ex.Message);
            }
        }

        /// <summary>
        /// خطای بارگذاری را در بالای صفحه به کاربر نشان می‌دهد
        /// </summary>
        private void ShowLoadError(string message)
        {
            LoadErrorText.Text = message;
            LoadErrorBanner.Visibility = Visibility.Visible;
        }

        private void LetterCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border border && border.DataContext is Letter letter)
                {
                    e.Handled = true;
                    var parentWindow = Window.GetWindow(this);
                    var dialog = new LetterDetailDialog(_letterService, letter.Id);
                    // Owner is set only when the page is hosted in a window. Otherwise the dialog
                    // opens without an owner.
                    if (parentWindow != null)
                        dialog.Owner = parentWindow;
                    dialog.ShowDialog();

                    // Refresh list after closing dialog
                    _ = LoadLettersAsync();
                    _ = LoadStatsAsync();
                }
            }
            catch (Exception ex)
            {
                // Unlike the internal cards, a failure here is shown in a message box rather than
                // in the banner.
                MessageDialog.ShowError($"خطا در باز کردن نامه: {ex.Message}", "خطا");
            }
        }
    }
}
