/*
 * Drives the screen for listing, creating, editing and changing the status of therapy sessions.
 * The load commands fill Sessions from ISessionService, and the view binds SelectedSession and
 * SelectedClient. EditSession copies the selected session into the form fields, and
 * SaveSessionAsync writes them back. IsNewSession decides whether a save creates a new session or
 * updates SelectedSession, so NewSessionAsync or EditSession must run before a save. After a save,
 * complete or cancel, the full date-range list is reloaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Helpers;

using ClinicManager.Core.Time;
using ClinicManager.Core.Models;

namespace ClinicManager.App.ViewModels;

public partial class SessionViewModel : ViewModelBase
{
    private readonly ISessionService _sessionService;
    private readonly IClientService _clientService;
    private readonly IAuthService _authService;
    /// <summary>
    /// May be null; NewSessionAsync then skips the therapist fee lookup and leaves Fee at 0.
    /// </summary>
    private readonly ITherapistService? _therapistService;

    [ObservableProperty]
    private ObservableCollection<Session> _sessions = new();

    [ObservableProperty]
    private Session? _selectedSession;

    [ObservableProperty]
    private Client? _selectedClient;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewSession;

    // Session form fields
    [ObservableProperty]
    private string _sessionNotes = string.Empty;

    [ObservableProperty]
    private string _privateNotes = string.Empty;

    [ObservableProperty]
    private string _mainTopics = string.Empty;

    [ObservableProperty]
    private string _homework = string.Empty;

    [ObservableProperty]
    private string _nextSessionGoals = string.Empty;

    /// <summary>
    /// Starts at 60 minutes, one of the values offered in Durations.
    /// </summary>
    [ObservableProperty]
    private int _duration = 60;

    /// <summary>
    /// Holds a key from SessionTypes, not its display label.
    /// </summary>
    [ObservableProperty]
    private string _sessionType = "individual";

    [ObservableProperty]
    private decimal _fee;

    [ObservableProperty]
    private DateTime _sessionDate = ClinicClock.Today;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Each entry pairs the key stored in Session.SessionType with the label shown to the user.
    /// </summary>
    public List<SessionTypeItem> SessionTypes { get; } = new()
    {
        new("individual", "فردی"),
        new("couple", "زوجین"),
        new("family", "خانواده"),
        new("group", "گروهی"),
        new("assessment", "ارزیابی"),
        new("consultation", "مشاوره")
    };

    /// <summary>
    /// Each entry pairs the minute count stored in Duration with its display label.
    /// </summary>
    public List<DurationItem> Durations { get; } = new()
    {
        new(30, "۳۰ دقیقه"),
        new(45, "۴۵ دقیقه"),
        new(60, "۱ ساعت"),
        new(90, "۱:۳۰ ساعت"),
        new(120, "۲ ساعت")
    };

    public SessionViewModel(
        ISessionService sessionService,
        IClientService clientService,
        IAuthService authService,
        ITherapistService? therapistService = null)
    {
        _sessionService = sessionService;
        _clientService = clientService;
        _authService = authService;
        _therapistService = therapistService;
    }

    [RelayCommand]
    private async Task LoadSessionsAsync()
    {
        await ExecuteAsync(async () =>
        {
            // The window runs from 365 days before today to 90 days after it, so a session 400
            // days old is not listed. The result is sorted newest first.
            var sessions = await _sessionService.GetByDateRangeAsync(
                ClinicClock.Today.AddDays(-365), 
                ClinicClock.Today.AddDays(90));
            Sessions = new ObservableCollection<Session>(sessions.OrderByDescending(s => s.SessionDate));
        }, "خطا در بارگیری جلسات");
    }

    [RelayCommand]
    private async Task LoadClientSessionsAsync(int clientId)
    {
        await ExecuteAsync(async () =>
        {
            // Unlike LoadSessionsAsync, the client list is kept in the order the service returns
            // it.
            var sessions = await _sessionService.GetByClientAsync(clientId);
            Sessions = new ObservableCollection<Session>(sessions);
        }, "خطا در بارگیری جلسات مراجع");
    }

    [RelayCommand]
    private async Task NewSessionAsync()
    {
        IsNewSession = true;
        IsEditing = true;
        SelectedSession = null;
        // ClearForm already resets date, duration and type, so the next three lines set the same
        // defaults again.
        ClearForm();
        SessionDate = ClinicClock.Today;
        Duration = 60;
        SessionType = "individual";

        try
        {
            // The therapist is looked up by user.Id, and only a fee above zero replaces the 0 that
            // ClearForm set.
            var user = _authService.GetCurrentUser();
            if (_therapistService != null && user != null)
            {
                var therapist = await _therapistService.GetByIdAsync(user.Id);
                if (therapist != null && therapist.DefaultSessionFee > 0)
                {
                    Fee = therapist.DefaultSessionFee;
                }
            }
        }
        catch { }
    }

    [RelayCommand]
    private void EditSession()
    {
        // Without a selection the form keeps its mode and contents.
        if (SelectedSession == null) return;
        
        IsNewSession = false;
        IsEditing = true;
        
        // Null text fields become empty strings and a null type becomes individual, so the form
        // never binds null.
        SessionNotes = SelectedSession.Notes ?? string.Empty;
        PrivateNotes = SelectedSession.PrivateNotes ?? string.Empty;
        MainTopics = SelectedSession.MainTopics ?? string.Empty;
        Homework = SelectedSession.Homework ?? string.Empty;
        NextSessionGoals = SelectedSession.NextSessionGoals ?? string.Empty;
        Duration = SelectedSession.DurationMinutes;
        SessionType = SelectedSession.SessionType ?? "individual";
        Fee = SelectedSession.Fee;
        SessionDate = SelectedSession.SessionDate;
    }

    [RelayCommand]
    private async Task SaveSessionAsync()
    {
        // Only a new session needs a client. An edit keeps the client the session already has.
        if (SelectedClient == null && IsNewSession)
        {
            ShowError("لطفاً مراجع را انتخاب کنید");
            return;
        }

        await ExecuteAsync(async () =>
        {
            var user = _authService.GetCurrentUser();
            
            if (IsNewSession)
            {
                // The therapist id comes from user.RefId and falls back to 0 when no user is
                // logged in. Every session created here starts with status completed.
                var session = new Session
                {
                    ClientId = SelectedClient!.Id,
                    TherapistId = user?.RefId ?? 0,
                    SessionDate = SessionDate,
                    Notes = SessionNotes,
                    PrivateNotes = PrivateNotes,
                    MainTopics = MainTopics,
                    Homework = Homework,
                    NextSessionGoals = NextSessionGoals,
                    DurationMinutes = Duration,
                    SessionType = SessionType,
                    Fee = Fee,
                    Status = "completed"
                };
                await _sessionService.CreateAsync(session);
            }
            else if (SelectedSession != null)
            {
                // The form values are written into the selected object itself before UpdateAsync
                // is called.
                SelectedSession.Notes = SessionNotes;
                SelectedSession.PrivateNotes = PrivateNotes;
                SelectedSession.MainTopics = MainTopics;
                SelectedSession.Homework = Homework;
                SelectedSession.NextSessionGoals = NextSessionGoals;
                SelectedSession.DurationMinutes = Duration;
                SelectedSession.SessionType = SessionType;
                // SessionDate is copied back here, so a date changed in the edit form is saved for
                // an existing session.
                SelectedSession.SessionDate = SessionDate;
                SelectedSession.Fee = Fee;
                
                await _sessionService.UpdateAsync(SelectedSession);
            }

            // Editing mode ends even when neither branch ran, that is, with no new session and no
            // selection.
            IsEditing = false;
            // The list is always reloaded by date range, so a list loaded per client is replaced
            // after a save.
            await LoadSessionsAsync();
        }, "خطا در ذخیره جلسه");
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The selection is kept, so EditSession can be run again on the same session.
        IsEditing = false;
        IsNewSession = false;
        ClearForm();
    }

    [RelayCommand]
    private async Task DeleteSessionAsync()
    {
        if (SelectedSession == null) return;

        await ExecuteAsync(async () =>
        {
            // If the delete call throws, the lines after it don't run and the item stays in the
            // list.
            await _sessionService.DeleteAsync(SelectedSession.Id);
            // The item is removed from the local list instead of reloading the whole list.
            Sessions.Remove(SelectedSession);
            SelectedSession = null;
        }, "خطا در حذف جلسه");
    }

    [RelayCommand]
    private async Task CompleteSessionAsync()
    {
        if (SelectedSession == null) return;

        await ExecuteAsync(async () =>
        {
            // Null is passed as the second argument to CompleteAsync.
            await _sessionService.CompleteAsync(SelectedSession.Id, null);
            await LoadSessionsAsync();
        }, "خطا در تکمیل جلسه");
    }

    [RelayCommand]
    private async Task CancelSessionAsync()
    {
        if (SelectedSession == null) return;

        await ExecuteAsync(async () =>
        {
            // A fixed reason text is passed with every cancellation made from this screen.
            await _sessionService.CancelAsync(SelectedSession.Id, "لغو توسط کاربر");
            await LoadSessionsAsync();
        }, "خطا در لغو جلسه");
    }

    private void ClearForm()
    {
        // Resets every form field to the defaults NewSessionAsync starts from, with a fee of 0.
        SessionNotes = string.Empty;
        PrivateNotes = string.Empty;
        MainTopics = string.Empty;
        Homework = string.Empty;
        NextSessionGoals = string.Empty;
        Duration = 60;
        SessionType = "individual";
        Fee = 0;
        SessionDate = ClinicClock.Today;
    }

    /// <summary>
    /// Shows the session date in short Jalali form followed by its status text. It is empty when
    /// nothing is selected.
    /// </summary>
    public string SelectedSessionInfo => SelectedSession != null 
        ? $"جلسه {JalaliDate.Short(SelectedSession.SessionDate)} - {SelectedSession.StatusDisplay}" 
        : string.Empty;

    /// <summary>
    /// Editing is allowed if the session allows it or the user has a manager role. With no user, an
    /// empty role string is checked.
    /// </summary>
    public bool CanEditSession => SelectedSession != null && (SelectedSession.CanEdit || Core.Models.RoleAccess.IsManagerRole(_authService.GetCurrentUser()?.Role ?? ""));
    
    public bool HasSelectedSession => SelectedSession != null;
}
