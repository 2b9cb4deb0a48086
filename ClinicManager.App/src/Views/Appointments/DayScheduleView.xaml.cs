/*
 * Shows one day's appointments as an hourly grid, with toggle buttons that filter the grid by
 * room. When the control loads, it fetches the active rooms and then the day's appointments. Each
 * appointment load also works out which appointments are unpaid, and those cards are drawn in a
 * separate colour with a badge. The previous-day, next-day and today buttons, payment-change
 * events, external refreshes and new-appointment dialogs all go through LoadAppointmentsAsync. A
 * version counter in that method makes sure only the newest load writes the shared lists and
 * redraws the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Events;
using ClinicManager.Data;
using ClinicManager.Services;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Appointments
{
    public partial class DayScheduleView : UserControl, ClinicManager.App.Infrastructure.IRefreshableView
    {
        private readonly IAppointmentService _appointmentService;
        private readonly IRoomService _roomService;
        private readonly IClientService _clientService;
        private readonly IClinicService _clinicService;
        /// <summary>
        /// The day being shown; every appointment load queries this date, so it must be set before
        /// a load starts.
        /// </summary>
        private DateTime _selectedDate;
        private List<Appointment> _appointments = new();
        private List<Room> _rooms = new();
        /// <summary>
        /// Ids of rooms whose appointments are visible. Appointments with no room pass the filter
        /// whatever this holds.
        /// </summary>
        private HashSet<int> _selectedRoomIds = new();
        /// <summary>
        /// Appointment ids that the evaluator reported as unpaid for the current list; an empty set
        /// means every card uses its status colour.
        /// </summary>
        private HashSet<int> _unpaidAppointmentIds = new();
        /// <summary>
        /// Incremented by each load. A load whose captured value no longer matches has been
        /// superseded and must not touch the view.
        /// </summary>
        private int _loadVersion;

        public DayScheduleView()
        {
            InitializeComponent();
            
            _appointmentService = App.Current.GetService<IAppointmentService>();
            _roomService = App.Current.GetService<IRoomService>();
            _clientService = App.Current.GetService<IClientService>();
            _clinicService = App.Current.GetService<IClinicService>();
            
            _selectedDate = ClinicClock.Today;
            
            // The handler for the static payments event is attached on Loaded and detached on
            // Unloaded, so a view removed from the tree is no longer called. The pairing also
            // keeps repeated Loaded events from stacking handlers.
            Loaded += (_, __) => { ClinicDataEvents.PaymentsChanged += OnPaymentsChanged; };
            Loaded += OnLoaded;
            Unloaded += (_, __) => { ClinicDataEvents.PaymentsChanged -= OnPaymentsChanged; };
        }

        /// <summary>
        /// Exceptions are swallowed, so a caller's refresh never throws; load errors are already
        /// shown in a dialog inside LoadAppointmentsAsync.
        /// </summary>
        public async Task RefreshAsync()
        {
            try { await LoadAppointmentsAsync(); } catch { }
        }

        private void OnPaymentsChanged(object? sender, EventArgs e)
        {
            // Queues the reload on this control's dispatcher, so it runs on the UI thread whatever
            // thread raised the event.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await LoadAppointmentsAsync(); } catch { }
            }));
        }

        /// <summary>
        /// Rooms load first because BuildSchedule filters by _selectedRoomIds. If the room load
        /// fails, its error is shown and the set stays as it was (empty on the first load), so only
        /// appointments without a room appear.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await LoadRoomsAsync();
            await LoadAppointmentsAsync();
        }

        /// <summary>
        /// Keeps active rooms in DisplayOrder, selects all of them and rebuilds the filter buttons.
        /// This runs on every Loaded, so any earlier filter choice is reset to all rooms.
        /// </summary>
        private async Task LoadRoomsAsync()
        {
            try
            {
                var rooms = await _roomService.GetAllAsync();
                _rooms = rooms.Where(r => r.IsActive).OrderBy(r => r.DisplayOrder).ToList();
                _selectedRoomIds = _rooms.Select(r => r.Id).ToHashSet();
                BuildRoomFilters();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("خطا در بارگذاری اتاق‌ها: " + UserFacingError.Safe(ex), "خطا");
            }
        }

        /// <summary>
        /// Runs with UI-thread continuations. For example, two quick next-day clicks start versions
        /// 1 and 2; if version 1 finishes last, it sees 1 != 2 and returns without changing the
        /// lists.
        /// </summary>
        private async Task LoadAppointmentsAsync()
        {
            var version = ++_loadVersion;
            SetLoading(true);
            
            try
            {
                // Updated before the await, so the header shows the new date while its data is
                // still loading.
                UpdateDateDisplay();
                
                var appointments = await _appointmentService.GetByDateAsync(_selectedDate);
                // Checked after every await, because a newer load may have started while this one
                // was waiting.
                if (version != _loadVersion) return;
                _appointments = appointments;
                HashSet<int> unpaid;

                try
                {
                    // The unpaid lookup uses its own short-lived context from the factory,
                    // disposed by the using. A missing factory or any failure leaves the set
                    // empty, so cards still render with status colours.
                    var dbf = App.Current.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<ClinicDbContext>>();
                    using var db = dbf?.CreateDbContext();
                    unpaid = db != null
                        ? await ClinicManager.Services.UnpaidAppointmentEvaluator.LoadUnpaidAppointmentIdsAsync(db, _appointments)
                        : new HashSet<int>();
                }
                catch { unpaid = new HashSet<int>(); }
                if (version != _loadVersion) return;
                _unpaidAppointmentIds = unpaid;

                BuildSchedule();
                UpdateAppointmentCount();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("خطا در بارگذاری نوبت‌ها: " + UserFacingError.Safe(ex), "خطا");
            }
            finally
            {
                // Only the newest load hides the overlay; a superseded load leaves it up for the
                // load that replaced it.
                if (version == _loadVersion)
                    SetLoading(false);
            }
        }

        private void BuildRoomFilters()
        {
            RoomFiltersPanel.Children.Clear();
            
            // Checked at start only when every room is selected. Only its Checked event is
            // handled, so unchecking it leaves the selection as it was.
            var allButton = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = "همه",
                IsChecked = _selectedRoomIds.Count == _rooms.Count,
                Style = (Style)FindResource("RoomFilterButton")
            };
            
            allButton.Checked += (s, e) =>
            {
                _selectedRoomIds = _rooms.Select(r => r.Id).ToHashSet();
                UpdateRoomFilterButtons();
                BuildSchedule();
            };
            
            RoomFiltersPanel.Children.Add(allButton);
            
            foreach (var room in _rooms)
            {
                var roomButton = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = room.Name,
                    Tag = room.Id,
                    IsChecked = _selectedRoomIds.Contains(room.Id),
                    Style = (Style)FindResource("RoomFilterButton")
                };
                
                // Click fires after the toggle has changed IsChecked, so the new state decides
                // whether the room is added or removed.
                roomButton.Click += (s, e) =>
                {
                    if (s is System.Windows.Controls.Primitives.ToggleButton btn && btn.Tag is int roomId)
                    {
                        if (btn.IsChecked == true)
                            _selectedRoomIds.Add(roomId);
                        else
                            _selectedRoomIds.Remove(roomId);
                        BuildSchedule();
                    }
                };
                
                RoomFiltersPanel.Children.Add(roomButton);
            }
        }

        private void UpdateRoomFilterButtons()
        {
            foreach (var child in RoomFiltersPanel.Children)
            {
                // The all button has no int Tag, so this loop updates only the per-room buttons.
                if (child is System.Windows.Controls.Primitives.ToggleButton btn && btn.Tag is int roomId)
                {
                    btn.IsChecked = _selectedRoomIds.Contains(roomId);
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid from scratch on every load or filter change.
        /// </summary>
        private void BuildSchedule()
        {
            TimeLabelsPanel.Children.Clear();
            AppointmentsPanel.Children.Clear();
            
            // Cancelled appointments are dropped, and those without a room always pass the room
            // filter.
            var filteredAppointments = _appointments
                .Where(a => !a.RoomId.HasValue || _selectedRoomIds.Contains(a.RoomId.Value))
                .Where(a => a.Status != "cancelled")
                .OrderBy(a => a.StartTime)
                .ToList();
            
            // When nothing passes the filter, the grid is left empty and only the empty-state
            // element is shown.
            if (!filteredAppointments.Any())
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            
            EmptyState.Visibility = Visibility.Collapsed;
            
            // Rows run from 8 to 20 inclusive, giving 13 rows of 70 units each. An appointment
            // starting at 07:30 or 21:00 is counted by UpdateAppointmentCount but has no row.
            var startHour = 8;
            var endHour = 20;
            
            for (int hour = startHour; hour <= endHour; hour++)
            {
                var timeLabel = new System.Windows.Controls.TextBlock
                {
                    Text = PersianCalendarHelper.ToPersianDigits($"{hour:D2}:00"),
                    FontSize = 13,
                    Foreground = ClinicManager.App.Helpers.ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6Cu),
                    Margin = new Thickness(0, 0, 15, 0),
                    Height = 70
                };
                TimeLabelsPanel.Children.Add(timeLabel);
                
                var row = new System.Windows.Controls.Border
                {
                    BorderBrush = ClinicManager.App.Helpers.ThemeBrush.Get("BorderBrush", 0xE5E5E5u),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Height = 70,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                
                // پیدا کردن نوبت‌های این ساعت
                var hourAppointments = filteredAppointments
                    .Where(a => a.StartTime.Hours == hour)
                    .ToList();
                
                // All appointments in the same starting hour share one row and are laid out side
                // by side, whatever their minutes or duration.
                if (hourAppointments.Any())
                {
                    var cardsPanel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal
                    };
                    
                    foreach (var appointment in hourAppointments)
                    {
                        var card = CreateAppointmentCard(appointment);
                        cardsPanel.Children.Add(card);
                    }
                    
                    row.Child = cardsPanel;
                }
                
                AppointmentsPanel.Children.Add(row);
            }
        }

        private System.Windows.Controls.Border CreateAppointmentCard(Appointment appointment)
        {
            // An unpaid state overrides the status colour for both the background and the shadow.
            var isUnpaid = _unpaidAppointmentIds.Contains(appointment.Id);
            var fillColor = isUnpaid ? ClinicManager.App.Helpers.StatusPalette.UnpaidFillColor() : ClinicManager.App.Helpers.StatusPalette.FillColor(appointment.Status);

            var card = new System.Windows.Controls.Border
            {
                Background = isUnpaid ? ClinicManager.App.Helpers.StatusPalette.UnpaidFill() : ClinicManager.App.Helpers.StatusPalette.Fill(appointment.Status),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 4, 10, 4),
                Padding = new Thickness(12, 8, 12, 8),
                MinWidth = 180,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            
            // Zero depth with the card's own colour gives an even glow around the card rather than
            // an offset shadow.
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = fillColor,
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.3
            };
            
            var stack = new System.Windows.Controls.StackPanel();
            
            var namePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            namePanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = appointment.Client?.FullName ?? "مراجع",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = ClinicManager.App.Helpers.StatusPalette.OnFill(),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            if (isUnpaid)
            {
                namePanel.Children.Add(new System.Windows.Controls.Border
                {
                    Background = ClinicManager.App.Helpers.StatusPalette.UnpaidLight(),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "بدون واریزی",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = ClinicManager.App.Helpers.StatusPalette.UnpaidText()
                    }
                });
            }

            stack.Children.Add(namePanel);
            
            // Hours and minutes are padded to two digits before the digit conversion, so a 9:05 to
            // 10:00 slot shows as 09:05 - 10:00 in Persian digits.
            var timeText = new System.Windows.Controls.TextBlock
            {
                Text = PersianCalendarHelper.ToPersianDigits(appointment.StartTime.Hours.ToString("D2")) + ":" + PersianCalendarHelper.ToPersianDigits(appointment.StartTime.Minutes.ToString("D2")) +
                       " - " +
                       PersianCalendarHelper.ToPersianDigits(appointment.EndTime.Hours.ToString("D2")) + ":" + PersianCalendarHelper.ToPersianDigits(appointment.EndTime.Minutes.ToString("D2")),
                FontSize = 12,
                Foreground = ClinicManager.App.Helpers.StatusPalette.OnFillSecondary(),
                Margin = new Thickness(0, 2, 0, 0)
            };
            stack.Children.Add(timeText);
            
            if (appointment.Room != null)
            {
                var roomText = new System.Windows.Controls.TextBlock
                {
                    Text = appointment.Room.Name,
                    FontSize = 11,
                    Foreground = ClinicManager.App.Helpers.StatusPalette.OnFillSecondary(),
                    Margin = new Thickness(0, 2, 0, 0)
                };
                stack.Children.Add(roomText);
            }
            
            card.Child = stack;
            
            // The handler captures this appointment, so each card opens its own details.
            card.MouseLeftButtonDown += (s, e) => ShowAppointmentDetails(appointment);
            
            return card;
        }

        /// <summary>
        /// Shows the details as an info toast rather than a dialog, with fixed fallbacks for a
        /// missing client name or notes.
        /// </summary>
        private void ShowAppointmentDetails(Appointment appointment)
        {
            ToastService.Info(
                $"مراجع: {appointment.Client?.FullName ?? "نامشخص"}\n" +
                $"ساعت: {appointment.TimeDisplay}\n" +
                $"وضعیت: {appointment.StatusDisplay}\n" +
                $"یادداشت: {appointment.Notes ?? "-"}");
        }

        private void UpdateDateDisplay()
        {
            DayNameText.Text = PersianCalendarHelper.GetPersianDayName(_selectedDate);
            DateText.Text = PersianCalendarHelper.FormatDayMonth(_selectedDate) + " " + PersianCalendarHelper.ToPersianDigits(PersianCalendarHelper.GetPersianYear(_selectedDate));
        }

        private void UpdateAppointmentCount()
        {
            // Counts every non-cancelled appointment loaded for the day, ignoring the room filter.
            // It runs only after a load, so filter clicks do not change it.
            var count = _appointments.Count(a => a.Status != "cancelled");
            AppointmentCountText.Text = PersianCalendarHelper.ToPersianDigits(count) + " نوبت";
        }

        /// <summary>
        /// Shown at the start of every load and hidden only by the newest one, as enforced in
        /// LoadAppointmentsAsync.
        /// </summary>
        private void SetLoading(bool isLoading)
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PrevDay_Click(object sender, RoutedEventArgs e)
        {
            // Changing the date and then reloading is fire-and-forget; quick clicks can start
            // overlapping loads, and only the most recently started one sets the lists.
            _selectedDate = _selectedDate.AddDays(-1);
            _ = LoadAppointmentsAsync();
        }

        private void NextDay_Click(object sender, RoutedEventArgs e)
        {
            // Same fire-and-forget reload as the previous-day button, moving forward one day.
            _selectedDate = _selectedDate.AddDays(1);
            _ = LoadAppointmentsAsync();
        }

        private void Today_Click(object sender, RoutedEventArgs e)
        {
            // Jumps to the clinic clock's current date rather than the machine date, then reloads.
            _selectedDate = ClinicClock.Today;
            _ = LoadAppointmentsAsync();
        }

        private void AddAppointment_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given this view's services and starts on the day being shown.
            // ShowDialog blocks until it closes, and the grid is reloaded only if an appointment
            // was created.
            var dialog = new NewAppointmentDialog(_appointmentService, _clientService, _roomService, _clinicService)
            {
                Owner = Window.GetWindow(this)
            };
            
            dialog.DatePicker.SelectedDate = _selectedDate;
            var result = dialog.ShowDialog();
            
            if (result == true && dialog.CreatedAppointment != null)
            {
                _ = LoadAppointmentsAsync();
                ToastService.Success("نوبت جدید برای " + (dialog.CreatedAppointment.Client?.FullName ?? "مراجع") + " ثبت شد.");
            }
        }
    }
}
