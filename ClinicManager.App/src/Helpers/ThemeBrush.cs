using System.Windows;
using System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Looks a solid brush or colour up in the current theme by key; when the key is missing (no
/// Application, theme not loaded yet) the given RGB fallback (0xRRGGBB) is used instead.
/// </summary>
public static class ThemeBrush
{
    public static SolidColorBrush Get(string key, uint fallbackRgb)
    {
        if (Application.Current?.TryFindResource(key) is SolidColorBrush brush) return brush;
        var fallback = new SolidColorBrush(FromRgb(fallbackRgb));
        fallback.Freeze();
        return fallback;
    }

    /// <summary>A colour key gives its colour; a solid brush key gives the brush's colour.</summary>
    public static Color GetColor(string key, uint fallbackRgb)
    {
        return Application.Current?.TryFindResource(key) switch
        {
            Color color => color,
            SolidColorBrush solid => solid.Color,
            _ => FromRgb(fallbackRgb),
        };
    }

    /// <summary>The key's colour with the given alpha (0-255).</summary>
    public static SolidColorBrush GetWithAlpha(string key, uint fallbackRgb, byte alpha)
    {
        var color = GetColor(key, fallbackRgb);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    private static Color FromRgb(uint rgb)
        => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
