/*
 * Runs a WPF dialog that sells a session package: the user picks a client and plan, edits one grid
 * row per session, gets a quote from PackagePlanService, confirms full payment and then saves.
 * LoadAsync fills the pickers, therapists, rooms and an optional presence schedule; choosing a
 * plan rebuilds the rows through ResetRows. Any edit to an input calls InvalidateQuote, which
 * drops the quote, disables saving and unticks the paid box. So the order is always edit, quote,
 * tick paid, save. quoteGeneration discards quotes that were overtaken by edits, and operationId
 * changes whenever the data that would be sold changes.
 */
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using ClinicManager.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;

namespace ClinicManager.App.Views.Payments;

public sealed class PackageSaleDialog : Window
{
    private readonly PackagePlanService service;
    /// <summary>
    /// Client passed by the caller; when set, LoadAsync preselects the matching client and disables
    /// the client picker.
    /// </summary>
    private readonly Client? lockedClient;
    /// <summary>
    /// Sent with the sale request. It is renewed on every invalidation and on payment method or
    /// reference edits, so a retried save with unchanged inputs sends the same id.
    /// </summary>
    private Guid operationId = Guid.NewGuid();
    /// <summary>
    /// Latest quote matching the current inputs, or null. Saving needs it non-null and free of
    /// conflicts.
    /// </summary>
    private PackageSaleQuote? quote;
    /// <summary>
    /// Incremented by every InvalidateQuote. QuoteAsync compares it before and after its await to
    /// drop results for inputs that have since changed.
    /// </summary>
    private int quoteGeneration;
    /// <summary>
    /// Set only while SaveAsync runs. It blocks a second save and any quote during that time.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Package returned by SellAsync, available to the caller after the dialog closes with a true
    /// result.
    /// </summary>
    public SessionPackage? SavedPackage { get; private set; }
    public ComboBox ClientInput { get; } = new() { DisplayMemberPath = "FullName", MinWidth = 220, Height = 42, IsTextSearchEnabled = true };
    public ComboBox PlanInput { get; } = new() { DisplayMemberPath = "Name", MinWidth = 220, Height = 42 };
    public ComboBox MethodInput { get; } = new() { Height = 42, Width = 150, DisplayMemberPath = "Display", SelectedValuePath = "Value" };
    public TextBox ReferenceInput { get; } = new() { Height = 42, Width = 180, MaxLength = 100 };
    public TextBlock StatusText { get; } = PackageUi.Text("در حال دریافت قالب‌ها…", 14, false);
    public TextBlock SummaryText { get; } = PackageUi.Text("روز و ساعت همه جلسه‌ها را مشخص کنید.", 17, true);
    public CheckBox PaidInput { get; } = new() { Content = "کل مبلغ بالا دریافت شد", Margin = new Thickness(4, 8, 4, 8) };
    public Button SaveButton { get; }
    public DataGrid RowsGrid { get; } = new()
    {
        AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        RowHeight = double.NaN, MinRowHeight = 100,
        HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 220,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    /// <summary>
    /// One editable row per plan session, bound to RowsGrid. ResetRows rebuilds it and QuoteAsync
    /// writes results into it by index.
    /// </summary>
    public ObservableCollection<PackageSaleEditRow> Rows { get; } = [];
    private List<Therapist> therapists = [];
    /// <summary>
    /// Optional presence lookup. It stays null when loading it fails, and rows are then built
    /// without a presence function.
    /// </summary>
    private LocalPresenceSchedule? presence;
    private List<Room> rooms = [];
    public PackageSaleDialog(PackagePlanService service, Client? client = null)
    {
        this.service = service; lockedClient = client;
        PackageUi.Window(this, "فروش پکیج", 1180, 720);
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var top = new StackPanel();
        top.Children.Add(PackageUi.Text("فروش پکیج", 24, true));
        top.Children.Add(PackageUi.Text("هر جلسه یک نوبت با تخفیف جداگانه است. کل مبلغ را هنگام ثبت دریافت کنید.", 14, false));
        var pickers = new WrapPanel();
        pickers.Children.Add(Field("مراجع", ClientInput));
        pickers.Children.Add(Field("قالب پکیج", PlanInput));
        pickers.Children.Add(PackageUi.Button("هفتگی مثل جلسه ۱", (_, _) => CopyFirstWeekly()));
        top.Children.Add(pickers); top.Children.Add(StatusText);
        root.Children.Add(top);
        RowsGrid.SetValue(Grid.RowProperty, 1); root.Children.Add(RowsGrid);
        RowsGrid.ItemsSource = Rows;
        // The row style is based on the theme's DataGridRow style, if one is found. The
        // HasConflict trigger recolours rows that the quote or a failed sale reports as
        // conflicting.
        var rowStyle = new Style(typeof(DataGridRow), TryFindResource(typeof(DataGridRow)) as Style);
        rowStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, double.NaN));
        rowStyle.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("CardBrush")));
        rowStyle.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")));
        var conflictTrigger = new DataTrigger { Binding = new Binding("HasConflict"), Value = true };
        conflictTrigger.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("InputErrorBackgroundBrush")));
        conflictTrigger.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("ErrorTextBrush")));
        rowStyle.Triggers.Add(conflictTrigger);
        RowsGrid.RowStyle = rowStyle;
        // Cells take their colours from the parent row, so the conflict colours show through.
        // Otherwise the cell's own style would hide them.
        var cellStyle = new Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }));
        cellStyle.Setters.Add(new Setter(ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }));
        RowsGrid.CellStyle = cellStyle;
        RowsGrid.Columns.Add(new DataGridTextColumn { Header = "جلسه", Binding = new Binding("Ordinal"), IsReadOnly = true, Width = 54 });
        RowsGrid.Columns.Add(TemplateColumn("روز", typeof(PersianDatePicker), "SelectedDate", "Date", 170));
        // PropertyChanged updates push each keystroke into the row, which triggers invalidation at
        // once rather than on cell exit.
        RowsGrid.Columns.Add(new DataGridTextColumn { Header = "از ساعت", Binding = new Binding("Start") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 76 });
        RowsGrid.Columns.Add(new DataGridTextColumn { Header = "تا ساعت", Binding = new Binding("End") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 76 });
        RowsGrid.Columns.Add(PresenceColumn());
        RowsGrid.Columns.Add(ComboColumn("اتاق", "Rooms", "Room", "Name", 110));
        RowsGrid.Columns.Add(ComboColumn("خدمت", "Services", "Service", "Name", 140));
        var resultStyle = new Style(typeof(TextBlock));
        resultStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        resultStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        resultStyle.Setters.Add(new Setter(MarginProperty, new Thickness(4)));
        RowsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "مبلغ و وضعیت", Binding = new Binding("Result"), ElementStyle = resultStyle, IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 170
        });

        var bottom = new StackPanel(); bottom.Children.Add(SummaryText);
        var payment = new WrapPanel();
        payment.Children.Add(Field("روش دریافت", MethodInput));
        payment.Children.Add(Field("شماره پیگیری (اختیاری)", ReferenceInput));
        bottom.Children.Add(payment); bottom.Children.Add(PaidInput);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(PackageUi.Button("محاسبه و بررسی ساعت‌ها", async (_, _) => await QuoteAsync()));
        SaveButton = PackageUi.Button("دریافت مبلغ و ثبت پکیج", async (_, _) => await SaveAsync(), true);
        SaveButton.MinWidth = 330; SaveButton.IsEnabled = false;
        actions.Children.Add(SaveButton);
        actions.Children.Add(PackageUi.Button("بستن", (_, _) => Close()));
        bottom.Children.Add(actions);
        bottom.SetValue(Grid.RowProperty, 2);
        root.Children.Add(bottom);
        Content = root;

        // SelectedValuePath is Value, so SelectedValue holds the code string that SaveAsync passes
        // on.
        MethodInput.ItemsSource = new[] { new ClinicOption("cash", "نقدی"), new ClinicOption("card", "کارت"),
            new ClinicOption("pos", "کارتخوان"), new ClinicOption("transfer", "انتقال بانکی") };
        MethodInput.SelectedValue = "cash";
        // Ticking or unticking the paid box only re-evaluates the save button. It never
        // invalidates the quote.
        PaidInput.Checked += (_, _) => RefreshSave(); PaidInput.Unchecked += (_, _) => RefreshSave();
        PlanInput.SelectionChanged += (_, _) => ResetRows(); ClientInput.SelectionChanged += (_, _) => InvalidateQuote();
        // Method and reference changes don't affect the price, so they renew operationId but keep
        // the quote.
        MethodInput.SelectionChanged += (_, _) => operationId = Guid.NewGuid();
        ReferenceInput.TextChanged += (_, _) => operationId = Guid.NewGuid();
        Loaded += async (_, _) => await LoadAsync();
    }

    private static StackPanel Field(string label, UIElement input) => new()
    { Margin = new Thickness(0, 0, 16, 8), Children = { PackageUi.Text(label, 12, false), input } };
    /// <summary>
    /// Builds a cell template with a two-way binding. For PersianDatePicker it binds SelectedDate,
    /// and for any other control it binds TextBox.Text.
    /// </summary>
    private static DataGridTemplateColumn TemplateColumn(string title, Type control, string property, string binding, double width)
    {
        var factory = new FrameworkElementFactory(control);
        var bindingProperty = control == typeof(PersianDatePicker) ? PersianDatePicker.SelectedDateProperty : TextBox.TextProperty;
        factory.SetBinding(bindingProperty, new Binding(binding) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        factory.SetValue(MarginProperty, new Thickness(3));
        return new DataGridTemplateColumn { Header = title, CellTemplate = new DataTemplate { VisualTree = factory }, Width = width };
    }
    /// <summary>
    /// Each row supplies its own items list, so the selection binds to an object from that row's
    /// list.
    /// </summary>
    private static DataGridTemplateColumn ComboColumn(string title, string items, string selected, string display, double width)
    {
        var factory = new FrameworkElementFactory(typeof(ComboBox));
        factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items));
        factory.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        factory.SetValue(ItemsControl.DisplayMemberPathProperty, display); factory.SetValue(MarginProperty, new Thickness(3));
        return new DataGridTemplateColumn { Header = title, CellTemplate = new DataTemplate { VisualTree = factory }, Width = width };
    }
    /// <summary>
    /// Cell with a therapist combo over a presence note. The combo shows each choice's Label and
    /// writes the choice's Model into the row's Therapist property.
    /// </summary>
    private static DataGridTemplateColumn PresenceColumn()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var combo = new FrameworkElementFactory(typeof(ComboBox));
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("TherapistChoices"));
        combo.SetValue(ItemsControl.DisplayMemberPathProperty, "Label");
        combo.SetValue(Selector.SelectedValuePathProperty, "Model");
        combo.SetBinding(Selector.SelectedValueProperty, new Binding("Therapist") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        panel.AppendChild(combo);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("PresenceText"));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap); text.SetValue(TextBlock.FontSizeProperty, 11.0);
        panel.AppendChild(text);
        return new DataGridTemplateColumn { Header = "درمانگر و حضور", CellTemplate = new DataTemplate { VisualTree = panel }, Width = 190 };
    }
    /// <summary>
    /// Loads the service options first. Any failure in that part is shown in StatusText instead of
    /// being thrown.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var options = await service.OptionsAsync();
            therapists = options.Therapists;
            // A failure in the presence schedule is swallowed on its own, so the dialog still
            // works, just without presence data.
            try
            {
                // The context is disposed when this inner block ends.
                using var db = App.Current.GetService<IDbContextFactory<ClinicDbContext>>().CreateDbContext();
                presence = await LocalPresenceSchedule.LoadAsync(db);
            }
            catch { presence = null; }
            ClientInput.ItemsSource = options.Clients;
            // Matches by Id, because the locked client object may not be the same instance as the
            // one in the loaded list.
            ClientInput.SelectedItem = lockedClient == null ? null : options.Clients.FirstOrDefault(c => c.Id == lockedClient.Id);
            ClientInput.IsEnabled = lockedClient == null;
            rooms = options.Rooms;
            PlanInput.ItemsSource = await service.PlansAsync(true);
            StatusText.Text = PlanInput.Items.Count == 0 ? "قالب فعالی ندارید. مدیر می‌تواند از بخش قالب‌ها یک قالب بسازد." : "قالب را انتخاب کنید و روزهای جلسه را مشخص کنید.";
        }
        catch (Exception exception) { StatusText.Text = PackageUi.Error(exception); }
    }
    /// <summary>
    /// Rebuilds the rows for the selected plan. With no plan selected the grid stays empty and the
    /// quote is still invalidated.
    /// </summary>
    private void ResetRows()
    {
        Rows.Clear();
        if (PlanInput.SelectedItem is SessionPackagePlan plan)
            for (var i = 0; i < plan.SessionCount; i++)
            {
                // Default dates fall weekly from tomorrow. For a 3-session plan i = 0, 1, 2 gives
                // today+1, today+8 and today+15.
                var row = new PackageSaleEditRow(i + 1, therapists, rooms, presence == null ? null : new Func<int, DateTime, TherapistDayPresence>(presence.For))
                { Date = ClinicClock.Today.AddDays(1 + i * 7) };
                // Changes to Result, HasConflict, PresenceText and TherapistChoices are outputs,
                // set for example by ShowResult, and must not invalidate the quote that produced
                // them. Any other property change is treated as an input edit.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(PackageSaleEditRow.Result)
                        && e.PropertyName != nameof(PackageSaleEditRow.HasConflict)
                        && e.PropertyName != nameof(PackageSaleEditRow.PresenceText)
                        && e.PropertyName != nameof(PackageSaleEditRow.TherapistChoices))
                    {
                        // Picking a therapist on the first row fills only the later rows that
                        // still have none. Rows that already have a therapist keep it.
                        if (Rows.Count > 0 && ReferenceEquals(row, Rows[0]) && e.PropertyName == nameof(PackageSaleEditRow.Therapist))
                            foreach (var r in Rows.Skip(1).Where(r => r.Therapist == null)) r.Therapist = row.Therapist;
                        InvalidateQuote();
                    }
                };
                Rows.Add(row);
            }
        InvalidateQuote();
    }
    /// <summary>
    /// Copies row 1's therapist, room, service and times to every later row, with dates one week
    /// apart: row i gets the first date plus i*7 days, or null if row 1 has no date.
    /// </summary>
    public void CopyFirstWeekly()
    {
        if (Rows.Count == 0) return;
        var first = Rows[0];
        for (var i = 1; i < Rows.Count; i++)
        {
            Rows[i].Therapist = first.Therapist; Rows[i].Room = first.Room;
            // Each row has its own Services list, so the service is matched by Key. When no entry
            // has the same Key, the row's service becomes null.
            Rows[i].Service = Rows[i].Services.FirstOrDefault(s => s.Key == first.Service?.Key);
            Rows[i].Date = first.Date?.AddDays(i * 7); Rows[i].Start = first.Start; Rows[i].End = first.End;
        }
    }
    private void InvalidateQuote() { quoteGeneration++; quote = null; operationId = Guid.NewGuid(); SaveButton.IsEnabled = false; PaidInput.IsChecked = false; }
    /// <summary>
    /// Save is enabled only with a conflict-free quote and the paid box ticked, which
    /// InvalidateQuote clears.
    /// </summary>
    private void RefreshSave() { SaveButton.IsEnabled = quote is { HasConflicts: false } && PaidInput.IsChecked == true; }
    private PackageSaleRow[] BuildRows() => [.. Rows.Select(r => r.ToRequest())];
    /// <summary>
    /// Requests a quote for the current rows and shows per-row results, totals and status. Errors,
    /// including a missing client or plan, end up in StatusText with the quote cleared.
    /// </summary>
    public async Task QuoteAsync()
    {
        if (busy) return;
        SaveButton.IsEnabled = false;
        try
        {
            // Commits any cell and row still being edited, so BuildRows reads the values on screen
            // and not the values before the edit.
            RowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RowsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var plan = PlanInput.SelectedItem as SessionPackagePlan ?? throw new InvalidOperationException("مراجع و قالب پکیج را انتخاب کنید");
            var client = ClientInput.SelectedItem as Client ?? throw new InvalidOperationException("مراجع و قالب پکیج را انتخاب کنید");
            var generation = quoteGeneration;
            var result = await service.QuoteAsync(plan.Id, plan.Version, client.Id, BuildRows());
            // The inputs changed while the quote was computed, so this result is stale. Dropping
            // it keeps the quote cleared by InvalidateQuote.
            if (generation != quoteGeneration) return;
            quote = result;
            // Results are applied by position, so quote row i belongs to Rows[i], in the order
            // BuildRows sent them.
            for (var i = 0; i < Rows.Count; i++) Rows[i].ShowResult(quote.Rows[i]);
            SummaryText.Text = $"جمع {PackageUi.Money(quote.TotalGross)}   •   تخفیف {PackageUi.Money(quote.TotalDiscount)}   •   دریافت {PackageUi.Money(quote.TotalFinal)}";
            StatusText.Text = quote.HasConflicts ? "ردیف دارای تداخل را تغییر دهید." : "همه ساعت‌ها آزاد است. دریافت کامل مبلغ را تأیید کنید.";
            SaveButton.Content = $"دریافت {PackageUi.Money(quote.TotalFinal)} و ثبت پکیج";
            RefreshSave();
        }
        catch (Exception exception) { quote = null; StatusText.Text = PackageUi.Error(exception); }
    }
    /// <summary>
    /// Repeats the save-button conditions as a guard, then disables the whole window content while
    /// SellAsync runs.
    /// </summary>
    public async Task SaveAsync()
    {
        if (busy || quote == null || quote.HasConflicts || PaidInput.IsChecked != true) return;
        busy = true; ((UIElement)Content).IsEnabled = false; SaveButton.IsEnabled = false;
        try
        {
            var plan = (SessionPackagePlan)PlanInput.SelectedItem;
            var client = (Client)ClientInput.SelectedItem;
            // The amount sent is the quoted final total. A blank reference is sent as null and any
            // other reference is trimmed.
            var saved = await service.SellAsync(new PackageSaleRequest(operationId, plan.Id, plan.Version, client.Id,
                BuildRows(), quote.TotalFinal, (string)MethodInput.SelectedValue,
                string.IsNullOrWhiteSpace(ReferenceInput.Text) ? null : ReferenceInput.Text.Trim(), null));
            // Setting DialogResult closes a dialog shown modally, and the caller then reads
            // SavedPackage.
            SavedPackage = saved; DialogResult = true;
        }
        catch (PackageRowConflictException conflict)
        {
            // A conflict at sale time makes the quote invalid. Each reported row, addressed by its
            // Index, shows its conflict. Saving stays disabled because quote is null, so the user
            // must edit and quote again.
            quote = null; foreach (var row in conflict.Rows) Rows[row.Index].ShowResult(row);
            StatusText.Text = PackageUi.Error(conflict);
        }
        catch (Exception exception) { StatusText.Text = PackageUi.Error(exception); RefreshSave(); }
        finally { busy = false; ((UIElement)Content).IsEnabled = true; }
    }
}
