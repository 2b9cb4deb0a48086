using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Controls;

/// <summary>
/// انتخاب مشاور با جستجو در نام و تخصص؛ خطای بارگذاری وقت‌ها به‌جای «وقت آزاد»
/// همان‌جا نمایش داده می‌شود و انتخاب وقت را متوقف می‌کند.
/// </summary>
public partial class TherapistPicker : ComboBox
{
    private TextBox? _search;
    private TextBlock? _status;
    private System.Windows.Controls.Primitives.Popup? _popup;
    private IReadOnlyDictionary<int, TherapistDayPresence>? _presence;
    private DateTime _now;
    private string? _loadError;
    private (double, double) _lastPopupPosition = (double.NaN, double.NaN);

    private const double PopupGap = 4;
    private const double PopupMaxHeight = 480;
    private const double PopupChrome = 78;
    private const double ListBelowMin = 240;

    public static readonly DependencyProperty PopupBoundaryProperty = DependencyProperty.Register(
        nameof(PopupBoundary), typeof(FrameworkElement), typeof(TherapistPicker), new PropertyMetadata(null));

    public FrameworkElement? PopupBoundary { get => (FrameworkElement?)GetValue(PopupBoundaryProperty); set => SetValue(PopupBoundaryProperty, value); }

    public static readonly DependencyProperty SelectedDisplayNameProperty = DependencyProperty.Register(
        nameof(SelectedDisplayName), typeof(string), typeof(TherapistPicker), new PropertyMetadata(""));

    public string SelectedDisplayName => (string)GetValue(SelectedDisplayNameProperty);

    private static string DisplayDigits(string? value) =>
        JalaliDate.ToPersianDigits(InputParsing.ToLatinDigits(value));
    private List<TherapistFirstFreeEntry> _entries = [];

    /// <summary>
    /// حضور مشاوران در تاریخ انتخاب‌شده را تنظیم می‌کند: حاضران بالاتر می‌آیند و غایبان پایین‌تر.
    /// </summary>
    public void SetPresence(IReadOnlyDictionary<int, TherapistDayPresence>? presence)
    {
        _presence = presence;
        RefreshRows();
    }
    public sealed record Row(TherapistFirstFreeEntry Entry, string Label, string Section = "", bool Available = true)
    {
        public Therapist Therapist => Entry.Therapist;
        public string DisplayName => DisplayDigits(Therapist.FullName);
        public string DisplaySpecialty => DisplayDigits(Therapist.SpecialtyDisplay);
        public bool CanFill => Available && Entry.FirstFreeDate.HasValue && Entry.FirstFreeStart.HasValue;
        public string TimeText => Label.Replace("اولین وقت خالی: ", "");
        public string TimeAction => $"انتخاب این وقت: {TimeText}، {DisplayName}";
    }

    public event EventHandler<TherapistFirstFreeEntry>? FirstFreeSelected;  // انتخاب این مشاور با همین وقت

    // دسته‌بندی: ۰ وقت خالی دارد، ۱ تا ۱۴ روز آینده وقت خالی ندارد، ۲ ساعت کاری ثبت نشده.
    internal static int Category(TherapistFirstFreeEntry e) =>
        e.FirstFreeDate == null ? (e.HasOwnAvailability ? 1 : 2) : 0;

    public TherapistPicker()
    {
        InitializeComponent();

        DropDownOpened += (_, _) =>
        {
            FitPopup();
            if (_search is not null) _search.Text = "";
            RefreshRows();
            // فوکوس بعد از پایان بارشدن پاپ‌آپ به جعبه جستجو منتقل می‌شود.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _search?.Focus()));
        };
        // هر بار که چیدمان تغییر کند (به‌ویژه پس از رزولو شدن PopupBoundary به ارتفاع واقعی
        // صفحه) فضای پایین/بالا دوباره محاسبه می‌شود و پاپ‌آپ را دوباره جای‌گذاری می‌کند.
        LayoutUpdated += (_, _) => { if (IsDropDownOpen) FitPopup(); };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _search = GetTemplateChild("PART_Search") as TextBox;
        _results = GetTemplateChild("PART_Results") as ListBox;
        _status = GetTemplateChild("PART_Status") as TextBlock;
        _popup = GetTemplateChild("PART_Popup") as System.Windows.Controls.Primitives.Popup;
        if (_popup is not null)
        {
            _popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
            // Custom placement puts the popup above or below using PopupSpace. The offset is in
            // physical pixels, so DIP gaps are scaled by target.Height / ActualHeight. If
            // ActualHeight is 0, the factor falls back to 1. Above placement shifts up by the full
            // room plus the gap, because the panel height is forced to room when opening upward.
            _popup.CustomPopupPlacementCallback = (size, target, offset) =>
            {
                // target.Height فیزیکی است؛ فاصله‌های درونی این کنترل واحد مستقل (DIP) هستند
                // و باید همین ضریب را اعمال کنند.
                var dip = ActualHeight > 0 ? target.Height / ActualHeight : 1; var (up, room) = PopupSpace(); var y = up ? -(room + PopupGap) * dip : target.Height + PopupGap * dip;
                // In right-to-left layout the origin is the control's right edge, so shifting by
                // -size.Width right-aligns the popup with the control.
                return [new(new Point(FlowDirection == System.Windows.FlowDirection.RightToLeft ? -size.Width : 0, y), System.Windows.Controls.Primitives.PopupPrimaryAxis.None)];
            };
        }
        if (_search is not null)
        {
            _search.TextChanged += (_, _) => RefreshRows();
            _search.PreviewKeyDown += Search_KeyDown;
        }
        if (_results is not null)
        {
            _results.PreviewKeyDown += Search_KeyDown;
            _results.PreviewMouseLeftButtonUp += (_, e) =>
            {
                // دکمه «وقت آزاد» داخل کارت: کلیک سطر را هم برای همان Row اجرا نکند.
                if (FindButton(e.OriginalSource as DependencyObject) is not null) return;
                // فقط کلیک روی خود سطر انتخاب می‌کند، نه روی نوار پیمایش.
                if (e.OriginalSource is not DependencyObject source || ItemsControl.ContainerFromElement(_results, source) is null) return;
                if (_results.SelectedItem is Row row) Select(row);
            };
        }
        RefreshRows();
    }

    internal (bool Up, double MaxHeight) PopupSpace()
    {
        var boundary = PopupBoundary;
        // With no boundary, or before layout gives it a height, the popup always opens downward at
        // the 480 cap.
        if (boundary is null || boundary.ActualHeight <= 0)
            return (false, PopupMaxHeight);
        var origin = boundary.TranslatePoint(new Point(), this).Y;
        var below = origin + boundary.ActualHeight - ActualHeight - 8; var above = -origin - 8;
        // Opens upward only when the space below can't hold the minimum list plus chrome (240 + 78
        // = 318) and there is more space above. With 200 below and 500 above it opens up with
        // MaxHeight 480; with 400 below it stays down.
        var up = below < ListBelowMin + PopupChrome && above > below;
        return (up, Math.Max(0, Math.Min(PopupMaxHeight, up ? above : below)));
    }

    private void FitPopup()
    {
        if (_results is null || GetTemplateChild("PART_Panel") is not FrameworkElement panel) return;
        var (up, room) = PopupSpace();
        // PopupPanel/Border know the chrome. The ListBox receives only whatever remains from
        // the available room after that chrome.
        _results.MaxHeight = Math.Max(44, room - PopupChrome);
        panel.MaxHeight = room;
        panel.Height = up ? room : double.NaN;   // بالاچین بودن خودکار کوتاهتر از تعداد مشاوران را دفع می‌کند
        var position = (PopupBoundary?.TranslatePoint(new Point(), this).Y ?? 0, PopupBoundary?.ActualHeight ?? 0);
        // Re-placing happens only when the boundary's offset or height changes. Without this
        // check, LayoutUpdated would toggle VerticalOffset on every pass and keep re-triggering
        // layout.
        if (_popup is { IsOpen: true } && position != _lastPopupPosition)
        {
            // تغییر کوچک vertical offset جای‌گذاری سفارشی پاپ‌آپ را دوباره اجرا می‌کند
            // تا پاپ‌آپ با موقعیت تازه همگام شود.
            var offset = _popup.VerticalOffset;
            // Toggling between 0 and 0.01 always changes the value, which forces the placement
            // callback to run again.
            _popup.VerticalOffset = offset == 0 ? 0.01 : 0;
            _lastPopupPosition = position;
        }
    }

    private static Button? FindButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button button) return button;
            source = source is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(source) : null;
        }
        return null;
    }

    private ListBox? _results;

    public void SetEntries(IEnumerable<TherapistFirstFreeEntry> entries, DateTime? now = null)
    {
        _now = now ?? ClinicClock.Now;
        _entries = [.. entries];
        _loadError = null;
        var previous = SelectedItem as Therapist;
        var selected = previous?.Id;
        // While this flag is set, OnSelectionChanged still updates SelectedDisplayName but does
        // not raise SelectionChanged. Rebuilding ItemsSource therefore does not report a spurious
        // deselect and reselect of the same therapist.
        _updatingEntries = true;   // OnSelectionChanged پایه در حین بازسازی اجرا نشود
        try
        {
            ItemsSource = _entries.Select(e => e.Therapist).ToList();
            // The previous selection is restored by Id, not by reference, because the new entries
            // may hold different Therapist instances.
            SelectedItem = _entries.FirstOrDefault(e => e.Therapist.Id == selected)?.Therapist;
        }
        finally { _updatingEntries = false; }
        // اگر مشاور انتخاب‌شده در لیست تازه نباشد، حذف انتخاب اعلام می‌شود.
        if (previous is not null && SelectedItem is null)
            base.OnSelectionChanged(new SelectionChangedEventArgs(SelectionChangedEvent,
                new[] { previous }, Array.Empty<object>()));
        RefreshRows();
    }
    private bool _updatingEntries;
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        SetValue(SelectedDisplayNameProperty, DisplayDigits((SelectedItem as Therapist)?.FullName));
        if (!_updatingEntries) base.OnSelectionChanged(e);
    }

    // خطای بارگذاری وقت‌های آزاد، انتخاب «وقت آزاد» را برای همه مسدود می‌کند.
    public void SetLoadError(string? message) { _loadError = message; RefreshRows(); }

    private string Label(TherapistFirstFreeEntry entry)
    {
        if (_loadError is not null) return "وقت خالی در دسترس نیست";
        // A therapist without own availability but with a present, absent or closed status for the
        // day is shown as having no free slot, not as having no working hours.
        if (!entry.HasOwnAvailability) return _presence?.GetValueOrDefault(entry.Therapist.Id)?.Status is "present" or "absent" or "closed" ? "تا ۱۴ روز آینده وقت خالی ندارد" : "ساعت کاری ثبت نشده";
        if (!entry.FirstFreeDate.HasValue) return "تا ۱۴ روز آینده وقت خالی ندارد";
        var date = entry.FirstFreeDate.Value.Date;
        var day = date == _now.Date ? "امروز"
            : date == _now.Date.AddDays(1) ? "فردا"
            : PersianCalendarHelper.FormatFullDate(date);
        // The ! is safe only when the entry's FirstFreeDate and FirstFreeStart are set together. A
        // date without a start would throw here.
        return $"اولین وقت خالی: {day} {PersianCalendarHelper.ToPersianDigits(entry.FirstFreeStart!.Value.ToString(@"hh\:mm"))}";
    }

    private void RefreshRows()
    {
        // SetLoadError می‌تواند پیش از اولین OnApplyTemplate صدا زده شود.
        if (_results is null || _status is null)
            return;
        var query = TherapistFirstFree.SearchKey(_search?.Text);
        // Before SetEntries, rows are built from plain Items with no slot data, so every row falls
        // into category 2.
        var source = _entries.Count > 0 ? _entries
            : Items.Cast<object>().OfType<Therapist>().Select(t => new TherapistFirstFreeEntry(t, null, null, false)).ToList();
        var filtered = source.Where(e => TherapistFirstFree.SearchKey(e.Therapist.FullName + " " + e.Therapist.SpecialtyDisplay + " " + e.Therapist.Specialty).Contains(query))
            .OrderBy(e => _presence?.GetValueOrDefault(e.Therapist.Id)?.Order ?? Category(e))   // حاضران در تاریخ انتخاب‌شده بالا، غایبان ته
            .ToList();
        string[] names = ["وقت خالی دارند", "تا ۱۴ روز آینده وقت خالی ندارند", "ساعت کاری ثبت نشده"];
        var matched = filtered.Select((e, i) => new Row(e, Label(e),
            _presence is null
                ? _loadError is null && (i == 0 || Category(filtered[i - 1]) != Category(e)) ? names[Category(e)] : ""
                : _presence.GetValueOrDefault(e.Therapist.Id)?.Label ?? "برنامه ثبت نشده", _loadError is null)).ToList();
        _results.ItemsSource = matched;
        // The first match is preselected so Enter works right after typing.
        _results.SelectedIndex = matched.Count > 0 ? 0 : -1;
        _status.Text = _loadError ?? (matched.Count == 0 ? "مشاوری با این نام پیدا نشد" : DisplayDigits(matched.Count.ToString()) + " مشاور · " + (_presence is null ? "مرتب شده بر اساس اولین وقت خالی" : "حاضران در تاریخ انتخاب‌شده بالاتر هستند"));
    }

    private void Select(Row row)
    {
        SelectedItem = row.Therapist;
        IsDropDownOpen = false;
        Focus();
    }

    private void FreeTime_Click(object sender, RoutedEventArgs e)
    {
        // _loadError is checked again here as well as through CanFill, because Row objects built
        // before SetLoadError can still be clicked.
        if (sender is Button { Tag: Row row } && row.CanFill && _loadError is null)
        {
            FirstFreeSelected?.Invoke(this, row.Entry);
            Select(row);
            // Handled stops the click from reaching the row's mouse-up handler as a second
            // selection.
            e.Handled = true;
        }
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (_results is null) return;
        if ((e.Key is Key.Return or Key.Space) && FindButton(e.OriginalSource as DependencyObject) is not null)
            return; // «وقت آزاد»: خود دکمه انتخاب می‌کند؛ Enter/Space نباید سطر را هم انتخاب کند.
        if (e.Key == Key.Escape) IsDropDownOpen = false;
        else if (e.Key is Key.Down or Key.Up)
        {
            // The index is clamped to 0 even on an empty list. The ListBox then keeps its
            // selection at -1, and the null check skips scrolling.
            _results.SelectedIndex = Math.Clamp(_results.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, Math.Max(0, _results.Items.Count - 1));
            if (_results.SelectedItem is not null) _results.ScrollIntoView(_results.SelectedItem);
        }
        else if (e.Key == Key.Enter && _results.SelectedItem is Row row) Select(row);
        else return;
        e.Handled = true;
    }
}
