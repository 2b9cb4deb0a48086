// Stand-in for the HandyControl package (not served here); holds only what this project uses.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Data;

namespace HandyControl.Controls;

/// <summary>
/// A time box showing SelectedTime as HH:mm. Typed text is taken on Enter or when the box loses
/// focus: an empty box clears the time, a time of day keeps the date part, anything else is put back.
/// SelectedTimeChanged is raised whenever SelectedTime changes.
/// </summary>
public class TimePicker : UserControl
{
    public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
        nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedTimeChanged));

    private readonly TextBox _textBox;

    public TimePicker()
    {
        _textBox = new TextBox { FlowDirection = FlowDirection.LeftToRight, VerticalContentAlignment = VerticalAlignment.Center };
        _textBox.LostKeyboardFocus += (_, _) => CommitText();
        _textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CommitText();
        };
        Content = _textBox;
    }

    public DateTime? SelectedTime
    {
        get => (DateTime?)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public event EventHandler<FunctionEventArgs<DateTime?>>? SelectedTimeChanged;

    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (TimePicker)d;
        picker.UpdateText();
        picker.SelectedTimeChanged?.Invoke(picker, new FunctionEventArgs<DateTime?>((DateTime?)e.NewValue));
    }

    private void CommitText()
    {
        // Digits of any script (Persian keyboards type ۰-۹) are read as 0-9.
        var text = new string(_textBox.Text.Trim()
            .Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c).ToArray());
        if (text.Length == 0)
        {
            SetCurrentValue(SelectedTimeProperty, null);
        }
        else if (TimeSpan.TryParseExact(text, new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" },
                     CultureInfo.InvariantCulture, out var time) && time < TimeSpan.FromDays(1))
        {
            SetCurrentValue(SelectedTimeProperty, (SelectedTime?.Date ?? DateTime.Today).Add(time));
        }
        UpdateText();
    }

    private void UpdateText()
    {
        var text = SelectedTime?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
        if (_textBox.Text != text) _textBox.Text = text;
    }
}
