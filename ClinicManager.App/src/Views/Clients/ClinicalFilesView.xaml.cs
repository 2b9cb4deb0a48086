using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// "مراجعین من" — the calling therapist's active clients (or, for an admin, every
/// client), each row showing the client's clinical-file number / phone and the date
/// of the last session held with them.
///
/// Opening a row shows the client's session history in <see cref="ClientHistoryDialog"/>.
/// </summary>
public partial class ClinicalFilesView : Page
{
    private readonly IClientService _clientService;
    private readonly IAuthService _authService;
    private readonly ISessionService _sessionService;

    private List<ClinicalFileRow> _allRows = new();
    private bool _scopedToOwnClients;

    public ClinicalFilesView()
    {
        InitializeComponent();
        _clientService = App.Current.GetService<IClientService>();
        _authService = App.Current.GetService<IAuthService>();
        _sessionService = App.Current.GetService<ISessionService>();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            // Any banner from a previous load is hidden before the new load starts.
            LoadErrorBanner.Visibility = Visibility.Collapsed;

            var user = _authService.GetCurrentUser();
            var role = user?.Role ?? string.Empty;
            // The scope is decided by role alone. A missing user is treated as an empty role
            // rather than being rejected here.
            _scopedToOwnClients = !RoleAccess.CanViewAllClients(role);
            ScopeSubtitle.Text = _scopedToOwnClients
                ? "پرونده مراجعین خودتان"
                : "پرونده همه مراجعین کلینیک";

            List<Client> clients;
            if (_scopedToOwnClients)
            {
                // A Therapist sees only their own roster. An account that carries
                // no therapist link sees nothing, never everyone.
                if (user?.RefId is not { } therapistId)
                {
                    clients = new List<Client>();
                    LoadErrorText.Text = "حساب کاربری شما به هیچ پرونده درمانگری متصل نیست، بنابراین هیچ پرونده‌ای نمایش داده نمی‌شود. " +
                                         "لطفاً از مدیر کلینیک بخواهید حساب شما را به رکورد درمانگر متصل کند.";
                    LoadErrorBanner.Visibility = Visibility.Visible;
                }
                else
                {
                    clients = await _clientService.GetByTherapistAsync(therapistId);
                }
            }
            else
            {
                // The administrator list holds every client, so the count and the search cover them all.
                clients = await _clientService.GetAllAsync(0, int.MaxValue);
            }

            // Last session date per client. Pulled once for the whole roster and
            // aggregated in memory — one query instead of one per row.
            var lastSessions = await LoadLastSessionDatesAsync(clients);

            // Deleted clients are dropped here, after the fetch, and the rest are sorted by name.
            // A client with no session in the look-back window gets a null date and shows "بدون
            // جلسه".
            _allRows = clients
                .Where(c => !c.IsDeleted)
                .OrderBy(c => c.FullName)
                .Select(c => new ClinicalFileRow(c, lastSessions.TryGetValue(c.Id, out var d) ? d : null))
                .ToList();

            // This is the size of the loaded list, not of the filtered list, so it stays the same
            // while searching.
            CountText.Text = _allRows.Count.ToString().ToPersianDigits();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            LoadErrorText.Text = UserFacingError.Safe(ex, "بارگذاری پرونده‌ها انجام نشد. لطفاً دوباره تلاش کنید.");
            LoadErrorBanner.Visibility = Visibility.Visible;
            // The rows are cleared after a failure so that no stale list from an earlier load
            // stays on screen. ApplyFilter then shows the empty state under the banner.
            _allRows = new List<ClinicalFileRow>();
            ApplyFilter();
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async Task<Dictionary<int, DateTime>> LoadLastSessionDatesAsync(List<Client> clients)
    {
        try
        {
            // An empty roster skips the session query entirely.
            if (clients.Count == 0) return new Dictionary<int, DateTime>();

            var ids = clients.Select(c => c.Id).ToHashSet();
            // A five-year look-back from the clinic's current day.
            var sessions = await _sessionService.GetByDateRangeAsync(
                ClinicManager.Core.Time.ClinicClock.Today.AddYears(-5),
                ClinicManager.Core.Time.ClinicClock.Today.AddDays(1));

            // Sessions for clients outside the roster and deleted sessions are ignored. Each
            // client keeps only their latest SessionDate.
            return sessions
                .Where(s => !s.IsDeleted && ids.Contains(s.ClientId))
                .GroupBy(s => s.ClientId)
                .ToDictionary(g => g.Key, g => g.Max(s => s.SessionDate));
        }
        catch
        {
            // The dates are only a nicety on the row — never let them take the list down.
            return new Dictionary<int, DateTime>();
        }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This guards the case where the handler runs before the named placeholder has been
        // assigned.
        if (SearchPlaceholder != null)
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The query is converted to Latin digits to match Matches, which normalises the file
        // number and phone the same way. A whitespace-only query counts as empty and shows every
        // row.
        var q = (SearchBox?.Text ?? string.Empty).Trim().ToEnglishDigits();
        var filtered = string.IsNullOrEmpty(q)
            ? _allRows
            : _allRows.Where(r => r.Matches(q)).ToList();

        FilesList.ItemsSource = filtered;
        var empty = filtered.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The message separates "nothing loaded" from "nothing matched the search". It is set even
        // when the empty state is hidden.
        EmptyText.Text = _allRows.Count == 0
            ? (_scopedToOwnClients ? "هنوز مراجعی به شما ارجاع نشده است." : "هنوز پرونده‌ای ثبت نشده است.")
            : "پرونده‌ای با این جست‌وجو پیدا نشد.";
    }

    private void FileRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The row's Tag is bound to its Client, so anything else is ignored.
        if (sender is not FrameworkElement el || el.Tag is not Client client) return;
        new ClientHistoryDialog(client)
        {
            // Setting Owner keeps the modal history dialog tied to this page's window.
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }
}

/// <summary>
/// One row of the clinical-files list.
/// </summary>
public class ClinicalFileRow
{
    public ClinicalFileRow(Client client, DateTime? lastSession)
    {
        Client = client;
        LastSession = lastSession;
    }

    public Client Client { get; }
    public DateTime? LastSession { get; }

    public string FullName => Client.FullName;
    /// <summary>
    /// "?" stands in when the client has no initial.
    /// </summary>
    public string Initial => Client.Initial ?? "?";

    /// <summary>
    /// The line under the name: the clinical-file number first, the phone second.
    /// </summary>
    public string DetailLine
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Client.FileNumber))
                parts.Add($"پرونده {Client.FileNumber!.ToPersianDigits()}");
            if (!string.IsNullOrWhiteSpace(Client.Phone))
                parts.Add(Client.Phone!.ToPersianDigits());
            // This text is shown when the client has neither a file number nor a phone.
            return parts.Count > 0 ? string.Join("  ·  ", parts) : "بدون شماره تماس";
        }
    }

    public string LastSessionDisplay =>
        LastSession is { } d ? $"آخرین جلسه: {ClinicManager.Core.Helpers.JalaliDate.Short(d)}" : "بدون جلسه";

    /// <summary>
    /// Whether a (normalised, non-empty) search query matches this row. The file number
    /// and phone are normalised to Latin digits first — a Persian-keyboard user typing
    /// ۱۲۳ finds the file 123, and vice versa.
    /// </summary>
    public bool Matches(string normalizedQuery)
    {
        if (FullName.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return true;

        var fileNumber = (Client.FileNumber ?? string.Empty).ToEnglishDigits();
        if (fileNumber.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return true;

        var phone = (Client.Phone ?? string.Empty).ToEnglishDigits();
        return phone.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase);
    }
}
