// Stand-in for the HandyControl package (not served here); holds only what this project uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HandyControl.Controls;

/// <summary>
/// Attached InfoElement.Placeholder: on a TextBox, a grey hint shown over the box while it is
/// visible and empty.
/// </summary>
public static class InfoElement
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null, OnPlaceholderChanged));

    public static string? GetPlaceholder(DependencyObject element) => (string?)element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, string? value) => element.SetValue(PlaceholderProperty, value);

    private static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(
        "PlaceholderAdorner", typeof(PlaceholderAdorner), typeof(InfoElement));

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // In this stub, any element other than a TextBox gets no hint at all. HandyControl's own
        // styles also show the placeholder on controls such as ComboBox and PasswordBox.
        if (d is not TextBox textBox) return;
        if (textBox.GetValue(AdornerProperty) is PlaceholderAdorner existing)
        {
            existing.Text = (string?)e.NewValue;
            return;
        }

        var adorner = new PlaceholderAdorner(textBox) { Text = (string?)e.NewValue };
        textBox.SetValue(AdornerProperty, adorner);
        textBox.TextChanged += (_, _) => adorner.Refresh();
        textBox.IsVisibleChanged += (_, _) => adorner.Refresh();
        textBox.Loaded += (_, _) =>
        {
            // The adorner layer exists only once the box is in a window.
            if (VisualTreeHelper.GetParent(adorner) is null) AdornerLayer.GetAdornerLayer(textBox)?.Add(adorner);
            adorner.Refresh();
        };
        textBox.Unloaded += (_, _) => (VisualTreeHelper.GetParent(adorner) as AdornerLayer)?.Remove(adorner);
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox _box;
        private readonly TextBlock _hint;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
            _hint = new TextBlock
            {
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            AddVisualChild(_hint);
        }

        public string? Text
        {
            get => _hint.Text;
            set
            {
                _hint.Text = value ?? "";
                Refresh();
            }
        }

        public void Refresh()
        {
            Visibility = _box.IsVisible && _box.Text.Length == 0 && _hint.Text.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _hint;

        protected override Size MeasureOverride(Size constraint)
        {
            _hint.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The hint sits where typed text starts: inside the border and padding, a caret's width in.
            var inset = new Thickness(
                _box.BorderThickness.Left + _box.Padding.Left + 2,
                _box.BorderThickness.Top + _box.Padding.Top,
                _box.BorderThickness.Right + _box.Padding.Right + 2,
                _box.BorderThickness.Bottom + _box.Padding.Bottom);
            _hint.FlowDirection = _box.FlowDirection;
            _hint.FontFamily = _box.FontFamily;
            _hint.FontSize = _box.FontSize;
            _hint.Arrange(new Rect(inset.Left, inset.Top,
                Math.Max(0, finalSize.Width - inset.Left - inset.Right),
                Math.Max(0, finalSize.Height - inset.Top - inset.Bottom)));
            return finalSize;
        }
    }
}
