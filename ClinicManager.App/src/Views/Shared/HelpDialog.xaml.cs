/*
 * Shows an in-app help article in its own window, with the article chosen by page key and user
 * role. The constructor stores the role and calls ShowPage. ShowPage fetches the article from
 * HelpContent, fills the title, hint and intro, and rebuilds the block area by turning each
 * HelpBlock into a WPF element through Render and its per-kind builders. The finance FAQ button
 * calls ShowPage again with FinanceFaq, so ShownPage and the button's visibility are recomputed on
 * each switch. Brushes, fonts and icon glyphs are looked up by resource key, with fallbacks. The
 * feedback button leaves FeedbackRequested set for the caller to read after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Help;
using ClinicManager.Core.Models;
using HcCard = HandyControl.Controls.Card;
using WpfBrush = System.Windows.Media.Brush;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// صفحهٔ راهنمای درون‌برنامه‌ای در پنجرهٔ خودش؛
/// متن راهنما بر اساس صفحه و نقش کاربر انتخاب می‌شود.
/// </summary>
public partial class HelpDialog : Window
{
    /// <summary>
    /// Pages on which OffersFinanceFaq can show the finance FAQ button. It is public and static, so
    /// the check can be made without creating a dialog.
    /// </summary>
    public static readonly IReadOnlySet<HelpPageKey> FinancePages = new HashSet<HelpPageKey>
    {
        HelpPageKey.Packages,
        HelpPageKey.Debtors,
        HelpPageKey.Financial
    };

    /// <summary>
    /// Role passed to HelpContent.For, UserRoleLabels.Display and the finance access check on every
    /// page switch. It does not change for the lifetime of the dialog.
    /// </summary>
    private readonly string _role;

    /// <summary>وقتی کاربر دکمهٔ ارسال بازخورد را بزند بالا می‌رود.</summary>
    public bool FeedbackRequested { get; private set; }

    /// <summary>کلیدی که واقعاً نمایش داده شده؛ تضمین می‌کند ثبت تحلیل با آن صفحه یکی باشد.</summary>
    public HelpPageKey ShownPage { get; private set; }

    public HelpDialog(HelpPageKey page, string role)
    {
        // InitializeComponent has to run first because ShowPage writes to named XAML elements such
        // as ArticleTitle and BlocksHost. _role must be set before ShowPage reads it.
        InitializeComponent();
        _role = role;
        ShowPage(page);
    }

    /// <summary>پرسش‌های مالی فقط برای کسی که حق دسترسی به ماژول مالی دارد و در صفحهٔ همان ماژول آورده می‌شود.</summary>
    public static bool OffersFinanceFaq(HelpPageKey page, string role)
        => FinancePages.Contains(page)
           && (string.IsNullOrWhiteSpace(role) || RoleAccess.CanAccessFinancialSection(role));

    /// <summary>محتوای راهنمای صفحهٔ داده‌شده را نمایش می‌دهد.</summary>
    private void ShowPage(HelpPageKey page)
    {
        // Set first so ShownPage follows every page switch, including the jump to FinanceFaq
        // from the finance button.
        ShownPage = page;
        // HelpContent picks the article for this page and role. Its Title, Intro and Blocks drive
        // the rest of the method.
        var article = HelpContent.For(page, _role);

        ArticleTitle.Text = article.Title;
        // The finance FAQ page shows a fixed hint, while every other page names the role through
        // UserRoleLabels.Display.
        RoleHint.Text = page == HelpPageKey.FinanceFaq
            ? "جواب کوتاه، بعد مثال با عدد"
            : "راهنمای این صفحه برای " + UserRoleLabels.Display(_role);
        IntroText.Text = article.Intro;
        // Clearing first means a page switch replaces the previous page's blocks instead of
        // appending to them.
        BlocksHost.Children.Clear();

        foreach (var block in article.Blocks)
        {
            var element = Render(block);
            // Render returns null for a block kind it does not handle, and such blocks are skipped
            // without adding an empty element.
            if (element is not null) BlocksHost.Children.Add(element);
        }

        // Evaluated per page, so the button collapses once FinanceFaq is shown, because
        // FinanceFaq is not in FinancePages.
        FinanceFaqButton.Visibility = OffersFinanceFaq(page, _role) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reuses ShowPage, so the title, blocks, ShownPage and button visibility all update together.
    /// </summary>
    private void FinanceFaq_Click(object sender, RoutedEventArgs e)
        => ShowPage(HelpPageKey.FinanceFaq);

    /// <summary>
    /// Tip and Warning share one Callout layout and differ only in label, brush keys and icon key.
    /// </summary>
    private UIElement? Render(HelpBlock block) => block.Kind switch
    {
        HelpBlockKind.Paragraph => Paragraph(block.Text),
        HelpBlockKind.Steps => Steps(block.Items),
        HelpBlockKind.Feature => FeatureCard(block.Icon, block.Title, block.Text),
        HelpBlockKind.Tip => Callout(block.Text, "نکته", "SuccessLightBrush", "SuccessTextBrush", "IconInfo"),
        HelpBlockKind.Warning => Callout(block.Text, "مراقب باشید", "WarningLightBrush", "WarningTextBrush", "IconWarning"),
        HelpBlockKind.Faq => Faq(block.Title, block.Text, block.Example),
        HelpBlockKind.Heading => Heading(block.Text),
        _ => null
    };

    private TextBlock Paragraph(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 14,
        LineHeight = 26,
        Margin = new Thickness(0, 0, 0, 14),
        FontFamily = Font(),
        Foreground = Brush("TextPrimaryBrush")
    };

    /// <summary>
    /// Builds a numbered list in which each item is a two-column grid row: a round badge with its
    /// number in Persian digits, and the wrapped text beside it. A null list yields an empty panel
    /// that still keeps its bottom margin. For three items the badges read ۱, ۲ and ۳.
    /// </summary>
    private UIElement Steps(IReadOnlyList<string>? items)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        if (items is null) return panel;

        int number = 1;
        foreach (var text in items)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The auto column sizes to the 26-pixel badge, and the star column takes the remaining
            // width so long step text wraps.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = Brush("PrimaryExtraLightBrush"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = ToPersianDigits(number.ToString()),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    FontFamily = Font("NumbersFont"),
                    Foreground = Brush("PrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(badge, 0);
            row.Children.Add(badge);

            var label = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 26,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = Font(),
                Foreground = Brush("TextPrimaryBrush")
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            panel.Children.Add(row);
            number++;
        }

        return panel;
    }

    /// <summary>
    /// Card with an icon bubble on one side and a title over a description on the other. The icon
    /// string is drawn as text in the IconFontFamily font, so its value is shown as a character of
    /// that font.
    /// </summary>
    private UIElement FeatureCard(string? icon, string? title, string? text)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconBubble = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(12),
            Background = Brush("PrimaryExtraLightBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = icon,
                FontFamily = Font("IconFontFamily"),
                FontSize = 17,
                Foreground = Brush("PrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetColumn(iconBubble, 0);
        grid.Children.Add(iconBubble);

        var content = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Font(),
            Foreground = Brush("TextPrimaryBrush")
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 13,
            LineHeight = 24,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FontFamily = Font(),
            Foreground = Brush("TextSecondaryBrush")
        });
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        // The outer border supplies the card surface, outline, rounded corners and spacing below
        // the card.
        return new Border
        {
            Background = Brush("SurfaceBrush"),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            Child = grid
        };
    }

    /// <summary>
    /// Shared layout for Tip and Warning: a glyph looked up by icon key, a bold label and the body
    /// text, on the background brush named by backgroundKey. The glyph and label use textKey's
    /// brush, while the body stays in TextPrimaryBrush.
    /// </summary>
    private UIElement Callout(string? text, string label, string backgroundKey, string textKey, string iconKey)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // If the icon resource is missing, IconGlyph returns an empty string and the callout shows
        // no glyph, but the label and text still appear.
        var glyph = new TextBlock
        {
            Text = IconGlyph(iconKey),
            FontFamily = Font("IconFontFamily"),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Brush(textKey)
        };
        Grid.SetColumn(glyph, 0);
        grid.Children.Add(glyph);

        var content = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            FontFamily = Font(),
            Foreground = Brush(textKey)
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 13,
            LineHeight = 24,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            FontFamily = Font(),
            Foreground = Brush("TextPrimaryBrush")
        });
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        return new Border
        {
            Background = Brush(backgroundKey),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = grid
        };
    }

    /// <summary>
    /// Section heading in the primary brush. Its top margin separates it from the block before.
    /// </summary>
    private TextBlock Heading(string? text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 10, 0, 10),
        FontFamily = Font(),
        Foreground = Brush("PrimaryBrush")
    };

    /// <summary>
    /// Shows the question in semibold, the answer in secondary text and an optional example box.
    /// When example is null, empty or whitespace, only the question and answer appear.
    /// </summary>
    private UIElement Faq(string? question, string? answer, string? example = "")
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = question,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Font(),
            Foreground = Brush("TextPrimaryBrush")
        });
        content.Children.Add(new TextBlock
        {
            Text = answer,
            FontSize = 13,
            LineHeight = 24,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0),
            FontFamily = Font(),
            Foreground = Brush("TextSecondaryBrush")
        });

        if (!string.IsNullOrWhiteSpace(example))
        {
            var exampleText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 23,
                FontFamily = Font(),
                Foreground = Brush("TextPrimaryBrush")
            };
            // The example is split into two runs so only the prefix label is bold and coloured.
            exampleText.Inlines.Add(new Run("مثال: ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = Brush("PrimaryBrush")
            });
            exampleText.Inlines.Add(new Run(example));

            content.Children.Add(new Border
            {
                Background = Brush("SurfaceBrush"),
                BorderBrush = Brush("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Child = exampleText
            });
        }

        // نوار روشن سمت راست، معادل فاصلهٔ چپ در چیدمان راست‌به‌چپ
        var row = new Border
        {
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 3, 0),
            Padding = new Thickness(0, 0, 14, 0),
            Margin = new Thickness(0, 0, 0, 14),
            Child = content
        };

        return row;
    }

    /// <summary>
    /// Calls ThemeBrush.Get with each known key paired with its own colour value. Any other key
    /// gets the same value as TextSecondaryBrush. The method is static because its result depends
    /// only on the key.
    /// </summary>
    private static WpfBrush Brush(string key) => key switch
    {
        "TextPrimaryBrush" => ThemeBrush.Get(key, 0x0A0A0A),
        "TextSecondaryBrush" => ThemeBrush.Get(key, 0x6C6C6C),
        "SurfaceBrush" => ThemeBrush.Get(key, 0xFFFFFF),
        "BorderBrush" => ThemeBrush.Get(key, 0xE2E8F0),
        "PrimaryBrush" => ThemeBrush.Get(key, 0x0F766E),
        "PrimaryExtraLightBrush" => ThemeBrush.Get(key, 0xE6F4F1),
        "SuccessLightBrush" => ThemeBrush.Get(key, 0xE8F5E9),
        "SuccessTextBrush" => ThemeBrush.Get(key, 0x2E7D32),
        "WarningLightBrush" => ThemeBrush.Get(key, 0xFFF8E1),
        "WarningTextBrush" => ThemeBrush.Get(key, 0xB45309),
        _ => ThemeBrush.Get(key, 0x6C6C6C),
    };

    /// <summary>
    /// Looks the font up through this window's resource lookup. If the resource is absent, is not a
    /// FontFamily, or the lookup throws, Segoe UI is used instead, so a missing font resource does
    /// not stop the page from rendering.
    /// </summary>
    private WpfFontFamily Font(string key = "PrimaryFont")
    {
        try
        {
            if (TryFindResource(key) is WpfFontFamily family) return family;
        }
        catch
        {
        }
        return new WpfFontFamily("Segoe UI");
    }

    /// <summary>
    /// Same lookup pattern as Font, but for a string resource. Returns an empty string when the
    /// resource is absent or of another type.
    /// </summary>
    private string IconGlyph(string key)
    {
        try
        {
            if (TryFindResource(key) is string glyph) return glyph;
        }
        catch
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// Replaces each ASCII digit with the Extended Arabic-Indic digit at the same offset from
    /// U+06F0 and leaves other characters as they are. For "12", '1' becomes U+06F1 and '2' becomes
    /// U+06F2.
    /// </summary>
    private static string ToPersianDigits(string value)
    {
        var chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = (char)(chars[i] - '0' + '\u06F0');
        return new string(chars);
    }

    /// <summary>
    /// The flag is set before closing so the caller can check FeedbackRequested once the dialog has
    /// closed.
    /// </summary>
    private void SendFeedback_Click(object sender, RoutedEventArgs e)
    {
        FeedbackRequested = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
