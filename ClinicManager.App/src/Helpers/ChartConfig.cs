using System.IO;
using System.Windows;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Configures LiveCharts for a RIGHT-TO-LEFT Persian UI.
///
/// LiveCharts has its own Skia text stack that bypasses WPF's font engine,
/// so the RTL settings and a Persian typeface have to be applied to the
/// charting layer separately.
///
/// The bundled Yekan Bakh font is registered globally and additionally on
/// every label paint via <see cref="PersianTypeface"/>.
/// </summary>
public static class ChartConfig
{
    /// <summary>pack:// URI of the bundled Yekan Bakh font.</summary>
    public const string PersianFontResourceUri = "pack://application:,,,/Resources/Fonts/YekanBakh-Regular.ttf";

    /// <summary>True once the current process-wide settings include RTL + fonts.</summary>
    public static bool IsConfigured { get; private set; }

    /// <summary>The loaded Yekan Bakh SkiaSharp typeface (null until loaded).</summary>
    public static SKTypeface? PersianTypeface { get; private set; }

    /// <summary>
    /// Solid-colour text paint with the Persian typeface attached.
    /// </summary>
    public static SolidColorPaint TextPaint(SKColor color) => new(color) { SKTypeface = PersianTypeface };

    /// <summary>
    /// Reverses every run of two or more Persian digits inside the string,
    /// leaving all other characters in place, so numbers read correctly
    /// once the right-to-left text engine mirrors them.
    /// </summary>
    public static string FixDigits(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            // A null input returns an empty string, never null.
            return s ?? "";
        }

        var chars = s.ToCharArray();
        var i = 0;
        while (i < chars.Length)
        {
            if (!IsFaDigit(chars[i]))
            {
                i++;
                continue;
            }

            var j = i;
            // Only Extended Arabic-Indic digits U+06F0..U+06F9 count; ASCII digits and separators
            // end a run, so "۱۲٫۵" reverses only "۱۲".
            while (j < chars.Length && IsFaDigit(chars[j]))
            {
                j++;
            }

            // A single digit reversed is unchanged, so it is skipped.
            if (j - i > 1)
            {
                Array.Reverse(chars, i, j - i);
            }

            i = j;
        }

        return new string(chars);
    }

    private static bool IsFaDigit(char c) => c is >= '\u06F0' and <= '\u06F9';

    /// <summary>Configure with the already loaded typeface, loading the bundled one if none is loaded yet.</summary>
    public static void EnsureConfigured() => Configure(PersianTypeface ?? LoadBundledPersianTypeface());

    /// <summary>
    /// Apply global LiveCharts settings: SkiaSharp defaults, the Persian
    /// typeface, and the RTL switch (RTL text, flipped/swapped axes).
    /// </summary>
    public static void Configure(SKTypeface? persianTypeface)
    {
        try
        {
            LiveChartsCore.LiveCharts.Configure(
                settings =>
                {
                    settings.UseDefaults();

                    if (persianTypeface != null)
                    {
                        settings.HasGlobalSKTypeface(persianTypeface);
                    }

                    // The typeface is stored inside the callback, so it is set only when
                    // LiveCharts actually runs the configuration.
                    PersianTypeface = persianTypeface;
                    settings.UseRightToLeftSettings();
                });
            // This is reached only when Configure does not throw; after a swallowed failure
            // IsConfigured keeps its previous value.
            IsConfigured = true;
        }
        catch (Exception)
        {
            // Charting must never take the report screen down.
        }
    }

    /// <summary>
    /// Load the bundled font for SkiaSharp, trying three independent
    /// sources in turn: the assembly's manifest resource, the WPF pack://
    /// resource, and an installed system font. Returns null only when all
    /// three fail — then LiveCharts runs without an explicit typeface.
    /// </summary>
    public static SKTypeface? LoadBundledPersianTypeface()
    {
        // 1) Assembly embedded resource.
        try
        {
            using var embedded = typeof(ChartConfig).Assembly
                .GetManifestResourceStream("YekanBakh-Regular.ttf");
            if (embedded != null)
            {
                // The MemoryStream is not disposed because SKTypeface.FromStream may read from it
                // after this method returns.
                var ms = new MemoryStream();
                embedded.CopyTo(ms);
                ms.Position = 0;
                var tf = SKTypeface.FromStream(ms);
                if (tf != null)
                {
                    return tf;
                }
            }
        }
        catch (Exception)
        {
        }

        // 2) pack:// WPF resource stream (the XAML-side URI), same bytes.
        try
        {
            var info = Application.GetResourceStream(new Uri(PersianFontResourceUri));
            if (info?.Stream != null)
            {
                var ms = new MemoryStream();
                using (info.Stream)
                {
                    info.Stream.CopyTo(ms);
                }

                ms.Position = 0;
                var tf = SKTypeface.FromStream(ms);
                if (tf != null)
                {
                    return tf;
                }
            }
        }
        catch (Exception)
        {
        }

        // 3) Installed system font by family name.
        try
        {
            var installed = SKTypeface.FromFamilyName("Yekan Bakh");
            // FromFamilyName can return a fallback face for a missing family, so the family name
            // is checked before accepting it.
            if (installed != null
                && installed.FamilyName != null
                && installed.FamilyName.IndexOf("Yekan", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return installed;
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
}
