/*
 * Backs a payment screen that lists clients for a picker, shows one page of gateway transactions
 * and sends new payment requests through the gateway service. LoadAsync fills the client list
 * first and then the transactions. A successful payment request opens the returned gateway URL and
 * reloads the current page. The paging commands change CurrentPage and reload, and HasNextPage and
 * HasPrevPage are derived from CurrentPage, PageSize and TotalCount.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClinicManager.App.ViewModels;

public record ClientItem(int Id, string FullName, string Phone);

public partial class PaymentGatewayViewModel : ViewModelBase
{
    private readonly IPaymentGatewayService _gatewayService;
    private readonly IClientService _clientService;

    [ObservableProperty]
    private long _amount;

    [ObservableProperty]
    private string _redirectUrl = "https://clinic.local/payment/callback";

    [ObservableProperty]
    private int? _selectedClientId;

    [ObservableProperty]
    private string? _clientName;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private ObservableCollection<GatewayTransaction> _transactions = [];

    [ObservableProperty]
    private string? _filterStatus;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 20;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isRequesting;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private GatewayTransaction? _selectedTransaction;

    [ObservableProperty]
    private ObservableCollection<ClientItem> _clients = [];

    /// <summary>
    /// True while the rows up to this page fall short of the total; for example page 2 with size 20
    /// and total 45 gives 40 &lt; 45, so a third page exists, while a total of 40 gives none.
    /// </summary>
    public bool HasNextPage => CurrentPage * PageSize < TotalCount;
    public bool HasPrevPage => CurrentPage > 1;

    public PaymentGatewayViewModel(IPaymentGatewayService gatewayService, IClientService clientService)
    {
        _gatewayService = gatewayService;
        _clientService = clientService;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        StatusMessage = null;
        try
        {
            await LoadClientsAsync();
            await LoadTransactionsAsync();
        }
        finally
        {
            // Reset in finally so a failed load still clears the busy flag; the exception itself
            // still propagates to the caller.
            IsLoading = false;
        }
    }

    private async Task LoadClientsAsync()
    {
        // Every client is fetched, so the picker lists them all.
        var clients = await _clientService.GetAllAsync(0, int.MaxValue);
        Clients = new ObservableCollection<ClientItem>(
            clients.Select(c => new ClientItem(c.Id, c.FullName, c.Phone ?? "")));
    }

    private async Task LoadTransactionsAsync()
    {
        var result = await _gatewayService.GetTransactionsAsync(FilterStatus, CurrentPage, PageSize);
        Transactions = new ObservableCollection<GatewayTransaction>(result.Items);
        TotalCount = result.Total;
        // Both paging flags are computed properties with no backing field, so their change
        // notifications are raised here by hand once TotalCount is set.
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(HasPrevPage));
    }

    [RelayCommand]
    private async Task RequestPaymentAsync()
    {
        // Zero or negative amounts stop here with a message and never reach the gateway service.
        if (Amount <= 0)
        {
            StatusMessage = "مبلغ باید بیشتر از صفر باشد.";
            return;
        }

        IsRequesting = true;
        StatusMessage = null;
        try
        {
            var result = await _gatewayService.RequestPaymentAsync(
                Amount, RedirectUrl, SelectedClientId, ClientName, Description);

            // Success alone is not enough: a null or empty gateway URL falls through to the error
            // branch.
            if (result.Success && !string.IsNullOrEmpty(result.GatewayUrl))
            {
                StatusMessage = $"درخواست پرداخت ایجاد شد. شماره فاکتور: {result.FactorId}";
                // UseShellExecute lets the operating system open the URL with its default handler;
                // the reload afterwards shows the new transaction on the current page.
                Process.Start(new ProcessStartInfo(result.GatewayUrl) { UseShellExecute = true });
                await LoadTransactionsAsync();
            }
            else
            {
                StatusMessage = $"خطا در ایجاد درخواست: {result.Error}";
            }
        }
        finally
        {
            IsRequesting = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh always returns to the first page before reloading.
        CurrentPage = 1;
        await LoadTransactionsAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // The guard relies on TotalCount from the last load, not a fresh count.
        if (!HasNextPage) return;
        CurrentPage++;
        await LoadTransactionsAsync();
    }

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        if (!HasPrevPage) return;
        CurrentPage--;
        await LoadTransactionsAsync();
    }
}
