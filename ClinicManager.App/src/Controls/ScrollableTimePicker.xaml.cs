/*
 * Lets the user pick a time of day from two combo boxes: the hours run across the MinTime–MaxTime
 * hour range, the minutes step by MinuteInterval, and all digits are shown through
 * PersianCalendarHelper. The lists are rebuilt on Loaded and whenever the range or step changes,
 * and the current SelectedTime is then matched to the nearest entries. A change in either combo
 * builds a new clamped time, writes it to SelectedTime and raises TimeSelected. The _isUpdating
 * flag keeps these two directions from setting each other off.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Controls;

/// <summary>
/// Time picker with separate hour and minute selection.
/// </summary>
public partial class ScrollableTimePicker : UserControl
{
    /// <summary>
    /// Defaults to 09:00 and binds two-way by default, so a plain binding gets the user's picks
    /// back without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty SelectedTimeProperty =
        DependencyProperty.Register(
            nameof(SelectedTime),
            typeof(TimeSpan),
            typeof(ScrollableTimePicker),
            new FrameworkPropertyMetadata(
                new TimeSpan(9, 0, 0),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedTimeChanged));

    /// <summary>
    /// MinTime and MaxTime limit both the hour list and any value the combos can produce; changing
    /// either one rebuilds both lists.
    /// </summary>
    public static readonly DependencyProperty MinTimeProperty =
        DependencyProperty.Register(
            nameof(MinTime),
            typeof(TimeSpan),
            typeof(ScrollableTimePicker),
            new PropertyMetadata(new TimeSpan(0, 0, 0), OnTimeRangeChanged));

    public static readonly DependencyProperty MaxTimeProperty =
        DependencyProperty.Register(
            nameof(MaxTime),
            typeof(TimeSpan),
            typeof(ScrollableTimePicker),
            new PropertyMetadata(new TimeSpan(23, 59, 0), OnTimeRangeChanged));

    /// <summary>
    /// Minute step; zero or a negative value falls back to 5 when the list is built.
    /// </summary>
    public static readonly DependencyProperty MinuteIntervalProperty =
        DependencyProperty.Register(
            nameof(MinuteInterval),
            typeof(int),
            typeof(ScrollableTimePicker),
            new PropertyMetadata(15, OnMinuteIntervalChanged));

    public TimeSpan SelectedTime
    {
        get => (TimeSpan)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public TimeSpan MinTime
    {
        get => (TimeSpan)GetValue(MinTimeProperty);
        set => SetValue(MinTimeProperty, value);
    }

    public TimeSpan MaxTime
    {
        get => (TimeSpan)GetValue(MaxTimeProperty);
        set => SetValue(MaxTimeProperty, value);
    }

    public int MinuteInterval
    {
        get => (int)GetValue(MinuteIntervalProperty);
        set => SetValue(MinuteIntervalProperty, value);
    }

    public event System.EventHandler<TimeSpan>? TimeSelected;

    /// <summary>
    /// _hours and _minutes hold the combo items' values in the same order, so IndexOf on them gives
    /// the combo index to select.
    /// </summary>
    private readonly List<int> _hours = new();
    private readonly List<int> _minutes = new();
    /// <summary>
    /// Set while the code itself moves the combos or writes SelectedTime, so the selection handlers
    /// and OnSelectedTimeChanged ignore those changes.
    /// </summary>
    private bool _isUpdating;

    public ScrollableTimePicker()
    {
        InitializeComponent();

        // The lists are rebuilt on every Loaded, so a picker removed from the tree and added back
        // rebuilds from its current properties.
        Loaded += (_, _) =>
        {
            InitializePicker();
        };
    }

    private void InitializePicker()
    {
        // Clearing the combos can raise SelectionChanged; with the flag set, that does not write
        // an hour or minute of 0 into SelectedTime.
        _isUpdating = true;
        PopulateHours();
        PopulateMinutes();
        _isUpdating = false;
        SelectTime(SelectedTime);
    }

    private void PopulateHours()
    {
        _hours.Clear();
        HourCombo.Items.Clear();

        // Only whole hours are listed: MinTime 08:30 and MaxTime 20:00 give 8 through 20, and the
        // minute part of the bounds is enforced later by clamping. If MinTime's hour is greater
        // than MaxTime's, the list stays empty.
        for (var h = MinTime.Hours; h <= MaxTime.Hours; h++)
        {
            _hours.Add(h);
            HourCombo.Items.Add(new ComboBoxItem
            {
                Content = PersianCalendarHelper.ToPersianDigits(h.ToString("D2")),
                Tag = h,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            });
        }
    }

    private void PopulateMinutes()
    {
        _minutes.Clear();
        MinuteCombo.Items.Clear();

        // The default 15 gives 0, 15, 30, 45, and a step of 7 gives 0, 7, …, 56; the list always
        // starts with 0.
        var step = MinuteInterval > 0 ? MinuteInterval : 5;
        for (var m = 0; m < 60; m += step)
        {
            _minutes.Add(m);
            MinuteCombo.Items.Add(new ComboBoxItem
            {
                Content = PersianCalendarHelper.ToPersianDigits(m.ToString("D2")),
                Tag = m,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            });
        }
    }

    private void SelectTime(TimeSpan time)
    {
        _isUpdating = true;

        // An hour outside the list snaps to the closest one, so 7 with hours 8–20 selects 8; an
        // empty list leaves the hour combo unchanged.
        var hourIndex = _hours.IndexOf(time.Hours);
        if (hourIndex < 0 && _hours.Count > 0)
            hourIndex = _hours.IndexOf(NearestOf(_hours, time.Hours));
        if (hourIndex >= 0)
            HourCombo.SelectedIndex = hourIndex;

        // Minutes always snap to the nearest step, so 9:40 with step 15 selects 45. SelectedTime
        // itself is not changed here, and the display keeps reading the unsnapped value until the
        // user picks.
        var minuteIndex = _minutes.IndexOf(NearestOf(_minutes, time.Minutes));
        if (minuteIndex >= 0)
            MinuteCombo.SelectedIndex = minuteIndex;

        UpdateDisplayText();
        _isUpdating = false;
    }

    /// <summary>
    /// Returns the value closest to target; on a tie the earlier one wins (step 10 and target 5
    /// give 0), and an empty list gives 0.
    /// </summary>
    private static int NearestOf(List<int> values, int target)
    {
        var nearest = 0;
        var best = int.MaxValue;
        foreach (var v in values)
        {
            var d = Math.Abs(v - target);
            if (d < best)
            {
                best = d;
                nearest = v;
            }
        }
        return nearest;
    }

    private void Hour_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isUpdating) return;
        UpdateSelectedTime();
    }

    private void Minute_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isUpdating) return;
        UpdateSelectedTime();
    }

    /// <summary>
    /// A combo with no selection counts as 0.
    /// </summary>
    private void UpdateSelectedTime()
    {
        var hour = 0;
        var minute = 0;

        if (HourCombo.SelectedItem is ComboBoxItem hourItem && hourItem.Tag is int h)
            hour = h;

        if (MinuteCombo.SelectedItem is ComboBoxItem minuteItem && minuteItem.Tag is int m)
            minute = m;

        var newTime = new TimeSpan(hour, minute, 0);

        // The clamp applies the minute part of the bounds: with MinTime 08:30, choosing 8 and 15
        // yields 08:30, while the combos still show 08:15.
        if (newTime < MinTime)
            newTime = MinTime;
        if (newTime > MaxTime)
            newTime = MaxTime;

        // The flag stops the property callback from calling SelectTime and moving the combos back,
        // so the display is refreshed directly instead.
        _isUpdating = true;
        SelectedTime = newTime;
        _isUpdating = false;

        UpdateDisplayText();
        TimeSelected?.Invoke(this, newTime);
    }

    private void UpdateDisplayText()
    {
        SelectedTimeDisplay.Text = 
            PersianCalendarHelper.ToPersianDigits(SelectedTime.Hours.ToString("D2")) + ":" +
            PersianCalendarHelper.ToPersianDigits(SelectedTime.Minutes.ToString("D2"));
    }

    /// <summary>
    /// Only values set from outside, such as through a binding or SetTime, re-sync the combos.
    /// </summary>
    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollableTimePicker picker && !picker._isUpdating)
            picker.SelectTime((TimeSpan)e.NewValue);
    }

    private static void OnTimeRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollableTimePicker picker)
            picker.InitializePicker();
    }

    /// <summary>
    /// Rebuilds only the minute list; the hour list keeps its items.
    /// </summary>
    private static void OnMinuteIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollableTimePicker picker)
        {
            picker.PopulateMinutes();
            picker.SelectTime(picker.SelectedTime);
        }
    }

    /// <summary>
    /// Selects the specified time in the picker (e.g. for edit pre-fill).
    /// </summary>
    public void SetTime(int hour, int minute)
    {
        // Goes through the property, so the combos follow through OnSelectedTimeChanged whenever
        // the value differs from the current one.
        SelectedTime = new TimeSpan(hour, minute, 0);
    }

    /// <summary>
    /// Returns current selection as 24-h string "HH:mm" using Western digits for parsing.
    /// </summary>
    public string GetTimeString() => $"{SelectedTime.Hours:D2}:{SelectedTime.Minutes:D2}";

    /// <summary>
    /// Returns current selection in Persian display format.
    /// </summary>
    public string GetPersianTimeString() => 
        PersianCalendarHelper.ToPersianDigits(SelectedTime.Hours.ToString("D2")) + ":" +
        PersianCalendarHelper.ToPersianDigits(SelectedTime.Minutes.ToString("D2"));
}
