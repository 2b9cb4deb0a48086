using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Money;

namespace ClinicManager.App.Controls;

/// <summary>
/// The one way the app takes money. It is a single field that counts in <c>1,500,000</c>:
/// separators formed for the reader as they type, and the figure said back in words — since an
/// extra digit is the difference between tens and hundreds of <c>تومان</c>, and nobody compares
/// two blocks of digits by eye.
///
/// The stored amount is a <see cref="decimal"/>; the display shows it cut to whole units, in
/// Latin or Persian digits. The value is always read out of the box again as digits, never out
/// of the display.
///
/// What this control never does is guess for the reader. A figure it cannot read is rejected:
/// the last figure taken stays in the field, and the reason is said beside the field in words.
/// </summary>
public partial class MoneyBox : UserControl
{
    public static readonly DependencyProperty AmountProperty =
        DependencyProperty.Register(nameof(Amount), typeof(decimal), typeof(MoneyBox),
            new FrameworkPropertyMetadata(decimal.Zero,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnAmountChanged));

    /// <summary>
    /// Set while the control writes Entry.Text or Amount itself. That write raises TextChanged or
    /// OnAmountChanged, and without this flag each would re-parse or re-raise AmountChanged in a
    /// loop.
    /// </summary>
    private bool _suppress;
    private bool _showZero;
    private bool _usePersianDigits;

    public MoneyBox()
    {
        InitializeComponent();
        Refresh();
    }

    /// <summary>The figure as taken.</summary>
    public decimal Amount
    {
        get => (decimal)GetValue(AmountProperty);
        set => SetValue(AmountProperty, value);
    }

    /// <summary>
    /// The most this field will accept from typing. <c>0</c> leaves the field uncapped.
    /// </summary>
    public decimal Maximum { get; set; }

    /// <summary>
    /// Zero is a complete answer on several panels — writing nothing off, or leaving nothing left
    /// over — so the caller may ask for it to show rather than be left bare.
    /// </summary>
    public bool ShowZero
    {
        get => _showZero;
        set
        {
            _showZero = value;
            Refresh();
        }
    }

    /// <summary>
    /// Keep a deliberately typed zero in the field instead of clearing placeholder text.
    /// Management pricing uses this so tuman=0 survives as 0 rather than becoming blank/default.
    /// </summary>
    public bool PreserveEnteredZero { get; set; }

    /// <summary>
    /// Shows the figure in Persian digits for the people reading it. Only the display changes.
    /// </summary>
    public bool UsePersianDigits
    {
        get => _usePersianDigits;
        set
        {
            _usePersianDigits = value;
            Refresh();
        }
    }

    private string FormatAmount(decimal amount)
    {
        // Truncate before formatting, because N0 rounds on its own. For 1234.9, truncating gives
        // "1,234" rather than "1,235".
        string s = decimal.Truncate(amount).ToString("N0", CultureInfo.InvariantCulture);
        return UsePersianDigits ? JalaliDate.ToPersianDigits(s) : s;
    }

    /// <summary>
    /// Read-only is how the variant panels — <c>installment</c>, <c>instantoff</c>, <c>earlyoff</c>
    /// — show the amount they worked out without letting it be retyped.
    /// </summary>
    public bool IsReadOnly
    {
        // Entry is null until InitializeComponent has run, so a setter used before then is
        // dropped.
        get => Entry?.IsReadOnly ?? false;
        set
        {
            if (Entry is not null)
            {
                Entry.IsReadOnly = value;
            }
        }
    }

    /// <summary>
    /// The field as a plain string, in either digit set. Setting it parses the text through
    /// <see cref="TomanText.Parse"/> into <see cref="Amount"/>.
    /// </summary>
    public string Text
    {
        get => Entry?.Text ?? string.Empty;
        set => Amount = TomanText.Parse(value);
    }

    /// <summary>
    /// The figure as a <see cref="double"/>, for the panels that hand the field around as
    /// one. <c>NaN</c> or a negative figure holds nothing.
    /// </summary>
    public double Value
    {
        get => (double)Amount;
        // NaN and negatives become 0. A double beyond decimal's range makes the cast throw.
        set => Amount = double.IsNaN(value) || value < 0 ? 0m : (decimal)value;
    }

    public void Clear() => Amount = 0m;

    /// <summary>
    /// The unit shown beside the field while it is empty — <c>تومان</c> or <c>ریال</c>.
    /// </summary>
    public string UnitText
    {
        get => UnitHint?.Text ?? string.Empty;
        set
        {
            if (UnitHint is not null)
            {
                UnitHint.Text = value;
            }
        }
    }

    /// <summary>The figure changed.</summary>
    public event EventHandler? AmountChanged;

    /// <summary>
    /// The figure moved from outside the box: the display is redrawn and listeners are told.
    /// </summary>
    private static void OnAmountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes the control makes itself under _suppress are skipped, since their caller redraws
        // and raises the event.
        if (d is not MoneyBox box || box._suppress)
        {
            return;
        }

        box.Refresh();
        box.AmountChanged?.Invoke(box, EventArgs.Empty);
    }

    /// <summary>
    /// Put a figure in the box without raising <see cref="AmountChanged"/> — the caller decides
    /// whether what it sets is acceptable, so it is not checked against <see cref="Maximum"/>.
    /// </summary>
    public void SetAmountSilently(decimal value)
    {
        _suppress = true;
        try
        {
            // SetCurrentValue changes the value without replacing a binding set on Amount.
            SetCurrentValue(AmountProperty, value);
        }
        finally
        {
            _suppress = false;
        }

        // OnAmountChanged skipped the redraw while suppressed, so it is done here once the flag is
        // back down.
        Refresh();
    }

    private void Refresh()
    {
        if (Entry is null)
        {
            return;
        }

        _suppress = true;
        try
        {
            // Zero shows as an empty field unless ShowZero asks for it. The caret is then put at
            // the end of the redrawn text.
            string text = Amount > 0 || _showZero ? FormatAmount(Amount) : string.Empty;
            if (Entry.Text != text)
            {
                Entry.Text = text;
                Entry.CaretIndex = text.Length;
            }

            UpdateSpelled();
        }
        finally
        {
            _suppress = false;
        }
    }

    private void UpdateSpelled()
    {
        if (Spelled is null || UnitHint is null)
        {
            return;
        }

        Spelled.Text = TomanText.Describe(Amount);
        Spelled.Visibility = string.IsNullOrEmpty(Spelled.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The unit hint is shown only while the field is empty and the amount is zero.
        UnitHint.Visibility = Amount > 0 || !string.IsNullOrEmpty(Entry.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// A letter, a sign or punctuation is refused as the key is pressed rather than the field
    /// emptying afterwards.
    /// Latin, Arabic-Indic (U+0660–0669) and Eastern Arabic-Indic (U+06F0–06F9) digits are taken.
    /// </summary>
    private void Entry_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        foreach (char c in e.Text)
        {
            bool latin = c is >= '0' and <= '9';
            bool perso = c is >= '\u06F0' and <= '\u06F9'; // Eastern Arabic-Indic
            bool arabi = c is >= '\u0660' and <= '\u0669'; // Arabic-Indic
            if (!latin && !perso && !arabi)
            {
                // Handling the event stops the whole composition, so a paste holding a single
                // non-digit is refused in full.
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Each keystroke is re-read from the digits, not trusted: separators are placed again and the
    /// caret keeps the same number of digits after it.
    ///
    /// A run of digits the box cannot read is refused outright: the last figure the box acted on
    /// stays in force, and the reason is shown beside the field in words, held here while it shows.
    /// The rejection raises nothing, since there was no new amount. A figure above
    /// <see cref="Maximum"/> is taken at the cap and shown there.
    /// </summary>
    internal string? EntryError { get; private set; }

    private void ShowEntryError(string message)
    {
        EntryError = message;
        if (Spelled is null)
        {
            return;
        }

        Spelled.Text = message;
        Spelled.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
        Spelled.Visibility = Visibility.Visible;
    }

    private void ClearEntryError()
    {
        if (EntryError is null)
        {
            return;
        }

        EntryError = null;
        Spelled?.ClearValue(TextBlock.ForegroundProperty);
    }

    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress)
        {
            return;
        }

        // On an unreadable entry, the text is rebuilt from the last accepted Amount. Amount itself
        // is left untouched and no event is raised.
        if (!TomanText.TryParseEntry(Entry.Text, out decimal value, out string reason))
        {
            _suppress = true;
            try
            {
                Entry.Text = Amount > 0 || _showZero ? FormatAmount(Amount) : string.Empty;
                Entry.CaretIndex = Entry.Text.Length;
            }
            finally
            {
                _suppress = false;
            }

            ShowEntryError(reason);
            return;
        }

        ClearEntryError();
        // A Maximum of 0 means no cap. A larger figure is clamped and shown at the cap.
        if (Maximum > 0 && value > Maximum)
        {
            value = Maximum;
        }

        _suppress = true;
        try
        {
            // Count the digits after the caret before the text is rewritten. Separators move, but
            // digits keep their order from the end.
            int digitsAfterCaret = CountDigits(Entry.Text, Entry.CaretIndex, Entry.Text.Length);

            // An accepted zero blanks the field unless PreserveEnteredZero is set and the user
            // actually typed something.
            string text = value > 0
                || (PreserveEnteredZero && !string.IsNullOrWhiteSpace(Entry.Text))
                ? FormatAmount(value)
                : string.Empty;
            Entry.Text = text;

            // The same number of digits stays ahead of the caret, so a separator does not shift it.
            Entry.CaretIndex = CaretForTrailingDigits(text, digitsAfterCaret);

            // This is written while suppressed so OnAmountChanged stays quiet. AmountChanged is
            // then raised exactly once, below, after the flag is cleared.
            SetCurrentValue(AmountProperty, value);
            UpdateSpelled();
        }
        finally
        {
            _suppress = false;
        }

        AmountChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Focus selects the whole figure, so a retyped amount replaces it rather than landing in
    /// the middle of it.
    /// </summary>
    private void Entry_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        Entry.SelectAll();
    }

    private static int CountDigits(string text, int from, int to)
    {
        int count = 0;
        // The range is clamped to the text, so a stale caret index cannot run past the end.
        for (int i = Math.Max(0, from); i < Math.Min(to, text.Length); i++)
        {
            // char.IsDigit also accepts Arabic-Indic and Persian digits, so this count holds in
            // either display digit set.
            if (char.IsDigit(text[i]))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The highest position that still has <paramref name="digitsAfterCaret"/> digits after it.
    /// </summary>
    private static int CaretForTrailingDigits(string text, int digitsAfterCaret)
    {
        if (digitsAfterCaret <= 0)
        {
            return text.Length;
        }

        int found = 0;
        // Walk back from the end to the digit that has that many digits from it to the end. For
        // example, 3 digits in "1,500,000" gives index 6, just before "000".
        for (int i = text.Length - 1; i >= 0; i--)
        {
            if (char.IsDigit(text[i]) && ++found == digitsAfterCaret)
            {
                return i;
            }
        }

        // When the text holds fewer digits than asked for, the caret goes to the start.
        return 0;
    }
}
