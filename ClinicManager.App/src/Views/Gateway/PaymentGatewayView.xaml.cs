/*
 * Shows a paged list of payment-gateway transactions and lets staff create a payment request,
 * which opens in the default browser. The service is resolved once in the constructor; if that
 * throws, it stays null and both loading and requesting return at once. The page number, total
 * count and status filter are shared fields. Refresh resets the page to 1 and reads the filter,
 * Next and Prev move the page, and each path calls LoadTransactionsAsync, which fills the grid and
 * then UpdatePagination. A successful request clears the form and reloads from page 1.
 */
using ClinicManager.App.Helpers;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Time;
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Gateway;

public partial class PaymentGatewayView : Page
{
    private readonly IPaymentGatewayService? _gatewayService;
    private int _currentPage = 1;
    private int _totalCount;
    private const int PageSize = 20;
    /// <summary>
    /// Set only in Refresh_Click from the selected filter item's Tag; it is null when that Tag is
    /// missing or empty.
    /// </summary>
    private string? _statusFilter;

    public PaymentGatewayView()
    {
        InitializeComponent();
        // A failure to resolve the service is swallowed, which leaves the page inert instead of
        // crashing.
        try { _gatewayService = App.Current.GetService<IPaymentGatewayService>(); } catch { }
        // The first page loads once the page has loaded.
        Loaded += async (s, e) => await LoadTransactionsAsync();
    }

    private async Task LoadTransactionsAsync()
    {
        if (_gatewayService is null) return;
        // The grid and the empty message are hidden while loading; the finally block hides the
        // loading text again on success or error.
        LoadingText.Visibility = Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;
        TransactionsGrid.Visibility = Visibility.Collapsed;

        try
        {
            var resp = await _gatewayService.GetTransactionsAsync(_statusFilter, _currentPage, PageSize);
            // Stored for UpdatePagination, which derives the page count and button states from it.
            _totalCount = resp.Total;

            if (resp.Items.Count == 0)
                EmptyText.Visibility = Visibility.Visible;
            else
            {
                TransactionsGrid.ItemsSource = resp.Items;
                TransactionsGrid.Visibility = Visibility.Visible;
            }

            UpdatePagination();
        }
        catch (Exception ex) { EmptyText.Text = $"خطا: {ex.Message}"; EmptyText.Visibility = Visibility.Visible; }
        finally { LoadingText.Visibility = Visibility.Collapsed; }
    }

    private void UpdatePagination()
    {
        // Ceiling division with at least one page: 45 transactions at 20 per page give 3 pages,
        // and 0 still shows 1.
        var totalPages = Math.Max(1, (int)Math.Ceiling((double)_totalCount / PageSize));
        PaginationText.Text = $"صفحه {_currentPage} از {totalPages} — {_totalCount} تراکنش";
        PrevButton.IsEnabled = _currentPage > 1;
        // Next is enabled only while items remain past this page: with 45 items, page 2 gives 40 <
        // 45 (enabled) and page 3 gives 60 (disabled).
        NextButton.IsEnabled = _currentPage * PageSize < _totalCount;
    }

    private async void RequestPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_gatewayService is null) return;

        // Amount must be a whole positive number, in Persian or Latin digits with optional
        // thousands commas; decimals and empty input are rejected.
        if (!long.TryParse(InputParsing.ToLatinDigits(AmountInput.Text).Trim(), System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            ShowStatus("مبلغ معتبر وارد کنید", true); return;
        }

        // Disabled until the finally block so repeated clicks can't send duplicate requests while
        // one is pending.
        RequestButton.IsEnabled = false;
        ShowStatus("در حال ایجاد درخواست...", false);

        try
        {
            // An empty or whitespace-only client name or description is sent as null.
            var result = await _gatewayService.RequestPaymentAsync(amount, "https://clinic.local/payment/callback",
                clientName: ClientNameInput.Text.Trim().Length > 0 ? ClientNameInput.Text.Trim() : null,
                description: DescriptionInput.Text.Trim().Length > 0 ? DescriptionInput.Text.Trim() : null);

            // Needs both a success flag and a non-empty gateway URL; otherwise the service's Error
            // text is shown.
            if (result.Success && !string.IsNullOrEmpty(result.GatewayUrl))
            {
                ShowStatus($"✅ لینک ایجاد شد — فاکتور: {result.FactorId}", false);
                // UseShellExecute lets the shell open the URL with the system's default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.GatewayUrl) { UseShellExecute = true });
                AmountInput.Clear();
                ClientNameInput.Clear();
                DescriptionInput.Clear();
                _currentPage = 1;
                await LoadTransactionsAsync();
            }
            else ShowStatus($"خطا: {result.Error}", true);
        }
        catch (Exception ex) { ShowStatus($"خطا: {ex.Message}", true); }
        finally { RequestButton.IsEnabled = true; }
    }

    private void ShowStatus(string msg, bool isError)
    {
        StatusMessage.Text = msg;
        // Red or green status text, taken from the theme brush keys with a color value as second
        // argument.
        StatusMessage.Foreground = isError ? ThemeBrush.Get("ErrorBrush", 0xE7000Bu) : ThemeBrush.Get("SuccessBrush", 0x24A965u);
        StatusMessage.Visibility = Visibility.Visible;
    }

    private void StatusFilter_Changed(object sender, SelectionChangedEventArgs e) { }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _statusFilter = (StatusFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // An empty Tag is treated the same as no filter.
        if (string.IsNullOrEmpty(_statusFilter)) _statusFilter = null;
        _currentPage = 1;
        await LoadTransactionsAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // There is no upper bound here; UpdatePagination disabling Next keeps the page in range.
        _currentPage++;
        await LoadTransactionsAsync();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Never goes below 1, and it still reloads when already on page 1.
        if (_currentPage > 1) _currentPage--;
        await LoadTransactionsAsync();
    }
}
