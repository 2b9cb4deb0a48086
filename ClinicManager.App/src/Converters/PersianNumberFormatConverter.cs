using ClinicManager.Core.Money;

namespace ClinicManager.App.Converters;

/// <summary>
/// Whole numbers with thousands grouping in Persian digits (1250000 gives "۱,۲۵۰,۰۰۰").
/// </summary>
public static class PersianNumberFormatConverter
{
    public static string Format(decimal value) => TomanText.Grouped(value);
}
