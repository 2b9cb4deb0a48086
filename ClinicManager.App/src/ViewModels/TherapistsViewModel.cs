/*
 * Backs the therapist management screen. It loads therapists from ITherapistService into
 * Therapists and derives a filtered list from FilterMode and SearchQuery. Selecting a therapist
 * loads its stats, commission history, effective commission, settlements and documents. Creating
 * and editing go through a modal form dialog, and the form-bound fields are persisted by
 * SaveTherapistAsync. Settlements follow a calculate-then-create order, and changing either
 * settlement date discards the calculation. The generated partial change handlers raise
 * PropertyChanged for the computed properties that depend on each changed value.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ClinicManager.App.ViewModels.Base;
using ClinicManager.Core.Configuration;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace ClinicManager.App.ViewModels;

public partial class TherapistsViewModel : ViewModelBase
{
    /// <summary>
    /// Only the therapist service is required. Without a file service, documents are not loaded.
    /// Without an offline-first service, the list counts as hydrated. Without a sync service, the
    /// sync button stays hidden and SyncNowAsync returns at once.
    /// </summary>
    private readonly ITherapistService _therapistService;
    private readonly IFileService? _fileService;
    private readonly IOfflineFirstService? _offlineFirst;
    private readonly ISyncService? _syncService;

    /// <summary>
    /// Loads replace this collection rather than mutating it, so OnTherapistsChanged fires and
    /// refreshes the counts, the filtered list and the empty state.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Therapist> _therapists = new();

    [ObservableProperty]
    private Therapist? _selectedTherapist;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewTherapist;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Only "active" and "inactive" narrow the list; any other value, including the default "all",
    /// shows every therapist.
    /// </summary>
    [ObservableProperty]
    private string _filterMode = "all";

    /// <summary>
    /// The form fields from here to ClinicSharePercent are read by SaveTherapistAsync and reset by
    /// ClearForm to these same initial values.
    /// </summary>
    [ObservableProperty]
    private string _firstName = string.Empty;

    [ObservableProperty]
    private string _lastName = string.Empty;

    [ObservableProperty]
    private string _mobile = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _nationalId = string.Empty;

    [ObservableProperty]
    private string _specialty = string.Empty;

    [ObservableProperty]
    private string _licenseNumber = string.Empty;

    [ObservableProperty]
    private string _education = string.Empty;

    [ObservableProperty]
    private string _bio = string.Empty;

    [ObservableProperty]
    private decimal _defaultSessionFee = 0m;

    [ObservableProperty]
    private bool _isActive = true;

    /// <summary>
    /// The clinic's cut that SaveTherapistAsync writes. For a new therapist it becomes the initial
    /// commission. When editing, it is written only if it differs from the stored current value.
    /// </summary>
    [ObservableProperty]
    private decimal _clinicSharePercent = ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;

    [ObservableProperty]
    private ObservableCollection<TherapistCommission> _commissionHistory = new();

    /// <summary>
    /// The clinic-booked rate from the selected therapist's effective commission; it is set to null
    /// whenever the selection is cleared.
    /// </summary>
    [ObservableProperty]
    private decimal? _selectedClinicSharePercent;

    [ObservableProperty]
    private TherapistStats? _currentStats;

    /// <summary>
    /// The stats range defaults to the last month up to today. Each change of either end
    /// revalidates the range and reloads the stats.
    /// </summary>
    [ObservableProperty]
    private DateTime _statsFromDate = ClinicClock.Today.AddMonths(-1);

    [ObservableProperty]
    private DateTime _statsToDate = ClinicClock.Today;

    // Range validation — see PaymentsViewModel for the native-binding
    // rationale (no ValidationRule, so a bad range never surfaces as a
    // WPF validation error).
    public string StatsRangeMessage =>
        ReportRange.Validate(StatsFromDate, StatsToDate) ?? "";

    /// <summary>
    /// Empty while the range is invalid, so the range title and the validation message are never
    /// shown together.
    /// </summary>
    public string StatsRangeTitle => StatsRangeMessage.Length == 0
        ? "بازه آمار: " + ReportRange.Title(StatsFromDate, StatsToDate)
        : "";

    /// <summary>
    /// The generated setters only announce the date properties themselves, so the two derived range
    /// properties are raised here. RefreshStatsAsync then clears CurrentStats without calling the
    /// service while the range is invalid.
    /// </summary>
    private void OnStatsRangeChanged()
    {
        OnPropertyChanged(nameof(StatsRangeMessage));
        OnPropertyChanged(nameof(StatsRangeTitle));
        if (SelectedTherapist != null) RefreshStatsAsync(); // skips while invalid
    }

    [ObservableProperty]
    private ObservableCollection<TherapistSettlement> _settlements = new();

    [ObservableProperty]
    private TherapistSettlement? _selectedSettlement;

    [ObservableProperty]
    private TherapistSettlementCalculation? _settlementCalculation;

    /// <summary>
    /// Changing either settlement date clears SettlementCalculation through the partial handlers at
    /// the end of the class.
    /// </summary>
    [ObservableProperty]
    private DateTime _settlementFromDate = ClinicClock.Today.AddMonths(-1);

    [ObservableProperty]
    private DateTime _settlementToDate = ClinicClock.Today;

    [ObservableProperty]
    private bool _isCalculatingSettlement;

    /// <summary>
    /// Plain fields, not observable. LoadTherapistDetailsAsync fills them before
    /// SelectedClinicSharePercent and raises SelectedClinicShareFormatted explicitly, so the
    /// formatted text reads fresh values.
    /// </summary>
    private string? _selectedCommissionSource;
    private decimal? _selectedSelfBookedPercent;

    [ObservableProperty]
    private ObservableCollection<TherapistDocument> _documents = new();

    public TherapistsViewModel(
        ITherapistService therapistService,
        IFileService? fileService = null,
        IOfflineFirstService? offlineFirst = null,
        ISyncService? syncService = null)
    {
        _therapistService = therapistService;
        _fileService = fileService;
        _offlineFirst = offlineFirst;
        _syncService = syncService;
    }

    /// <summary>
    /// False while editing, so the detail panel hides during a form edit. Both OnIsEditingChanged
    /// and OnSelectedTherapistChanged raise it.
    /// </summary>
    public bool HasSelectedTherapist => SelectedTherapist != null && !IsEditing;
    public bool HasSettlementCalculation => SettlementCalculation != null;

    /// <summary>
    /// Counts the filtered list, so it is true when the filter or search hides everything even
    /// though Therapists is not empty.
    /// </summary>
    public bool IsTherapistsEmpty => FilteredTherapists.Count == 0;
    /// <summary>
    /// Raised only from OnSettlementsChanged, so these follow reassignment of Settlements, not adds
    /// or removes on the existing collection.
    /// </summary>
    public bool IsSettlementsEmpty => Settlements.Count == 0;
    public bool HasSettlements => Settlements.Count > 0;

    // true once sync ran (even an empty server result) — see IOfflineFirstService.LastSyncTime.
    private bool IsHydrated => _offlineFirst is null || _offlineFirst.LastSyncTime.HasValue;
    /// <summary>
    /// An empty list before any sync gets its own empty state. For example, with LastSyncTime null
    /// and zero therapists, the icon, title and subtitle switch to the not-yet-synced texts. Once
    /// LastSyncTime has a value, the same zero count shows the generic not-found title with no
    /// subtitle.
    /// </summary>
    private bool IsNotHydratedEmpty => !IsHydrated && Therapists.Count == 0;

    public string EmptyStateIcon => IsNotHydratedEmpty ? "☁️" : "👥";
    public string EmptyStateTitle => IsNotHydratedEmpty
        ? "هنوز همگام‌سازی نشده"
        : "هیچ درمانگری یافت نشد";
    public string EmptyStateSubtitle => IsNotHydratedEmpty
        ? "اطلاعات کلینیک شما روی سرور است و هنوز دریافت نشده."
        : string.Empty;
    /// <summary>
    /// The sync button needs both conditions: nothing hydrated and a sync service present to run
    /// SyncNowAsync.
    /// </summary>
    public bool ShowEmptyStateSync => IsNotHydratedEmpty && _syncService is not null;

    /// <summary>
    /// These counts cover the full Therapists collection and ignore the status filter and the
    /// search text.
    /// </summary>
    public int TotalTherapistsCount => Therapists.Count;
    public int ActiveTherapistsCount => Therapists.Count(t => t.IsActive);
    public int InactiveTherapistsCount => Therapists.Count(t => !t.IsActive);

    /// <summary>
    /// N0 rounds to whole units and uses the current culture's group separator, so 1234567.6 shows
    /// as "1,234,568" under an English culture. A missing stats object shows "-".
    /// </summary>
    public string StatsRevenueFormatted => CurrentStats != null
        ? $"{CurrentStats.TotalRevenue:N0} تومان"
        : "-";

    public string StatsClinicShareFormatted => CurrentStats != null
        ? $"{CurrentStats.ClinicShare:N0} تومان"
        : "-";

    public string StatsTherapistShareFormatted => CurrentStats != null
        ? $"{CurrentStats.TherapistShare:N0} تومان"
        : "-";

    /// <summary>
    /// Combines the rates and the source suffix. With ClinicBooked 30, SelfBooked 25 and source
    /// "catalog", it yields "30٪" plus the self-booked "25٪" part and the catalog suffix. A null
    /// SelectedClinicSharePercent shows "-".
    /// </summary>
    public string SelectedClinicShareFormatted => SelectedClinicSharePercent.HasValue
        ? FormatRates(SelectedClinicSharePercent.Value, _selectedSelfBookedPercent)
          + SourceSuffix(_selectedCommissionSource)
        : "-";

    // reception sees widget sessions at a different (clinic-controlled) cut
    // than the therapist's own cut — show both so there's no second source
    // of truth to contradict the synced config.
    internal static string FormatRates(decimal clinicBooked, decimal? selfBooked)
        => selfBooked.HasValue && selfBooked.Value != clinicBooked
            ? $"{clinicBooked:0.#}٪، ثبت درمانگر {selfBooked.Value:0.#}٪"
            : $"{clinicBooked:0.#}٪";

    // catalog = therapist's admin-approved price; clinic_default = nothing
    // set, the clinic-wide cut applies.
    internal static string SourceSuffix(string? source) => source switch
    {
        "catalog" => " (تعرفه درمانگر)",
        "clinic_default" => " (پیش‌فرض کلینیک)",
        _ => "",
    };

    /// <summary>
    /// Rebuilt as a new collection on every read: first the status filter, then the search. The
    /// query and the name and specialty fields are lowercased with the current culture. Mobile is
    /// matched against the lowercased query without lowercasing it itself. For example, "Psych"
    /// becomes "psych" and matches a Specialty of "Psychology".
    /// </summary>
    public ObservableCollection<Therapist> FilteredTherapists
    {
        get
        {
            var filtered = Therapists.AsEnumerable();

            if (FilterMode == "active")
                filtered = filtered.Where(t => t.IsActive);
            else if (FilterMode == "inactive")
                filtered = filtered.Where(t => !t.IsActive);

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                var query = SearchQuery.ToLower();
                filtered = filtered.Where(t =>
                    t.FullName.ToLower().Contains(query) ||
                    (t.Mobile?.Contains(query) ?? false) ||
                    (t.Specialty?.ToLower().Contains(query) ?? false) ||
                    t.SpecialtyDisplay.ToLower().Contains(query));
            }

            return new ObservableCollection<Therapist>(filtered);
        }
    }

    /// <summary>
    /// Every empty-state property depends on the filtered count, the full count or the hydration
    /// state, so they are raised together wherever any of those can change.
    /// </summary>
    private void NotifyEmptyStateChanged()
    {
        OnPropertyChanged(nameof(IsTherapistsEmpty));
        OnPropertyChanged(nameof(EmptyStateIcon));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateSubtitle));
        OnPropertyChanged(nameof(ShowEmptyStateSync));
    }

    /// <summary>
    /// Replaces the whole list. The selection is then checked by Id rather than by reference, and
    /// cleared if the selected therapist no longer appears, for example after a delete.
    /// </summary>
    [RelayCommand]
    private async Task LoadTherapistsAsync()
    {
        await ExecuteAsync(async () =>
        {
            var therapists = await _therapistService.GetAllAsync();
            Therapists = new ObservableCollection<Therapist>(therapists);

            if (SelectedTherapist != null && !Therapists.Any(t => t.Id == SelectedTherapist.Id))
            {
                SelectedTherapist = null;
            }
        }, "خطا در بارگیری لیست درمانگرها");
    }

    /// <summary>
    /// Reloads after syncing so that the list and the hydration-based empty state reflect the new
    /// data. The reload runs its own nested ExecuteAsync with its own error message.
    /// </summary>
    [RelayCommand]
    private async Task SyncNowAsync()
    {
        if (_syncService is null) return;
        await ExecuteAsync(async () =>
        {
            await _syncService.SyncAsync();
            await LoadTherapistsAsync();
        }, "خطا در همگام‌سازی");
    }

    /// <summary>
    /// Setting SelectedTherapist already starts a detail load, which includes stats, when not
    /// editing. The extra stats refresh is started without awaiting.
    /// </summary>
    [RelayCommand]
    private void SelectTherapist(Therapist? therapist)
    {
        if (therapist == null) return;
        SelectedTherapist = therapist;
        _ = RefreshStatsAsync();
    }

    /// <summary>
    /// IsEditing is true before the selection is cleared, and a null selection loads nothing
    /// anyway. ShowDialog blocks until the form closes, and ShowTherapistFormDialog then resets
    /// both flags.
    /// </summary>
    [RelayCommand]
    private void NewTherapist()
    {
        IsNewTherapist = true;
        IsEditing = true;
        SelectedTherapist = null;
        ClearForm();

        ShowTherapistFormDialog(null);
    }

    /// <summary>
    /// IsEditing is not set here, so assigning the selection loads its details. The dialog gets the
    /// therapist itself; the form fields of this view model are not filled for it.
    /// </summary>
    [RelayCommand]
    private async Task EditTherapistAsync(Therapist? therapist)
    {
        if (therapist == null) return;

        SelectedTherapist = therapist;
        IsNewTherapist = false;
        ShowTherapistFormDialog(therapist);
    }

    /// <summary>
    /// Validation runs before ExecuteAsync, so a missing name or mobile only shows an error. Blank
    /// optional fields are trimmed and saved as null in both branches. If the therapist is not new
    /// and nothing is selected, nothing is persisted, but editing still ends and the list reloads.
    /// </summary>
    [RelayCommand]
    private async Task SaveTherapistAsync()
    {
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
        {
            ShowError("نام و نام خانوادگی الزامی است");
            return;
        }

        if (string.IsNullOrWhiteSpace(Mobile))
        {
            ShowError("شماره موبایل الزامی است");
            return;
        }

        await ExecuteAsync(async () =>
        {
            if (IsNewTherapist)
            {
                // CreatedAt and UpdatedAt each read the clock separately.
                var newTherapist = new Therapist
                {
                    FirstName = FirstName.Trim(),
                    LastName = LastName.Trim(),
                    Mobile = Mobile.Trim(),
                    Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                    NationalId = string.IsNullOrWhiteSpace(NationalId) ? null : NationalId.Trim(),
                    Specialty = string.IsNullOrWhiteSpace(Specialty) ? null : Specialty.Trim(),
                    LicenseNumber = string.IsNullOrWhiteSpace(LicenseNumber) ? null : LicenseNumber.Trim(),
                    Education = string.IsNullOrWhiteSpace(Education) ? null : Education.Trim(),
                    Bio = string.IsNullOrWhiteSpace(Bio) ? null : Bio.Trim(),
                    DefaultSessionFee = DefaultSessionFee,
                    IsActive = IsActive,
                    CreatedAt = ClinicClock.Now,
                    UpdatedAt = ClinicClock.Now
                };

                var created = await _therapistService.CreateAsync(newTherapist);
                // The initial commission needs the Id returned by CreateAsync, so it must come
                // after the create. It takes effect from today.
                await _therapistService.SetCommissionAsync(created.Id, ClinicSharePercent, ClinicClock.Today, "درصد اولیه");
            }
            else if (SelectedTherapist != null)
            {
                // The selected instance is edited in place before UpdateAsync, so the list shows
                // the new values even before the reload.
                SelectedTherapist.FirstName = FirstName.Trim();
                SelectedTherapist.LastName = LastName.Trim();
                SelectedTherapist.Mobile = Mobile.Trim();
                SelectedTherapist.Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim();
                SelectedTherapist.NationalId = string.IsNullOrWhiteSpace(NationalId) ? null : NationalId.Trim();
                SelectedTherapist.Specialty = string.IsNullOrWhiteSpace(Specialty) ? null : Specialty.Trim();
                SelectedTherapist.LicenseNumber = string.IsNullOrWhiteSpace(LicenseNumber) ? null : LicenseNumber.Trim();
                SelectedTherapist.Education = string.IsNullOrWhiteSpace(Education) ? null : Education.Trim();
                SelectedTherapist.Bio = string.IsNullOrWhiteSpace(Bio) ? null : Bio.Trim();
                SelectedTherapist.DefaultSessionFee = DefaultSessionFee;
                SelectedTherapist.IsActive = IsActive;
                SelectedTherapist.UpdatedAt = ClinicClock.Now;

                await _therapistService.UpdateAsync(SelectedTherapist);

                var currentPercent = await _therapistService.GetCurrentCommissionAsync(SelectedTherapist.Id);
                // If the stored rate is 30 and the form says 35, a new commission entry dated
                // today is written. At 30 and 30, no entry is written, so saving without a rate
                // change adds no history.
                if (currentPercent != ClinicSharePercent)
                {
                    await _therapistService.SetCommissionAsync(
                        SelectedTherapist.Id,
                        ClinicSharePercent,
                        ClinicClock.Today,
                        "تغییر درصد"
                    );
                }
            }

            IsEditing = false;
            await LoadTherapistsAsync();
        }, "خطا در ذخیره درمانگر");
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        ClearForm();
    }

    /// <summary>
    /// The reload drops the deleted therapist from the list, and LoadTherapistsAsync clears the
    /// selection if it was that therapist.
    /// </summary>
    [RelayCommand]
    private async Task DeleteTherapistAsync(Therapist? therapist)
    {
        if (therapist == null) return;

        await ExecuteAsync(async () =>
        {
            await _therapistService.DeleteAsync(therapist.Id);
            await LoadTherapistsAsync();
        }, "خطا در حذف درمانگر");
    }

    /// <summary>
    /// Sends the negation of the instance's current flag; the reload then refreshes the active and
    /// inactive counts.
    /// </summary>
    [RelayCommand]
    private async Task ToggleActiveAsync(Therapist? therapist)
    {
        if (therapist == null) return;

        await ExecuteAsync(async () =>
        {
            await _therapistService.SetActiveAsync(therapist.Id, !therapist.IsActive);
            await LoadTherapistsAsync();
        }, "خطا در تغییر وضعیت");
    }

    /// <summary>
    /// IAppointmentService is resolved from the app's services each time the dialog opens. Setting
    /// the selection first loads its details when not editing.
    /// </summary>
    [RelayCommand]
    private void ShowSchedule(Therapist? therapist)
    {
        if (therapist == null) return;
        SelectedTherapist = therapist;

        var appointmentService = App.Current.GetService<IAppointmentService>();
        var dialog = new Views.Therapists.TherapistScheduleDialog(_therapistService, therapist, appointmentService);
        SetDialogOwner(dialog);
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void ShowPayment(Therapist? therapist)
    {
        if (therapist == null) return;
        SelectedTherapist = therapist;

        var dialog = new Views.Therapists.TherapistPaymentDialog(_therapistService, therapist);
        SetDialogOwner(dialog);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The dialog performs the save itself. The list reloads without awaiting, and only when the
    /// dialog returns true and reports SaveCompleted. Both editing flags are reset whatever the
    /// outcome.
    /// </summary>
    private void ShowTherapistFormDialog(Therapist? therapist)
    {
        var dialog = new Views.Therapists.TherapistFormDialog(_therapistService, _fileService, therapist);
        SetDialogOwner(dialog);
        var result = dialog.ShowDialog();
        if (result == true && dialog.SaveCompleted)
        {
            _ = LoadTherapistsAsync();
        }

        IsEditing = false;
        IsNewTherapist = false;
    }

    /// <summary>
    /// Sets Owner only when a loaded MainWindow exists that is not the dialog and has a different
    /// type name. Any exception is swallowed, and the dialog then opens without an owner. In WPF an
    /// owned window stays above its owner and is minimized with it.
    /// </summary>
    private static void SetDialogOwner(Window dialog)
    {
        try
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow == null) return;

            // Never assign a window as its own owner
            if (ReferenceEquals(mainWindow, dialog)) return;

            // Don't set owner if owner is not visible or is a dispose candidate
            if (!mainWindow.IsLoaded) return;

            // Avoid circular ownership between dialogs
            if (mainWindow.GetType().Name == dialog.GetType().Name) return;

            // Only set owner if owner is the MainWindow (not another dialog)
            if (mainWindow is Views.MainWindow)
            {
                dialog.Owner = mainWindow;
            }
        }
        catch
        {
            // Ignore — owner assignment is non-essential
        }
    }

    /// <summary>
    /// Runs the loads in a fixed order inside one ExecuteAsync: stats, commission history,
    /// effective commission, settlements, then documents. An exception at any awaited step skips
    /// the steps after it.
    /// </summary>
    private async Task LoadTherapistDetailsAsync()
    {
        if (SelectedTherapist == null) return;

        await ExecuteAsync(async () =>
        {
            CurrentStats = StatsRangeMessage.Length == 0
                ? await _therapistService.GetStatsAsync(SelectedTherapist.Id, StatsFromDate, StatsToDate)
                : null; // invalid range — UI shows the validation message instead
            await LoadCommissionHistoryAsync(SelectedTherapist.Id);
            var effective = await _therapistService.GetEffectiveCommissionAsync(SelectedTherapist.Id);
            // These two fields must be set before SelectedClinicSharePercent, whose change handler
            // raises the formatted text that reads them. The explicit raise below covers the case
            // where the percent is unchanged.
            _selectedSelfBookedPercent = effective.SelfBooked;
            _selectedCommissionSource = effective.Source;
            SelectedClinicSharePercent = effective.ClinicBooked;
            OnPropertyChanged(nameof(SelectedClinicShareFormatted));

            var settlements = await _therapistService.GetSettlementsAsync(SelectedTherapist.Id);
            Settlements = new ObservableCollection<TherapistSettlement>(settlements);

            if (_fileService != null)
            {
                var docs = await _fileService.GetTherapistDocumentsAsync(SelectedTherapist.Id);
                Documents = new ObservableCollection<TherapistDocument>(docs);
            }
        }, "خطا در بارگیری اطلاعات درمانگر");
    }

    /// <summary>
    /// Has no error handling of its own; it relies on the caller's ExecuteAsync.
    /// </summary>
    private async Task LoadCommissionHistoryAsync(int therapistId)
    {
        var history = await _therapistService.GetCommissionHistoryAsync(therapistId);
        CommissionHistory = new ObservableCollection<TherapistCommission>(history);
    }

    /// <summary>
    /// Also bound as a command. With an invalid range, stats are cleared without calling the
    /// service.
    /// </summary>
    [RelayCommand]
    private async Task RefreshStatsAsync()
    {
        if (SelectedTherapist == null) return;
        if (StatsRangeMessage.Length > 0) { CurrentStats = null; return; } // default QueryValueChanged fires mid-edit

        await ExecuteAsync(async () =>
        {
            CurrentStats = await _therapistService.GetStatsAsync(SelectedTherapist.Id, StatsFromDate, StatsToDate);
        }, "خطا در بارگیری آمار");
    }

    /// <summary>
    /// IsCalculatingSettlement is set around the call and reset once ExecuteAsync returns.
    /// </summary>
    [RelayCommand]
    private async Task CalculateSettlementAsync()
    {
        if (SelectedTherapist == null) return;

        IsCalculatingSettlement = true;
        await ExecuteAsync(async () =>
        {
            SettlementCalculation = await _therapistService.CalculateSettlementAsync(
                SelectedTherapist.Id,
                SettlementFromDate,
                SettlementToDate
            );
        }, "خطا در محاسبه تسویه حساب");
        IsCalculatingSettlement = false;
    }

    /// <summary>
    /// Returns early until a calculation exists. The new settlement starts as "pending" with
    /// nothing paid. Clearing the calculation afterwards means creating another one requires a new
    /// calculation first.
    /// </summary>
    [RelayCommand]
    private async Task CreateSettlementAsync()
    {
        if (SelectedTherapist == null || SettlementCalculation == null) return;

        await ExecuteAsync(async () =>
        {
            // The settlement copies the last calculation but takes the period from the current
            // date pickers. Changing the dates clears the calculation, so both always match.
            var settlement = new TherapistSettlement
            {
                TherapistId = SelectedTherapist.Id,
                PeriodStart = SettlementFromDate,
                PeriodEnd = SettlementToDate,
                TotalRevenue = SettlementCalculation.TotalRevenue,
                ClinicShare = SettlementCalculation.ClinicShare,
                TherapistShare = SettlementCalculation.TherapistShare,
                AmountDue = SettlementCalculation.AmountDue,
                AmountPaid = 0,
                Status = "pending",
                SessionCount = SettlementCalculation.SessionCount,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now
            };

            await _therapistService.CreateSettlementAsync(settlement);

            var settlements = await _therapistService.GetSettlementsAsync(SelectedTherapist.Id);
            Settlements = new ObservableCollection<TherapistSettlement>(settlements);

            SettlementCalculation = null;
        }, "خطا در ایجاد تسویه حساب");
    }

    /// <summary>
    /// Marks the settlement fully paid: a due amount of 2,500,000 sets AmountPaid to 2,500,000. The
    /// passed instance is changed before saving, and the list reloads only when a therapist is
    /// selected.
    /// </summary>
    [RelayCommand]
    private async Task PaySettlementAsync(TherapistSettlement? settlement)
    {
        if (settlement == null) return;

        await ExecuteAsync(async () =>
        {
            settlement.AmountPaid = settlement.AmountDue;
            settlement.Status = "paid";
            settlement.PaidAt = ClinicClock.Now;
            settlement.UpdatedAt = ClinicClock.Now;

            await _therapistService.UpdateSettlementAsync(settlement);

            if (SelectedTherapist != null)
            {
                var settlements = await _therapistService.GetSettlementsAsync(SelectedTherapist.Id);
                Settlements = new ObservableCollection<TherapistSettlement>(settlements);
            }
        }, "خطا در ثبت پرداخت");
    }

    /// <summary>
    /// Resets the form to the same defaults the field initializers use, including the clinic-wide
    /// commission.
    /// </summary>
    private void ClearForm()
    {
        FirstName = string.Empty;
        LastName = string.Empty;
        Mobile = string.Empty;
        Email = string.Empty;
        NationalId = string.Empty;
        Specialty = string.Empty;
        LicenseNumber = string.Empty;
        Education = string.Empty;
        Bio = string.Empty;
        DefaultSessionFee = 0m;
        IsActive = true;
        ClinicSharePercent = ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;
    }

    /// <summary>
    /// Fires when Therapists is reassigned; raises everything derived from the list.
    /// </summary>
    partial void OnTherapistsChanged(ObservableCollection<Therapist> value)
    {
        OnPropertyChanged(nameof(FilteredTherapists));
        OnPropertyChanged(nameof(TotalTherapistsCount));
        OnPropertyChanged(nameof(ActiveTherapistsCount));
        OnPropertyChanged(nameof(InactiveTherapistsCount));
        NotifyEmptyStateChanged();
    }

    /// <summary>
    /// A null selection clears the share percent, and its handler then shows "-". Details load only
    /// when not editing, which is why EditTherapistAsync still loads them and NewTherapist does
    /// not.
    /// </summary>
    partial void OnSelectedTherapistChanged(Therapist? value)
    {
        OnPropertyChanged(nameof(HasSelectedTherapist));
        if (value == null) SelectedClinicSharePercent = null;
        if (value != null && !IsEditing)
        {
            _ = LoadTherapistDetailsAsync();
        }
    }

    /// <summary>
    /// Editing hides the detail panel, so HasSelectedTherapist must be re-evaluated.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasSelectedTherapist));
    }

    /// <summary>
    /// The filtered list and everything that counts it depend on the search text.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        OnPropertyChanged(nameof(FilteredTherapists));
        NotifyEmptyStateChanged();
    }

    /// <summary>
    /// Same fan-out as for the search text.
    /// </summary>
    partial void OnFilterModeChanged(string value)
    {
        OnPropertyChanged(nameof(FilteredTherapists));
        NotifyEmptyStateChanged();
    }

    /// <summary>
    /// Keeps the formatted rate in step with the percent.
    /// </summary>
    partial void OnSelectedClinicSharePercentChanged(decimal? value)
    {
        OnPropertyChanged(nameof(SelectedClinicShareFormatted));
    }

    /// <summary>
    /// The three formatted amounts show "-" when stats are cleared.
    /// </summary>
    partial void OnCurrentStatsChanged(TherapistStats? value)
    {
        OnPropertyChanged(nameof(StatsRevenueFormatted));
        OnPropertyChanged(nameof(StatsClinicShareFormatted));
        OnPropertyChanged(nameof(StatsTherapistShareFormatted));
    }

    /// <summary>
    /// Both range ends share one handler so validation and refresh stay identical.
    /// </summary>
    partial void OnStatsFromDateChanged(DateTime value)
    {
        OnStatsRangeChanged();
    }

    partial void OnStatsToDateChanged(DateTime value)
    {
        OnStatsRangeChanged();
    }

    /// <summary>
    /// Keeps the empty and non-empty flags in step with the reassigned list.
    /// </summary>
    partial void OnSettlementsChanged(ObservableCollection<TherapistSettlement> value)
    {
        OnPropertyChanged(nameof(IsSettlementsEmpty));
        OnPropertyChanged(nameof(HasSettlements));
    }

    /// <summary>
    /// Shows or hides the create-settlement part of the view.
    /// </summary>
    partial void OnSettlementCalculationChanged(TherapistSettlementCalculation? value)
    {
        OnPropertyChanged(nameof(HasSettlementCalculation));
    }

    /// <summary>
    /// Either date edit discards the calculation, so the user must recalculate before
    /// CreateSettlementAsync, which returns early while it is null.
    /// </summary>
    partial void OnSettlementFromDateChanged(DateTime value)
    {
        SettlementCalculation = null;
    }

    partial void OnSettlementToDateChanged(DateTime value)
    {
        SettlementCalculation = null;
    }
}
