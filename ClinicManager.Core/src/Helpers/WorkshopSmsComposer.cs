using System.Text;
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Pure composer for the editable workshop-announcement SMS template.
/// Placeholders: {WORKSHOP} {DATE} {TIME} {LOCATION} {MODE}. A blank template
/// falls back to <see cref="DefaultTemplate"/>. Unknown tokens are left
/// untouched, so a typo stays visible in the preview instead of being silently
/// dropped. No I/O.
/// </summary>
public static class WorkshopSmsComposer
{
    public const string DefaultTemplate = "اطلاع‌رسانی کارگاه «{WORKSHOP}»\nتاریخ برگزاری: {DATE}\nمکان: {LOCATION}";

    /// <summary>
    /// Composes the message. <paramref name="template"/> may be null/blank;
    /// token values are taken from <paramref name="workshop"/>.
    /// </summary>
    public static string Build(string? template, Workshop workshop)
    {
        var tpl = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template;
        var values = new Dictionary<string, string>
        {
            ["WORKSHOP"] = workshop.Title,
            ["DATE"] = ToPersianDate(workshop.StartDate),
            ["TIME"] = "",
            ["LOCATION"] = LocationText(workshop),
            ["MODE"] = workshop.ModeDisplay == "—" ? "" : workshop.ModeDisplay,
        };
        var sb = new StringBuilder(tpl);
        foreach (var token in SupportedTokens)
        {
            var key = token.Trim('{', '}');
            values.TryGetValue(key, out var val);
            // Only supported tokens are replaced; other braces stay as typed.
            sb.Replace(token, val ?? string.Empty);
        }
        // The trim removes edges left empty by tokens replaced with nothing.
        return sb.ToString().Trim();
    }

    private static string LocationText(ClinicManager.Core.Models.Workshop w)
    {
        // Order: explicit location, then online, then the mode label, then a dash.
        if (!string.IsNullOrWhiteSpace(w.Location)) return w.Location!;
        if (w.Mode == "online" || w.IsOnline) return "آنلاین";
        if (w.ModeDisplay != "—") return w.ModeDisplay;
        return "—";
    }

    private static string ToPersianDate(DateTime d) =>
        JalaliDate.Short(d);

    private static string ToPersianDigits(string s)
    {
        char[] fa = ['۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹'];
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c is >= '0' and <= '9' ? fa[c - '0'] : c);
        return sb.ToString();
    }

    public static IReadOnlyList<string> SupportedTokens { get; } =
        ["{WORKSHOP}", "{DATE}", "{TIME}", "{LOCATION}", "{MODE}"];
}
