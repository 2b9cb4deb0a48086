using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Five-star rating control. Click a star to set the value; click the same star
/// again to clear it back to 0.
///
/// The stars are plain buttons with an explicit, code-built glyph-only template,
/// so painting does not depend on any style lookup.
/// </summary>
public sealed class StarRating : UserControl
{
    /// <summary>
    /// Two-way by default, so a binding to Value picks up clicks without Mode=TwoWay; every change
    /// repaints.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(int),
            typeof(StarRating),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    /// <summary>
    /// Changing Maximum rebuilds all buttons rather than repainting, because the star count itself
    /// changes.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(int),
            typeof(StarRating),
            new PropertyMetadata(5, OnMaximumChanged));

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    private readonly StackPanel _panel;
    private readonly List<Button> _stars = new();

    /// <summary>
    /// Code points in the icon font set by the IconFontFamily resource; they render as stars only
    /// when that font is applied.
    /// </summary>
    private static readonly string FilledGlyph = char.ConvertFromUtf32(0xE735); // Star
    private static readonly string EmptyGlyph = char.ConvertFromUtf32(0xE734); // OutlineStar

    public StarRating()
    {
        // Left-to-right is forced so star 1 stays at the left even inside the right-to-left
        // windows of this app.
        _panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = System.Windows.FlowDirection.LeftToRight
        };
        Content = _panel;
        Build();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((StarRating)d).Paint();

    private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((StarRating)d).Build();

    /// <summary>Builds one borderless, glyph-only Button per star.</summary>
    private void Build()
    {
        _panel.Children.Clear();
        _stars.Clear();

        // At least one star is always built, so a Maximum of 0 or below still shows one star.
        for (var i = 1; i <= Math.Max(1, Maximum); i++)
        {
            // Copied per iteration so each click handler captures its own star number.
            var index = i;
            var star = new Button
            {
                Content = EmptyGlyph,
                FontSize = 20,
                Padding = new Thickness(3, 0, 3, 0),
                Margin = new Thickness(1, 0, 1, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = true
            };
            // Fonts go through an explicit DynamicResource reference rather than
            // being inherited from the root window.
            star.SetResourceReference(Control.FontFamilyProperty, "IconFontFamily");
            // Read as "1 ستاره" rather than the raw Unicode glyph the screen reader
            // would otherwise announce.
            star.SetValue(AutomationProperties.NameProperty, $"{index} ستاره");
            // Explicit, property-free button template — no style/trigger lookup
            // that could silently fail to paint. Only the Content (glyph) is
            // driven by user code; visuals are always rendered.
            star.Template = BuildGlyphTemplate();
            // Clicking the star equal to the current value clears to 0; any other star sets the
            // value to its number, e.g. Value 3, click star 3 gives 0, click star 5 gives 5.
            star.Click += (_, _) => Value = Value == index ? 0 : index;
            _panel.Children.Add(star);
            _stars.Add(star);
        }

        // Repaint so a rebuild keeps showing the current Value.
        Paint();
    }

    /// <summary>
    /// A minimal ControlTemplate that just shows the star glyph (Content) with a
    /// transparent background — no Triggers/ContentPresenter.Content binding, so
    /// nothing depends on style-lookup succeeding to paint.
    /// </summary>
    private static ControlTemplate BuildGlyphTemplate()
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new Thickness(2));
        border.AppendChild(presenter);

        return new ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };
    }

    private void Paint()
    {
        for (var i = 0; i < _stars.Count; i++)
        {
            // Stars are 1-based, the list is 0-based: with Value 3, indices 0 to 2 fill. A Value
            // above the star count fills all and a Value below 1 fills none.
            var filled = i < Value;
            // Foreground goes through resource references so a theme swap recolours stars without
            // a repaint.
            _stars[i].Content = filled ? FilledGlyph : EmptyGlyph;
            if (filled)
                _stars[i].SetResourceReference(Control.ForegroundProperty, "WarningBrush");
            else
                _stars[i].SetResourceReference(Control.ForegroundProperty, "TextTertiaryBrush");
        }
    }
}
