/*
 * A modal WPF dialog that gathers a client, date, start time, duration, room and either a
 * therapist (consultation) or a clinic service, then books the appointment and, for unlocked
 * bookings, takes payment first. The constructor stores prefills, and the Loaded handler fills the
 * room and therapist lists, the presence schedule, time bounds and the day's room conflicts before
 * applying those prefills. Each control handler updates its matching _selected* field and then
 * calls some mix of time-bound, therapist-order, room-availability, summary and validation
 * refreshes. Saving revalidates, runs a server conflict check, collects payment, creates the
 * appointment and links or recovers any card charge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClinicManager.App.Views.Clients;
using ClinicManager.Core.Models;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Scheduling;
using Microsoft.EntityFrameworkCore;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Core.Helpers;

namespace ClinicManager.App.Views.Appointments
{
    /// <summary>
    /// Dialog for creating new appointments
    /// </summary>
    public partial class NewAppointmentDialog : Window
    {
        /// <summary>
        /// These four services come in through the constructor; the dialog never replaces them.
        /// </summary>
        private readonly IAppointmentService _appointmentService;
        private readonly IClientService _clientService;
        private readonly IRoomService _roomService;
        private readonly IClinicService _clinicService;
        /// <summary>
        /// These three are resolved from the application container in the constructor rather than
        /// passed in.
        /// </summary>
        private readonly ITherapistService _therapistService;
        private readonly IPaymentService _paymentService;
        private readonly IPosService _posService;
        /// <summary>
        /// Set and cleared only by Confirm_Click so a second click during an awaited save returns
        /// immediately.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// These mirror the current control selections; ValidateForm, the summary and the save path
        /// read these fields, not the controls, so every selection handler must keep them in step.
        /// </summary>
        private Client? _selectedClient;
        private Room? _selectedRoom;
        private Therapist? _selectedTherapist;
        private ClinicalService? _selectedService;
        private DateTime? _selectedDate;
        private TimeSpan? _selectedTime;
        /// <summary>
        /// When true and active clinic services exist, LoadDataAsync switches the form to service
        /// mode after the lists are loaded.
        /// </summary>
        private readonly bool _initInServiceMode;
        /// <summary>
        /// Used only in service mode; an id not found among the active services leaves the service
        /// combo unselected, and no id at all selects the first service.
        /// </summary>
        private readonly int? _preselectedServiceId;

        // Prefill values are kept until LoadDataAsync has populated the
        // room and therapist lists, then applied.
        private bool _pickerLoaded;
        private DateTime? _prefilledDate;
        private TimeSpan? _prefilledTime;
        private int? _prefilledRoomId;
        private int? _prefilledTherapistId;
        /// <summary>
        /// When set, the therapist list is narrowed to this one id, the combo is disabled, the
        /// payment dialog is skipped and the commission origin defaults to index 1.
        /// </summary>
        private readonly int? _lockedTherapistId;
        /// <summary>
        /// The entry picked from the selected therapist's own catalog; when non-null its duration
        /// and fee take precedence over the therapist's defaults.
        /// </summary>
        private TherapyServiceDefinition? _selectedTherapyService;
        /// <summary>
        /// True only while LoadTherapyServices refills the catalog combo, so the resulting
        /// selection change does not clear _durationTouchedByUser.
        /// </summary>
        private bool _initializingTherapyServices;
        /// <summary>
        /// Tag value that marks the free-entry duration item; when it is selected,
        /// GetSelectedDuration parses DurationCustomTextBox instead of using the tag.
        /// </summary>
        private const int CustomDurationTag = -1;
        /// <summary>
        /// Once true, ApplyTherapistDefaultDuration leaves the duration alone; choosing another
        /// therapy service resets it to false.
        /// </summary>
        private bool _durationTouchedByUser;
        /// <summary>
        /// Raised around programmatic duration selections so DurationCombo_SelectionChanged does
        /// not mistake them for a user change.
        /// </summary>
        private bool _applyingTherapistDuration;

        /// <summary>
        /// Read by the caller after the dialog closes. It can also be set when DialogResult is
        /// false: in the card-charged failure path it holds the appointment the receipt turned out
        /// to be linked to.
        /// </summary>
        public Appointment? CreatedAppointment { get; private set; }
        /// <summary>
        /// Set when a payment or card receipt is persisted, including the failure paths that close
        /// the dialog with DialogResult false.
        /// </summary>
        public Payment? CreatedPayment { get; private set; }

        // Date picker limits: browseable one year back for historical edits,
        // forward up to the shared booking window.
        public DateTime MinDate => ClinicManager.Core.Time.ClinicClock.Today.AddYears(-1);
        /// <summary>
        /// Bound through DataContext = this, together with MinDate, to limit the date picker.
        /// </summary>
        public DateTime MaxDate => PersianCalendarHelper.GetMaxBookingDate(3);

        private List<Room> _rooms = new();
        private List<Therapist> _therapists = new();
        private List<ClinicalService> _services = new();
        private List<Client> _clients = new();
        /// <summary>
        /// Appointments on the selected date only; used solely to compute room conflicts.
        /// </summary>
        private List<Appointment> _existingAppointments = new();
        /// <summary>
        /// Room id to "free at the selected slot". Ids that are missing are read as free through
        /// GetValueOrDefault(..., true).
        /// </summary>
        private Dictionary<int, bool> _roomAvailability = new();
        /// <summary>
        /// The room combo's items, in DisplayOrder. Availability flags are written onto these
        /// objects so the combo text updates through change notification.
        /// </summary>
        private List<RoomOption> _roomOptions = new();
        /// <summary>
        /// Presence schedule, working days and holidays for the therapist picker; meaningful only
        /// while _pickerLoaded is true.
        /// </summary>
        private LocalPresenceSchedule _pickerPresence = new();
        /// <summary>
        /// Non-deleted appointments of the visible therapists from today up to, but not including,
        /// today + 14 days; input to the first-free ranking.
        /// </summary>
        private List<Appointment> _pickerAppointments = new();

        /// <summary>
        /// Wrapper around a Room for the combo box with availability indicator
        /// </summary>
        private sealed class RoomOption : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// The wrapped room is fixed for the option's lifetime; only the availability flag
            /// changes.
            /// </summary>
            public Room Room { get; }

            /// <summary>
            /// Starts as available, so a freshly built option shows the plain room name until
            /// UpdateRoomButtonStates runs.
            /// </summary>
            private bool _isAvailable = true;
            public bool IsAvailable
            {
                get => _isAvailable;
                set
                {
                    // Skipping equal values avoids re-raising notifications every time
                    // availability is recomputed.
                    if (_isAvailable == value) return;
                    _isAvailable = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsAvailable)));
                    // DisplayName is derived from IsAvailable, so it is announced too; otherwise
                    // the combo would keep showing the old label.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisplayName)));
                }
            }

            /// <summary>
            /// An unavailable room keeps its name with a marker suffix appended, so it stays
            /// selectable but visibly booked.
            /// </summary>
            public string DisplayName => IsAvailable ? Room.Name : $"{Room.Name} (رزرو‌شده)";

            public RoomOption(Room room)
            {
                Room = room;
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// All prefill arguments are optional. Date is applied at once, time, room and therapist
        /// after loading, and the locked id also limits what LoadTherapists shows.
        /// </summary>
        public NewAppointmentDialog(
            IAppointmentService appointmentService,
            IClientService clientService,
            IRoomService roomService,
            IClinicService clinicService,
            Client? preSelectedClient = null,
            DateTime? prefilledDate = null,
            TimeSpan? prefilledTime = null,
            int? prefilledRoomId = null,
            int? prefilledTherapistId = null,
            int? lockedTherapistId = null,
            bool isServiceMode = false,
            int? preselectedServiceId = null)
        {
            InitializeComponent();
            // Set after InitializeComponent so the date picker bindings pick up MinDate and
            // MaxDate from this window.
            DataContext = this; // Binding MinDate and MaxDate

            _appointmentService = appointmentService;
            _clientService = clientService;
            _roomService = roomService;
            _clinicService = clinicService;
            _prefilledDate = prefilledDate;
            _prefilledTime = prefilledTime;
            _prefilledRoomId = prefilledRoomId;
            _prefilledTherapistId = prefilledTherapistId;
            _lockedTherapistId = lockedTherapistId;
            // A locked staff member's own booking defaults to the second commission origin.
            CommissionOriginCombo.SelectedIndex = lockedTherapistId.HasValue ? 1 : 0;
            _initInServiceMode = isServiceMode;
            _preselectedServiceId = preselectedServiceId;

            // Locked mode replaces the subtitle with a notice that the booking is for the user
            // alone and needs no payment.
            if (_lockedTherapistId.HasValue)
            {
                SubtitleText.Text = "نوبت فقط برای خودتان ثبت می‌شود — بدون نیاز به پرداخت";
            }

            _therapistService = App.Current.GetService<ITherapistService>();
            _paymentService = App.Current.GetService<IPaymentService>();
            _posService = App.Current.GetService<IPosService>();

            // Runs before anything reads the duration, so GetSelectedDuration returns the selected
            // item (45 by default) rather than its own fallback.
            PopulateDurationOptions();

            // Default the date to the prefilled one or today.
            var headerDate = _prefilledDate ?? ClinicManager.Core.Time.ClinicClock.Today;
            // The header date defaults to the prefilled date, or to today's clinic date when none
            // is given.
            DatePicker.SelectedDate = headerDate;
            _selectedDate = headerDate;

            // Pre-select client if provided
            if (preSelectedClient != null)
            {
                // Safe during construction because ConfirmButton already exists after
                // InitializeComponent, so ValidateForm can run.
                SelectClient(preSelectedClient);
            }

            // Loading is deferred to Loaded; LoadDataAsync catches its own exceptions, so this
            // async lambda does not throw into the dispatcher.
            Loaded += async (s, e) => await LoadDataAsync();
        }

        /// <summary>
        /// Load rooms, therapists, and other data
        /// </summary>
        private async Task LoadDataAsync()
        {
            // One try covers the whole load: a failure at any step shows the error and skips every
            // later step, including prefills and service loading.
            try
            {
                // Load rooms
                var allRooms = await _roomService.GetAllAsync();
                // Inactive rooms are dropped here, and RoomIsRequired counts this filtered list,
                // so a clinic whose rooms are all inactive books without a room.
                _rooms = allRooms.Where(r => r.IsActive).ToList();
                LoadRooms();

                // Load therapists (active only)
                _therapists = await _therapistService.GetActiveAsync();
                LoadTherapists();

                // Load the presence schedule and upcoming appointments so
                // the same therapist logic used in the dashboard
                // controls which therapists, dates and times are pickable.
                await LoadPickerScheduleAsync();

                // Load working hours for the selected date and configure time picker
                var initialDate = (_selectedDate ?? ClinicManager.Core.Time.ClinicClock.Today).Date;

                // With the presence schedule loaded, time bounds come from the therapist window
                // logic. Otherwise the clinic's working hours for the date are used.
                if (_pickerLoaded)
                {
                    ApplyEffectiveTimeBounds();
                }
                else
                {
                    // A per-date record is tried first. When it is null, the clinic's weekly
                    // working-day setting is resolved for that date and wrapped in a WorkingHours.
                    var workingDay = await _clinicService.GetWorkingHoursAsync(initialDate);
                    if (workingDay == null)
                    {
                        var clinic = await _clinicService.GetClinicAsync();
                        if (clinic != null)
                        {
                            var resolved = ClinicManager.Core.Scheduling.ClinicWorkingWeek.ForDay(clinic.WorkingDays, initialDate);
                            workingDay = new WorkingHours
                            {
                                IsWorkingDay = resolved.IsWorkingDay,
                                StartTime = resolved.StartTime,
                                EndTime = resolved.EndTime,
                                BreakStartTime = resolved.BreakStartTime,
                                BreakEndTime = resolved.BreakEndTime
                            };
                        }
                    }
                    if (workingDay != null)
                    {
                        // A day off opens the picker to 00:00–23:59, but IsOutsideWorkingWindow
                        // still rejects such a day at save time.
                        if (workingDay.IsWorkingDay)
                        {
                            TimePicker.MinTime = workingDay.StartTime;
                            TimePicker.MaxTime = workingDay.EndTime;
                        }
                        else
                        {
                            TimePicker.MinTime = TimeSpan.Zero;
                            TimePicker.MaxTime = new TimeSpan(23, 59, 0);
                        }
                        // Opening time is the default start only when it precedes closing. For
                        // example, 09:00–17:00 gives 09:00, while a record with equal start and
                        // end falls back to 08:00.
                        var defaultTime = workingDay.StartTime < workingDay.EndTime
                            ? workingDay.StartTime
                            : new TimeSpan(8, 0, 0);
                        TimePicker.SelectedTime = defaultTime;
                        _selectedTime = defaultTime;
                    }
                }
                // Load the day's appointments for room availability.
                await LoadExistingAppointmentsAsync();

                // A prefilled time overrides the default chosen above.
                if (_prefilledTime.HasValue)
                {
                    TimePicker.SelectedTime = _prefilledTime.Value;
                    _selectedTime = _prefilledTime.Value;
                }

                // Apply room / therapist prefills now that both combos
                // have their items.
                if (_prefilledRoomId.HasValue)
                {
                    // Looked up among the combo's options; an unknown id leaves the first room
                    // that LoadRooms selected.
                    var roomOption = _roomOptions.FirstOrDefault(o => o.Room.Id == _prefilledRoomId.Value);
                    if (roomOption != null) RoomCombo.SelectedItem = roomOption;
                }
                if (_prefilledTherapistId.HasValue)
                {
                    // A prefilled therapist that is inactive or deleted is not in the filtered
                    // combo items; it is still found here in the raw list.
                    var pre = _therapists.FirstOrDefault(t => t.Id == _prefilledTherapistId.Value);
                    if (pre != null) TherapistCombo.SelectedItem = pre;
                }

                if (_lockedTherapistId.HasValue)
                {
                    // Runs after the therapist prefill, so the lock wins over any prefilled
                    // therapist.
                    ApplyTherapistLock();
                }

                try
                {
                    // Scope the context to this block; the combo only needs the loaded list.
                    using var db = App.Current.GetService<IDbContextFactory<ClinicManager.Data.ClinicDbContext>>().CreateDbContext();
                    // A short-lived context reads active, non-deleted clinic services without
                    // tracking. Any failure is swallowed into an empty list, which hides the type
                    // selector.
                    _services = await db.ClinicServices.AsNoTracking().Where(s => s.IsActive && !s.IsDeleted).ToListAsync();
                }
                catch
                {
                    _services = new List<ClinicalService>();
                }

                if (_services.Count > 0)
                {
                    AppointmentTypeSelectorBorder.Visibility = Visibility.Visible;
                    ServiceCombo.ItemsSource = _services;

                    // Service mode also relabels the therapist title, because a therapist is
                    // optional there.
                    if (_initInServiceMode)
                    {
                        TypeServiceRadio.IsChecked = true;
                        ServiceSelectionPanel.Visibility = Visibility.Visible;
                        TherapistTitleText.Text = "👨\u200D⚕\uFE0F اپراتور / مشاور (اختیاری)";

                        if (_preselectedServiceId.HasValue)
                        {
                            var preSvc = _services.FirstOrDefault(s => s.Id == _preselectedServiceId.Value);
                            if (preSvc != null)
                            {
                                ServiceCombo.SelectedItem = preSvc;
                            }
                        }
                        else
                        {
                            // Without a preselected id, the first active service is chosen.
                            ServiceCombo.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    AppointmentTypeSelectorBorder.Visibility = Visibility.Collapsed;
                    ServiceSelectionPanel.Visibility = Visibility.Collapsed;
                }

                // Drawn once at the end so the summary reflects the prefilled date and time.
                UpdateSummary();
            }
            catch (Exception ex)
            {
                ShowError("خطا در بارگذاری: " + Infrastructure.UserFacingError.Safe(ex));
            }
        }

        /// <summary>
        /// Load rooms into combo box, ordered by DisplayOrder.
        /// </summary>
        private void LoadRooms()
        {
            // Rebuilding the options resets every availability flag to true, so availability has
            // to be recomputed after any reload.
            _roomOptions = _rooms.OrderBy(r => r.DisplayOrder).Select(r => new RoomOption(r)).ToList();
            RoomCombo.ItemsSource = _roomOptions;

            // With no active rooms the combo is hidden and RoomIsRequired is false, so validation
            // does not ask for a room.
            if (_roomOptions.Count == 0)
            {
                NoRoomText.Visibility = Visibility.Visible;
                RoomCombo.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoRoomText.Visibility = Visibility.Collapsed;
                RoomCombo.Visibility = Visibility.Visible;
                // The first room by DisplayOrder is preselected, which raises
                // RoomCombo_SelectionChanged and fills _selectedRoom.
                RoomCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Load therapists into combo box
        /// </summary>
        private void LoadTherapists()
        {
            // Same filter as the ids in LoadPickerScheduleAsync: active, not deleted and, in
            // locked mode, only the locked therapist.
            var visible = _therapists
                .Where(t => t.IsActive && !t.IsDeleted
                    && (!_lockedTherapistId.HasValue || t.Id == _lockedTherapistId.Value))
                .OrderBy(t => t.DisplayOrder)
                .ToList();
            TherapistCombo.ItemsSource = visible;

            if (!visible.Any())
            {
                NoTherapistText.Visibility = Visibility.Visible;
                TherapistCombo.Visibility = Visibility.Collapsed;
                TherapistInfoText.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoTherapistText.Visibility = Visibility.Collapsed;
                TherapistCombo.Visibility = Visibility.Visible;
                // No therapist is preselected, so in consultation mode the confirm button stays
                // disabled until one is picked.
                TherapistCombo.SelectedIndex = -1; // No default selection
            }
        }

        /// <summary>
        /// Load existing appointments for selected date
        /// </summary>
        private async Task LoadExistingAppointmentsAsync()
        {
            // Without a date there is nothing to query; the previous list and availability are
            // kept.
            if (!_selectedDate.HasValue)
                return;

            try
            {
                // On failure, _existingAppointments and room flags keep their previous values.
                _existingAppointments = await _appointmentService.GetByDateAsync(_selectedDate.Value);
                UpdateRoomAvailability();
            }
            catch
            {
                // Silently fail - room availability won't be shown
            }
        }

        /// <summary>
        /// Loads the presence schedule and the next two weeks of appointments for the visible
        /// therapists, then sets _pickerLoaded. That flag switches time bounds and the save-time
        /// working-hours check to the therapist-based logic.
        /// </summary>
        private async Task LoadPickerScheduleAsync()
        {
            try
            {
                using var db = App.Current.GetService<IDbContextFactory<ClinicManager.Data.ClinicDbContext>>().CreateDbContext();
                _pickerPresence = await LocalPresenceSchedule.LoadAsync(db);
                var ids = _therapists.Where(t => t.IsActive && !t.IsDeleted
                    && (!_lockedTherapistId.HasValue || t.Id == _lockedTherapistId.Value))
                    .Select(t => t.Id).ToArray();
                var today = ClinicManager.Core.Time.ClinicClock.Today;
                // The window is half-open: for a 14-day span it covers today through today + 13.
                var end = today.AddDays(14);
                var appointments = await db.Appointments.AsNoTracking()
                    .Where(a => ids.Contains(a.TherapistId) && !a.IsDeleted && a.AppointmentDate >= today && a.AppointmentDate < end)
                    .ToListAsync();
                _pickerAppointments = appointments;
                _pickerLoaded = true;
                RefreshTherapistOrder();
                ApplyEffectiveTimeBounds();
            }
            catch
            {
                // On failure the form keeps working on clinic hours; the picker shows a load error
                // instead of rankings.
                _pickerLoaded = false;
                TherapistCombo.SetLoadError("بارگذاری وقت خالی انجام نشد؛ فرم را دوباره باز کنید");
            }
        }

        /// <summary>
        /// Returns true when the selected time had to change to fit the new bounds, letting callers
        /// refresh room availability and the summary only then. Returns false without doing
        /// anything before the schedule is loaded.
        /// </summary>
        private bool ApplyEffectiveTimeBounds()
        {
            if (!_pickerLoaded || TimePicker == null) return false;
            var day = (_selectedDate ?? ClinicManager.Core.Time.ClinicClock.Today).Date;
            // With no therapist selected, id 0 is passed to WorkingWindow.
            var hours = TherapistFirstFree.WorkingWindow(
                _selectedTherapist?.Id ?? 0, day,
                _pickerPresence.Availability,
                _pickerPresence.WorkingDays,
                _pickerPresence.Holidays);
            // Presence windows are consulted only for a selected therapist.
            var windows = _selectedTherapist is null
                ? Array.Empty<PresenceWindow>()
                : _pickerPresence.For(_selectedTherapist.Id, day).Windows;
            TimeSpan minTime; TimeSpan maxTime;
            // When both exist, the bounds are their union. For example, hours 09:00–17:00 with
            // presence 08:30–12:00 and 14:00–18:00 give 08:30–18:00.
            if (hours is not null && windows.Count > 0)
            {
                var firstPresence = windows.Min(w => w.Start);
                var lastPresence = windows.Max(w => w.End);
                minTime = firstPresence < hours.StartTime ? firstPresence : hours.StartTime;
                maxTime = lastPresence > hours.EndTime ? lastPresence : hours.EndTime;
            }
            else if (hours is not null)
            {
                minTime = hours.StartTime;
                maxTime = hours.EndTime;
            }
            else if (windows.Count > 0)
            {
                minTime = windows.Min(w => w.Start);
                maxTime = windows.Max(w => w.End);
            }
            else
            {
                // With neither hours nor presence, the picker is left open for the whole day.
                minTime = TimeSpan.Zero;
                maxTime = new TimeSpan(23, 59, 0);
            }
            var preservedTime = _selectedTime;
            // A time inside the bounds is kept; an out-of-range or missing time snaps to the
            // opening bound. For example, 07:00 with bounds 08:30–18:00 becomes 08:30.
            var adjustedTime = preservedTime is { } value && value >= minTime && value <= maxTime ? value : minTime;
            // MinTime is dropped to zero before MaxTime is raised or lowered and then set to its
            // real value, so at no step does MinTime exceed MaxTime, whichever way the window
            // moves.
            TimePicker.MinTime = TimeSpan.Zero;
            TimePicker.MaxTime = maxTime;
            TimePicker.MinTime = minTime;
            TimePicker.SelectedTime = adjustedTime;
            _selectedTime = adjustedTime;
            // A null previous time also counts as shifted, since it becomes minTime.
            return preservedTime != adjustedTime;
        }

        // Re-rank therapists by their first free slot for the current duration.
        private void RefreshTherapistOrder()
        {
            // Does nothing before the schedule loads, and while the XAML is still building the
            // combo.
            if (!_pickerLoaded || TherapistCombo == null) return;
            // Each therapist is ranked by the first free slot long enough for the current
            // duration, searching 14 days from the current clinic time; the locked id limits the
            // result in locked mode.
            var entries = TherapistFirstFree.Calculate(
                _therapists,
                _pickerPresence.Availability,
                _pickerPresence.WorkingDays,
                _pickerPresence.Holidays,
                _pickerAppointments,
                GetSelectedDuration(),
                ClinicManager.Core.Time.ClinicClock.Now,
                14,
                _lockedTherapistId);
            TherapistCombo.SetEntries(entries);
            // Rankings change with duration and date, so presence labels are refreshed along with
            // them.
            RefreshTherapistPresence();
        }

        // Shows whether the selected date is a presence (work) day or a
        // day off, and flags a selected time that's outside the
        // therapist's presence window, so an out-of-presence slot is a
        // visible decision before saving.
        private void RefreshTherapistPresence()
        {
            if (!_pickerLoaded || PresenceInfoText == null) return;
            var day = (_selectedDate ?? ClinicManager.Core.Time.ClinicClock.Today).Date;
            // Builds one entry per therapist for the chosen day; ToDictionary requires therapist
            // ids to be unique.
            var presence = _therapists.ToDictionary(t => t.Id, t => _pickerPresence.For(t.Id, day));
            TherapistCombo.SetPresence(presence);
            // The extra line is appended only when Outside reports that the span from the start to
            // start + duration lies outside the therapist's presence. The save itself is decided
            // by IsOutsideWorkingWindow.
            if (_selectedTherapist is not null && presence.TryGetValue(_selectedTherapist.Id, out var p))
            {
                PresenceInfoText.Text = "حضور در روز انتخاب‌شده: " + p.Label +
                    (_selectedTime is { } time &&
                     p.Outside(time, time.Add(TimeSpan.FromMinutes(GetSelectedDuration())))
                        ? "\nزمان انتخاب‌شده خارج از برنامه حضور است؛ ساعت کاری هنگام ثبت بررسی می‌شود." : "");
            }
            else PresenceInfoText.Text = "";
        }

        private void TherapistPicker_FirstFreeSelected(object sender, TherapistFirstFreeEntry entry)
        {
            // Entries without a found date and start have no slot to jump to.
            if (!entry.FirstFreeDate.HasValue || !entry.FirstFreeStart.HasValue) return;
            // Marked as touched so the therapist change below does not swap in that therapist's
            // default length, which would no longer match the slot that was found.
            _durationTouchedByUser = true;
            TherapistCombo.SelectedItem = entry.Therapist;
            _selectedDate = entry.FirstFreeDate.Value;
            _selectedTime = entry.FirstFreeStart.Value;
            DatePicker.SelectedDate = _selectedDate;
            // Bounds are recomputed for the new therapist and date; this may clamp _selectedTime,
            // and the next line copies the result back into the picker.
            ApplyEffectiveTimeBounds();
            TimePicker.SelectedTime = _selectedTime.Value;
            RefreshTherapistPresence();
            UpdateRoomAvailability();
            UpdateSummary();
            ValidateForm();
        }

        /// <summary>
        /// Update room availability based on current _rooms list and _existingAppointments.
        /// </summary>
        private void UpdateRoomAvailability()
        {
            // Rebuilt from scratch each call, so rooms removed from _rooms drop out.
            _roomAvailability.Clear();

            // Without both date and time every room counts as free, and the method returns before
            // the option flags are touched.
            if (!_selectedDate.HasValue || !_selectedTime.HasValue)
            {
                foreach (var room in _rooms)
                {
                    _roomAvailability[room.Id] = true;
                }
                return;
            }

            var duration = GetSelectedDuration();
            var startTime = _selectedTime.Value;
            // For example, a 10:30 start with a 45-minute duration gives an end of 11:15.
            var endTime = startTime.Add(TimeSpan.FromMinutes(duration));

            foreach (var room in _rooms)
            {
                // A half-open overlap test that ignores cancelled and no-show rows. An existing
                // 10:00–11:00 booking blocks a 10:45 start but not an 11:00 start, because 11:00 >
                // 11:00 is false. Only the room is compared here; therapist clashes are left to
                // the server check.
                var conflicting = _existingAppointments.Any(a =>
                    a.RoomId == room.Id &&
                    a.Status != "cancelled" &&
                    a.Status != "no_show" &&
                    a.StartTime < endTime && a.EndTime > startTime);

                _roomAvailability[room.Id] = !conflicting;
            }

            UpdateRoomButtonStates();
        }

        private void UpdateRoomButtonStates()
        {
            var anyConflict = false;
            // The selection is captured before the flags change so it can be checked against the
            // new availability.
            var selectedOption = RoomCombo.SelectedItem as RoomOption;
            foreach (var option in _roomOptions)
            {
                var isAvailable = _roomAvailability.GetValueOrDefault(option.Room.Id, true);
                option.IsAvailable = isAvailable;
                if (!isAvailable) anyConflict = true;
            }

            // If the user-selected room is now conflicting, fall back to the
            // first free one so save doesn't silently go through with a
            // double-booked room.
            if (selectedOption != null && !selectedOption.IsAvailable)
            {
                // When every room is taken, firstFree is null and the selection is cleared,
                // leaving _selectedRoom null so validation blocks saving while rooms are required.
                var firstFree = _roomOptions.FirstOrDefault(o => o.IsAvailable);
                RoomCombo.SelectedItem = firstFree;
            }

            if (anyConflict)
            {
                AvailabilityWarningText.Text = "برخی اتاق‌ها در این زمان رزرو شده‌اند";
                AvailabilityWarning.Visibility = Visibility.Visible;
            }
            else
            {
                AvailabilityWarning.Visibility = Visibility.Collapsed;
            }
        }

        private void RoomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rooms are wrapped in RoomOption, so the room is unwrapped here; a cleared selection
            // yields null.
            _selectedRoom = (RoomCombo.SelectedItem as RoomOption)?.Room;
            ValidateForm();
        }

        private void TherapistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedTherapist = TherapistCombo.SelectedItem as Therapist;
            // Bounds depend on the selected therapist, so they are recomputed first; the other
            // refreshes then see the clamped time.
            var orderShifted = ApplyEffectiveTimeBounds();
            RefreshTherapistPresence();
            // Reloading the catalog selects its first entry, and that selection can replace the
            // duration through TherapyServiceCombo_SelectionChanged.
            LoadTherapyServices();
            UpdateTherapistInfo();
            ApplyTherapistDefaultDuration();
            // ApplyTherapistDefaultDuration refreshes availability itself when it runs; this
            // covers a time shift when the duration was user-set.
            if (orderShifted)
            {
                UpdateRoomAvailability();
                UpdateSummary();
            }
            ValidateForm();
        }

        private void LoadTherapyServices()
        {
            // The combo may not exist yet when a selection fires during XAML initialisation.
            if (TherapyServiceCombo == null) return;

            // The catalog is parsed from the therapist's JSON, and the commission rates active at
            // the current clinic time are written onto its primary entry.
            var catalog = TherapyServiceDefinition.ParseCatalog(_selectedTherapist?.TherapyServicesJson);
            TherapyServiceDefinition.ApplyCurrentPrimaryCommission(
                catalog,
                CommissionRates.ActiveAt(_selectedTherapist?.Commissions, ClinicManager.Core.Time.ClinicClock.Now));
            _selectedTherapyService = null;
            _initializingTherapyServices = true;
            try
            {
                TherapyServiceCombo.ItemsSource = catalog;
                // The picker is shown only when there is a real choice (more than one entry) and
                // the form is in consultation mode.
                TherapyServicePanel.Visibility = catalog.Count > 1 && TypeServiceRadio?.IsChecked != true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Selecting index 0 fires TherapyServiceCombo_SelectionChanged while the
                // initialising flag is still set, so a user's duration override survives the
                // reload.
                if (catalog.Count > 0) TherapyServiceCombo.SelectedIndex = 0;
            }
            finally
            {
                _initializingTherapyServices = false;
            }
        }

        private void TherapyServiceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedTherapyService = TherapyServiceCombo.SelectedItem as TherapyServiceDefinition;
            // A null selection, such as while the items are swapped, is ignored.
            if (_selectedTherapyService is null) return;
            // A deliberate pick of another therapy service lets that service's default length
            // apply again.
            if (!_initializingTherapyServices) _durationTouchedByUser = false;
            ApplyTherapistDefaultDuration();
            UpdateTherapistInfo();
            ValidateForm();
        }

        private void UpdateTherapistInfo()
        {
            // Locked users book for themselves, so the therapist info line is hidden for them.
            if (_selectedTherapist == null || _lockedTherapistId.HasValue)
            {
                TherapistInfoText.Visibility = Visibility.Collapsed;
                return;
            }

            // The same resolution as ApplyTherapistDefaultDuration and the save path: the therapy
            // service's length first, then the therapist's, passed with the app-wide default to
            // SessionDurations.Resolve.
            var duration = ClinicManager.Core.Scheduling.SessionDurations.Resolve(
                _selectedTherapyService?.DurationMinutes ?? _selectedTherapist.DefaultSessionDurationMinutes,
                ClinicManager.Core.Configuration.AppSettings.DefaultSessionDurationMinutes);
            TherapistInfoText.Text = $"{_selectedTherapist.SpecialtyDisplay} · مدت پیش‌فرض: {duration.ToPersianDigits()} دقیقه"
                + $" · تعرفه همین مدت: {ClinicManager.Core.Money.TomanText.Grouped(_selectedTherapyService?.SessionFee ?? _selectedTherapist.DefaultSessionFee)} تومان";
            TherapistInfoText.Visibility = Visibility.Visible;
        }

        private void ApplyTherapistLock()
        {
            // The locked id is looked up among the active therapists that were loaded; when it is
            // absent, therapist selection is shut off and a message is shown instead.
            var locked = _therapists.FirstOrDefault(t => t.Id == _lockedTherapistId!.Value);
            if (locked == null)
            {
                TherapistCombo.ItemsSource = null;
                TherapistCombo.Visibility = Visibility.Collapsed;
                NoTherapistText.Text = "دسترسی ثبت نوبت برای شما تنظیم نشده است. با مدیر کلینیک تماس بگیرید.";
                NoTherapistText.Visibility = Visibility.Visible;
                _selectedTherapist = null;
                ValidateForm();
                return;
            }

            // A one-item, disabled combo keeps the therapist visible but unchangeable.
            TherapistCombo.ItemsSource = new[] { locked };
            TherapistCombo.SelectedItem = locked;
            TherapistCombo.IsEnabled = false;
            // The existing comment holds because LoadTherapists hides the combo when its filtered
            // list is empty.
            TherapistCombo.Visibility = Visibility.Visible; // LoadTherapists may have hidden it
            NoTherapistText.Visibility = Visibility.Collapsed;
            _selectedTherapist = locked;
            UpdateTherapistInfo();
            ApplyTherapistDefaultDuration();
            ValidateForm();
        }

        // ========== Client Search ==========

        private async void ClientSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimmed, so text made only of spaces counts as empty.
            var query = ClientSearchBox.Text.Trim();

            // Show/hide placeholder
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(query)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Queries shorter than two characters hide the results without calling the service.
            if (string.IsNullOrEmpty(query) || query.Length < 2)
            {
                SearchResultsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Asks for at most 10 matches; the list is kept in _clients so a later focus can
                // reopen it.
                _clients = await _clientService.SearchAsync(query, 10);
                DisplaySearchResults(_clients);
            }
            catch
            {
                SearchResultsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ClientSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // Reopens the last results only while the box still has text.
            if (_clients.Any() && !string.IsNullOrEmpty(ClientSearchBox.Text))
            {
                SearchResultsPanel.Visibility = Visibility.Visible;
            }
        }

        private void DisplaySearchResults(List<Client> clients)
        {
            // Old result rows are removed before the new ones are added.
            SearchResults.Children.Clear();

            if (!clients.Any())
            {
                SearchResultsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            foreach (var client in clients)
            {
                var item = CreateClientResultItem(client);
                SearchResults.Children.Add(item);
            }

            SearchResultsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one clickable row showing an initial badge, the client's list label and phone;
        /// the client is kept in Tag, and clicking calls SelectClient.
        /// </summary>
        private Border CreateClientResultItem(Client client)
        {
            var border = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = client
            };

            border.MouseEnter += (s, e) => border.Background = ThemeBrush.Get("HoverBrush", 0xF5F8FAu);
            border.MouseLeave += (s, e) => border.Background = Brushes.Transparent;
            // The lambda captures this row's client, so each row selects its own client.
            border.MouseLeftButtonDown += (s, e) => SelectClient(client);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Avatar
            var avatar = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(14),
                Background = ThemeBrush.Get("Brand100Brush", 0xDFF2FEu)
            };
            var initial = new TextBlock
            {
                Text = client.Initial,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeBrush.Get("PrimaryBrush", 0x0069A8u),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            avatar.Child = initial;
            Grid.SetColumn(avatar, 0);

            // Name & Phone
            var stack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            stack.Children.Add(new TextBlock
            {
                Text = client.ListLabel,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0Au)
            });
            stack.Children.Add(new TextBlock
            {
                Text = client.Phone,
                FontSize = 10,
                Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu)
            });
            Grid.SetColumn(stack, 1);

            grid.Children.Add(avatar);
            grid.Children.Add(stack);

            border.Child = grid;
            return border;
        }

        private void SelectClient(Client client)
        {
            _selectedClient = client;
            ClientInitial.Text = client.Initial;
            ClientName.Text = client.FullName;
            ClientPhone.Text = client.Phone;

            SelectedClientCard.Visibility = Visibility.Visible;
            SearchResultsPanel.Visibility = Visibility.Collapsed;
            // Clearing the box raises ClientSearch_TextChanged with an empty query, which shows
            // the placeholder again.
            ClientSearchBox.Text = "";

            ValidateForm();
        }

        private void RemoveClient_Click(object sender, RoutedEventArgs e)
        {
            // Only the selection is cleared; the search box is left as it is.
            _selectedClient = null;
            SelectedClientCard.Visibility = Visibility.Collapsed;
            ValidateForm();
        }

        private void AddNewClient_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ClientFormDialog(_clientService)
            {
                Owner = this
            };

            // A client is selected only when the form returned true and produced a saved client.
            if (dialog.ShowDialog() == true && dialog.SavedClient != null)
            {
                SelectClient(dialog.SavedClient);
            }
        }

        // ========== Date & Time ==========

        private async void DatePicker_DateSelected(object sender, DateTime date)
        {
            // Bounds are applied before the day's appointments load, so room availability is
            // computed for the clamped time.
            _selectedDate = date;
            ApplyEffectiveTimeBounds();
            await LoadExistingAppointmentsAsync();
            // Also refreshes presence labels for the new date through RefreshTherapistPresence.
            RefreshTherapistOrder();
            UpdateSummary();
            ValidateForm();
        }

        private void TimePicker_TimeSelected(object sender, TimeSpan time)
        {
            // Time changes affect the presence warning, room conflicts, the summary end time and
            // validation.
            _selectedTime = time;
            RefreshTherapistPresence();
            UpdateRoomAvailability();
            UpdateSummary();
            ValidateForm();
        }

        private void UpdateSummary()
        {
            if (_selectedDate.HasValue)
            {
                // The date summary is written only when a date is selected.
                SummaryDate.Text = PersianCalendarHelper.FormatFullDate(_selectedDate.Value);
                SummaryDate.Foreground = (System.Windows.Media.SolidColorBrush)FindResource("TextPrimaryBrush");
            }

            if (_selectedTime.HasValue)
            {
                int duration = GetSelectedDuration();
                // The end time follows the current duration: 09:30 with 45 minutes shows 10:15.
                // Each part is padded to two digits and then converted to Persian digits.
                var endTime = _selectedTime.Value.Add(TimeSpan.FromMinutes(duration));
                SummaryTime.Text = $"{_selectedTime.Value.Hours.ToString("D2").ToPersianDigits()}:{_selectedTime.Value.Minutes.ToString("D2").ToPersianDigits()} " +
                                   $"تا {endTime.Hours.ToString("D2").ToPersianDigits()}:{endTime.Minutes.ToString("D2").ToPersianDigits()}";
                SummaryTime.Foreground = (System.Windows.Media.SolidColorBrush)FindResource("TextPrimaryBrush");
            }
        }

        // ========== Duration ==========

        private void PopulateDurationOptions()
        {
            // Guards against adding the option list twice.
            if (DurationCombo.Items.Count > 0)
                return;

            foreach (var minutes in ClinicManager.Core.Scheduling.SessionDurations.Options)
            {
                DurationCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{minutes.ToPersianDigits()} دقیقه",
                    Tag = minutes,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                });
            }

            // The free-entry item is always added last, after the preset lengths.
            DurationCombo.Items.Add(new ComboBoxItem
            {
                Content = "مدت دلخواه",
                Tag = CustomDurationTag,
                HorizontalContentAlignment = HorizontalAlignment.Center
            });

            // The initial 45-minute selection is made under the flag so it does not count as a
            // user change.
            _applyingTherapistDuration = true;
            try { SelectDurationOption(45); }
            finally { _applyingTherapistDuration = false; }
        }

        /// <summary>
        /// Selects the preset whose tag equals minutes. A value that is not a preset goes to the
        /// free-entry item with the number written into the custom box.
        /// </summary>
        private void SelectDurationOption(int minutes)
        {
            foreach (var item in DurationCombo.Items.OfType<ComboBoxItem>())
            {
                // The comparison is on the integer Tag, not the displayed text.
                if (item.Tag is int m && m == minutes)
                {
                    DurationCombo.SelectedItem = item;
                    return;
                }
            }
            // Value isn't a preset — park it in the custom box instead of
            // keeping whichever item was selected before.
            DurationCustomTextBox.Text = minutes.ToPersianDigits();
            foreach (var item in DurationCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is int m && m == CustomDurationTag)
                {
                    DurationCombo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// The duration in minutes that every slot, conflict and fee calculation uses; 45 is the
        /// fallback when nothing usable is selected.
        /// </summary>
        private int GetSelectedDuration()
        {
            // Null-conditional because duration handlers can fire before the combo exists.
            if (DurationCombo?.SelectedItem is ComboBoxItem item && item.Tag is int minutes)
            {
                // For example, a custom entry of "700", or text that is not a number, yields 45,
                // while "90" yields 90.
                if (minutes == CustomDurationTag)
                {
                    // Outside 5–600 minutes (or not a number) → default.
                    return ClinicManager.Core.Helpers.InputParsing.TryParseIntInRange(DurationCustomTextBox.Text, 5, 600, out var custom)
                        ? custom : 45;
                }
                return minutes;
            }

            return 45;
        }

        private void DurationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The panel is null during XAML initialisation, when the first selection can fire.
            if (CustomDurationPanel == null) return;
            bool isCustom = DurationCombo.SelectedItem is ComboBoxItem item
                            && item.Tag is int m && m == CustomDurationTag;
            CustomDurationPanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

            // Any change not made by ApplyTherapistDefaultDuration or PopulateDurationOptions
            // counts as the user's own choice.
            if (!_applyingTherapistDuration) _durationTouchedByUser = true;
            RefreshTherapistOrder();
            UpdateRoomAvailability();
            UpdateSummary();
        }

        private void DurationCustom_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards against the text box firing during XAML initialisation.
            if (DurationCombo == null) return;

            // Any edit of the custom box, including one made by SelectDurationOption, marks the
            // duration as user-set.
            _durationTouchedByUser = true;
            RefreshTherapistOrder();
            UpdateRoomAvailability();
            UpdateSummary();
        }

        /// <summary>
        /// Snap the duration combo to the selected therapy service's or
        /// therapist's default session length. Skipped when the staff has
        /// already touched the duration combo so a deliberate override
        /// isn't silently reverted.
        /// </summary>
        private void ApplyTherapistDefaultDuration()
        {
            // With no therapist there is no default to apply.
            if (_selectedTherapist == null) return;
            if (_durationTouchedByUser) return; // staff already overrode it

            // For example, a therapy service defining 60 minutes wins over the therapist's own
            // default.
            var mins = ClinicManager.Core.Scheduling.SessionDurations.Resolve(
                _selectedTherapyService?.DurationMinutes ?? _selectedTherapist.DefaultSessionDurationMinutes,
                ClinicManager.Core.Configuration.AppSettings.DefaultSessionDurationMinutes);
            // Wrapped so the resulting selection change does not set _durationTouchedByUser.
            _applyingTherapistDuration = true;
            try { SelectDurationOption(mins); }
            finally { _applyingTherapistDuration = false; }

            // Null-checked because this can run before the hint element exists.
            if (DurationHintText != null)
            {
                DurationHintText.Text = $"مدت پیش‌فرض {_selectedTherapist.FullName}: {mins.ToPersianDigits()} دقیقه (قابل تغییر)";
                DurationHintText.Visibility = Visibility.Visible;
            }

            // Re-evaluate room availability against the new length.
            UpdateRoomAvailability();
            UpdateSummary();
        }

        // ========== Form Validation ==========

        /// <summary>
        /// Whether the clinic has any rooms configured at all. A clinic
        /// without rooms books appointments without one.
        /// </summary>
        private bool RoomIsRequired => _rooms.Count > 0;

        /// <summary>
        /// Called when user switches between مشاوره/خدمت radio buttons.
        /// Shows the service picker in service mode and makes the therapist optional.
        /// </summary>
        private void AppointmentTypeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Radio Checked event can fire during XAML initialization before control is ready
            if (ConfirmButton == null) return;

            // Null-safe reads because this handler can run during initialisation.
            var isService = TypeServiceRadio?.IsChecked == true;

            // Not null-checked; it relies on the ConfirmButton guard, which holds only after
            // initialisation.
            TherapyServicePanel.Visibility = !isService && TherapyServiceCombo.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (ServiceSelectionPanel != null)
            {
                ServiceSelectionPanel.Visibility = isService ? Visibility.Visible : Visibility.Collapsed;
            }

            if (TherapistTitleText != null)
            {
                TherapistTitleText.Text = isService ? "👨\u200D⚕\uFE0F اپراتور / مشاور (اختیاری)" : "👨\u200D⚕\uFE0F انتخاب مشاور *";
            }

            // This call is not wrapped in _applyingTherapistDuration, so a resulting selection
            // change marks the duration as user-set, and a later therapist pick keeps the
            // service's length.
            if (isService && _selectedService != null)
            {
                SelectDurationOption(_selectedService.DefaultDurationMinutes);
            }

            ValidateForm();
            UpdateSummary();
        }

        private void ServiceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ServiceCombo is defined in XAML after AppointmentTypeRadio,
            // so the radio's early Checked firing (during InitializeComponent)
            // calls ValidateForm before this combo's field is even assigned.
            // Bail out until the dialog has finished loading.
            if (ConfirmButton == null) return;
            // Cleared when the combo loses its selection, which blocks validation in service mode.
            _selectedService = ServiceCombo?.SelectedItem as ClinicalService;
            if (_selectedService != null)
            {
                if (ServiceInfoText != null)
                {
                    // The displayed fee comes from the service's BaseFeeDisplay and the length
                    // from DefaultDurationMinutes.
                    ServiceInfoText.Text = $"تعرفه هر جلسه: {_selectedService.BaseFeeDisplay} · مدت: {_selectedService.DefaultDurationMinutes} دقیقه";
                    ServiceInfoText.Visibility = Visibility.Visible;
                }
                
                // Like the radio handler, this selection is not flagged as programmatic, so it
                // marks the duration as user-set when it changes the selection.
                SelectDurationOption(_selectedService.DefaultDurationMinutes);
            }
            else
            {
                if (ServiceInfoText != null) ServiceInfoText.Visibility = Visibility.Collapsed;
            }
            ValidateForm();
            UpdateSummary();
        }

        private void ValidateForm()
        {
            // Return early if the confirm button doesn't exist yet (XAML init order issue with RadioButton Checked)
            if (ConfirmButton == null) return;
            // Service mode requires a service and consultation mode a therapist; a therapist
            // chosen in service mode is still saved.
            var isService = TypeServiceRadio?.IsChecked == true;

            // A room is required only when the clinic has rooms.
            var isValid = _selectedDate.HasValue &&
                         _selectedTime.HasValue &&
                         (!RoomIsRequired || _selectedRoom != null) &&
                         _selectedClient != null &&
                         (isService
                            ? _selectedService != null
                            : _selectedTherapist != null);

            // Only enables or disables the button; the save path checks the same conditions again.
            ConfirmButton.IsEnabled = isValid;
        }

        private void ShowError(string message)
        {
            // The message is shown as given, with no further formatting.
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Only hides the panel; the old text stays until the next ShowError.
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void SetLoading(bool isLoading)
        {
            // The overlay is hidden again on every return path of the save that turns it on.
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        // The cashier dialog also handles discounts. Locked (therapist-self)
        // bookings skip it — they are personal sessions with no invoice.
        private bool ShouldShowPaymentDialogAfterCreate()
        {
            // Also decides whether pending card collections are looked up before saving.
            return !_lockedTherapistId.HasValue;
        }

        private static void ApplyDiscountToAppointment(Appointment appointment, PaymentDialog paymentDialog)
        {
            var discount = paymentDialog.DiscountAmount;
            // A zero or negative discount leaves the appointment's discount fields untouched.
            if (discount <= 0) return;
            appointment.DiscountAmount = discount;
            appointment.DiscountBearer = paymentDialog.DiscountBearer;
            appointment.DiscountPercent = paymentDialog.DiscountPercent;
            appointment.DiscountReasonCode = paymentDialog.DiscountReasonCode;
            appointment.DiscountReasonText = paymentDialog.DiscountReasonText;
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Double-submit guard: a nervous double-click must not run two
            // saves (two rows, or a second POS charge).
            if (_isSaving) return;
            // The check and the set both run on the UI thread, so two clicks cannot both get past
            // them.
            _isSaving = true;
            try
            {
                await SaveAppointmentFromFormAsync();
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// The steps run in this order: recover an earlier card charge, revalidate, check the room,
        /// check working hours, work out the fee, run the server conflict check, take payment,
        /// create the appointment and link or record the payment. An early step that fails shows an
        /// error and returns without saving.
        /// </summary>
        private async Task SaveAppointmentFromFormAsync()
        {
            // Recover a card payment left pending for this client by an
            // earlier, interrupted booking before starting a new one.
            ClinicManager.Services.AppointmentPosCollectionService? posCollections = null;
            // Pending card collections apply only to bookings that show the payment dialog, so
            // locked bookings skip this lookup.
            if (ShouldShowPaymentDialogAfterCreate()) posCollections = App.Current.GetService<ClinicManager.Services.AppointmentPosCollectionService>();
            if (posCollections != null && _selectedClient is not null)
            {
                try
                {
                    // When an earlier collection is pending, recovery replaces this save entirely,
                    // and the user has to confirm again to book.
                    if (await posCollections.FindAsync(_selectedClient.Id) is { } previous)
                    {
                        await RecoverPosCollectionAsync(posCollections, previous);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    ShowError(Infrastructure.UserFacingError.Safe(exception, "بازیابی دریافت قبلی ممکن نشد. رسید دستگاه را بررسی کنید."));
                    return;
                }
            }
            var isServiceSelected = TypeServiceRadio?.IsChecked == true && _selectedService != null;
            // Rechecked here because the button state can be stale after the dialog's state
            // changes.
            if (_selectedDate == null || _selectedTime == null ||
                (RoomIsRequired && _selectedRoom == null) ||
                _selectedClient == null ||
                (!isServiceSelected && _selectedTherapist == null) ||
                (isServiceSelected && _selectedService == null))
            {
                ShowError(isServiceSelected ? "لطفاً مراجع و خدمت مورد نظر را انتخاب کنید" : "لطفاً همه موارد را تکمیل کنید (مشاور اجباری است)");
                return;
            }

            // Guard against a room that became booked after it was selected.
            if (_selectedRoom != null &&
                !_roomAvailability.GetValueOrDefault(_selectedRoom.Id, true))
            {
                ShowError("اتاق انتخاب شده در این زمان رزرو شده است");
                return;
            }

            // Working-hours guard — rejects a slot that would push the
            // appointment past close (e.g. 18:15 + 60 min on a 19:00-close day).
            try
            {
                WorkingHours? wh;
                // With the schedule loaded, no clinic hours are fetched; a null is passed and
                // replaced inside the check.
                if (_pickerLoaded)
                {
                    // IsOutsideWorkingWindow resolves the therapist's window itself.
                    wh = null;
                }
                else
                {
                    wh = await _clinicService.GetWorkingHoursAsync(_selectedDate.Value.Date);
                }
                var st = _selectedTime.Value;
                // For example, a 18:15 start with 60 minutes ends at 19:15, which is past a 19:00
                // close and rejected.
                if (IsOutsideWorkingWindow(wh, _selectedDate.Value, st, GetSelectedDuration()))
                {
                    ShowError("خارج از ساعت کاری کلینیک");
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowError("بررسی ساعت کاری ممکن نشد: " + Infrastructure.UserFacingError.Safe(ex));
                return;
            }

            SetLoading(true);
            HideError();

            try
            {
                var duration = GetSelectedDuration();
                int effectiveSessionMinutes;
                decimal appointmentBaseFee;
                if (isServiceSelected)
                {
                    // Services are charged their base fee for their default length.
                    effectiveSessionMinutes = _selectedService!.DefaultDurationMinutes;
                    appointmentBaseFee = _selectedService.BaseFee;
                }
                else
                {
                    // Therapist sessions: the fee is prorated from the default
                    // session length to the chosen duration.
                    effectiveSessionMinutes = ClinicManager.Core.Scheduling.SessionDurations.Resolve(
                        _selectedTherapyService?.DurationMinutes ?? _selectedTherapist!.DefaultSessionDurationMinutes,
                        ClinicManager.Core.Configuration.AppSettings.DefaultSessionDurationMinutes);
                    appointmentBaseFee = ClinicManager.Core.Helpers.SessionFeeCalculator.ComputeFee(
                        _selectedTherapyService?.SessionFee ?? _selectedTherapist!.DefaultSessionFee,
                        duration, effectiveSessionMinutes);
                }
                // The fee and reference length worked out above are carried into the appointment.
                var appointment = BuildAppointmentFromForm(duration, appointmentBaseFee, effectiveSessionMinutes);

                // A resolved slot can become stale while the team is choosing a date: another desk may
                // book it in the same second. The backend detail-check below is the final authority.
                var finalConflict = await _appointmentService.CheckConflictDetailAsync(
                    appointment.TherapistId,
                    appointment.RoomId,
                    appointment.ClientId,
                    appointment.AppointmentDate,
                    appointment.StartTime,
                    appointment.EndTime,
                    null,
                    true);
                // A non-empty result is a conflict message, shown as given.
                if (!string.IsNullOrWhiteSpace(finalConflict))
                {
                    ShowError(finalConflict);
                    SetLoading(false);
                    return;
                }

                // Payment is collected before the appointment is saved; the
                // payment dialog defers its own persistence.
                Payment? pendingPayment = null;
                PaymentDialog? paymentDialog = null;
                if (ShouldShowPaymentDialogAfterCreate())
                {
                    // The overlay is dropped while the modal payment dialog is open.
                    SetLoading(false);
                    paymentDialog = new PaymentDialog(
                        _paymentService,
                        _posService,
                        appointment,
                        appointmentBaseFee,
                        _therapistService,
                        App.Current.GetService<IAuthService>())
                    {
                        DeferPersistence = true,
                        BookingPosCollections = posCollections,
                        CheckBookingBeforePos = () => _appointmentService.CheckConflictDetailAsync(
                            appointment.TherapistId, appointment.RoomId, appointment.ClientId, appointment.AppointmentDate,
                            appointment.StartTime, appointment.EndTime, null, true)
                    };
                    paymentDialog.Owner = Helpers.DialogOwner.For(paymentDialog, this);
                    // Cancelling payment abandons the booking; nothing has been saved, and the
                    // overlay is already off.
                    if (paymentDialog.ShowDialog() != true) return;
                    pendingPayment = paymentDialog.PendingPayment;
                    SetLoading(true);
                    // The discount chosen in the payment dialog is copied onto the appointment
                    // before it is created.
                    ApplyDiscountToAppointment(appointment, paymentDialog);
                }

                // This path runs when a card was charged during the dialog: the appointment is
                // created first, and then the receipt is recorded against the collection.
                if (paymentDialog?.CapturedPosReceiptId is { } posReceiptId && posCollections != null)
                {
                    Exception? createError = null;
                    try { CreatedAppointment = await _appointmentService.CreateAsync(appointment); }
                    catch (Exception exception) { createError = exception; }

                    if (createError != null)
                    {
                        // The card was already charged: record the receipt, then either
                        // report the appointment it is linked to or offer a refund.
                        CreatedPayment = await posCollections.RecordAsync(posReceiptId, null);
                        if (CreatedPayment.AppointmentId.HasValue)
                        {
                            CreatedAppointment = await _appointmentService.GetByIdAsync(CreatedPayment.AppointmentId.Value);
                            Views.Shared.MessageDialog.ShowInfo("دریافت کارتخوان و نوبت روی همین رایانه ثبت شده اند.", "رسید کارتخوان ثبت شد", this);
                        }
                        else
                        {
                            await OfferPosRefundAsync(CreatedPayment, Infrastructure.UserFacingError.Safe(createError, "ثبت نوبت انجام نشد."));
                        }
                        // Closes with false even though the payment, and possibly an appointment,
                        // was recorded; callers read CreatedPayment and CreatedAppointment
                        // directly.
                        DialogResult = false;
                        Close();
                        return;
                    }

                    // Here the receipt is recorded through the collection service, and
                    // pendingPayment is not also written.
                    CreatedPayment = await posCollections.RecordAsync(posReceiptId, null);
                }
                else CreatedAppointment = await _appointmentService.CreateAsync(appointment);

                // Runs only when the payment dialog produced a deferred payment and the
                // appointment was created.
                if (CreatedAppointment != null && pendingPayment != null)
                {
                    try
                    {
                        // Link the deferred payment to the saved appointment so the
                        // therapist's commission follows it.
                        pendingPayment.AppointmentId = CreatedAppointment.Id;
                        pendingPayment.ClientId = CreatedAppointment.ClientId;
                        pendingPayment.TherapistId = CreatedAppointment.TherapistId;
                        CreatedPayment = await _paymentService.CreateAsync(pendingPayment);
                    }
                    catch (Exception payEx)
                    {
                        // The appointment already saved fine — don't pretend the whole
                        // thing failed just because the payment write followed. The
                        // session shows up unpaid for the staff to settle manually
                        // from the client's record.
                        ShowError("نوبت ثبت شد ولی پرداخت ثبت نشد: " + Infrastructure.UserFacingError.Safe(payEx, "لطفاً پرداخت را از پرونده مراجع ثبت کنید."));
                        SetLoading(false);
                        return;
                    }
                }

                // Success closes with true; the caller reads CreatedAppointment and
                // CreatedPayment.
                SetLoading(false);
                DialogResult = true;
                Close();
                pendingPayment = null;
            }
            catch (Exception ex)
            {
                // Any failure not handled above keeps the dialog open with the error shown.
                ShowError("خطا: " + Infrastructure.UserFacingError.Safe(ex));
                SetLoading(false);
            }
        }

        /// <summary>
        /// The booking the form describes: client, therapist, room, service or therapy service,
        /// day, start and chosen length, the base fee worked out for that length, notes and the
        /// commission origin. Only the ids are set; the service stamps status, identity and times.
        /// </summary>
        private Appointment BuildAppointmentFromForm(int duration, decimal baseFee, int effectiveSessionMinutes)
        {
            var isServiceSelected = TypeServiceRadio?.IsChecked == true && _selectedService != null;
            // The null-forgiving reads assume the save path has already validated the form.
            var start = _selectedTime!.Value;
            // TherapistId is 0 when no therapist is selected (service mode), and RoomId is null
            // without a room.
            return new Appointment
            {
                ClientId = _selectedClient!.Id,
                TherapistId = _selectedTherapist?.Id ?? 0,
                RoomId = _selectedRoom?.Id,
                ServiceId = isServiceSelected ? _selectedService!.Id : null,
                AppointmentDate = _selectedDate!.Value.Date,
                StartTime = start,
                EndTime = start.Add(TimeSpan.FromMinutes(duration)),
                DurationMinutes = duration,
                CustomFee = baseFee,
                // A device booking carries no therapist service contract.
                TherapyServiceContract = isServiceSelected ? null : _selectedTherapyService?.ToContract(),
                RegisteredBy = CommissionOriginCombo.SelectedIndex == 1 ? "therapist" : "clinic",
                Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim(),
                Status = "scheduled"
            };
        }

        /// <summary>
        /// Finishes a card collection left by an earlier, interrupted booking. An approved one is
        /// recorded as it is; otherwise staff enter the tracking number from the device receipt or,
        /// when they decline, may mark it as not charged.
        /// </summary>
        private async Task RecoverPosCollectionAsync(ClinicManager.Services.AppointmentPosCollectionService collections, ClinicManager.Services.AppointmentPosReview previous)
        {
            string? paymentReference = null;
            if (!previous.Approved)
            {
                var amount = ClinicManager.Core.Money.TomanText.Grouped(previous.Amount);
                var invoice = ClinicManager.Core.Money.TomanText.ToPersianDigits(previous.Invoice);
                var (confirmed, reference) = Views.Shared.TextInputDialog.Show(
                    $"رسید کارتخوان را با شماره فاکتور {invoice} و مبلغ {amount} تومان تطبیق دهید. اگر وجه کسر شده، شماره پیگیری رسید را وارد کنید.",
                    "بازیابی دریافت کارتخوان", "ثبت دریافت تایید شده", "", this);
                if (!confirmed)
                {
                    if (Views.Shared.MessageDialog.ShowConfirm("فقط اگر رسید دستگاه یا گزارش بانکی تایید می کند که وجه کسر نشده، این مورد را ببندید.", "بررسی دریافت قبلی", "وجه کسر نشده", "بررسی بعدی", this))
                        await collections.ClearUnchargedAsync(previous.Id);
                    return;
                }
                // The entered reference is stored with Latin digits.
                paymentReference = ClinicManager.Core.Money.TomanText.ToLatinDigits(reference);
            }
            var receipt = await collections.RecordAsync(previous.Id, paymentReference);
            // A receipt without a linked appointment leads to the refund offer; a linked one is
            // only reported.
            if (!receipt.AppointmentId.HasValue) await OfferPosRefundAsync(receipt, "دریافت پیشین بازیابی شد.");
            else Views.Shared.MessageDialog.ShowInfo("رسید " + ClinicManager.Core.Money.TomanText.Grouped(receipt.FinalAmount) + " تومانی به نوبت ثبت شده پیوست شد.", "بازیابی دریافت کارتخوان", this);
        }

        /// <summary>
        /// Records a manual, completed refund against a card receipt when staff confirm they have
        /// already returned the money.
        /// </summary>
        private async Task OfferPosRefundAsync(ClinicManager.Core.Models.Payment receipt, string reason)
        {
            var amount = ClinicManager.Core.Money.TomanText.Grouped(receipt.FinalAmount);
            var reference = ClinicManager.Core.Money.TomanText.ToPersianDigits(receipt.ReferenceNumber ?? string.Empty);
            var message = $"{reason}\nدریافت {amount} تومان با شماره پیگیری {reference} در پرونده مراجع ثبت شد. برای این دریافت دوباره کارت نکشید.";
            // Nothing is recorded when there is no effective amount left or staff choose to keep
            // the receipt.
            if (receipt.EffectiveAmount <= 0 || !Views.Shared.MessageDialog.ShowConfirm(message + "\nاگر وجه را به مراجع برگردانده اید، عودت را روی همین رسید ثبت کنید.", "رسید کارتخوان ثبت شد", "ثبت عودت انجام شده", "نگه داشتن رسید", this))
                return;
            // CreatedById is 0 when there is no current user.
            var user = App.Current.GetService<ClinicManager.Core.Interfaces.ICurrentUserContext>().Current;
            // The refund is for the receipt's EffectiveAmount, with FinalAmount kept as the
            // original amount.
            await App.Current.GetService<ClinicManager.Core.Interfaces.IRefundService>().CreateManualAsync(new ClinicManager.Core.Models.Refund
            {
                PaymentId = receipt.Id, ClientId = receipt.ClientId, OriginalAmount = receipt.FinalAmount,
                RefundAmount = receipt.EffectiveAmount, RefundType = "manual", Status = "completed",
                Reason = "عودت دریافت کارتخوان برای نوبت ثبت نشده", RequestedAt = ClinicManager.Core.Time.ClinicClock.Now,
                PaidAt = ClinicManager.Core.Time.ClinicClock.Now, CreatedById = user?.Id ?? 0
            });
            Views.Shared.MessageDialog.ShowInfo("عودت روی همان رسید ثبت شد.", "عودت وجه", this);
        }

        /// <summary>
        /// True when the slot (start..start+duration) falls outside the
        /// working window on the chosen date: no working hours, a day off,
        /// a start before opening, an end past closing (e.g. 18:15 +
        /// 60 min on a 19:00-close day), or an overlap with the break.
        /// When the presence schedule is loaded, the selected therapist's
        /// window replaces the supplied hours.
        /// </summary>
        private bool IsOutsideWorkingWindow(
            WorkingHours? hours, DateTime day, TimeSpan start, int duration)
        {
            // With the schedule loaded, the hours passed in are ignored and the selected
            // therapist's window is used; id 0 is passed when none is selected.
            if (_pickerLoaded)
            {
                hours = TherapistFirstFree.WorkingWindow(
                    _selectedTherapist?.Id ?? 0,
                    day,
                    _pickerPresence.Availability,
                    _pickerPresence.WorkingDays,
                    _pickerPresence.Holidays);
            }

            // A missing window counts as outside, so a failed or empty lookup blocks saving.
            if (hours == null) return true; // not configured / lookup failed
            if (!hours.IsWorkingDay) return true;
            if (start < hours.StartTime) return true;
            // The end is start plus duration; a start of 18:15 with 60 minutes gives 19:15.
            var end = start + TimeSpan.FromMinutes(duration);
            if (end > hours.EndTime) return true;
            if (hours.BreakStartTime.HasValue && hours.BreakEndTime.HasValue)
            {
                var breakStart = hours.BreakStartTime.Value;
                // For example, with a 13:00–14:00 break a 12:30 start of 30 minutes ends at 13:00
                // and passes, while 45 minutes ends at 13:15 and collides.
                var breakEnd = hours.BreakEndTime.Value;
                // Overlap rule: a session in [start, end) and break
                // in [breakStart, breakEnd) collide iff start < breakEnd
                // && breakStart < end. A slot ending exactly at break-start
                // is fine; so is one starting exactly at break-end.
                if (start < breakEnd && breakStart < end) return true;
            }
            return false;
        }

        // ========== Window Controls ==========

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, as WPF requires.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling returns false with no appointment created.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Same result as Cancel: the dialog closes with false.
            DialogResult = false;
            Close();
        }

    }
}
