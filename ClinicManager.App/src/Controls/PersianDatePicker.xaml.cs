/*
 * Implements a drop-down Persian-calendar date picker as a WPF user control that browses and
 * selects days in three levels: a 42-cell day grid, a 12-month grid and a 12-year page. A bindable
 * SelectedDate holds the chosen date, while the private _displayDate holds the month or year being
 * browsed, and _currentViewMode picks which grid RefreshCalendar draws. Clicking the toggle border
 * opens the popup in the day view. The month and year header buttons move up a level, and choosing
 * a year or month moves back down. Every grid is cleared and rebuilt from scratch on each refresh.
 * A day pick or the today button writes SelectedDate, closes the popup and raises DateSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Controls;

/// <summary>
/// Persian date picker with day, month and year navigation
/// </summary>
public partial class PersianDatePicker : UserControl
{
    /// <summary>
    /// Registered to bind two-way by default, so a binding on SelectedDate receives the date the
    /// user clicks without setting Mode explicitly; changes go through OnSelectedDateChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate),
            typeof(DateTime?),
            typeof(PersianDatePicker),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedDateChanged));

    /// <summary>
    /// Optional lower bound; days before it are drawn disabled. Changing it only redraws the
    /// calendar and leaves an existing SelectedDate untouched.
    /// </summary>
    public static readonly DependencyProperty MinDateProperty =
        DependencyProperty.Register(
            nameof(MinDate),
            typeof(DateTime?),
            typeof(PersianDatePicker),
            new PropertyMetadata(null, OnDateRangeChanged));

    /// <summary>
    /// Optional upper bound; days after it are drawn disabled, with the same redraw-only handling
    /// as MinDate.
    /// </summary>
    public static readonly DependencyProperty MaxDateProperty =
        DependencyProperty.Register(
            nameof(MaxDate),
            typeof(DateTime?),
            typeof(PersianDatePicker),
            new PropertyMetadata(null, OnDateRangeChanged));

    /// <summary>
    /// Date whose Persian month and year are being browsed; kept separate from SelectedDate so
    /// navigation does not change the selection.
    /// </summary>
    private DateTime _displayDate;
    /// <summary>
    /// Which grid RefreshCalendar shows; the popup starts in the day view.
    /// </summary>
    private ViewMode _currentViewMode = ViewMode.Days;
    /// <summary>
    /// First year of the 12-year page in the years view; ShowYearsView treats zero as not yet set
    /// and recomputes it from _displayDate.
    /// </summary>
    private int _yearRangeStart = 0;

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public DateTime? MinDate
    {
        get => (DateTime?)GetValue(MinDateProperty);
        set => SetValue(MinDateProperty, value);
    }

    public DateTime? MaxDate
    {
        get => (DateTime?)GetValue(MaxDateProperty);
        set => SetValue(MaxDateProperty, value);
    }

    /// <summary>
    /// Raised only by user actions (a day click or the today button), not when SelectedDate is set
    /// from code or a binding.
    /// </summary>
    public event EventHandler<DateTime>? DateSelected;

    /// <summary>
    /// Packs the fallback colour as 0xRRGGBB before handing it to ThemeBrush.Get with the resource
    /// key, e.g. 0x00, 0x69, 0xA8 becomes 0x0069A8.
    /// </summary>
    private static SolidColorBrush Themed(string key, byte r, byte g, byte b)
        => ClinicManager.App.Helpers.ThemeBrush.Get(key, (uint)((r << 16) | (g << 8) | b));

    /// <summary>
    /// These are expression-bodied properties, so Themed runs again on every read rather than
    /// caching one brush.
    /// </summary>
    private static SolidColorBrush SelectedBrush       => Themed("PrimaryBrush",      0x00, 0x69, 0xA8);
    private static SolidColorBrush SelectedTextBrush   => Themed("TextOnPrimaryBrush", 0xFF, 0xFF, 0xFF);
    private static SolidColorBrush TodayBgBrush        => Themed("Surface2Brush",     0xF2, 0xF6, 0xF9);
    private static SolidColorBrush TodayBorderBrush    => Themed("PrimaryBrush",      0x00, 0x69, 0xA8);
    private static SolidColorBrush FridayTextBrush     => Themed("ErrorTextBrush",    0xE7, 0x00, 0x0B);
    private static SolidColorBrush TextDarkBrush       => Themed("TextPrimaryBrush",  0x0A, 0x0A, 0x0A);
    private static SolidColorBrush TextMutedGrayBrush  => Themed("TextSecondaryBrush",0x6C, 0x6C, 0x6C);
    private static SolidColorBrush OtherMonthBrush     => Themed("TextSecondaryBrush",0x6C, 0x6C, 0x6C);
    private static SolidColorBrush ItemBgBrush         => Themed("MutedBrush",        0xF1, 0xF4, 0xF7);
    private static SolidColorBrush ItemHoverBrush      => Themed("HoverBrush",        0xF2, 0xF6, 0xF9);
    private static SolidColorBrush ItemBorderBrush     => Themed("BorderBrush",       0xE5, 0xE5, 0xE5);
    private static SolidColorBrush CurrentYearBrush    => Themed("PrimaryBrush",      0x00, 0x69, 0xA8);

    /// <summary>
    /// Starts browsing at the clinic's current date. The first paint is deferred to Loaded, because
    /// the change callbacks skip drawing until IsLoaded is true.
    /// </summary>
    public PersianDatePicker()
    {
        InitializeComponent();
        _displayDate = ClinicClock.Today;
        Loaded += (_, _) =>
        {
            UpdateDisplayText();
            RefreshCalendar();
        };
    }

    /// <summary>
    /// Flips the popup. Each time it opens, the view resets to days and browsing jumps to the
    /// selected date, or today when nothing is selected.
    /// </summary>
    private void ToggleBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        CalendarPopup.IsOpen = !CalendarPopup.IsOpen;

        if (CalendarPopup.IsOpen)
        {
            _currentViewMode = ViewMode.Days;
            _displayDate = SelectedDate ?? ClinicClock.Today;
            RefreshCalendar();
        }

        // Marks the click handled so it does not bubble further.
        e.Handled = true;
    }

    /// <summary>
    /// Resets the view for whatever closed the popup, so it never reopens in the month or year
    /// grid.
    /// </summary>
    private void CalendarPopup_Closed(object? sender, EventArgs e)
    {
        _currentViewMode = ViewMode.Days;
    }
    
    /// <summary>
    /// Writes SelectedDate first, so OnSelectedDateChanged runs, then redraws explicitly, closes
    /// the popup, and raises DateSelected only after the control state is final.
    /// </summary>
    private void GoToToday_Click(object sender, RoutedEventArgs e)
    {
        SelectedDate = ClinicClock.Today;
        _displayDate = ClinicClock.Today;
        _currentViewMode = ViewMode.Days;
        UpdateDisplayText();
        RefreshCalendar();
        CalendarPopup.IsOpen = false;
        DateSelected?.Invoke(this, ClinicClock.Today);
    }

    /// <summary>
    /// Shows the selection as Persian day digits, month name and year digits, with the toggle
    /// border in the primary colour. With no selection, it shows a fixed placeholder and the
    /// neutral border.
    /// </summary>
    private void UpdateDisplayText()
    {
        if (SelectedDate.HasValue)
        {
            var (year, month, day) = PersianCalendarHelper.ToPersianDate(SelectedDate.Value);
            var monthName = PersianCalendarHelper.GetPersianMonthName(month);
            DisplayText.Text = $"{PersianCalendarHelper.ToPersianDigits(day)} {monthName} {PersianCalendarHelper.ToPersianDigits(year)}";
            ToggleBorder.BorderBrush = SelectedBrush;
        }
        else
        {
            DisplayText.Text = "انتخاب تاریخ";
            ToggleBorder.BorderBrush = ItemBorderBrush;
        }
    }

    /// <summary>
    /// The back arrow's step depends on the view: one month in days, one year in months, and one
    /// full 12-year page in years.
    /// </summary>
    private void PrevMonth_Click(object sender, RoutedEventArgs e)
    {
        switch (_currentViewMode)
        {
            case ViewMode.Days:
                _displayDate = PersianCalendarHelper.AddMonths(_displayDate, -1);
                break;
            case ViewMode.Months:
                _displayDate = PersianCalendarHelper.AddYears(_displayDate, -1);
                break;
            case ViewMode.Years:
                _yearRangeStart -= 12;
                break;
        }
        RefreshCalendar();
    }

    /// <summary>
    /// The forward arrow mirrors PrevMonth_Click, with the same step for each view.
    /// </summary>
    private void NextMonth_Click(object sender, RoutedEventArgs e)
    {
        switch (_currentViewMode)
        {
            case ViewMode.Days:
                _displayDate = PersianCalendarHelper.AddMonths(_displayDate, 1);
                break;
            case ViewMode.Months:
                _displayDate = PersianCalendarHelper.AddYears(_displayDate, 1);
                break;
            case ViewMode.Years:
                _yearRangeStart += 12;
                break;
        }
        RefreshCalendar();
    }

    private void MonthButton_Click(object sender, RoutedEventArgs e)
    {
        _currentViewMode = ViewMode.Months;
        RefreshCalendar();
    }

    /// <summary>
    /// Centres the year page on the browsed year, e.g. year 1403 gives a start of 1398 and a page
    /// of 1398 to 1409.
    /// </summary>
    private void YearButton_Click(object sender, RoutedEventArgs e)
    {
        _currentViewMode = ViewMode.Years;
        var (currentYear, _, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
        _yearRangeStart = currentYear - 5; // Show 12 years around current year
        RefreshCalendar();
    }

    /// <summary>
    /// Single redraw entry point: updates the header and rebuilds only the grid for the current
    /// mode.
    /// </summary>
    private void RefreshCalendar()
    {
        // Guard against early call before InitializeComponent finishes.
        if (MonthButton == null || YearButton == null) return;

        UpdateHeader();

        switch (_currentViewMode)
        {
            case ViewMode.Days:
                ShowDaysView();
                break;
            case ViewMode.Months:
                ShowMonthsView();
                break;
            case ViewMode.Years:
                ShowYearsView();
                break;
        }
    }

    /// <summary>
    /// In the years view, the two header buttons show the page bounds instead of month and year,
    /// e.g. start 1398 and "- 1409" (start + 11).
    /// </summary>
    private void UpdateHeader()
    {
        var (year, month, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
        var monthName = PersianCalendarHelper.GetPersianMonthName(month);
        var yearText = PersianCalendarHelper.ToPersianDigits(year);

        if (_currentViewMode == ViewMode.Years)
        {
            var rangeStart = _yearRangeStart;
            var rangeEnd = _yearRangeStart + 11;
            MonthButton.Content = PersianCalendarHelper.ToPersianDigits(rangeStart);
            YearButton.Content = $"- {PersianCalendarHelper.ToPersianDigits(rangeEnd)}";
        }
        else
        {
            MonthButton.Content = monthName;
            YearButton.Content = yearText;
        }
    }

    /// <summary>
    /// Fills exactly 42 cells: trailing days of the previous month, then this month, then leading
    /// days of the next month. Only one of the three grids is left visible.
    /// </summary>
    private void ShowDaysView()
    {
        DaysGrid.Visibility = Visibility.Visible;
        MonthsGrid.Visibility = Visibility.Collapsed;
        YearsGrid.Visibility = Visibility.Collapsed;

        DaysGrid.Children.Clear();

        var (year, month, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
        var firstDay = PersianCalendarHelper.GetFirstDayOfMonth(year, month);
        var daysInMonth = PersianCalendarHelper.GetDaysInMonth(year, month);

        // Gives the number of leading cells to fill before day 1 of the month.
        int firstDayOfWeek = PersianCalendarHelper.GetPersianDayOfWeek(firstDay);

        // Add days from previous month if needed
        if (firstDayOfWeek > 0)
        {
            var (prevYear, prevMonth, _) = PersianCalendarHelper.ToPersianDate(PersianCalendarHelper.AddMonths(_displayDate, -1));
            var prevMonthDays = PersianCalendarHelper.GetDaysInMonth(prevYear, prevMonth);

            // Counts down so the previous month's days come out in ascending order. For example,
            // with 3 leading cells and a 31-day previous month, the loop adds 29, 30, 31.
            for (int i = firstDayOfWeek - 1; i >= 0; i--)
            {
                var day = prevMonthDays - i;
                var dayDate = PersianCalendarHelper.ToGregorianDate(prevYear, prevMonth, day);
                var btn = CreateDayButton(day, dayDate, isOtherMonth: true);
                DaysGrid.Children.Add(btn);
            }
        }

        // Add days of current month
        for (int day = 1; day <= daysInMonth; day++)
        {
            var dayDate = PersianCalendarHelper.ToGregorianDate(year, month, day);
            var btn = CreateDayButton(day, dayDate, isOtherMonth: false);
            DaysGrid.Children.Add(btn);
        }

        // Add days from next month to fill grid
        var remainingCells = 42 - DaysGrid.Children.Count; // 6 rows × 7 columns
        var (nextYear, nextMonth, _) = PersianCalendarHelper.ToPersianDate(PersianCalendarHelper.AddMonths(_displayDate, 1));
        
        for (int day = 1; day <= remainingCells; day++)
        {
            var dayDate = PersianCalendarHelper.ToGregorianDate(nextYear, nextMonth, day);
            var btn = CreateDayButton(day, dayDate, isOtherMonth: true);
            DaysGrid.Children.Add(btn);
        }
    }

    /// <summary>
    /// Each button carries its Gregorian date in Tag for DayButton_Click. Styling precedence is
    /// selected, then today, then other month, then Friday, then plain, so other-month Fridays are
    /// not coloured red.
    /// </summary>
    private Button CreateDayButton(int day, DateTime date, bool isOtherMonth)
    {
        var isToday = PersianCalendarHelper.IsToday(date);
        var isSelected = SelectedDate.HasValue && SelectedDate.Value.Date == date.Date;
        var isFriday = PersianCalendarHelper.IsFriday(date);
        // The bounds are inclusive: a date equal to MinDate or MaxDate stays enabled, but the
        // comparison includes the time part of the bound.
        var isDisabled = (MinDate.HasValue && date < MinDate.Value) || 
                         (MaxDate.HasValue && date > MaxDate.Value);

        var btn = new Button
        {
            Content = PersianCalendarHelper.ToPersianDigits(day),
            Tag = date,
            Width = 36,
            Height = 36,
            Margin = new Thickness(1),
            FontSize = 13,
            FontWeight = isToday ? FontWeights.Bold : FontWeights.Medium,
            Cursor = isDisabled ? Cursors.Arrow : Cursors.Hand,  // Change cursor for disabled dates
            IsEnabled = !isDisabled,
            BorderThickness = new Thickness(0)
        };

        if (isSelected)
        {
            btn.Background = SelectedBrush;
            btn.Foreground = SelectedTextBrush;
        }
        else if (isToday)
        {
            btn.Background = TodayBgBrush;
            btn.Foreground = TextDarkBrush;
        }
        else if (isOtherMonth)
        {
            btn.Background = Brushes.Transparent;
            btn.Foreground = OtherMonthBrush;
        }
        else if (isFriday)
        {
            btn.Background = Brushes.Transparent;
            btn.Foreground = FridayTextBrush;
        }
        else
        {
            btn.Background = Brushes.Transparent;
            btn.Foreground = TextDarkBrush;
        }

        // Make disabled buttons more obviously inactive
        if (isDisabled)
        {
            btn.Foreground = TextMutedGrayBrush;
        }

        // A separate template is built for each button, because only today's unselected button
        // gets the outlined border.
        var template = CreateDayButtonTemplate(isSelected, isToday);
        btn.Template = template;

        btn.Click += DayButton_Click;

        return btn;
    }

    /// <summary>
    /// Builds a rounded Border with a centred ContentPresenter whose background is template-bound
    /// to the button. A hover trigger replaces that background, including on the selected day.
    /// </summary>
    private ControlTemplate CreateDayButtonTemplate(bool isSelected, bool isToday)
    {
        var template = new ControlTemplate(typeof(Button));

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);

        var border = new FrameworkElementFactory(typeof(Border));
        // The name is required because the hover trigger's Setter targets "border" by name.
        border.Name = "border";
        // A radius of 18 on the 36-pixel button makes the cell a circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        
        if (isToday && !isSelected)
        {
            border.SetValue(Border.BorderBrushProperty, TodayBorderBrush);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        }

        border.AppendChild(contentPresenter);

        template.VisualTree = border;

        var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, ItemHoverBrush, "border"));
        template.Triggers.Add(trigger);

        return template;
    }

    /// <summary>
    /// Ignores senders without a DateTime tag. Assigning SelectedDate goes through
    /// OnSelectedDateChanged when the value actually changes.
    /// </summary>
    private void DayButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is DateTime date)
        {
            SelectedDate = date;
            UpdateDisplayText();
            
            var (newYear, newMonth, _) = PersianCalendarHelper.ToPersianDate(date);
            var (currentYear, currentMonth, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
            
            // Moves browsing only when the picked day lies in another month, as when one of the
            // grey leading or trailing days is clicked.
            if (newYear != currentYear || newMonth != currentMonth)
            {
                _displayDate = date;
            }
            
            RefreshCalendar();
            CalendarPopup.IsOpen = false;

            // Raised last, after the popup is closed and the display is redrawn.
            DateSelected?.Invoke(this, date);
        }
    }

    /// <summary>
    /// Draws 12 month tiles for the browsed year. The selected style needs both year and month to
    /// match, while the outlined "current" style marks the browsed month.
    /// </summary>
    private void ShowMonthsView()
    {
        DaysGrid.Visibility = Visibility.Collapsed;
        MonthsGrid.Visibility = Visibility.Visible;
        YearsGrid.Visibility = Visibility.Collapsed;

        MonthsGrid.Children.Clear();

        var monthNames = PersianCalendarHelper.GetMonthNames();
        var (currentYear, currentMonth, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
        var (selectedYear, selectedMonth, _) = SelectedDate.HasValue 
            ? PersianCalendarHelper.ToPersianDate(SelectedDate.Value)
            : (0, 0, 0);

        for (int i = 0; i < 12; i++)
        {
            var monthNum = i + 1;
            
            // Compare BOTH year and month
            var isSelected = currentYear == selectedYear && monthNum == selectedMonth;
            var isCurrent = monthNum == currentMonth;
            
            var foreground = isSelected ? SelectedTextBrush : TextDarkBrush;
            var background = isSelected ? SelectedBrush : ItemBgBrush;

            var border = CreateMonthYearItem(monthNames[i], foreground, background, isSelected, isCurrent);
            border.Tag = monthNum;
            border.MouseLeftButtonUp += MonthItem_Click;
            MonthsGrid.Children.Add(border);
        }
    }

    /// <summary>
    /// Jumps to day 1 of the chosen month in the browsed year, which avoids any invalid day number,
    /// and returns to the day view.
    /// </summary>
    private void MonthItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is int month)
        {
            var (year, _, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
            _displayDate = PersianCalendarHelper.ToGregorianDate(year, month, 1);
            _currentViewMode = ViewMode.Days;
            RefreshCalendar();
        }
    }

    /// <summary>
    /// Draws a 12-year page starting at _yearRangeStart. Today's year gets the accent text and
    /// outline, and the selected year gets the filled style.
    /// </summary>
    private void ShowYearsView()
    {
        DaysGrid.Visibility = Visibility.Collapsed;
        MonthsGrid.Visibility = Visibility.Collapsed;
        YearsGrid.Visibility = Visibility.Visible;

        YearsGrid.Children.Clear();

        var (currentYear, _, _) = PersianCalendarHelper.ToPersianDate(_displayDate);
        var selectedYear = SelectedDate.HasValue 
            ? PersianCalendarHelper.ToPersianDate(SelectedDate.Value).year
            : 0;
        var todayYear = PersianCalendarHelper.ToPersianDate(ClinicClock.Today).year;

        // Zero means the page was never set, so the page is centred on the browsed year, as in
        // YearButton_Click.
        if (_yearRangeStart == 0)
        {
            _yearRangeStart = currentYear - 5;
        }

        for (int i = 0; i < 12; i++)
        {
            var year = _yearRangeStart + i;
            var isSelected = year == selectedYear;
            var isCurrent = year == todayYear;

            var foreground = isSelected ? SelectedTextBrush : isCurrent ? CurrentYearBrush : TextDarkBrush;
            var background = isSelected ? SelectedBrush : ItemBgBrush;

            var border = CreateMonthYearItem(PersianCalendarHelper.ToPersianDigits(year), foreground, background, isSelected, isCurrent);
            border.Tag = year;
            border.MouseLeftButtonUp += YearItem_Click;
            YearsGrid.Children.Add(border);
        }
    }

    /// <summary>
    /// Keeps the browsed month and day in the chosen year, then opens the month view rather than
    /// the day view.
    /// </summary>
    private void YearItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is int year)
        {
            var (_, month, day) = PersianCalendarHelper.ToPersianDate(_displayDate);
            
            // Ensure day doesn't exceed month's max (e.g., Esfand 30 in non-leap year)
            var daysInMonth = PersianCalendarHelper.GetDaysInMonth(year, month);
            // For example, day 30 of month 12 moved into a year where that month has 29 days
            // becomes day 29.
            day = Math.Min(day, daysInMonth);
            
            _displayDate = PersianCalendarHelper.ToGregorianDate(year, month, day);
            _currentViewMode = ViewMode.Months;
            RefreshCalendar();
        }
    }

    /// <summary>
    /// Shared tile builder for the month and year grids. Selected tiles get no border and a soft
    /// shadow in the primary colour. Current tiles get a 2-pixel accent border, and all others a
    /// 1-pixel neutral border.
    /// </summary>
    private Border CreateMonthYearItem(string text, SolidColorBrush foreground, SolidColorBrush background, bool isSelected, bool isCurrent)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = foreground,
            FontSize = 14,
            FontWeight = isSelected || isCurrent ? FontWeights.Bold : FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var border = new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 14, 10, 14),
            Margin = new Thickness(4),
            Child = textBlock,
            Cursor = Cursors.Hand
        };

        if (isCurrent && !isSelected)
        {
            border.BorderBrush = CurrentYearBrush;
            border.BorderThickness = new Thickness(2);
        }
        else if (!isSelected)
        {
            border.BorderBrush = ItemBorderBrush;
            border.BorderThickness = new Thickness(1);
        }

        if (isSelected)
        {
            border.Effect = new DropShadowEffect
            {
                Color = SelectedBrush.Color,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.3
            };
        }

        // Hover feedback is attached only to unselected tiles. Tiles are rebuilt on each refresh,
        // so these handlers do not pile up.
        if (!isSelected)
        {
            // Captured before the handlers are attached, so MouseLeave restores exactly the
            // background and border this tile was created with.
            var originalBg = background;
            var originalBorder = border.BorderBrush;
            
            border.MouseEnter += (s, e) =>
            {
                border.Background = ItemHoverBrush;
                border.BorderBrush = SelectedBrush;
            };

            border.MouseLeave += (s, e) =>
            {
                border.Background = originalBg;
                border.BorderBrush = originalBorder;
            };
        }

        return border;
    }

    /// <summary>
    /// A non-null new date also moves browsing to it, while null leaves _displayDate where it is.
    /// Before the control has loaded, it skips drawing and leaves the first paint to the Loaded
    /// handler.
    /// </summary>
    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PersianDatePicker picker)
        {
            if (e.NewValue is DateTime newDate)
            {
                picker._displayDate = newDate;
            }
            if (picker.IsLoaded)
            {
                picker.UpdateDisplayText();
                picker.RefreshCalendar();
            }
        }
    }

    /// <summary>
    /// Redraws so day buttons pick up the new enabled or disabled state, again only after the
    /// control has loaded.
    /// </summary>
    private static void OnDateRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PersianDatePicker picker)
        {
            if (picker.IsLoaded)
            {
                picker.RefreshCalendar();
            }
        }
    }

    /// <summary>
    /// External API: Navigate to today's date
    /// </summary>
    public void GoToToday()
    {
        // Unlike GoToToday_Click, this neither closes the popup nor raises DateSelected.
        _displayDate = ClinicClock.Today;
        _currentViewMode = ViewMode.Days;
        SelectedDate = ClinicClock.Today;
        UpdateDisplayText();
        RefreshCalendar();
    }

    /// <summary>
    /// External API: Navigate to specific date
    /// </summary>
    public void GoToDate(DateTime date)
    {
        // Changes only which month is browsed and leaves SelectedDate as it is.
        _displayDate = date;
        _currentViewMode = ViewMode.Days;
        RefreshCalendar();
    }

    /// <summary>
    /// Browsing levels: the header buttons go from days up to months or years, picking a year
    /// returns to months, and picking a month returns to days.
    /// </summary>
    private enum ViewMode
    {
        Days,
        Months,
        Years
    }
}
