/*
 * Lets the user enter the clinic's name, address, phone and weekly working days, fills those
 * fields from the clinic service when the window loads, and saves them back in two steps. When
 * loading, it ticks each day's checkbox and copies the start and end times of the first working
 * day into the default time boxes, which are shared by all days. When Continue is pressed, it
 * saves the clinic (queued for sync) and then a list of all seven weekdays that use those same two
 * times. SetupCompleted and DialogResult become true only after both saves succeed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Setup;

/// <summary>
/// نمای راه‌اندازی اولیه کلینیک
/// </summary>
public partial class ClinicSetupView : Window
{
    /// <summary>
    /// The service is used to read the stored clinic when the window loads and to save the clinic
    /// and its working days on Continue.
    /// </summary>
    private readonly IClinicService _clinicService;

    /// <summary>
    /// Set to true only on the success path of Continue_Click, so callers can read it after the
    /// window has closed.
    /// </summary>
    public bool SetupCompleted { get; private set; } = false;

    public ClinicSetupView(IClinicService clinicService)
    {
        InitializeComponent();

        _clinicService = clinicService;

        // اجازه drag برای window
        MouseLeftButtonDown += (s, e) =>
        {
            // DragMove throws if the left button is no longer down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };

        // بارگذاری اطلاعات موجود
        Loaded += async (s, e) => await LoadExistingDataAsync();
    }

    private async System.Threading.Tasks.Task LoadExistingDataAsync()
    {
        try
        {
            // A null result means nothing is stored yet, so the fields keep their XAML defaults.
            var clinic = await _clinicService.GetClinicAsync();
            if (clinic != null)
            {
                ClinicNameTextBox.Text = clinic.Name;
                // A null address or phone is shown as an empty box, never as null.
                AddressTextBox.Text = clinic.Address ?? "";
                PhoneTextBox.Text = clinic.Phone ?? "";

                // بارگذاری ساعات کاری
                if (clinic.WorkingDays.Any())
                {
                    foreach (var day in clinic.WorkingDays)
                    {
                        // A day value with no matching checkbox returns null and is skipped.
                        var checkbox = GetDayCheckBox(day.DayOfWeek);
                        if (checkbox != null)
                        {
                            checkbox.IsChecked = day.IsWorkingDay;
                        }
                    }

                    // تنظیم ساعات پیش‌فرض از اولین روز کاری فعال
                    var firstWorkingDay = clinic.WorkingDays.FirstOrDefault(w => w.IsWorkingDay);
                    // If no day is marked as a working day, the time boxes keep their XAML
                    // defaults.
                    if (firstWorkingDay != null)
                    {
                        // Formats the time as two-digit hours and minutes, so 8 hours 30 minutes
                        // shows as "08:30"; the Days part is dropped, so 25 hours would show as
                        // "01:00".
                        DefaultStartTime.Text = $"{firstWorkingDay.StartTime.Hours:D2}:{firstWorkingDay.StartTime.Minutes:D2}";
                        DefaultEndTime.Text = $"{firstWorkingDay.EndTime.Hours:D2}:{firstWorkingDay.EndTime.Minutes:D2}";
                    }
                }
            }

            // Runs after the fields are filled so the Continue button matches the loaded name; it
            // also runs when no clinic is stored.
            ValidateForm();
        }
        catch
        {
            // نادیده گرفتن خطا - اطلاعاتی برای بارگذاری نیست
        }
    }

    /// <summary>
    /// Maps each weekday value to its checkbox; any other value gives null.
    /// </summary>
    private CheckBox? GetDayCheckBox(DayOfWeekPersian day) => day switch
    {
        DayOfWeekPersian.Saturday => SaturdayCheck,
        DayOfWeekPersian.Sunday => SundayCheck,
        DayOfWeekPersian.Monday => MondayCheck,
        DayOfWeekPersian.Tuesday => TuesdayCheck,
        DayOfWeekPersian.Wednesday => WednesdayCheck,
        DayOfWeekPersian.Thursday => ThursdayCheck,
        DayOfWeekPersian.Friday => FridayCheck,
        _ => null
    };

    private void ClinicName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit to the name hides the error shown earlier before the form is checked again.
        ErrorBorder.Visibility = Visibility.Collapsed;
        ValidateForm();
    }

    private void ValidateForm()
    {
        // A name made only of whitespace counts as empty, the same test Continue_Click applies
        // after trimming.
        var isValid = !string.IsNullOrWhiteSpace(ClinicNameTextBox.Text);
        ContinueButton.IsEnabled = isValid;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Disables the text fields and Continue while saving; the day checkboxes and time boxes stay
    /// editable.
    /// </summary>
    private void SetLoading(bool isLoading)
    {
        LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ContinueButton.IsEnabled = !isLoading;
        ClinicNameTextBox.IsEnabled = !isLoading;
        AddressTextBox.IsEnabled = !isLoading;
        PhoneTextBox.IsEnabled = !isLoading;
    }

    private TimeSpan ParseTime(string timeStr, TimeSpan defaultValue)
    {
        // Text that cannot be parsed falls back to the given default, so an empty start box gives
        // 08:00.
        return WireDate.TryParseTime(timeStr, out var ts) ? ts : defaultValue;
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so the name is stored without leading or trailing spaces.
        var name = ClinicNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("لطفاً نام کلینیک را وارد کنید");
            return;
        }

        SetLoading(true);
        ErrorBorder.Visibility = Visibility.Collapsed;

        try
        {
            var clinic = new Clinic
            {
                Name = name,
                Address = AddressTextBox.Text.Trim(),
                Phone = PhoneTextBox.Text.Trim()
            };

            // The clinic is saved first; if this fails, the working days are not saved at all.
            var result = await _clinicService.SaveClinicAsync(clinic, queueForSync: true);

            if (!result.Success)
            {
                ShowError(result.Message ?? "خطا در ذخیره اطلاعات کلینیک");
                return;
            }

            // ذخیره ساعات کاری با زمان پیش‌فرض
            var defaultStart = ParseTime(DefaultStartTime.Text, new TimeSpan(8, 0, 0));
            // These two times are given to every one of the seven days, whatever box each checkbox
            // is in.
            var defaultEnd = ParseTime(DefaultEndTime.Text, new TimeSpan(18, 0, 0));

            var workingDays = new List<WorkingDay>
            {
                new() { DayOfWeek = DayOfWeekPersian.Saturday, IsWorkingDay = SaturdayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Sunday, IsWorkingDay = SundayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Monday, IsWorkingDay = MondayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Tuesday, IsWorkingDay = TuesdayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Wednesday, IsWorkingDay = WednesdayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Thursday, IsWorkingDay = ThursdayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd },
                new() { DayOfWeek = DayOfWeekPersian.Friday, IsWorkingDay = FridayCheck.IsChecked == true, StartTime = defaultStart, EndTime = defaultEnd }
            };

            // This returns only a bool, so the error shown is generic; by this point the clinic
            // record is already saved.
            var workingDaysSaved = await _clinicService.SaveWorkingDaysAsync(workingDays);

            if (!workingDaysSaved)
            {
                ShowError("خطا در ذخیره ساعات کاری");
                return;
            }

            SetupCompleted = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Exceptions from either save, or from building the data, are shown with their
            // message.
            ShowError($"خطا: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early returns and after Close on success.
            SetLoading(false);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing this way leaves SetupCompleted false.
        DialogResult = false;
        Close();
    }
}
