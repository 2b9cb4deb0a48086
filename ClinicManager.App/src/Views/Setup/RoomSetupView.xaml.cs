/*
 * Lets the user build the clinic's room list as editable cards, then writes that list back through
 * IRoomService. On load the stored rooms are shown in DisplayOrder, or one default room if none
 * exist or loading fails. Each card is built in code and tracked in _roomEntries alongside
 * RoomsPanel, so both must always be changed together. Continue stays enabled only while every
 * name is non-blank. Saving deletes stored rooms missing from the list, updates those that carry
 * an Id, creates the rest, and numbers DisplayOrder from 1 in list order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Setup;

public partial class RoomSetupView : Window
{
    private readonly IRoomService _roomService;
    /// <summary>
    /// Holds the 1-based position of the most recently added entry, or the list count after a
    /// renumber.
    /// </summary>
    private int _roomCounter = 0;
    /// <summary>
    /// Set only after GetAllAsync succeeds; while false, Continue_Click deletes nothing, so a
    /// failed load cannot lead to stored rooms being removed.
    /// </summary>
    private bool _roomsLoaded;

    /// <summary>
    /// True after a successful save or after Skip; the caller can read it alongside DialogResult.
    /// </summary>
    public bool SetupCompleted { get; private set; }

    // لیست نگهدارنده TextBox های نام اتاق‌ها
    private readonly List<RoomEntry> _roomEntries = new();

    public RoomSetupView(IRoomService roomService)
    {
        InitializeComponent();
        _roomService = roomService;

        MouseLeftButtonDown += (s, e) =>
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };

        Loaded += async (s, e) =>
        {
            // Exceptions from loading are caught inside LoadExistingRoomsAsync, so they do not
            // escape this async handler.
            await LoadExistingRoomsAsync();
        };
    }

    private async Task LoadExistingRoomsAsync()
    {
        try
        {
            var rooms = await _roomService.GetAllAsync();
            _roomsLoaded = true;
            // With no stored rooms, one unsaved default room is shown so the list never starts
            // empty.
            if (rooms.Any())
            {
                // بارگذاری اتاق‌های موجود
                foreach (var room in rooms.OrderBy(r => r.DisplayOrder))
                {
                    // Passing the Id marks the entry as stored, so saving updates that room
                    // instead of creating a new one.
                    AddRoomEntry(room.Name, room.Id);
                }
            }
            else
            {
                // اتاق پیش‌فرض
                AddRoomEntry("اتاق ۱");
            }

            UpdateRoomCount();
            ValidateForm();
        }
        catch (Exception ex)
        {
            // Fallback after a failed load: the default room has no Id and will be created on
            // save. ShowError runs last, and the next ValidateForm call (any text change)
            // collapses the message again.
            AddRoomEntry("اتاق ۱");
            UpdateRoomCount();
            ShowError("خطا در بارگذاری اتاق‌ها: " + ex.Message);
        }
    }

    #region Add/Remove Rooms

    private void AddRoom_Click(object sender, RoutedEventArgs e)
    {
        // The default name follows the list count, not the existing names: after removing room 2
        // of "اتاق ۱, ۲, ۳", the new room is named "اتاق ۳" again, and Continue_Click rejects the
        // duplicate until it is renamed.
        int newIndex = _roomEntries.Count + 1;
        AddRoomEntry($"اتاق {newIndex}");
        UpdateRoomCount();
        ValidateForm();
    }

    private void AddRoomEntry(string defaultName, int? existingId = null)
    {
        // Count + 1 is the new entry's 1-based position, which is shown in its number circle.
        _roomCounter = _roomEntries.Count + 1;

        var entry = new RoomEntry
        {
            Id = existingId,
            Index = _roomCounter
        };

        // کارت اتاق
        var card = new Border
        {
            Background = ThemeBrush.Get("CardBrush", 0xFFFFFF),
            BorderBrush = ThemeBrush.Get("BorderBrush", 0xE5E5E5),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ThemeBrush.GetColor("ShadowColor", 0x1A2B3C),
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.05
            }
        };

        // Three columns: a fixed 36 px column for the number, star width for the name box, and
        // auto width for the delete button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // شماره اتاق
        var numberCircle = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Center
        };
        numberCircle.Background = new System.Windows.Media.LinearGradientBrush(
            ThemeBrush.GetColor("PrimaryDarkColor", 0x00598A),
            ThemeBrush.GetColor("PrimaryColor", 0x0069A8),
            45);

        var numberText = new TextBlock
        {
            Text = _roomCounter.ToString(),
            Foreground = ThemeBrush.Get("TextOnPrimaryBrush", 0xFFFFFF),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        numberCircle.Child = numberText;
        Grid.SetColumn(numberCircle, 0);

        // نام اتاق
        var textBox = new TextBox
        {
            Text = defaultName,
            FontSize = 14,
            Padding = new Thickness(12, 10, 12, 10),
            BorderBrush = ThemeBrush.Get("BorderBrush", 0xE5E5E5),
            BorderThickness = new Thickness(2),
            Background = ThemeBrush.Get("Gray50Brush", 0xFAFAFA),
            Margin = new Thickness(12, 0, 12, 0),
            Foreground = ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0A)
        };

        // استایل روی‌برو برای TextBox
        var template = new ControlTemplate(typeof(TextBox));
        var border = new FrameworkElementFactory(typeof(Border));
        // The template binds Background, BorderBrush and BorderThickness to the TextBox, so the
        // focus handlers below that swap BorderBrush change what is actually drawn.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(TextBox.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(TextBox.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(TextBox.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
        // A TextBox template needs a part named PART_ContentHost to host its editable text;
        // without it no text is shown.
        scrollViewer.Name = "PART_ContentHost";
        scrollViewer.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        border.AppendChild(scrollViewer);
        template.VisualTree = border;
        textBox.Template = template;

        // Subscribed after Text was set in the initializer, so building the card does not itself
        // trigger validation.
        textBox.TextChanged += (s, ev) => ValidateForm();
        textBox.GotFocus += (s, ev) => textBox.BorderBrush = ThemeBrush.Get("BorderFocusBrush", 0x0084D1);
        textBox.LostFocus += (s, ev) => textBox.BorderBrush = ThemeBrush.Get("BorderBrush", 0xE5E5E5);

        entry.TextBox = textBox;
        Grid.SetColumn(textBox, 1);

        // دکمه حذف
        var deleteBtn = new Button
        {
            Width = 34,
            Height = 34,
            Background = ThemeBrush.Get("ErrorLightBrush", 0xFEE9EA),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };
        var deleteTemplate = new ControlTemplate(typeof(Button));
        var deleteBorder = new FrameworkElementFactory(typeof(Border));
        deleteBorder.Name = "deleteBorder";
        deleteBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        deleteBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        deleteBorder.SetValue(FrameworkElement.WidthProperty, 34.0);
        deleteBorder.SetValue(FrameworkElement.HeightProperty, 34.0);
        var deleteText = new FrameworkElementFactory(typeof(TextBlock));
        deleteText.SetValue(TextBlock.TextProperty, "\uE894");
        deleteText.SetValue(TextBlock.FontFamilyProperty, AppIcons.Font);
        deleteText.SetValue(TextBlock.FontSizeProperty, 14.0);
        deleteText.SetValue(TextBlock.ForegroundProperty, ThemeBrush.Get("ErrorTextBrush", 0xE7000B));
        deleteText.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        deleteText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        deleteBorder.AppendChild(deleteText);
        deleteTemplate.VisualTree = deleteBorder;
        deleteBtn.Template = deleteTemplate;
        deleteBtn.MouseEnter += (s, ev) => deleteBtn.Background = ThemeBrush.GetWithAlpha("ErrorTextBrush", 0xE7000B, 56);
        deleteBtn.MouseLeave += (s, ev) => deleteBtn.Background = ThemeBrush.Get("ErrorLightBrush", 0xFEE9EA);
        // The closure captures this entry and card, so removal targets them whatever their
        // position becomes later.
        deleteBtn.Click += (s, ev) => RemoveRoomEntry(entry, card);
        Grid.SetColumn(deleteBtn, 2);

        grid.Children.Add(numberCircle);
        grid.Children.Add(textBox);
        grid.Children.Add(deleteBtn);

        card.Child = grid;
        entry.Card = card;
        _roomEntries.Add(entry);
        // Inserting at Count appends, keeping the panel order identical to _roomEntries, which
        // RenumberRooms and saving rely on.
        RoomsPanel.Children.Insert(RoomsPanel.Children.Count, card);

        // Deferred to Loaded priority so the new card has been laid out before it is scrolled into
        // view.
        card.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            card.BringIntoView();
        });
    }

    private void RemoveRoomEntry(RoomEntry entry, Border card)
    {
        // At least one room must remain, so removing the last card is refused with an error.
        if (_roomEntries.Count <= 1)
        {
            ShowError("حداقل یک اتاق باید وجود داشته باشد");
            return;
        }

        _roomEntries.Remove(entry);
        RoomsPanel.Children.Remove(card);
        UpdateRoomCount();
        // Runs after the removal so the remaining circles read 1..n again.
        RenumberRooms();
        ValidateForm();
    }

    private void RenumberRooms()
    {
        int order = 1;
        foreach (var entry in _roomEntries)
        {
            entry.Index = order;

            // بروزرسانی دایره شماره
            if (entry.Card?.Child is Grid grid)
            {
                // The number circle is the only Border among the grid's children (the name box and
                // delete button are other types), so the first Border match is it.
                foreach (UIElement child in grid.Children)
                {
                    if (child is Border circle && circle.Child is TextBlock tb)
                    {
                        tb.Text = order.ToString();
                        break;
                    }
                }
            }

            order++;
        }

        // Keeps _roomCounter consistent with the shortened list; AddRoomEntry recomputes it in any
        // case.
        _roomCounter = _roomEntries.Count;
    }

    private void UpdateRoomCount()
    {
        RoomCountText.Text = $"تعداد اتاق‌ها: {ToPersianNumber(_roomEntries.Count)}";
    }

    private static string ToPersianNumber(int number)
    {
        char[] persian = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
        // Each ASCII digit is mapped by its offset from '0' and other characters pass through, so
        // -12 becomes "-۱۲".
        return new string(number.ToString().Select(c =>
            char.IsDigit(c) ? persian[c - '0'] : c).ToArray());
    }

    #endregion

    #region Validation

    private void ValidateForm()
    {
        // Any visible error is hidden on every validation pass, including on each keystroke.
        ErrorBorder.Visibility = Visibility.Collapsed;

        bool allFilled = _roomEntries.All(e =>
            e.TextBox != null && !string.IsNullOrWhiteSpace(e.TextBox.Text));

        // All returns true for an empty list, so the count check is what keeps Continue disabled
        // when there are no rooms.
        ContinueButton.IsEnabled = allFilled && _roomEntries.Count > 0;
    }

    #endregion

    #region Helpers

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Disables Continue and Add while saving; turning loading off re-enables Continue without
    /// rerunning validation.
    /// </summary>
    private void SetLoading(bool isLoading)
    {
        LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ContinueButton.IsEnabled = !isLoading;
        AddRoomButton.IsEnabled = !isLoading;
    }

    #endregion

    #region Button Handlers

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_roomEntries.Count == 0)
        {
            ShowError("حداقل یک اتاق اضافه کنید");
            return;
        }

        // بررسی نام‌های تکراری
        var names = _roomEntries.Where(r => r.TextBox != null)
            .Select(r => r.TextBox!.Text.Trim()).ToList();
        // Names are compared after trimming with the default case-sensitive comparer, so " اتاق ۱"
        // and "اتاق ۱" clash, but names differing only in letter case do not.
        if (names.Distinct().Count() != names.Count)
        {
            ShowError("نام اتاق‌ها نباید تکراری باشد");
            return;
        }

        SetLoading(true);
        ErrorBorder.Visibility = Visibility.Collapsed;

        try
        {
            // ذخیره اتاق‌ها
            var existingRooms = await _roomService.GetAllAsync();
            // Stored rooms are fetched again here rather than reused from the load, so updates
            // apply to current stored objects.
            var currentIds = _roomEntries.Where(f => f.Id.HasValue).Select(l => l.Id!.Value).ToHashSet();

            // حذف اتاق‌های حذف شده
            foreach (var room in existingRooms)
            {
                // Any stored room whose Id is absent from the list was removed by the user and is
                // deleted before the remaining rooms are written.
                if (_roomsLoaded && !currentIds.Contains(room.Id))
                {
                    await _roomService.DeleteAsync(room.Id);
                }
            }

            // ایجاد/بروزرسانی اتاق‌ها
            int order = 1;
            foreach (var entry in _roomEntries)
            {
                // The fallback name uses the list position; every entry built by AddRoomEntry has
                // a TextBox, so the fallback is not reached for those entries.
                var name = entry.TextBox?.Text.Trim() ?? $"اتاق {order}";

                if (entry.Id.HasValue)
                {
                    // بروزرسانی
                    var existing = existingRooms.FirstOrDefault(r => r.Id == entry.Id.Value);
                    // An Id no longer found among the stored rooms is skipped without creating a
                    // replacement.
                    if (existing != null)
                    {
                        existing.Name = name;
                        existing.DisplayOrder = order;
                        existing.UpdatedAt = ClinicClock.Now;
                        await _roomService.UpdateAsync(existing);
                    }
                }
                else
                {
                    // ایجاد جدید
                    var room = new Room
                    {
                        Name = name,
                        DisplayOrder = order,
                        IsActive = true,
                        CreatedAt = ClinicClock.Now,
                        UpdatedAt = ClinicClock.Now
                    };
                    await _roomService.CreateAsync(room);
                }

                // order advances for every entry, so DisplayOrder ends up as 1..n in the same
                // order as the cards on screen.
                order++;
            }

            SetupCompleted = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Writes made before the failure are not undone here, and the window stays open for
            // another try.
            ShowError("خطا در ذخیره: " + ex.Message);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// Closes with a positive result and SetupCompleted set, without saving any edits.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SetupCompleted = true;
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closes with a negative result; SetupCompleted stays false.
        DialogResult = false;
        Close();
    }

    #endregion
}

/// <summary>
/// Ties one room card's controls to its stored Id; Id is null for rooms not yet saved.
/// </summary>
internal class RoomEntry
{
    public int? Id { get; set; }
    public int Index { get; set; }
    public TextBox? TextBox { get; set; }
    public Border? Card { get; set; }
}
