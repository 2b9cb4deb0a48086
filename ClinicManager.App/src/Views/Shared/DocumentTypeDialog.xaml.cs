/*
 * Builds a modal WPF window in code that asks for a document type, chosen from a list of label/tag
 * pairs, and an optional description. The constructor lays out a five-row grid: a label, the type
 * combo box, a second label, the description box and a button row. It also wires Save and Cancel.
 * Save copies the chosen item's tag into SelectedType and the description into Description, then
 * sets DialogResult to true, so callers read those two properties after ShowDialog returns true.
 * Colours are dynamic resource references, so theme brushes that change while the window is open
 * are picked up.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Shared;

public class DocumentTypeDialog : Window
{
    /// <summary>
    /// The list used when the constructor receives null. Its tags are lower-case, which matches the
    /// constructor's default tag "other".
    /// </summary>
    public static readonly (string Label, string Tag)[] TherapistDocumentTypes =
    {
        ("پروانه نظام", "license"), ("گواهی\u200Cنامه", "certificate"), ("کارت ملی", "id_card"), ("مدرک تحصیلی", "degree"), ("قرارداد", "contract"), ("سایر", "other")
    };

    /// <summary>
    /// The tags here are PascalCase. A caller passing this list should also pass a matching
    /// defaultTag such as "Other". With the default "other", the case-sensitive comparison matches
    /// nothing and the first entry is preselected instead.
    /// </summary>
    public static readonly (string Label, string Tag)[] StaffDocumentTypes =
    {
        ("قرارداد", "Contract"), ("کارت ملی", "NationalId"), ("بیمه", "Insurance"), ("گواهی\u200Cنامه", "Certificate"), ("سایر", "Other")
    };

    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes.
    /// </summary>
    public const long MaxDocumentSizeBytes = 20 * 1024 * 1024;

    private readonly ComboBox _typeComboBox;
    private readonly TextBox _descriptionTextBox;

    /// <summary>
    /// Starts as defaultTag, so it still holds a value after Cancel or when the selected item has
    /// no tag.
    /// </summary>
    public string SelectedType { get; private set; }
    /// <summary>
    /// Null when the user typed nothing but whitespace. Otherwise it is the text exactly as typed,
    /// without trimming.
    /// </summary>
    public string Description { get; private set; }

    public DocumentTypeDialog((string Label, string Tag)[] types = null, string defaultTag = "other")
    {
        // A null list falls back to the therapist document types.
        types ??= TherapistDocumentTypes;
        SelectedType = defaultTag;
        Title = "نوع مدرک";
        Width = 420;
        Height = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        ResizeMode = ResizeMode.NoResize;
        // A resource reference is resolved dynamically. If the key is not found, the property
        // keeps its default value.
        SetResourceReference(BackgroundProperty, "CardBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");

        var mainBorder = new Border { Padding = new Thickness(24) };
        mainBorder.SetResourceReference(Border.BackgroundProperty, "CardBrush");

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var typeLabel = new TextBlock { Text = "نوع مدرک:", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 6) };
        typeLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Grid.SetRow(typeLabel, 0);
        grid.Children.Add(typeLabel);

        _typeComboBox = new ComboBox { Margin = new Thickness(0, 0, 0, 14), FontSize = 14, Padding = new Thickness(10), Height = 44, VerticalContentAlignment = VerticalAlignment.Center };
        // An item is preselected only when its tag equals defaultTag by ordinal, case-sensitive
        // string comparison.
        foreach (var (label, tag) in types)
        {
            _typeComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = tag, IsSelected = tag == defaultTag });
        }
        // Falls back to the first item when no tag matched. With an empty list nothing is
        // selected, and SelectedType stays defaultTag after Save.
        if (_typeComboBox.SelectedItem == null && _typeComboBox.Items.Count > 0)
        {
            _typeComboBox.SelectedIndex = 0;
        }
        Grid.SetRow(_typeComboBox, 1);
        grid.Children.Add(_typeComboBox);

        var descLabel = new TextBlock { Text = "توضیحات (اختیاری):", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 6) };
        descLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Grid.SetRow(descLabel, 2);
        grid.Children.Add(descLabel);

        _descriptionTextBox = new TextBox { Margin = new Thickness(0, 0, 0, 20), FontSize = 14, Padding = new Thickness(10), Height = 44, VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1) };
        _descriptionTextBox.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        Grid.SetRow(_descriptionTextBox, 3);
        grid.Children.Add(_descriptionTextBox);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };

        var saveButton = CreateStyledButton("✓  ذخیره مدرک", "PrimaryBrush", "TextOnPrimaryBrush", isAccent: true);
        saveButton.Margin = new Thickness(0, 0, 10, 0);
        saveButton.Click += (_, _) =>
        {
            // The tag is read only at Save time, so changing the combo box before Save has no
            // effect on SelectedType until then.
            if (_typeComboBox.SelectedItem is ComboBoxItem selected && selected.Tag != null)
            {
                SelectedType = selected.Tag.ToString() ?? defaultTag;
            }
            // Whitespace-only text becomes null. Any other text is kept untrimmed.
            Description = string.IsNullOrWhiteSpace(_descriptionTextBox.Text) ? null : _descriptionTextBox.Text;
            // DialogResult can be set only on a window opened with ShowDialog. Otherwise WPF
            // throws InvalidOperationException.
            DialogResult = true;
            Close();
        };
        buttonPanel.Children.Add(saveButton);

        var cancelButton = CreateStyledButton("انصراف", "Surface2Brush", "TextPrimaryBrush", isAccent: false);
        cancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        buttonPanel.Children.Add(cancelButton);

        Grid.SetRow(buttonPanel, 4);
        grid.Children.Add(buttonPanel);

        mainBorder.Child = grid;
        Content = mainBorder;
    }

    /// <summary>
    /// Replaces the default button template with a Border that has rounded corners, padding and a
    /// themed background, and a centred ContentPresenter. The template defines no triggers, so the
    /// button shows no built-in hover or pressed visuals. The caption is a TextBlock whose
    /// foreground is its own resource reference. isAccent only switches both the button and the
    /// caption to SemiBold weight.
    /// </summary>
    private static Button CreateStyledButton(string text, string backgroundKey, string foregroundKey, bool isAccent)
    {
        var button = new Button { MinWidth = 110, MinHeight = 44, Cursor = System.Windows.Input.Cursors.Hand, FontSize = 14, FontWeight = isAccent ? FontWeights.SemiBold : FontWeights.Normal };
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(20, 12, 20, 12));
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        borderFactory.AppendChild(contentPresenter);
        template.VisualTree = borderFactory;
        button.Template = template;
        var buttonText = new TextBlock { Text = text, FontSize = 14, FontWeight = isAccent ? FontWeights.SemiBold : FontWeights.Normal };
        buttonText.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        button.Content = buttonText;
        return button;
    }
}
