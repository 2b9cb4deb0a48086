/*
 * Marks a TextBox as invalid by swapping its border for a thicker error-coloured one and inserting
 * a TextBlock with ErrorMessage right after it in its parent Panel. Any change to IsValid or
 * ErrorMessage runs UpdateErrorDisplay. It shows the indicator only when IsValid is false and the
 * message is non-empty, and otherwise removes it. RemoveErrorIndicator restores the border
 * captured in OnAttached. _errorText tracks the one inserted TextBlock, so repeated errors reuse
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace ClinicManager.App.Behaviors;

/// <summary>
/// Behavior to display validation errors for text boxes
/// </summary>
public class ValidationBehavior : Behavior<TextBox>
{
    public static readonly DependencyProperty ErrorMessageProperty =
        DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(ValidationBehavior),
            new PropertyMetadata(null, OnErrorMessageChanged));

    public static readonly DependencyProperty IsValidProperty =
        DependencyProperty.Register(nameof(IsValid), typeof(bool), typeof(ValidationBehavior),
            new PropertyMetadata(true, OnIsValidChanged));

    public static readonly DependencyProperty ValidateOnLostFocusProperty =
        DependencyProperty.Register(nameof(ValidateOnLostFocus), typeof(bool), typeof(ValidationBehavior),
            new PropertyMetadata(true));

    /// <summary>
    /// The inserted error TextBlock; null while no message is shown, or when the box's parent is
    /// not a Panel.
    /// </summary>
    private TextBlock? _errorText;
    private Brush? _originalBorderBrush;
    private Thickness _originalBorderThickness;

    public string? ErrorMessage
    {
        get => (string?)GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    public bool IsValid
    {
        get => (bool)GetValue(IsValidProperty);
        set => SetValue(IsValidProperty, value);
    }

    public bool ValidateOnLostFocus
    {
        get => (bool)GetValue(ValidateOnLostFocusProperty);
        set => SetValue(ValidateOnLostFocusProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        // Captured once here; a border set on the box after attachment is overwritten by these
        // values when the error clears.
        _originalBorderBrush = AssociatedObject.BorderBrush;
        _originalBorderThickness = AssociatedObject.BorderThickness;

        // Read only at attach time, so changing ValidateOnLostFocus later does not add or remove
        // the handler.
        if (ValidateOnLostFocus)
        {
            AssociatedObject.LostFocus += OnLostFocus;
        }
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        AssociatedObject.LostFocus -= OnLostFocus;
        // Detaching clears any shown error, so the box is left with its original border.
        RemoveErrorIndicator();
    }

    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
    }

    private static void OnErrorMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ValidationBehavior behavior)
        {
            behavior.UpdateErrorDisplay();
        }
    }

    private static void OnIsValidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ValidationBehavior behavior)
        {
            behavior.UpdateErrorDisplay();
        }
    }

    private void UpdateErrorDisplay()
    {
        if (IsValid || string.IsNullOrEmpty(ErrorMessage))
        {
            RemoveErrorIndicator();
        }
        else
        {
            ShowErrorIndicator();
        }
    }

    private void ShowErrorIndicator()
    {
        // Property callbacks can fire before the behavior is attached; then nothing is drawn, and
        // OnAttached does not replay that state.
        if (AssociatedObject == null) return;

        // Set error border
        AssociatedObject.BorderBrush = Application.Current.TryFindResource("ErrorBrush") as Brush ?? Brushes.Red;
        AssociatedObject.BorderThickness = new Thickness(2);

        // Create error text if not exists
        if (_errorText == null)
        {
            // A parent that is not a Panel gets only the border change; no message text is shown.
            var parent = AssociatedObject.Parent as Panel;
            if (parent != null)
            {
                _errorText = new TextBlock
                {
                    Text = ErrorMessage,
                    Foreground = Application.Current.TryFindResource("ErrorBrush") as Brush ?? Brushes.Red,
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                var index = parent.Children.IndexOf(AssociatedObject);
                // The message goes directly after the box in panel order; when the box is the last
                // child or is not found, the message is appended instead.
                if (index >= 0 && index < parent.Children.Count - 1)
                {
                    parent.Children.Insert(index + 1, _errorText);
                }
                else
                {
                    parent.Children.Add(_errorText);
                }
            }
        }
        else
        {
            _errorText.Text = ErrorMessage;
        }
    }

    private void RemoveErrorIndicator()
    {
        if (AssociatedObject == null) return;

        // Restore original border
        AssociatedObject.BorderBrush = _originalBorderBrush;
        AssociatedObject.BorderThickness = _originalBorderThickness;

        // Remove error text
        if (_errorText != null)
        {
            var parent = AssociatedObject.Parent as Panel;
            if (parent != null)
            {
                parent.Children.Remove(_errorText);
                _errorText = null;
            }
        }
    }
}
