/*
 * Loads a therapist's weekly working hours, shows one editable row per weekday, and writes every
 * row back through the therapist service on save. The constructor starts LoadAvailabilitiesAsync
 * without awaiting it. That method fetches the schedule and passes it to BuildDayRows, which
 * creates a DayAvailabilityRow model per day and its controls through CreateDayRowUI. Control
 * event handlers write edits straight into the row models, and ApplyToAll_Click copies one row's
 * settings onto the rest and re-syncs their controls. Save_Click then turns each model in _dayRows
 * into a TherapistAvailability and saves the rows one after another, so _dayRows is the state that
 * building, copying and saving all share.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Therapists;

public partial class TherapistAvailabilityDialog : Window
{
    private readonly ITherapistService _therapistService;
    private readonly Therapist _therapist;
    /// <summary>
    /// Rebuilt by BuildDayRows and kept in DaysConfig order, which is Saturday first;
    /// ApplyToAll_Click and Save_Click both depend on that order.
    /// </summary>
    private List<DayAvailabilityRow> _dayRows = new();

    /// <summary>
    /// Fixed week layout, starting on Saturday. IsDefault is used only when a day has no active
    /// saved record: Saturday to Wednesday start active, Thursday and Friday start inactive.
    /// </summary>
    private static readonly (System.DayOfWeek Day, string Name, bool IsDefault)[] DaysConfig =
    {
        (System.DayOfWeek.Saturday, "شنبه", true),
        (System.DayOfWeek.Sunday, "یکشنبه", true),
        (System.DayOfWeek.Monday, "دوشنبه", true),
        (System.DayOfWeek.Tuesday, "سه‌شنبه", true),
        (System.DayOfWeek.Wednesday, "چهارشنبه", true),
        (System.DayOfWeek.Thursday, "پنج‌شنبه", false),
        (System.DayOfWeek.Friday, "جمعه", false)
    };

    public TherapistAvailabilityDialog(ITherapistService therapistService, Therapist therapist)
    {
        InitializeComponent();
        _therapistService = therapistService;
        _therapist = therapist;
        TherapistNameText.Text = _therapist.FullName;

        // Discarded task: LoadAvailabilitiesAsync catches its own exceptions, and the rows appear
        // only after the fetch completes, with the loading overlay covering the dialog until then.
        _ = LoadAvailabilitiesAsync();
    }

    private async System.Threading.Tasks.Task LoadAvailabilitiesAsync()
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            List<TherapistAvailability> availabilities;
            try
            {
                // A failed or null fetch becomes an empty list, so every day falls back to its
                // DaysConfig default. The outer catch is therefore reached only if BuildDayRows
                // itself throws.
                availabilities = await _therapistService.GetWeeklyScheduleAsync(_therapist.Id) ?? new List<TherapistAvailability>();
            }
            catch (System.Exception)
            {
                availabilities = new List<TherapistAvailability>();
            }
            BuildDayRows(availabilities);
        }
        catch (System.Exception ex)
        {
            // In that case a warning is shown and the rows are rebuilt from an empty list, so the
            // user can still enter a schedule by hand and save it.
            Services.ToastService.Warning("خطا در بارگیری: " + ex.Message + "\n\nمی‌توانید ساعات کاری را به‌صورت دستی وارد و ذخیره کنید.");
            // Still render an editable (default) schedule so the dialog isn’t left blank.
            try { BuildDayRows(new List<TherapistAvailability>()); } catch { /* ignore */ }
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The picker's time is applied in its Loaded handler rather than at creation, and any
    /// exception there is swallowed, leaving the picker blank while the row model keeps its value.
    /// The TimeSpan is added to today's date because the picker holds a full DateTime; for example
    /// 09:00 becomes today at 09:00.
    /// </summary>
    private static HandyControl.Controls.TimePicker CreateSafeTimePicker(System.TimeSpan initial, double width, Thickness? margin = null)
    {
        var tp = new HandyControl.Controls.TimePicker { Width = width };
        if (margin.HasValue) tp.Margin = margin.Value;
        tp.Loaded += (s, e) =>
        {
            try { tp.SelectedTime = Core.Time.ClinicClock.Today.Add(initial); } catch { /* ignore */ }
        };
        return tp;
    }

    /// <summary>
    /// Clearing the panel and the list first lets this method run a second time, as the load
    /// fallback does, without duplicating rows.
    /// </summary>
    private void BuildDayRows(List<TherapistAvailability> availabilities)
    {
        DaysPanel.Children.Clear();
        _dayRows.Clear();

        foreach (var (day, name, isDefault) in DaysConfig)
        {
            // Only an active record counts. A day whose only record is inactive gets defaults, and
            // because ExistingAvailability stays null, a new record is created for it on save.
            var existing = availabilities.FirstOrDefault(a => a.DayOfWeek == day && a.IsActive);
            var row = new DayAvailabilityRow
            {
                DayOfWeek = day,
                DayName = name,
                IsAvailable = existing?.IsAvailable ?? isDefault,
                StartTime = existing?.StartTime ?? new System.TimeSpan(9, 0, 0),
                EndTime = existing?.EndTime ?? new System.TimeSpan(17, 0, 0),
                BreakStartTime = existing?.BreakStartTime ?? new System.TimeSpan(12, 0, 0),
                BreakEndTime = existing?.BreakEndTime ?? new System.TimeSpan(13, 0, 0),
                HasBreak = existing?.BreakStartTime != null,
                ExistingAvailability = existing
            };

            _dayRows.Add(row);
            var rowUI = CreateDayRowUI(row);
            DaysPanel.Children.Add(rowUI);
        }
    }

    /// <summary>
    /// Builds one bordered grid per day: name, active checkbox, and a settings panel spanning the
    /// last two columns. Each control's handler writes into the same row model, and the controls
    /// are stored on the row so ApplyToAll_Click can update them later.
    /// </summary>
    private Border CreateDayRowUI(DayAvailabilityRow row)
    {
        var border = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
            BorderBrush = Helpers.ThemeBrush.Get("BorderBrush", 0xE5E5E5u),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Day name
        var dayText = new TextBlock
        {
            Text = row.DayName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dayText, 0);
        grid.Children.Add(dayText);

        // Active checkbox
        var activeCheck = new CheckBox
        {
            IsChecked = row.IsAvailable,
            Content = "فعال",
            VerticalAlignment = VerticalAlignment.Center
        };
        activeCheck.Tag = row;
        // Handlers update the model first and then the visibility, which reads the model.
        activeCheck.Checked += (s, e) => 
        { 
            row.IsAvailable = true; 
            UpdateRowVisibility(row);
        };
        activeCheck.Unchecked += (s, e) => 
        { 
            row.IsAvailable = false; 
            UpdateRowVisibility(row);
        };
        row.ActiveCheckBox = activeCheck;
        Grid.SetColumn(activeCheck, 1);
        grid.Children.Add(activeCheck);

        // Time settings
        var settingsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = row.IsAvailable ? Visibility.Visible : Visibility.Collapsed
        };
        row.SettingsPanel = settingsPanel;

        // Start Time
        settingsPanel.Children.Add(new TextBlock 
        { 
            Text = "از:", 
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 5, 0),
            Foreground = Helpers.ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu)
        });
        var startTimePicker = CreateSafeTimePicker(row.StartTime, 80);
        // Only the time of day is kept. A cleared picker leaves the row's previous value in place,
        // so the model never holds a null time.
        startTimePicker.SelectedTimeChanged += (s, e) => 
        {
            if (startTimePicker.SelectedTime.HasValue)
                row.StartTime = startTimePicker.SelectedTime.Value.TimeOfDay;
        };
        row.StartTimePicker = startTimePicker;
        settingsPanel.Children.Add(startTimePicker);

        // End Time
        settingsPanel.Children.Add(new TextBlock 
        { 
            Text = "تا:", 
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 5, 0),
            Foreground = Helpers.ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu)
        });
        var endTimePicker = CreateSafeTimePicker(row.EndTime, 80);
        endTimePicker.SelectedTimeChanged += (s, e) => 
        {
            if (endTimePicker.SelectedTime.HasValue)
                row.EndTime = endTimePicker.SelectedTime.Value.TimeOfDay;
        };
        row.EndTimePicker = endTimePicker;
        settingsPanel.Children.Add(endTimePicker);

        // Divider
        settingsPanel.Children.Add(new Border 
        { 
            Width = 1, 
            Height = 20, 
            Background = Helpers.ThemeBrush.Get("BorderBrush", 0xE5E5E5u), 
            Margin = new Thickness(16, 0, 16, 0) 
        });

        // Break checkbox
        var breakCheck = new CheckBox
        {
            IsChecked = row.HasBreak,
            Content = "استراحت:",
            VerticalAlignment = VerticalAlignment.Center
        };
        breakCheck.Checked += (s, e) => 
        {
            row.HasBreak = true;
            UpdateBreakVisibility(row);
        };
        breakCheck.Unchecked += (s, e) => 
        {
            row.HasBreak = false;
            UpdateBreakVisibility(row);
        };
        row.BreakCheckBox = breakCheck;
        settingsPanel.Children.Add(breakCheck);

        // Break times
        var breakPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Visibility = row.HasBreak ? Visibility.Visible : Visibility.Collapsed
        };
        row.BreakPanel = breakPanel;
        
        var breakStartPicker = CreateSafeTimePicker(row.BreakStartTime, 80, new Thickness(5, 0, 0, 0));
        breakStartPicker.SelectedTimeChanged += (s, e) => 
        {
            if (breakStartPicker.SelectedTime.HasValue)
                row.BreakStartTime = breakStartPicker.SelectedTime.Value.TimeOfDay;
        };
        row.BreakStartPicker = breakStartPicker;
        breakPanel.Children.Add(breakStartPicker);
        breakPanel.Children.Add(new TextBlock { Text = "-", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) });
        var breakEndPicker = CreateSafeTimePicker(row.BreakEndTime, 80);
        breakEndPicker.SelectedTimeChanged += (s, e) => 
        {
            if (breakEndPicker.SelectedTime.HasValue)
                row.BreakEndTime = breakEndPicker.SelectedTime.Value.TimeOfDay;
        };
        row.BreakEndPicker = breakEndPicker;
        breakPanel.Children.Add(breakEndPicker);
        settingsPanel.Children.Add(breakPanel);

        Grid.SetColumn(settingsPanel, 2);
        Grid.SetColumnSpan(settingsPanel, 2);
        grid.Children.Add(settingsPanel);

        // Store references for direct visibility updates
        row.RowBorder = border;

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// The null check covers rows whose controls have not been created yet.
    /// </summary>
    private void UpdateRowVisibility(DayAvailabilityRow row)
    {
        if (row.SettingsPanel != null)
        {
            row.SettingsPanel.Visibility = row.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateBreakVisibility(DayAvailabilityRow row)
    {
        if (row.BreakPanel != null)
        {
            row.BreakPanel.Visibility = row.HasBreak ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The source row is the first active one in DaysConfig order; for example, if Saturday is
    /// inactive and Sunday is active, Sunday's hours are copied. Every other row, whatever its
    /// current state, is made active and receives those times and that break setting.
    /// </summary>
    private void ApplyToAll_Click(object sender, RoutedEventArgs e)
    {
        var firstActive = _dayRows.FirstOrDefault(r => r.IsAvailable);
        if (firstActive == null)
        {
            Services.ToastService.Info("ابتدا حداقل یک روز را فعال کنید.");
            return;
        }

        if (Views.Shared.MessageDialog.ShowConfirmResult("آیا می‌خواهید تنظیمات روز اول را به سایر روزهای فعال اعمال کنید؟", "تایید") == MessageBoxResult.Yes)
        {
             foreach (var row in _dayRows.Where(r => r != firstActive))
             {
                 row.IsAvailable = true;
                 row.StartTime = firstActive.StartTime;
                 row.EndTime = firstActive.EndTime;
                 row.HasBreak = firstActive.HasBreak;
                 row.BreakStartTime = firstActive.BreakStartTime;
                 row.BreakEndTime = firstActive.BreakEndTime;
                 
                  // Sync UI Controls
                  if (row.ActiveCheckBox != null) row.ActiveCheckBox.IsChecked = true;
                  // Setting the controls raises their change handlers, which write the same values
                  // back into the row. Assigning IsChecked raises no event when the value is
                  // unchanged, so the visibility updates below are called explicitly.
                  if (row.StartTimePicker != null) row.StartTimePicker.SelectedTime = ClinicClock.Today.Add(row.StartTime);
                  if (row.EndTimePicker != null) row.EndTimePicker.SelectedTime = ClinicClock.Today.Add(row.EndTime);
                  
                  if (row.BreakCheckBox != null) row.BreakCheckBox.IsChecked = row.HasBreak;
                  if (row.BreakStartPicker != null) row.BreakStartPicker.SelectedTime = ClinicClock.Today.Add(row.BreakStartTime);
                  if (row.BreakEndPicker != null) row.BreakEndPicker.SelectedTime = ClinicClock.Today.Add(row.BreakEndTime);

                  UpdateRowVisibility(row);
                  UpdateBreakVisibility(row);
             }
        }
    }

    /// <summary>
    /// Saves rows in order, awaiting each one. An exception stops the loop, shows an error and
    /// leaves the dialog open for another try. DialogResult becomes true only after every row has
    /// been saved.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        
        try
        {
            foreach (var row in _dayRows)
            {
                // A row with a loaded record updates that record; otherwise a new record is
                // created, taking effect from today, with its creation time set now.
                var availability = row.ExistingAvailability ?? new TherapistAvailability
                {
                    TherapistId = _therapist.Id,
                    DayOfWeek = row.DayOfWeek,
                    EffectiveFrom = ClinicClock.Today,
                    CreatedAt = ClinicClock.Now
                };

                availability.IsAvailable = row.IsAvailable;
                availability.StartTime = row.StartTime;
                availability.EndTime = row.EndTime;
                // An unticked break is saved as null start and end times, whatever the pickers
                // hold, which is also how BuildDayRows later detects that a day has no break.
                availability.BreakStartTime = row.HasBreak ? row.BreakStartTime : null;
                availability.BreakEndTime = row.HasBreak ? row.BreakEndTime : null;
                availability.UpdatedAt = ClinicClock.Now;

                await _therapistService.SetAvailabilityAsync(availability);
            }

            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            Views.Shared.MessageDialog.ShowError("خطا در ذخیره: " + ex.Message, "خطا");
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Cancel and the close button both end the dialog with DialogResult false and save nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/// <summary>
/// Mutable model for one weekday row, holding the edited values and the saved record they came
/// from. A null ExistingAvailability means Save_Click creates a new record. The control references
/// are filled by CreateDayRowUI, and the nullable checks guard against rows without controls.
/// </summary>
internal class DayAvailabilityRow
{
    public System.DayOfWeek DayOfWeek { get; set; }
    public string DayName { get; set; } = "";
    public bool IsAvailable { get; set; }
    public System.TimeSpan StartTime { get; set; }
    public System.TimeSpan EndTime { get; set; }
    public bool HasBreak { get; set; }
    public System.TimeSpan BreakStartTime { get; set; }
    public System.TimeSpan BreakEndTime { get; set; }
    public TherapistAvailability? ExistingAvailability { get; set; }
    
    // UI element references for direct visibility updates
    public Border? RowBorder { get; set; }
    public CheckBox? ActiveCheckBox { get; set; }
    public StackPanel? SettingsPanel { get; set; }
    public HandyControl.Controls.TimePicker? StartTimePicker { get; set; }
    public HandyControl.Controls.TimePicker? EndTimePicker { get; set; }
    public CheckBox? BreakCheckBox { get; set; }
    public StackPanel? BreakPanel { get; set; }
    public HandyControl.Controls.TimePicker? BreakStartPicker { get; set; }
    public HandyControl.Controls.TimePicker? BreakEndPicker { get; set; }
}
