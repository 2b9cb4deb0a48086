/*
 * Lists clients for the signed-in user. Roles accepted by RoleAccess.CanViewAllClients get a
 * single GetAllAsync(0, 500) call. Other users get only clients linked to their RefId, and an
 * empty list when it is null. Each change to SearchQuery starts a search. Queries that are blank
 * or one character long fall back to a full load. A restricted user's search keeps only the
 * results that also appear in their own client list. Every refresh and every delete recomputes
 * IsEmpty from the collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.ViewModels;

public partial class ClientsViewModel : ViewModelBase
{
    private readonly IClientService _clientService;
    private readonly IAuthService _authService;

    [ObservableProperty]
    private ObservableCollection<Client> _clients = new();

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private Client? _selectedClient;

    [ObservableProperty]
    private bool _isEmpty;

    // A therapist sees only the clients assigned to them.
    [ObservableProperty]
    private bool _isTherapistView;

    public ClientsViewModel(IClientService clientService, IAuthService authService)
    {
        _clientService = clientService;
        _authService = authService;
    }

    /// <summary>
    /// True when the signed-in account is allowed to browse every client.
    /// </summary>
    private bool CurrentUserSeesEveryClient(User? user) =>
        user is not null && RoleAccess.CanViewAllClients(user.Role);

    [RelayCommand]
    private async Task LoadClientsAsync()
    {
        await ExecuteAsync(async () =>
        {
            List<Client> result;
            var user = _authService.GetCurrentUser();

            if (CurrentUserSeesEveryClient(user))
            {
                // Only what this one call returns is shown; no further batches are requested.
                result = await _clientService.GetAllAsync(0, 500);
                IsTherapistView = false;
            }
            else
            {
                // The flag is set before fetching, so the view is marked restricted even when no
                // RefId exists and the list stays empty.
                IsTherapistView = true;
                result = user?.RefId is int therapistId
                    ? await _clientService.GetByTherapistAsync(therapistId)
                    : new List<Client>();
            }

            Clients.Clear();
            foreach (var client in result) Clients.Add(client);
            IsEmpty = Clients.Count == 0;
        }, "خطا در بارگذاری مراجعین");
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // For example, clearing the box or typing one letter reloads the normal list instead of
        // searching.
        if (string.IsNullOrWhiteSpace(SearchQuery) || SearchQuery.Length < 2)
        {
            await LoadClientsAsync();
            return;
        }

        await ExecuteAsync(async () =>
        {
            List<Client> results;
            var user = _authService.GetCurrentUser();

            if (CurrentUserSeesEveryClient(user))
            {
                results = await _clientService.SearchAsync(SearchQuery, 50);
            }
            else if (user?.RefId is int therapistId)
            {
                // Matches are limited to 50 before filtering, so if all 50 belong to other
                // therapists this user sees none.
                var allResults = await _clientService.SearchAsync(SearchQuery, 50);
                var therapistClients = await _clientService.GetByTherapistAsync(therapistId);
                // A set of Ids makes each membership check in the filter below a hash lookup.
                var therapistClientIds = therapistClients.Select(c => c.Id).ToHashSet();
                results = allResults.Where(c => therapistClientIds.Contains(c.Id)).ToList();
            }
            else
            {
                results = new List<Client>();
            }

            Clients.Clear();
            foreach (var client in results) Clients.Add(client);
            IsEmpty = Clients.Count == 0;
        }, "خطا در جستجو");
    }
    
    /// <summary>
    /// Runs on every change to SearchQuery, so each keystroke starts a search without awaiting it.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        _ = SearchAsync();
    }

    [RelayCommand]
    private async Task DeleteClientAsync(Client client)
    {
        await ExecuteAsync(async () =>
        {
            var result = await _clientService.DeleteAsync(client.Id);
            // When the service reports false, the list is left unchanged.
            if (result)
            {
                Clients.Remove(client);
                IsEmpty = Clients.Count == 0;
            }
        }, "خطا در حذف مراجع");
    }
}
