/*
 * A drop-down chooses who bears a discount, and a caption shows the largest discount allowed,
 * computed from Gross and the therapist Percent. Setting Gross, Percent or AllowTherapist
 * recomputes the caption, and a selection change also raises Changed. Error checks an entered
 * amount against that same maximum.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Helpers;

namespace ClinicManager.App.Controls;

public sealed class DiscountBearerPicker : StackPanel
{
    private readonly ComboBox _choice = new() { MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _cap = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 8), FontSize = 12 };
    private decimal _gross;
    private decimal? _percent;
    private bool _allowTherapist = true;

    public event System.EventHandler? Changed;

    public string Value
    {
        // Falls back to "both" when nothing is selected.
        get => _choice.SelectedValue as string ?? "both";
        set => _choice.SelectedValue = value;
    }

    /// <summary>
    /// A negative gross is clamped to 0.
    /// </summary>
    public decimal Gross { get => _gross; set { _gross = System.Math.Max(0, value); Refresh(); } }
    public decimal? Percent { get => _percent; set { _percent = value; Refresh(); } }
    public bool AllowTherapist
    {
        get => _allowTherapist;
        set
        {
            _allowTherapist = value;
            var current = Value;
            // When the therapist is not allowed, the "therapist" choice is filtered out; the
            // previous selection is restored, and "therapist" falls back to "both".
            _choice.ItemsSource = DiscountIncidence.Choices.Where(x => value || x.Value != "therapist")
                .Select(x => new { Code = x.Value, x.Label }).ToArray();
            _choice.SelectedValue = !value && current == "therapist" ? "both" : current;
            Refresh();
        }
    }

    /// <summary>
    /// "both" allows the full gross. For other choices the limit comes from DiscountIncidence.Cap
    /// and is null while Percent is unset, for example before the therapist share has been synced.
    /// </summary>
    public decimal? Maximum => Value == "both" ? Gross
        : Percent is decimal pct ? DiscountIncidence.Cap(Gross, pct, Value) : (decimal?)null;

    public DiscountBearerPicker()
    {
        FlowDirection = FlowDirection.RightToLeft;
        Children.Add(new TextBlock { Text = "تخفیف از سهم", Margin = new Thickness(0, 5, 0, 5) });
        _choice.ItemsSource = DiscountIncidence.Choices.Select(x => new { Code = x.Value, x.Label }).ToArray();
        _choice.DisplayMemberPath = "Label"; _choice.SelectedValuePath = "Code"; _choice.SelectedIndex = 0;
        _choice.SelectionChanged += (_, _) => { Refresh(); Changed?.Invoke(this, System.EventArgs.Empty); };
        _cap.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Children.Add(_choice); Children.Add(_cap);
        Refresh();
    }

    private void Refresh()
    {
        if (_choice == null) return;
        _cap.Text = Maximum is decimal max
            ? $"حداکثر تخفیف: {PersianCalendarHelper.ToPersianDigits(max.ToString("N0"))} تومان"
            : "برای نمایش سقف، ابتدا سهم درمانگر را همگام‌سازی کنید.";
    }

    /// <summary>
    /// Returns the caption text as the message and null when valid; for example, with Value "both",
    /// Gross 500,000 and a discount of 600,000, it returns the cap caption.
    /// </summary>
    public string? Error(decimal discount) =>
        Maximum is decimal max && discount > max || Value != "both" && Percent is null
            ? _cap.Text : null;
}
