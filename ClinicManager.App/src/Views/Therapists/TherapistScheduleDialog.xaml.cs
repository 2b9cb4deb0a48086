/*
 * Shows one therapist's week as a grid of hourly cells, Saturday to Friday, for the hours from
 * StartHour up to EndHour, and can print the same week as a paged document. LoadScheduleAsync
 * fetches the therapist's weekly availability and the week's appointments into the two list
 * fields, then rebuilds the week label, the grid and the summary from them. Every week change, and
 * a saved availability edit, moves _currentWeekStart or keeps it and then calls LoadScheduleAsync
 * again. CreateTimeSlotCell and GetPrintCellInfo apply the same order to each cell: a
 * non-cancelled appointment first, then a break, then working hours, else unavailable. The print
 * path reads the same fields, so it reflects whatever the last load produced.
 */
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;


namespace ClinicManager.App.Views.Therapists;

public partial class TherapistScheduleDialog : Window
{
    private readonly ITherapistService _therapistService;
    private readonly IAppointmentService _appointmentService;
    private readonly Therapist _therapist;
    /// <summary>
    /// Always a Saturday at midnight, because both the constructor and GoToToday_Click set it
    /// through GetStartOfWeek and navigation only moves it by whole weeks of 7 days.
    /// </summary>
    private DateTime _currentWeekStart;
    
    // Grid configuration
    private const int StartHour = 8; // 8 AM
    /// <summary>
    /// The hour loops use EndHour as an exclusive bound, so the grid and the print table both get
    /// 12 hourly rows, 08:00 through 19:00.
    /// </summary>
    private const int EndHour = 20; // 8 PM
    
    // Persian day names
    private static readonly string[] PersianDayNames = { "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنج‌شنبه", "جمعه", "شنبه" };

    // Colors
    private static Brush WorkingHourBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("SuccessLightBrush", 0xE7F8EFu);

    /// <summary>
    /// Each brush property calls ThemeBrush.Get on every read, passing a theme resource key and a
    /// fallback color value, so a new lookup is made for each cell built.
    /// </summary>
    private static Brush BookedSlotBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("StatusScheduledBrush", 0x0069A8u);

    private static Brush BookedSlotTextBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("StatusOnFillBrush", 0xFFFFFFu);

    private static Brush PastBookedBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("WarningLightBrush", 0xFEF3D7u);

    private static Brush PastBookedBorderBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("WarningTextBrush", 0xAB6400u);

    private static Brush BreakTimeBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("InfoLightBrush", 0xDFF2FEu);

    private static Brush BreakTimeTextBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("InfoTextBrush", 0x0069A8u);

    private static Brush UnavailableBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("MutedBrush", 0xF1F4F7u);

    private static Brush CellBorderBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("BorderBrush", 0xE5E5E5u);

    private static Brush HeaderBrush =>
        ClinicManager.App.Helpers.ThemeBrush.Get("PrimaryBrush", 0x0069A8u);

    /// <summary>
    /// Both lists are replaced as a whole by each load and never edited in place; the grid, the
    /// summary and the print document all read them.
    /// </summary>
    private List<TherapistAvailability> _availabilities = new();
    private List<Appointment> _appointments = new();

    public TherapistScheduleDialog(
        ITherapistService therapistService,
        Therapist therapist,
        IAppointmentService? appointmentService = null)
    {
        InitializeComponent();

        _therapistService = therapistService;
        _therapist = therapist;
        // The appointment service is optional and may be null here; LoadScheduleAsync tests for
        // null and treats the week as having no appointments in that case.
        _appointmentService = appointmentService!;

        TherapistName.Text = _therapist.FullName;
        // The first load shows the week that contains the clinic's current date, not the system
        // date.
        _currentWeekStart = GetStartOfWeek(ClinicManager.Core.Time.ClinicClock.Today);

        // Not awaited, so the constructor returns and the window can appear while the overlay
        // covers the grid; errors are handled inside LoadScheduleAsync.
        _ = LoadScheduleAsync();
    }

    /// <summary>
    /// Shifts DayOfWeek so that Saturday becomes 0 and Friday 6, then steps back that many days.
    /// For a Wednesday (3): (3 + 1) % 7 = 4, and four days back is Saturday. For a Saturday (6): (6
    /// + 1) % 7 = 0, so the date itself is kept. The trailing .Date drops any time of day.
    /// </summary>
    private DateTime GetStartOfWeek(DateTime date)
    {
        // Persian week starts on Saturday
        var dayOfWeek = ((int)date.DayOfWeek + 1) % 7; // Convert to Saturday=0
        return date.AddDays(-dayOfWeek).Date;
    }

    /// <summary>
    /// Each fetch has its own try/catch and falls back to an empty list, so a failure in one fetch
    /// still leaves a full grid built from the other. The outer catch only handles errors thrown
    /// while rendering: it shows a toast and tries the rendering once more, ignoring a second
    /// failure. The overlay is hidden in finally whether or not rendering succeeded.
    /// </summary>
    private async Task LoadScheduleAsync()
    {
        LoadingOverlay.Visibility = Visibility.Visible;

        try
        {
            // Load availabilities
            try
            {
                // Availability is weekly and does not depend on _currentWeekStart, yet it is
                // fetched again on every load.
                var availabilities = await _therapistService.GetWeeklyScheduleAsync(_therapist.Id);
                // A null result is turned into an empty list, so later LINQ calls on
                // _availabilities never see null.
                _availabilities = availabilities ?? new List<TherapistAvailability>();
            }
            catch (Exception)
            {
                _availabilities = new List<TherapistAvailability>();
            }

            // Load appointments for the week (only if service available)
            try
            {
                if (_appointmentService != null)
                {
                    // The range passed runs from Saturday midnight to the next Saturday midnight,
                    // seven days after the start.
                    var weekEnd = _currentWeekStart.AddDays(7);
                    var appointments = await _appointmentService.GetByDateRangeAsync(_currentWeekStart, weekEnd);
                    // The service returns every appointment in the range, so this keeps only this
                    // therapist's. Cancelled ones stay in the list, and each consumer filters them
                    // out itself.
                    _appointments = appointments.Where(a => a.TherapistId == _therapist.Id).ToList();
                }
                else
                {
                    _appointments = new List<Appointment>();
                }
            }
            catch (Exception)
            {
                _appointments = new List<Appointment>();
            }

            // Called only after both lists have been replaced, because all three methods read the
            // fields.
            UpdateWeekRangeText();
            BuildScheduleGrid();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            // The Persian prefix is joined with the exception message and shown as a warning
            // toast, not a blocking dialog.
            ToastService.Warning("خطا در بارگیری برنامه: " + ex.Message);
            // Still show the grid with empty data
            try
            {
                UpdateWeekRangeText();
                BuildScheduleGrid();
                UpdateSummary();
            }
            catch { /* Ignore grid build errors */ }
        }
        finally
        {
            // Runs even when the retry in the catch block also fails, so the overlay never stays
            // stuck over the grid.
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Formats the Saturday and the following Friday as Persian-calendar yyyy/MM/dd and joins them
    /// with the Persian word between them. The end is start + 6, because the week is inclusive of
    /// Friday.
    /// </summary>
    private void UpdateWeekRangeText()
    {
        var weekEnd = _currentWeekStart.AddDays(6);
        var persianCalendar = new PersianCalendar();
        
        var startDateStr = $"{persianCalendar.GetYear(_currentWeekStart)}/{persianCalendar.GetMonth(_currentWeekStart):D2}/{persianCalendar.GetDayOfMonth(_currentWeekStart):D2}";
        var endDateStr = $"{persianCalendar.GetYear(weekEnd)}/{persianCalendar.GetMonth(weekEnd):D2}/{persianCalendar.GetDayOfMonth(weekEnd):D2}";
        
        WeekRangeText.Text = $"{startDateStr} تا {endDateStr}";
    }

    /// <summary>
    /// Rebuilds the whole grid from scratch. Column 0 holds the hour labels and columns 1 to 7 hold
    /// Saturday to Friday, in offset order from _currentWeekStart. Row 0 holds the headers, and row
    /// hour − StartHour + 1 holds each hour.
    /// </summary>
    private void BuildScheduleGrid()
    {
        // Clear existing
        ScheduleGrid.Children.Clear();
        // Rows and columns are cleared along with the children, because each rebuild adds new
        // definitions and would otherwise keep adding to the old ones.
        ScheduleGrid.RowDefinitions.Clear();
        ScheduleGrid.ColumnDefinitions.Clear();

        // Define columns: Time column + 7 day columns
        ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) }); // Time column
        // The seven star-sized columns share the width left after the fixed 60-unit time column,
        // and none of them shrinks below 100.
        for (int i = 0; i < 7; i++)
        {
            ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition 
            { 
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = 100
            });
        }

        // Define rows: Header + 12 hour slots (8 AM to 7 PM)
        ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) }); // Header
        
        // Header row - corner cell
        var cornerCell = CreateHeaderCell("");
        Grid.SetRow(cornerCell, 0);
        Grid.SetColumn(cornerCell, 0);
        ScheduleGrid.Children.Add(cornerCell);

        // Day headers
        for (int day = 0; day < 7; day++)
        {
            var date = _currentWeekStart.AddDays(day);
            var persianCalendar = new PersianCalendar();
            var dayName = GetPersianDayName(date.DayOfWeek);
            var dateStr = $"{persianCalendar.GetDayOfMonth(date):D2}";
            
            // _currentWeekStart is at midnight, so date is at midnight as well. That lets a direct
            // equality check against ClinicClock.Today pick out the highlighted column.
            var headerCell = CreateDayHeaderCell(dayName, dateStr, date == ClinicManager.Core.Time.ClinicClock.Today);
            Grid.SetRow(headerCell, 0);
            Grid.SetColumn(headerCell, day + 1);
            ScheduleGrid.Children.Add(headerCell);
        }

        // Time slots (8 AM to 7 PM)
        for (int hour = StartHour; hour < EndHour; hour++)
        {
            // The offset of 1 skips the header row: 08:00 goes in row 1 and 19:00 in row 12.
            var row = hour - StartHour + 1;
            ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });

            // Time label
            var timeCell = CreateTimeCell($"{hour:D2}:00");
            Grid.SetRow(timeCell, row);
            Grid.SetColumn(timeCell, 0);
            ScheduleGrid.Children.Add(timeCell);

            // Day cells
            for (int day = 0; day < 7; day++)
            {
                var date = _currentWeekStart.AddDays(day);
                var slotCell = CreateTimeSlotCell(date, hour);
                Grid.SetRow(slotCell, row);
                Grid.SetColumn(slotCell, day + 1);
                ScheduleGrid.Children.Add(slotCell);
            }
        }
    }

    private Border CreateHeaderCell(string text)
    {
        var border = new Border
        {
            Background = ClinicManager.App.Helpers.ThemeBrush.Get("Gray50Brush", 0xFAFAFAu),
            BorderBrush = CellBorderBrush,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };

        border.Child = new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = ClinicManager.App.Helpers.ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0Au)
        };

        return border;
    }

    /// <summary>
    /// Today's header uses the primary brush with on-primary text for both lines. Other days use a
    /// light grey fill, primary text for the day name and secondary text for the day-of-month.
    /// </summary>
    private Border CreateDayHeaderCell(string dayName, string dateStr, bool isToday)
    {
        var bgColor = isToday ? HeaderBrush : ClinicManager.App.Helpers.ThemeBrush.Get("Gray50Brush", 0xFAFAFAu);
        var textColor = isToday ? ClinicManager.App.Helpers.ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFFu) : ClinicManager.App.Helpers.ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0Au);
        var dateColor = isToday ? ClinicManager.App.Helpers.ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFFu) : ClinicManager.App.Helpers.ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu);

        var border = new Border
        {
            Background = bgColor,
            BorderBrush = CellBorderBrush,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };

        var stackPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        stackPanel.Children.Add(new TextBlock
        {
            Text = dayName,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = textColor
        });

        stackPanel.Children.Add(new TextBlock
        {
            Text = dateStr,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 11,
            Foreground = dateColor
        });

        border.Child = stackPanel;
        return border;
    }

    private Border CreateTimeCell(string time)
    {
        var border = new Border
        {
            Background = ClinicManager.App.Helpers.ThemeBrush.Get("Gray50Brush", 0xFAFAFAu),
            BorderBrush = CellBorderBrush,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };

        border.Child = new TextBlock
        {
            Text = time,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Foreground = ClinicManager.App.Helpers.ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu)
        };

        return border;
    }

    /// <summary>
    /// Chooses a cell's look in priority order. A non-cancelled appointment starting in this hour
    /// wins, with its own colors depending on whether the slot is past. Otherwise, if the day's
    /// first active availability entry is available and the hour falls within it, the cell shows
    /// break or working hours. Every other case keeps UnavailableBrush. An appointment outside
    /// working hours therefore still shows as booked.
    /// </summary>
    private Border CreateTimeSlotCell(DateTime date, int hour)
    {
        // The availability entry is matched by DayOfWeek alone, so the same weekly entry applies
        // to every week shown.
        var dayOfWeek = date.DayOfWeek;
        
        // Check availability for this day and hour
        var availability = _availabilities.FirstOrDefault(a => 
            a.DayOfWeek == dayOfWeek && a.IsActive);

        Brush cellBrush = UnavailableBrush;
        string? slotText = null;
        Brush? textBrush = null;

        // Check appointments first (cancelled ones don't occupy the slot)
        var hourAppointments = _appointments
            .Where(a => a.AppointmentDate.Date == date.Date && a.StartTime.Hours == hour && a.Status != "cancelled")
            .OrderBy(a => a.StartTime)
            .ToList();
        // An appointment matches by the hour of its StartTime only, so a 09:45 start falls in the
        // 09:00 row. The list is ordered, so this is the earliest in that hour.
        var appointment = hourAppointments.FirstOrDefault();

        // A slot that has already happened shows as past-booked, so clicking it
        // is unmistakably history rather than a live booking.
        var isPastSlot = date.Date < ClinicClock.Today
            || (date.Date == ClinicClock.Today && new TimeSpan(hour, 0, 0) < ClinicClock.Now.TimeOfDay);

        // isPastSlot compares the slot's start time with the current time, so the slot in progress
        // already counts as past. For example, at 10:30 today the 10:00 slot is past and the 11:00
        // slot is not.
        if (appointment != null)
        {
            var label = SlotLabelFor(hourAppointments);
            if (isPastSlot)
            {
                cellBrush = PastBookedBrush;
                slotText = label;
                textBrush = PastBookedBorderBrush;
            }
            else
            {
                cellBrush = BookedSlotBrush;
                slotText = label;
                textBrush = BookedSlotTextBrush;
            }
        }
        else if (availability != null && availability.IsAvailable)
        {
            // Check if hour is within working hours
            var slotTime = new TimeSpan(hour, 0, 0);
            
            // The working range includes its start and excludes its end: with 09:00 to 17:00, rows
            // 09:00 through 16:00 are working hours. The break range follows the same rule inside
            // it.
            if (slotTime >= availability.StartTime && slotTime < availability.EndTime)
            {
                // Check break time
                if (availability.BreakStartTime.HasValue && availability.BreakEndTime.HasValue &&
                    slotTime >= availability.BreakStartTime.Value && slotTime < availability.BreakEndTime.Value)
                {
                    cellBrush = BreakTimeBrush;
                    slotText = "استراحت";
                    textBrush = BreakTimeTextBrush;
                }
                else
                {
                    cellBrush = WorkingHourBrush;
                }
            }
        }

        // Every slot gets a hand cursor, but only slots with an appointment get a click handler.
        var border = new Border
        {
            Background = cellBrush,
            BorderBrush = CellBorderBrush,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Cursor = Cursors.Hand
        };

        if (!string.IsNullOrEmpty(slotText))
        {
            border.Child = new TextBlock
            {
                Text = slotText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                Foreground = textBrush,
                FontWeight = FontWeights.Medium
            };
        }

        // Click opens the first appointment in this slot.
        if (appointment != null)
        {
            var apt = appointment;
            // The handler is attached on the preview (tunneling) event and marks it handled, so
            // the detail dialog opens before child elements or the grid see the press. An
            // exception from the dialog is caught and discarded, so the schedule window stays
            // open.
            border.PreviewMouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                try
                {
                    var detail = new Appointments.AppointmentDetailDialog(apt)
                    {
                        Owner = this
                    };
                    detail.ShowDialog();
                }
                catch (Exception)
                {
                }
            };
        }

        return border;
    }

    /// <summary>
    /// Builds the text for a booked cell: the first appointment's start time in Persian digits,
    /// then its client's name, or a fixed placeholder if the name is blank or the client is
    /// missing. For any more appointments in that hour a "+N" counter in Persian digits is added.
    /// With three appointments, N is 2. An empty list returns the placeholder alone.
    /// </summary>
    private static string SlotLabelFor(List<Appointment> hourAppointments)
    {
        if (hourAppointments.Count == 0)
            return "رزرو شده";

        var first = hourAppointments[0];
        var name = string.IsNullOrWhiteSpace(first.Client?.FullName) ? "رزرو شده" : first.Client!.FullName;
        var label = $"{ClinicManager.App.Helpers.PersianCalendarHelper.ToPersianDigits($"{first.StartTime:hh\\:mm}")} {name}";
        return hourAppointments.Count > 1
            ? $"{label} +{ClinicManager.App.Helpers.PersianCalendarHelper.ToPersianDigits(hourAppointments.Count - 1)}"
            : label;
    }

    /// <summary>
    /// Maps DayOfWeek to the Persian day name for the header cells; any value outside the seven
    /// named days gives an empty string.
    /// </summary>
    private string GetPersianDayName(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Saturday => "شنبه",
            DayOfWeek.Sunday => "یکشنبه",
            DayOfWeek.Monday => "دوشنبه",
            DayOfWeek.Tuesday => "سه‌شنبه",
            DayOfWeek.Wednesday => "چهارشنبه",
            DayOfWeek.Thursday => "پنج‌شنبه",
            DayOfWeek.Friday => "جمعه",
            _ => ""
        };
    }

    /// <summary>
    /// The session count includes every non-cancelled appointment in the loaded week. The hour
    /// figure comes from the weekly availability and does not depend on which week is shown.
    /// </summary>
    private void UpdateSummary()
    {
        int totalSessions = _appointments.Count(a => a.Status != "cancelled");
        int totalHours = CalculateTotalWorkingHours();
        SummaryText.Text = $"این هفته: {totalSessions} جلسه | {totalHours} ساعت کاری";
    }

    /// <summary>
    /// Adds up the minutes of every active, available entry, each minus its break when both break
    /// bounds are set. Several entries for the same day are all counted. For example, 09:00 to
    /// 17:00 with a 13:00 to 14:00 break gives 480 − 60 = 420 minutes.
    /// </summary>
    private int CalculateTotalWorkingHours()
    {
        int totalMinutes = 0;

        foreach (var availability in _availabilities.Where(a => a.IsAvailable && a.IsActive))
        {
            var workingMinutes = (availability.EndTime - availability.StartTime).TotalMinutes;
            totalMinutes += (int)workingMinutes;

            // Subtract break time
            if (availability.BreakStartTime.HasValue && availability.BreakEndTime.HasValue)
            {
                var breakMinutes = (availability.BreakEndTime.Value - availability.BreakStartTime.Value).TotalMinutes;
                totalMinutes -= (int)breakMinutes;
            }
        }

        // Integer division drops partial hours: 420 minutes gives 7, and 450 minutes also gives 7.
        return totalMinutes / 60;
    }

    #region Navigation

    /// <summary>
    /// Each week button only moves _currentWeekStart and reloads; the loaded lists are replaced
    /// when that load finishes.
    /// </summary>
    private void PreviousWeek_Click(object sender, RoutedEventArgs e)
    {
        _currentWeekStart = _currentWeekStart.AddDays(-7);
        _ = LoadScheduleAsync();
    }

    private void NextWeek_Click(object sender, RoutedEventArgs e)
    {
        _currentWeekStart = _currentWeekStart.AddDays(7);
        _ = LoadScheduleAsync();
    }

    private void GoToToday_Click(object sender, RoutedEventArgs e)
    {
        _currentWeekStart = GetStartOfWeek(ClinicManager.Core.Time.ClinicClock.Today);
        _ = LoadScheduleAsync();
    }

    #endregion

    #region Actions

    private void EditAvailability_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TherapistAvailabilityDialog(_therapistService, _therapist)
        {
            Owner = this
        };

        // The schedule reloads only when the availability dialog returns true, so a cancelled edit
        // leaves the loaded data as it was.
        if (dialog.ShowDialog() == true)
        {
            _ = LoadScheduleAsync();
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var printDialog = new PrintDialog();
            // Landscape is requested on the ticket before the dialog is shown, so the user sees it
            // preselected; the null check guards against a dialog that has no ticket.
            if (printDialog.PrintTicket != null) { printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape; }

            if (printDialog.ShowDialog() == true)
            {
                // The document is sized from the printable area of the printer the user chose, so
                // it can only be built after the dialog returns true.
                var document = CreatePrintDocument(
                    printDialog.PrintableAreaWidth,
                    printDialog.PrintableAreaHeight);
                var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
                printDialog.PrintDocument(paginator, $"برنامه هفتگی {_therapist.FullName}");
            }
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("خطا در چاپ: " + ex.Message, "خطا", null);
        }
    }

    /// <summary>
    /// Builds the printed page from the same fields the screen uses. In order it adds a title, the
    /// week range, a therapist info line, the hour table, a legend, a list of the week's
    /// appointments, a summary line and the print time. The document is right-to-left, and its
    /// single text column is as wide as the content area.
    /// </summary>
    private FlowDocument CreatePrintDocument(double printableWidth, double printableHeight)
    {
        // A non-finite printable size, or one under 500 on either side, is replaced with 1056 by
        // 768, a landscape page at 96 units per inch.
        var pageWidth = double.IsFinite(printableWidth) && printableWidth >= 500
            ? printableWidth
            : 1056;
        var pageHeight = double.IsFinite(printableHeight) && printableHeight >= 500
            ? printableHeight
            : 768;
        var pagePadding = new Thickness(24);
        var contentWidth = pageWidth - pagePadding.Left - pagePadding.Right;
        // The time column is 7.5% of the content width, kept between 42 and 58. With the 1056
        // fallback, the content is 1056 − 48 = 1008, 1008 × 0.075 = 75.6 is clamped to 58, and
        // each day column is (1008 − 58) / 7 ≈ 135.7.
        var timeColumnWidth = Math.Clamp(contentWidth * 0.075, 42, 58);
        var dayColumnWidth = (contentWidth - timeColumnWidth) / 7;

        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = pagePadding,
            ColumnWidth = contentWidth,
            FontFamily = new FontFamily("Yekan Bakh"),
            FlowDirection = FlowDirection.RightToLeft
        };

        // Title
        var titleParagraph = new Paragraph(new Run($"برنامه هفتگی {_therapist.FullName}"))
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        document.Blocks.Add(titleParagraph);

        // Week range
        var persianCalendar = new PersianCalendar();
        var weekEnd = _currentWeekStart.AddDays(6);
        var weekRange = $"{persianCalendar.GetYear(_currentWeekStart)}/{persianCalendar.GetMonth(_currentWeekStart):D2}/{persianCalendar.GetDayOfMonth(_currentWeekStart):D2} تا {persianCalendar.GetYear(weekEnd)}/{persianCalendar.GetMonth(weekEnd):D2}/{persianCalendar.GetDayOfMonth(weekEnd):D2}";
        var weekParagraph = new Paragraph(new Run(weekRange))
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        document.Blocks.Add(weekParagraph);

        // Specialty and license number are added only when they are not blank, and the parts are
        // joined with spaced vertical bars on one line.
        var therapistMeta = new List<string> { $"نام درمانگر: {_therapist.FullName}" };
        if (!string.IsNullOrWhiteSpace(_therapist.Specialty))
        {
            therapistMeta.Add($"تخصص: {_therapist.Specialty}");
        }
        if (!string.IsNullOrWhiteSpace(_therapist.LicenseNumber))
        {
            therapistMeta.Add($"شماره نظام: {_therapist.LicenseNumber}");
        }
        document.Blocks.Add(new Paragraph(new Run(string.Join("   |   ", therapistMeta)))
        {
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(241, 248, 249)),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Create table
        var table = new Table
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CellSpacing = 0
        };

        // Define columns
        table.Columns.Add(new TableColumn { Width = new GridLength(timeColumnWidth) }); // Time column
        for (int i = 0; i < 7; i++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(dayColumnWidth) });
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);

        // Header row
        var headerRow = new TableRow();
        
        // Time header
        var timeHeader = new TableCell(new Paragraph(new Run("ساعت"))
        {
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        })
        {
            Background = new SolidColorBrush(Color.FromRgb(0, 131, 143)),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(2)
        };
        // The paragraph is the cell's only block, so FirstBlock is that paragraph; white text is
        // set after construction, on the block itself.
        timeHeader.Blocks.FirstBlock.Foreground = Brushes.White;
        headerRow.Cells.Add(timeHeader);

        // Day headers
        for (int day = 0; day < 7; day++)
        {
            var date = _currentWeekStart.AddDays(day);
            var dayName = GetPersianDayName(date.DayOfWeek);
            // Print headers show day and month, unlike the screen headers, which show the day of
            // the month only.
            var dateStr = $"{persianCalendar.GetDayOfMonth(date):D2}/{persianCalendar.GetMonth(date):D2}";
            var isToday = date.Date == ClinicManager.Core.Time.ClinicClock.Today;
            
            var dayHeader = new TableCell(new Paragraph()
            {
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Foreground = isToday ? Brushes.White : Brushes.Black
            })
            {
                Background = isToday 
                    ? new SolidColorBrush(Color.FromRgb(0, 131, 143))
                    : new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(2)
            };
            ((Paragraph)dayHeader.Blocks.FirstBlock).Inlines.Add(new Run($"{dayName} {dateStr}"));
            headerRow.Cells.Add(dayHeader);
        }
        rowGroup.Rows.Add(headerRow);

        // Time slot rows (8 AM to 7 PM)
        for (int hour = StartHour; hour < EndHour; hour++)
        {
            var row = new TableRow();
            
            // Time cell
            var timeCell = new TableCell(new Paragraph(new Run($"{hour:D2}:00"))
            {
                FontSize = 9,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(84, 110, 122))
            })
            {
                Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(2)
            };
            row.Cells.Add(timeCell);

            // Day cells
            for (int day = 0; day < 7; day++)
            {
                var date = _currentWeekStart.AddDays(day);
                // Print cells use GetPrintCellInfo rather than CreateTimeSlotCell, so they have no
                // past-slot styling and list every appointment in the hour.
                var slotInfo = GetPrintCellInfo(date, hour);
                
                var paragraph = new Paragraph
                {
                    FontSize = 8,
                    TextAlignment = TextAlignment.Center,
                    Foreground = slotInfo.Foreground
                };
                if (!string.IsNullOrEmpty(slotInfo.Text))
                {
                    paragraph.Inlines.Add(new Run(slotInfo.Text));
                }

                var cell = new TableCell(paragraph)
                {
                    Background = slotInfo.Background,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(2)
                };
                row.Cells.Add(cell);
            }
            
            rowGroup.Rows.Add(row);
        }

        document.Blocks.Add(table);

        // Legend
        var legendParagraph = new Paragraph(new Run("راهنما: سبز = نوبت رزروشده   |   سبز روشن = ساعت کاری   |   نارنجی = استراحت"))
        {
            FontSize = 8.5,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(69, 90, 100)),
            Margin = new Thickness(0, 6, 0, 8)
        };
        document.Blocks.Add(legendParagraph);

        // The appointment list is placed after the hour table and before the summary, so long
        // weeks push the summary onto later pages.
        AddAppointmentDetails(document, contentWidth, persianCalendar);

        // Summary
        var summaryParagraph = new Paragraph(new Run($"جمع جلسات هفته: {_appointments.Count(a => a.Status != "cancelled")} | ساعات کاری: {CalculateTotalWorkingHours()} ساعت"))
        {
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        };
        document.Blocks.Add(summaryParagraph);

        // Print date
        var printDateParagraph = new Paragraph(new Run($"تاریخ چاپ: {JalaliDate.ShortWithTime(ClinicManager.Core.Time.ClinicClock.Now)}"))
        {
            FontSize = 9,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brushes.Gray
        };
        document.Blocks.Add(printDateParagraph);

        return document;
    }

    /// <summary>
    /// Adds a heading, then a table of the week's non-cancelled appointments in date and start-time
    /// order. When there are none, it adds a grey note instead and returns without adding a table.
    /// </summary>
    private void AddAppointmentDetails(
        FlowDocument document,
        double contentWidth,
        PersianCalendar persianCalendar)
    {
        var activeAppointments = _appointments
            .Where(a => a.Status != "cancelled")
            .OrderBy(a => a.AppointmentDate)
            .ThenBy(a => a.StartTime)
            .ToList();

        document.Blocks.Add(new Paragraph(new Run("جزئیات نوبت‌های هفته"))
        {
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 4, 0, 4)
        });

        if (activeAppointments.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("در این هفته نوبتی ثبت نشده است."))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                TextAlignment = TextAlignment.Right
            });
            return;
        }

        var table = new Table
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(1),
            CellSpacing = 0
        };
        // The four width fractions add up to 1.0, so the columns fill the content width exactly:
        // date, time, client, status.
        foreach (var width in new[] { 0.19, 0.18, 0.38, 0.25 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(contentWidth * width) });
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);
        var header = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0, 131, 143)) };
        foreach (var title in new[] { "تاریخ", "ساعت", "مراجع", "وضعیت" })
        {
            header.Cells.Add(PrintTextCell(title, Brushes.White, true));
        }
        rowGroup.Rows.Add(header);

        foreach (var appointment in activeAppointments)
        {
            var date = appointment.AppointmentDate;
            var persianDate = $"{persianCalendar.GetYear(date)}/{persianCalendar.GetMonth(date):D2}/{persianCalendar.GetDayOfMonth(date):D2}";
            var row = new TableRow();
            row.Cells.Add(PrintTextCell(persianDate));
            // Shows each appointment's full time span. The grid shows only the start.
            row.Cells.Add(PrintTextCell($"{appointment.StartTime:hh\\:mm} تا {appointment.EndTime:hh\\:mm}"));
            // A missing client prints a fixed placeholder, so the row still has four cells that
            // line up with the header.
            row.Cells.Add(PrintTextCell(appointment.Client?.FullName ?? "مراجع ثبت‌نشده"));
            row.Cells.Add(PrintTextCell(appointment.StatusDisplay));
            rowGroup.Rows.Add(row);
        }

        document.Blocks.Add(table);
    }

    /// <summary>
    /// Every table cell in the appointment list comes from here. Body cells default to a dark slate
    /// text color and normal weight; the header passes white and bold.
    /// </summary>
    private static TableCell PrintTextCell(string text, Brush? foreground = null, bool bold = false)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = 8.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(38, 50, 56)),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0)
        };

        return new TableCell(paragraph)
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 220)),
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(3)
        };
    }

    /// <summary>
    /// The style and text for one printed hour cell. Its defaults of white, black and empty text
    /// are always overwritten by GetPrintCellInfo's own starting values.
    /// </summary>
    private class PrintCellInfo
    {
        public Brush Background { get; set; } = Brushes.White;
        public Brush Foreground { get; set; } = Brushes.Black;
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Mirrors the screen cell's priority order on fixed colors. Unlike the screen, which shows the
    /// first appointment plus a count, a booked cell lists every appointment in the hour, one per
    /// line, as the client name (or a placeholder) followed by the start time. Cells with no
    /// booking and no working hours keep the light grey start values.
    /// </summary>
    private PrintCellInfo GetPrintCellInfo(DateTime date, int hour)
    {
        var dayOfWeek = date.DayOfWeek;
        var availability = _availabilities.FirstOrDefault(a => a.DayOfWeek == dayOfWeek && a.IsActive);

        var info = new PrintCellInfo
        {
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            Foreground = Brushes.Gray,
            Text = ""
        };

        // Check appointments (cancelled ones don't occupy the slot)
        var hourAppointments = _appointments
            .Where(a => a.AppointmentDate.Date == date.Date && a.StartTime.Hours == hour && a.Status != "cancelled")
            .OrderBy(a => a.StartTime)
            .ToList();

        // The hour match is the same as on screen: StartTime.Hours equals the row's hour, and
        // cancelled appointments are ignored.
        if (hourAppointments.Count > 0)
        {
            info.Background = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            info.Foreground = Brushes.White;
            info.Text = string.Join("\n", hourAppointments.Select(a => $"{a.Client?.FullName ?? "رزرو شده"} {a.StartTime:hh\\:mm}"));
        }
        else if (availability != null && availability.IsAvailable)
        {
            var slotTime = new TimeSpan(hour, 0, 0);
            
            if (slotTime >= availability.StartTime && slotTime < availability.EndTime)
            {
                if (availability.BreakStartTime.HasValue && 
                    availability.BreakEndTime.HasValue &&
                    slotTime >= availability.BreakStartTime.Value && 
                    slotTime < availability.BreakEndTime.Value)
                {
                    info.Background = new SolidColorBrush(Color.FromRgb(255, 243, 224));
                    info.Foreground = new SolidColorBrush(Color.FromRgb(245, 124, 0));
                    info.Text = "استراحت";
                }
                else
                {
                    info.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                    info.Foreground = new SolidColorBrush(Color.FromRgb(56, 142, 60));
                    info.Text = "";
                }
            }
        }

        return info;
    }

    /// <summary>
    /// Gives the Saturday-first position of a day, 0 to 6, the same numbering that GetStartOfWeek
    /// gets from its modulo step. Any other value maps to 0.
    /// </summary>
    private static int GetDayIndex(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Saturday => 0,
            DayOfWeek.Sunday => 1,
            DayOfWeek.Monday => 2,
            DayOfWeek.Tuesday => 3,
            DayOfWeek.Wednesday => 4,
            DayOfWeek.Thursday => 5,
            DayOfWeek.Friday => 6,
            _ => 0
        };
    }

    /// <summary>
    /// Closes without setting DialogResult, so a caller using ShowDialog gets no true result from
    /// this window.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #endregion
}
