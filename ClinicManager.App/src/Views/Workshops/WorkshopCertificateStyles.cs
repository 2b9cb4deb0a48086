/*
 * Draws the decorative background layer of a fixed 1200 by 850 workshop certificate in one of nine
 * visual styles, and renders the same layer into a small bitmap for a style picker. A style id is
 * normalized through CertificateVisualStyles and then mapped to a Palette of eight colours and to
 * one Paint method. Classic is the fallback for both mappings. Each Paint method calls shared
 * helpers in a fixed order, and the helpers only append shapes to the canvas's Children, so
 * earlier calls sit underneath later ones and nothing is ever removed. Shapes are placed in
 * absolute canvas coordinates, and most brushes and geometries are frozen as they are created.
 */
using ClinicManager.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// Decorative layer behind the workshop-certificate canvas, one treatment per
/// <see cref="CertificateVisualStyles"/> id. Every element is parameterised by a small
/// <see cref="Palette"/>, so each theme draws its frames, ornaments and seals in its own
/// brand colours.
///
/// Compositing note: (a) ornament strokes share the warm multi-stop <see cref="Foil"/> gradient;
/// (b) <see cref="AddParchmentTexture"/> and <see cref="AddLinenTexture"/> overlay very
/// low-opacity hairlines so a flat fill picks up a paper or fabric grain; (c) soft radial blobs
/// give the aurora theme atmosphere instead of a flat tint; (d) every seal sits in a
/// drop-shadow group so it reads as pasted wax/foil, not vector art.
///
/// Pure draw code; no business logic.
/// </summary>
internal static class WorkshopCertificateStyles
{
    /// <summary>
    /// Design size in device-independent units. PaintBackground stamps it onto the canvas and
    /// full-page layers use it. Many helpers also hardcode coordinates derived from it, such as
    /// 1169 = W − 31 or 810 = H − 40, so changing it alone would leave corners and bands misplaced.
    /// </summary>
    internal const double W = 1200, H = 850;

    /// <summary>One theme's brand colors; every decoration reads these, nothing is hardcoded.</summary>
    internal sealed class Palette
    {
        /// <summary>
        /// All eight colours are required init-only members, so a palette cannot be created without
        /// every slot set. Color is a value type, so a built palette cannot change afterwards.
        /// </summary>
        public required Color Primary { get; init; }
        public required Color PrimaryDark { get; init; }
        public required Color Accent { get; init; }
        public required Color AccentLight { get; init; }
        public required Color AccentDark { get; init; }
        /// <summary>
        /// PageBg is the page colour. The thumbnail surface fills itself with it, and the corner
        /// ribbon's cut triangle repaints it so the cut looks like page showing through.
        /// </summary>
        public required Color PageBg { get; init; }
        /// <summary>
        /// Ink is only read by GetTextColors as the signer colour; none of the drawing helpers use
        /// it.
        /// </summary>
        public required Color Ink { get; init; }
        public required Color Secondary { get; init; }
    }

    /// <summary>
    /// Parses a hex literal through WPF's ColorConverter and casts the boxed result to Color. A
    /// malformed literal throws, and because every caller is a static field initializer, that would
    /// surface as a type initialization failure of the whole class on first use.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Classic is also the palette GetPalette returns, and the look PaintBackground draws, for any
    /// id that matches none of the other eight cases.
    /// </summary>
    private static readonly Palette ClassicPalette = new()
    {
        Primary = C("#1B2A4A"), PrimaryDark = C("#0E1830"), Accent = C("#C89B3C"),
        AccentLight = C("#F7E08A"), AccentDark = C("#8A6A1F"), PageBg = C("#FDF8EE"),
        Ink = C("#33363E"), Secondary = C("#E8DCC8"),
    };

    private static readonly Palette EmeraldPalette = new()
    {
        Primary = C("#14532D"), PrimaryDark = C("#052E16"), Accent = C("#B8860B"),
        AccentLight = C("#E8C870"), AccentDark = C("#6B4F08"), PageBg = C("#F4FBF2"),
        Ink = C("#1F2937"), Secondary = C("#86EFAC"),
    };

    private static readonly Palette ModernPalette = new()
    {
        Primary = C("#0F172A"), PrimaryDark = C("#020617"), Accent = C("#0D9488"),
        AccentLight = C("#5EEAD4"), AccentDark = C("#0F766E"), PageBg = C("#F8FAFC"),
        Ink = C("#334155"), Secondary = C("#94A3B8"),
    };

    /// <summary>
    /// Minimal takes its page colour from the framework's named white rather than from a hex
    /// literal.
    /// </summary>
    private static readonly Palette MinimalPalette = new()
    {
        Primary = C("#18181B"), PrimaryDark = C("#09090B"), Accent = C("#71717A"),
        AccentLight = C("#A1A1AA"), AccentDark = C("#52525B"), PageBg = Colors.White,
        Ink = C("#27272A"), Secondary = C("#E4E4E7"),
    };

    private static readonly Palette RoyalPalette = new()
    {
        Primary = C("#4A0404"), PrimaryDark = C("#2D0202"), Accent = C("#D4AF37"),
        AccentLight = C("#F7E7A8"), AccentDark = C("#8A6B12"), PageBg = C("#FFFAF3"),
        Ink = C("#3D1515"), Secondary = C("#FECACA"),
    };

    // One distinct palette apiece for the four newer themes.
    private static readonly Palette AuroraPalette = new()
    {
        Primary = C("#3B2A6B"), PrimaryDark = C("#241A45"), Accent = C("#7C5CE0"),
        AccentLight = C("#B9A6F5"), AccentDark = C("#4C36A0"), PageBg = C("#FBFAFF"),
        Ink = C("#3A3550"), Secondary = C("#7FD9E8"),
    };
    // Warm brick + ochre.
    private static readonly Palette TerracottaPalette = new()
    {
        Primary = C("#7C3A21"), PrimaryDark = C("#4E2213"), Accent = C("#C4643C"),
        AccentLight = C("#E8A882"), AccentDark = C("#8F4526"), PageBg = C("#FDF6EE"),
        Ink = C("#4A3227"), Secondary = C("#E4C9A8"),
    };
    // Deep navy + copper.
    private static readonly Palette MarinePalette = new()
    {
        Primary = C("#12385C"), PrimaryDark = C("#0A2136"), Accent = C("#B87333"),
        AccentLight = C("#E0B080"), AccentDark = C("#8A5423"), PageBg = C("#F7FAFC"),
        Ink = C("#26333F"), Secondary = C("#9DC4DC"),
    };
    // Muted green + heritage gold.
    private static readonly Palette BotanicPalette = new()
    {
        Primary = C("#3F5137"), PrimaryDark = C("#26311F"), Accent = C("#A38A55"),
        AccentLight = C("#D6C48E"), AccentDark = C("#6E5A2E"), PageBg = C("#FCFBF6"),
        Ink = C("#3A3A31"), Secondary = C("#BFCBA8"),
    };

    /// <summary>
    /// Normalizes the id before matching, so only the normalized value has to equal one of the
    /// eight constants. Anything else falls to ClassicPalette through the discard arm.
    /// PaintBackground repeats the same mapping in its own switch, so adding a style means adding
    /// an arm to both.
    /// </summary>
    internal static Palette GetPalette(string? styleId) => CertificateVisualStyles.Normalize(styleId) switch
    {
        CertificateVisualStyles.Emerald => EmeraldPalette,
        CertificateVisualStyles.Modern => ModernPalette,
        CertificateVisualStyles.Minimal => MinimalPalette,
        CertificateVisualStyles.Royal => RoyalPalette,
        CertificateVisualStyles.Aurora => AuroraPalette,
        CertificateVisualStyles.Terracotta => TerracottaPalette,
        CertificateVisualStyles.Marine => MarinePalette,
        CertificateVisualStyles.Botanic => BotanicPalette,
        _ => ClassicPalette,
    };

    /// <summary>(name, title, signer) colors; every theme is a dark brand tone, never the page's pale tint.</summary>
    public static (Color Name, Color Title, Color Signer) GetTextColors(string? styleId)
    {
        // Text colours come from the same palette slots the artwork uses: Primary for the
        // recipient name, AccentDark for the title and Ink for the signer. This keeps the text and
        // the ornaments in one colour family per theme.
        var p = GetPalette(styleId);
        return (p.Primary, p.AccentDark, p.Ink);
    }

    internal static void PaintBackground(Canvas canvas, string? styleId)
    {
        // The size is set first because the canvas's Width and Height are what a parent Viewbox or
        // layout measures, and the thumbnail relies on them to scale the fixed design. The method
        // only appends children and never clears them, so a canvas that is painted again must have
        // its Children cleared first or every layer stacks twice.
        canvas.Width = W;
        canvas.Height = H;
        // Mirrors GetPalette's mapping. Each Paint method reads its own palette field directly
        // rather than calling GetPalette.
        switch (CertificateVisualStyles.Normalize(styleId))
        {
            case CertificateVisualStyles.Emerald: PaintEmerald(canvas); break;
            case CertificateVisualStyles.Modern: PaintModern(canvas); break;
            case CertificateVisualStyles.Minimal: PaintMinimal(canvas); break;
            case CertificateVisualStyles.Royal: PaintRoyal(canvas); break;
            case CertificateVisualStyles.Aurora: PaintAurora(canvas); break;
            case CertificateVisualStyles.Terracotta: PaintTerracotta(canvas); break;
            case CertificateVisualStyles.Marine: PaintMarine(canvas); break;
            case CertificateVisualStyles.Botanic: PaintBotanic(canvas); break;
            default: PaintClassic(canvas); break;
        }
    }

    /// <summary>
    /// Small bitmap preview of one style's decorative layer, for the gallery picker.
    /// Reuses <see cref="PaintBackground"/> so the thumbnail can never drift from the
    /// real certificate. Nothing is added to the visual tree beyond this method's own
    /// throwaway surface, so calling it is harmless to the live preview.
    /// </summary>
    public static BitmapSource RenderStyleThumbnail(string? styleId, int width, int height)
    {
        // Each call builds its own throwaway surface and fills it with the style's PageBg. None of
        // the Paint methods lays down an opaque full-page colour, so without this background the
        // thumbnail would show the decorations over transparent pixels.
        var surface = new Canvas
        {
            Background = Frozen(GetPalette(styleId).PageBg),
        };
        // PaintBackground also gives the surface its 1200 by 850 size, which is the size the
        // Viewbox scales from.
        PaintBackground(surface, styleId);

        // Scale the fixed 1200x850 design to the requested size with a Viewbox rather than
        // scaling the RenderTargetBitmap, so absolutely-positioned children (some of which
        // deliberately extend off-canvas) land where they do on the real certificate.
        var scaler = new Viewbox { Width = width, Height = height, Stretch = Stretch.Fill };
        scaler.Child = surface;

        // The Viewbox is never attached to a window, so layout has to be driven by hand. Measure
        // and Arrange at the target size give the Viewbox and its canvas real bounds, and
        // UpdateLayout settles them before rendering.
        scaler.Measure(new Size(width, height));
        scaler.Arrange(new Rect(0, 0, width, height));
        scaler.UpdateLayout();

        // At 96 DPI one bitmap pixel equals one device-independent unit, so a 240 by 170 request
        // yields exactly that many pixels at a 0.2 scale of the design. Stretch.Fill squeezes a
        // request with another aspect ratio, such as 200 by 200, rather than letterboxing it.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(scaler);
        // Freezing makes the bitmap immutable, so the caller can cache it or pass it across
        // threads.
        bmp.Freeze();
        return bmp;
    }

    // ═══════════════ STYLE: CLASSIC ═══════════════

    private static void PaintClassic(Canvas canvas)
    {
        // Layers are appended from bottom to top: grain, glow and sheen first, then guilloche and
        // watermark, then frames, corner pieces, bands and ribbons, then the seal. The vignette
        // comes last so its edge tint also falls over the seal and the ribbons.
        var p = ClassicPalette;
        AddParchmentTexture(canvas, p);
        AddCenterGlow(canvas, p);
        AddSheen(canvas);
        AddGuillocheBorder(canvas, p.Primary, 0.13);
        AddSunburstWatermark(canvas, 600, 425, p.Primary, 0.05);
        // The frame sits at inset 14 with a 4-unit foil stroke. Its supporting rules land at 11,
        // 18 and 22, and the accent rule on the next line at 36 sits inside all of them.
        AddBeveledFoilFrame(canvas, p, 14, 4);
        AddInnerAccentRule(canvas, p.AccentDark, 36, 0.8);
        AddCornerOrnaments(canvas, p);
        // Rosettes at inset 16 centre on the foil line, which runs from 14 to 18 when its 4-unit
        // stroke is drawn inside the rectangle. This puts each jewel on a frame corner.
        AddFrameCornerRosettes(canvas, p, 16);
        // Both diamond bands centre on the page midline x 600, at y 40 and at its mirror 810 = H −
        // 40.
        AddDiamondBand(canvas, 600, 40, 11, p.Accent);
        AddDiamondBand(canvas, 600, 810, 11, p.Accent);
        // Ribbons go only in the top-right and bottom-left corners; the other two corners get the
        // ornaments and rosettes alone.
        AddCornerRibbon(canvas, topRight: true, p);
        AddCornerRibbon(canvas, topRight: false, p);
        // The seal sits near the right edge at x 1078. Emerald's oak seal uses the mirrored x 122
        // = W − 1078 at the same height.
        AddScallopedSeal(canvas, 1078, 468, p, withLaurel: true);
        AddVignette(canvas, p.Primary, 0.13);
    }

    // ═══════════════ STYLE: EMERALD ═══════════════

    private static void PaintEmerald(Canvas canvas)
    {
        // Linen grain and a light gradient wash take the place of Classic's parchment and glow.
        // The vines at y 47 and 803 (H − 47) are the same curve, reflected by flip.
        var p = EmeraldPalette;
        AddLinenTexture(canvas, p);
        AddGradientWash(canvas, p.PageBg, p.Secondary, 0.07);
        AddSheen(canvas);
        AddSunburstWatermark(canvas, 600, 425, p.Primary, 0.045);
        AddOrganicFrame(canvas, p, 24);
        AddInnerAccentRule(canvas, p.AccentDark, 40, 0.6);
        AddLeafVine(canvas, 47, p, flip: false);
        AddLeafVine(canvas, 803, p, flip: true);
        AddBotanicalCorners(canvas, p);
        AddOakLeafSeal(canvas, 122, 468, p);
        AddVignette(canvas, p.Primary, 0.09);
    }

    // ═══════════════ STYLE: MODERN ═══════════════

    private static void PaintModern(Canvas canvas)
    {
        // Modern has no paper grain and no vignette. A dot grid and tinted diagonal wedges form
        // the base. Above them come the frame, corner ticks, and three accent bars, two stacked at
        // the top (y 30 and 38) and one at y 820. Two badges go on opposite sides, one filled and
        // one outline-only.
        var p = ModernPalette;
        AddDotTexture(canvas, p.Accent, 0.055);
        AddDiagonalBands(canvas, p);
        AddModernFrame(canvas, p);
        AddBoldCorners(canvas, p);
        AddAccentBar(canvas, 600, 30, 360, p.Accent, 4);
        AddAccentBar(canvas, 600, 38, 180, p.AccentLight, 1.5);
        AddAccentBar(canvas, 600, 820, 360, p.AccentDark, 4);
        AddModernBadge(canvas, 1072, 260, p);
        AddModernBadge(canvas, 124, 600, p, outlineOnly: true);
        AddChevronStack(canvas, 1080, 620, p);
    }

    // ═══════════════ STYLE: MINIMAL ═══════════════

    private static void PaintMinimal(Canvas canvas)
    {
        // The two watermark calls nest. The 300 call strokes rings of radius 300 and 150, and the
        // 150 call strokes rings of 150 and 75, so radius 150 is drawn twice at slightly different
        // alphas and widths.
        var p = MinimalPalette;
        AddDotTexture(canvas, p.Accent, 0.028);
        AddMinimalDoubleFrame(canvas, p);
        AddCircleWatermark(canvas, 600, 425, 300, p.Accent, 0.06);
        AddCircleWatermark(canvas, 600, 425, 150, p.Accent, 0.04);
        AddHairlineCorners(canvas, p);
        AddAccentBar(canvas, 600, 32, 120, p.Primary, 1);
        AddAccentBar(canvas, 600, 818, 120, p.Primary, 1);
    }

    // ═══════════════ STYLE: ROYAL ═══════════════

    private static void PaintRoyal(Canvas canvas)
    {
        // The four baroque corners get sign pairs (1,1), (−1,1), (1,−1) and (−1,−1), so one
        // artwork is mirrored into each corner. The seal ensemble goes on the left at x 128, with
        // its crown 92 units above the seal centre.
        var p = RoyalPalette;
        AddParchmentTexture(canvas, p);
        AddGradientWash(canvas, p.PageBg, p.Secondary, 0.05);
        AddSheen(canvas);
        AddSunburstWatermark(canvas, 600, 425, p.Primary, 0.05);
        AddBaroqueFrame(canvas, p);
        AddFleurDeLisBand(canvas, 600, 40, p);
        AddFleurDeLisBand(canvas, 600, 810, p);
        AddBaroqueCorner(canvas, 60, 96, p, 1, 1);
        AddBaroqueCorner(canvas, 1140, 60, p, -1, 1);
        AddBaroqueCorner(canvas, 60, 790, p, 1, -1);
        AddBaroqueCorner(canvas, 1140, 790, p, -1, -1);
        AddRoyalSealEnsemble(canvas, 128, 470, p);
        AddVignette(canvas, p.Primary, 0.15);
    }

    // ═══════════════ STYLE: AURORA ═══════════════
    // Soft radial washes, two luminous sweeping arcs and a faint dot texture.

    private static SolidColorBrush Frozen(Color c)
    {
        // A frozen brush is immutable and can be shared without change notifications. Most
        // single-colour strokes and fills in this class go through this helper, and each call
        // makes a new brush.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static void PaintAurora(Canvas canvas)
    {
        // Three large translucent blobs are centred at or past the page edges. Two sweep rings
        // have centres below the page, so only their upper arcs show. A faint dot grid and a
        // centre glow are layered on top.
        var p = AuroraPalette;
        AddRadialBlob(canvas, -40, -20, 640, p.Accent, 0.30);
        AddRadialBlob(canvas, 1220, 890, 600, p.Secondary, 0.34);
        AddRadialBlob(canvas, 1100, 20, 340, p.AccentLight, 0.20);
        // With centre y 1060 and radius 700, the ring's top crosses y 360. It meets the bottom
        // edge y 850 about 668 units either side of x 600, so the visible arc spans the full
        // width. The second ring's centre is 22 units lower, so the two arcs run 22 apart.
        AddSweepArc(canvas, 600, 1060, 700, p.Accent, 0.35, 2.2);
        AddSweepArc(canvas, 600, 1082, 700, p.AccentLight, 0.25, 1.2);
        AddDotTexture(canvas, p.Primary, 0.03);
        AddCenterGlow(canvas, p);
    }

    // ═══════════════ STYLE: TERRACOTTA ═══════════════
    // Linen grain, a gradient rail down the left edge with an accent stripe, outlined and
    // filled discs, and a thin rule along the bottom.

    private static void PaintTerracotta(Canvas canvas)
    {
        var p = TerracottaPalette;
        AddLinenTexture(canvas, p);
        // A 90-degree gradient angle runs the fill from top to bottom, from Primary at the top to
        // AccentDark at the foot of the 96-wide rail.
        var rail = new Rectangle
        {
            Width = 96,
            Height = H,
            Fill = new LinearGradientBrush(p.Primary, p.AccentDark, 90),
            IsHitTestVisible = false,
        };
        canvas.Children.Add(rail);
        var chop = new Rectangle
        {
            Width = 10,
            Height = H,
            Fill = Frozen(p.Accent),
            IsHitTestVisible = false,
        };
        // The accent stripe starts where the rail ends, so it covers x 96 to 106.
        Canvas.SetLeft(chop, 96);
        canvas.Children.Add(chop);
        // Both rings and the lower disc are centred at x 48, the middle of the rail.
        AddOutlineCircle(canvas, 48, 150, 30, Colors.White, 0.55, 2);
        AddOutlineCircle(canvas, 48, 150, 18, Colors.White, 0.35, 1.5);
        AddFilledCircle(canvas, 48, 700, 22, p.AccentLight, 0.75);
        // A disc of radius 210 centred at x 1160 reaches x 1370, so most of it lies past the right
        // edge and only its left part shows.
        AddFilledCircle(canvas, 1160, 425, 210, p.Secondary, 0.28);
        AddAccentBar(canvas, 640, 816, 520, p.AccentDark, 1);
    }

    // ═══════════════ STYLE: MARINE ═══════════════
    // Gradient header band with a foil rule, waves along the bottom edge, and hairline rails
    // framing the body.

    private static void PaintMarine(Canvas canvas)
    {
        var p = MarinePalette;
        // Gradient angle 0 runs the header fill from left to right, PrimaryDark to Primary, across
        // the 104-unit band. The 3-unit foil rule is placed at y 104, directly beneath it.
        var header = new Rectangle
        {
            Width = 1200,
            Height = 104,
            Fill = new LinearGradientBrush(p.PrimaryDark, p.Primary, 0),
            IsHitTestVisible = false,
        };
        canvas.Children.Add(header);
        var band = new Rectangle
        {
            Width = 1200,
            Height = 3,
            Fill = FoilHorizontal(p),
            IsHitTestVisible = false,
        };
        Canvas.SetTop(band, 104);
        canvas.Children.Add(band);
        AddDotTexture(canvas, p.Primary, 0.035);
        // The first wave has baseline 810 and amplitude 22, so it rises to 788 and dips to 832.
        // The second, at 830 and 16, sits lower. The stroke reuses 810 and 22 exactly, so it
        // traces the first fill's top edge point for point.
        AddWave(canvas, 810, 22, p.Secondary, 0.22);
        AddWave(canvas, 830, 16, p.Secondary, 0.3);
        AddWaveStroke(canvas, 810, 22, p.Accent, 0.55, 1.6);
        // Rails at x 46 and 1154 (W − 46) run from y 128, below the header, down to 804. There the
        // bottom rail joins them into a U, all in Primary at alpha 60.
        var strokeColor = Frozen(Color.FromArgb(60, p.Primary.R, p.Primary.G, p.Primary.B));
        canvas.Children.Add(new Line { X1 = 46, Y1 = 128, X2 = 46, Y2 = 804, Stroke = strokeColor, StrokeThickness = 1 });
        canvas.Children.Add(new Line { X1 = 1154, Y1 = 128, X2 = 1154, Y2 = 804, Stroke = strokeColor, StrokeThickness = 1 });
        canvas.Children.Add(new Line { X1 = 46, Y1 = 804, X2 = 1154, Y2 = 804, Stroke = strokeColor, StrokeThickness = 1 });
    }

    // ═══════════════ STYLE: BOTANIC ═══════════════
    // Parchment grain on a soft wash, a laurel branch down each side, and fine accent rules
    // at top and bottom.

    private static void PaintBotanic(Canvas canvas)
    {
        // The branches at x 138 and 1062 (W − 138) are symmetric about the midline and span y 210
        // to 640. The right one passes mirrored: true, so its stem bows and its leaves alternate
        // the opposite way.
        var p = BotanicPalette;
        AddParchmentTexture(canvas, p);
        AddGradientWash(canvas, p.PageBg, p.Secondary, 0.1);
        AddLaurelBranch(canvas, 138, 210, 640, p, mirrored: false);
        AddLaurelBranch(canvas, 1062, 210, 640, p, mirrored: true);
        // Full-width rules sit at y 62 and 802, with a shorter, darker 340-wide rule 8 units under
        // the top one.
        AddAccentBar(canvas, 600, 62, 700, p.Accent, 1);
        AddAccentBar(canvas, 600, 70, 340, p.AccentDark, 0.8);
        AddAccentBar(canvas, 600, 802, 700, p.Accent, 1);
        AddVignette(canvas, p.Primary, 0.06);
    }

    /// <summary>
    /// Faint radial glows, often centred off-canvas, so they read as ambient light rather than
    /// decoration. Each fades to fully transparent at the same hue, not white, so the
    /// blob never shows a visible rim (white-to-color fades usually do).
    /// </summary>
    private static void AddRadialBlob(Canvas canvas, double cx, double cy, double radius, Color c, double opacity)
    {
        // With origin and centre in the middle and a radius of 0.5 in relative units, the gradient
        // exactly fills the ellipse. The alpha is 255 × opacity, truncated, so 0.30 gives 76 and
        // 0.34 gives 86.
        var b = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        b.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B), 0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        b.Freeze();
        var blob = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = b,
            IsHitTestVisible = false,
        };
        // The left and top are offset by the radius so that (cx, cy) is the blob's centre. For
        // (−40, −20, 640), the 1280-wide ellipse starts at (−680, −660), well outside the page.
        Canvas.SetLeft(blob, cx - radius);
        Canvas.SetTop(blob, cy - radius);
        canvas.Children.Add(blob);
    }

    /// <summary>Low-opacity elliptical arc, used to suggest a movement sweep without reading as a seal.</summary>
    private static void AddSweepArc(Canvas canvas, double cx, double cy, double radius, Color c, double opacity, double thickness)
    {
        // The ellipse has a stroke and no fill, so the ring's interior stays clear; (cx, cy) is
        // again its centre.
        var arc = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Stroke = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)),
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(arc, cx - radius);
        Canvas.SetTop(arc, cy - radius);
        canvas.Children.Add(arc);
    }

    /// <summary>
    /// Stroke-only circle centred on (cx, cy). Opacity from 0 to 1 becomes a truncated byte alpha,
    /// so 0.55 gives 140.
    /// </summary>
    private static void AddOutlineCircle(Canvas canvas, double cx, double cy, double r, Color c, double opacity, double thickness)
    {
        var circle = new Ellipse
        {
            Width = r * 2,
            Height = r * 2,
            Stroke = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)),
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(circle, cx - r);
        Canvas.SetTop(circle, cy - r);
        canvas.Children.Add(circle);
    }

    /// <summary>
    /// Filled counterpart of AddOutlineCircle. An opacity of 0.75 becomes alpha 191, and 0.28
    /// becomes 71.
    /// </summary>
    private static void AddFilledCircle(Canvas canvas, double cx, double cy, double r, Color c, double opacity)
    {
        var circle = new Ellipse
        {
            Width = r * 2,
            Height = r * 2,
            Fill = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(circle, cx - r);
        Canvas.SetTop(circle, cy - r);
        canvas.Children.Add(circle);
    }

    /// <summary>
    /// Stroked edge of the same full-width sine wave that <see cref="AddWave"/> fills.
    /// </summary>
    private static void AddWaveStroke(Canvas canvas, double baseY, double amplitude, Color c, double opacity, double thickness)
    {
        // Samples every 8 units from 0 to W inclusive. Because 8 divides 1200, the last sample
        // lands exactly on x 1200, giving 151 points. sin(x / 120) has a period of about 754
        // units, so the page shows roughly 1.6 cycles. The figure is left open and only stroked.
        var fig = new PathFigure { StartPoint = new Point(0, baseY) };
        for (double x = 0; x <= W; x += 8)
        {
            var y = baseY + Math.Sin(x / 120) * amplitude;
            fig.Segments.Add(new LineSegment(new Point(x, y), true));
        }
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        geo.Freeze();
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geo,
            Stroke = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)),
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        });
    }

    /// <summary>
    /// Gentle sine-wave strip spanning the full width, filled down to the bottom of the page.
    /// </summary>
    private static void AddWave(Canvas canvas, double baseY, double amplitude, Color c, double opacity)
    {
        // IsClosed and the two extra segments to (W, H) and (0, H) turn the wave into a closed
        // band, so the fill runs from the wavy top edge down to the page bottom. The sampling and
        // sine match AddWaveStroke; if one changes, the stroke no longer lies on the fill's edge.
        var fig = new PathFigure { StartPoint = new Point(0, baseY), IsClosed = true };
        for (double x = 0; x <= W; x += 8)
        {
            var y = baseY + Math.Sin(x / 120) * amplitude;
            fig.Segments.Add(new LineSegment(new Point(x, y), true));
        }
        fig.Segments.Add(new LineSegment(new Point(W, H), true));
        fig.Segments.Add(new LineSegment(new Point(0, H), true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        geo.Freeze();
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geo,
            Fill = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)),
            IsHitTestVisible = false,
        });
    }

    /// <summary>
    /// Hand-drawn laurel branch: one curved stem plus alternating leaves that are largest in
    /// the middle and shrink toward both ends, so it reads as a natural sprig rather than a
    /// row of identical strokes.
    /// </summary>
    private static void AddLaurelBranch(Canvas canvas, double x, double yTop, double yBottom, Palette p, bool mirrored)
    {
        // Stem and leaves share Primary at different alphas, 130 for strokes and 85 for fills. The
        // leaf outlines use AccentDark at alpha 60.
        var leafStroke = Frozen(Color.FromArgb(130, p.Primary.R, p.Primary.G, p.Primary.B));
        var leafFill = Frozen(Color.FromArgb(85, p.Primary.R, p.Primary.G, p.Primary.B));
        var vein = Frozen(Color.FromArgb(60, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B));
        // dir flips the stem's bow and the side each leaf starts on, which is what makes the
        // mirrored branch.
        var dir = mirrored ? -1 : 1;

        var stemFig = new PathFigure { StartPoint = new Point(x, yTop) };
        // The control point sits 18 units to the side at the vertical midpoint. A quadratic curve
        // reaches only half that offset, about 9 units, at its middle.
        stemFig.Segments.Add(new QuadraticBezierSegment(
            new Point(x - 18 * dir, (yTop + yBottom) / 2),
            new Point(x, yBottom), true));
        var stemGeo = new PathGeometry();
        stemGeo.Figures.Add(stemFig);
        stemGeo.Freeze();
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = stemGeo,
            Stroke = leafStroke,
            StrokeThickness = 1.4,
            IsHitTestVisible = false,
        });

        const int leafCount = 11;
        for (int i = 0; i < leafCount; i++)
        {
            // t takes the midpoint of each of 11 equal slices, so no leaf lands exactly on an end.
            // For example, i = 0 gives t ≈ 0.045 and i = 5 gives t = 0.5.
            var t = (i + 0.5) / leafCount;
            var y = yTop + (yBottom - yTop) * t;
            // 4t(1 − t) is 0 at the ends and 1 at t = 0.5, so the leaves' sideways shift peaks at
            // 18 units in the middle.
            var sway = -18 * dir * 4 * t * (1 - t);
            var lx = x + sway;
            // Even indices go to −dir and odd ones to dir, so the leaves alternate sides down the
            // stem.
            var side = i % 2 == 0 ? -dir : dir;
            // Leaf length is 26 at the middle and shrinks linearly toward both ends. At i = 0, |t
            // − 0.5| ≈ 0.455, which gives about 18.7.
            var length = 26 - Math.Abs(t - 0.5) * 16;
            // Each leaf is an ellipse 0.4 times as tall as it is long. It rotates by 38 degrees
            // about its left end at mid-height, (0, 0.2 × length): −38 on the positive side, +38
            // on the other.
            var leaf = new Ellipse
            {
                Width = length,
                Height = length * 0.4,
                Fill = leafFill,
                Stroke = vein,
                StrokeThickness = 0.6,
                IsHitTestVisible = false,
                RenderTransform = new RotateTransform(side > 0 ? -38 : 38, 0, length * 0.2),
            };
            // A leaf on the positive side starts at the stem and extends to the right. A leaf on
            // the other side is shifted left by its own length so that it ends at the stem.
            Canvas.SetLeft(leaf, side > 0 ? lx : lx - length);
            Canvas.SetTop(leaf, y - length * 0.2);
            canvas.Children.Add(leaf);
        }
        // A small AccentDark dot is placed 6 units below the stem's lower end.
        AddFilledCircle(canvas, x, yBottom + 6, 3.5, p.AccentDark, 0.55);
    }

    // ═══════════════ SHARED BUILDING BLOCKS ═══════════════

    /// <summary>
    /// Warm diagonal brass/foil gradient used for ornament strokes, fills and frames in every
    /// theme; returned frozen.
    /// </summary>
    internal static LinearGradientBrush Foil(Palette p)
    {
        // Start and end points are relative, so every shape painted with this brush gets its own
        // sweep from its top-left corner to its bottom-right. The white stop at 0.56 is squeezed
        // between AccentLight stops at 0.50 and 0.62, which makes a narrow glint just past the
        // middle. Each call builds a new brush.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(p.AccentDark, 0),
                new GradientStop(p.Accent, 0.28),
                new GradientStop(p.AccentLight, 0.50),
                new GradientStop(Colors.White, 0.56),
                new GradientStop(p.AccentLight, 0.62),
                new GradientStop(p.Accent, 0.78),
                new GradientStop(p.AccentDark, 1),
            },
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>Horizontal variant of <see cref="Foil"/>, for long runs (bands, rules, pearls).</summary>
    private static LinearGradientBrush FoilHorizontal(Palette p)
    {
        // Uses the same accent slots, but the sweep runs left to right across each element and has
        // no white stop. Long thin shapes therefore get symmetric dark–light–dark shading without
        // a glint.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(p.AccentDark, 0),
                new GradientStop(p.Accent, 0.30),
                new GradientStop(p.AccentLight, 0.50),
                new GradientStop(p.Accent, 0.7),
                new GradientStop(p.AccentDark, 1),
            },
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Subtle paper grain: two sets of faint, slightly slanted hairlines, so a flat cream
    /// fill reads as paper fibre rather than a solid slab of colour.
    /// </summary>
    private static void AddParchmentTexture(Canvas canvas, Palette p)
    {
        // Warp and weft use AccentDark at alpha 8 and 5 out of 255, so each line is barely visible
        // on its own. Lines every 3 units give 284 near-horizontal and 400 near-vertical lines,
        // 684 elements in all. Each line drifts 6 units over its full run.
        var warp = Frozen(Color.FromArgb(8, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B));
        var weft = Frozen(Color.FromArgb(5, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B));
        for (int y = 0; y < (int)H; y += 3)
        {
            canvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = W, Y2 = y + 6, Stroke = warp, StrokeThickness = 0.3, IsHitTestVisible = false });
        }
        for (int x = 0; x < (int)W; x += 3)
        {
            canvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x + 6, Y2 = H, Stroke = weft, StrokeThickness = 0.3, IsHitTestVisible = false });
        }
    }

    /// <summary>
    /// Coarser woven grain — a straight warp/weft grid at a wider spacing than parchment, so
    /// the theme reads as woven fabric rather than sheet paper.
    /// </summary>
    private static void AddLinenTexture(Canvas canvas, Palette p)
    {
        // Uses Primary at alpha 10 and 7. At a 6-unit pitch this gives 142 horizontal and 200
        // vertical lines, all perfectly straight, unlike parchment's slanted ones.
        var warp = Frozen(Color.FromArgb(10, p.Primary.R, p.Primary.G, p.Primary.B));
        var weft = Frozen(Color.FromArgb(7, p.Primary.R, p.Primary.G, p.Primary.B));
        for (int y = 0; y < (int)H; y += 6)
        {
            canvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = W, Y2 = y, Stroke = warp, StrokeThickness = 0.4, IsHitTestVisible = false });
        }
        for (int x = 0; x < (int)W; x += 6)
        {
            canvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = H, Stroke = weft, StrokeThickness = 0.4, IsHitTestVisible = false });
        }
    }

    private static void AddDotTexture(Canvas canvas, Color c, double opacity)
    {
        // The grid starts 22 units in and steps 26, giving 46 columns (the last at x 1192) and 32
        // rows (the last at y 828), 1472 dots in all. Left and top set the dot's corner, so each
        // 1.6-unit dot is centred 0.8 past its grid point.
        var fill = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
        for (int x = 22; x < (int)W; x += 26)
        {
            for (int y = 22; y < (int)H; y += 26)
            {
                var dot = new Ellipse { Width = 1.6, Height = 1.6, Fill = fill };
                Canvas.SetLeft(dot, x);
                Canvas.SetTop(dot, y);
                canvas.Children.Add(dot);
            }
        }
    }

    /// <summary>
    /// A 90-degree angle runs the gradient from top to bottom across a full-page rectangle. The
    /// opacity is set on the brush, so 0.07 lets only a faint tint of the two colours through.
    /// </summary>
    private static void AddGradientWash(Canvas canvas, Color from, Color to, double opacity)
    {
        var wash = new Rectangle
        {
            Width = W,
            Height = H,
            Fill = new LinearGradientBrush(from, to, 90) { Opacity = opacity },
            IsHitTestVisible = false,
        };
        canvas.Children.Add(wash);
    }

    private static void AddCenterGlow(Canvas canvas, Palette p)
    {
        // Centre and origin sit slightly above the middle, at 46 percent of the height. The radii
        // are relative to the rectangle, so the glow reaches 864 units sideways (0.72 × 1200) and
        // about 722 vertically (0.85 × 850). It fades from white at alpha 26 to transparent.
        var glow = new Rectangle
        {
            Width = W,
            Height = H,
            IsHitTestVisible = false,
            Fill = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.46),
                GradientOrigin = new Point(0.5, 0.46),
                RadiusX = 0.72,
                RadiusY = 0.85,
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(26, 255, 255, 255), 0),
                    new GradientStop(Colors.Transparent, 1),
                },
            },
        };
        canvas.Children.Add(glow);
    }

    /// <summary>
    /// Diagonal highlight band across the upper-left, painted with a fixed white
    /// low-opacity fill.
    /// </summary>
    private static void AddSheen(Canvas canvas)
    {
        // The four points cut a band across the upper-left corner. The band meets the top edge
        // between x 660 and 936 and the left edge between y 170 and 442.
        var sheen = new Polygon { Fill = Frozen(Color.FromArgb(11, 255, 255, 255)), IsHitTestVisible = false };
        sheen.Points.Add(new Point(0, 170));
        sheen.Points.Add(new Point(660, 0));
        sheen.Points.Add(new Point(936, 0));
        sheen.Points.Add(new Point(0, 442));
        canvas.Children.Add(sheen);
    }

    /// <summary>Bands of faint, overlapping sine waves near the top and bottom edges.</summary>
    private static void AddGuillocheBorder(Canvas canvas, Color c, double opacity)
    {
        // Ten passes each draw one wave around y 60 and one around y 790, 20 paths in all.
        // Amplitude grows from 8 to 18.8 and phase steps 0.6 per pass, so the strands cross and
        // interleave. The bottom band is shifted a further 1.5 radians so it does not copy the
        // top.
        var stroke = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
        for (int i = 0; i < 10; i++)
        {
            foreach (var (inset, phase) in new[] { (60.0, 0.0), (790.0, 1.5) })
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    var phaseI = i * 0.6 + phase;
                    var amp = 8 + i * 1.2;
                    ctx.BeginFigure(new Point(0, inset + amp * Math.Sin(phaseI)), false, false);
                    for (int x = 0; x <= (int)W; x += 6)
                    {
                        // x × 0.03 gives a wavelength of about 209 units. Points every 6 units
                        // from 0 to 1200 give 201 vertices per strand.
                        ctx.LineTo(new Point(x, inset + amp * Math.Sin(x * 0.03 + phaseI)), true, false);
                    }
                }
                geo.Freeze();
                canvas.Children.Add(new System.Windows.Shapes.Path { Data = geo, Stroke = stroke, StrokeThickness = 0.5 });
            }
        }
    }

    /// <summary>Concentric rings, radiating ray ticks and a ring of small circles — a sunburst, not a lone pinwheel.</summary>
    private static void AddSunburstWatermark(Canvas canvas, double cx, double cy, Color c, double opacity)
    {
        // The rings use the full opacity, while the ray ticks and the dot ring use 60 percent of
        // it. Opacity 0.05 therefore gives alpha 12 for the rings and 7 for the softer parts.
        var rays = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
        var raysSoft = Frozen(Color.FromArgb((byte)(255 * opacity * 0.6), c.R, c.G, c.B));
        foreach (var (r, sw) in new[] { (215.0, 1.2), (185.0, 0.7), (120.0, 0.9) })
        {
            var ring = new Ellipse { Width = r * 2, Height = r * 2, Stroke = rays, StrokeThickness = sw };
            Canvas.SetLeft(ring, cx - r);
            Canvas.SetTop(ring, cy - r);
            canvas.Children.Add(ring);
        }
        // Forty-eight rays, one every 7.5 degrees, all end at radius 180. They start alternately
        // at 128 or 146, so long and short ticks alternate between the 120 and 185 rings.
        for (int i = 0; i < 48; i++)
        {
            var a = i * Math.PI * 2 / 48;
            var r1 = i % 2 == 0 ? 128.0 : 146.0;
            canvas.Children.Add(new Line
            {
                X1 = cx + r1 * Math.Cos(a), Y1 = cy + r1 * Math.Sin(a),
                X2 = cx + 180 * Math.Cos(a), Y2 = cy + 180 * Math.Sin(a),
                Stroke = raysSoft, StrokeThickness = 0.7,
            });
        }
        // Thirty-six small hollow circles, one every 10 degrees, sit on radius 200, between the
        // 185 and 215 rings. The −3.5 offsets centre each 7-unit circle on its point.
        for (int i = 0; i < 36; i++)
        {
            var a = i * Math.PI * 2 / 36;
            var dot = new Ellipse { Width = 7, Height = 7, Stroke = raysSoft, StrokeThickness = 0.6 };
            Canvas.SetLeft(dot, cx + 200 * Math.Cos(a) - 3.5);
            Canvas.SetTop(dot, cy + 200 * Math.Sin(a) - 3.5);
            canvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Bevel-edged foiled rule, not a single flat stroke: a drop-shadow backing line, a
    /// warm multi-stop foil rule, and fine inner highlight lines give it the read
    /// of a thick engraved/gilded frame pressing into the page instead of painted ink.
    /// </summary>
    private static void AddBeveledFoilFrame(Canvas canvas, Palette p, double inset, double thickness)
    {
        // Builds four nested rectangles, outermost first. For Classic's inset 14 and thickness 4
        // they land at 11 (shadow, 1178 × 828), 14 (foil, 1172 × 822), 18 (highlight, 1164 × 814)
        // and 22 (fine rule, 1156 × 806). Each size is the page size minus twice its inset, so
        // every rectangle stays centred.
        var shadow = new Rectangle
        {
            Width = W - (inset - 3) * 2,
            Height = H - (inset - 3) * 2,
            Stroke = Frozen(Color.FromArgb(55, 0, 0, 0)),
            StrokeThickness = 1.5,
        };
        Canvas.SetLeft(shadow, inset - 3);
        Canvas.SetTop(shadow, inset - 3);
        canvas.Children.Add(shadow);

        var outer = new Rectangle
        {
            Width = W - inset * 2,
            Height = H - inset * 2,
            Stroke = Foil(p),
            StrokeThickness = thickness,
        };
        Canvas.SetLeft(outer, inset);
        Canvas.SetTop(outer, inset);
        canvas.Children.Add(outer);

        var highlight = new Rectangle
        {
            Width = W - (inset + thickness) * 2,
            Height = H - (inset + thickness) * 2,
            Stroke = Frozen(Color.FromArgb(140, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)),
            StrokeThickness = 0.7,
        };
        Canvas.SetLeft(highlight, inset + thickness);
        Canvas.SetTop(highlight, inset + thickness);
        canvas.Children.Add(highlight);

        var fine = new Rectangle
        {
            Width = W - (inset + thickness + 4) * 2,
            Height = H - (inset + thickness + 4) * 2,
            Stroke = Frozen(Color.FromArgb(40, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            StrokeThickness = 0.5,
        };
        Canvas.SetLeft(fine, inset + thickness + 4);
        Canvas.SetTop(fine, inset + thickness + 4);
        canvas.Children.Add(fine);
    }

    /// <summary>
    /// Foil rosettes with a dark jewel centre at the four corners of the frame.
    /// </summary>
    private static void AddFrameCornerRosettes(Canvas canvas, Palette p, double inset)
    {
        // The four corners are computed from W and H, so the rosettes follow whatever inset is
        // passed in. Each is a 16-unit foil disc, with a 6-unit PrimaryDark jewel added after it
        // so the jewel draws on top.
        foreach (var (x, y) in new[] { (inset, inset), (W - inset, inset), (inset, H - inset), (W - inset, H - inset) })
        {
            var rosette = new Ellipse
            {
                Width = 16, Height = 16,
                Fill = Foil(p),
                Stroke = Frozen(p.AccentDark), StrokeThickness = 0.8,
            };
            Canvas.SetLeft(rosette, x - 8);
            Canvas.SetTop(rosette, y - 8);
            canvas.Children.Add(rosette);
            var jewel = new Ellipse { Width = 6, Height = 6, Fill = Frozen(p.PrimaryDark) };
            Canvas.SetLeft(jewel, x - 3);
            Canvas.SetTop(jewel, y - 3);
            canvas.Children.Add(jewel);
        }
    }

    /// <summary>
    /// A single-colour rectangle inset equally on all four sides; Classic passes 36 and Emerald
    /// passes 40.
    /// </summary>
    private static void AddInnerAccentRule(Canvas canvas, Color c, double inset, double thickness)
    {
        var rule = new Rectangle
        {
            Width = W - inset * 2,
            Height = H - inset * 2,
            Stroke = Frozen(c),
            StrokeThickness = thickness,
        };
        Canvas.SetLeft(rule, inset);
        Canvas.SetTop(rule, inset);
        canvas.Children.Add(rule);
    }

    /// <summary>
    /// The sizes are fixed numbers rather than derived from W and H, but they match the page. 1170
    /// × 820 at 15 leaves a 15-unit margin on every side, and 1160 × 810 at 20 leaves a 20-unit
    /// margin.
    /// </summary>
    private static void AddModernFrame(Canvas canvas, Palette p)
    {
        var outer = new Rectangle
        {
            Width = 1170,
            Height = 820,
            Stroke = Frozen(p.Accent),
            StrokeThickness = 2,
            RadiusX = 2,
            RadiusY = 2,
        };
        Canvas.SetLeft(outer, 15);
        Canvas.SetTop(outer, 15);
        canvas.Children.Add(outer);

        var inner = new Rectangle
        {
            Width = 1160,
            Height = 810,
            Stroke = Frozen(Color.FromArgb(60, p.Accent.R, p.Accent.G, p.Accent.B)),
            StrokeThickness = 0.8,
            RadiusX = 1,
            RadiusY = 1,
        };
        Canvas.SetLeft(inner, 20);
        Canvas.SetTop(inner, 20);
        canvas.Children.Add(inner);
    }

    /// <summary>
    /// Uses the same fixed pattern: 1144 × 794 at 28 and 1128 × 778 at 36 keep margins of 28 and 36
    /// all round.
    /// </summary>
    private static void AddMinimalDoubleFrame(Canvas canvas, Palette p)
    {
        var outer = new Rectangle
        {
            Width = 1144,
            Height = 794,
            Stroke = Frozen(p.Primary),
            StrokeThickness = 1.2,
        };
        Canvas.SetLeft(outer, 28);
        Canvas.SetTop(outer, 28);
        canvas.Children.Add(outer);

        var inner = new Rectangle
        {
            Width = 1128,
            Height = 778,
            Stroke = Frozen(p.Accent),
            StrokeThickness = 0.5,
        };
        Canvas.SetLeft(inner, 36);
        Canvas.SetTop(inner, 36);
        canvas.Children.Add(inner);
    }

    /// <summary>Rounded primary frame with a thinner rounded foil frame just inside it.</summary>
    private static void AddOrganicFrame(Canvas canvas, Palette p, double inset)
    {
        // For Emerald's inset 24 the outer frame is 1152 × 802. The inner frame is 18 smaller and
        // offset by 9, so a 9-unit gap runs all round, and its corner radius of 8 sits inside the
        // outer radius of 10.
        var outer = new Rectangle
        {
            Width = W - inset * 2,
            Height = H - inset * 2,
            Stroke = Frozen(p.Primary),
            StrokeThickness = 2.2,
            RadiusX = 10,
            RadiusY = 10,
        };
        Canvas.SetLeft(outer, inset);
        Canvas.SetTop(outer, inset);
        canvas.Children.Add(outer);

        var inner = new Rectangle
        {
            Width = W - inset * 2 - 18,
            Height = H - inset * 2 - 18,
            Stroke = FoilHorizontal(p),
            StrokeThickness = 1,
            RadiusX = 8,
            RadiusY = 8,
        };
        Canvas.SetLeft(inner, inset + 9);
        Canvas.SetTop(inner, inset + 9);
        canvas.Children.Add(inner);
    }

    /// <summary>Five nested rules: shadow, thick foil, primary, then two fine accent hairlines.</summary>
    private static void AddBaroqueFrame(Canvas canvas, Palette p)
    {
        // A local helper that shares the inset arithmetic. The calls run from the outermost rule
        // at 11 inward to 47, each appended over the previous one.
        void Frame(double inset, Brush stroke, double thickness)
        {
            var rule = new Rectangle
            {
                Width = W - inset * 2,
                Height = H - inset * 2,
                Stroke = stroke,
                StrokeThickness = thickness,
            };
            Canvas.SetLeft(rule, inset);
            Canvas.SetTop(rule, inset);
            canvas.Children.Add(rule);
        }

        Frame(11, Frozen(Color.FromArgb(60, 0, 0, 0)), 1.5);
        Frame(14, Foil(p), 4.5);
        Frame(25, Frozen(p.Primary), 1.8);
        Frame(36, Frozen(Color.FromArgb(100, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)), 0.9);
        Frame(47, Frozen(Color.FromArgb(80, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)), 0.5);
    }

    /// <summary>
    /// Corner brackets with a small curling scroll tucked inside and a foil diamond on the
    /// corner point.
    /// </summary>
    private static void AddCornerOrnaments(Canvas canvas, Palette p)
    {
        var stroke = Frozen(p.AccentDark);
        // Corner points are 31 and 1169 = W − 31 across, and 31 and 819 = H − 31 down. sx and sy
        // point each arm and the scroll inward, so one body of code serves all four corners.
        foreach (var (x, y, sx, sy) in new[] { (31.0, 31.0, 1.0, 1.0), (1169.0, 31.0, -1.0, 1.0), (31.0, 819.0, 1.0, -1.0), (1169.0, 819.0, -1.0, -1.0) })
        {
            canvas.Children.Add(new Line { X1 = x, Y1 = y, X2 = x + 56 * sx, Y2 = y, Stroke = stroke, StrokeThickness = 1.4, StrokeEndLineCap = PenLineCap.Round });
            canvas.Children.Add(new Line { X1 = x, Y1 = y, X2 = x, Y2 = y + 56 * sy, Stroke = stroke, StrokeThickness = 1.4, StrokeEndLineCap = PenLineCap.Round });

            // Render transforms apply in order. The scale by (sx, sy) mirrors the scroll around
            // its own origin, then the translate moves that origin 10 units diagonally in from the
            // corner.
            var scroll = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 C 14,2 20,12 14,20 C 10,25 2,24 2,17 C 2,12 8,10 11,14"),
                Stroke = Frozen(Color.FromArgb(150, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                StrokeThickness = 1.1,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new ScaleTransform(sx, sy),
                        new TranslateTransform(x + 10 * sx, y + 10 * sy),
                    },
                },
            };
            canvas.Children.Add(scroll);

            // A 10-unit square is rotated 45 degrees about its own centre. The −5 offsets then
            // centre the diamond on the corner point where the two arms meet.
            var diamond = new Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = Foil(p),
                Stroke = stroke,
                StrokeThickness = 0.7,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(45),
            };
            Canvas.SetLeft(diamond, x - 5);
            Canvas.SetTop(diamond, y - 5);
            canvas.Children.Add(diamond);
        }
    }

    /// <summary>
    /// Row of small rotated squares that shrink and fade toward both ends of the band.
    /// </summary>
    private static void AddDiamondBand(Canvas canvas, double cx, double cy, int count, Color accent)
    {
        // Diamonds sit 26 units apart and are centred on cx. For count 11 the row spans 260,
        // starting at cx − 130, with mid = 5.
        var totalWidth = (count - 1) * 26.0;
        var startX = cx - totalWidth / 2;
        var mid = (count - 1) / 2.0;
        for (int i = 0; i < count; i++)
        {
            // Normalized distance from the centre: 0 in the middle and 1 at the ends. Math.Max
            // keeps a one-diamond band, where mid is 0, from dividing by zero.
            var distFromMid = Math.Abs(i - mid) / Math.Max(mid, 1);
            // Toward the ends, size shrinks from 8 to 4.5 and alpha drops from 224 to 80. For i =
            // 2 of 11, a distance of 0.6 gives size 5.9 and alpha 137.
            var size = 8 - distFromMid * 3.5;
            var opacity = (byte)(224 - distFromMid * 144);
            var d = new Rectangle
            {
                Width = size,
                Height = size,
                Fill = Frozen(Color.FromArgb(opacity, accent.R, accent.G, accent.B)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(45),
            };
            Canvas.SetLeft(d, startX + i * 26 - size / 2);
            Canvas.SetTop(d, cy - size / 2);
            canvas.Children.Add(d);
        }
    }

    private static void AddCornerRibbon(Canvas canvas, bool topRight, Palette p)
    {
        // P maps local coordinates measured from a page corner. For the top-right ribbon x is
        // measured leftward from W, and for the bottom-left one y is measured upward from H, so
        // the same point list draws both.
        Point P(double x, double y) => topRight ? new Point(W - x, y) : new Point(x, H - y);

        // The outer 172-unit triangle is the ribbon body. Its gradient start and end points are
        // chosen per corner.
        var outer = new Polygon
        {
            Fill = new LinearGradientBrush(p.Primary, p.PrimaryDark,
                topRight ? new Point(0, 1) : new Point(1, 0),
                topRight ? new Point(1, 0) : new Point(0, 1)),
        };
        outer.Points.Add(P(0, 0));
        outer.Points.Add(P(0, 172));
        outer.Points.Add(P(172, 0));
        canvas.Children.Add(outer);

        var inner = new Polygon { Fill = Foil(p) };
        inner.Points.Add(P(0, 0));
        inner.Points.Add(P(0, 118));
        inner.Points.Add(P(118, 0));
        canvas.Children.Add(inner);

        // The cut triangle, spanning 17 to 95, is filled with PageBg over the 118-unit foil. That
        // leaves a 17-unit foil margin along both page edges and a thin foil strip along the
        // hypotenuse, where the cut's edge at x + y = 112 stops short of the foil's edge at 118.
        // It only reads correctly if it is added after the foil and the page beneath is PageBg.
        var cut = new Polygon { Fill = Frozen(p.PageBg) };
        cut.Points.Add(P(17, 17));
        cut.Points.Add(P(17, 95));
        cut.Points.Add(P(95, 17));
        canvas.Children.Add(cut);

        // The repeated first point closes the polyline into a triangle from 26 to 81, running 9
        // units inside the cut's legs.
        var stitch = new Polyline
        {
            Stroke = Frozen(Color.FromArgb(120, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            StrokeThickness = 0.8,
        };
        stitch.Points.Add(P(26, 26));
        stitch.Points.Add(P(26, 81));
        stitch.Points.Add(P(81, 26));
        stitch.Points.Add(P(26, 26));
        canvas.Children.Add(stitch);
    }

    private static void AddBoldCorners(Canvas canvas, Palette p)
    {
        // Corners are at 22 and 1178 = W − 22 across, and 22 and 828 = H − 22 down. Each corner
        // gets two 60-unit, 4-thick accent arms with square caps and an 8-unit dot on the corner
        // point.
        foreach (var (x, y, sx, sy) in new[] { (22.0, 22.0, 1, 1), (1178.0, 22.0, -1, 1), (22.0, 828.0, 1, -1), (1178.0, 828.0, -1, -1) })
        {
            var tick = new Line { X1 = x, Y1 = y, X2 = x + 60 * sx, Y2 = y, Stroke = Frozen(p.Accent), StrokeThickness = 4, StrokeEndLineCap = PenLineCap.Square };
            canvas.Children.Add(tick);
            var tick2 = new Line { X1 = x, Y1 = y, X2 = x, Y2 = y + 60 * sy, Stroke = Frozen(p.Accent), StrokeThickness = 4, StrokeEndLineCap = PenLineCap.Square };
            canvas.Children.Add(tick2);
            var dot = new Ellipse { Width = 8, Height = 8, Fill = Frozen(p.Accent) };
            Canvas.SetLeft(dot, x - 4);
            Canvas.SetTop(dot, y - 4);
            canvas.Children.Add(dot);
        }
    }

    private static void AddHairlineCorners(Canvas canvas, Palette p)
    {
        // A lighter counterpart to the bold corners: 50-unit arms of width 0.8, 40 in from each
        // edge, with no dot.
        foreach (var (x, y, sx, sy) in new[] { (40.0, 40.0, 1, 1), (1160.0, 40.0, -1, 1), (40.0, 810.0, 1, -1), (1160.0, 810.0, -1, -1) })
        {
            var l1 = new Line { X1 = x, Y1 = y, X2 = x + 50 * sx, Y2 = y, Stroke = Frozen(p.Primary), StrokeThickness = 0.8 };
            canvas.Children.Add(l1);
            var l2 = new Line { X1 = x, Y1 = y, X2 = x, Y2 = y + 50 * sy, Stroke = Frozen(p.Primary), StrokeThickness = 0.8 };
            canvas.Children.Add(l2);
        }
    }

    private static void AddAccentBar(Canvas canvas, double cx, double cy, double width, Color color, double thickness)
    {
        // (cx, cy) is the bar's centre, and radii of half the thickness round its ends into a
        // pill. The (600, 30, 360, …, 4) call, for example, spans x 420 to 780 with its top at y
        // 28.
        var bar = new Rectangle { Width = width, Height = thickness, Fill = Frozen(color), RadiusX = thickness / 2, RadiusY = thickness / 2 };
        Canvas.SetLeft(bar, cx - width / 2);
        Canvas.SetTop(bar, cy - thickness / 2);
        canvas.Children.Add(bar);
    }

    /// <summary>
    /// Two tinted wedge corners, each with a parallel rule — a single confident tilt, not a
    /// row of identical stripes.
    /// </summary>
    private static void AddDiagonalBands(Canvas canvas, Palette p)
    {
        // The top-left wedge has legs of 480 along the top and 306 down the left edge. Its rule
        // runs from (528, 0) to (0, 340), just outside the hypotenuse and at nearly the same
        // slope. The bottom-right wedge has legs of 504 and 323, and its rule again lies a few
        // dozen units outside it.
        var tl = new Polygon
        {
            Fill = new LinearGradientBrush(p.Accent, p.AccentDark, new Point(0, 0), new Point(1, 1)) { Opacity = 0.16 },
        };
        tl.Points.Add(new Point(0, 0));
        tl.Points.Add(new Point(480, 0));
        tl.Points.Add(new Point(0, 306));
        canvas.Children.Add(tl);
        canvas.Children.Add(new Line
        {
            X1 = 528, Y1 = 0, X2 = 0, Y2 = 340,
            Stroke = Frozen(Color.FromArgb(70, p.Accent.R, p.Accent.G, p.Accent.B)), StrokeThickness = 2,
        });

        var br = new Polygon { Fill = Frozen(Color.FromArgb(20, p.Primary.R, p.Primary.G, p.Primary.B)) };
        br.Points.Add(new Point(W, H));
        br.Points.Add(new Point(696, H));
        br.Points.Add(new Point(W, 527));
        canvas.Children.Add(br);
        canvas.Children.Add(new Line
        {
            X1 = 654, Y1 = H, X2 = W, Y2 = 497.24999999999994,
            Stroke = Frozen(Color.FromArgb(50, p.Primary.R, p.Primary.G, p.Primary.B)), StrokeThickness = 1.4,
        });
    }

    private static void AddChevronStack(Canvas canvas, double cx, double cy, Palette p)
    {
        // opacities step down with cy + a*16 so the topmost chevron (a=0, the bright
        // one) sits at `cy` — the smallest y coordinate — and later ones fade as they
        // step down the column, not the other way around.
        for (int a = 0; a < 3; a++)
        {
            // Alpha steps down through 190, 135 and 80. Each chevron is 40 wide, dips 12 at its
            // middle, and sits 16 below the one before.
            var op = (byte)(190 - a * 55);
            var stroke = Frozen(Color.FromArgb(op, p.Accent.R, p.Accent.G, p.Accent.B));
            var pl = new Polyline { Stroke = stroke, StrokeThickness = 3.4, StrokeEndLineCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round };
            double baseY = cy + a * 16;
            pl.Points.Add(new Point(cx - 20, baseY));
            pl.Points.Add(new Point(cx, baseY + 12));
            pl.Points.Add(new Point(cx + 20, baseY));
            canvas.Children.Add(pl);
        }
    }

    private static void AddLeafVine(Canvas canvas, double y, Palette p, bool flip)
    {
        // The vine runs from x 200 to 1000 in 8-unit steps with a 4-unit sine. The factor 0.045
        // gives a wavelength of about 140 units, and flip negates the sine so the bottom vine is
        // the top one reflected.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(200, y), false, false);
            for (double x = 200; x <= 1000; x += 8)
            {
                ctx.LineTo(new Point(x, y + 4 * Math.Sin((x - 200) * 0.045) * (flip ? -1 : 1)), true, false);
            }
        }
        geo.Freeze();
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geo,
            Stroke = Frozen(Color.FromArgb(120, p.Primary.R, p.Primary.G, p.Primary.B)),
            StrokeThickness = 1.1,
        });
        // Leaves start at 224 and step 48 while x is below 988, giving 16 leaves up to x 944. (x −
        // 200) / 48 truncates to 0, 1, 2 and so on, so the sides alternate. yy repeats the vine
        // formula, so each leaf's base sits on the stem.
        for (double x = 224; x < 988; x += 48)
        {
            var side = ((int)((x - 200) / 48) % 2 == 0 ? -1 : 1) * (flip ? -1 : 1);
            var yy = y + 4 * Math.Sin((x - 200) * 0.045) * (flip ? -1 : 1);
            // The ±42-degree rotation happens about the leaf's base at its local origin, before
            // the translate, so each leaf pivots on the vine.
            var leaf = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 C 5,-8 16,-7 18,1 C 16,8 5,10 0,0 Z"),
                Fill = Frozen(Color.FromArgb(130, p.Primary.R, p.Primary.G, p.Primary.B)),
                Stroke = Frozen(Color.FromArgb(120, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                StrokeThickness = 0.4,
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(side * 42),
                        new TranslateTransform(x, yy),
                    },
                },
            };
            canvas.Children.Add(leaf);
        }
    }

    /// <summary>Leaf clusters mirrored into the four corners.</summary>
    private static void AddBotanicalCorners(Canvas canvas, Palette p)
    {
        // The x values 64 and 1136 (W − 64) are symmetric. flipX and flipY mirror the single
        // cluster design into the right and bottom corners.
        AddLeafCluster(canvas, 64, 148, p, flipX: false);
        AddLeafCluster(canvas, 1136, 64, p, flipX: true);
        AddLeafCluster(canvas, 64, 786, p, flipX: false, flipY: true);
        AddLeafCluster(canvas, 1136, 786, p, flipX: true, flipY: true);
    }

    private static void AddLeafCluster(Canvas canvas, double cx, double cy, Palette p, bool flipX, bool flipY = false)
    {
        // Every part is drawn in absolute page coordinates around (cx, cy) inside a child canvas.
        // The group's scale is also centred on (cx, cy), so mirroring flips the cluster in place
        // instead of moving it across the page.
        var group = new Canvas
        {
            RenderTransform = new ScaleTransform(flipX ? -1 : 1, flipY ? -1 : 1, cx, cy),
        };

        var scroll = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx},{cy} C {cx + 26},{cy + 4} {cx + 46},{cy + 18} {cx + 58},{cy + 40}"),
            Stroke = Frozen(Color.FromArgb(170, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            StrokeThickness = 1.1,
        };
        group.Children.Add(scroll);

        // Five leaves fan from −64 to 56 degrees in 30-degree steps. Fill alpha rises from 70 to
        // 166, and each later, more opaque leaf draws over the earlier ones.
        const double baseAngle = -64;
        const double step = 30;
        for (int i = 0; i < 5; i++)
        {
            double lean = baseAngle + i * step;
            // Each leaf is its own canvas, holding the shape and its vein in local coordinates
            // measured from the base. The rotation and then the translate put that base at (cx,
            // cy).
            var leaf = new Canvas
            {
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(lean),
                        new TranslateTransform(cx, cy),
                    },
                },
            };
            var leafShape = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 C 8,-11 28,-8 33,3 C 28,14 8,17 0,0 Z"),
                Fill = Frozen(Color.FromArgb((byte)(70 + i * 24), p.Primary.R, p.Primary.G, p.Primary.B)),
                Stroke = Frozen(Color.FromArgb(150, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                StrokeThickness = 0.5,
            };
            leaf.Children.Add(leafShape);
            var vein = new Line
            {
                X1 = 3, Y1 = 1.5, X2 = 29, Y2 = 3,
                Stroke = Frozen(Color.FromArgb(90, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)),
                StrokeThickness = 0.7,
            };
            leaf.Children.Add(vein);
            group.Children.Add(leaf);
        }

        // Three pearls of 5.5, 4.5 and 3.5 units step 10 units diagonally from (cx + 46, cy + 28).
        // They trail toward the scroll's end at (cx + 58, cy + 40).
        for (int i = 0; i < 3; i++)
        {
            var pearl = new Ellipse
            {
                Width = 5.5 - i, Height = 5.5 - i,
                Fill = FoilHorizontal(p), Stroke = Frozen(p.AccentDark), StrokeThickness = 0.4,
            };
            Canvas.SetLeft(pearl, cx + 46 + i * 10);
            Canvas.SetTop(pearl, cy + 28 + i * 10);
            group.Children.Add(pearl);
        }

        canvas.Children.Add(group);
    }

    /// <summary>
    /// Foil spiral scroll with two hairline sweeps along the frame lines and a small dot,
    /// scaled up and mirrored into one corner.
    /// </summary>
    private static void AddBaroqueCorner(Canvas canvas, double cx, double cy, Palette p, double sx, double sy)
    {
        // The scale applies about the local origin, so sx and sy enlarge the artwork 1.6 times and
        // mirror it. The translate then puts that origin on (cx, cy). The scroll, the sweeps and
        // the dot are drawn in the +x, +y quadrant, so each corner's signs turn them inward.
        var group = new Canvas
        {
            RenderTransform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(sx * 1.6, sy * 1.6, 0, 0),
                    new TranslateTransform(cx, cy),
                },
            },
        };

        var scroll = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 0,0 C 0,40 40,40 40,10 C 40,28 24,36 14,28 C 6,22 8,8 22,8 C 34,8 38,22 30,30"),
            Stroke = Foil(p), StrokeThickness = 1.6, Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        group.Children.Add(scroll);

        // Two open sweeps start near the origin, one along x and one along y, and follow the frame
        // lines out to about 52 local units, or 83 after scaling.
        var mirror = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 2,0 C 26,0 40,-4 52,4 M 0,2 C 0,26 -4,40 4,52"),
            Stroke = Frozen(Color.FromArgb(160, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
            StrokeThickness = 1,
            StrokeEndLineCap = PenLineCap.Round,
        };
        group.Children.Add(mirror);

        var fleuron = new Ellipse { Width = 4, Height = 4, Fill = Frozen(p.AccentDark) };
        Canvas.SetLeft(fleuron, 36);
        Canvas.SetTop(fleuron, 6);
        group.Children.Add(fleuron);

        canvas.Children.Add(group);
    }

    private static void AddFleurDeLisBand(Canvas canvas, double cx, double cy, Palette p)
    {
        // Motifs sit at cx − 216, −108, 0, +108 and +216. The rule spans cx − 190 to cx + 190,
        // stopping 26 short of the two outer motif centres.
        canvas.Children.Add(new Line
        {
            X1 = cx - 216 + 26, Y1 = cy, X2 = cx + 216 - 26, Y2 = cy,
            Stroke = Frozen(Color.FromArgb(90, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)), StrokeThickness = 0.8,
        });
        for (int i = -2; i <= 2; i++)
        {
            // Each motif is a child canvas translated to its centre, so its petals, scrolls, bar
            // and tail are drawn in small local coordinates around (0, 0).
            var g = new Canvas { RenderTransform = new TranslateTransform(cx + i * 108, cy) };
            var center = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,-15 C 3.2,-10 3.2,-4 0,0 C -3.2,-4 -3.2,-10 0,-15 Z"),
                Fill = Foil(p), Stroke = Frozen(p.AccentDark), StrokeThickness = 0.5,
            };
            g.Children.Add(center);
            var left = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M -1.5,-3 C -7,-9 -12,-7 -12,-2 C -12,2 -7,3 -2,0.5"),
                Stroke = Foil(p), StrokeThickness = 1.4, StrokeEndLineCap = PenLineCap.Round,
            };
            g.Children.Add(left);
            var right = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 1.5,-3 C 7,-9 12,-7 12,-2 C 12,2 7,3 2,0.5"),
                Stroke = Foil(p), StrokeThickness = 1.4, StrokeEndLineCap = PenLineCap.Round,
            };
            g.Children.Add(right);
            var underbar = new Rectangle { Width = 12, Height = 2.6, Fill = Foil(p), RadiusX = 1.3, RadiusY = 1.3 };
            // The 12-wide bar is shifted left by half its width so it centres under the petal, and
            // down by 2 so it sits below the scrolls.
            underbar.RenderTransform = new TranslateTransform(-6, 2);
            g.Children.Add(underbar);
            var tail = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,5 C 2,8 2,10 0,13 C -2,10 -2,8 0,5 Z"),
                Fill = Foil(p),
            };
            g.Children.Add(tail);
            canvas.Children.Add(g);
        }
    }

    // ═══════════════ MEDALLION / SEAL BUILDING BLOCKS ═══════════════

    /// <summary>
    /// Child canvas carrying a drop-shadow effect, so seal artwork added to it sits on the
    /// page like pasted wax/foil instead of flat vector art.
    /// </summary>
    private static Canvas ShadowGroup(Canvas parent, double blur = 12, double opacity = 0.32)
    {
        // The group is added to the parent immediately, so its stacking order is fixed when this
        // method is called, not when the group is later filled. Everything added to it afterwards
        // shares one drop shadow with depth 4 and direction 300.
        var group = new Canvas
        {
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = blur, ShadowDepth = 4, Direction = 300, Color = Colors.Black, Opacity = opacity,
            },
        };
        parent.Children.Add(group);
        return group;
    }

    /// <summary>
    /// Centred-ellipse helper for the seals. The stroke defaults to none with zero thickness, so a
    /// fill alone gives a plain disc, and a Transparent fill with a stroke gives a ring.
    /// </summary>
    private static void Circle(Canvas canvas, double cx, double cy, double r, Brush fill, Brush? stroke = null, double strokeThickness = 0)
    {
        var c = new Ellipse { Width = r * 2, Height = r * 2, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
        Canvas.SetLeft(c, cx - r);
        Canvas.SetTop(c, cy - r);
        canvas.Children.Add(c);
    }

    // ═══════════════ STYLE: CLASSIC — SEAL RIBBON LOCKUP ═══════════════

    private static void AddScallopedSeal(Canvas canvas, double cx, double cy, Palette p, bool withLaurel = false)
    {
        // All seal parts go into one shadow group, layered in order: ribbon tails, pearl ring,
        // gradient disc, tick ring, primary disc with foil rim, hairline, check mark, highlight
        // arc, and last the optional laurel.
        var group = ShadowGroup(canvas);

        void Branch(int dir)
        {
            const int leafCount = 6;
            for (int i = 0; i < leafCount; i++)
            {
                var span = i / (double)(leafCount - 1);
                // Angles are measured from straight down, which is π/2 because y grows downward,
                // and swing out by 0.55 to 2.05 radians. dir 1 places the branch on the left and
                // dir −1 on the right. The leaves sit on radius 66, beyond the pearls' outer edge
                // at 56.
                var angle = Math.PI / 2 + dir * (0.55 + span * 1.5);
                var lx = cx + 66 * Math.Cos(angle);
                var ly = cy + 66 * Math.Sin(angle);
                // Leaves shrink from 15 × 7 to 10 × 5 along the branch. The angle plus 90 × dir
                // degrees lays each leaf's long axis along the circle's tangent.
                var leaf = new Ellipse
                {
                    Width = 15 - span * 5, Height = 7 - span * 2,
                    Fill = Frozen(Color.FromArgb(200, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                    Stroke = Frozen(p.Accent), StrokeThickness = 0.5,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(angle * 180 / Math.PI + (90 * dir)),
                };
                Canvas.SetLeft(leaf, lx - 7);
                Canvas.SetTop(leaf, ly - 3.5);
                group.Children.Add(leaf);
            }
        }

        // The ribbon tails start at cy + 30, inside the 50-unit disc added after them. The disc
        // hides their tops, so only the notched ends below it show.
        var ribbon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 16},{cy + 30} L {cx - 28},{cy + 82} L {cx - 8},{cy + 71} L {cx},{cy + 86} L {cx + 8},{cy + 71} L {cx + 28},{cy + 82} L {cx + 16},{cy + 30} Z"),
            Fill = new LinearGradientBrush(p.Primary, p.PrimaryDark, new Point(0, 0), new Point(0, 1)),
            Stroke = Frozen(p.AccentDark), StrokeThickness = 0.6,
        };
        group.Children.Add(ribbon);
        group.Children.Add(new Line { X1 = cx, Y1 = cy + 34, X2 = cx, Y2 = cy + 80, Stroke = Frozen(Color.FromArgb(70, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)), StrokeThickness = 1 });

        // Twenty-eight pearls of diameter 12 on radius 50 are about 11.2 units apart, so they
        // overlap slightly. The 50-radius disc drawn next covers their inner halves, leaving a
        // scalloped rim.
        for (int i = 0; i < 28; i++)
        {
            var a = i * Math.PI * 2 / 28;
            var pearl = new Ellipse { Width = 12, Height = 12, Fill = FoilHorizontal(p) };
            Canvas.SetLeft(pearl, cx + 50 * Math.Cos(a) - 6);
            Canvas.SetTop(pearl, cy + 50 * Math.Sin(a) - 6);
            group.Children.Add(pearl);
        }
        // With centre and origin at (0.35, 0.3), the light spot falls at the upper left. The two
        // constructor colours run from AccentLight at that point to AccentDark at the rim.
        Circle(group, cx, cy, 50, new RadialGradientBrush(p.AccentLight, p.AccentDark)
        {
            Center = new Point(0.35, 0.3), GradientOrigin = new Point(0.35, 0.3), RadiusX = 0.85, RadiusY = 0.85,
        });
        // Thirty-six ticks run between radius 41 and 46. Every third one, 12 in all, is drawn
        // twice as thick.
        for (int i = 0; i < 36; i++)
        {
            var a = i * Math.PI * 2 / 36;
            group.Children.Add(new Line
            {
                X1 = cx + 41 * Math.Cos(a), Y1 = cy + 41 * Math.Sin(a),
                X2 = cx + 46 * Math.Cos(a), Y2 = cy + 46 * Math.Sin(a),
                Stroke = Frozen(Color.FromArgb(170, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)), StrokeThickness = i % 3 == 0 ? 1.6 : 0.8,
            });
        }
        // The primary disc and its foil rim are two separate ellipses of radius 36; the rim has a
        // transparent fill and is drawn over the disc.
        Circle(group, cx, cy, 36, Frozen(p.Primary));
        Circle(group, cx, cy, 36, Brushes.Transparent, Foil(p), 2.5);
        Circle(group, cx, cy, 30, Brushes.Transparent, Frozen(Color.FromArgb(80, p.AccentLight.R, p.AccentLight.G, p.AccentLight.B)), 0.6);
        group.Children.Add(new System.Windows.Shapes.Polyline
        {
            Points = { new Point(cx - 13, cy - 1), new Point(cx - 3, cy + 10), new Point(cx + 14, cy - 13) },
            Stroke = Frozen(p.AccentLight), StrokeThickness = 4.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        });
        // An arc of radius 40 across the upper left, in white at alpha 46 and 7 units wide, gives
        // the domed sheen.
        group.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 34},{cy - 22} A 40,40 0 0 1 {cx + 8},{cy - 39}"),
            Stroke = Frozen(Color.FromArgb(46, 255, 255, 255)), StrokeThickness = 7,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        });

        // The laurel is added last, outside the pearls, so it draws above the rest of the seal
        // within the same shadow group.
        if (withLaurel)
        {
            Branch(1);
            Branch(-1);
        }
    }

    // ═══════════════ STYLE: EMERALD — OAK-LEAF GOLD BUTTON SEAL ═══════════════

    private static void AddOakLeafSeal(Canvas canvas, double cx, double cy, Palette p)
    {
        // Eight leaves, one every 45 degrees, sit on radius 40. Each is rotated by its own angle
        // so its local +x axis points outward from the centre.
        const int leaves = 8;
        var group = ShadowGroup(canvas);
        for (int i = 0; i < leaves; i++)
        {
            var a = i * Math.PI * 2 / leaves;
            var leaf = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 C 4,-8 14,-6 14,2 C 14,8 6,12 0,4 Z"),
                Fill = Frozen(Color.FromArgb(160, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)),
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(a * 180 / Math.PI),
                        new TranslateTransform(cx + 40 * Math.Cos(a), cy + 40 * Math.Sin(a)),
                    },
                },
            };
            group.Children.Add(leaf);
        }
        // The disc of radius 38 ends just inside the leaves, whose bases start at radius 40.
        Circle(group, cx, cy, 38, new RadialGradientBrush(p.AccentLight, p.AccentDark)
        {
            Center = new Point(0.35, 0.3), GradientOrigin = new Point(0.35, 0.3),
        });
        // Thirty ticks run between radius 31 and 35, all the same width, unlike the Classic seal's
        // alternating ticks.
        for (int i = 0; i < 30; i++)
        {
            var a = i * Math.PI * 2 / 30;
            group.Children.Add(new Line
            {
                X1 = cx + 31 * Math.Cos(a), Y1 = cy + 31 * Math.Sin(a),
                X2 = cx + 35 * Math.Cos(a), Y2 = cy + 35 * Math.Sin(a),
                Stroke = Frozen(Color.FromArgb(150, p.AccentDark.R, p.AccentDark.G, p.AccentDark.B)), StrokeThickness = 0.8,
            });
        }
        Circle(group, cx, cy, 28, Frozen(p.Primary));
        Circle(group, cx, cy, 28, Brushes.Transparent, Frozen(p.Accent), 1.8);
        // The shape is drawn in local coordinates around (0, 0) and translated to the seal centre.
        // The trailing M/L pair adds a straight line across its top.
        var acorn = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M -5,-6 C -5,-12 5,-12 5,-6 C 5,2 -5,2 -5,-6 Z M -7,-6 L 7,-6"),
            Fill = Foil(p), Stroke = Frozen(p.AccentDark), StrokeThickness = 0.8,
        };
        acorn.RenderTransform = new TranslateTransform(cx, cy);
        group.Children.Add(acorn);
        group.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 26},{cy - 16} A 30,30 0 0 1 {cx + 5},{cy - 29}"),
            Stroke = Frozen(Color.FromArgb(42, 255, 255, 255)), StrokeThickness = 5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        });
    }

    // ═══════════════ STYLE: MODERN — TARGET MEDALLION ═══════════════

    private static void AddModernBadge(Canvas canvas, double cx, double cy, Palette p, bool outlineOnly = false)
    {
        // This badge is not wrapped in a shadow group. It draws a 60-diameter ring, then a
        // 38-radius quarter arc clockwise from the left point to the top point, just outside the
        // ring on its upper left.
        var ring = new Ellipse { Width = 60, Height = 60, Stroke = Frozen(p.Accent), StrokeThickness = 2.5, Fill = Brushes.Transparent };
        Canvas.SetLeft(ring, cx - 30);
        Canvas.SetTop(ring, cy - 30);
        canvas.Children.Add(ring);
        var tick = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 38},{cy} A 38,38 0 0 1 {cx},{cy - 38}"),
            Stroke = Frozen(Color.FromArgb(120, p.Accent.R, p.Accent.G, p.Accent.B)), StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        canvas.Children.Add(tick);
        // outlineOnly skips the translucent 40-unit disc and the solid 16-unit centre, leaving
        // just the ring and the arc.
        if (!outlineOnly)
        {
            var dot = new Ellipse { Width = 40, Height = 40, Fill = Frozen(Color.FromArgb(50, p.Accent.R, p.Accent.G, p.Accent.B)) };
            Canvas.SetLeft(dot, cx - 20);
            Canvas.SetTop(dot, cy - 20);
            canvas.Children.Add(dot);
            var center = new Ellipse { Width = 16, Height = 16, Fill = Frozen(p.Accent) };
            Canvas.SetLeft(center, cx - 8);
            Canvas.SetTop(center, cy - 8);
            canvas.Children.Add(center);
        }
    }

    // ═══════════════ STYLE: ROYAL — CROWN + SOLID ROUNDED WAX SEAL ═══════════════

    private static void AddRoyalSealEnsemble(Canvas canvas, double cx, double cy, Palette p)
    {
        // Separate drop-shadow groups for the crown and for the wax disc below it, so the
        // seal reads as pressed wax on parchment rather than flat vector art.
        var shadow = ShadowGroup(canvas, blur: 8, opacity: 0.25);
        // The crown outline spans local x −44 to 44 and y −23 to 17. It is translated so its
        // origin sits 92 units above the seal centre.
        var crown = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M -44,10 L -31,-18 L -18,3 L 0,-23 L 18,3 L 31,-18 L 44,10 L 44,17 L -44,17 Z"),
            Fill = Foil(p), Stroke = Frozen(p.AccentDark), StrokeThickness = 1.1,
        };
        crown.RenderTransform = new TranslateTransform(cx, cy - 92);
        shadow.Children.Add(crown);
        // Three jewels sit at dx −31, 0 and 31, the x positions of the crown's three tall points,
        // centred 5 units below the crown's origin.
        foreach (var dx in new[] { -31.0, 0.0, 31.0 })
        {
            var po = new Ellipse { Width = 7, Height = 7, Fill = new RadialGradientBrush(p.AccentLight, p.Primary) };
            Canvas.SetLeft(po, cx + dx - 3.5);
            Canvas.SetTop(po, cy - 92 + 5 - 3.5);
            shadow.Children.Add(po);
        }
        // The 94-wide foil rule is 6 wider than the 88-unit crown, 3 on each side. It hangs at
        // local y 19, just under the crown's base at 17.
        var rule = new Rectangle { Width = 94, Height = 5, Fill = FoilHorizontal(p), RadiusX = 2, RadiusY = 2 };
        Canvas.SetLeft(rule, cx - 47);
        Canvas.SetTop(rule, cy - 92 + 19);
        shadow.Children.Add(rule);

        var sealShadow = ShadowGroup(canvas);
        var ribbon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 14},{cy + 26} L {cx - 24},{cy + 70} L {cx - 6},{cy + 61} L {cx},{cy + 74} L {cx + 6},{cy + 61} L {cx + 24},{cy + 70} L {cx + 14},{cy + 26} Z"),
            Fill = new LinearGradientBrush(p.AccentDark, p.Accent, new Point(0, 0), new Point(0, 1)),
        };
        sealShadow.Children.Add(ribbon);
        // The disc has radius 42. The 16 dark dots on radius 38 are 7 across, so they span 34.5 to
        // 41.5 and stay inside its rim.
        Circle(sealShadow, cx, cy, 42, new RadialGradientBrush(p.Primary, p.PrimaryDark)
        {
            Center = new Point(0.35, 0.3), GradientOrigin = new Point(0.35, 0.3),
        });
        for (int i = 0; i < 16; i++)
        {
            var a = i * Math.PI * 2 / 16;
            var dot = new Ellipse { Width = 7, Height = 7, Fill = Frozen(p.PrimaryDark) };
            Canvas.SetLeft(dot, cx + 38 * Math.Cos(a) - 3.5);
            Canvas.SetTop(dot, cy + 38 * Math.Sin(a) - 3.5);
            sealShadow.Children.Add(dot);
        }
        // The inner disc of radius 30 starts from Primary at alpha 180, so the outer disc shows
        // faintly through its bright spot.
        Circle(sealShadow, cx, cy, 30, new RadialGradientBrush(Color.FromArgb(180, p.Primary.R, p.Primary.G, p.Primary.B), p.PrimaryDark)
        {
            Center = new Point(0.35, 0.3), GradientOrigin = new Point(0.35, 0.3),
        });
        // The star's points span ±13 local units, and the shape is translated to the seal centre.
        var star = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 0,-13 L 4,-4 L 13,-4 L 6,2 L 8,11 L 0,6 L -8,11 L -6,2 L -13,-4 L -4,-4 Z"),
            Fill = Foil(p),
        };
        star.RenderTransform = new TranslateTransform(cx, cy);
        sealShadow.Children.Add(star);
        sealShadow.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse($"M {cx - 28},{cy - 18} A 33,33 0 0 1 {cx + 6},{cy - 32}"),
            Stroke = Frozen(Color.FromArgb(38, 255, 255, 255)), StrokeThickness = 5.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        });
    }

    // ═══════════════ STYLE: MINIMAL — DOUBLE ECHO CIRCLES ═══════════════

    private static void AddCircleWatermark(Canvas canvas, double cx, double cy, double r, Color c, double opacity)
    {
        // The outer ring has radius r at the given opacity, and the inner ring has radius r / 2 at
        // 60 percent of it. Opacity 0.06, for example, gives alphas 15 and 9.
        var ring = new Ellipse { Width = r * 2, Height = r * 2, Stroke = Frozen(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B)), StrokeThickness = 1.4, Fill = Brushes.Transparent };
        Canvas.SetLeft(ring, cx - r);
        Canvas.SetTop(ring, cy - r);
        canvas.Children.Add(ring);
        var inner = new Ellipse { Width = r, Height = r, Stroke = Frozen(Color.FromArgb((byte)(255 * opacity * 0.6), c.R, c.G, c.B)), StrokeThickness = 0.9, Fill = Brushes.Transparent };
        Canvas.SetLeft(inner, cx - r / 2);
        Canvas.SetTop(inner, cy - r / 2);
        canvas.Children.Add(inner);
    }

    // ═══════════════ VIGNETTE ═══════════════

    private static void AddVignette(Canvas canvas, Color primary, double edgeOpacity)
    {
        // Radii of 0.85 put the gradient's end beyond the rectangle. An edge midpoint lies at 0.5
        // / 0.85 ≈ 0.59, which is still transparent. A corner lies at about 0.83, roughly 40
        // percent of the way from the 0.72 stop to full edgeOpacity. Only the corners darken:
        // Classic's 0.13 sets the final stop at alpha 33, and the corners reach only part of that.
        var v = new Rectangle
        {
            Width = W,
            Height = H,
            IsHitTestVisible = false,
            Fill = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.85, RadiusY = 0.85,
                GradientStops =
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Colors.Transparent, 0.72),
                    new GradientStop(Color.FromArgb((byte)(255 * edgeOpacity), primary.R, primary.G, primary.B), 1),
                },
            },
        };
        canvas.Children.Add(v);
    }
}
