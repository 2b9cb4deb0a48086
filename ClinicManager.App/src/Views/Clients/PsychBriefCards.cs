/*
 * Builds the right-to-left card layout of a psychological test report brief as WPF elements, for
 * both on-screen display and print. Brief is the entry point: it yields cards in order (header,
 * metrics, instrument name, optional chart and result, offer cards), and every card is assembled
 * from the Text, Card, Section, Chip and Chart helpers. Every colour is bound with Token as a
 * dynamic resource reference, so theme brushes apply by key rather than by value. Three private
 * panels, BarRows, SummaryPanel and OverviewPanel, choose between side-by-side and stacked layouts
 * from the width they are given at measure time.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ClinicManager.Api;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Clients;

public static class PsychBriefCards
{
    /// <summary>
    /// Binds a dependency property to a resource key with SetResourceReference, so the value
    /// follows later changes to that resource. Targets that are neither a FrameworkElement nor a
    /// FrameworkContentElement are ignored without error.
    /// </summary>
    public static void Token(DependencyObject target, DependencyProperty property, string key)
    {
        if (target is FrameworkElement element) element.SetResourceReference(property, key);
        else if (target is FrameworkContentElement content) content.SetResourceReference(property, key);
    }
    /// <summary>
    /// Maps a tone name to its fill brush key. A null or unrecognised tone falls back to the
    /// secondary text brush, and that fallback also serves as the default ink for chips.
    /// </summary>
    public static string Tone(string? tone) => tone switch { "calm" => "PsychCalmFillBrush", "mild" => "PsychMildFillBrush", "moderate" => "PsychModerateFillBrush", "high" => "PsychHighFillBrush", "severe" => "PsychSevereFillBrush", _ => "TextSecondaryBrush" };

    /// <summary>
    /// Line height is 1.65 times the font size, so the default 13 gives 21.45. The element is
    /// always right-to-left with 3-unit vertical margins.
    /// </summary>
    public static TextBlock Text(string value, double size = 13, string token = "TextPrimaryBrush", bool bold = false)
    {
        var text = new TextBlock { Text = PsychReportPresentation.NormalizeText(value), FontSize = size, TextWrapping = TextWrapping.Wrap,
            LineHeight = size * 1.65, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 3, 0, 3) };
        // Rebuilds the inlines from the same value, which replaces the plain Text set just above
        // with runs in which links and numeric tokens are laid out left-to-right.
        AddTextInlines(text.Inlines, value);
        Token(text, TextBlock.ForegroundProperty, token);
        return text;
    }

    /// <summary>
    /// Splits a value into runs so that URLs, long hex strings and score notations keep
    /// left-to-right order inside right-to-left text. Any existing inlines are replaced.
    /// </summary>
    public static void AddTextInlines(InlineCollection inlines, string value)
    {
        // Alternatives, in order: http or https URLs; 12 to 64 hex characters between word
        // boundaries; "T = number"; an uppercase letter, a colon or bullet, then a number,
        // optionally followed by "/ letter: number"; and numbers joined by an en dash or slash.
        // Numbers may use Persian digits and the Arabic decimal separator.
        const string numeric = "https?://[^\\s<>]+|\\b[A-Fa-f0-9]{12,64}\\b|T\\s*=\\s*[۰-۹0-9.٫]+|[A-Z]\\s*[:•]\\s*[۰-۹0-9.٫]+(?:\\s*/\\s*[A-Z]\\s*:\\s*[۰-۹0-9.٫]+)?|[۰-۹0-9.٫]+(?:[–/][۰-۹0-9.٫]+)+";
        // The capturing group keeps each match as its own element of the split result. For "A: 3 /
        // B: 5 غالب" this gives "", "A: 3 / B: 5", " غالب". Empty pieces like the first become
        // empty Runs below.
        var parts = Regex.Split(PsychReportPresentation.NormalizeText(value), $"({numeric})");
        inlines.Clear();
        foreach (var part in parts)
        {
            // URL pieces are checked first, because they also match the numeric pattern and would
            // otherwise become plain left-to-right spans.
            if (Uri.TryCreate(part, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                var link = new Hyperlink(new Run(part)) { NavigateUri = uri, FlowDirection = FlowDirection.LeftToRight };
                // A Hyperlink outside a navigation host does not open its target by itself, so the
                // handler launches the absolute URI through the shell and marks the event handled.
                link.RequestNavigate += (_, args) => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); args.Handled = true; };
                inlines.Add(link);
            }
            else if (Regex.IsMatch(part, "^(?:" + numeric + ")$"))
                inlines.Add(new Span(new Run(part)) { FlowDirection = FlowDirection.LeftToRight });
            else inlines.Add(new Run(part));
        }
    }

    /// <summary>
    /// Wraps content in the standard card chrome: 20 padding, 16 corner radius, 1-unit border, 14
    /// bottom margin. Callers often override the padding, background or name afterwards.
    /// </summary>
    public static Border Card(UIElement content)
    {
        var card = new Border { Padding = new Thickness(20), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 14), Child = content };
        Token(card, Border.BackgroundProperty, "CardBrush");
        Token(card, Border.BorderBrushProperty, "BorderBrush");
        return card;
    }

    /// <summary>
    /// Renders an instrument title. The accessible name is set from the raw name before any inline
    /// rework, so screen readers receive the unsplit title.
    /// </summary>
    public static TextBlock InstrumentName(string name)
    {
        var title = Text(name, 19, "InfoTextBrush", true);
        AutomationProperties.SetName(title, name);
        // Titles without a parenthesised group that starts with a Latin letter keep the inlines
        // Text already built.
        if (!Regex.IsMatch(name, @"\([A-Za-z][^)]*\)")) return title;
        title.Inlines.Clear();
        // With a capturing split, "مقیاس افسردگی (PHQ-9)" yields "مقیاس افسردگی ", "(PHQ-9)" and
        // "". The parenthesised piece goes into its own left-to-right, non-wrapping TextBlock, so
        // the abbreviation is neither reordered nor broken across lines.
        foreach (var part in Regex.Split(name, @"(\([A-Za-z][^)]*\))"))
        {
            if (Regex.IsMatch(part, @"^\([A-Za-z]"))
            {
                var abbreviation = new TextBlock { Text = part, FontSize = 19, FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.NoWrap };
                Token(abbreviation, TextBlock.ForegroundProperty, "InfoTextBrush");
                title.Inlines.Add(new InlineUIContainer(abbreviation) { BaselineAlignment = BaselineAlignment.Center });
            }
            else title.Inlines.Add(new Run(PersianTypography.Normalize(part)));
        }
        return title;
    }

    /// <summary>
    /// Produces a card with a bold 15pt title and one paragraph per non-blank string. Null, empty
    /// and whitespace paragraphs are skipped, so an empty safety or disclaimer text adds no blank
    /// line.
    /// </summary>
    public static Border Section(string title, IEnumerable<string> paragraphs)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(title, 15, "TextPrimaryBrush", true));
        foreach (var paragraph in paragraphs.Where(p => !string.IsNullOrWhiteSpace(p))) panel.Children.Add(Text(paragraph));
        return Card(panel);
    }

    /// <summary>
    /// Builds a rounded pill whose text uses the tone's ink brush and whose background uses a light
    /// brush. "high" has no light-background entry and so gets MutedBrush; unknown tones get
    /// secondary-text ink on MutedBrush.
    /// </summary>
    public static Border Chip(string label, string tone, double size = 11)
    {
        var container = new Border { Name = "RangeChip", CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4), Child = Text(label, size,
            tone switch { "calm" => "PsychCalmInkBrush", "mild" => "PsychMildInkBrush", "moderate" => "PsychModerateInkBrush", "high" => "PsychHighInkBrush", "severe" => "PsychSevereInkBrush", _ => Tone(tone) }, true) };
        Token(container, Border.BackgroundProperty,
            tone switch { "calm" => "SuccessLightBrush", "mild" => "InfoLightBrush", "moderate" => "WarningLightBrush", "severe" => "ErrorLightBrush", _ => "MutedBrush" });
        ((TextBlock)container.Child).TextAlignment = TextAlignment.Center;
        return container;
    }

    /// <summary>
    /// Lazily yields the report cards, so every enumeration builds a new set of elements. Print
    /// mode drops the disclaimer and benefit chips and splits long charts across several cards.
    /// </summary>
    public static IEnumerable<Border> Brief(PsychReportBrief brief, bool forPrint = false)
    {
        var header = new StackPanel();
        var logo = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        // Loads the logo from a pack URI in the application assembly's Resources/Images folder.
        logo.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/ClinicManager;component/Resources/Images/renmeren-report-logo.png")), Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 0) });
        logo.Children.Add(Text("lanneza", 11, "TextSecondaryBrush"));
        header.Children.Add(logo); header.Children.Add(Text(brief.Clinic.Name, 18, "InfoTextBrush", true));
        header.Children.Add(Text("گزارش آزمون • " + brief.Subject, 13, "TextSecondaryBrush"));
        var headerCard = Card(header);
        headerCard.Padding = new Thickness(20, 12, 20, 12);
        yield return headerCard;
        // Three equal columns hold duration, date taken and test kind, each as a small centred
        // label over a bold value.
        var metrics = new UniformGrid { Columns = 3 };
        foreach (var item in new[] { ("مدت زمان", PsychReportPresentation.Duration(brief.Instrument.Minutes)), ("تاریخ انجام", PsychReportPresentation.Date(brief.TakenAt)), ("نوع آزمون", brief.KindLabel) })
        {
            var cell = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
            var label = Text(item.Item1, 11, "TextSecondaryBrush"); label.TextAlignment = TextAlignment.Center;
            var value = Text(item.Item2, 12, "TextPrimaryBrush", true); value.TextAlignment = TextAlignment.Center;
            cell.Children.Add(label); cell.Children.Add(value); metrics.Children.Add(cell);
        }
        var meta = Card(metrics);
        meta.Padding = new Thickness(8);
        Token(meta, Border.BackgroundProperty, "MutedBrush");
        yield return meta;
        var name = new StackPanel();
        name.Children.Add(InstrumentName(brief.Instrument.Name));
        name.Children.Add(Text(brief.Instrument.Purpose, 13, "TextSecondaryBrush"));
        yield return new Border { Child = name, Padding = new Thickness(4, 4, 4, 10), Margin = new Thickness(0, 0, 0, 8) };
        // Without chart data the brief ends after the safety and result sections, and no offer
        // cards are produced on this path.
        if (brief.Chart is null)
        {
            if (brief.Safety.Show) yield return Section("پیام ایمنی و مراقبت", [brief.Safety.Message]);
            // The disclaimer is omitted in print. Blank entries are filtered out by Section.
            yield return Section(brief.Result.Label, forPrint ? new[] { brief.Result.Text } : new[] { brief.Result.Text, brief.Result.Disclaimer });
            yield break;
        }
        // From here on brief.Chart is non-null, which Ring, Chart and UseHorizontalProfile rely
        // on.
        yield return Section("راهنمای نمودار", ["محور و واحد هر نمودار را کنار نمره بخوانید؛ جایگاه نسبی نمره خام، صدک جمعیتی یا درصد سلامت نیست."]);
        var overviewSection = new StackPanel();
        overviewSection.Children.Add(SectionHeading("نمای کلی نتایج", "▥"));
        // The overview panel itself is left-to-right, so the ring (first child) is placed on the
        // right. The chart is switched back to right-to-left for its own text.
        var overview = new OverviewPanel { FlowDirection = FlowDirection.LeftToRight };
        if (brief.Overall is not null) overview.Children.Add(Ring(brief));
        // In print mode the chart is built compact.
        var chart = Chart(brief, forPrint);
        chart.FlowDirection = FlowDirection.RightToLeft;
        overview.Children.Add(chart);
        overviewSection.Children.Add(overview);
        var overviewCard = Card(overviewSection);
        overviewCard.Name = "OverviewCard";
        var resultPanel = new StackPanel();
        resultPanel.Children.Add(SectionHeading("نتیجه کلی آزمون", "✓"));
        // The result badge is right-aligned, matching the right-to-left reading start.
        var badge = Chip(brief.Result.Label, brief.Result.Tone, 12); badge.HorizontalAlignment = HorizontalAlignment.Right;
        resultPanel.Children.Add(badge);
        resultPanel.Children.Add(Text(brief.Result.Text, 14));
        if (!forPrint)
        {
            var disclaimer = Text(brief.Result.Disclaimer, 12, "TextSecondaryBrush");
            disclaimer.Margin = new Thickness(0, 12, 0, 0);
            resultPanel.Children.Add(disclaimer);
        }
        if (brief.Safety.Show)
        {
            var alert = new Border { Child = Text(brief.Safety.Message, 12, "WarningTextBrush"), Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 12, 0, 0) };
            Token(alert, Border.BackgroundProperty, "WarningLightBrush");
            resultPanel.Children.Add(alert);
        }
        var resultCard = Card(resultPanel);
        resultCard.Name = "ResultCard";
        Token(resultCard, Border.BackgroundProperty, "PsychResultGradientBrush");
        // Decided on the whole chart before any chunking, so every print chunk follows one layout
        // style.
        bool horizontalProfile = UseHorizontalProfile(brief.Chart);
        if (forPrint)
        {
            // Single-card print happens when there are at most 8 bars, or in horizontal layout
            // when bars plus validity rows total at most 15. Example: 20 profile bars with no
            // validity exceed both limits and go to 12-bar chunks.
            if (brief.Chart.Bars.Count <= 8 || horizontalProfile && brief.Chart.Bars.Count + brief.Chart.Validity.Count <= 15)
                yield return overviewCard;
            else if (horizontalProfile)
            {
                // Horizontal charts split into 12-row cards; 20 bars become chunks of 12 and 8.
                // The ring appears only on the first card.
                var chunks = brief.Chart.Bars.Chunk(12).ToList();
                for (int index = 0; index < chunks.Count; index++)
                {
                    var chartSection = new StackPanel();
                    chartSection.Children.Add(SectionHeading(index == 0 ? "نمای کلی نتایج" : "ادامه نمای کلی نتایج", "▥"));
                    var chartOverview = new OverviewPanel { FlowDirection = FlowDirection.LeftToRight };
                    if (index == 0 && brief.Overall is not null) chartOverview.Children.Add(Ring(brief));
                    // Each chunk is a new chart. The single cutline is kept on the first chunk, or
                    // on every chunk for T-score charts; validity rows go only on the last chunk;
                    // the cutline legend is shown only on the first. TScores is called directly so
                    // each chunk keeps horizontal rows.
                    var rowChart = TScores(new PsychReportChart { Kind = brief.Chart.Kind, Bars = chunks[index].ToList(), Cutline = index == 0 || brief.Chart.Kind == "tscore" ? brief.Chart.Cutline : null, Cutlines = brief.Chart.Cutlines, Validity = index == chunks.Count - 1 ? brief.Chart.Validity : [] }, true, index == 0);
                    rowChart.FlowDirection = FlowDirection.RightToLeft;
                    chartOverview.Children.Add(rowChart); chartSection.Children.Add(chartOverview); yield return Card(chartSection);
                }
            }
            else
            {
                // Reached only when the whole chart is not horizontal, so it has no validity rows
                // or multiple cutlines and is not a T-score chart. Each chunk of at most 8 bars
                // therefore also fails UseHorizontalProfile and Bars draws vertical columns.
                var chunks = brief.Chart.Bars.Chunk(8).ToList();
                for (int index = 0; index < chunks.Count; index++)
                {
                    var barsSection = new StackPanel();
                    barsSection.Children.Add(SectionHeading(index == 0 ? "نمای کلی نتایج" : "ادامه نمای کلی نتایج", "▥"));
                    var barOverview = new OverviewPanel { FlowDirection = FlowDirection.LeftToRight };
                    if (index == 0 && brief.Overall is not null) barOverview.Children.Add(Ring(brief));
                    var rowChart = Bars(new PsychReportChart { Kind = brief.Chart.Kind, Bars = chunks[index].ToList(), Cutline = brief.Chart.Cutline, Cutlines = brief.Chart.Cutlines, Validity = index == chunks.Count - 1 ? brief.Chart.Validity : [] }, true);
                    rowChart.FlowDirection = FlowDirection.RightToLeft;
                    barOverview.Children.Add(rowChart); barsSection.Children.Add(barOverview); yield return Card(barsSection);
                }
            }
            yield return resultCard;
        }
        else
        {
            // On screen the overview and result share one row unless the chart has more than 5
            // bars, in which case SummaryPanel always stacks them.
            var summary = new SummaryPanel { FlowDirection = FlowDirection.LeftToRight, WideOverview = brief.Chart.Bars.Count > 5 };
            // The summary panel is left-to-right so the overview lands on the right. Both cards
            // are reset to right-to-left for their contents.
            overviewCard.FlowDirection = resultCard.FlowDirection = FlowDirection.RightToLeft;
            summary.Children.Add(overviewCard);
            summary.Children.Add(resultCard);
            yield return new Border { Child = summary };
        }
        // A full interpretation counts as ready only with a positive price, state "ready" and a
        // non-null Full. When all three hold, neither of the two cards below is yielded.
        bool fullReady = brief.Offer.Price > 0 && brief.Offer.State == "ready" && brief.Full is not null;
        if (!fullReady)
        {
            var content = new StackPanel();
            var freeBadge = Chip("نتیجه مقدماتی • رایگان", "calm", 11); freeBadge.HorizontalAlignment = HorizontalAlignment.Right;
            content.Children.Add(freeBadge);
            content.Children.Add(Text("نتیجه اولیه آزمون", 16, "InfoTextBrush", true));
            content.Children.Add(Text("این جمع‌بندی خودکار و مقدماتی است. برای بررسی و تکمیل تفسیر با روان‌شناس و مشاور مرکز گفت‌وگو کنید.", 13));
            var card = Card(content);
            Token(card, Border.BackgroundProperty, "PsychResultGradientBrush");
            yield return card;
        }
        // The service card needs a positive price and one of the three known states. A "ready"
        // state without Full data still shows the card, with its "ready" wording.
        if (!fullReady && brief.Offer.Price > 0 && brief.Offer.State is "offer" or "paid_waiting" or "ready")
        {
            var content = new StackPanel();
            var serviceBadge = Chip("خدمت تکمیلی • مشمول هزینه", "high", 11); serviceBadge.HorizontalAlignment = HorizontalAlignment.Right;
            content.Children.Add(serviceBadge);
            content.Children.Add(Text("تفسیر کامل آزمون", 16, "InfoTextBrush", true));
            content.Children.Add(Text(brief.Offer.State switch
            {
                "paid_waiting" => "هزینه ثبت شده است؛ تفسیر کامل منتظر بررسی و تایید روان‌سنج است.",
                "ready" => "تفسیر کامل بررسی و تایید شده است.",
                _ => "تفسیر کامل پس از بررسی و تایید روان‌سنج در همین گزارش نمایش داده می‌شود. هزینه آزمون در مرکز ثبت و دریافت می‌شود."
            }));
            var benefits = new WrapPanel();
            foreach (var benefit in new[] { "بررسی دقیق‌تر نتایج", "نظر روان‌سنج", "رهنمودهای کاربردی" })
            {
                var chip = Chip("✓ " + benefit, "mild", 11);
                chip.Margin = new Thickness(0, 6, 8, 6);
                benefits.Children.Add(chip);
            }
            // The benefit chips are built either way but added only on screen.
            if (!forPrint) content.Children.Add(benefits);
            content.Children.Add(Text("هزینه آزمون: " + brief.Offer.PriceText, 12, "TextSecondaryBrush", true));
            var card = Card(content);
            card.Name = "ServiceCard";
            Token(card, Border.BackgroundProperty, "PsychServiceGradientBrush");
            yield return card;
        }
    }

    /// <summary>
    /// The icon is docked right, and the label takes the remaining width because DockPanel fills
    /// with its last child.
    /// </summary>
    private static FrameworkElement SectionHeading(string title, string symbol)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var icon = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 10, 0), Child = Text(symbol, 16, "InfoTextBrush", true) };
        ((TextBlock)icon.Child).TextAlignment = TextAlignment.Center;
        Token(icon, Border.BackgroundProperty, "InfoLightBrush");
        DockPanel.SetDock(icon, Dock.Right); panel.Children.Add(icon);
        var label = Text(title, 16, "InfoTextBrush", true); label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Draws a 140-unit circular gauge centred in a 156-unit grid, giving radius 70 and centre (78,
    /// 78). The score and its maximum sit in the middle, with the band chip below.
    /// </summary>
    private static FrameworkElement Ring(PsychReportBrief brief)
    {
        var container = new StackPanel { Width = 166, Margin = new Thickness(0, 2, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        var root = new Grid { Name = "ScoreRing", FlowDirection = FlowDirection.LeftToRight, Width = 156, Height = 156, HorizontalAlignment = HorizontalAlignment.Left };
        var rail = new Ellipse { Width = 140, Height = 140, StrokeThickness = 10 };
        Token(rail, Shape.StrokeProperty, "BorderBrush");
        root.Children.Add(rail);
        var overall = brief.Overall;
        // The ratio is computed only when value, minimum and maximum are all present, and is 0
        // otherwise.
        var ratio = overall?.Value is { } value && overall.Min is { } min && overall.Max is { } max ? PsychReportPresentation.Ratio(value, min, max) : 0;
        switch (ratio)
        {
            // A full or overfull ratio is drawn as a whole ellipse, because an arc whose end point
            // equals its start point would draw nothing.
            case >= 1:
                var complete = new Ellipse { Width = 140, Height = 140, StrokeThickness = 10 };
                Token(complete, Shape.StrokeProperty, Tone(overall?.Band?.Tone));
                root.Children.Add(complete); break;
            case > 0:
                double angle = ratio * Math.PI * 2;
                // The arc starts at the top (78, 8) and runs clockwise; the end point comes from
                // sine and cosine of the angle. Example: ratio .25 gives angle π/2 and end (148,
                // 78), a quarter circle. The large-arc flag is set above half.
                var geometry = new PathGeometry { Figures = { new PathFigure { StartPoint = new Point(78, 8), Segments = { new ArcSegment(new Point(78 + 70 * Math.Sin(angle), 78 - 70 * Math.Cos(angle)), new Size(70, 70), 0, ratio > .5, SweepDirection.Clockwise, true) } } } };
                var progress = new Path { Data = geometry, StrokeThickness = 10, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                Token(progress, Shape.StrokeProperty, Tone(overall?.Band?.Tone));
                root.Children.Add(progress); break;
            // Zero, negative or missing ratios draw no progress arc. The rail turns to the info
            // brush only when there is no value at all.
            default:
                if (overall?.Value is null) Token(rail, Shape.StrokeProperty, "InfoTextBrush");
                break;
        }
        var center = new StackPanel { FlowDirection = FlowDirection.RightToLeft, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 115 };
        // Without a numeric value the overall label is shown instead, in a smaller 24pt font.
        string number = overall?.Value is { } score ? PsychReportPresentation.Number(score) : overall?.Label;
        center.Children.Add(Text(number, overall?.Value is null ? 24 : 34, "InfoTextBrush", true));
        // With a maximum the caption reads "out of max". Otherwise, when a value exists, the
        // caption depends on whether the chart is the pairs kind.
        if (overall?.Max is { } max2) center.Children.Add(Text("از " + PsychReportPresentation.Number(max2), 12, "TextSecondaryBrush"));
        else if (overall?.Value is not null) center.Children.Add(Text(brief.Chart.Kind == "pairs" ? "تیپ" : "بیشترین نمره", 11, "TextSecondaryBrush"));
        // The cast holds because every child added above comes from Text.
        foreach (TextBlock line in center.Children) line.TextAlignment = TextAlignment.Center;
        // A shrink-only Viewbox keeps long labels inside the 112-unit inner circle without
        // enlarging short ones.
        root.Children.Add(new Viewbox { Width = 112, Height = 112, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = center });
        container.Children.Add(root);
        if (overall?.Band is not null) container.Children.Add(Chip(overall.Band.Label, overall.Band.Tone));
        return container;
    }

    /// <summary>
    /// Dispatches on chart kind: "ladder" and "pairs" have dedicated renderers, and every other
    /// kind goes to Bars, which may choose horizontal rows.
    /// </summary>
    public static FrameworkElement Chart(PsychReportBrief brief, bool compact = false)
    {
        if (brief.Chart.Kind == "ladder") return Ladder(brief);
        if (brief.Chart.Kind == "pairs") return Pairs(brief.Chart.Pairs, compact);
        return Bars(brief.Chart, compact);
    }

    /// <summary>
    /// Shows the total-score bands as one segmented bar, with a triangle marker above it at the
    /// score's relative position and a legend of band ranges below.
    /// </summary>
    private static FrameworkElement Ladder(PsychReportBrief brief)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var overall = brief.Overall;
        panel.Children.Add(Text("محدوده نمره کل", 12, "TextSecondaryBrush"));
        var bands = brief.Chart.Ladder;
        var bar = new Grid { FlowDirection = FlowDirection.LeftToRight, Height = 28 };
        for (int i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            // Each segment's weight is the distance to the next band's minimum; the last band uses
            // its own span. Example: minimums 0, 5, 10 and a last maximum of 27 give weights 5, 5
            // and 17.
            double width = i + 1 < bands.Count ? bands[i + 1].Min - band.Min : band.Max - band.Min;
            // The .01 floor keeps every star weight positive when bands share a minimum or are out
            // of order.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(width, .01), GridUnitType.Star) });
            var segment = new Border { CornerRadius = new CornerRadius(3), Margin = new Thickness(1,0,1,0), ToolTip = band.Label };
            Token(segment, Border.BackgroundProperty, Tone(band.Tone)); Grid.SetColumn(segment, i); bar.Children.Add(segment);
        }
        var marker = new Polygon { Points = { new Point(0,0), new Point(10,0), new Point(5,8) } };
        Token(marker, Shape.FillProperty, "TextPrimaryBrush");
        // Without value, minimum and maximum the marker sits at the far left.
        double ratio = overall?.Value is { } score && overall.Min is { } min && overall.Max is { } max ? PsychReportPresentation.Ratio(score, min, max) : 0;
        var markerRow = new Grid { Height = 12, FlowDirection = FlowDirection.LeftToRight };
        // The marker row splits into ratio and 1 − ratio star columns. Example: ratio .4 gives the
        // first column 40% of the width.
        markerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
        markerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1-ratio, GridUnitType.Star) });
        // The marker is right-aligned in the first column. The −5 right margin shifts the 10-wide
        // triangle so its tip sits on the column boundary.
        marker.HorizontalAlignment = HorizontalAlignment.Right; marker.Margin = new Thickness(0, 0, -5, 0); marker.Width = 10; marker.Height = 8;
        markerRow.Children.Add(marker);
        panel.Children.Add(markerRow);
        panel.Children.Add(bar);
        var legend = new WrapPanel { Margin = new Thickness(0,6,0,0), FlowDirection = FlowDirection.LeftToRight };
        foreach (var band in bands)
        {
            var item = Text(band.Label + " (" + PsychReportPresentation.Number(band.Min) + "–" + PsychReportPresentation.Number(band.Max) + ")  ", 11, Tone(band.Tone));
            item.FlowDirection = FlowDirection.RightToLeft; legend.Children.Add(item);
        }
        panel.Children.Add(legend);
        return panel;
    }

    /// <summary>
    /// Lays out equal-width cells in rows. Row heights are computed during measure and reused in
    /// arrange, so arrange depends on a prior measure pass.
    /// </summary>
    private sealed class BarRows : Panel
    {
        private readonly List<double> _heights = [];
        private int _columns;
        protected override Size MeasureOverride(Size available)
        {
            // With unbounded width it assumes 600.
            double width = double.IsFinite(available.Width) ? available.Width : 600;
            // Allows about 90 units per column, clamped to 2–5 and never more than the child
            // count. Example: width 400 gives 4 columns, so 10 cells form rows of 4, 4 and 2.
            _columns = Math.Min(Children.Count, Math.Clamp((int)(width / 90), 2, 5));
            _heights.Clear();
            // Each row's height is the tallest child in it, measured at the column width with
            // unlimited height.
            for (int start = 0; start < Children.Count; start += _columns)
            {
                double height = 0;
                for (int index = start; index < Math.Min(start + _columns, Children.Count); index++)
                {
                    Children[index].Measure(new Size(width / _columns, double.PositiveInfinity));
                    height = Math.Max(height, Children[index].DesiredSize.Height);
                }
                _heights.Add(height);
            }
            // Reports the full available width and the sum of the row heights.
            return new Size(width, _heights.Sum());
        }
        protected override Size ArrangeOverride(Size final)
        {
            double top = 0;
            for (int row = 0; row < _heights.Count; row++)
            {
                for (int column = 0; column < _columns; column++)
                {
                    int index = row * _columns + column;
                    if (index >= Children.Count) break;
                    // Cells are placed left to right in column order, each with its row's height.
                    Children[index].Arrange(new Rect(column * final.Width / _columns, top, final.Width / _columns, _heights[row]));
                }
                top += _heights[row];
            }
            return final;
        }
    }

    /// <summary>
    /// Holds exactly two children, the overview card first and the result card second, and indexes
    /// them directly.
    /// </summary>
    private sealed class SummaryPanel : Panel
    {
        private bool _horizontal;
        public bool WideOverview { get; init; }
        protected override Size MeasureOverride(Size available)
        {
            double width = double.IsFinite(available.Width) ? available.Width : 980;
            // Side by side only at 860 units or more and when the overview is not marked wide.
            _horizontal = width >= 860 && !WideOverview;
            // The 16-unit gap is removed first and the rest split 66/34. Example: width 1000 gives
            // 649.44 for the overview and 334.56 for the result.
            Children[0].Measure(new Size(_horizontal ? (width - 16) * .66 : width, double.PositiveInfinity));
            Children[1].Measure(new Size(_horizontal ? (width - 16) * .34 : width, double.PositiveInfinity));
            return new Size(width, _horizontal ? Math.Max(Children[0].DesiredSize.Height, Children[1].DesiredSize.Height) : Children[0].DesiredSize.Height + Children[1].DesiredSize.Height);
        }
        protected override Size ArrangeOverride(Size final)
        {
            if (_horizontal)
            {
                double overviewWidth = (final.Width - 16) * .66;
                // The overview takes the right part and the result the left part, separated by the
                // 16-unit gap.
                Children[0].Arrange(new Rect(final.Width - overviewWidth, 0, overviewWidth, final.Height));
                Children[1].Arrange(new Rect(0, 0, final.Width - overviewWidth - 16, final.Height));
            }
            else
            {
                // When stacked, the overview gets its desired height and the result takes whatever
                // height remains, never negative.
                double first = Children[0].DesiredSize.Height;
                Children[0].Arrange(new Rect(0, 0, final.Width, first));
                Children[1].Arrange(new Rect(0, first, final.Width, Math.Max(0, final.Height - first)));
            }
            return final;
        }
    }

    /// <summary>
    /// Holds either a single chart or a 166-wide ring followed by a chart. A single child fills the
    /// whole width.
    /// </summary>
    private sealed class OverviewPanel : Panel
    {
        private bool _horizontal;
        protected override Size MeasureOverride(Size available)
        {
            double width = double.IsFinite(available.Width) ? available.Width : 650;
            // Side by side only with two children and at least 460 units of width.
            _horizontal = Children.Count == 2 && width >= 460;
            if (Children.Count == 1)
            {
                Children[0].Measure(new Size(width, double.PositiveInfinity));
                return new Size(width, Children[0].DesiredSize.Height);
            }
            // The ring always measures at 166. The chart gets the width minus 182, which leaves a
            // 16-unit gap when the two sit side by side.
            Children[0].Measure(new Size(166, double.PositiveInfinity));
            Children[1].Measure(new Size(_horizontal ? width - 182 : width, double.PositiveInfinity));
            return new Size(width, _horizontal
                ? Math.Max(Children[0].DesiredSize.Height, Children[1].DesiredSize.Height)
                : Children[0].DesiredSize.Height + Children[1].DesiredSize.Height + 12);
        }
        protected override Size ArrangeOverride(Size final)
        {
            if (Children.Count == 1)
                Children[0].Arrange(new Rect(final));
            else if (_horizontal)
            {
                // The ring sits at the right edge and the chart fills the left.
                Children[0].Arrange(new Rect(final.Width - 166, 0, 166, final.Height));
                Children[1].Arrange(new Rect(0, 0, final.Width - 182, final.Height));
            }
            else
            {
                double first = Children[0].DesiredSize.Height;
                Children[0].Arrange(new Rect(0, 0, final.Width, first));
                // When stacked the chart starts 12 units below the ring.
                Children[1].Arrange(new Rect(0, first + 12, final.Width, Math.Max(0, final.Height - first - 12)));
            }
            return final;
        }
    }

    /// <summary>
    /// Horizontal rows are used for T-score charts, charts with more than 12 bars, and any chart
    /// that has validity scales or multiple cutlines.
    /// </summary>
    private static bool UseHorizontalProfile(PsychReportChart chart) =>
        chart.Kind == "tscore" || chart.Bars.Count > 12 || chart.Validity.Count > 0 || chart.Cutlines.Count > 0;

    /// <summary>
    /// Draws each bar as a vertical column in a BarRows grid, unless the chart qualifies for
    /// horizontal rows.
    /// </summary>
    private static FrameworkElement Bars(PsychReportChart chart, bool compact = false)
    {
        if (UseHorizontalProfile(chart)) return TScores(chart, compact);
        var panel = new StackPanel();
        if (chart.Kind == "tscore" && chart.Cutline is not null)
            panel.Children.Add(Text(chart.Cutline.Label + ": T = " + PsychReportPresentation.Number(chart.Cutline.Value), 12, "WarningTextBrush"));
        var rows = new BarRows { HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 600 };
        foreach (var bar in chart.Bars)
        {
            // Bar area height is 90 when compact and 130 otherwise.
            double chartHeight = compact ? 90 : 130;
            var cell = new StackPanel { Margin = new Thickness(6, 6, 6, 14) };
            string valueLabel = chart.Kind == "tscore" ? "T = " + PsychReportPresentation.Number(bar.Value) : PsychReportPresentation.Number(bar.Value) + " از " + PsychReportPresentation.Number(bar.Max);
            // The bar height scales with its ratio. Example: 15 on a 0–30 range at 130 gives 65.
            double height = chartHeight * PsychReportPresentation.Ratio(bar.Value, bar.Min, bar.Max);
            // The extra 34 units leave room for the value label above a full-height bar.
            var chart1 = new Grid { Height = chartHeight + 34, FlowDirection = FlowDirection.LeftToRight };
            var plot = new Grid { Height = chartHeight, VerticalAlignment = VerticalAlignment.Bottom, FlowDirection = FlowDirection.LeftToRight };
            for (int i = 0; i <= 4; i++)
            {
                // Five horizontal guides sit at 0, ¼, ½, ¾ and the full height.
                var grid = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, i * chartHeight / 4) };
                Token(grid, Border.BackgroundProperty, "BorderBrush"); plot.Children.Add(grid);
            }
            var barRect = new Rectangle { Width = 44, Height = height, VerticalAlignment = VerticalAlignment.Bottom, RadiusX = 6, RadiusY = 6 };
            // Cluster bars with a met flag turn "high" when met and "calm" when not; other bars
            // keep their own tone.
            var tone = chart.Kind == "clusters" && bar.Met is { } met ? (met ? "high" : "calm") : bar.Tone;
            Token(barRect, Shape.FillProperty, Tone(tone));
            plot.Children.Add(barRect);
            // For cluster charts each bar's own required value is drawn as its threshold line.
            var cutline = chart.Kind == "tscore" ? chart.Cutline?.Value : chart.Kind == "clusters" ? bar.Required : null;
            if (cutline is { } line)
            {
                // The threshold rule is placed from the top, so its margin is the unfilled
                // fraction of the height.
                var rule = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, chartHeight * (1 - PsychReportPresentation.Ratio(line, bar.Min, bar.Max)), 0, 0) };
                Token(rule, Border.BackgroundProperty, "WarningTextBrush"); plot.Children.Add(rule);
            }
            chart1.Children.Add(plot);
            var valueText = Text(valueLabel, 12, "TextPrimaryBrush", true);
            valueText.TextAlignment = TextAlignment.Center; valueText.VerticalAlignment = VerticalAlignment.Bottom;
            // The value label's bottom margin lifts it 3 units above the bar top.
            valueText.Margin = new Thickness(0, 0, 0, height + 3);
            chart1.Children.Add(valueText);
            cell.Children.Add(chart1);
            // A short label is preferred when one is present.
            var label = Text(string.IsNullOrWhiteSpace(bar.Short) ? bar.Label : bar.Short, 11, "TextPrimaryBrush", true);
            label.TextAlignment = TextAlignment.Center;
            cell.Children.Add(label);
            // A band label takes precedence. Otherwise, bars with a required value get a met or
            // not-met chip.
            if (!string.IsNullOrWhiteSpace(bar.BandLabel)) cell.Children.Add(Chip(bar.BandLabel, tone, 10));
            else if (bar.Required is not null) cell.Children.Add(Chip(bar.Met == true ? "به حد لازم رسید" : "کمتر از حد لازم", tone, 10));
            // Lists the required value under the bar, with a check mark when it was met.
            if (bar.Required is { } detailLine) { var lineText = Text("لازم: " + PsychReportPresentation.Number(detailLine) + (bar.Met == true ? " ✓" : ""), 11); lineText.TextAlignment = TextAlignment.Center; cell.Children.Add(lineText); }
            rows.Children.Add(cell);
        }
        panel.Children.Add(rows);
        if (chart.Validity.Count > 0)
        {
            panel.Children.Add(Text("مقیاس‌های اعتبار پاسخ", 13, "TextPrimaryBrush", true));
            foreach (var bar in chart.Validity) panel.Children.Add(Text(bar.Label + ": T = " + PsychReportPresentation.Number(bar.Value) + " • " + bar.BandLabel, 12, Tone(bar.Tone)));
        }
        return panel;
    }

    /// <summary>
    /// Draws one horizontal track per bar in three left-to-right columns: the value on the left,
    /// the track in the middle and the label on the right.
    /// </summary>
    private static FrameworkElement TScores(PsychReportChart chart, bool compact = false, bool showCutlineLegend = true)
    {
        var panel = new StackPanel { MaxWidth = 650, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Multiple cutlines win over the single cutline. A chart with neither draws no rules and
        // no legend.
        var cutlines = chart.Cutlines.Count > 0 ? chart.Cutlines : chart.Cutline is null ? [] : [chart.Cutline];
        // T-score cutlines read "label: T = value". Other labels get the number appended only when
        // they do not already contain it.
        if (showCutlineLegend && cutlines.Count > 0)
            panel.Children.Add(Text(string.Join("  •  ", cutlines.Select(c => chart.Kind == "tscore" ? c.Label + ": T = " + PsychReportPresentation.Number(c.Value) : c.Label.Contains(PsychReportPresentation.Number(c.Value), StringComparison.Ordinal) ? c.Label : c.Label + ": " + PsychReportPresentation.Number(c.Value))), 11, "TextSecondaryBrush"));
        bool tscore = chart.Kind == "tscore";
        // Main bars come first and validity scales second; the boolean marks the validity group.
        foreach (var group in new[] { (chart.Bars, false), (chart.Validity, true) })
        {
            // The divider and heading appear only when the validity group has rows.
            if (group.Item2 && group.Item1.Count > 0)
            {
                var rule = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 6) };
                Token(rule, Border.BackgroundProperty, "BorderBrush"); panel.Children.Add(rule);
                panel.Children.Add(Text("مقیاس‌های اعتبار پاسخ", 13, "TextPrimaryBrush", true));
            }
            foreach (var bar in group.Item1)
            {
                var row = new Grid { Margin = new Thickness(0,4,0,6), FlowDirection = FlowDirection.LeftToRight };
                // Compact mode widens the side columns, from 95 to 165 for the value and from 110
                // to 145 for the label, because compact value text keeps the band on the same
                // line.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 165 : 95) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 145 : 110) });
                string valueText = tscore ? "T = " + PsychReportPresentation.Number(bar.Value) : PsychReportPresentation.Number(bar.Value) + " از " + PsychReportPresentation.Number(bar.Max);
                // The band label goes after a bullet in compact mode and on a new line otherwise.
                var value = Text(string.IsNullOrWhiteSpace(bar.BandLabel) ? valueText : valueText + (compact ? " • " : "\n") + bar.BandLabel, 11, "TextSecondaryBrush");
                value.FlowDirection = FlowDirection.RightToLeft; value.TextAlignment = TextAlignment.Center;
                var label = Text(string.IsNullOrWhiteSpace(bar.Short) ? bar.Label : bar.Short, 11, "TextPrimaryBrush", true);
                label.FlowDirection = FlowDirection.RightToLeft; label.TextAlignment = TextAlignment.Right;
                label.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(label, 2);
                row.Children.Add(label);
                row.Children.Add(value);
                var track = new Grid { Tag = "PsychTTrack", Height = 12, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
                Token(track, Panel.BackgroundProperty, "MutedBrush");
                var fill = new Grid();
                // Fill width uses ratio and 1 − ratio star columns with the rectangle in the first
                // column. Example: ratio .6 fills 60% of the track.
                double ratio = PsychReportPresentation.Ratio(bar.Value, bar.Min, bar.Max);
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1-ratio, GridUnitType.Star) });
                var progress = new Rectangle { RadiusX = 5, RadiusY = 5 };
                Token(progress, Shape.FillProperty, Tone(bar.Tone));
                fill.Children.Add(progress);
                track.Children.Add(fill);
                // Cutline rules are drawn on all main rows, but on validity rows only for T-score
                // charts.
                if (!group.Item2 || tscore) foreach (var cut in cutlines)
                {
                    var line = new Grid();
                    // Each cutline is placed relative to the row's own range, so the rule can
                    // shift between bars whose minimum and maximum differ.
                    double cutRatio = PsychReportPresentation.Ratio(cut.Value, bar.Min, bar.Max);
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cutRatio, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1-cutRatio, GridUnitType.Star) });
                    // The rule is right-aligned in the first column of its own split grid, which
                    // puts it exactly at the cut ratio.
                    var rule = new Border { Tag = "PsychTCutline", Width = 1, Height = 20, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                    // Cutlines at or above 85 use the high-ink brush; lower ones are drawn in
                    // secondary text colour.
                    Token(rule, Border.BackgroundProperty, cut.Value >= 85 ? "PsychHighInkBrush" : "TextSecondaryBrush");
                    line.Children.Add(rule); track.Children.Add(line);
                }
                Grid.SetColumn(track, 1);
                row.Children.Add(track);
                panel.Children.Add(row);
            }
        }
        return panel;
    }

    /// <summary>
    /// Draws each pair of opposing letters as one split bar, with the winning pole highlighted.
    /// </summary>
    private static FrameworkElement Pairs(IEnumerable<PsychReportPair> pairs, bool compact)
    {
        var panel = new StackPanel { MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var pair in pairs)
        {
            var titleText = string.IsNullOrWhiteSpace(pair.Short) ? pair.Label : pair.Short;
            // In compact mode both counts are folded into the title line and the separate label
            // row below is not shown.
            panel.Children.Add(Text(titleText + (compact ? " • " + pair.A.Letter + ": " + PsychReportPresentation.Number(pair.A.Count) + " / " + pair.B.Letter + ": " + PsychReportPresentation.Number(pair.B.Count) : ""), compact ? 11 : 12, "TextSecondaryBrush"));
            // The cast to double avoids integer division in the shares below.
            double total = (double)pair.A.Count + pair.B.Count;
            var labels = new Grid { FlowDirection = FlowDirection.LeftToRight };
            labels.ColumnDefinitions.Add(new ColumnDefinition()); labels.ColumnDefinitions.Add(new ColumnDefinition());
            var a = Text(pair.A.Letter + " • " + PsychReportPresentation.Number(pair.A.Count), 14, pair.Winner == pair.A.Letter ? "InfoTextBrush" : "TextSecondaryBrush", pair.Winner == pair.A.Letter);
            var b = Text(pair.B.Letter + " • " + PsychReportPresentation.Number(pair.B.Count), 14, pair.Winner == pair.B.Letter ? "InfoTextBrush" : "TextSecondaryBrush", pair.Winner == pair.B.Letter);
            a.FlowDirection = b.FlowDirection = FlowDirection.LeftToRight; b.TextAlignment = TextAlignment.Right; Grid.SetColumn(b, 1);
            labels.Children.Add(a); labels.Children.Add(b);
            if (!compact) panel.Children.Add(labels);
            var bar = new Grid { Height = compact ? 12 : 24, Margin = new Thickness(0,0,0,compact ? 8 : 14), FlowDirection = FlowDirection.LeftToRight };
            // Each pole's share of the bar is its count over the total. Example: 7 and 3 give .7
            // and .3. With a zero total both get .5.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(total > 0 ? pair.A.Count / total : .5, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(total > 0 ? pair.B.Count / total : .5, GridUnitType.Star) });
            for (int i = 0; i < 2; i++)
            {
                var pole = i == 0 ? pair.A : pair.B;
                var color = new Border { CornerRadius = new CornerRadius(4) };
                // Only the pole whose letter equals the winner is coloured; the other stays muted,
                // and both are muted when neither matches.
                Token(color, Border.BackgroundProperty, pair.Winner == pole.Letter ? "InfoTextBrush" : "MutedBrush");
                Grid.SetColumn(color, i); bar.Children.Add(color);
            }
            panel.Children.Add(bar);
        }
        return panel;
    }
}
