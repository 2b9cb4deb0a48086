/*
 * Draws a Jalali-calendar appointment grid in three modes: a week of seven day lanes, one day
 * split into room lanes, or one day split into therapist lanes, each laid out as lanes by hour
 * columns. LoadDataAsync is the central path. It fetches rooms, active therapists and the current
 * window's appointments in parallel, then the presence schedule and unpaid ids, and
 * BuildCurrentViewAsync redraws from those cached lists. Each builder first lays out empty
 * clickable cells with BuildTransposedGrid, then groups appointments per cell into dots or an
 * overflow chip placed through CalendarLayout. Navigation and mode buttons change
 * _currentWeekStart, _selectedDate or _currentViewMode and reload. Empty-cell clicks and the add
 * button check add-session access before opening the new-appointment dialog, while dot clicks open
 * the details dialog and reload when an action was taken.
 */
using System.Windows.Automation;
using ClinicManager.App.Themes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ClinicManager.App.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.App.Helpers;
using ClinicManager.App.Views.Sessions;
using ClinicManager.Core.Scheduling;

namespace ClinicManager.App.Views.Appointments
{
    /// <summary>
    /// Calendar view for appointment scheduling with Persian/Jalali calendar support
    /// </summary>
    public partial class CalendarView : Page, IRefreshableView
    {
        /// <summary>
        /// Resolved once from the application's service container in the constructor and kept for
        /// the page's lifetime. The add and cell dialogs resolve their own service instances
        /// instead of reusing these fields.
        /// </summary>
        private readonly IAppointmentService _appointmentService;
        private readonly IRoomService _roomService;
        private readonly ITherapistService _therapistService;
        private readonly IAuthService _authService;

        /// <summary>
        /// Saturday that starts the shown week, taken from PersianCalendarHelper.GetSaturdayOfWeek.
        /// Only week mode reads it, for the load range, the lanes and the header. The day modes use
        /// _selectedDate, and navigation moves the two fields independently.
        /// </summary>
        private DateTime _currentWeekStart;
        private DateTime _selectedDate;
        /// <summary>
        /// Stays null until a load succeeds. A failed load keeps whatever value was there before.
        /// Readers use ?. and fall back to placeholder text or to order 1 when it is null.
        /// </summary>
        private LocalPresenceSchedule? _presence;
        /// <summary>
        /// Written only by SetViewMode, which only the three mode buttons call. Until then it holds
        /// the enum's default value.
        /// </summary>
        private ViewMode _currentViewMode;
        /// <summary>
        /// True when the user's role cannot view all appointments. In that case only the resolved
        /// therapist's appointments are kept and the room filter stays hidden. It stays false when
        /// there is no current user.
        /// </summary>
        private bool _isTherapistView;
        /// <summary>
        /// Recomputed on every load. It decides whether ServiceLegendItem is shown, and it is
        /// forced to false if the presence or service query throws.
        /// </summary>
        private bool _hasActiveServices;

        // Bulk-loaded appointments for the current view window.
        private List<Appointment> _appointments = new List<Appointment>();
        /// <summary>
        /// Full room list from GetAllAsync, inactive rooms included. The room filter and the rooms
        /// view apply their own IsActive filter and DisplayOrder sort.
        /// </summary>
        private List<Room> _rooms = new List<Room>();
        /// <summary>
        /// Comes from GetActiveAsync. The therapists view still filters on IsActive before building
        /// lanes.
        /// </summary>
        private List<Therapist> _therapists = new List<Therapist>();
        // Appointment ids with no recorded payment ("بدون واریزی") for the currently displayed
        // range, so the calendar can surface them.
        private HashSet<int> _unpaidAppointmentIds = new HashSet<int>();

        // Hour window shown by the grids, recomputed from the loaded appointments.
        private int _gridStartHour = CalendarLayout.DefaultStartHour;
        /// <summary>
        /// Inclusive end hour. BuildTransposedGrid makes end − start + 1 hour columns, so a window
        /// of 8 to 21 gives 14 hour columns plus the label column.
        /// </summary>
        private int _gridEndHour = CalendarLayout.DefaultEndHour;

        /// <summary>Recomputes the grid hour window from the loaded appointments.</summary>
        private void RecomputeHourWindow(System.Collections.Generic.IEnumerable<Appointment> appointments)
        {
            // Every grid builder and every placement offset reads _gridStartHour and _gridEndHour.
            // LoadAppointmentsAsync therefore calls this after each fetch and before
            // BuildCurrentViewAsync runs, so the columns match the freshly loaded appointments.
            var range = CalendarLayout.HourWindow(appointments);
            _gridStartHour = range.Start;
            _gridEndHour = range.End;
        }

        /// <summary>Translates placements onto the grid through the shared layout helper.</summary>
        private static void PlaceBlocks(Grid grid, List<(int row, int column, Appointment appointment, Border content)> placements)
        {
            // Converts the tuples into CalendarLayout.Placement records. The grid must already
            // have its rows and columns from BuildTransposedGrid, because row and column are
            // indexes into those definitions.
            CalendarLayout.Place(
                grid,
                placements.Select(p => new CalendarLayout.Placement(p.row, p.column, p.appointment, p.content)).ToList());
        }

        private const int START_HOUR = 8;
        private const int END_HOUR = 21;     // 9 PM — end of the scheduling day
        private const double HOUR_HEIGHT = 55d;

        // Themed brushes, resolved at each build and cleared when the theme changes.
        private Brush? _brushTextTertiary;
        private Brush? _brushTextPrimary;
        private Brush? _brushBorder;
        private Brush? _brushCard;
        private Brush? _brushErrorLight;

        /// <summary>
        /// Returns early only when all five brushes are set. After InvalidateThemeBrushCache nulls
        /// them, the next build looks all five up again from the current theme. FindResource throws
        /// if a key is missing. BuildTransposedGrid reads these fields with the null-forgiving
        /// operator, so BuildCurrentViewAsync calls this first.
        /// </summary>
        private void CacheThemeBrushes()
        {
            if (_brushTextTertiary != null && _brushTextPrimary != null && _brushBorder != null &&
                _brushCard != null && _brushErrorLight != null)
            {
                return;
            }
            _brushTextTertiary = (Brush)FindResource("TextTertiaryBrush");
            _brushTextPrimary = (Brush)FindResource("TextPrimaryBrush");
            _brushBorder = (Brush)FindResource("BorderBrush");
            _brushCard = (Brush)FindResource("CardBrush");
            _brushErrorLight = (Brush)FindResource("ErrorLightBrush");
        }

        /// <summary>
        /// Matches the ThemeChanged signature, and isDark is not read. It only empties the cache.
        /// Cells already on screen keep their old brushes until the next build re-resolves them.
        /// </summary>
        private void InvalidateThemeBrushCache(object? sender, bool isDark)
        {
            _brushTextTertiary = null;
            _brushTextPrimary = null;
            _brushBorder = null;
            _brushCard = null;
            _brushErrorLight = null;
        }

        /// <summary>
        /// Width of column 0 in both the header and the body grid. Keeping it identical in both
        /// keeps the hour columns of the two grids lined up.
        /// </summary>
        private const double LANE_LABEL_WIDTH = 118d;
        private const double LANE_HEIGHT = 40d;
        // Lanes showing a second line need a little more vertical room.
        private const double LANE_HEIGHT_WITH_SUBTITLE = 48d;
        private const int MaxDotsPerCell = 6;

        /// <summary>One header cell plus the body row it heads: a therapist, a room, or (for the
        /// week view) a weekday. <paramref name="CellTagFor"/> builds the tag of each hour cell;
        /// <paramref name="AccentColor"/> is an optional colour the row header marks itself with.</summary>
        private sealed record CalendarLane(
            string Title,
            string? Subtitle,
            bool IsHoliday,
            Func<int, CellInfo> CellTagFor,
            Color? AccentColor = null);

        /// <summary>
        /// Set only in therapist view, from ResolveTherapistScopeAsync. When it is null there,
        /// LoadAppointmentsAsync shows no appointments at all. It is also passed to the shared
        /// add-session access check.
        /// </summary>
        private int? _currentTherapistId;
        /// <summary>
        /// Null means all rooms. The filter list uses Id 0 for its all-rooms entry, and
        /// RoomFilter_SelectionChanged turns 0 back into null.
        /// </summary>
        private int? _selectedRoomId;

        /// <summary>
        /// Indexed by day offset from the Saturday week start. GetPersianDayName gives the same
        /// names for Saturday through Friday, so index 6 is the last day of the week, the lane
        /// BuildWeekTimeGrid marks as a holiday.
        /// </summary>
        private static readonly string[] WeekdayNames = new[] { "شنبه", "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه" };

        public CalendarView()
        {
            // Has to run before ConfigureVisibilityForRole, which hides named buttons and panels
            // that exist only after the markup is loaded.
            InitializeComponent();

            _appointmentService = App.Current.GetService<IAppointmentService>();
            _roomService = App.Current.GetService<IRoomService>();
            _therapistService = App.Current.GetService<ITherapistService>();
            _authService = App.Current.GetService<IAuthService>();

            // Both start from ClinicClock.Today. The week view opens on the week that contains
            // today, and the day modes open on today itself.
            _currentWeekStart = PersianCalendarHelper.GetSaturdayOfWeek(ClinicManager.Core.Time.ClinicClock.Today);
            _selectedDate = ClinicManager.Core.Time.ClinicClock.Today;

            // Role checks set _isTherapistView here. That flag must be known before OnLoaded
            // resolves the therapist scope and loads data.
            ConfigureVisibilityForRole();
            ThemeManager.ThemeChanged += InvalidateThemeBrushCache;

            // Refresh the calendar when payments change elsewhere, so unpaid markers follow
            // without needing to navigate. Subscribed while the view is on the page.
            Loaded += (_, _) => ClinicManager.Core.Events.ClinicDataEvents.PaymentsChanged += OnPaymentsChanged;
            // OnLoaded awaits the therapist scope before the first load. LoadAppointmentsAsync
            // filters on _currentTherapistId, so loading first would show an empty therapist view.
            Loaded += OnLoaded;
            // Removes both static-event handlers so the static events stop holding this page after
            // it leaves the screen.
            Unloaded += (_, _) =>
            {
                ThemeManager.ThemeChanged -= InvalidateThemeBrushCache;
                ClinicManager.Core.Events.ClinicDataEvents.PaymentsChanged -= OnPaymentsChanged;
            };
        }

        /// <summary>
        /// Entry point of IRefreshableView, and it runs the same reload as navigation. Exceptions
        /// from the reload are not passed on to the caller.
        /// </summary>
        public async Task RefreshAsync()
        {
            try
            {
                await LoadDataAsync();
            }
            catch
            {
            }
        }

        // A payment change can flip an appointment's "بدون واریزی" marker, so reload.
        private void OnPaymentsChanged(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // The payment event is marshalled through Dispatcher.BeginInvoke, so the reload
                // and the grid rebuild run on the UI thread whichever thread raised the event.
                try { await LoadDataAsync(); } catch { }
            }));

        private void ConfigureVisibilityForRole()
        {
            // With no signed-in user, the defaults stay: the full appointment view and all mode
            // buttons visible.
            var currentUser = _authService.GetCurrentUser();
            if (currentUser == null) return;

            _isTherapistView = !RoleAccess.CanViewAllAppointments(currentUser.Role);

            // Users who cannot create appointments lose the rooms and therapists mode buttons and
            // the room filter. Among the mode buttons, only the week button stays visible.
            if (!RoleAccess.CanCreateAppointment(currentUser.Role))
            {
                RoomsViewBtn.Visibility = Visibility.Collapsed;
                TherapistsViewBtn.Visibility = Visibility.Collapsed;
                RoomFilterPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async Task ResolveTherapistScopeAsync()
        {
            var currentUser = _authService.GetCurrentUser();
            if (currentUser == null) return;

            // For full-view roles the scope is cleared to null. For therapist view the lookup may
            // also return null when no therapist matches the user.
            _currentTherapistId = _isTherapistView
                ? await _therapistService.ResolveTherapistIdForUserAsync(currentUser)
                : null;
        }

        /// <summary>
        /// An async void event handler. It awaits the scope first, then the load, so the therapist
        /// filter is ready before the appointments are filtered.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await ResolveTherapistScopeAsync();
            await LoadDataAsync();
        }

        /// <summary>Reloads rooms, therapists and appointments for the current view window.</summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // The overlay shows for the whole reload, and the finally block hides it again on
                // success and on failure alike.
                LoadingOverlay.Visibility = Visibility.Visible;

                // All three tasks start before any await, so the room, therapist and appointment
                // queries overlap. LoadAppointmentsAsync writes _appointments and
                // _unpaidAppointmentIds itself rather than returning them.
                var roomsTask = _roomService.GetAllAsync();
                var therapistsTask = _therapistService.GetActiveAsync();
                var appointmentsTask = LoadAppointmentsAsync();

                await Task.WhenAll(roomsTask, therapistsTask, appointmentsTask);

                // Reading Result does not block here, because Task.WhenAll has already completed
                // all three tasks.
                _rooms = roomsTask.Result;
                _therapists = therapistsTask.Result;

                // Runs after _rooms is replaced, so the filter lists the freshly loaded active
                // rooms.
                PopulateRoomFilter();

                // Has its own try, so a presence or service query failure does not stop the grid
                // from being built. If LoadAsync succeeds and AnyAsync then throws, the new
                // presence data is kept and only the legend is hidden.
                try
                {
                    // A short-lived context from the factory, disposed when this block ends, so
                    // these reads do not share state with other contexts.
                    using var db = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicManager.Data.ClinicDbContext>>().CreateDbContext();
                    _presence = await LocalPresenceSchedule.LoadAsync(db);
                    _hasActiveServices = await db.ClinicServices.AsNoTracking().AnyAsync(s => s.IsActive && !s.IsDeleted);
                }
                catch
                {
                    _hasActiveServices = false;
                }

                ServiceLegendItem.Visibility = _hasActiveServices ? Visibility.Visible : Visibility.Collapsed;

                // Runs only after every cache is filled, because each builder reads _rooms,
                // _therapists, _appointments, _presence and _unpaidAppointmentIds without
                // reloading them.
                await BuildCurrentViewAsync();
            }
            catch (System.Exception)
            {
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Loads every appointment needed for the current view window once.</summary>
        private async Task LoadAppointmentsAsync()
        {
            // Week mode asks for the Saturday start through six days later, and the day modes for
            // the selected date through the next day. The builders then filter again: week to day
            // offsets 0–6, days to exactly _selectedDate.
            DateTime rangeStart, rangeEnd;
            if (_currentViewMode == ViewMode.Week)
            {
                rangeStart = _currentWeekStart;
                rangeEnd = _currentWeekStart.AddDays(6);
            }
            else
            {
                rangeStart = _selectedDate;
                rangeEnd = _selectedDate.AddDays(1);
            }

            var appointments = await _appointmentService.GetByDateRangeAsync(rangeStart, rangeEnd);
            // In therapist view only appointments whose TherapistId equals the resolved id are
            // kept. With no resolved id the list is empty rather than unfiltered.
            if (_isTherapistView)
            {
                _appointments = _currentTherapistId.HasValue
                    ? appointments.Where(a => a.TherapistId == _currentTherapistId.Value).ToList()
                    : new List<Appointment>();
            }
            else
            {
                _appointments = appointments;
            }
            // Uses the filtered list, so the hour window fits only what this user will actually
            // see.
            RecomputeHourWindow(_appointments);

            // One bounded read for the whole range: which appointments are "بدون واریزی", so the
            // grid/block UI below reads a HashSet instead of querying per appointment.
            try
            {
                // A missing factory or any failure leaves an empty set, so no dot is marked unpaid
                // rather than the whole load failing. The set covers only the filtered
                // _appointments.
                var dbFactory = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicManager.Data.ClinicDbContext>>();
                using var db = dbFactory?.CreateDbContext();
                _unpaidAppointmentIds = db != null
                    ? await ClinicManager.Services.UnpaidAppointmentEvaluator.LoadUnpaidAppointmentIdsAsync(db, _appointments)
                    : new HashSet<int>();
            }
            catch { _unpaidAppointmentIds = new HashSet<int>(); }
        }

        /// <summary>
        /// Changes only the mode field, button styles and panel visibility. Each caller reloads
        /// afterwards, because the load range differs between week and day modes.
        /// </summary>
        private void SetViewMode(ViewMode mode)
        {
            _currentViewMode = mode;

            WeekViewBtn.Style = (Style)FindResource(mode == ViewMode.Week ? "ViewModeButtonActive" : "ViewModeButton");
            RoomsViewBtn.Style = (Style)FindResource(mode == ViewMode.Rooms ? "ViewModeButtonActive" : "ViewModeButton");
            TherapistsViewBtn.Style = (Style)FindResource(mode == ViewMode.Therapists ? "ViewModeButtonActive" : "ViewModeButton");

            WeekViewPanel.Visibility = mode == ViewMode.Week ? Visibility.Visible : Visibility.Collapsed;
            RoomsViewPanel.Visibility = mode == ViewMode.Rooms ? Visibility.Visible : Visibility.Collapsed;
            TherapistsViewPanel.Visibility = mode == ViewMode.Therapists ? Visibility.Visible : Visibility.Collapsed;

            // The room filter only applies to week mode, and therapist-view users never see it.
            RoomFilterPanel.Visibility = mode == ViewMode.Week && !_isTherapistView
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>Builds the currently selected view using the cached appointment set.</summary>
        private async Task BuildCurrentViewAsync()
        {
            // Brushes are cached before any builder runs, because BuildTransposedGrid reads them
            // with the null-forgiving operator.
            CacheThemeBrushes();
            UpdatePeriodHeader();

            switch (_currentViewMode)
            {
                case ViewMode.Week:
                    BuildWeekView();
                    break;
                case ViewMode.Rooms:
                    await BuildRoomsViewAsync();
                    break;
                case ViewMode.Therapists:
                    await BuildTherapistsViewAsync();
                    break;
            }
        }

        /// <summary>
        /// Week mode builds a day range; the day modes build weekday name, day, month and year. All
        /// digits go through ToPersianDigits.
        /// </summary>
        private void UpdatePeriodHeader()
        {
            if (_currentViewMode == ViewMode.Week)
            {
                var weekEnd = _currentWeekStart.AddDays(6);
                var startPersian = PersianCalendarHelper.ToPersianDate(_currentWeekStart);
                var endPersian = PersianCalendarHelper.ToPersianDate(weekEnd);

                string text;
                // Example: a week running from day 3 to day 9 of one month shows both days, the
                // single month name and the year. A week that crosses into the next month shows
                // each day with its own month name and no year.
                if (startPersian.month == endPersian.month)
                {
                    var monthName = PersianCalendarHelper.GetPersianMonthName(startPersian.month);
                    text = $"{ToPersianDigits(startPersian.day)} تا {ToPersianDigits(endPersian.day)} {monthName} {ToPersianDigits(startPersian.year)}";
                }
                else
                {
                    var startMonthName = PersianCalendarHelper.GetPersianMonthName(startPersian.month);
                    var endMonthName = PersianCalendarHelper.GetPersianMonthName(endPersian.month);
                    text = $"{ToPersianDigits(startPersian.day)} {startMonthName} تا {ToPersianDigits(endPersian.day)} {endMonthName}";
                }

                CurrentPeriodText.Text = text;
            }
            else
            {
                var persianDate = PersianCalendarHelper.ToPersianDate(_selectedDate);
                var monthName = PersianCalendarHelper.GetPersianMonthName(persianDate.month);
                var dayName = GetPersianDayName(_selectedDate.DayOfWeek);

                CurrentPeriodText.Text = $"{dayName} {ToPersianDigits(persianDate.day)} {monthName} {ToPersianDigits(persianDate.year)}";
            }
        }

        /// <summary>
        /// The list is an Id 0 all-rooms entry followed by active rooms sorted by DisplayOrder.
        /// Inactive rooms can never be picked.
        /// </summary>
        private void PopulateRoomFilter()
        {
            var activeRooms = _rooms.Where(r => r.IsActive).OrderBy(r => r.DisplayOrder).ToList();
            var items = new List<Room>
            {
                new Room { Id = 0, Name = "همه اتاق‌ها" }
            };
            items.AddRange(activeRooms);

            // Captured before ItemsSource is replaced, so the earlier choice can be restored
            // against the new list.
            var previousSelection = _selectedRoomId;

            // ItemsSource assignment would fire SelectionChanged -> BuildWeekView before the real
            // selection has been restored. Detach the handler for the rebuild, then reattach once
            // the selection is set, so each period change rebuilds the grid exactly once.
            RoomFilterCombo.SelectionChanged -= RoomFilter_SelectionChanged;
            RoomFilterCombo.ItemsSource = items;

            // Therapist-view users are always reset to all rooms, because the filter is hidden for
            // them.
            if (_isTherapistView)
            {
                RoomFilterCombo.SelectedIndex = 0;
                _selectedRoomId = null;
            }
            else if (previousSelection.HasValue && items.Any(r => r.Id == previousSelection.Value))
            {
                // Restores the earlier room only if it is still among the active rooms. A room
                // that was removed or deactivated falls back to the all-rooms entry below.
                RoomFilterCombo.SelectedValue = previousSelection.Value;
            }
            else
            {
                RoomFilterCombo.SelectedIndex = 0;
                _selectedRoomId = null;
            }

            RoomFilterCombo.SelectionChanged += RoomFilter_SelectionChanged;
        }

        /// <summary>
        /// Redraws the week grid straight from the cached _appointments without a reload. In other
        /// modes the choice is only stored, ready for the next week build.
        /// </summary>
        private void RoomFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RoomFilterCombo.SelectedValue is int id)
            {
                // The all-rooms entry has Id 0, which becomes null here so AddWeekAppointments
                // skips the room filter.
                _selectedRoomId = id == 0 ? (int?)null : id;
            }
            else
            {
                _selectedRoomId = null;
            }

            if (_currentViewMode == ViewMode.Week)
            {
                BuildWeekView();
            }
        }

        /// <summary>
        /// Renders the current mode's panel into a bitmap at three times its size, then scales that
        /// bitmap to fit inside 30-unit margins. The result is centred on a white page the size of
        /// the printable area.
        /// </summary>
        private void PrintSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    FrameworkElement? scheduleToExport = null;

                    if (_currentViewMode == ViewMode.Week)
                    {
                        var viewPanel = FindName("WeekViewPanel") as FrameworkElement;
                        if (viewPanel != null)
                            scheduleToExport = viewPanel;
                    }
                    else if (_currentViewMode == ViewMode.Rooms)
                    {
                        var viewPanel = FindName("RoomsViewPanel") as FrameworkElement;
                        if (viewPanel != null)
                            scheduleToExport = viewPanel;
                    }
                    else if (_currentViewMode == ViewMode.Therapists)
                    {
                        var viewPanel = FindName("TherapistsViewPanel") as FrameworkElement;
                        if (viewPanel != null)
                            scheduleToExport = viewPanel;
                    }

                    if (scheduleToExport != null)
                    {
                        // Calculate the available printable area
                        double printableAreaWidth = printDialog.PrintableAreaWidth;
                        double printableAreaHeight = printDialog.PrintableAreaHeight;

                        // Set margins (30 units on all sides)
                        double margin = 30;
                        // Margins come off both sides. For example, a printable width of 793
                        // leaves 733 for content.
                        double availableWidth = printableAreaWidth - (margin * 2);
                        double availableHeight = printableAreaHeight - (margin * 2);

                        // Get the actual size of the element
                        double originalWidth = scheduleToExport.ActualWidth > 0 ? scheduleToExport.ActualWidth : availableWidth;
                        // A panel that has not been measured reports a size of 0. It then takes
                        // the available print size so that neither the scale nor the bitmap size
                        // becomes zero.
                        double originalHeight = scheduleToExport.ActualHeight > 0 ? scheduleToExport.ActualHeight : availableHeight;

                        // Create a render target with higher resolution for better quality
                        double dpiScale = 3.0; // Increase to render at higher resolution
                        // Example: an 800 × 400 panel becomes a 2400 × 1200 pixel bitmap, which
                        // keeps lines sharp when the printer scales it back down.
                        int renderWidth = (int)(originalWidth * dpiScale);
                        int renderHeight = (int)(originalHeight * dpiScale);

                        // Create a scaled-up version of the visual for rendering
                        DrawingVisual drawingVisual = new DrawingVisual();
                        using (DrawingContext context = drawingVisual.RenderOpen())
                        {
                            // The VisualBrush paints the live panel with Uniform stretch into the
                            // enlarged rectangle, so its aspect ratio is kept while it is drawn
                            // three times larger.
                            VisualBrush visualBrush = new VisualBrush(scheduleToExport);
                            visualBrush.Stretch = Stretch.Uniform;

                            // Draw the schedule with higher resolution
                            context.DrawRectangle(visualBrush, null,
                                new Rect(0, 0, renderWidth, renderHeight));
                        }

                        // A 96 dpi bitmap of the enlarged size holds three device pixels for each
                        // unit of the panel.
                        RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                            renderWidth, renderHeight, 96, 96, PixelFormats.Pbgra32);
                        renderBitmap.Render(drawingVisual);

                        // Calculate the scale to fit the content within margins
                        double scaleWidth = availableWidth / originalWidth;
                        double scaleHeight = availableHeight / originalHeight;
                        // The smaller ratio keeps the whole panel on the page. Example: available
                        // 733 × 1063, panel 1200 × 600 gives ratios 0.611 and 1.77, so scale
                        // 0.611, a printed size of about 733 × 367, and a vertical offset of about
                        // 30 + 348 = 378.
                        double scale = Math.Min(scaleWidth, scaleHeight);

                        double scaledWidth = originalWidth * scale;
                        double scaledHeight = originalHeight * scale;

                        // Center the content with equal margins on both sides
                        double offsetX = margin + (availableWidth - scaledWidth) / 2;
                        double offsetY = margin + (availableHeight - scaledHeight) / 2;

                        // Create another visual to include the bitmap with proper layout
                        DrawingVisual finalVisual = new DrawingVisual();
                        // The white background covers the full printable area, so the margins
                        // print white whatever the theme background is.
                        using (DrawingContext finalContext = finalVisual.RenderOpen())
                        {
                            // Draw white background
                            finalContext.DrawRectangle(Brushes.White, null,
                                new Rect(0, 0, printableAreaWidth, printableAreaHeight));

                            // Draw the scaled bitmap with equal margins
                            finalContext.DrawImage(renderBitmap,
                                new Rect(offsetX, offsetY, scaledWidth, scaledHeight));
                        }

                        // Print the final visual
                        printDialog.PrintVisual(finalVisual, "برنامه تقویم - " + CurrentPeriodText.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text passes the exception through UserFacingError.Safe, with a fixed
                // Persian fallback message.
                Views.Shared.MessageDialog.ShowError(
                    $"خطا در چاپ: {ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.")}",
                    "خطا");
            }
        }

        // ==================== WEEK VIEW ====================

        private void BuildWeekView()
        {
            // The order matters: BuildWeekTimeGrid clears the grid and rebuilds its rows and
            // columns, and only then can AddWeekAppointments place dots into those indexes.
            BuildWeekTimeGrid();
            AddWeekAppointments();
        }

        /// <summary>Height of the body grid's parent, or 0 when it has not been measured yet.</summary>
        private static double AvailableBodyHeight(Grid body)
        {
            // An ActualHeight of 1 or less is treated as not yet measured and returns 0. That
            // makes fitsLanes false, so the lanes get fixed heights instead of star rows.
            var host = body.Parent as FrameworkElement;
            var hostViewport = host?.ActualHeight ?? 0;
            return hostViewport > 1 ? hostViewport : 0;
        }

        /// <summary>Parses a hex colour (e.g. "#1565C0") into a real Color,
        /// null when absent or unparseable.</summary>
        private static Color? ParseHexColor(string? hex)
        {
            // ColorConverter accepts hex strings and named colours. Any value it rejects throws,
            // and that is turned into null, so a bad colour only removes the accent bar.
            if (string.IsNullOrWhiteSpace(hex))
            {
                return null;
            }
            try
            {
                return (Color?)ColorConverter.ConvertFromString(hex.Trim());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Header + body construction shared by the week and lane views: one row per lane
        /// plus a leading label column, followed by one equal-width column per hour.
        /// The week view's lanes are the seven Shamsi weekdays; the day views' are therapists or rooms.</summary>
        private void BuildTransposedGrid(Grid header, Grid body, IReadOnlyList<CalendarLane> lanes, string laneAxisLabel)
        {
            // Both grids are cleared completely, including the previous appointment dots, so every
            // builder starts from an empty surface.
            header.Children.Clear();
            header.ColumnDefinitions.Clear();
            header.RowDefinitions.Clear();
            body.Children.Clear();
            body.ColumnDefinitions.Clear();
            body.RowDefinitions.Clear();

            // Inclusive hour range: start 8 and end 21 give 14 hour columns. The hour for column c
            // is start + c − 1, the inverse used when presence tinting reads a cell's column.
            var hourCount = _gridEndHour - _gridStartHour + 1;

            // A fixed-width lane-label column followed by equal star-sized hour columns.
            void AddColumns(Grid target)
            {
                // Column 0 is the lane label and each hour goes to column 1 + (hour − start). The
                // header and the body get identical definitions so their columns line up.
                target.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LANE_LABEL_WIDTH) });
                for (int i = 0; i < hourCount; i++)
                {
                    target.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
            }

            var laneCount = lanes.Count;
            AddColumns(header);
            AddColumns(body);

            // With more than one lane, a second line shows the lane count. For example, the week
            // grid shows its axis label over the count 7.
            var axisLabel = new Border { Padding = new Thickness(10, 10, 10, 10) };
            axisLabel.Child = new TextBlock
            {
                Text = laneCount > 1 ? laneAxisLabel + "\n" + ToPersianDigits(laneCount.ToString()) + " ردیف" : laneAxisLabel,
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                FlowDirection = FlowDirection.RightToLeft,
                Foreground = _brushTextTertiary!,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(axisLabel, 0);
            header.Children.Add(axisLabel);

            // One header cell per hour column.
            for (int hour = _gridStartHour; hour <= _gridEndHour; hour++)
            {
                var hourColumn = new Border
                {
                    BorderBrush = _brushBorder!,
                    BorderThickness = new Thickness(1, 0, 0, 0),
                    Padding = new Thickness(2, 10, 2, 10)
                };
                var hourLabel = new TextBlock
                {
                    Text = ToPersianDigits($"{hour:00}"),
                    FlowDirection = FlowDirection.LeftToRight,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = _brushTextTertiary!,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                hourColumn.Child = hourLabel;
                Grid.SetColumn(hourColumn, 1 + (hour - _gridStartHour));
                header.Children.Add(hourColumn);
            }

            // Lanes with a subtitle render a taller row so the second line fits.
            var rowHeight = lanes.Any(l => !string.IsNullOrWhiteSpace(l.Subtitle))
                ? LANE_HEIGHT_WITH_SUBTITLE
                : LANE_HEIGHT;
            // Therapist rows are always at least 88 high, taller than either standard lane height,
            // whether or not there is a subtitle.
            if (body == TherapistsTimeSlotsGrid)
                rowHeight = Math.Max(rowHeight, 88d);
            // Lane rows fill their panel with equal star rows when they fit the measured height,
            // otherwise they keep a fixed height and the surrounding ScrollViewer scrolls.
            bool fitsLanes = lanes.Count > 0
                && lanes.Count * rowHeight < AvailableBodyHeight(body);
            // Example: 7 lanes × 48 = 336 in a 500-high host fits, so the rows become equal star
            // rows that fill the panel. In an unmeasured host (0) they keep a fixed height and
            // scroll. MinHeight stops star rows shrinking below rowHeight.
            for (int i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                body.RowDefinitions.Add(new RowDefinition
                {
                    Height = fitsLanes ? new GridLength(1, GridUnitType.Star) : new GridLength(rowHeight),
                    MinHeight = rowHeight
                });

                // Holiday lanes get the error-light background on both the label and every hour
                // cell, so the whole row stands out.
                var laneLabel = new Border
                {
                    BorderBrush = _brushBorder!,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Background = lane.IsHoliday ? _brushErrorLight! : _brushCard!,
                    Padding = new Thickness(10, 6, 10, 6)
                };
                var labelStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                labelStack.FlowDirection = FlowDirection.RightToLeft;
                labelStack.Children.Add(new TextBlock
                {
                    Text = lane.Title,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = lane.IsHoliday ? ThemeBrush.Get("ErrorBrush", 0xE7000B) : _brushTextPrimary!,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The subtitle line is added only when the text is not blank. It matches the
                // taller row height chosen above.
                if (!string.IsNullOrWhiteSpace(lane.Subtitle))
                {
                    labelStack.Children.Add(new TextBlock
                    {
                        Text = lane.Subtitle,
                        TextWrapping = TextWrapping.NoWrap,
                        FontSize = 11,
                        Foreground = lane.IsHoliday ? ThemeBrush.Get("ErrorBrush", 0xE7000B) : _brushTextTertiary!,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }

                // Optional lane colour: a thin rounded accent bar before the name.
                if (lane.AccentColor is { } accentColor)
                {
                    // With an accent colour, the label becomes a two-column grid: an auto-width
                    // bar, then the text stack taking the remaining width.
                    var accentGrid = new Grid();
                    accentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    accentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var accentBar = new Border
                    {
                        Width = 3,
                        CornerRadius = new CornerRadius(2),
                        Background = new SolidColorBrush(accentColor),
                        Margin = new Thickness(0, 2, 8, 2),
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    Grid.SetColumn(accentBar, 0);
                    Grid.SetColumn(labelStack, 1);
                    accentGrid.Children.Add(accentBar);
                    accentGrid.Children.Add(labelStack);
                    laneLabel.Child = accentGrid;
                }
                else
                {
                    laneLabel.Child = labelStack;
                }
                Grid.SetRow(laneLabel, i);
                Grid.SetColumn(laneLabel, 0); // pinned label column only (never spans a cell)
                body.Children.Add(laneLabel);

                // Cells: room·hour / therapist·hour / day·hour, per the active view and CellTagFor.
                for (int hour = _gridStartHour; hour <= _gridEndHour; hour++)
                {
                    // Every hour cell is a click target. Its Tag carries the lane's CellInfo for
                    // that hour, which EmptyCell_Click reads to prefill the new-appointment
                    // dialog.
                    var cell = new Border
                    {
                        BorderBrush = _brushBorder!,
                        BorderThickness = new Thickness(1, 0, 0, 1),
                        Background = lane.IsHoliday ? _brushErrorLight! : _brushCard!,
                        Cursor = Cursors.Hand,
                        Tag = lane.CellTagFor(hour)
                    };
                    cell.MouseLeftButtonDown += EmptyCell_Click;
                    Grid.SetRow(cell, i);
                    Grid.SetColumn(cell, 1 + (hour - _gridStartHour));
                    body.Children.Add(cell);
                }
            }
        }

        private void BuildWeekTimeGrid()
        {
            // Seven lanes from the Saturday start, each subtitled with its Jalali day number. Only
            // offset 6 is flagged as a holiday.
            var lanes = new List<CalendarLane>();
            for (int dayOffset = 0; dayOffset < 7; dayOffset++)
            {
                // date is declared inside the loop, so each lane's CellTagFor lambda captures its
                // own day rather than the last one.
                var date = _currentWeekStart.AddDays(dayOffset);
                lanes.Add(new CalendarLane(
                    WeekdayNames[dayOffset],
                    ToPersianDigits(PersianCalendarHelper.GetPersianDay(date)),
                    dayOffset == 6,
                    hour => new CellInfo { Date = date, Hour = hour }));
            }

            BuildTransposedGrid(DaysHeader, WeekTimeSlotsGrid, lanes, "روز / ساعت");
        }

        private void AddWeekAppointments()
        {
            // A chosen room narrows the week to that room's appointments. Null shows all
            // appointments.
            IEnumerable<Appointment> filtered = _appointments;
            if (_selectedRoomId.HasValue)
            {
                filtered = filtered.Where(a => a.RoomId == _selectedRoomId.Value);
            }

            var placements = new List<(int row, int column, Appointment appointment, Border content)>();

            // Collect in-window appointments as (day row, hour column, appointment), then let
            // BuildCellPlacements decide per cell how to show them.
            var byCell = new List<(int day, int hourCol, Appointment appointment)>();
            foreach (var appointment in filtered)
            {
                // Day offset from the week start. Example: week starting Saturday and an
                // appointment on Monday gives 2. Anything outside 0–6 is skipped.
                var dayIndex = (appointment.AppointmentDate.Date - _currentWeekStart.Date).Days;
                if (dayIndex < 0 || dayIndex > 6) continue;

                // Only the start hour decides the column. Example: start 10:45 with the window
                // starting at 8 gives offset 2, placed at column 3 after the +1 for the label
                // column. Starts outside the window are dropped.
                var hourOffset = appointment.StartTime.Hours - _gridStartHour;
                if (hourOffset < 0 || hourOffset > _gridEndHour - _gridStartHour) continue;

                byCell.Add((dayIndex, hourOffset + 1, appointment));
            }

            // BuildCellPlacements groups by (row, column), so several appointments in one hour
            // share a cell as dots or an overflow chip.
            placements.AddRange(BuildCellPlacements(byCell));
            PlaceBlocks(WeekTimeSlotsGrid, placements);
        }

        // ==================== ROOMS VIEW ====================

        private async Task BuildRoomsViewAsync()
        {
            // CalendarLayout.RoomLanes builds the lanes from the active rooms and the day's
            // appointments. Row order in the grid follows the list it returns.
            var activeRooms = _rooms.Where(r => r.IsActive).OrderBy(r => r.DisplayOrder).ToList();
            var dayAppointments = _appointments
                .Where(a => a.AppointmentDate.Date == _selectedDate.Date)
                .ToList();

            var rooms = CalendarLayout.RoomLanes(activeRooms, dayAppointments);

            BuildRoomsTimeGrid(rooms);
            AddRoomsAppointments(rooms);

            // There is nothing awaitable inside, so this completed task only satisfies the async
            // signature shared with the other builders.
            await Task.CompletedTask;
        }

        private void BuildRoomsTimeGrid(List<Room> rooms)
        {
            // Cells of an active room carry its RoomId; other lanes carry none.
            var lanes = rooms.Select(r => new CalendarLane(
                r.Name,
                r.IsActive || r.Id == 0 ? null : "غیرفعال",
                false,
                hour => new CellInfo { Date = _selectedDate, Hour = hour, RoomId = r.IsActive ? r.Id : null })).ToList();

            BuildTransposedGrid(RoomsHeader, RoomsTimeSlotsGrid, lanes, "اتاق / ساعت");
        }

        private void AddRoomsAppointments(List<Room> rooms)
        {
            var dayAppointments = _appointments
                .Where(a => a.AppointmentDate.Date == _selectedDate.Date)
                .ToList();

            var placements = new List<(int row, int column, Appointment appointment, Border content)>();

            // Collect in-window appointments as (lane row, hour column, appointment).
            var byCell = new List<(int laneRow, int hourCol, Appointment appointment)>();
            foreach (var appointment in dayAppointments)
            {
                // CalendarLayout.RoomLaneKey decides which lane an appointment belongs to. It is
                // matched against each lane's Id, and an appointment with no matching lane is left
                // off the grid.
                var laneKey = CalendarLayout.RoomLaneKey(appointment);
                int roomRowIndex = rooms.FindIndex(r => r.Id == laneKey);
                if (roomRowIndex < 0) continue; // no matching lane

                var hourOffset = appointment.StartTime.Hours - _gridStartHour;
                if (hourOffset < 0 || hourOffset > _gridEndHour - _gridStartHour) continue;

                byCell.Add((roomRowIndex, hourOffset + 1, appointment));
            }

            placements.AddRange(BuildCellPlacements(byCell));
            PlaceBlocks(RoomsTimeSlotsGrid, placements);
        }

        // ==================== THERAPISTS VIEW ====================

        private async Task BuildTherapistsViewAsync()
        {
            // Active therapists sorted by full name. CalendarLayout.TherapistLanes then combines
            // them with the day's appointments to produce the lane list.
            var activeTherapists = _therapists
                .Where(t => t.IsActive)
                .OrderBy(t => t.FullName)
                .ToList();

            var dayAppointments = _appointments
                .Where(a => a.AppointmentDate.Date == _selectedDate.Date)
                .ToList();

            var therapists = CalendarLayout.TherapistLanes(activeTherapists, dayAppointments);

            // Persisted presence order first, stable full-name order inside equal values.
            therapists = therapists
                .OrderBy(t => _presence?.For(t.Id, _selectedDate).Order ?? 1)
                .ToList();

            // The rows are built in the same order as the sorted therapists list, and the presence
            // and placement loops below depend on row i being therapists[i].
            BuildTherapistsTimeGrid(therapists);
            WeeklyPresencePanel.Children.Clear();
            // Each therapist gets a weekly presence text block. Without presence data a
            // placeholder is shown instead.
            foreach (var t in therapists)
            {
                WeeklyPresencePanel.Children.Add(new TextBlock
                {
                    Text = t.FullName + "\n" + (_presence?.Week(t.Id, _selectedDate) ?? "برنامه در دسترس نیست"),
                    FlowDirection = FlowDirection.RightToLeft,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4,4,4,10),
                    Foreground = _brushTextPrimary!
                });
            }

            // Tint the hour cells inside a therapist's presence windows and add presence tooltips,
            // purely from the cached local schedule.
            if (_presence != null)
            {
                // Must run before AddTherapistsAppointments. The appointment content is built as
                // Border elements too, so tinting first keeps those dots out of the background and
                // tooltip changes made here.
                for (int i = 0; i < therapists.Count; i++)
                {
                    var therapist = therapists[i];
                    var day = _presence.For(therapist.Id, _selectedDate);
                    foreach (var border in TherapistsTimeSlotsGrid.Children
                        .OfType<Border>().Where(b => Grid.GetRow(b) == i))
                    {
                        // The lane label carries the weekly schedule.
                        if (Grid.GetColumn(border) == 0)
                        {
                            border.ToolTip = "برنامه حضور این هفته\n" + _presence.Week(therapist.Id, _selectedDate);
                            continue;
                        }
                        // Inverse of the column layout. Example: column 3 with the window starting
                        // at 8 gives hour 10.
                        int hour = _gridStartHour + Grid.GetColumn(border) - 1;
                        // Overlap test of the hour [h, h+1) against each presence window. Example:
                        // a 9:30–12:00 window tints hour 9 (9:30 < 10 and 12 > 9) but not hour 12,
                        // because the end 12:00 is not after 12:00.
                        bool within = day.Windows.Any(w => w.Start < TimeSpan.FromHours(hour + 1) && w.End > TimeSpan.FromHours(hour));
                        if (within)
                            border.SetResourceReference(Border.BackgroundProperty, "SuccessLightBrush");
                        // Every hour cell in the row gets the day's presence label as its tooltip,
                        // whether or not it was tinted.
                        border.ToolTip = "حضور در روز انتخاب‌شده: " + day.Label;
                    }
                }
            }

            AddTherapistsAppointments(therapists);

            await Task.CompletedTask;
        }

        private void BuildTherapistsTimeGrid(List<Therapist> therapists)
        {
            // The subtitle shows the day's presence label; cells of an active therapist carry
            // their TherapistId, and the row header is marked with the therapist's colour.
            var lanes = therapists.Select(t =>
            {
                // Active therapists show the day's presence label, or a placeholder when there is
                // no presence data. Inactive ones show a fixed Persian label, and their cells
                // carry no TherapistId.
                var subtitle = t.IsActive
                    ? _presence?.For(t.Id, _selectedDate).Label ?? "برنامه در دسترس نیست"
                    : "غیرفعال";
                // The therapist's Color string becomes the accent bar. A blank or unparseable
                // value gives no bar.
                return new CalendarLane(t.FullName, subtitle, false,
                    hour => new CellInfo { Date = _selectedDate, Hour = hour, TherapistId = t.IsActive ? t.Id : null },
                    ParseHexColor(t.Color));
            }).ToList();

            BuildTransposedGrid(TherapistsHeader, TherapistsTimeSlotsGrid, lanes, "درمانگر / ساعت");
        }

        private void AddTherapistsAppointments(List<Therapist> therapists)
        {
            var dayAppointments = _appointments
                .Where(a => a.AppointmentDate.Date == _selectedDate.Date)
                .ToList();

            var placements = new List<(int row, int column, Appointment appointment, Border content)>();

            // Collect in-window appointments as (lane row, hour column, appointment).
            var byCell = new List<(int laneRow, int hourCol, Appointment appointment)>();
            foreach (var appointment in dayAppointments)
            {
                // Lanes are matched by TherapistId, and appointments for therapists not among the
                // lanes are skipped.
                int therapistRowIndex = therapists.FindIndex(t => t.Id == appointment.TherapistId);
                if (therapistRowIndex < 0) continue; // no matching lane

                var hourOffset = appointment.StartTime.Hours - _gridStartHour;
                if (hourOffset < 0 || hourOffset > _gridEndHour - _gridStartHour) continue;

                byCell.Add((therapistRowIndex, hourOffset + 1, appointment));
            }

            placements.AddRange(BuildCellPlacements(byCell));
            PlaceBlocks(TherapistsTimeSlotsGrid, placements);
        }

        /// <summary>Resolves the informational visual state from live data.</summary>
        private readonly record struct AppointmentTone(
            Color Background,
            Color Border,
            Color Marker,
            double Opacity,
            string Symbol,
            string Label);

        /// <summary>Calendar canonical visual map: green completed, red no-show/cancelled, yellow
        /// past unfinalized, blue current-day in progress, gray upcoming.</summary>
        private AppointmentTone ResolveAppointmentTone(Appointment appointment)
        {
            // Status wins first in the order cancelled, no_show, completed. Only then does time
            // decide between in-progress, past and upcoming. Example: at 14:00 today, a
            // 13:00–14:00 appointment with another status counts as past, while a 13:30–14:30 one
            // is in progress.
            var now = ClinicManager.Core.Time.ClinicClock.Now;
            bool isToday = appointment.AppointmentDate.Date == ClinicManager.Core.Time.ClinicClock.Today;
            // An appointment earlier today counts as past once its EndTime is at or before the
            // current time of day, and so does any appointment on an earlier date.
            bool isPast = appointment.AppointmentDate.Date < ClinicManager.Core.Time.ClinicClock.Today
                || (appointment.AppointmentDate.Date == ClinicManager.Core.Time.ClinicClock.Today && appointment.EndTime <= now.TimeOfDay);
            bool isInProgress = isToday
                && appointment.StartTime <= now.TimeOfDay
                && appointment.EndTime > now.TimeOfDay;

            // Status strings are compared exactly, so a value with different letter case falls
            // through to the time-based tones.
            if (appointment.Status == "cancelled")
                return new AppointmentTone(
                    ThemeBrush.GetColor("ErrorLightColor", 0xFEE9EA),
                    ThemeBrush.GetColor("ErrorTextColor", 0xE7000B),
                    ThemeBrush.GetColor("ErrorTextColor", 0xE7000B),
                    0.7,
                    "✕",
                    "لغو شده");
            if (appointment.Status == "no_show")
                return new AppointmentTone(
                    ThemeBrush.GetColor("ErrorLightColor", 0xFEE9EA),
                    ThemeBrush.GetColor("ErrorTextColor", 0xE7000B),
                    ThemeBrush.GetColor("ErrorTextColor", 0xE7000B),
                    1.0,
                    "–",
                    "عدم حضور");
            if (appointment.Status == "completed")
                return new AppointmentTone(
                    ThemeBrush.GetColor("SuccessLightColor", 0xE7F8EF),
                    ThemeBrush.GetColor("SuccessTextColor", 0x008746),
                    ThemeBrush.GetColor("SuccessTextColor", 0x008746),
                    1.0,
                    "✓",
                    "انجام شده");
            if (isInProgress)
                return new AppointmentTone(
                    ThemeBrush.GetColor("InfoLightColor", 0xDFF2FE),
                    ThemeBrush.GetColor("PrimaryColor", 0x0069A8),
                    ThemeBrush.GetColor("PrimaryColor", 0x0069A8),
                    1.0,
                    "●",
                    "در حال انجام");
            if (isPast)
                return new AppointmentTone(
                    ThemeBrush.GetColor("WarningLightColor", 0xFEF3D7),
                    ThemeBrush.GetColor("WarningTextColor", 0xAB6400),
                    ThemeBrush.GetColor("WarningTextColor", 0xAB6400),
                    0.85,
                    "⚠",
                    "گذشته و نهایی‌نشده");

            return new AppointmentTone(
                ThemeBrush.GetColor("MutedColor", 0xF1F4F7),
                ThemeBrush.GetColor("BorderDarkColor", 0xD0D5DD),
                ThemeBrush.GetColor("TextSecondaryColor", 0x6C6C6C),
                1.0,
                "●",
                "نوبت آینده");
        }

        /// <summary>
        /// Being unpaid overrides every status colour for the dot, even cancelled or completed. The
        /// tooltip still receives the status tone, so the status stays readable there.
        /// </summary>
        private AppointmentTone ResolveAppointmentDisplayTone(Appointment appointment, bool isUnpaid)
        {
            if (isUnpaid)
            {
                return new AppointmentTone(
                    ClinicManager.App.Helpers.StatusPalette.UnpaidLightColor(),
                    ClinicManager.App.Helpers.StatusPalette.UnpaidFillColor(),
                    ClinicManager.App.Helpers.StatusPalette.UnpaidFillColor(),
                    1.0,
                    "!",
                    "بدون واریزی");
            }

            return ResolveAppointmentTone(appointment);
        }

        /// <summary>Groups the collected appointments per (row, column) cell and expands each
        /// cell into its visual blocks.</summary>
        private List<(int row, int column, Appointment appointment, Border content)> BuildCellPlacements(List<(int row, int column, Appointment appointment)> byCell)
        {
            var placements = new List<(int row, int column, Appointment appointment, Border content)>();
            // Grouping uses the (row, column) tuple as the key, so appointments from different
            // lanes or hours never share a group.
            foreach (var cell in byCell.GroupBy(x => (x.row, x.column)))
            {
                // Each block keeps its cell's row and column, so several placements can target the
                // same grid cell.
                foreach (var (appointment, content) in CellBlocks(cell.Select(x => x.appointment).ToList()))
                {
                    placements.Add((cell.Key.row, cell.Key.column, appointment, content));
                }
            }
            return placements;
        }

        /// <summary>Expands one cell's appointments into (appointment, visual) placements: up to 6
        /// individual dots, or 5 dots + a count chip for more.</summary>
        private List<(Appointment appointment, Border content)> CellBlocks(List<Appointment> inCell)
        {
            // Sorted by start time, so the dots and the overflow split follow the time order
            // within the hour.
            var ordered = inCell.OrderBy(a => a.StartTime).ToList();

            // Up to six appointments each get a dot. Example: nine in one cell give five dots plus
            // a chip reading +4 that stands for the remaining four.
            if (ordered.Count <= 6)
            {
                return ordered.Select(a => (a, CreateAppointmentDot(a))).ToList();
            }

            var shown = ordered.Take(5).ToList();
            var hidden = ordered.Skip(5).ToList();

            var placements = shown.Select(a => (a, (Border)CreateAppointmentDot(a))).ToList();

            // The chip is paired with the first hidden appointment, which is also the one its
            // click opens.
            placements.Add((hidden[0], CreateOverflowChip(hidden)));

            return placements;
        }

        /// <summary>
        /// A small rounded chip showing the hidden count. Its tooltip lists the hidden
        /// appointments, and clicking it opens only the first of them.
        /// </summary>
        private Border CreateOverflowChip(List<Appointment> hidden)
        {
            var chip = new Border
            {
                Height = 14,
                MinWidth = 22,
                CornerRadius = new CornerRadius(7),
                Background = ThemeBrush.Get("MutedBrush", 0xF1F4F7),
                BorderBrush = ThemeBrush.Get("BorderDarkBrush", 0xD0D5DD),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(2),
                Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "+" + ToPersianDigits(hidden.Count.ToString()),
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var tip = new StackPanel { MaxWidth = 280 };
            tip.Children.Add(new TextBlock
            {
                Text = ToPersianDigits(hidden.Count.ToString()) + " نوبت دیگر در این ساعت",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0A),
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The tooltip lists at most 12 hidden appointments, each with start time, client and
            // therapist. An ellipsis line follows when there are more.
            foreach (var a in hidden.Take(12))
            {
                tip.Children.Add(new TextBlock
                {
                    Text = ToPersianDigits(a.StartTime.ToString(@"hh\:mm"))
                        + " — " + (a.Client?.FullName ?? "مراجع")
                        + (a.Therapist != null ? " · " + a.Therapist.FullName : ""),
                    FontSize = 11,
                    Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            if (hidden.Count > 12)
            {
                tip.Children.Add(new TextBlock
                {
                    Text = "…",
                    FontSize = 11,
                    Foreground = ThemeBrush.Get("TextTertiaryBrush", 0x6C6C6C)
                });
            }
            chip.ToolTip = tip;
            ToolTipService.SetPlacement(chip, PlacementMode.Right);
            ToolTipService.SetInitialShowDelay(chip, 150);
            ToolTipService.SetShowDuration(chip, 30000);

            // The click is handled in the tunnelling preview stage and marked handled, so it opens
            // the details dialog instead of going on as a plain cell click.
            chip.PreviewMouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                ShowAppointmentDetails(hidden[0]);
            };

            // Z-index 11 puts the chip above the dots (10) and the hour cells beneath them.
            Panel.SetZIndex(chip, 11);
            return chip;
        }

        /// <summary>One per-appointment dot for the shared CalendarLayout surface, uniform across
        /// the week, rooms and therapists grids; clicking it opens the appointment details.</summary>
        private Border CreateAppointmentDot(Appointment appointment)
        {
            // Two tones are computed. The display tone colours the dot and can be the unpaid
            // palette; the status tone always feeds the tooltip.
            bool isUnpaid = _unpaidAppointmentIds.Contains(appointment.Id);
            var tone = ResolveAppointmentTone(appointment);
            var displayTone = ResolveAppointmentDisplayTone(appointment, isUnpaid);
            // Shape carries type identity with the colour: a service block is a rounded square,
            // a therapist appointment a round dot.
            bool isServiceBlock = appointment.IsServiceAppointment || appointment.ServiceId.HasValue;
            // A cancelled dot is filled with the light background colour and a 2-unit border at
            // full opacity. Other dots are filled with the marker colour at the tone's opacity.
            bool isCancelled = appointment.Status == "cancelled";

            var dot = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = isServiceBlock ? new CornerRadius(2) : new CornerRadius(7),
                Background = new SolidColorBrush(isCancelled ? displayTone.Background : displayTone.Marker),
                BorderBrush = new SolidColorBrush(displayTone.Border),
                BorderThickness = isCancelled ? new Thickness(2) : isServiceBlock ? new Thickness(1.5) : new Thickness(1),
                Margin = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Opacity = isCancelled ? 1.0 : displayTone.Opacity,
                ToolTip = BuildAppointmentTooltip(appointment, tone, isUnpaid),
                Tag = displayTone.Marker
            };
            // The accessible name combines client, start time and package badge, and adds the
            // unpaid label, so a screen reader gets what the dot's colour shows.
            AutomationProperties.SetName(dot, $"{appointment.Client?.FullName ?? "مراجع"} — {ToPersianDigits(appointment.StartTime.ToString(@"hh\:mm"))} {appointment.PackageBadge}" + (isUnpaid ? " · بدون واریزی" : string.Empty));
            // A package appointment shows its letter glyph even when it is also unpaid. The
            // exclamation glyph appears only for unpaid appointments without a package.
            if (appointment.SessionPackageId.HasValue)
            {
                dot.Child = new TextBlock
                {
                    Text = "پ",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ClinicManager.App.Helpers.StatusPalette.OnFill()
                };
            }
            else if (isUnpaid)
            {
                dot.Child = new TextBlock
                {
                    Text = "!",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ClinicManager.App.Helpers.StatusPalette.OnFill()
                };
            }

            // Open the detail tooltip quickly beside the small dot.
            ToolTipService.SetPlacement(dot, PlacementMode.Right);
            // The tooltip opens 6 units to the right of the 14-unit dot. Zero between-show delay
            // lets the pointer move across neighbouring dots with tooltips appearing at once.
            ToolTipService.SetHorizontalOffset(dot, 6);
            ToolTipService.SetInitialShowDelay(dot, 180);
            ToolTipService.SetShowDuration(dot, 20000);
            ToolTipService.SetBetweenShowDelay(dot, 0);

            // Z-index 10 keeps each dot above the hour cell beneath it.
            Panel.SetZIndex(dot, 10);

            // Handled in the preview stage so the click opens details rather than being taken as a
            // click on the empty cell below.
            dot.PreviewMouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                ShowAppointmentDetails(appointment);
            };

            return dot;
        }

        /// <summary>Calendar tooltip for an appointment: package badge, client, time, therapist,
        /// room, service, status and an unpaid badge.</summary>
        private object BuildAppointmentTooltip(Appointment appointment, AppointmentTone tone, bool isUnpaid = false)
        {
            // Sections appear in a fixed order: package badge, client, time range, therapist,
            // room, service, status label, and the unpaid badge last. The optional ones are
            // skipped when their data is missing.
            var stack = new StackPanel { MaxWidth = 260 };
            if (appointment.PackageBadge != null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = appointment.PackageBadge, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrush.Get("Accent600Brush", 0x6D28D9)
                });
            }
            stack.Children.Add(new TextBlock
            {
                Text = appointment.Client?.FullName ?? "مراجع",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0A),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = ToPersianDigits($"{appointment.StartTime:hh\\:mm} تا {appointment.EndTime:hh\\:mm}"),
                FontSize = 12,
                Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
                Margin = new Thickness(0, 4, 0, 0)
            });

            if (appointment.Therapist != null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = appointment.Therapist.FullName,
                    FontSize = 12,
                    Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            if (appointment.Room != null && !string.IsNullOrWhiteSpace(appointment.Room.Name))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = appointment.Room.Name,
                    FontSize = 12,
                    Foreground = ThemeBrush.Get("TextTertiaryBrush", 0x6C6C6C),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // The same test as the square dot shape, so a service appointment's tooltip always
            // names the service, with a generic label when ServiceName is null.
            if (appointment.IsServiceAppointment || appointment.ServiceId.HasValue)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "خدمت: " + (appointment.ServiceName ?? "دستگاه / خدمت بالینی"),
                    FontSize = 11,
                    FontWeight = FontWeights.Medium,
                    Foreground = ThemeBrush.Get("PrimaryBrush", 0x7C3AED),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            // Coloured with the status tone's marker, which stays the status colour even when the
            // dot uses the unpaid palette.
            stack.Children.Add(new TextBlock
            {
                Text = tone.Label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(tone.Marker),
                Margin = new Thickness(0, 6, 0, 0)
            });

            // The unpaid state is shown as its own badge after the status, since the status line
            // above always shows the status tone.
            if (isUnpaid)
            {
                stack.Children.Add(new Border
                {
                    Background = ClinicManager.App.Helpers.StatusPalette.UnpaidLight(),
                    BorderBrush = ClinicManager.App.Helpers.StatusPalette.UnpaidFill(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = "بدون واریزی",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ClinicManager.App.Helpers.StatusPalette.UnpaidText()
                    }
                });
            }

            return stack;
        }

        // ==================== NAVIGATION ====================

        private async void Today_Click(object sender, RoutedEventArgs e)
        {
            // Resets both the week start and the selected date, so every mode jumps back to today.
            _currentWeekStart = PersianCalendarHelper.GetSaturdayOfWeek(ClinicManager.Core.Time.ClinicClock.Today);
            _selectedDate = ClinicManager.Core.Time.ClinicClock.Today;
            await LoadDataAsync();
        }

        private async void PrevPeriod_Click(object sender, RoutedEventArgs e)
        {
            // Week mode moves seven days and the day modes one day. The field the current mode
            // does not use stays unchanged.
            if (_currentViewMode == ViewMode.Week)
            {
                _currentWeekStart = _currentWeekStart.AddDays(-7);
            }
            else
            {
                _selectedDate = _selectedDate.AddDays(-1);
            }
            await LoadDataAsync();
        }

        private async void NextPeriod_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewMode == ViewMode.Week)
            {
                _currentWeekStart = _currentWeekStart.AddDays(7);
            }
            else
            {
                _selectedDate = _selectedDate.AddDays(1);
            }
            await LoadDataAsync();
        }

        /// <summary>
        /// Reloads after switching, because week and day modes load different date ranges. Clicking
        /// the mode that is already active does nothing.
        /// </summary>
        private async void WeekView_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewMode != ViewMode.Week)
            {
                SetViewMode(ViewMode.Week);
                await LoadDataAsync();
            }
        }

        private async void RoomsView_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewMode != ViewMode.Rooms)
            {
                SetViewMode(ViewMode.Rooms);
                await LoadDataAsync();
            }
        }

        private async void TherapistsView_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewMode != ViewMode.Therapists)
            {
                SetViewMode(ViewMode.Therapists);
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// The role may be null when nobody is signed in. The current therapist scope is passed
        /// along so the shared rule can lock the therapist.
        /// </summary>
        private SessionHistoryView.AddSessionAccessDecision ResolveCalendarAddAccess() =>
            SessionHistoryView.ResolveAddSessionAccess(_authService.GetCurrentUser()?.Role, _currentTherapistId);

        /// <summary>Applies the shared add-session access decision. A refused attempt shows a
        /// warning toast instead of doing nothing, since every grid cell is a live click target.</summary>
        private bool DenyAddAppointmentLoudly(SessionHistoryView.AddSessionAccessDecision access)
        {
            // Returns true only when adding is refused, after showing a toast. The toast text
            // depends on whether the refusal came from a missing therapist record.
            if (access.Allowed)
            {
                return false;
            }

            ClinicManager.App.Services.ToastService.Warning(
                access.TherapistIdMissing
                    ? "امکان ثبت نوبت وجود ندارد؛ اطلاعات درمانگر شما یافت نشد. لطفاً با مدیر کلینیک تماس بگیرید."
                    : "نقش شما اجازه ثبت نوبت جدید را ندارد."
            );
            return true;
        }

        /// <summary>
        /// Runs the same access check as a cell click. A therapist lock from that decision is
        /// passed on, so the dialog opens with that therapist fixed.
        /// </summary>
        private void AddAppointment_Click(object sender, RoutedEventArgs e)
        {
            var access = ResolveCalendarAddAccess();
            if (DenyAddAppointmentLoudly(access))
            {
                return;
            }

            var appointmentService = App.Current.GetService<IAppointmentService>();
            var clientService = App.Current.GetService<IClientService>();
            var roomService = App.Current.GetService<IRoomService>();
            var clinicService = App.Current.GetService<IClinicService>();

            var newAppointmentDialog = new NewAppointmentDialog(
                appointmentService,
                clientService,
                roomService,
                clinicService,
                lockedTherapistId: access.LockedTherapistId);
            newAppointmentDialog.Owner = Window.GetWindow(this);

            if (newAppointmentDialog.ShowDialog() == true && newAppointmentDialog.CreatedAppointment != null)
            {
                // The reload is started without awaiting it, so the success toast appears while
                // the grid refreshes.
                _ = LoadDataAsync();
                var created = newAppointmentDialog.CreatedAppointment;
                var persianCreatedDate = PersianCalendarHelper.FormatShortDate(created.AppointmentDate);
                ClinicManager.App.Services.ToastService.Success($"نوبت جدید برای {created.Client?.FullName ?? "مراجع"} در تاریخ {persianCreatedDate} ثبت شد.");
            }
        }

        private void ShowAppointmentDetails(Appointment appointment)
        {
            try
            {
                // The grid reloads only when the dialog returns true and reports an action, so
                // just closing the dialog leaves the grid as it is.
                var detailDialog = new AppointmentDetailDialog(appointment);
                detailDialog.Owner = Window.GetWindow(this);

                if (detailDialog.ShowDialog() == true)
                {
                    if (detailDialog.ActionTaken != null)
                    {
                        _ = LoadDataAsync();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Shows the raw exception message in a warning toast instead of letting the click
                // fail.
                ClinicManager.App.Services.ToastService.Warning("خطا در نمایش جزئیات نوبت: " + ex.Message);
            }
        }

        // Open the new-appointment modal for an empty calendar slot, pre-filled from the click.
        private void EmptyCell_Click(object sender, MouseButtonEventArgs e)
        {
            // Only Borders tagged with CellInfo react. The event is marked handled before the
            // access check, so a refused click still goes no further.
            if (sender is Border cell && cell.Tag is CellInfo info)
            {
                e.Handled = true;
                var access = ResolveCalendarAddAccess();
                if (DenyAddAppointmentLoudly(access))
                {
                    return;
                }
                OpenNewAppointmentForCell(info, access.LockedTherapistId);
            }
        }

        /// <summary>Opens the new-appointment dialog seeded from an empty cell: date, a free start
        /// time inside the clicked hour, and the cell's room or therapist.</summary>
        private void OpenNewAppointmentForCell(CellInfo info, int? lockedTherapistId = null)
        {
            var appointmentService = App.Current.GetService<IAppointmentService>();
            var clientService = App.Current.GetService<IClientService>();
            var roomService = App.Current.GetService<IRoomService>();
            var clinicService = App.Current.GetService<IClinicService>();

            // The dialog is seeded from the cell: its date, a computed start time, and whichever
            // room or therapist id the lane tagged. Week cells carry neither, so only the date and
            // time are prefilled.
            var dialog = new NewAppointmentDialog(
                appointmentService,
                clientService,
                roomService,
                clinicService,
                prefilledDate: info.Date,
                prefilledTime: ResolveCellStartTime(info),
                prefilledRoomId: info.RoomId,
                prefilledTherapistId: info.TherapistId,
                lockedTherapistId: lockedTherapistId);
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true && dialog.CreatedAppointment != null)
            {
                _ = LoadDataAsync();
            }
        }

        /// <summary>First free start inside the clicked hour, avoiding the lane's active
        /// appointments (same room, or same therapist). Falls back to the start of the clicked
        /// hour if the lookup fails. Never throws.</summary>
        internal TimeSpan ResolveCellStartTime(CellInfo info)
        {
            // Starts from the top of the clicked hour. Example: a cell for hour 10 starts the
            // search at 10:00.
            var cellStart = new TimeSpan(info.Hour, 0, 0);
            try
            {
                // Cancelled and no-show appointments are left out so their times count as free.
                var lane = _appointments.Where(a => a.AppointmentDate.Date == info.Date.Date
                    && a.Status != "cancelled" && a.Status != "no_show");
                // A room id takes precedence over a therapist id. Week cells have neither, so
                // every non-cancelled appointment on that date counts as occupied.
                if (info.RoomId.HasValue)
                {
                    lane = lane.Where(a => a.RoomId == info.RoomId.Value);
                }
                else if (info.TherapistId.HasValue)
                {
                    lane = lane.Where(a => a.TherapistId == info.TherapistId.Value);
                }
                var occupied = lane.Select(a => (a.StartTime, a.EndTime)).ToList();
                // FreeSlotFinder.FirstFreeStart gets the hour start and the occupied start/end
                // pairs, and returns the start time used to prefill the dialog.
                return FreeSlotFinder.FirstFreeStart(cellStart, occupied, 60, 15, 15);
            }
            catch (System.Exception)
            {
                // Any failure in the lookup falls back to the top of the clicked hour, so opening
                // the dialog still works.
                return cellStart; // safe fallback: the original clicked cell time
            }
        }

        // ==================== CALENDAR HELPERS ====================

        private static string ToPersianDigits(string input)
        {
            // Replaces each digit by position, with '0'..'9' mapping to index 0..9. Example:
            // "10:45" keeps the colon and converts only the four digits.
            char[] persianDigits = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            var chars = input.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsDigit(chars[i]))
                {
                    chars[i] = persianDigits[chars[i] - '0'];
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Integer overload, so callers can pass day numbers and years directly.
        /// </summary>
        private static string ToPersianDigits(int number) => ToPersianDigits(number.ToString());

        /// <summary>
        /// Used for the day-mode header. Any value outside the seven weekdays gives an empty name.
        /// </summary>
        private static string GetPersianDayName(DayOfWeek day) => day switch
        {
            DayOfWeek.Saturday => "شنبه",
            DayOfWeek.Sunday => "یکشنبه",
            DayOfWeek.Monday => "دوشنبه",
            DayOfWeek.Tuesday => "سه‌شنبه",
            DayOfWeek.Wednesday => "چهارشنبه",
            DayOfWeek.Thursday => "پنجشنبه",
            DayOfWeek.Friday => "جمعه",
            _ => ""
        };

        private static string GetInitialLetter(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "؟";
            }

            var trimmed = name.Trim();
            if (trimmed.Length == 0)
            {
                return "؟";
            }

            char first = trimmed.FirstOrDefault();
            return first == '\0' ? "؟" : first.ToString();
        }
    }
}
