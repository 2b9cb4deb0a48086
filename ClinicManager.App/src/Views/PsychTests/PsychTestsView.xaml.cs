/*
 * Code-behind for the psychological tests screen. It has four tabs (catalog, sending, history,
 * statistics), and each tab fills its lists from the psych test service the first time it is
 * shown, tracked by a per-tab flag. The catalog tab filters an in-memory test list by search text
 * and one category chip. The sending tab filters a cached client list, and selecting a client
 * fetches that client's prior tests, dropping replies for a client no longer selected. The history
 * tab finds a row's client in the same cached list to open the full record, and the statistics tab
 * redraws a bar chart whenever the period changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Clients;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Services;

namespace ClinicManager.App.Views.PsychTests
{
    /// <summary>
    /// صفحهٔ آزمون‌های روان‌شناسی با چهار زبانه: کتابخانه، ارسال، تاریخچه و آمار؛
    /// همه از <see cref="IPsychTestService"/> خوانده می‌شوند.
    /// </summary>
    public partial class PsychTestsView : UserControl
    {
        private readonly IPsychTestService _psychTests;

        /// <summary>فهرست مراجعان.</summary>
        private readonly IClientService _clients;

        /// <summary>مراجعی که روی کارتش ایستاده‌ایم.</summary>
        private Client? _selectedClient;

        /// <summary>
        /// Resolves both services from the application container and chains to the other
        /// constructor, so InitializeComponent has already run before the role checks below touch
        /// the named buttons.
        /// </summary>
        public PsychTestsView()
            : this(
                  App.Current.GetService<IPsychTestService>(),
                  App.Current.GetService<IClientService>())
        {
            // When there is no current user, the role becomes an empty string, and that string
            // goes through the same RoleAccess checks.
            var role = App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? "";
            RecordInClinicButton.Visibility = RoleAccess.CanCorrectBookingMoney(role) ? Visibility.Visible : Visibility.Collapsed;
            RecentBillingButton.Visibility = RoleAccess.CanCorrectBookingMoney(role) ? Visibility.Visible : Visibility.Collapsed;
            TestPricesButton.Visibility = RoleAccess.IsManagerRole(role) ? Visibility.Visible : Visibility.Collapsed;
            // نوار صورتحساب تنها وقتی که یک دکمه‌اش برای نقش باز است
            BillingBar.Visibility = RecordInClinicButton.Visibility == Visibility.Visible
                                    || RecentBillingButton.Visibility == Visibility.Visible
                                    || TestPricesButton.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>ثبتِ آزمونِ انجام‌شده در کلینیک.</summary>
        private void OnRecordInClinic(object sender, RoutedEventArgs e)
        {
            // Passes the selected client's id, or null when no client is selected.
            var dialog = new RecordInClinicTestDialog(App.Current.GetService<PsychTestBillingService>(), _selectedClient?.Id) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The boolean is the only difference between this dialog and the test-prices one: false
        /// here, true in OnTestPrices.
        /// </summary>
        private void OnRecentBilling(object sender, RoutedEventArgs e) =>
            new TestBillingDialog(App.Current.GetService<PsychTestBillingService>(), false) { Owner = Window.GetWindow(this) }.ShowDialog();

        private void OnTestPrices(object sender, RoutedEventArgs e) =>
            new TestBillingDialog(App.Current.GetService<PsychTestBillingService>(), true) { Owner = Window.GetWindow(this) }.ShowDialog();

        /// <summary>
        /// _catalog holds every fetched item, and _catalogVisible is the filtered subset bound to
        /// the list, rebuilt from scratch by ApplyCatalogFilter.
        /// </summary>
        private IReadOnlyList<PsychTestCatalogItem> _catalog = Array.Empty<PsychTestCatalogItem>();
        private readonly ObservableCollection<CategoryChip> _catalogChips = new ObservableCollection<CategoryChip>();
        private readonly ObservableCollection<PsychTestCatalogItem> _catalogVisible = new ObservableCollection<PsychTestCatalogItem>();
        /// <summary>
        /// _allClients is the full client cache. Both the sending tab's filter and the history
        /// tab's record lookup read it, and _clientsVisible is its bound, capped subset.
        /// </summary>
        private List<Client> _allClients = new List<Client>();
        private readonly ObservableCollection<Client> _clientsVisible = new ObservableCollection<Client>();

        // نیاز عمدتاً تازه و دستی است ⇒ هر گشودن اول یک بار خوانده شود کافی است
        private readonly bool[] _tabLoaded = new bool[4];

        public PsychTestsView(IPsychTestService psychTests, IClientService clients)
        {
            _psychTests = psychTests;
            _clients = clients;
            InitializeComponent();

            CatalogChips.ItemsSource = _catalogChips;
            CatalogList.ItemsSource = _catalogVisible;
            ClientList.ItemsSource = _clientsVisible;
            ShowPriorNotice("برای دیدن آزمون\u200Cهای پیشین، از فهرست سمت راست یک مراجع انتخاب کنید.");

            // Only the catalog tab loads on first display; the other tabs wait until OnTabChanged
            // selects them.
            Loaded += async (_, _) => await EnsureTabLoadedAsync(0);
        }

        private async void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selections in lists inside the tabs
            // also arrive here; only events raised by the TabControl itself are handled.
            if (!IsLoaded || e.Source is not TabControl) return;  // رویدادهای فرزند خودِ لانه نیستند
            await EnsureTabLoadedAsync(Tabs.SelectedIndex);
        }

        private async Task EnsureTabLoadedAsync(int index)
        {
            // Indexes outside the four tabs, and tabs already marked, return at once.
            if (index < 0 || index >= _tabLoaded.Length || _tabLoaded[index]) return;
            // The flag is set before awaiting, so a second call during the load does not start a
            // duplicate load. An example is OnSendFromCatalog calling this while the tab change
            // event also fires.
            _tabLoaded[index] = true;
            switch (index)
            {
                case 0: await LoadCatalogAsync(); break;
                case 1: await LoadClientsAsync(); break;
                case 2: await LoadHistoryAsync(); break;
                case 3: await LoadStatisticsAsync(); break;
            }
        }

        /// <summary>
        /// A null or whitespace message hides the bar; otherwise isError chooses between the error
        /// and warning brushes.
        /// </summary>
        private void ShowStatus(string? message, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                StatusBar.Visibility = Visibility.Collapsed;
                return;
            }
            StatusBar.Visibility = Visibility.Visible;
            StatusBar.Background = isError ? ThemeBrush.Get("ErrorLightBrush", 0xFDECEC) : ThemeBrush.Get("WarningLightBrush", 0xFFF6E5);
            StatusBarText.Text = message;
        }

        
        private async Task LoadCatalogAsync()
        {
            PsychTestCatalogFetchResult result = await _psychTests.GetCatalogAsync();
            if (!result.IsOk)
            {
                // On failure the catalog is emptied and the filter rerun, which clears the visible
                // list and blanks the count text because the catalog has no items.
                _catalog = Array.Empty<PsychTestCatalogItem>();
                ApplyCatalogFilter();
                ShowStatus(result.ErrorMessage!, isError: true);
                return;
            }
            ShowStatus(null, false);
            _catalog = result.Items;
            _catalogChips.Clear();
            // The All chip has a null Value and has to stay at index 0, because
            // OnCatalogChipToggled selects _catalogChips[0] to return to the full list.
            _catalogChips.Add(new CategoryChip { Label = "همه", Value = null, IsSelected = true });
            // Counts how many tests fall under each category. A test with several display
            // categories adds one to each of them.
            var categories = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (PsychTestCatalogItem item in _catalog)
            {
                foreach (string category in item.DisplayCategories)
                    categories[category] = categories.TryGetValue(category, out int n) ? n + 1 : 1;
            }
            // Chips are ordered by test count descending, then by name. For example, counts C=5,
            // A=3, B=3 give the order C, A, B after All.
            foreach (KeyValuePair<string, int> c in categories.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal))
                _catalogChips.Add(new CategoryChip { Label = c.Key, Value = c.Key });
            ApplyCatalogFilter();
        }
        private void ApplyCatalogFilter()
        {
            string? term = CatalogSearch.Text;
            // Only a selected chip with a non-null Value acts as a filter, so while All is
            // selected every search match is shown.
            string? selected = _catalogChips.FirstOrDefault(c => c.IsSelected && c.Value is not null)?.Value;
            _catalogVisible.Clear();
            foreach (PsychTestCatalogItem item in _catalog)
            {
                // The search test comes first, so a category chip narrows only the tests that
                // already match the text.
                if (!item.Matches(term)) continue;
                // گروهِ کلینیک یک آزمون را خانواده‌های متفاوت می‌توانند بشکافند
                // ⇒ چیپِ انتخاب‌شده هر کجا طبقه‌بندی شده، همان آزمون را می‌رساند
                if (selected is null || item.DisplayCategories.Contains(selected, StringComparer.Ordinal))
                    _catalogVisible.Add(item);
            }
            // For example, 12 shown out of 80 yields both counts in Persian digits; an empty
            // catalog shows no count text.
            CatalogCount.Text = _catalog.Count > 0
                ? $"{JalaliDate.ToPersianDigits(_catalogVisible.Count.ToString())} " +
                  $"از {JalaliDate.ToPersianDigits(_catalog.Count.ToString())} آزمون"
                : string.Empty;
        }
        private void OnCatalogSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder follows the text even before load; filtering waits until the control
            // is loaded.
            CatalogSearchPlaceholder.Visibility = string.IsNullOrEmpty(CatalogSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (!IsLoaded) return;
            ApplyCatalogFilter();
        }
        private void OnCatalogChipToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton { DataContext: CategoryChip chip }) return;
            // IsSelected is read as the state after the click, so its negation is the state before
            // it: true when the user clicked an already selected chip.
            bool wasOn = !chip.IsSelected;
            // Clicking the selected chip, or the All chip, falls back to All; any other click
            // selects only that chip. Exactly one chip is left on after each click.
            foreach (CategoryChip other in _catalogChips) other.IsSelected = false;   // یک زدن، یک انتخاب
            if (wasOn || chip.Value is null)
                _catalogChips[0].IsSelected = true;                  // دکمهٔ چیپِ انتخاب‌شده = «همه کتابخانه»
            else
                chip.IsSelected = true;
            ApplyCatalogFilter();
        }
        private async void OnSendFromCatalog(object sender, RoutedEventArgs e)
        {
            // Setting SelectedIndex also raises OnTabChanged; the loaded flag makes the explicit
            // call below harmless, so the clients load only once.
            Tabs.SelectedIndex = 1;            // ارسال
            await EnsureTabLoadedAsync(1);
            ToastService.Info("مراجع را انتخاب کنید، سپس «ارسال آزمون تازه» را بزنید.");
        }

        
        private async Task LoadClientsAsync()
        {
            try
            {
                // Every client is read, and searching filters within those.
                List<Client> clients = await _clients.GetAllAsync(0, int.MaxValue);
                // ToList copies the returned list, so the cache does not share the service's list
                // instance.
                _allClients = clients.ToList();
            }
            catch (Exception)
            {
                // On failure the cache is emptied and the status bar reports it; returning here
                // leaves the visible list untouched.
                _allClients = new List<Client>();
                ShowStatus("خواندن فهرست مراجعین ممکن نشد.", isError: true);
                return;
            }
            ApplyClientFilter();
        }
        private void ApplyClientFilter()
        {
            // A null or all-space search term counts as empty, and an empty term lets every client
            // through.
            string? term = ClientSearch.Text?.Trim();
            _clientsVisible.Clear();
            foreach (Client client in _allClients)
            {
                if (!string.IsNullOrEmpty(term) && !ClientMatches(client, term)) continue;
                _clientsVisible.Add(client);
                // Filtering stops at 200 entries, so a short or empty term shows only the first
                // 200 in the order the service returned them.
                if (_clientsVisible.Count >= 200) break;
            }
        }
        private static bool ClientMatches(Client client, string term)
        {
            // A client matches when the name, file number or phone contains the term, ignoring
            // case; null or empty fields never match.
            return Contains(client.FullName) || Contains(client.FileNumber) || Contains(client.Phone);
            bool Contains(string? value) => !string.IsNullOrEmpty(value)
                && value.Contains(term, StringComparison.OrdinalIgnoreCase);
        }
        private void OnClientSearchChanged(object sender, TextChangedEventArgs e)
        {
            ClientSearchPlaceholder.Visibility = string.IsNullOrEmpty(ClientSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (!IsLoaded) return;
            ApplyClientFilter();
        }
        private async void OnClientSelected(object sender, SelectionChangedEventArgs e)
        {
            // A null selection resets the card to its prompt, including one caused when the filter
            // clears the list under the selected client.
            _selectedClient = ClientList.SelectedItem as Client;
            OpenAssignButton.IsEnabled = _selectedClient is not null;
            if (_selectedClient is null)
            {
                SendClientName.Text = "مراجعی انتخاب نشده است";
                PriorTests.ItemsSource = null;
                ShowPriorNotice("برای دیدن آزمون\u200Cهای پیشین، از فهرست سمت راست یک مراجع انتخاب کنید.");
                return;
            }
            SendClientName.Text = _selectedClient.SalutationName;
            await LoadPriorTestsAsync(_selectedClient);
        }

        
        private async Task LoadPriorTestsAsync(Client client)
        {
            // Shows a loading notice until the fetch ends in one of the branches below.
            ShowPriorNotice("در حال خواندن آزمون\u200Cهای پیشین…");
            try
            {
                PsychTestFetchResult result = await _psychTests.GetForClientAsync(client);
                // If another client was selected while the fetch was awaited, this reply is
                // dropped so it cannot overwrite the newer client's list.
                if (!ReferenceEquals(_selectedClient, client)) return;   // واکشیِ کهنه
                // On failure the message goes through Sentence, which turns "timeout" into
                // "timeout." and leaves text ending in a period or Persian semicolon as is, only
                // trimmed. The retry hint is then appended.
                if (!result.IsOk)
                {
                    PriorTests.ItemsSource = null;
                    // وضعیتِ ندانسته هرگز نمی‌شود «هیچ آزمونی ندارد» ــ وگرنه آزمونِ همین‌جا تازه ساخته شده هم نامرئی می‌ماند
                    ShowPriorNotice(Sentence(result.ErrorMessage ?? "خواندن آزمون\u200Cهای این مراجع ممکن نشد.")
                        + " این مشکل جلوی فرستادن آزمون نیست؛ «ارسال آزمون تازه» را بزنید.", failed: true);
                    return;
                }
                PriorTests.ItemsSource = result.Tests;
                // An empty result shows the no-tests notice; otherwise the notice is hidden and
                // only the list is visible.
                if (result.Tests.Count == 0) ShowPriorNotice("برای این مراجع هنوز آزمونی ثبت نشده است.");
                else PriorTestsNotice.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                // Exceptions get the same stale-client check as results, so an old failure cannot
                // replace a newer client's list.
                if (!ReferenceEquals(_selectedClient, client)) return;
                PriorTests.ItemsSource = null;
                ShowPriorNotice("خواندن آزمون\u200Cهای این مراجع ممکن نشد. " +
                                "این مشکل جلوی فرستادن آزمون نیست؛ «ارسال آزمون تازه» را بزنید.", failed: true);
            }
            finally
            {
                // Sets the button from whoever is selected now, not from the client this call
                // loaded.
                OpenAssignButton.IsEnabled = _selectedClient is not null;
            }
        }

        /// <summary>توضیحِ خواندن را تمام جمله می‌کند تا با بقیهٔ خبرِ این کارت پشتِ هم بخواند.</summary>
        private static string Sentence(string text) =>
            text.TrimEnd().EndsWith('.') || text.TrimEnd().EndsWith('؛') ? text.TrimEnd() : text.TrimEnd() + ".";

        /// <summary>
        /// The default look uses secondary brushes. When failed is true, the text and background
        /// switch to warning brushes and the retry button appears.
        /// </summary>
        private void ShowPriorNotice(string text, bool failed = false)
        {
            PriorTestsEmpty.Text = text;
            // SetResourceReference ties the brushes to resource keys rather than fixed values, so
            // they follow later resource changes.
            PriorTestsEmpty.SetResourceReference(TextBlock.ForegroundProperty,
                failed ? "WarningTextBrush" : "TextSecondaryBrush");
            PriorTestsNotice.SetResourceReference(Border.BackgroundProperty,
                failed ? "WarningLightBrush" : "SurfaceBrush");
            PriorRetryButton.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            PriorTestsNotice.Visibility = Visibility.Visible;
        }

        private async void OnRetryPriorTests(object sender, RoutedEventArgs e)
        {
            // Retry reloads for the current selection and does nothing if no client is selected.
            if (_selectedClient is not null) await LoadPriorTestsAsync(_selectedClient);
        }
        private async void OnOpenAssignDialog(object sender, RoutedEventArgs e)
        {
            if (_selectedClient is null) return;
            var dialog = new PsychTestAssignDialog(_selectedClient, _psychTests) { Owner = Window.GetWindow(this) };
            // Prior tests are reloaded only when the dialog closes with a true result.
            if (dialog.ShowDialog() == true)
                await LoadPriorTestsAsync(_selectedClient);  // آزمون تازه فورأ در نمایش بیاید
        }

        
        private async void OnPrintPriorResult(object sender, RoutedEventArgs e)
        {
            // The print button carries its record in Tag; other senders, or no selected client,
            // end the handler.
            if (sender is not Button { Tag: PsychTestRecord test }) return;
            if (_selectedClient is null) return;
            await PsychTestResultReport.ShowAsync(_selectedClient, test);
        }

        
        private async Task LoadHistoryAsync()
        {
            HistoryEmpty.Text = "در حال خواندن…";
            // Reads the latest 100 history rows; the subtitle reports how many came back against
            // the service's total.
            PsychTestHistoryFetchResult result = await _psychTests.GetHistoryAsync(100, null);
            if (!result.IsOk)
            {
                HistoryList.ItemsSource = null;
                HistoryEmpty.Text = result.ErrorMessage ?? "خواندن تاریخچه ممکن نشد.";
                HistorySubtitle.Text = string.Empty;
                return;
            }
            HistoryList.ItemsSource = result.Items;
            // An empty result puts the no-records message in the empty text; otherwise the text is
            // blanked so only the list shows.
            HistoryEmpty.Text = result.Items.Count == 0 ? "هنوز آزمونی در این کلینیک ثبت نشده است." : string.Empty;
            HistorySubtitle.Text = $"{JalaliDate.ToPersianDigits(result.Items.Count.ToString())} رکورد آخر " +
                                   $"از مجموع {JalaliDate.ToPersianDigits(result.Total.ToString())}";
        }

        private async void OnViewFullRecord(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PsychTestHistoryRow row }) return;

            // The cached client list is searched first. The loader below runs only when no cached
            // client has that id, and it returns the cache unchanged if the cache is non-empty.
            Client? client = _allClients.FirstOrDefault(c => c.Id == row.ClientId);
            client ??= (await SafeLoadClientsAsync()).FirstOrDefault(c => c.Id == row.ClientId);
            // Reaching here means neither the cache nor a fresh load had the client, which
            // includes a failed load.
            if (client is null)
            {
                ToastService.Info("پرونده این مراجع روی این دستگاه پیدا نشد.");
                return;
            }
            new PsychTestRecordDialog(client, row.Id, _psychTests) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        private async Task<List<Client>> SafeLoadClientsAsync()
        {
            // A non-empty cache is returned without fetching, so a client missing from it stays
            // missing until the cache is empty.
            if (_allClients.Count > 0) return _allClients;
            try
            {
                List<Client> clients = await _clients.GetAllAsync(0, int.MaxValue);
                _allClients = clients.ToList();
            }
            catch (Exception)
            {
                // A failed fetch yields an empty list instead of an exception, which the caller
                // turns into the not-found message.
                _allClients = new List<Client>();   // خواندن خراب نشود
            }
            return _allClients;
        }

        /// <summary>دورهٔ انتخاب‌شدهٔ آمار.</summary>
        private string SelectedPeriod => PeriodWeek.IsChecked == true ? "week" : PeriodYear.IsChecked == true ? "year" : "month";

        private async void OnPeriodChanged(object sender, RoutedEventArgs e)
        {
            // After load, every period change reloads statistics, regardless of the once-per-tab
            // flag.
            if (!IsLoaded) return;
            await LoadStatisticsAsync();
        }

        
        private async Task LoadStatisticsAsync()
        {
            PsychTestStatisticsFetchResult result = await _psychTests.GetStatisticsAsync(SelectedPeriod);
            // A failed call or a missing payload clears the chart and per-test list and puts a
            // dash in each of the three totals.
            if (!result.IsOk || result.Data is null)
            {
                ChartArea.Children.Clear();
                ByTestList.ItemsSource = null;
                StatAssigned.Text = StatCompleted.Text = StatRate.Text = "—";
                ChartEmpty.Text = result.ErrorMessage ?? "خواندن آمار ممکن نشد.";
                return;
            }
            PsychTestStatistics data = result.Data;

            StatAssigned.Text = JalaliDate.ToPersianDigits(data.TotalAssigned.ToString());
            StatCompleted.Text = JalaliDate.ToPersianDigits(data.TotalCompleted.ToString());
            StatRate.Text = data.CompletionRateDisplay;
            ByTestList.ItemsSource = data.ByTest;
            // With nothing assigned in the period, the empty message appears above whatever
            // DrawChart builds.
            ChartEmpty.Text = data.TotalAssigned == 0 ? "در این بازه آزمونی ارسال نشده است." : string.Empty;
            DrawChart(data);
        }

        /// <summary>نمودار میله‌ای ساده؛ دو روند با دو ضربِ شفافیت از یک رنگ.</summary>
        private void DrawChart(PsychTestStatistics data)
        {
            // Clears both children and column definitions so a redraw for a new period replaces
            // the old bars rather than appending to them.
            ChartArea.Children.Clear();
            ChartArea.ColumnDefinitions.Clear();
            if (data.Buckets.Count == 0) return;

            // Heights are scaled against the peak assigned count, with a minimum of 1 so an
            // all-zero period cannot divide by zero.
            int peak = Math.Max(1, data.PeakAssigned);
            // Adds one equal-width star column per bucket.
            for (int i = 0; i < data.Buckets.Count; i++)
                ChartArea.ColumnDefinitions.Add(new() { });

            for (int i = 0; i < data.Buckets.Count; i++)
            {
                PsychTestStatBucket bucket = data.Buckets[i];
                // Each bucket gets its own two-row grid: bars bottom-aligned in the top row, a
                // 26-pixel label row below.
                var column = new Grid { Margin = new Thickness(6, 0, 6, 0) };
                column.RowDefinitions.Add(new RowDefinition());                            // میله‌ها بالا، برچسب پایین
                column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });

                var pair = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                // Both bars use the same peak, so their heights compare directly; opacity 0.4
                // versus 1.0 tells assigned from completed.
                pair.Children.Add(Bar(bucket.Assigned, peak, opacity: 0.4, column: 0));   // ارسال
                pair.Children.Add(Bar(bucket.Completed, peak, opacity: 1.0, column: 1));  // تکمیل
                Grid.SetRow(pair, 0);
                column.Children.Add(pair);

                var label = new TextBlock
                {
                    Text = bucket.LabelFa, FontSize = 11, TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
                    ToolTip = $"{bucket.LabelFa} — ارسال: {bucket.Assigned}، تکمیل: {bucket.Completed}"
                };
                Grid.SetRow(label, 1);
                column.Children.Add(label);
                // Places the bucket's grid in column i, so the chart order matches the bucket
                // order.
                Grid.SetColumn(column, i);
                ChartArea.Children.Add(column);
            }
        }

        private static Border Bar(int value, int peak, double opacity, int column)
        {
            const double MaxHeight = 194;
            // Zero or negative values draw no bar, and any positive value gets at least 2 pixels.
            // Example: value 3 with peak 12 gives 194·3/12 = 48.5, and value 1 with peak 200 gives
            // 0.97, raised to 2.
            double height = value <= 0 ? 0 : Math.Max(2, MaxHeight * value / peak);
            var bar = new Border
            {
                Background = ThemeBrush.Get("PrimaryBrush", 0x0069A8), Opacity = opacity,
                CornerRadius = new CornerRadius(4, 4, 0, 0), Height = height,
                Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(bar, column);
            return bar;
        }

        /// <summary>چیپِ یک دستهٔ کتابخانهٔ آزمون‌ها.</summary>
        private sealed class CategoryChip : INotifyPropertyChanged
        {
            /// <summary>
            /// Label is the text shown; Value is the category matched in the filter, null only for
            /// the All chip.
            /// </summary>
            public string Label { get; init; } = string.Empty;

            public string? Value { get; init; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises PropertyChanged only on a real change, which lets bindings follow the
                // mass clears in OnCatalogChipToggled without redundant notifications.
                set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
