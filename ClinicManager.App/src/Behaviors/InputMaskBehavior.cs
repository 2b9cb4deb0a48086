/*
 * Restricts and reformats what a user types into a TextBox according to MaskType. Typed text and
 * pasted strings go through IsValidInput and are rejected as a whole if any character fails. After
 * every text change, FormatText rewrites Phone, NationalCode and Currency input into grouped form,
 * and the caret is shifted by the change in length. The other mask types only filter and never
 * rewrite. Handlers are wired in OnAttached and removed in OnDetaching, and no state is kept
 * beyond the two properties.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace ClinicManager.App.Behaviors;

/// <summary>
/// Behavior to apply input masks to text boxes
/// </summary>
public class InputMaskBehavior : Behavior<TextBox>
{
    public static readonly DependencyProperty MaskTypeProperty =
        DependencyProperty.Register(nameof(MaskType), typeof(InputMaskType), typeof(InputMaskBehavior),
            new PropertyMetadata(InputMaskType.None));

    /// <summary>
    /// Used only when MaskType is Custom; while it is null, every typed or pasted input is
    /// rejected.
    /// </summary>
    public static readonly DependencyProperty CustomPatternProperty =
        DependencyProperty.Register(nameof(CustomPattern), typeof(string), typeof(InputMaskBehavior),
            new PropertyMetadata(null));

    public InputMaskType MaskType
    {
        get => (InputMaskType)GetValue(MaskTypeProperty);
        set => SetValue(MaskTypeProperty, value);
    }

    public string? CustomPattern
    {
        get => (string?)GetValue(CustomPatternProperty);
        set => SetValue(CustomPatternProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.PreviewTextInput += OnPreviewTextInput;
        AssociatedObject.TextChanged += OnTextChanged;
        DataObject.AddPastingHandler(AssociatedObject, OnPaste);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
        AssociatedObject.TextChanged -= OnTextChanged;
        DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled drops the typed text before it reaches the box; e.Text is usually a
        // single character, so a Custom pattern has to accept fragments, not only the full value.
        e.Handled = !IsValidInput(e.Text);
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (AssociatedObject.Text.Length == 0) return;

        var formattedText = FormatText(AssociatedObject.Text);
        // Assigning Text raises TextChanged again; the second pass sees text that is already
        // formatted and formats to itself, so the recursion stops after one round.
        if (formattedText != AssociatedObject.Text)
        {
            var caretIndex = AssociatedObject.CaretIndex;
            var originalLength = AssociatedObject.Text.Length;
            AssociatedObject.Text = formattedText;
            // The caret moves by the length difference, clamped to the text: typing the fifth
            // phone digit turns "09123" (caret 5) into "0912-3", so the caret lands at 6.
            AssociatedObject.CaretIndex = Math.Max(0, Math.Min(caretIndex + (formattedText.Length - originalLength), formattedText.Length));
        }
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Clipboard data without a string form is not checked, and the paste goes ahead.
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string));
            if (!IsValidInput(text))
            {
                e.CancelCommand();
            }
        }
    }

    private bool IsValidInput(string input)
    {
        return MaskType switch
        {
            InputMaskType.Phone => input.All(c => char.IsDigit(c) || c == '-' || c == ' ' || c == '+'),
            InputMaskType.NationalCode => input.All(char.IsDigit),
            InputMaskType.PostalCode => input.All(char.IsDigit),
            InputMaskType.Number => input.All(c => char.IsDigit(c) || c == '.' || c == '-'),
            InputMaskType.Currency => input.All(c => char.IsDigit(c) || c == ',' || c == '.'),
            InputMaskType.Persian => input.All(c => IsPersianChar(c) || char.IsWhiteSpace(c)),
            InputMaskType.Custom => CustomPattern != null && Regex.IsMatch(input, CustomPattern),
            _ => true
        };
    }

    private string FormatText(string text)
    {
        return MaskType switch
        {
            InputMaskType.Phone => FormatPhone(text),
            InputMaskType.NationalCode => FormatNationalCode(text),
            InputMaskType.Currency => FormatCurrency(text),
            _ => text
        };
    }

    private static string FormatPhone(string text)
    {
        // Digits are grouped 4-3-4 and anything past the eleventh digit is dropped, so
        // "091234567890" becomes "0912-345-6789".
        var digits = new string(text.Where(char.IsDigit).ToArray());
        
        if (digits.Length <= 4) return digits;
        if (digits.Length <= 7) return $"{digits[..4]}-{digits[4..]}";
        if (digits.Length <= 11) return $"{digits[..4]}-{digits[4..7]}-{digits[7..]}";
        
        return $"{digits[..4]}-{digits[4..7]}-{digits[7..11]}";
    }

    private static string FormatNationalCode(string text)
    {
        var digits = new string(text.Where(char.IsDigit).ToArray());
        
        if (digits.Length <= 3) return digits;
        if (digits.Length <= 9) return $"{digits[..3]}-{digits[3..]}";
        // Groups as 3-6-1 and truncates to ten digits, so "12345678901" gives "123-456789-0".
        if (digits.Length >= 10) return $"{digits[..3]}-{digits[3..9]}-{digits[9..Math.Min(10, digits.Length)]}";
        
        return digits;
    }

    private static string FormatCurrency(string text)
    {
        var digits = new string(text.Where(char.IsDigit).ToArray());
        
        if (string.IsNullOrEmpty(digits)) return string.Empty;
        
        // Format with thousand separators
        if (long.TryParse(digits, out var number))
        {
            // N0 groups thousands with the current culture's separator; past 19 digits
            // long.TryParse fails and the digits come back ungrouped.
            return number.ToString("N0");
        }
        
        return digits;
    }

    private static bool IsPersianChar(char c)
    {
        // The range is the Arabic Unicode block, U+0600 to U+06FF, which holds the Persian letters
        // and Persian digits.
        return c >= '\u0600' && c <= '\u06FF';
    }
}

public enum InputMaskType
{
    None,
    Phone,
    NationalCode,
    PostalCode,
    Number,
    Currency,
    Persian,
    Custom
}
