using System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Colours of appointment and session cards by status, from the theme: completed green,
/// cancelled and no-show red, anything else (scheduled, in progress) the primary colour. A card
/// with nothing paid yet is amber instead. Text on a filled card uses <see cref="OnFill"/>.
/// </summary>
public static class StatusPalette
{
    public static Color FillColor(string? status) => status switch
    {
        "completed" => ThemeBrush.GetColor("SuccessColor", 0x24A965),
        "cancelled" or "no_show" => ThemeBrush.GetColor("ErrorColor", 0xC62828),
        _ => ThemeBrush.GetColor("PrimaryColor", 0x0069A8),
    };

    public static SolidColorBrush Fill(string? status) => Frozen(FillColor(status));

    public static SolidColorBrush OnFill() => ThemeBrush.Get("StatusOnFillBrush", 0xFFFFFF);

    /// <summary>Secondary text on a filled card: the on-fill colour, slightly transparent.</summary>
    public static SolidColorBrush OnFillSecondary() => ThemeBrush.GetWithAlpha("StatusOnFillBrush", 0xFFFFFF, 0xCC);

    public static Color UnpaidFillColor() => ThemeBrush.GetColor("WarningTextColor", 0xAB6400);

    public static SolidColorBrush UnpaidFill() => Frozen(UnpaidFillColor());

    public static Color UnpaidLightColor() => ThemeBrush.GetColor("WarningLightColor", 0xFEF3D7);

    public static SolidColorBrush UnpaidLight() => Frozen(UnpaidLightColor());

    public static SolidColorBrush UnpaidText() => ThemeBrush.Get("WarningTextBrush", 0xAB6400);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
