/*
 * Builds the complete WPF visual tree of a workshop completion certificate at a fixed 1200x850
 * size, using a Content record and its normalized style and language ids. Build stacks three
 * layers in one Grid: a left-to-right background canvas painted by WorkshopCertificateStyles, an
 * optional canvas holding the certificate-number chip, and a content Grid. The content Grid's rows
 * are appended one at a time through AddRow, Place and a running row index. Text helpers measure
 * strings with FormattedText in the Yekan font and shrink titles and body lines to fit a 820px
 * column. Logo, signature and stamp bytes are decoded into frozen bitmaps, and a decoding failure
 * falls back to a monogram or to no image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// Builds the certificate artboard (fixed 1200x850) for each visual style.
/// It knows nothing about the render service; the same UI tree serves the
/// on-screen preview and the export.
/// </summary>
internal static class WorkshopCertificateArtboard
{
    // Fixed artboard size (for export and styled preview).
    private const double W = 1200;
    private const double H = 850;

    /// <summary>
    /// Every text block uses this family, and MeasureWidth builds its Typeface from it, so the
    /// measured widths match the rendered glyphs.
    /// </summary>
    private static readonly FontFamily Yekan =
        new("pack://application:,,,/Resources/Fonts/#Yekan Bakh");

    /// <summary>
    /// The content Grid has 120px side margins, so its width is 1200 - 240 = 960. An 820px text
    /// column therefore leaves about 70px of slack on each side of centred text.
    /// </summary>
    private const double TextColumnWidth = 820;

    /// <summary>Persian document title.</summary>
    private const string TitleFa = "گواهی\u200Cنامه پایان دوره";

    private const string TitleEn = "Certificate of Completion";

    /// <summary>
    /// Overlay height reserved above the signature rule when no signatory has
    /// a signature or stamp image.
    /// </summary>
    private const double HandwritingSpace = 72;

    /// <summary>
    /// Document-title lines for the active language mode.
    /// </summary>
    private static (string Display, string? Secondary) DocumentTitles(string languageId)
    {
        // Any normalized id other than "en" or "fa_en" takes the default branch and gets the
        // Persian title alone.
        switch (CertificateLanguages.Normalize(languageId))
        {
            case "en":
                // A null secondary title tells Build to add no second title row.
                return (TitleEn, null);
            case "fa_en":
                // English display line with the Persian title as a second line.
                return (TitleEn, PersianTypography.Normalize(TitleFa));
            default:
                return (PersianTypography.Normalize(TitleFa), null);
        }
    }

    /// <summary>Builds the artboard for the given style.</summary>
    internal static FrameworkElement Build(Content c)
    {
        // The style is normalized once. Later helpers compare it with literal ids such as
        // "minimal", "modern", "royal", "classic" and "emerald", and any other id falls into their
        // default or ornate branches.
        string style = CertificateVisualStyles.Normalize(c.StyleId);
        // In bilingual mode the header is compressed: a smaller logo and clinic name, a lower top
        // margin and a lighter title. This makes room for the extra Persian title row and the
        // English workshop-title row.
        bool bilingual = CertificateLanguages.Normalize(c.LanguageId) == "fa_en";
        var p = WorkshopCertificateStyles.GetPalette(style);

        var primary = Frozen(p.Primary);
        var gold = Frozen(p.AccentDark);
        var ink = Frozen(p.Ink);

        // Children of this Grid are drawn in the order they are added: background, then the chip
        // canvas, then the content column on top.
        var root = new Grid
        {
            Width = W,
            Height = H,
            Background = Frozen(p.PageBg),
        };
        // Logical coordinates, no FlowDirection -> zero risk of Canvas mismatch.
        var bg = new Canvas
        {
            Width = W,
            Height = H,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
        };
        // Only the painting into this canvas happens here; its shapes use artboard coordinates
        // because the canvas is forced left-to-right.
        WorkshopCertificateStyles.PaintBackground(bg, style);
        root.Children.Add(bg);

        // Certificate-number chip + issue date in the top-left corner, on its own
        // left-to-right canvas.
        if (!string.IsNullOrWhiteSpace(c.CertificateNumber))
        {
            // This canvas covers the whole artboard, so the Canvas.SetLeft/SetTop values set
            // inside BuildCertNumberChip (58, 52) are absolute artboard positions.
            var certCanvas = new Canvas
            {
                Width = W,
                Height = H,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
            };
            // The null-forgiving operator is backed by the IsNullOrWhiteSpace check above.
            certCanvas.Children.Add(BuildCertNumberChip(c.CertificateNumber!, c.DateText, p, style, c.LanguageId));
            root.Children.Add(certCanvas);
        }

        // Content column. FlowDirection follows the language mode:
        //   fa_en / fa      -> RTL;
        //   en              -> LTR.
        var content = new Grid
        {
            FlowDirection = CertificateLanguages.Normalize(c.LanguageId) == "en"
                ? System.Windows.FlowDirection.LeftToRight
                : System.Windows.FlowDirection.RightToLeft,
            Margin = bilingual
                ? new Thickness(120, 36, 120, 64)
                : new Thickness(120, 74, 120, 64),
        };
        // The bilingual top margin is 36 instead of 74, which gives 38px more vertical room for
        // the additional title rows.
        root.Children.Add(content);

        // Index of the row currently being filled. Every AddRow must be followed by r++ (with or
        // without a Place) so RowDefinitions and row indices stay aligned.
        int r = 0;

        // A positive star value makes a proportional row that shares leftover height; zero makes
        // an auto-sized row. The two star rows below (1 and 1.25) split slack 1:1.25, so 225px of
        // slack becomes 100px above the body and 125px above the signatures.
        void AddRow(double star = 0)
        {
            if (star > 0)
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(star, GridUnitType.Star) });
            else
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Place puts the element in row r but does not advance r; callers increment r themselves.
        void Place(UIElement el)
        {
            Grid.SetRow(el, r);
            content.Children.Add(el);
        }

        AddRow();
        Place(BuildLogo(c, p, style, bilingual ? 74 : 92));
        r++;
        AddRow();
        Place(Text(c.ClinicName, bilingual ? 15.5 : 17, FontWeights.SemiBold, primary, top: 6));
        r++;
        AddRow();
        // A short ornament (150px wide, 9px above, 2px below) separates the clinic name from the
        // document title.
        Place(OrnamentDivider(style, p, 150, 9, 2));
        r++;

        // Document title: within each style's own size range.
        var (titleDisplay, titleSecondary) = DocumentTitles(c.LanguageId);
        // Worked sizes for royal (47): the single-language title is 47 x 0.74 = 34.78. In
        // bilingual mode the English line is 47 x 0.58 = 27.26 and the Persian line below it is 47
        // x 0.68 = 31.96, so the second line is the larger one.
        double titleSize = TitleSize(style);
        double displaySize = titleSize * (bilingual ? 0.58 : 0.74);
        FontWeight titleWeight = bilingual ? FontWeights.Normal : TitleWeight(style);
        // Alpha 0x7D is 125/255, about 49% opacity, for the bilingual display line. The Persian
        // line below uses 0xD2, about 82%.
        Brush titleFg = bilingual
            ? Frozen(System.Windows.Media.Color.FromArgb(0x7D, p.Primary.R, p.Primary.G, p.Primary.B))
            : primary;
        AddRow();
        Place(FitText(titleDisplay, displaySize, titleWeight, titleFg, TextColumnWidth, top: 7));
        r++;
        // Only fa_en returns a secondary title, so only that mode gets this extra row.
        if (titleSecondary != null)
        {
            AddRow();
            Place(FitText(titleSecondary, titleSize * 0.68, FontWeights.SemiBold,
                Frozen(System.Windows.Media.Color.FromArgb(0xD2, p.Primary.R, p.Primary.G, p.Primary.B)),
                TextColumnWidth, top: 4));
            r++;
        }

        // Workshop title (the placeholder title of a new workshop is not printed).
        if (!string.IsNullOrWhiteSpace(c.WorkshopTitle) && c.WorkshopTitle.Trim() != "کارگاه جدید")
        {
            // In English mode the English workshop title is used when present, with the Persian
            // title as fallback. The fa and fa_en modes always print the Persian title here.
            string workshopTitle = CertificateLanguages.Normalize(c.LanguageId) == "en"
                ? (string.IsNullOrWhiteSpace(c.WorkshopTitleEn) ? c.WorkshopTitle : c.WorkshopTitleEn)
                : c.WorkshopTitle;
            AddRow();
            // For the default size 45 the workshop title starts at 36 (bilingual) or 38.7. FitText
            // may shrink it further to fit the column.
            Place(FitText(workshopTitle, titleSize * (bilingual ? 0.8 : 0.86), FontWeights.Bold, gold,
                TextColumnWidth, top: bilingual ? 16 : 12));
            r++;
            // The English workshop title is added as a second, smaller line (45 x 0.44 = 19.8 for
            // the default size) only in fa_en mode and only when it is non-blank.
            if (CertificateLanguages.Normalize(c.LanguageId) == "fa_en"
                && !string.IsNullOrWhiteSpace(c.WorkshopTitleEn))
            {
                AddRow();
                Place(FitText(c.WorkshopTitleEn, titleSize * 0.44, FontWeights.Medium,
                    Frozen(System.Windows.Media.Color.FromArgb(0xB9, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                    TextColumnWidth, top: 12));
                r++;
            }
        }

        AddRow();
        Place(OrnamentDivider(style, p, 300, bilingual ? 16 : 10, 0));
        r++;
        // This first flexible row absorbs vertical slack between the header block and the body
        // lines.
        AddRow(1); // flex
        r++;

        // Long texts (more than 6 lines) use a smaller body size.
        double bodySize = c.BodyLines.Count > 6 ? 16 : 18.5;
        // The glow is applied only for these three ids; minimal, modern and any other id render
        // the name without an effect.
        bool nameShadow = style == "classic" || style == "royal" || style == "emerald";

        foreach (string line in c.BodyLines)
        {
            // Lines are matched against the participant name after trimming, so every line equal
            // to the name gets the name block. When ParticipantName is blank, a blank body line
            // matches here first and produces a name block instead of being skipped.
            if (line.Trim() == c.ParticipantName.Trim())
            {
                // Participant name with a faint gold glow on the ornate styles, then the flourish.
                AddRow();
                var nameBlock = new StackPanel();
                var name = FitText(c.ParticipantName, NameSize(style), FontWeights.Bold, primary,
                    TextColumnWidth, top: 6);
                if (nameShadow)
                {
                    // ShadowDepth 0 centres the shadow under the glyphs, so the blur reads as a
                    // soft halo rather than an offset shadow.
                    name.Effect = new DropShadowEffect
                    {
                        Color = p.AccentDark,
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = 0.18,
                    };
                }
                nameBlock.Children.Add(name);
                // The name and its flourish share one StackPanel so they occupy a single
                // auto-sized row.
                nameBlock.Children.Add(NameFlourish(style, p));
                Place(nameBlock);
                r++;
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                AddRow();
                Place(BodyLine(line.Trim(), bodySize, ink));
                r++;
            }
        }

        // The second flexible row gets 1.25 of the star weight, so the signatures sit slightly
        // lower than an even split would place them.
        AddRow(1.25); // weight so signatures don't hug the body
        r++;

        // BuildSignatureRow relies on this check: with no signatories it would create a
        // UniformGrid with zero columns.
        if (c.Signatories.Count > 0)
        {
            AddRow();
            Place(BuildSignatureRow(c.Signatories, p, style, c.LanguageId));
            r++;
        }
        // The footer row is always added; its divider is drawn even when no license number exists.
        AddRow();
        Place(BuildFooter(c, p, style));
        r++;

        return root;
    }

    // ----------------------------------------------------------------------
    // Internals
    // ----------------------------------------------------------------------

    /// <summary>
    /// Certificate content. LanguageId: fa (default) / fa_en / en.
    /// </summary>
    internal sealed record Content(
        string ParticipantName,
        string WorkshopTitle,
        string ClinicName,
        byte[]? Logo,
        string? CertificateNumber,
        string? DateText,
        string FacilitatorName,
        IReadOnlyList<string> BodyLines,
        IReadOnlyList<CertificateSignatory> Signatories,
        string StyleId,
        string LanguageId = "fa",
        string? WorkshopTitleEn = null,
        string? ParticipantNameEn = null,
        string? LicenseNumber = null);

    /// <summary>
    /// Holds one signatory's decoded bitmaps together with their clamped display heights, so the
    /// shared row height can be computed before any cell is built.
    /// </summary>
    private sealed record SignatureCell(
        CertificateSignatory Model,
        BitmapImage? Signature,
        BitmapImage? Stamp,
        double SignatureHeight,
        double StampHeight)
    {
        public bool HasImage => Signature != null || Stamp != null;

        /// <summary>Overlay height this cell needs above the rule (0 without images).</summary>
        public double NeededOverlay => !HasImage
            ? 0
            : Math.Max(Signature != null ? SignatureHeight : 0, Stamp != null ? StampHeight : 0) + 8;
    }

    // -- small builders -------------------------------------------------
    private static Brush Frozen(System.Windows.Media.Color c)
    {
        // Freezing makes the brush read-only, so one instance can be shared by many elements and
        // used from threads other than the one that created it.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Produces centred, wrapping text. MaxWidth is applied only when a finite width is passed, and
    /// LineHeight only when it is positive; otherwise WPF defaults apply.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight, Brush fg,
        double top = 0, double bottom = 0, double maxWidth = double.PositiveInfinity,
        double lineHeight = 0)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = Yekan,
            FontSize = size,
            FontWeight = weight,
            Foreground = fg,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, top, 0, bottom),
        };
        if (!double.IsPositiveInfinity(maxWidth)) tb.MaxWidth = maxWidth;
        if (lineHeight > 0) tb.LineHeight = lineHeight;
        return tb;
    }

    /// <summary>
    /// Shrinks a single-line text in 1.5px steps (not below 13) until its
    /// measured width fits the given width; the result never wraps.
    /// </summary>
    private static TextBlock FitText(string text, double size, FontWeight weight, Brush fg,
        double maxWidth, double top = 0, double bottom = 0)
    {
        // The width test runs before each decrement, so the loop stops at the first size of 13 or
        // less. Starting at 44, the last size tried is 12.5 (44 - 21 x 1.5). The target is
        // maxWidth - 8, which is 812 for the text column.
        double s = size;
        while (s > 13 && MeasureWidth(text, s, weight) > maxWidth - 8) s -= 1.5;
        // An infinite MaxWidth is passed so no width cap is set. Wrapping is switched off
        // afterwards because Text always sets Wrap, and a string still too wide at the final size
        // simply extends past the column.
        var tb = Text(text, s, weight, fg, top, bottom, double.PositiveInfinity, 0);
        tb.TextWrapping = TextWrapping.NoWrap;
        return tb;
    }

    private static double MeasureWidth(string text, double size, FontWeight weight)
    {
        // The measure uses the same typeface and size as rendering, with pixelsPerDip 1.0 and
        // right-to-left direction. Trailing spaces are counted in the returned width.
        var typeface = new Typeface(Yekan, FontStyles.Normal, weight, FontStretches.Normal);
        var formatted = new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.RightToLeft,
            typeface, size, Brushes.Black, 1.0);
        return formatted.WidthIncludingTrailingWhitespace;
    }

    // -- body lines (explanation text) --
    /// <summary>
    /// Renders an explanation line. A line wider than the text column is
    /// shrunk in 0.5px steps (at most 3.5px) and kept on one line; if it
    /// still doesn't fit, it wraps at the base size with line height
    /// size x 1.75.
    /// </summary>
    private static TextBlock BodyLine(string line, double baseSize, Brush ink)
    {
        // A line that fits at the base size skips the loop and takes the wrapping path at the
        // bottom, where it stays on one line.
        if (MeasureWidth(line, baseSize, FontWeights.Normal) > TextColumnWidth)
        {
            // For base 18.5 the sizes tried are 18.5, 18, ... down to 15.0 (eight steps); for base
            // 16 they run down to 12.5. The first iteration re-measures the base size.
            for (double s = baseSize; s >= baseSize - 3.5; s -= 0.5)
            {
                if (MeasureWidth(line, s, FontWeights.Normal) <= TextColumnWidth)
                {
                    var tb = Text(line, s, FontWeights.Normal, ink,
                        top: 5, bottom: 5, maxWidth: double.PositiveInfinity, lineHeight: 0);
                    tb.TextWrapping = TextWrapping.NoWrap;
                    return tb;
                }
            }
        }
        // This is the wrapping fallback with MaxWidth 820. The line height for base 18.5 is 18.5 x
        // 1.75 = 32.375px.
        return Text(line, baseSize, FontWeights.Normal, ink,
            top: 5, bottom: 5, maxWidth: TextColumnWidth, lineHeight: baseSize * 1.75);
    }

    /// <summary>
    /// Classic, emerald and any other style id get 45.
    /// </summary>
    private static double TitleSize(string styleId) => styleId switch
    {
        "minimal" => 40,
        "modern" => 42,
        "royal" => 47,
        _ => 45,
    };

    private static FontWeight TitleWeight(string styleId) => styleId == "minimal"
        ? FontWeights.SemiBold
        : FontWeights.Bold;

    private static double NameSize(string styleId) => styleId == "minimal" ? 40 : 44;

    // -- logo / header --
    private static FrameworkElement BuildLogo(Content c, WorkshopCertificateStyles.Palette p,
        string styleId, double logoSize)
    {
        // Bytes that fail the format check never reach the decoder and go straight to the
        // monogram.
        if (c.Logo != null && ImageValidation.IsSupportedImage(c.Logo))
        {
            try
            {
                // With CacheOption OnLoad, EndInit reads the whole stream, so the bitmap stays
                // usable after the using block disposes the MemoryStream.
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(c.Logo))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                return new Image
                {
                    Source = bmp,
                    Height = logoSize,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                };
            }
            catch { /* corrupted image -> fall through to monogram */ }
        }

        // No logo -> gold ring monogram with the first letter of the clinic name ("ف" if empty).
        string glyph = c.ClinicName.Trim() is { Length: > 0 } nm ? nm[..1] : "ف";
        var panel = new Grid { Width = logoSize, Height = logoSize, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new Ellipse
        {
            Stroke = WorkshopCertificateStyles.Foil(p),
            StrokeThickness = 3,
        });
        // The inner ring is inset 7px inside the foil ring, with alpha 0x5A (about 35%).
        panel.Children.Add(new Ellipse
        {
            Margin = new Thickness(7),
            Stroke = Frozen(System.Windows.Media.Color.FromArgb(0x5A,
                p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            StrokeThickness = 1,
        });
        // The glyph scales with the logo: 92px gives font size 42, and 74px gives about 33.8.
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = Yekan,
            FontSize = logoSize * (42.0 / 92.0),
            FontWeight = FontWeights.Bold,
            Foreground = Frozen(p.Primary),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -6, 0, 0),
        });
        return panel;
    }

    private static FrameworkElement BuildCertNumberChip(string certNo,
        string? dateText, WorkshopCertificateStyles.Palette p, string styleId, string languageId)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderBrush = Frozen(System.Windows.Media.Color.FromArgb(0x78, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            BorderThickness = new Thickness(1),
            Background = Frozen(System.Windows.Media.Color.FromArgb(0xEB, p.PageBg.R, p.PageBg.G, p.PageBg.B)),
            Padding = new Thickness(12, 5, 12, 5),
        };
        // Only English mode gets left-to-right order and English labels; both fa and fa_en use the
        // Persian labels right-to-left.
        bool isEn = CertificateLanguages.Normalize(languageId) == "en";
        var sp = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = isEn
                ? System.Windows.FlowDirection.LeftToRight
                : System.Windows.FlowDirection.RightToLeft,
        };
        sp.Children.Add(new TextBlock
        {
            Text = isEn ? "Certificate No.: " : "شماره گواهی: ",
            FontFamily = Yekan,
            FontSize = 12,
            Foreground = Frozen(p.AccentDark),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The number is forced left-to-right so digits and separators keep their order inside the
        // right-to-left panel.
        sp.Children.Add(new TextBlock
        {
            Text = certNo,
            FontFamily = Yekan,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Frozen(p.AccentDark),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The separator and the issue date appear only when a non-blank date is supplied; the date
        // text is shown as given.
        if (!string.IsNullOrWhiteSpace(dateText))
        {
            sp.Children.Add(new TextBlock
            {
                Text = "  |  ",
                FontFamily = Yekan,
                FontSize = 12,
                Foreground = Frozen(p.AccentDark),
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = (isEn ? "Issue date: " : "تاریخ صدور: ") + dateText,
                FontFamily = Yekan,
                FontSize = 12,
                Foreground = Frozen(p.AccentDark),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        chip.Child = sp;
        Canvas.SetLeft(chip, 58);
        Canvas.SetTop(chip, 52);
        return chip;
    }

    private static FrameworkElement OrnamentDivider(string styleId,
        WorkshopCertificateStyles.Palette p, double width, double top, double bottom)
    {
        FrameworkElement divider;
        // The minimal style uses 55% of the requested width: 150 becomes 82.5 and 300 becomes 165.
        if (styleId == "minimal")
        {
            divider = new Rectangle { Width = width * 0.55, Height = 1, Fill = Frozen(p.AccentDark) };
        }
        else if (styleId == "modern")
        {
            divider = new Rectangle
            {
                Width = width, Height = 3.5, RadiusX = 1.75, RadiusY = 1.75,
                Fill = Frozen(p.Accent),
            };
        }
        else
        {
            // Royal / classic / emerald: gold line + motif + line
            var grid = new Grid { Width = width, Height = 13 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var foil = WorkshopCertificateStyles.Foil(p);
            // Each call creates a new Rectangle because a WPF element can have only one parent;
            // the foil brush instance is shared between them.
            Rectangle Line()
            {
                var r = new Rectangle { Height = styleId == "royal" ? 1.7 : 1.3 };
                r.Fill = foil;
                r.VerticalAlignment = VerticalAlignment.Center;
                return r;
            }

            // Motif: circle for emerald, rotated square otherwise.
            Shape motif;
            if (styleId == "emerald")
            {
                motif = new Ellipse { Width = 7.5, Height = 7.5, Fill = Frozen(p.AccentDark) };
            }
            else
            {
                // The 45-degree RenderTransform turns the square into a diamond without changing
                // its 7.5px layout slot, because render transforms do not affect layout.
                motif = new Rectangle
                {
                    Width = 7.5, Height = 7.5,
                    Fill = Frozen(p.AccentDark),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(45),
                };
            }
            motif.Margin = new Thickness(8, 0, 8, 0);
            motif.VerticalAlignment = VerticalAlignment.Center;

            var l1 = Line();
            var l2 = Line();
            Grid.SetColumn(l1, 0);
            Grid.SetColumn(motif, 1);
            Grid.SetColumn(l2, 2);
            grid.Children.Add(l1);
            grid.Children.Add(motif);
            grid.Children.Add(l2);
            divider = grid;
        }

        divider.HorizontalAlignment = HorizontalAlignment.Center;
        divider.Margin = new Thickness(0, top, 0, bottom);
        return divider;
    }

    /// <summary>
    /// Flourish under the participant name: a thin rule (minimal), a rounded
    /// accent bar (modern), or a gold leaf with a center diamond and end dots.
    /// </summary>
    private static FrameworkElement NameFlourish(string styleId, WorkshopCertificateStyles.Palette p)
    {
        // The flourish canvas is 340 wide with its centre at x = 170 and y = 8. Both plain rules
        // are centred there: 85 to 255 for minimal and 95 to 245 for modern.
        var canvas = new Canvas
        {
            Width = 340,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Margin = new Thickness(0, 2, 0, 4),
        };
        if (styleId == "minimal")
        {
            canvas.Children.Add(new Line
            {
                X1 = 85, Y1 = 8, X2 = 255, Y2 = 8,
                Stroke = Frozen(p.AccentDark),
                StrokeThickness = 1.4,
            });
        }
        else if (styleId == "modern")
        {
            canvas.Children.Add(new Line
            {
                X1 = 95, Y1 = 8, X2 = 245, Y2 = 8,
                Stroke = Frozen(p.Accent),
                StrokeThickness = 3,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round,
            });
        }
        else
        {
            // The leaf runs from x 12 to 328. At its midpoint the upper Bezier reaches y = 0.125 x
            // 8 + 0.375 x 3.2 x 2 + 0.125 x 8 = 4.4 and the lower one 11.6, giving a lens about
            // 7.2px thick.
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 12,8 C 110,3.2 230,3.2 328,8 C 230,12.8 110,12.8 12,8 Z"),
                Fill = Frozen(p.AccentDark),
            });

            var diamond = new Rectangle
            {
                Width = 8,
                Height = 8,
                Fill = Frozen(p.AccentDark),
                Stroke = Frozen(System.Windows.Media.Color.FromArgb(0xB4, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)),
                StrokeThickness = 1,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(45),
            };
            // An 8px diamond at left 166 and top 4 has its centre at (170, 8), the middle of the
            // leaf.
            Canvas.SetLeft(diamond, 166);
            Canvas.SetTop(diamond, 4);
            canvas.Children.Add(diamond);

            // The dots are centred at x 6 and 334, and at y 5.75 + 2.25 = 8, just beyond the leaf
            // tips.
            foreach (double x in new[] { 6.0, 334.0 })
            {
                var dot = new Ellipse { Width = 4.5, Height = 4.5, Fill = Frozen(p.AccentDark) };
                Canvas.SetLeft(dot, x - 2.25);
                Canvas.SetTop(dot, 5.75);
                canvas.Children.Add(dot);
            }
        }
        return canvas;
    }

    // -- signatures and footer --
    private static FrameworkElement BuildSignatureRow(
        IReadOnlyList<CertificateSignatory> signatories,
        WorkshopCertificateStyles.Palette p, string styleId, string languageId)
    {
        string emptyCaption = CertificateLanguages.Normalize(languageId) == "en" ? "Signature" : "امضا";
        // At most four signatories are printed.
        var shown = signatories.Take(4).ToList();
        var row = new UniformGrid
        {
            Rows = 1,
            Columns = shown.Count,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = Math.Min(980, shown.Count * 300),
            Margin = new Thickness(0, 0, 0, 10),
        };

        // Resolve signature and stamp bitmaps FIRST so the row height can be sized to
        // the largest actual overlay.
        var cells = shown.Select(s =>
        {
            var sig = LoadImage(s.SignatureImage);
            var stamp = LoadImage(s.StampImage);
            // Scale percentages 60..180 -> 64/76px bases.
            double sigH = 64 * Math.Clamp(s.SignatureScalePercent, 60, 180) / 100.0;
            double stampH = 76 * Math.Clamp(s.StampScalePercent, 60, 180) / 100.0;
            return new SignatureCell(s, sig, stamp, sigH, stampH);
        }).ToList();

        // Reserve overlay space for the largest signature or stamp present.
        double rowHeight = cells.Count == 0 ? 0 : cells.Max(c => c.NeededOverlay);
        if (rowHeight <= 0) rowHeight = HandwritingSpace;   // empty rows still reserve handwriting space

        foreach (var cell in cells)
        {
            var s = cell.Model;
            var sp = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
            // Fixed overlay space above the rule.
            var overlay = new Grid
            {
                Height = rowHeight,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // When both images exist, the stamp is pushed left and the signature right so they
            // overlap only partly. The stamp is added first, so the signature is drawn over it.
            bool both = cell.Stamp != null && cell.Signature != null;
            // Stamp: faint behind, left-leaning.
            if (cell.Stamp != null)
            {
                overlay.Children.Add(new Image
                {
                    Source = cell.Stamp,
                    Height = cell.StampHeight,
                    Stretch = Stretch.Uniform,
                    Opacity = 0.85,
                    HorizontalAlignment = both ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(both ? 20 : 0, 0, 0, 3),
                });
            }
            if (cell.Signature != null)
            {
                overlay.Children.Add(new Image
                {
                    Source = cell.Signature,
                    Height = cell.SignatureHeight,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = both ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, both ? 18 : 0, 3),
                });
            }
            sp.Children.Add(overlay);
            // Minimal draws a 1px ink rule; the other styles draw a 1.4px rule with the foil
            // brush.
            sp.Children.Add(new Rectangle
            {
                Height = styleId == "minimal" ? 1 : 1.4,
                Width = 190,
                Fill = styleId == "minimal" ? Frozen(p.Ink) : WorkshopCertificateStyles.Foil(p),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
            });
            sp.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(s.Name) ? "—" : s.Name,
                FontFamily = Yekan,
                FontSize = 15.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Frozen(p.Primary),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            // A blank caption shows the default "Signature" word for the language. In English
            // mode, known Persian captions are translated by EnglishCaption; fa and fa_en show the
            // caption as entered.
            sp.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(s.Caption)
                    ? emptyCaption
                    : CertificateLanguages.Normalize(languageId) == "en"
                        ? EnglishCaption(s.Caption)
                        : s.Caption,
                FontFamily = Yekan,
                FontSize = 12,
                Foreground = Frozen(System.Windows.Media.Color.FromArgb(0xC8, p.Ink.R, p.Ink.G, p.Ink.B)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            row.Children.Add(sp);
        }
        return row;
    }

    /// <summary>
    /// English renderings for the default signature captions. Unknown or
    /// custom captions render unchanged.
    /// </summary>
    private static string EnglishCaption(string caption) => caption.Trim() switch
    {
        "مدرس" or "مدرس دوره" => "Instructor",
        "مدیر" or "مدیر کلینیک" => "Clinic Director",
        "مهر" or "مهر کلینیک" => "Clinic Stamp",
        "امضا" => "Signature",
        _ => caption,
    };

    private static FrameworkElement BuildFooter(Content c,
        WorkshopCertificateStyles.Palette p, string styleId)
    {
        // Thin divider, then the optional permit number.
        var footer = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        footer.Children.Add(new Rectangle
        {
            Width = 360,
            Height = 1,
            Fill = Frozen(System.Windows.Media.Color.FromArgb(0x5A, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        });

        // The permit line is added only for a non-blank license number. Its label follows the
        // language mode, and the text direction is left-to-right only in English.
        if (!string.IsNullOrWhiteSpace(c.LicenseNumber))
        {
            bool isEn = CertificateLanguages.Normalize(c.LanguageId) == "en";
            string label = isEn ? "Permit No." : "شماره مجوز:";
            // The number is wrapped in a first-strong isolate so its digits keep their order.
            string number = "\u2068" + c.LicenseNumber + "\u2069";
            footer.Children.Add(new TextBlock
            {
                Text = label + " " + number,
                FontFamily = Yekan,
                FontSize = 11.5,
                Foreground = Frozen(System.Windows.Media.Color.FromArgb(0xAA, p.Ink.R, p.Ink.G, p.Ink.B)),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = isEn
                    ? System.Windows.FlowDirection.LeftToRight
                    : System.Windows.FlowDirection.RightToLeft,
            });
        }

        return footer;
    }

    /// <summary>Decodes a base64 image; null when empty or unreadable.</summary>
    private static BitmapImage? LoadImage(string? base64)
    {
        // A null, empty or whitespace value returns null without attempting to decode.
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            // Convert.FromBase64String throws on malformed input. That exception and any bitmap
            // decoding error are caught below and turned into null.
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // The bitmap is fully loaded (OnLoad) and frozen before the using block disposes
                // the stream, so the returned image stays valid and can be shared.
                bmp.Freeze();
                return bmp;
            }
        }
        catch
        {
            return null;
        }
    }
}
