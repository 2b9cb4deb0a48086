// Stand-in for the HandyControl package (not served here); holds only what this project uses.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HandyControl.Data;

namespace HandyControl.Controls;

/// <summary>
/// A number box: a text box with up and down buttons (step 1). It holds Value within
/// [Minimum, Maximum], rounded to DecimalPlaces when set, and raises ValueChanged when it changes.
/// Typed text is taken on Enter or when the box loses focus; text that is no number is put back.
/// </summary>
public class NumericUpDown : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnValueChanged, CoerceValue));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(double.MinValue, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumericUpDown),
        new PropertyMetadata(double.MaxValue, OnRangeChanged, CoerceMaximum));

    public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register(
        nameof(DecimalPlaces), typeof(int?), typeof(NumericUpDown),
        new PropertyMetadata(null, OnDecimalPlacesChanged));

    private readonly TextBox _textBox;

    public NumericUpDown()
    {
        _textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        _textBox.LostKeyboardFocus += (_, _) => CommitText();
        _textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CommitText();
        };

        var up = new RepeatButton { Content = "▲", FontSize = 8, Padding = new Thickness(4, 0, 4, 0), Focusable = false };
        var down = new RepeatButton { Content = "▼", FontSize = 8, Padding = new Thickness(4, 0, 4, 0), Focusable = false };
        // In this stub each click steps by a fixed 1. HandyControl's NumericUpDown steps by its
        // Increment property instead.
        up.Click += (_, _) => Step(1);
        down.Click += (_, _) => Step(-1);

        var buttons = new UniformGrid { Columns = 1, Rows = 2 };
        buttons.Children.Add(up);
        buttons.Children.Add(down);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(_textBox);
        grid.Children.Add(buttons);
        Content = grid;

        UpdateText();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int? DecimalPlaces
    {
        get => (int?)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    /// <summary>
    /// In this stub ValueChanged is a plain CLR event, so it does not bubble up the element tree
    /// the way HandyControl's routed ValueChanged event does.
    /// </summary>
    public event EventHandler<FunctionEventArgs<double>>? ValueChanged;

    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        var box = (NumericUpDown)d;
        var value = (double)baseValue;
        if (box.DecimalPlaces is int places) value = Math.Round(value, Math.Clamp(places, 0, 15));
        return Math.Clamp(value, box.Minimum, box.Maximum);
    }

    private static object CoerceMaximum(DependencyObject d, object baseValue)
        => Math.Max((double)baseValue, ((NumericUpDown)d).Minimum);

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(MaximumProperty);
        d.CoerceValue(ValueProperty);
    }

    private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(ValueProperty);
        ((NumericUpDown)d).UpdateText();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumericUpDown)d;
        box.UpdateText();
        box.ValueChanged?.Invoke(box, new FunctionEventArgs<double>((double)e.NewValue));
    }

    private void Step(double delta)
    {
        CommitText();
        SetCurrentValue(ValueProperty, Value + delta);
    }

    private void CommitText()
    {
        // Digits of any script (Persian keyboards type ۰-۹) are read as 0-9.
        var text = new string(_textBox.Text.Trim()
            .Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c).ToArray());
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var typed)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out typed))
        {
            SetCurrentValue(ValueProperty, typed);
        }
        UpdateText();
    }

    private void UpdateText()
    {
        var format = DecimalPlaces is int places ? "F" + Math.Clamp(places, 0, 15) : "G";
        var text = Value.ToString(format, CultureInfo.CurrentCulture);
        if (_textBox.Text != text) _textBox.Text = text;
    }
}
