/*
 * Provides a right-to-left WPF editor for a therapist's list of services. The first service's name
 * is edited here, while its fee, duration and shares are passed in by the caller when the catalog
 * is built. LoadCatalog parses a stored catalog string, puts the first item's name in the primary
 * box and adds one editable row per remaining item; the add button appends blank rows. Each row's
 * controls are kept in a Row record in _entries, and its border is kept in _rows; removing a row
 * drops it from both lists. BuildCatalog combines the primary values with every row, serializes
 * them, and returns null when nothing was customized.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.Core.Models;
using NumericUpDown = HandyControl.Controls.NumericUpDown;

namespace ClinicManager.App.Controls;

public sealed class TherapyServicesEditor : UserControl
{
    /// <summary>
    /// Set by LoadCatalog when the stored catalog had any items, so BuildCatalog keeps writing a
    /// catalog even after it is edited back to the default.
    /// </summary>
    private bool _hadCatalog;
    /// <summary>
    /// Optional host callback giving the first service's current clinic share; rows use it to seed
    /// their share fields when an inherit box is unchecked.
    /// </summary>
    public Func<decimal>? GetPrimaryRate { get; set; }
    private readonly TextBox _primaryName = new() { Text = "جلسه مشاوره", MaxLength = 150 };
    private readonly StackPanel _rows = new();
    private readonly List<Row> _entries = [];

    public TherapyServicesEditor()
    {
        FlowDirection = FlowDirection.RightToLeft;
        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "خدمات درمانگر", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 8) });
        AddField(root, "نام خدمت اول", _primaryName);
        root.Children.Add(new TextBlock { Text = "مبلغ، مدت و سهم بالا مربوط به خدمت اول است. در صورت نیاز خدمت دیگری اضافه کنید.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 8) });
        root.Children.Add(_rows);
        var add = new Button
        {
            Content = "افزودن خدمت",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        add.Click += (_, _) =>
        {
            // Caps button-added rows at 19, so this button never takes the list past 20 services
            // with the primary; LoadCatalog adds rows without this check.
            if (_entries.Count < 19)
            {
                AddRow(new TherapyServiceDefinition
                {
                    Key = Guid.NewGuid().ToString(),
                    Name = ""
                });
            }
        };
        root.Children.Add(add);
        Content = root;
    }

    private static void AddField(Panel panel, string label, Control control)
    {
        // Gives the control the same accessible name as its visible label, so screen readers
        // announce the field by that text.
        AutomationProperties.SetName(control, label);
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 3) });
        panel.Children.Add(control);
    }

    public void LoadCatalog(string? raw)
    {
        var items = TherapyServiceDefinition.ParseCatalog(raw);
        _hadCatalog = items.Count > 0;
        // An empty or unparsable catalog yields no items, so the default name is shown and no rows
        // are added.
        _primaryName.Text = items.FirstOrDefault()?.Name ?? "جلسه مشاوره";
        // Both lists are cleared together so _entries and _rows stay in step; reloading replaces
        // rows instead of appending to them.
        _entries.Clear();
        _rows.Children.Clear();
        // The first item is skipped because it is represented by the primary name box and the
        // caller's own fields.
        foreach (var item in items.Skip(1))
        {
            AddRow(item);
        }
    }

    private void AddRow(TherapyServiceDefinition item)
    {
        var container = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.LightGray,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 0)
        };
        var panel = new StackPanel();
        var name = new TextBox { Text = item.Name, MaxLength = 150 };
        var fee = new MoneyBox { Amount = item.SessionFee, Maximum = 1_000_000_000m };
        var duration = new NumericUpDown { Minimum = 15, Maximum = 120, Value = item.DurationMinutes };
        // A null share means the row inherits the first service's share; the spinner then shows 0
        // and stays hidden behind the checked box.
        var rate = new NumericUpDown { Minimum = 0, Maximum = 100, Value = (double)(item.ClinicSharePercent ?? 0) };
        var inheritRate = new CheckBox { Content = "سهم نرخ اول همان سهم خدمت اول باشد", IsChecked = item.ClinicSharePercent is null, Margin = new Thickness(0, 8, 0, 0) };
        var rateField = new StackPanel { Visibility = inheritRate.IsChecked == true ? Visibility.Collapsed : Visibility.Visible };
        AddField(rateField, "سهم کلینیک (%)", rate);
        inheritRate.Checked += (_, _) => rateField.Visibility = Visibility.Collapsed;
        inheritRate.Unchecked += (_, _) =>
        {
            if (GetPrimaryRate is not null)
            {
                // Copies the currently inherited primary share into the spinner, so the user
                // starts from that value instead of 0.
                rate.Value = (double)GetPrimaryRate();
            }
            rateField.Visibility = Visibility.Visible;
        };
        var sameRate = new CheckBox { Content = "نرخ دوم همان نرخ اول باشد", IsChecked = item.SelfBookedClinicSharePercent is null, Margin = new Thickness(0, 8, 0, 0) };
        // Falls back to the row's own share, then 0; for example, second null with own share 30
        // shows 30.
        var second = new NumericUpDown { Minimum = 0, Maximum = 100, Value = (double)(item.SelfBookedClinicSharePercent ?? item.ClinicSharePercent ?? 0) };
        var secondField = new StackPanel { Visibility = sameRate.IsChecked == true ? Visibility.Collapsed : Visibility.Visible };
        AddField(secondField, "سهم نرخ دوم (%)", second);
        sameRate.Checked += (_, _) => secondField.Visibility = Visibility.Collapsed;
        sameRate.Unchecked += (_, _) =>
        {
            // Seeds the second share with the effective first share: the primary share when
            // inherited and the callback is set, otherwise the row's spinner value.
            second.Value = inheritRate.IsChecked == true && GetPrimaryRate is not null ? (double)GetPrimaryRate() : rate.Value;
            secondField.Visibility = Visibility.Visible;
        };
        AddField(panel, "نام خدمت", name);
        AddField(panel, "مبلغ جلسه (تومان)", fee);
        AddField(panel, "مدت جلسه (دقیقه)", duration);
        panel.Children.Add(inheritRate);
        panel.Children.Add(rateField);
        panel.Children.Add(sameRate);
        panel.Children.Add(secondField);
        var remove = new Button
        {
            Content = "حذف این خدمت",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var row = new Row(item.Key, name, fee, duration, rate, inheritRate, sameRate, second, container);
        remove.Click += (_, _) =>
        {
            // The handler captures this exact Row and its border, removing both so serialization
            // and display agree.
            _entries.Remove(row);
            _rows.Children.Remove(container);
        };
        panel.Children.Add(remove);
        _entries.Add(row);
        container.Child = panel;
        _rows.Children.Add(container);
    }
    public string? BuildCatalog(decimal primaryFee, int primaryDuration, decimal primaryRate, decimal? primarySecond)
    {
        // Null means no catalog is stored: nothing was loaded, no rows were added, and the primary
        // name is still the default.
        if (!_hadCatalog && _entries.Count == 0 && _primaryName.Text.Trim() == "جلسه مشاوره")
        {
            return null;
        }
        var items = new List<TherapyServiceDefinition>
        {
            new()
            {
                Name = _primaryName.Text.Trim(),
                SessionFee = primaryFee,
                DurationMinutes = primaryDuration,
                ClinicSharePercent = primaryRate,
                SelfBookedClinicSharePercent = primarySecond
            }
        };
        // Rows are written in display order; checked boxes become null so the stored service keeps
        // following the first service's share.
        items.AddRange(_entries.Select(row => new TherapyServiceDefinition
        {
            Key = row.Key,
            Name = row.Name.Text.Trim(),
            SessionFee = row.Fee.Amount,
            DurationMinutes = (int)row.Duration.Value,
            ClinicSharePercent = row.InheritRate.IsChecked == true ? null : (decimal)row.Rate.Value,
            SelfBookedClinicSharePercent = row.SameRate.IsChecked == true ? null : (decimal)row.Second.Value
        }));
        return TherapyServiceDefinition.SerializeCatalog(items);
    }

    /// <summary>
    /// Bundles one added service's key, input controls and border so BuildCatalog can read them and
    /// removal can detach the border.
    /// </summary>
    private sealed record Row(
        string Key,
        TextBox Name,
        MoneyBox Fee,
        NumericUpDown Duration,
        NumericUpDown Rate,
        CheckBox InheritRate,
        CheckBox SameRate,
        NumericUpDown Second,
        Border Container);
}
