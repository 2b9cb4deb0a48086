// Stand-in for the HandyControl package (not served here); holds only what this project uses.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HandyControl.Controls;

/// <summary>A busy indicator: an open ring that turns while it is visible.</summary>
public class LoadingCircle : FrameworkElement
{
    private const double Size = 36;
    private readonly RotateTransform _rotation = new();

    public LoadingCircle()
    {
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _rotation;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        };
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(Math.Min(Size, availableSize.Width), Math.Min(Size, availableSize.Height));

    protected override void OnRender(DrawingContext drawingContext)
    {
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
        if (radius <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Three quarters of a circle, from the top clockwise round to the left.
        var figure = new PathFigure { StartPoint = new Point(center.X, center.Y - radius) };
        figure.Segments.Add(new ArcSegment(new Point(center.X - radius, center.Y), new Size(radius, radius),
            0, true, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        drawingContext.DrawGeometry(null, new Pen(SystemColors.HighlightBrush, 3)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        }, geometry);
    }
}
