using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ClinicManager.Core.Money;

/// <summary>
/// Financial-entry text helpers — pure and UI-agnostic (single source of truth).
///
/// The clinic works in TOMAN (a tenth of a rial). Rials must never be entered
/// as if they were toman, so an entry naming the rial is rejected.
///
/// Parsing rules:
///   • Persian and Arabic-Indic digits are accepted, plus Latin 0-9
///   • separators are ignored: commas, Persian ٬, apostrophes, ’, spaces, NBSP, narrow NBSP
///   • amounts are NEVER fractional: a decimal separator (. / ٫) at the end of the
///     text, or followed by a digit group whose length is not a multiple of three,
///     makes the amount INVALID — "one and a half million" must be entered as 1500000.
///     A three-digit group after such a separator (1.500 / ١٫٥٠٠) IS a grouping
///     separator, never a fraction, so a pasted or saved thousands-grouped value
///     round-trips instead of hard-failing.
///   • negative amounts are rejected (use a separate refund module)
///   • an empty entry is allowed and means "no amount, yet"
/// </summary>
public static class TomanText
{
    /// <summary>
    /// Caps entered amounts at 12 digits, under a trillion toman.
    /// </summary>
    public const int MaxEntryDigits = 12;

    private const decimal Billion = 1000000000m;
    private const decimal Million = 1000000m;
    private const decimal Thousand = 1000m;

    /// <summary>
    /// Null and empty come back unchanged; only Latin 0-9 are mapped, everything else is kept.
    /// </summary>
    public static string ToPersianDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value!;
        char[] c = value.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            if (c[i] >= '0' && c[i] <= '9')
                c[i] = (char)(c[i] - '0' + '۰');
        }
        return new string(c);
    }

    /// <summary>
    /// Maps both Persian (۰-۹) and Arabic-Indic (٠-٩) digits to Latin; all other characters pass
    /// through.
    /// </summary>
    public static string ToLatinDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value!;
        char[] c = value.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            char ch = c[i];
            if (ch >= '۰' && ch <= '۹')
                c[i] = (char)(ch - '۰' + '0');
            else if (ch >= '٠' && ch <= '٩')
                c[i] = (char)(ch - '٠' + '0');
        }
        return new string(c);
    }

    /// <summary>Amount in toman with thousands grouping and Persian digits, no unit suffix.</summary>
    public static string Grouped(decimal amount)
        => ToPersianDigits(decimal.Truncate(amount).ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>Expanded form by unit, e.g. "۱ میلیون و ۵۰۰ هزار تومان".</summary>
    public static string Describe(decimal amount)
    {
        // Fractions are dropped, not rounded; zero or negative yields an empty string with no
        // unit.
        decimal remaining = decimal.Truncate(amount);
        if (remaining <= 0)
            return string.Empty;

        var parts = new List<string>();
        // Greedy split by unit, e.g. 1500250 gives "۱ میلیون و ۵۰۰ هزار و ۲۵۰ تومان". Billions are
        // not split further, so 2500 billion shows as "۲,۵۰۰ میلیارد".
        void Take(decimal unit, string label)
        {
            decimal n = decimal.Truncate(remaining / unit);
            if (n <= 0)
                return;
            parts.Add(ToPersianDigits(n.ToString("N0", CultureInfo.InvariantCulture)) + " " + label);
            remaining -= n * unit;
        }

        Take(Billion, "میلیارد");
        Take(Million, "میلیون");
        Take(Thousand, "هزار");
        if (remaining > 0)
            parts.Add(ToPersianDigits(remaining.ToString("N0", CultureInfo.InvariantCulture)));

        return string.Join(" و ", parts) + " تومان";
    }

    /// <summary>
    /// Small-payment confirmation threshold for toman inputs: an amount at or
    /// above this needs no confirmation; below it (but still above zero) the
    /// payment flow must show <see cref="SmallPaymentConfirmationMessage"/> first.
    /// </summary>
    public const decimal SmallPaymentConfirmationThreshold = Thousand;

    /// <summary>
    /// True for a valid (positive) amount strictly below
    /// <see cref="SmallPaymentConfirmationThreshold"/> — the condition under
    /// which the payment flow must ask for explicit confirmation first. False
    /// for zero/negative amounts and for amounts at or above the threshold.
    /// </summary>
    public static bool IsSmallPaymentAmount(decimal amount)
        => amount > 0 && amount < SmallPaymentConfirmationThreshold;

    /// <summary>
    /// Digit-words expansion for small amounts (below <see cref="SmallPaymentConfirmationThreshold"/>),
    /// e.g. 1 → "یک تومان", 25 → "بیست و پنج تومان". Single source for
    /// <see cref="SmallPaymentConfirmationMessage"/>. Zero or less yields "صفر تومان";
    /// amounts at or above the threshold are not expanded — the <see cref="Grouped"/>
    /// rendering with the unit is returned instead.
    /// </summary>
    public static string InWords(decimal amount)
    {
        decimal whole = decimal.Truncate(amount);
        if (whole <= 0)
            return "صفر تومان";
        // Amounts of 1000 and up fall back to the grouped numeral, so the word tables only ever
        // see 1..999.
        if (whole >= Thousand)
            return Grouped(whole) + " تومان";
        int n = (int)whole;

        string[] ones = { "", "یک", "دو", "سه", "چهار", "پنج", "شش", "هفت", "هشت", "نه" };
        string[] teens = { "ده", "یازده", "دوازده", "سیزده", "چهارده", "پانزده", "شانزده", "هفده", "هجده", "نوزده" };
        string[] tens = { "", "", "بیست", "سی", "چهل", "پنجاه", "شصت", "هفتاد", "هشتاد", "نود" };
        string[] hundreds = { "", "صد", "دویست", "سیصد", "چهارصد", "پانصد", "ششصد", "هفتصد", "هشتصد", "نهصد" };

        var parts = new List<string>();
        int h = n / 100;
        int rem = n % 100;
        if (h > 0)
            parts.Add(hundreds[h]);
        // 10-19 use their own words; otherwise tens and ones are joined, e.g. 125 gives "صد و بیست
        // و پنج تومان".
        if (rem >= 10 && rem < 20)
            parts.Add(teens[rem - 10]);
        else
        {
            int t = rem / 10;
            int o = rem % 10;
            if (t > 0)
                parts.Add(tens[t]);
            if (o > 0)
                parts.Add(ones[o]);
        }

        return string.Join(" و ", parts) + " تومان";
    }

    /// <summary>
    /// Exact Persian confirmation sentence for a small payment amount (below
    /// <see cref="SmallPaymentConfirmationThreshold"/>), e.g. for 1:
    /// "مبلغ واردشده ۱ تومان (یک تومان) کمتر از ۱٬۰۰۰ تومان است.\nآیا از ثبت
    /// این مبلغ مطمئنید؟" — two lines: the grouped amount (Persian digits) with
    /// its digit-words phrase in parentheses and the threshold text, then the
    /// required question.
    /// </summary>
    public static string SmallPaymentConfirmationMessage(decimal amount)
    {
        string words = InWords(amount);
        string grouped = Grouped(amount);
        // The threshold text is hard-coded as ۱٬۰۰۰ and must be changed together with
        // SmallPaymentConfirmationThreshold.
        return $"مبلغ واردشده {grouped} تومان ({words}) کمتر از ۱٬۰۰۰ تومان است.\nآیا از ثبت این مبلغ مطمئنید؟";
    }

    /// <summary>
    /// Interprets a user-typed amount. Returns true when the text is empty
    /// (amount: 0, no error) or a valid non-negative whole amount. Returns false
    /// when the text is a FRACTION or carries anything else unsupported, with
    /// <paramref name="amount"/> left at 0 and <paramref name="error"/> set
    /// to an actionable Persian instruction. A genuine fraction (a decimal
    /// separator at the end, or followed by a group whose length is not a multiple
    /// of three — 1.5, 1.25, 1/2) blocks saving; a three-digit group written with
    /// a dot (1.500 / ١٫٥٠٠) is recognized as a thousands-grouped amount, not a
    /// fraction, so a pasted or previously saved grouped value round-trips.
    /// </summary>
    public static bool TryParseEntry(string? text, out decimal amount, out string? error)
    {
        bool IsAmbiguousSeparator(char c)
            => c is '.' or '/' or '\u066B';

        amount = 0;
        error = null;

        // Digits are made Latin first, so every later check only deals with 0-9.
        string t = ToLatinDigits(text ?? string.Empty).Trim();
        if (t.Length == 0)
            return true;

        // Hyphen, minus sign and en dash all count as negative, wherever they appear in the text.
        if (t.IndexOfAny(new[] { '-', '−', '–' }) >= 0)
        {
            error = "مبلغ منفی پذیرفته نمی‌شود. برای برگرداندن پول از «عودت» استفاده کنید.";
            return false;
        }
        // The rial check comes before unit stripping, so any mention of the rial is rejected even
        // with a toman suffix.
        if (t.Contains("ریال") || t.Contains("rial", StringComparison.OrdinalIgnoreCase))
        {
            error = "مبلغ را به تومان بنویسید (نه ریال).";
            return false;
        }
        // Only a trailing unit is removed, and only the first one matched; a unit in the middle
        // fails the digit check below.
        foreach (var unit in new[] { "تومان", "تومن", "toman" })
        {
            if (t.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^unit.Length].Trim();
                break;
            }
        }
        if (t.Length == 0)
            return true; // unit alone ("تومان") is an empty amount, not an error

        foreach (char ch in t)
        {
            if (ch >= '0' && ch <= '9') continue;
            if (IsSeparator(ch)) continue;
            if (IsAmbiguousSeparator(ch)) continue;
            error = "فقط رقم بنویسید.";
            return false;
        }

        // A trailing separator is always a fraction, e.g. "1500." is rejected.
        if (IsAmbiguousSeparator(t[^1]))
        {
            error = "مبلغ اعشار ندارد؛ آن را کامل و به تومان بنویسید (مثلاً یک‌ونیم میلیون = ۱۵۰۰۰۰۰).";
            return false;
        }

        // A `.`/`/`/`٫` group is thousands-grouping, NOT a fraction, when its length
        // is a multiple of three — pasting or round-tripping a grouped amount like
        // "1.500" / "١٫۵۰۰" must not hard-fail. Anything else (1.5, 1.25, 1/2)
        // is a genuine fraction and blocks.
        string noComma = new(t.Where(c => !IsSeparator(c)).ToArray());
        // Skip(1): the leading group may have any length, e.g. "1.500" has groups 1 and 500 and is
        // accepted, while "1.50" is rejected.
        foreach (string g in noComma.Split(new[] { '.', '/', '٫' }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            if (g.Length % 3 != 0)
            {
                error = "مبلغ اعشار ندارد؛ آن را کامل و به تومان بنویسید (مثلاً یک‌ونیم میلیون = ۱۵۰۰۰۰۰).";
                return false;
            }
        }

        // Digits only now (with bare 3-digit-group separators): concatenate them.
        string digits = string.Concat(noComma.Split(new[] { '.', '/', '٫' }, StringSplitOptions.RemoveEmptyEntries)).TrimStart('0');
        if (digits.Length == 0)
            return true;
        if (digits.Length > MaxEntryDigits)
        {
            error = "این مبلغ بیش از حد بزرگ است؛ لطفاً دوباره بررسی کنید.";
            return false;
        }
        // Cannot fail here: the text is now 1-12 Latin digits.
        amount = decimal.Parse(digits, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Best-effort numeric reading of a typed amount field: empty/unparseable → 0.
    /// Use <see cref="TryParseEntry"/> when the caller must be able to warn instead
    /// of silently accepting a fractional entry.
    /// </summary>
    public static decimal Parse(string? text)
    {
        // Lenient: every non-digit is dropped, so "1.5" reads as 15 and "-20" as 20. Extra digits
        // are truncated to 12 rather than rejected.
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        string latin = ToLatinDigits(text);
        var digits = new StringBuilder(latin.Length);
        foreach (char c in latin)
        {
            if (c >= '0' && c <= '9')
                digits.Append(c);
        }
        if (digits.Length == 0)
            return 0;
        if (digits.Length > MaxEntryDigits)
            digits.Length = MaxEntryDigits;
        return decimal.TryParse(digits.ToString(), out decimal result) ? result : 0;
    }

    /// <summary>
    /// Grouping characters that never change the value: space, apostrophe, comma, NBSP, Arabic
    /// thousands separator ٬, right single quote, narrow NBSP.
    /// </summary>
    internal static bool IsSeparator(char c)
        => c is ' ' or '\'' or ',' or '\u00A0' or '\u066C' or '\u2019' or '\u202F';
}
