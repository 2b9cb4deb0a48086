using System.Windows;
using System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Resolves the Segoe MDL2 Assets glyph stored in a Tag/Content resource key.
/// Tag/Content bindings can't use <c>{StaticResource}</c>, so icon-only buttons
/// render their glyph through text + <see cref="Font"/> instead of consuming
/// Icon* string resources directly.
/// </summary>
internal static class AppIcons
{
    private static readonly FontFamily Fallback = new("Segoe MDL2 Assets");

    /// <summary>Segoe MDL2 Assets family, falling back when resources aren't loaded.</summary>
    public static FontFamily Font =>
        Application.Current?.TryFindResource("IconFontFamily") as FontFamily ?? Fallback;

    /// <summary>Glyph character for an Icon* resource key; empty when unresolved.</summary>
    public static string Glyph(string key) =>
        Application.Current?.TryFindResource(key) as string ?? string.Empty;
}
