/*
 * Runs a debounced search across clients, appointments and sessions and shows the hits as one flat
 * list, with a header row before each non-empty category. Each change to SearchQuery restarts a
 * 300 ms DispatcherTimer, and its tick runs PerformSearchAsync. That method queries the three
 * sources concurrently and throws its results away if _searchVersion moved on in the meantime.
 * Users who are therapists see only their own records. Keyboard commands move SelectedIndex past
 * header rows, and selecting a row records the query, raises ResultSelected and then closes the
 * search, which resets the query and the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.ViewModels
{
    /// <summary>
    /// ViewModel for global search functionality
    /// </summary>
    public partial class GlobalSearchViewModel : ViewModelBase
    {
        private readonly IClientService _clientService;
        private readonly IAppointmentService _appointmentService;
        private readonly ISessionService _sessionService;
        private readonly IAuthService _authService;
        /// <summary>
        /// Fires once per pause in typing: OnSearchQueryChanged stops and restarts it, and the Tick
        /// handler stops it before searching.
        /// </summary>
        private readonly DispatcherTimer _debounceTimer;
        /// <summary>
        /// Generation counter that every query change and every search start increments; a search
        /// whose captured value no longer matches when its lookups finish discards its results.
        /// </summary>
        private int _searchVersion;
        
        private const int DebounceDelayMs = 300;
        /// <summary>
        /// Caps RecentSearches at MaxResults / 4, that is 5 entries; the per-category limit of 5
        /// results is set separately with Take(5).
        /// </summary>
        private const int MaxResults = 20;

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private bool _isOpen;

        /// <summary>
        /// -1 means no row is selected.
        /// </summary>
        [ObservableProperty]
        private int _selectedIndex = -1;

        [ObservableProperty]
        private bool _hasResults;

        [ObservableProperty]
        private bool _isSearching;

        /// <summary>
        /// Flat list that mixes header rows with selectable rows; header rows have Type Header and
        /// no EntityId.
        /// </summary>
        public ObservableCollection<SearchResult> Results { get; } = new();
        /// <summary>
        /// Most recent first with no duplicates; in this code only SaveRecentSearch fills it.
        /// </summary>
        public ObservableCollection<string> RecentSearches { get; } = new();

        public event EventHandler<SearchResult>? ResultSelected;
        public event EventHandler? CloseRequested;

        public GlobalSearchViewModel(
            IClientService clientService,
            IAppointmentService appointmentService,
            ISessionService sessionService,
            IAuthService authService)
        {
            _clientService = clientService;
            _appointmentService = appointmentService;
            _sessionService = sessionService;
            _authService = authService;

            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceDelayMs) };
            // DispatcherTimer raises Tick on the dispatcher thread, so the search starts there and
            // updates Results there; stopping the timer first keeps it from firing again while the
            // search awaits.
            _debounceTimer.Tick += async (s, e) =>
            {
                _debounceTimer.Stop();
                await PerformSearchAsync();
            };

            LoadRecentSearches();
        }

        /// <summary>
        /// Generated change hook for SearchQuery. Incrementing the version here also invalidates a
        /// search that is already running, so typing during a lookup never shows results for older
        /// text. A blank query clears the list at once without waiting for the timer.
        /// </summary>
        partial void OnSearchQueryChanged(string value)
        {
            _searchVersion++;
            _debounceTimer.Stop();

            if (string.IsNullOrWhiteSpace(value))
            {
                Results.Clear();
                HasResults = false;
                return;
            }

            _debounceTimer.Start();
        }

        private async Task PerformSearchAsync()
        {
            if (string.IsNullOrWhiteSpace(SearchQuery)) return;

            // Captures this search's generation; a newer keystroke or a second overlapping search
            // increments the counter, and this one then returns at the stale check before filling
            // Results.
            var version = ++_searchVersion;

            try
            {
                IsSearching = true;
                // Clearing before the awaits leaves the list empty while IsSearching is true.
                Results.Clear();

                var query = SearchQuery.Trim();

                // Search clients, appointments, and sessions in parallel
                var clientsTask = SearchClientsAsync(query);
                var appointmentsTask = SearchAppointmentsAsync(query);
                var sessionsTask = SearchSessionsAsync(query);

                // The three lookups run concurrently; each one catches its own exceptions, so
                // WhenAll waits for all of them instead of failing on the first.
                await Task.WhenAll(clientsTask, appointmentsTask, sessionsTask);

                if (version != _searchVersion) return;

                var clients = await clientsTask;
                var appointments = await appointmentsTask;
                var sessions = await sessionsTask;

                // Add results with category headers
                if (clients.Any())
                {
                    Results.Add(new SearchResult("مراجعین", SearchResultType.Header));
                    // Take(5) per category: with hits in all three categories the list holds at
                    // most 18 rows, 3 headers plus 15 items.
                    foreach (var item in clients.Take(5))
                        Results.Add(item);
                }

                if (appointments.Any())
                {
                    Results.Add(new SearchResult("نوبت‌ها", SearchResultType.Header));
                    foreach (var item in appointments.Take(5))
                        Results.Add(item);
                }

                if (sessions.Any())
                {
                    Results.Add(new SearchResult("جلسات", SearchResultType.Header));
                    foreach (var item in sessions.Take(5))
                        Results.Add(item);
                }

                HasResults = Results.Any(r => r.Type != SearchResultType.Header);
                
                if (HasResults)
                {
                    // Preselects the first real row, which is always index 1, because index 0 is
                    // always the first category header.
                    SelectedIndex = Results.FindIndex(r => r.Type != SearchResultType.Header);
                }
            }
            catch (Exception ex)
            {
                ShowError($"خطا در جستجو: {ex.Message}");
            }
            finally
            {
                IsSearching = false;
            }
        }

        // Resolve the caller's therapist scope from the current user. Users who
        // are not therapists, or have no RefId, get no therapist scope.
        private (bool isTherapist, int refId) GetTherapistScope()
        {
            var user = _authService.GetCurrentUser();
            if (user != null && user.IsTherapist && user.RefId.HasValue)
                return (true, user.RefId.Value);
            return (false, 0);
        }

        /// <summary>
        /// Returns up to five client rows with the name, the phone (empty when null) and the client
        /// id. Any exception is swallowed and the list built so far is returned, so one failing
        /// source never fails the whole search.
        /// </summary>
        internal async Task<List<SearchResult>> SearchClientsAsync(string query)
        {
            var results = new List<SearchResult>();
            try
            {
                var clients = await _clientService.SearchAsync(query, 5);

                // Therapist-scoped search: only keep clients that the service
                // reports for the scoped therapist.
                var (isTherapist, refId) = GetTherapistScope();
                if (isTherapist)
                {
                    // The therapist filter runs after the service's limit of five, so a therapist
                    // can get fewer than five rows even when more of their clients match.
                    var ownClients = await _clientService.GetByTherapistAsync(refId);
                    var ownClientIds = ownClients.Select(c => c.Id).ToHashSet();
                    clients = clients.Where(c => ownClientIds.Contains(c.Id)).ToList();
                }

                foreach (var client in clients)
                {
                    results.Add(new SearchResult(
                        client.FullName,
                        client.Phone ?? "",
                        "👤",
                        SearchResultType.Client,
                        client.Id));
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Appointment rows show the client name, or a fixed fallback title when it is null, with a
        /// subtitle of short Persian-calendar date plus 24-hour time; errors are swallowed as in
        /// SearchClientsAsync.
        /// </summary>
        internal async Task<List<SearchResult>> SearchAppointmentsAsync(string query)
        {
            var results = new List<SearchResult>();
            try
            {
                var appointments = await _appointmentService.SearchAsync(query, 5);

                // Therapist-scoped search: only return this therapist's own
                // appointments.
                var (isTherapist, refId) = GetTherapistScope();
                if (isTherapist)
                {
                    appointments = appointments.Where(a => a.TherapistId == refId).ToList();
                }

                foreach (var apt in appointments)
                {
                    results.Add(new SearchResult(
                        apt.ClientName ?? "نوبت",
                        $"{Helpers.PersianCalendarHelper.FormatShortDate(apt.DateTime)} {apt.DateTime:HH:mm}",
                        "📅",
                        SearchResultType.Appointment,
                        apt.Id));
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Session rows use the client name or a fixed fallback title, with the session number as
        /// subtitle; errors are swallowed the same way.
        /// </summary>
        internal async Task<List<SearchResult>> SearchSessionsAsync(string query)
        {
            var results = new List<SearchResult>();
            try
            {
                var sessions = await _sessionService.SearchAsync(query, 5);

                // Therapist-scoped search: only return this therapist's own
                // sessions.
                var (isTherapist, refId) = GetTherapistScope();
                if (isTherapist)
                {
                    sessions = sessions.Where(s => s.TherapistId == refId).ToList();
                }

                foreach (var sess in sessions)
                {
                    results.Add(new SearchResult(
                        sess.ClientName ?? "جلسه",
                        $"جلسه {sess.SessionNumber}",
                        "📋",
                        SearchResultType.Session,
                        sess.Id));
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Confirms the highlighted row; a header row or an out-of-range index does nothing. The
        /// query is saved before Close because Close empties SearchQuery.
        /// </summary>
        [RelayCommand]
        private void SelectResult()
        {
            if (SelectedIndex >= 0 && SelectedIndex < Results.Count)
            {
                var result = Results[SelectedIndex];
                if (result.Type != SearchResultType.Header)
                {
                    SaveRecentSearch(SearchQuery);
                    ResultSelected?.Invoke(this, result);
                    Close();
                }
            }
        }

        /// <summary>
        /// Setting SearchQuery to empty runs OnSearchQueryChanged, which stops the timer and
        /// increments the version, so a pending or running search cannot refill the list after
        /// closing.
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            IsOpen = false;
            SearchQuery = string.Empty;
            Results.Clear();
            SelectedIndex = -1;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Steps up past header rows but never below 0. With [header, c1, c2, header, a1], from 4
        /// it goes to 3, a header, then to 2. From 1 it stops at 0, a header, which SelectResult
        /// then ignores.
        /// </summary>
        [RelayCommand]
        private void MoveUp()
        {
            if (SelectedIndex > 0)
            {
                SelectedIndex--;
                while (SelectedIndex > 0 && Results[SelectedIndex].Type == SearchResultType.Header)
                    SelectedIndex--;
            }
        }

        /// <summary>
        /// Steps down past header rows and stops at the last index. With [header, c1, header, a1],
        /// from 1 it skips 2 and lands on 3; a header is never last because headers are added only
        /// together with items.
        /// </summary>
        [RelayCommand]
        private void MoveDown()
        {
            if (SelectedIndex < Results.Count - 1)
            {
                SelectedIndex++;
                while (SelectedIndex < Results.Count - 1 && Results[SelectedIndex].Type == SearchResultType.Header)
                    SelectedIndex++;
            }
        }

        /// <summary>
        /// Only sets the query text; the search then runs through the normal debounce.
        /// </summary>
        [RelayCommand]
        private void UseRecentSearch(string query)
        {
            SearchQuery = query;
        }

        /// <summary>
        /// Results is cleared explicitly because assigning an empty string to an already empty
        /// SearchQuery raises no change, so OnSearchQueryChanged would not clear it.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            Results.Clear();
            SearchQuery = string.Empty;
        }

        private void LoadRecentSearches()
        {
        }

        /// <summary>
        /// Moves the query to the front and removes an earlier identical entry (exact,
        /// case-sensitive string match), then trims from the end down to 5 entries.
        /// </summary>
        private void SaveRecentSearch(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            
            if (RecentSearches.Contains(query))
                RecentSearches.Remove(query);
            
            RecentSearches.Insert(0, query);
            
            while (RecentSearches.Count > MaxResults / 4)
                RecentSearches.RemoveAt(RecentSearches.Count - 1);
        }
    }

    /// <summary>
    /// Individual search result item
    /// </summary>
    public class SearchResult
    {
        public string Title { get; }
        public string Subtitle { get; }
        public string Icon { get; }
        public SearchResultType Type { get; }
        public int? EntityId { get; }

        /// <summary>
        /// Header-row constructor: empty subtitle and icon, no entity id.
        /// </summary>
        public SearchResult(string title, SearchResultType type)
        {
            Title = title;
            Subtitle = string.Empty;
            Icon = string.Empty;
            Type = type;
            EntityId = null;
        }

        /// <summary>
        /// Item-row constructor; EntityId holds the client, appointment or session id that matches
        /// Type.
        /// </summary>
        public SearchResult(string title, string subtitle, string icon, SearchResultType type, int? entityId = null)
        {
            Title = title;
            Subtitle = subtitle;
            Icon = icon;
            Type = type;
            EntityId = entityId;
        }
    }

    /// <summary>
    /// Extension method for collection search
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Linear scan that returns the first index matching predicate, or -1 when none matches,
        /// including for an empty collection.
        /// </summary>
        public static int FindIndex<T>(this ObservableCollection<T> collection, Func<T, bool> predicate)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (predicate(collection[i])) return i;
            }
            return -1;
        }
    }
}
