/*
 * Page that lists held changes through HeldChangesViewModel and hands it three UI callbacks as
 * delegates: a reschedule dialog, a discard-reason dialog, and opening the matching local editor.
 * The view model loads once the page is loaded. Both prompts are built in code and shown modally,
 * and they return null when the user cancels. The editor callback loads the entity by its local id
 * from a new ClinicDbContext and reports whether the editor dialog ended with true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Controls;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Views.Shared;

/// <summary>Inbox page for conflicted remote edits held by the local desktop user.</summary>
public partial class HeldChangesView : Page
{
    private readonly HeldChangesViewModel _viewModel;

    /// <summary>
    /// Parameterless path resolves the service from the application container.
    /// </summary>
    public HeldChangesView()
        : this(App.Current.GetService<IHeldChangesService>())
    {
    }

    public HeldChangesView(IHeldChangesService service)
    {
        InitializeComponent();
        _viewModel = new HeldChangesViewModel(service)
        {
            RequestRescheduleAsync = PromptRescheduleAsync,
            RequestDiscardReasonAsync = PromptDiscardReasonAsync,
            OpenLocalEditorAsync = OpenLocalEditorAsync,
        };
        DataContext = _viewModel;
        // Loading waits until the page enters the visual tree.
        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    private Task<DesktopHeldApplyRequest?> PromptRescheduleAsync(DesktopHeldChangeItem item)
    {
        var dialog = new Window
        {
            Title = "اصلاح زمان نوبت",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            Owner = Window.GetWindow(this),
            Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
        };

        // Falls back to today, formatted as yyyy-MM-dd in the invariant culture, when the item has
        // no appointment; WireDate.TryParse then reads it back below.
        var currentDate = item.Appointment?.AppointmentDate ?? ClinicClock.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Yields an empty string when the stored start time is missing or cannot be parsed.
        var currentTime = FormatTime(item.Appointment?.StartTime);

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = $"تعیین زمان تازه برای: {item.Summary}", FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"), TextWrapping = TextWrapping.Wrap });

        // If the date text does not parse, the picker starts on today.
        var datePicker = new PersianDatePicker
        {
            SelectedDate = WireDate.TryParse(currentDate, out var parsedDate) ? parsedDate : ClinicClock.Today,
            Margin = new Thickness(0, 4, 0, 10),
        };

        // Left-to-right keeps the hour:minute text in order inside the right-to-left window.
        var startBox = new TextBox { Text = currentTime, Margin = new Thickness(0, 4, 0, 10), Padding = new Thickness(8, 6, 8, 6), FlowDirection = System.Windows.FlowDirection.LeftToRight };

        panel.Children.Add(new TextBlock { Text = "تاریخ نوبت", FontSize = 12 });
        panel.Children.Add(datePicker);
        panel.Children.Add(new TextBlock { Text = "ساعت شروع", FontSize = 12 });
        panel.Children.Add(startBox);
        panel.Children.Add(new TextBlock { Text = "مدت نوبت حفظ می شود. برای تغییر مدت، ویرایشگر نوبت را باز کنید.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Stays null unless Apply passes validation, so Cancel or closing the window makes the
        // task yield null.
        DesktopHeldApplyRequest? chosen = null;
        var apply = new Button { Content = "ثبت اصلاح", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "انصراف", Padding = new Thickness(14, 8, 14, 8), IsCancel = true };
        // An invalid time shows a warning and leaves the dialog open. A valid one, e.g. "9:30",
        // becomes 09:30 and is written with WireDate.ToWireTime. If no date is picked, today is
        // used.
        apply.Click += (_, _) =>
        {
            var pickedDate = datePicker.SelectedDate ?? ClinicClock.Today;
            var normalizedStart = NormalizeHm(startBox.Text);
            if (normalizedStart is null)
            {
                MessageDialog.ShowWarning("ساعت شروع نوبت را بررسی کنید.", "زمان نامعتبر");
                return;
            }

            chosen = new DesktopHeldApplyRequest
            {
                AppointmentDate = WireDate.ToWireDate(pickedDate),
                StartTime = WireDate.ToWireTime(normalizedStart.Value.ToTimeSpan()),
            };
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            dialog.DialogResult = true;
        };

        buttons.Children.Add(apply);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so the returned task is already complete.
        return Task.FromResult(chosen);
    }

    private Task<string?> PromptDiscardReasonAsync(DesktopHeldChangeItem item)
    {
        var dialog = new Window
        {
            Title = "کنار گذاشتن تغییر",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            Owner = Window.GetWindow(this),
            Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = $"دلیل کنار گذاشتن «{item.Summary}» را بنویسید:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

        // Pre-filled with a default reason and capped at 300 characters.
        var reasonBox = new TextBox { Text = "نیازی به اعمال این تغییر نیست", MaxLength = 300, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(reasonBox);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        string? result = null;
        var discard = new Button { Content = "کنار بگذار", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "انصراف", Padding = new Thickness(14, 8, 14, 8), IsCancel = true };
        discard.Click += (_, _) =>
        {
            // The trimmed text must be at least two characters; " a " trims to "a" and is
            // rejected. The trimmed form is what gets returned.
            if (reasonBox.Text.Trim().Length < 2)
            {
                MessageDialog.ShowWarning("دلیل را با دست کم دو نویسه وارد کنید.", "دلیل را بررسی کنید");
                return;
            }

            result = reasonBox.Text.Trim();
            dialog.DialogResult = true;
        };

        buttons.Children.Add(discard);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
        return Task.FromResult(result);
    }

    private async Task<bool> OpenLocalEditorAsync(DesktopHeldChangeItem item)
    {
        // With no local id there is nothing to open, so the caller gets false.
        if (!item.EntityLocalId.HasValue)
        {
            return false;
        }

        var localId = item.EntityLocalId.Value;
        var factory = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<Data.ClinicDbContext>>();
        // The context is disposed when the method returns, which is after the chosen dialog has
        // closed.
        using var db = factory.CreateDbContext();
        var owner = Window.GetWindow(this);

        // Entity type is matched after lowercasing; any unlisted type returns false.
        switch (item.EntityType.ToLowerInvariant())
        {
            case "appointment":
                // Client, Therapist and Room are loaded with the appointment for the detail
                // dialog. Soft-deleted rows are excluded, so they also give false.
                var appointment = await db.Appointments
                    .Include(a => a.Client)
                    .Include(a => a.Therapist)
                    .Include(a => a.Room)
                    .FirstOrDefaultAsync(a => a.LocalId == localId && !a.IsDeleted);
                if (appointment is null)
                {
                    return false;
                }

                var appointmentDialog = new Appointments.AppointmentDetailDialog(appointment, Appointments.AppointmentDetailDialog.Tab.Edit)
                {
                    Owner = owner,
                };
                // Only an explicit true from the dialog counts; false or a null result (window
                // closed) gives false.
                return appointmentDialog.ShowDialog() == true;
            case "client":
                var client = await db.Clients.FirstOrDefaultAsync(c => c.LocalId == localId && !c.IsDeleted);
                if (client is null)
                {
                    return false;
                }

                // Each editor dialog receives its service from the container together with the
                // entity loaded above.
                var clientDialog = new Clients.ClientFormDialog(App.Current.GetService<IClientService>(), client)
                {
                    Owner = owner,
                };
                return clientDialog.ShowDialog() == true;
            case "payment":
                var payment = await db.Payments.FirstOrDefaultAsync(p => p.LocalId == localId && !p.IsDeleted);
                if (payment is null)
                {
                    return false;
                }

                var paymentDialog = new Payments.EditPaymentDialog(App.Current.GetService<IPaymentService>(), payment)
                {
                    Owner = owner,
                };
                return paymentDialog.ShowDialog() == true;
            case "session":
                var session = await db.Sessions.FirstOrDefaultAsync(s => s.LocalId == localId && !s.IsDeleted);
                if (session is null)
                {
                    return false;
                }

                var sessionDialog = new Sessions.SessionFormDialog(App.Current.GetService<ISessionService>(), App.Current.GetService<IClientService>(), session)
                {
                    Owner = owner,
                };
                return sessionDialog.ShowDialog() == true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs the input through TomanText.ToLatinDigits, trims it, then accepts only H:mm or HH:mm.
    /// For example "9:30" and "09:30" both give 09:30, while "930" or "25:00" give null.
    /// </summary>
    private static TimeOnly? NormalizeHm(string raw)
    {
        var normalized = TomanText.ToLatinDigits(raw).Trim();
        return TimeOnly.TryParseExact(normalized, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Produces WireDate's hour-minute form passed through TomanText.ToPersianDigits, which
    /// NormalizeHm can read back. Null or unparsable input gives an empty string.
    /// </summary>
    private static string FormatTime(string? raw)
    {
        return WireDate.TryParseTime(raw, out var span)
            ? TomanText.ToPersianDigits(WireDate.ToWireHourMinute(span))
            : string.Empty;
    }
}
