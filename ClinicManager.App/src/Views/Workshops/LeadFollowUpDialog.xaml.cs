using System;
using System.Windows;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClinicManager.App.Views.Workshops;

public partial class LeadFollowUpDialog : Window
{
    /// <summary>
    /// Pending reminder, starting as the lead's stored value; null means no reminder.
    /// </summary>
    private DateTime? _reminderAt;

    public string SelectedStatus { get; private set; }

    public string TodoNotes { get; private set; }

    public DateTime? ReminderAt => _reminderAt;

    public LeadFollowUpDialog(LandingLead lead)
    {
        InitializeComponent();

        _reminderAt = lead.FollowUpReminderAt;
        SelectedStatus = lead.Status;

        TxtLeadName.Text = lead.DisplayName;
        TxtLeadMobile.Text = lead.Mobile;

        foreach (var status in LeadStatuses.All)
        {
            // "converted" is listed only when the lead already has that status, so it cannot be
            // newly chosen here.
            if (status == "converted" && lead.Status != "converted")
                continue;

            var item = new System.Windows.Controls.ComboBoxItem
            {
                Content = LeadStatuses.Label(status),
                Tag = status,
                IsEnabled = status != "converted" || lead.Status == status
            };
            CmbStatus.Items.Add(item);

            if (status == lead.Status)
                CmbStatus.SelectedItem = item;
        }

        // An unknown or null lead status matches no item, so the first status is shown.
        // SelectedStatus still holds the original value until Save replaces it.
        if (CmbStatus.SelectedItem == null)
            CmbStatus.SelectedIndex = 0;

        TxtTodoNotes.Text = lead.StaffTodoNotes ?? string.Empty;
        UpdateReminderDisplay();
    }

    private void UpdateReminderDisplay()
    {
        TxtReminderStatus.Text = _reminderAt.HasValue
            ? "تنظیم‌شده برای: " + JalaliDate.ShortWithTime(_reminderAt.Value)
            : "یادآوری تنظیم نشده است";
    }

    private void ClearReminder_Click(object sender, RoutedEventArgs e)
    {
        _reminderAt = null;
        UpdateReminderDisplay();
    }

    private void SetReminder2Hours_Click(object sender, RoutedEventArgs e)
    {
        _reminderAt = ClinicClock.Now.AddHours(2);
        UpdateReminderDisplay();
    }

    private void SetReminderTomorrow_Click(object sender, RoutedEventArgs e)
    {
        // Counts from today's midnight, so Now at 15:30 on day D gives D+1 at 09:00 whatever the
        // current hour.
        _reminderAt = ClinicClock.Now.Date.AddDays(1).AddHours(9);
        UpdateReminderDisplay();
    }

    private void SetReminder3Days_Click(object sender, RoutedEventArgs e)
    {
        // Same midnight base: day D gives D+3 at 10:00.
        _reminderAt = ClinicClock.Now.Date.AddDays(3).AddHours(10);
        UpdateReminderDisplay();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CmbStatus.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && item.Tag is string status)
        {
            // If no tagged item is selected, SelectedStatus keeps the lead's original status.
            SelectedStatus = status;
        }

        // Whitespace-only notes become null; any other text is trimmed.
        TodoNotes = string.IsNullOrWhiteSpace(TxtTodoNotes.Text) ? null : TxtTodoNotes.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
