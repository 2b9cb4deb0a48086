/*
 * Builds charts as Canvas trees of WPF shapes and text blocks, working out every coordinate by
 * hand from the requested size. Each public builder makes a transparent left-to-right canvas and
 * returns it bare when it is smaller than 40 by 40. The line and bar builders also return it bare
 * when they have no data, while the pie draws a placeholder. Otherwise the builder draws grid
 * lines, data shapes and labels in that order, so later shapes cover earlier ones. Shared helpers
 * create styled labels, measure them for centring or right-alignment, place them at absolute
 * positions, swap ASCII digits for Persian ones and round axis maxima up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PMedia = System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Pure-WPF Persian charts drawn straight onto a Canvas: right-to-left
/// labels, Persian digits and theme-aware colours.
/// </summary>
public static class PersianWpfChart
{
    /// <summary>
    /// A comma-separated fallback list: WPF takes each glyph from the first listed family that has
    /// it.
    /// </summary>
    private static readonly FontFamily PersianFont =
        new("Yekan Bakh, IRANSans, Vazirmatn, Tahoma, Segoe UI");

    /// <summary>
    /// These are properties, not fields, so ThemeBrush.Get runs whenever a chart is built rather
    /// than once at type load.
    /// </summary>
    private static Brush AxisBrush => ThemeBrush.Get("BorderDarkBrush", 0xD0D5DD);
    private static Brush GridBrush => ThemeBrush.Get("BorderBrush", 0xE5E5E5);
    private static Brush LabelBrush => ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C);
    private static Brush EmptyBrush => ThemeBrush.Get("Gray400Brush", 0xBDBDBD);

    /// <summary>
    /// Creates a styled text block. rtl defaults to true for Persian text, while the numeric y-axis
    /// labels pass false.
    /// </summary>
    private static TextBlock Label(string text, double size = 12, Brush? brush = null,
        FontWeight? weight = null, bool rtl = true) => new()
        {
            Text = text,
            FontFamily = PersianFont,
            FontSize = size,
            Foreground = brush ?? LabelBrush,
            FontWeight = weight ?? FontWeights.Normal,
            FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };

    /// <summary>Measures an element so its layout box is known (Canvas does not
    /// size children for you).</summary>
    private static Size Measure(FrameworkElement el)
    {
        // The infinite constraint yields the natural size of the text, which callers use to centre
        // or right-align it before placing.
        el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return el.DesiredSize;
    }

    private static void Place(Canvas c, UIElement el, double left, double top)
    {
        Canvas.SetLeft(el, left);
        Canvas.SetTop(el, top);
        c.Children.Add(el);
    }

    /// <summary>
    /// Maps each ASCII digit to the character at the same index in the table. Dots, minus signs and
    /// any other characters pass through unchanged.
    /// </summary>
    private static string Fa(string s)
    {
        const string fa = "۰۱۲۳۴۵۶۷۸۹";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s)
            sb.Append(ch is >= '0' and <= '9' ? fa[ch - '0'] : ch);
        return sb.ToString();
    }

    /// <summary>Line chart with an area fill, grid lines and Persian labels.
    /// <paramref name="yLabeler"/> overrides the default Persian-digit value
    /// labels on the y axis.</summary>
    public static FrameworkElement BuildLineChart(double width, double height,
        IList<double> values, IList<string> labels, Color lineColor,
        Func<double, string>? yLabeler = null)
    {
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = PMedia.Brushes.Transparent,
            // Plot geometry is computed left-to-right; each label sets its
            // own text direction.
            FlowDirection = FlowDirection.LeftToRight
        };

        // A canvas that is too small or has no values is returned empty, so callers always get an
        // element to host.
        if (width < 40 || height < 40 || values == null || values.Count == 0)
            return canvas;

        // The left padding holds the y-axis labels and the bottom padding holds the x labels.
        const double padL = 52, padR = 16, padT = 14, padB = 30;
        // The plot size stays at least 10 even on a tiny canvas.
        double plotW = Math.Max(10, width - padL - padR);
        double plotH = Math.Max(10, height - padT - padB);
        double max = values.Count > 0 ? Enumerable.Max(values) : 1;
        // All-zero or negative data still gets a scale of 1 instead of a zero divisor in Y.
        if (max <= 0) max = 1;
        // Rounded up so the top grid line lands on a round number, e.g. a peak of 37 gives an axis
        // maximum of 50.
        max = NiceCeil(max);

        // y grid + labels
        int grid = 4;
        // With grid = 4 there are five lines at 0, ¼, ½, ¾ and all of max. With max 50 the labels
        // read 0, 12.5, 25, 37.5 and 50, since the "0.#" format keeps at most one decimal.
        for (int i = 0; i <= grid; i++)
        {
            double v = max * i / grid;
            double y = padT + plotH - plotH * i / grid;
            var line = new Line
            {
                X1 = padL, Y1 = y, X2 = padL + plotW, Y2 = y,
                Stroke = GridBrush, StrokeThickness = 1
            };
            canvas.Children.Add(line);
            var lbl = Label(yLabeler != null ? yLabeler(v) : Fa(v.ToString("0.#")),
                11, LabelBrush, null, rtl: false);
            var sz = Measure(lbl);
            // The label's right edge sits 8 px left of the plot, and the label is vertically
            // centred on its grid line.
            Place(canvas, lbl, padL - 8 - sz.Width, y - sz.Height / 2);
        }

        // x positions
        int n = values.Count;
        // A single point is centred. Otherwise points spread evenly from the left edge to the
        // right edge, e.g. n = 5 and plotW = 400 give x = 52, 152, 252, 352 and 452.
        double Step(int i) => n == 1 ? padL + plotW / 2 : padL + plotW * i / (n - 1);

        // map value → y
        double Y(double v) => padT + plotH - plotH * (v / max);

        // area under the curve
        var area = new PointCollection();
        // The fill polygon starts and ends on the baseline under the first and last points, so
        // closing it shades exactly the region beneath the curve.
        area.Add(new Point(Step(0), padT + plotH));
        for (int i = 0; i < n; i++) area.Add(new Point(Step(i), Y(values[i])));
        area.Add(new Point(Step(n - 1), padT + plotH));
        canvas.Children.Add(new Polygon
        {
            Points = area,
            Fill = new SolidColorBrush(Color.FromArgb(0x26, // ~15% opacity
                lineColor.R, lineColor.G, lineColor.B))
        });

        // line
        var pts = new PointCollection();
        // The line is added after the fill so its stroke sits on top of the translucent area.
        for (int i = 0; i < n; i++) pts.Add(new Point(Step(i), Y(values[i])));
        canvas.Children.Add(new Polyline
        {
            Points = pts,
            Stroke = new SolidColorBrush(lineColor),
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round,
        });

        // dots + x labels
        var dotBrush = new SolidColorBrush(lineColor);
        // Dots are added last so they cover the line joints.
        for (int i = 0; i < n; i++)
        {
            double x = Step(i), y = Y(values[i]);
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = ThemeBrush.Get("CardBrush", 0xFFFFFF),
                Stroke = dotBrush,
                StrokeThickness = 2
            };
            // Offset by half the 9 px diameter to centre the dot on its data point.
            Place(canvas, dot, x - 4.5, y - 4.5);
            // Points past the end of labels stay unlabelled, and labels beyond the value count are
            // never read.
            if (i < labels.Count)
            {
                var lbl = Label(labels[i], 11);
                var sz = Measure(lbl);
                // Centred under its point, then clamped. Max keeps the left edge at 0 or more, and
                // Min, applied last, keeps the right edge inside the canvas.
                Place(canvas, lbl,
                    Math.Min(Math.Max(0, x - sz.Width / 2), width - sz.Width),
                    padT + plotH + 8);
            }
        }
        return canvas;
    }

    /// <summary>Pie chart with a Persian legend, drawn with arc paths.</summary>
    public static FrameworkElement BuildPieChart(double width, double height,
        IList<(string Label, double Value, Color Color)> slices)
    {
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = PMedia.Brushes.Transparent,
            FlowDirection = FlowDirection.LeftToRight
        };
        // Unlike the other builders, this one does not return on missing data. It falls through to
        // the grey placeholder below.
        if (width < 40 || height < 40) return canvas;

        // A 34 px strip at the bottom is kept for the legend, and the pie is centred in the area
        // above it. For example, 300 by 300 gives side 266, radius 125 and centre (150, 133).
        double legendH = 34;
        double side = Math.Min(width, height - legendH);
        double r = Math.Max(10, side / 2 - 8);
        double cx = width / 2, cy = (height - legendH) / 2;

        // The sum is guarded against null slices. A non-positive total also takes the placeholder
        // path, because the sweeps divide by it.
        double total = slices != null ? Enumerable.Sum(slices, s => s.Value) : 0;
        if (slices == null || slices.Count == 0 || total <= 0)
        {
            canvas.Children.Add(new Ellipse { Width = r * 2, Height = r * 2, Fill = EmptyBrush });
            // [^1] is the ellipse just added. It is positioned so its centre is the pie centre.
            Canvas.SetLeft(canvas.Children[^1], cx - r);
            Canvas.SetTop(canvas.Children[^1], cy - r);
            var noData = Label("بدون داده", 12, LabelBrush);
            var szz = Measure(noData);
            // The placeholder text is centred horizontally inside the legend strip.
            Place(canvas, noData, cx - szz.Width / 2, height - legendH + 8);
            return canvas;
        }

        // Because y grows downward, -90° points straight up, and increasing angles move clockwise
        // on screen, matching the clockwise arcs in MakeSlice.
        double start = -90;
        foreach (var s in slices)
        {
            // Each slice's share of 360°, e.g. values 1 and 3 sweep 90° and 270°. start
            // accumulates so consecutive slices meet edge to edge.
            double sweep = s.Value / total * 360.0;
            canvas.Children.Add(MakeSlice(cx, cy, r, start, start + sweep, s.Color));
            start += sweep;
        }

        // donut hole
        canvas.Children.Add(new Ellipse
        {
            Width = r,
            Height = r,
            Fill = ThemeBrush.Get("CardBrush", 0xFFFFFF)
        });
        // The hole's width is r, so its radius is half the pie's. Offsetting it by r/2 gives it
        // the same centre as the pie.
        Canvas.SetLeft(canvas.Children[^1], cx - r / 2);
        Canvas.SetTop(canvas.Children[^1], cy - r / 2);

        // legend — RTL wrap centered below the pie
        var legend = new WrapPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = width,
        };
        foreach (var s in slices)
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(8, 2, 8, 2),
                FlowDirection = FlowDirection.RightToLeft,
            };
            item.Children.Add(new Ellipse
            {
                Width = 10, Height = 10,
                Fill = new SolidColorBrush(s.Color),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            item.Children.Add(Label(s.Label, 12));
            legend.Children.Add(item);
        }
        // The legend is measured and arranged at the strip's size before placement, so its wrapped
        // rows are laid out within the canvas width.
        legend.Measure(new Size(width, legendH));
        legend.Arrange(new Rect(0, height - legendH + 4, width, legendH));
        Place(canvas, legend, 0, height - legendH + 4);

        return canvas;
    }

    private static System.Windows.Shapes.Path MakeSlice(double cx, double cy, double r,
        double a0, double a1, Color color)
    {
        // An arc whose end point equals its start point draws nothing, so a
        // full-circle slice stops just short of 360°.
        if (a1 - a0 >= 360) a1 = a0 + 359.99;
        // Converts degrees to radians. Points on the circle use cos for x and sin for y around
        // (cx, cy).
        double a0r = a0 * Math.PI / 180.0;
        double a1r = a1 * Math.PI / 180.0;
        Point p0 = new(cx + r * Math.Cos(a0r), cy + r * Math.Sin(a0r));
        Point p1 = new(cx + r * Math.Cos(a1r), cy + r * Math.Sin(a1r));
        // ArcSegment needs the large-arc flag when the sweep exceeds 180°. Without it, the arc
        // would take the short way between the same two points.
        bool large = (a1 - a0) > 180;

        // The wedge runs from the centre out to p0, along the arc to p1, and IsClosed draws the
        // edge back to the centre.
        var figure = new PathFigure
        {
            StartPoint = new Point(cx, cy),
            IsClosed = true
        };
        figure.Segments.Add(new LineSegment(p0, true));
        figure.Segments.Add(new ArcSegment(p1, new Size(r, r), 0,
            large, SweepDirection.Clockwise, true));

        var geom = new PathGeometry();
        geom.Figures.Add(figure);

        return new System.Windows.Shapes.Path
        {
            Data = geom,
            Fill = new SolidColorBrush(color)
        };
    }

    /// <summary>Bar chart (optional) + line chart overlay on a shared RTL
    /// number axis, with a Persian legend beneath.</summary>
    public static FrameworkElement BuildBarLineChart(double width, double height,
        IList<double> bars, IList<double>? lineVals, IList<string> labels,
        Color barColor, Color lineColor, string barLegend, string lineLegend)
    {
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = PMedia.Brushes.Transparent,
            FlowDirection = FlowDirection.LeftToRight
        };
        if (width < 40 || height < 40 || bars == null || bars.Count == 0)
            return canvas;

        // The bottom padding is larger here because it holds both the x labels and the legend row
        // at height - 22.
        const double padL = 44, padR = 16, padT = 14, padB = 48;
        double plotW = Math.Max(10, width - padL - padR);
        double plotH = Math.Max(10, height - padT - padB);

        double barMax = bars.Count > 0 ? Enumerable.Max(bars) : 1;
        // Without line data the line maximum is 1. The shared maximum is floored at 1 before
        // NiceCeil, so bars and line use one scale.
        double lineMax = lineVals != null && lineVals.Count > 0 ? Enumerable.Max(lineVals) : 1;
        double max = NiceCeil(Math.Max(Math.Max(barMax, lineMax), 1));

        double Y(double v) => padT + plotH - plotH * (v / max);

        // y grid + labels
        int grid = 4;
        for (int i = 0; i <= grid; i++)
        {
            double y = padT + plotH - plotH * i / grid;
            canvas.Children.Add(new Line
            {
                X1 = padL, Y1 = y, X2 = padL + plotW, Y2 = y,
                Stroke = GridBrush, StrokeThickness = 1
            });
            var lbl = Label(Fa((max * i / grid).ToString("0.#")), 11,
                LabelBrush, null, rtl: false);
            var sz = Measure(lbl);
            Place(canvas, lbl, padL - 8 - sz.Width, y - sz.Height / 2);
        }

        int n = bars.Count;
        // The plot is split into n equal slots, and each bar is centred in its slot at no more
        // than 34 px or half the slot wide. For example, plotW = 500 and n = 10 give step 50, bar
        // width 25 and centres at 69, 119 and so on.
        double step = plotW / n;
        double barW = Math.Min(34, step * 0.5);

        // bars
        for (int i = 0; i < n; i++)
        {
            double cx = padL + step * i + step / 2;
            double h = plotH * (bars[i] / max);
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = barW,
                Height = Math.Max(0, h),
                Fill = new SolidColorBrush(barColor),
                RadiusX = 4,
                RadiusY = 4,
            };
            // The top edge is the baseline minus the bar's scaled height.
            Place(canvas, bar, cx - barW / 2, padT + plotH - h);
            if (i < labels.Count)
            {
                var lbl = Label(labels[i], 11);
                var sz = Measure(lbl);
                Place(canvas, lbl, Math.Min(Math.Max(0, cx - sz.Width / 2), width - sz.Width),
                    padT + plotH + 8);
            }
        }

        // line overlay
        if (lineVals != null && lineVals.Count == n)
        {
            // Reached only when the line has exactly one value per bar. Its points reuse the bar
            // centres, so each dot sits over its bar.
            var pts = new PointCollection();
            for (int i = 0; i < n; i++)
                pts.Add(new Point(padL + step * i + step / 2, Y(lineVals[i])));
            canvas.Children.Add(new Polyline
            {
                Points = pts,
                Stroke = new SolidColorBrush(lineColor),
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round,
            });
            var dotBrush = new SolidColorBrush(lineColor);
            for (int i = 0; i < n; i++)
            {
                double cx = padL + step * i + step / 2;
                double y = Y(lineVals[i]);
                var dot = new Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = ThemeBrush.Get("CardBrush", 0xFFFFFF),
                    Stroke = dotBrush,
                    StrokeThickness = 2,
                };
                // Offset by half the 8 px size to centre the dot on its point.
                Place(canvas, dot, cx - 4, y - 4);
            }
        }

        // legend (inline at the bottom, RTL)
        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.RightToLeft
        };
        void AddLegend(string text, Color color)
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 10, 0),
                FlowDirection = FlowDirection.RightToLeft
            };
            item.Children.Add(new Ellipse
            {
                Width = 10, Height = 10,
                Fill = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            item.Children.Add(Label(text, 12));
            legend.Children.Add(item);
        }
        // Both legend entries are added whether or not the line was drawn.
        AddLegend(barLegend, barColor);
        AddLegend(lineLegend, lineColor);
        var lsz = Measure(legend);
        // Centred horizontally, and clamped at 0 when the legend is wider than the canvas.
        Place(canvas, legend, Math.Max(0, (width - lsz.Width) / 2), height - 22);

        return canvas;
    }

    /// <summary>Rounds up to a 1/2/5 x 10^k number for the axis max.</summary>
    private static double NiceCeil(double v)
    {
        // Non-positive input returns 1, which also keeps Log10 away from zero and negative
        // numbers.
        if (v <= 0) return 1;
        // pow is the power of ten at or below v, and n is the leading part in [1, 10). For
        // example, 1200 gives pow 1000, n 1.2 and result 2000, while 0.3 gives pow 0.1, n 3 and
        // result 0.5.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double n = v / pow;
        double nice = n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10;
        return nice * pow;
    }
}
