/*
 * Collects a feedback message with a category, an optional phone number and the page it came from,
 * and submits it through IFeedbackService. Category chips are built from FeedbackCategories.All
 * and restyled together on each click, and _selected holds the current choice. A minimum of three
 * trimmed characters controls SubmitButton both on every text change and again at submit time.
 * Submit_Click awaits the service and turns any exception into a rejected result. It stores the
 * outcome in Result, and DialogResult is true only when that result is accepted. A toggled details
 * panel shows the page, route, category and extra diagnostics that travel with the submission.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Shared;

public partial class FeedbackDialog : Window
{
    private readonly IFeedbackService _feedbackService;
    private readonly string _locationKey;
    private readonly string _locationLabel;
    private readonly string _route;
    /// <summary>
    /// Replaced with an empty dictionary when null, so the details panel and the service call never
    /// receive null.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _extraDiagnostics;

    /// <summary>
    /// Bug is selected before any chip is clicked, and the first ApplyChipStyles call highlights
    /// it.
    /// </summary>
    private FeedbackCategory _selected = FeedbackCategory.Bug;
    private readonly Dictionary<FeedbackCategory, Border> _chips = new();
    /// <summary>
    /// Shown as the upper bound in the character counter text.
    /// </summary>
    private const int MaxLength = 4000;
    /// <summary>
    /// Set while SubmitAsync is pending. It blocks a second submit, and it keeps UpdateCharCount
    /// from re-enabling the button mid-send.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// Set by the Closed handler. Submit_Click checks it so it does not set DialogResult on a
    /// window that closed while the await was pending.
    /// </summary>
    private bool _closed;

    public FeedbackSubmitResult Result { get; private set; }

    public FeedbackDialog(
        IFeedbackService feedbackService,
        string locationKey,
        string locationLabel,
        string route,
        IReadOnlyDictionary<string, string> extraDiagnostics = null)
    {
        InitializeComponent();
        _feedbackService = feedbackService ?? throw new ArgumentNullException(nameof(feedbackService));
        _locationKey = locationKey;
        _locationLabel = locationLabel;
        _route = route;
        _extraDiagnostics = extraDiagnostics ?? new Dictionary<string, string>();

        ContextLine.Text = string.IsNullOrWhiteSpace(locationLabel)
            ? "درباره نرم افزار lanneza"
            : "درباره صفحه " + locationLabel;

        BuildCategoryChips();
        UpdateCharCount();
        // Focus is given after Loaded, once the text box is part of a loaded visual tree.
        Loaded += (_, _) => MessageBox.Focus();
        Closed += (_, _) => _closed = true;
    }

    private void BuildCategoryChips()
    {
        foreach (var category in FeedbackCategories.All)
        {
            var chipText = new TextBlock
            {
                Text = FeedbackCategories.Label(category),
                FontFamily = Font("PrimaryFont"),
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var chip = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = chipText,
                Tag = category
            };
            chip.MouseLeftButtonUp += Chip_Click;
            // Maps each category to its chip so ApplyChipStyles can restyle every chip at once.
            _chips[category] = chip;
            CategoryHost.Items.Add(chip);
        }

        ApplyChipStyles();
    }

    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        // Only a Border whose Tag is a FeedbackCategory changes the selection. Any other sender is
        // ignored.
        if (sender is Border { Tag: FeedbackCategory category })
        {
            _selected = category;
            ApplyChipStyles();
        }
    }

    private void ApplyChipStyles()
    {
        // Restyles every chip rather than only the old and new ones. The selected chip gets the
        // primary background, border and on-primary text in SemiBold, and the others get surface
        // colours.
        foreach (var (category, chip) in _chips)
        {
            var selected = category == _selected;
            chip.Background = selected ? Brush("PrimaryBrush") : Brush("SurfaceBrush");
            chip.BorderBrush = selected ? Brush("PrimaryBrush") : Brush("BorderBrush");
            if (chip.Child is TextBlock text)
            {
                text.Foreground = selected ? Brush("TextOnPrimaryBrush") : Brush("TextPrimaryBrush");
                text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }

    private void MessageBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCharCount();

    private void UpdateCharCount()
    {
        // Counts trimmed length. For example, "  ab  " counts as 2, so the submit button stays
        // disabled.
        var length = MessageBox.Text?.Trim().Length ?? 0;
        // For example, a length of 12 produces "12 از 4000" with each digit then converted, giving
        // "۱۲ از ۴۰۰۰".
        CharCount.Text = ToPersianDigits($"{length} از {MaxLength}");
        SubmitButton.IsEnabled = !_submitting && length >= 3;
    }

    private void DetailsToggle_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle. When the panel is shown, its rows are rebuilt, so the category row
        // reflects the selection at that moment.
        if (DetailsPanel.Visibility == Visibility.Visible)
        {
            DetailsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        DetailsHost.Children.Clear();
        AddDetail("صفحه", _locationLabel ?? "نامشخص");
        if (!string.IsNullOrWhiteSpace(_route))
        {
            AddDetail("نام صفحه در برنامه", _route);
        }
        AddDetail("نوع بازخورد", FeedbackCategories.Label(_selected));
        foreach (var entry in _extraDiagnostics)
        {
            AddDetail(entry.Key, entry.Value);
        }
        DetailsHost.Children.Add(new TextBlock
        {
            Text = "اطلاعات فنی برنامه (نسخه، سیستم عامل، وضعیت همگام سازی) هم همراه بازخورد فرستاده می شود. هیچ نام، شماره یا پرونده ای از مراجعین شما در این داده نیست.",
            FontFamily = Font("PrimaryFont"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Brush("TextSecondaryBrush")
        });
        DetailsPanel.Visibility = Visibility.Visible;
    }

    private void AddDetail(string key, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The key column is a fixed 150 pixels, and the value takes the remaining width and wraps.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock
        {
            Text = key,
            FontFamily = Font("PrimaryFont"),
            FontSize = 12,
            Foreground = Brush("TextSecondaryBrush")
        };
        Grid.SetColumn(labelText, 0);
        row.Children.Add(labelText);

        var valueText = new TextBlock
        {
            Text = value,
            FontFamily = Font("PrimaryFont"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("TextPrimaryBrush")
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);

        DetailsHost.Children.Add(row);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_submitting)
        {
            return;
        }

        var message = MessageBox.Text?.Trim() ?? string.Empty;
        // Re-checks the same three-character rule, because Enter or a direct invocation could
        // reach this handler while the rule is not met.
        if (message.Length < 3)
        {
            UpdateCharCount();
            return;
        }

        _submitting = true;
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "در حال ارسال...";
        FeedbackSubmitResult submitted;
        try
        {
            // The phone text is passed untrimmed, and it may be empty.
            submitted = await _feedbackService.SubmitAsync(
                _selected,
                message,
                _locationKey,
                _locationLabel,
                _route,
                PhoneBox.Text,
                _extraDiagnostics);
        }
        catch (Exception ex)
        {
            // Exceptions become a rejected result carrying the exception message, so a failure
            // closes the dialog with DialogResult false instead of propagating.
            submitted = FeedbackSubmitResult.Rejected("ثبت بازخورد ممکن نشد: " + ex.Message);
        }
        finally
        {
            // Resets in finally so the flag clears whether the call succeeded or threw.
            _submitting = false;
        }

        // If the window was closed during the await, Result and DialogResult are left untouched.
        if (_closed)
        {
            return;
        }

        Result = submitted;
        // A null result counts as not accepted.
        DialogResult = Result?.Accepted == true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Looks up a theme brush by key through ThemeBrush.Get, passing a fallback colour per key. An
    /// unknown key gets the same fallback as TextSecondaryBrush.
    /// </summary>
    private static Brush Brush(string key) => key switch
    {
        "TextPrimaryBrush" => ThemeBrush.Get(key, 0x0A0A0Au),
        "TextSecondaryBrush" => ThemeBrush.Get(key, 0x6C6C6Cu),
        "TextOnPrimaryBrush" => ThemeBrush.Get(key, 0xFFFFFFu),
        "SurfaceBrush" => ThemeBrush.Get(key, 0xFFFFFFu),
        "BorderBrush" => ThemeBrush.Get(key, 0xE2E8F0u),
        "PrimaryBrush" => ThemeBrush.Get(key, 0x0F766Eu),
        _ => ThemeBrush.Get(key, 0x6C6C6Cu)
    };

    /// <summary>
    /// Any exception from the resource lookup is swallowed. A missing or non-FontFamily resource
    /// falls back to Segoe UI.
    /// </summary>
    private FontFamily Font(string key = "PrimaryFont")
    {
        try
        {
            if (TryFindResource(key) is FontFamily font)
            {
                return font;
            }
        }
        catch
        {
        }

        return new FontFamily("Segoe UI");
    }

    /// <summary>
    /// Shifts each ASCII digit by the distance from '0' to '۰', mapping 0–9 onto the Extended
    /// Arabic-Indic digits U+06F0–U+06F9. All other characters are unchanged.
    /// </summary>
    private static string ToPersianDigits(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
            {
                chars[i] = (char)(chars[i] - '0' + '۰');
            }
        }

        return new string(chars);
    }
}
