/*
 * Shows the workshop list and four summary counts, and reloads both when other views publish
 * workshop or workshop-participant change events. On load the page applies role-based visibility
 * to the add button, then fills the counts and the list. The list's source is chosen from the
 * search text, the status filter button last clicked, or neither. Typing is debounced by a 300 ms
 * timer that marshals the reload back to the UI thread. The add button and card clicks open modal
 * dialogs and reload afterwards. Event subscriptions are made once in the constructor and
 * released, with the timer, on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Events;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using Timer = System.Timers.Timer;

namespace ClinicManager.App.Views.Workshops
{
    public partial class WorkshopsView : Page
    {
        private readonly IWorkshopService _workshopService;
        private readonly IAuthService _authService;
        /// <summary>
        /// Nullable: when no aggregator is registered, no subscriptions exist and the page
        /// refreshes only after its own actions.
        /// </summary>
        private readonly IEventAggregator? _eventAggregator;
        private IDisposable? _eventSubscription;
        private IDisposable? _participantEventSubscription;
        /// <summary>
        /// Holds the last fetched list and doubles as the ItemsSource; LoadWorkshopsAsync replaces
        /// it wholesale rather than mutating it.
        /// </summary>
        private List<Workshop> _allWorkshops = new();
        /// <summary>
        /// Set from the Tag of the clicked filter button; "All" means no status filter.
        /// </summary>
        private string _currentFilter = "All";
        /// <summary>
        /// Replaced on every keystroke so that only the newest instance can fire.
        /// </summary>
        private Timer? _searchTimer;

        public WorkshopsView()
        {
            InitializeComponent();

            // Get services but don't throw if null - we'll check in methods
            _workshopService = App.Current.GetService<IWorkshopService>()!;
            _authService = App.Current.GetService<IAuthService>()!;
            // Unlike the two services above, this lookup may yield null, and every use of it is
            // null-conditional.
            _eventAggregator = App.Current.GetService<IEventAggregator>();

            // Subscribe to data changed events from other views
            _eventSubscription = _eventAggregator?.Subscribe(DataEntityType.Workshop, OnDataChanged);
            // Both entity types go to the same handler, so a participant change also refreshes the
            // list and the counts.
            _participantEventSubscription = _eventAggregator?.Subscribe(DataEntityType.WorkshopParticipant, OnDataChanged);

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Disposing the subscriptions stops the aggregator from calling back into a page that has
        /// left the visual tree; the pending search timer is stopped too.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _eventSubscription?.Dispose();
            _participantEventSubscription?.Dispose();
            _searchTimer?.Dispose();
        }

        /// <summary>
        /// The handler does not rely on being on the UI thread; InvokeAsync runs the reload on the
        /// page's dispatcher, which both loaders need because they set control properties.
        /// </summary>
        private async void OnDataChanged(DataChangedEvent dataEvent)
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                await LoadWorkshopsAsync();
                await LoadStatsAsync();
            });
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Configure UI based on user role
            ConfigureUIForRole();
            // Stats load before the list here, the reverse of OnDataChanged; each awaits the
            // previous one.
            await LoadStatsAsync();
            await LoadWorkshopsAsync();
        }

        private void ConfigureUIForRole()
        {
            var currentUser = _authService.GetCurrentUser();
            // With no signed-in user the add button keeps whatever visibility the XAML gives it.
            if (currentUser == null) return;

            // Hide "ایجاد کارگاه جدید" button for users without create access
            if (!RoleAccess.CanCreateWorkshop(currentUser.Role))
            {
                BtnAdd.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Failures are swallowed, so the previously shown counts stay on screen.
        /// </summary>
        private async System.Threading.Tasks.Task LoadStatsAsync()
        {
            try
            {
                var stats = await _workshopService.GetWorkshopStatsAsync();

                TxtTotalWorkshops.Text = stats.TotalWorkshops.ToString();
                TxtActiveWorkshops.Text = stats.ActiveWorkshops.ToString();
                TxtUpcomingWorkshops.Text = stats.UpcomingWorkshops.ToString();
                TxtTotalParticipants.Text = stats.TotalParticipants.ToString();
            }
            catch (Exception)
            {
                // Ignore stats errors
            }
        }

        private async System.Threading.Tasks.Task LoadWorkshopsAsync()
        {
            // Hide error banner before reloading
            LoadErrorBanner.Visibility = Visibility.Collapsed;

            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                WorkshopsList.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Collapsed;

                // A trimmed search of two or more characters takes precedence over the status
                // filter, which takes precedence over the full list. Example: "a" with filter
                // "Completed" loads completed workshops, while "ab" searches regardless of the
                // filter.
                var searchText = TxtSearch.Text?.Trim();

                if (!string.IsNullOrEmpty(searchText) && searchText.Length >= 2)
                {
                    _allWorkshops = await _workshopService.SearchWorkshopsAsync(searchText);
                }
                else if (_currentFilter != "All")
                {
                    // Example: Tag "Ongoing" maps to WorkshopStatus.Ongoing; any tag other than
                    // the three listed maps to Draft.
                    var status = _currentFilter switch
                    {
                        "Published" => WorkshopStatus.Published,
                        "Ongoing" => WorkshopStatus.Ongoing,
                        "Completed" => WorkshopStatus.Completed,
                        _ => WorkshopStatus.Draft
                    };

                    _allWorkshops = await _workshopService.GetWorkshopsByStatusAsync(status);
                }
                else
                {
                    _allWorkshops = await _workshopService.GetAllWorkshopsAsync();
                }

                // On success exactly one of the list or the empty state becomes visible; on an
                // exception both stay collapsed and the banner shows instead.
                if (_allWorkshops.Count > 0)
                {
                    WorkshopsList.ItemsSource = _allWorkshops;
                    WorkshopsList.Visibility = Visibility.Visible;
                }
                else
                {
                    EmptyState.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                LoadErrorText.Text = $"خطا در بارگذاری کارگاه‌ها: {ex.Message}";
                LoadErrorBanner.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on success and failure alike, so the loading panel is hidden either way.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each keystroke disposes the previous timer and starts a new 300 ms one, so loading waits
        /// for a 300 ms pause. Example: three letters typed 100 ms apart trigger one load, 300 ms
        /// after the third.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce search
            _searchTimer?.Stop();
            _searchTimer?.Dispose();

            _searchTimer = new Timer(300);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the reload is
            // dispatched; stopping first prevents repeats, because AutoReset defaults to true.
            _searchTimer.Elapsed += async (s, args) =>
            {
                _searchTimer?.Stop();

                await Dispatcher.InvokeAsync(async () =>
                {
                    await LoadWorkshopsAsync();
                });
            };
            _searchTimer.Start();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // A button without a Tag resets the filter to "All".
                _currentFilter = button.Tag?.ToString() ?? "All";
                UpdateFilterButtons(button);
                // Not awaited; LoadWorkshopsAsync reports its own failures through the error
                // banner.
                _ = LoadWorkshopsAsync();
            }
        }

        private void UpdateFilterButtons(Button activeButton)
        {
            // All four buttons are restyled on every click. A button whose template has no element
            // named "border" is skipped, and the text is restyled only when the border's child is
            // a TextBlock.
            var buttons = new[] { FilterAll, FilterScheduled, FilterInProgress, FilterCompleted };

            foreach (var button in buttons)
            {
                // Find the Border element by name in the ControlTemplate
                var border = button.Template.FindName("border", button) as Border;
                
                if (border != null)
                {
                    if (button == activeButton)
                    {
                        border.Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
                        
                        // Find the TextBlock (Child) and update its Foreground
                        if (border.Child is TextBlock textBlock)
                        {
                            textBlock.Foreground = (System.Windows.Media.Brush)FindResource("TextOnPrimaryBrush");
                            textBlock.FontWeight = FontWeights.SemiBold;
                        }
                        
                        // The active button loses its outline, while inactive buttons get a 1-unit
                        // BorderBrush outline.
                        border.BorderThickness = new Thickness(0);
                    }
                    else
                    {
                        border.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
                        
                        // Find the TextBlock (Child) and update its Foreground
                        if (border.Child is TextBlock textBlock)
                        {
                            textBlock.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                            textBlock.FontWeight = FontWeights.Normal;
                        }
                        
                        border.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                        border.BorderThickness = new Thickness(1);
                    }
                }
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Double-check user role before opening dialog
            var currentUser = _authService.GetCurrentUser();
            // A missing user is refused here, whereas ConfigureUIForRole leaves the button visible
            // in that case.
            if (currentUser == null || !RoleAccess.CanCreateWorkshop(currentUser.Role))
            {
                ToastService.Warning("شما دسترسی به ایجاد کارگاه جدید ندارید.");
                return;
            }

            if (_workshopService == null)
            {
                MessageDialog.ShowError("سرویس کارگاه در دسترس نیست. لطفاً برنامه را مجدداً اجرا کنید.", "خطا");
                return;
            }

            try
            {
                var parentWindow = Window.GetWindow(this);
                var dialog = new WorkshopFormDialog(_workshopService);
                if (parentWindow != null)
                {
                    dialog.Owner = parentWindow;
                }
                
                // ShowDialog blocks until the dialog closes; the reload and toast happen only when
                // it returns true and a saved workshop is set.
                var result = dialog.ShowDialog();

                if (result == true && dialog.SavedWorkshop != null)
                {
                    // Neither load is awaited, so the toast appears while they are still running.
                    LoadWorkshopsAsync();
                    LoadStatsAsync();
                    ToastService.Success($"کارگاه «{dialog.SavedWorkshop.Title}» با موفقیت ایجاد شد.");
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا در باز کردن فرم کارگاه: {ex.Message}", "خطا");
            }
        }

        private void WorkshopCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Get the clicked workshop
                if (sender is Border border && border.DataContext is Workshop workshop)
                {
                    // Mark event as handled to prevent bubbling to ItemsControl
                    e.Handled = true;
                    
                    // Open detail dialog
                    var parentWindow = Window.GetWindow(this);
                    // The dialog receives only the Id and loads the workshop itself through the
                    // service.
                    var dialog = new WorkshopDetailDialog(_workshopService, workshop.Id);
                    if (parentWindow != null)
                    {
                        dialog.Owner = parentWindow;
                    }
                    // The dialog result is not checked, so the list and counts reload after every
                    // close.
                    dialog.ShowDialog();

                    // Refresh the list after closing detail
                    LoadWorkshopsAsync();
                    LoadStatsAsync();
                }
            }
            catch (Exception ex)
            {
                // This catches errors from creating or showing the dialog; the unawaited loads
                // handle their own errors.
                MessageDialog.ShowError($"خطا در باز کردن کارگاه: {ex.Message}", "خطا");
            }
        }
    }
}
