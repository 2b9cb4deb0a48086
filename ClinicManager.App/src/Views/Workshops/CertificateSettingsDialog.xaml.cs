/*
 * A modal WPF dialog that edits a workshop's certificate settings: visual style, body text
 * template, signature and stamp seats, language, license number and English title. The constructor
 * fills the controls from the passed Workshop, which is only read. Style thumbnails are then
 * rendered one at a time after Loaded. The _settingTemplateFromPreset flag keeps the preset combo
 * and the template text box from overwriting each other when code changes either one. On Save the
 * results are copied into the public properties and DialogResult is set to true, and the caller
 * reads them from there. Preview builds a temporary Workshop from the form, renders it to a PNG in
 * the temp folder and opens that file with the shell.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Models;
using HcMessageBox = HandyControl.Controls.MessageBox;
using HcMessageBoxButton = HandyControl.Controls.MessageBoxButton;
using HcMessageBoxImage = HandyControl.Controls.MessageBoxImage;
using HcMessageBoxResult = HandyControl.Controls.MessageBoxResult;

namespace ClinicManager.App.Views.Workshops;

public partial class CertificateSettingsDialog : Window
{
    /// <summary>
    /// Supplies the initial form values, and the title and session fallbacks used by the preview.
    /// </summary>
    private readonly Workshop _workshop;
    private readonly string _clinicName;
    private readonly string _facilitatorName;
    private readonly byte[]? _logo;
    /// <summary>
    /// Bound to SignatoriesList. Image picking and clearing change these entries in place, and the
    /// collection is serialized to JSON for both preview and save.
    /// </summary>
    private readonly ObservableCollection<CertificateSignatory> _signatories = new();
    /// <summary>
    /// One card per CertificateVisualStyles.All entry, in the same order. BuildNextThumbnail walks
    /// this list by index.
    /// </summary>
    private readonly ObservableCollection<StyleCardViewModel> _styleCards = new();

    /// <summary>
    /// Caps the saved seats taken on load and the Add button.
    /// </summary>
    private const int MaxSignatories = 4;
    /// <summary>
    /// Set to true while code itself changes the preset combo or the template text.
    /// Template_TextChanged and CmbTextPreset_SelectionChanged check it so a programmatic change
    /// doesn't trigger the other handler.
    /// </summary>
    private bool _settingTemplateFromPreset;

    /// <summary>
    /// Each pair becomes one chip. The label is shown on the chip, and the token text is what gets
    /// inserted into the template.
    /// </summary>
    private static readonly (string Token, string Label)[] TokenInfo =
    {
        ("{NAME}", "نام شرکت‌کننده"),
        ("{WORKSHOP}", "عنوان کارگاه"),
        ("{FACILITATOR}", "مدرس"),
        ("{HOURS}", "ساعت دوره"),
        ("{DATE}", "تاریخ صدور"),
        ("{CERT_NO}", "شماره گواهی"),
        ("{CLINIC}", "نام کلینیک"),
    };

    /// <summary>سبک بصری گواهی که کاربر ذخیره کرده است.</summary>
    public string SelectedVisualStyle { get; private set; } = "classic";

    /// <summary>متن قالب گواهی که کاربر وارد کرده؛ خالی یعنی پیش‌فرض.</summary>
    public string? CertificateTemplate { get; private set; }

    /// <summary>لیست جایگاه‌های امضا/مهر (JSON) که کاربر تنظیم کرده است.</summary>
    public string? CertificateSignatoriesJson { get; private set; }

    /// <summary>شماره مجوز رسمی وزارت بهداشت که کاربر وارد کرده است.</summary>
    public string? CertificateLicenseNumber { get; private set; }

    /// <summary>زبان گواهی که کاربر انتخاب کرده.</summary>
    public string CertificateLanguage { get; private set; } = "fa";

    /// <summary>عنوان انگلیسی کارگاه که کاربر وارد کرده.</summary>
    public string? TitleEn { get; private set; }

    /// <summary>
    /// Raises PropertyChanged for IsSelected and Thumbnail, so a bound card redraws when the
    /// selection moves or its thumbnail arrives later.
    /// </summary>
    private sealed class StyleCardViewModel : INotifyPropertyChanged
    {
        private bool _isSelected;
        private BitmapSource? _thumbnail;

        public StyleCardViewModel(CertificateStyleInfo info)
        {
            Id = info.Id;
            DisplayName = info.DisplayName;
            Description = info.Description;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public BitmapSource? Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public CertificateSettingsDialog(Workshop workshop, string clinicName, string facilitatorName, byte[]? logo = null)
    {
        InitializeComponent();
        _workshop = workshop;
        _clinicName = clinicName;
        _facilitatorName = facilitatorName;
        _logo = logo;

        foreach (var style in CertificateVisualStyles.All)
            _styleCards.Add(new StyleCardViewModel(style));
        StyleCards.ItemsSource = _styleCards;
        // Shows the style count in Persian digits.
        TemplatesHint.Text = $"یکی از {ToPersianDigits(CertificateVisualStyles.All.Count.ToString())} قالب حرفه‌ای را انتخاب کنید؛ تفاوت طرح‌ها در همین بندانگشتی‌ها پیداست.";

        var currentStyle = CertificateVisualStyles.Normalize(workshop.CertificateVisualStyle);
        SelectStyle(currentStyle);
        SelectedVisualStyle = currentStyle;

        // لیست متن گواهی
        CmbTextPreset.Items.Add(new ComboBoxItem
        {
            Content = "متن سفارشی (نوشته خودم)",
            Tag = (string?)null,
        });
        // Index 0 is the custom-text item, whose Tag is null, so preset i sits at combo index i +
        // 1. This offset is relied on when loading the saved template and in Language_Changed.
        foreach (var preset in CertificateTextPresets.All)
        {
            CmbTextPreset.Items.Add(new ComboBoxItem
            {
                Content = preset.DisplayName,
                Tag = preset.Id,
            });
        }

        var savedTemplate = workshop.CertificateTemplate;
        // Raised so that setting the combo and the text below doesn't make Template_TextChanged
        // reset the combo to the custom item.
        _settingTemplateFromPreset = true;
        if (string.IsNullOrWhiteSpace(savedTemplate))
        {
            // With no saved template, combo index 1 is CertificateTextPresets.All[0], and the text
            // box gets that same template.
            CmbTextPreset.SelectedIndex = 1; // متن پیش‌فرض
            TxtTemplate.Text = CertificateTextPresets.All[0].Template;
        }
        else
        {
            // Matches on trimmed text. A saved template equal to preset 2 plus a trailing newline
            // gives presetIndex 2 and combo index 3. No match gives index 0 (custom), and the
            // saved text is kept as is.
            var presetIndex = CertificateTextPresets.All
                .ToList()
                .FindIndex(pr => pr.Template.Trim() == savedTemplate.Trim());
            CmbTextPreset.SelectedIndex = presetIndex >= 0 ? presetIndex + 1 : 0;
            TxtTemplate.Text = savedTemplate;
        }
        _settingTemplateFromPreset = false;

        BuildTokenChips();

        // Saved seats win, up to MaxSignatories of them. With none parsed, default seats come from
        // Resolve, and only their caption and name are copied into new CertificateSignatory
        // objects.
        var savedSignatories = WorkshopCertificateSignatories.Parse(workshop.CertificateSignatoriesJson);
        if (savedSignatories.Count > 0)
        {
            foreach (var s in savedSignatories.Take(MaxSignatories))
                _signatories.Add(s);
        }
        else
        {
            foreach (var seat in WorkshopCertificateSignatories.Resolve(workshop, clinicName, facilitatorName))
                _signatories.Add(new CertificateSignatory { Caption = seat.Caption, Name = seat.Name });
        }
        SignatoriesList.ItemsSource = _signatories;

        SignatureGuidanceText.Text =
            "تصویر امضا و مهر باید PNG با پس‌زمینه شفاف باشد تا روی طرح گواهی تمیز بنشیند. " +
            "اگر عکس معمولی (JPG یا با پس‌زمینه سفید) بگذارید، یک مستطیل سفید روی گواهی دیده می‌شود. " +
            "مهر می‌تواند الکترونیکی یا اسکن مهر فیزیکی باشد. هر دو اختیاری‌اند.\n" +
            $"حداکثر {ToPersianDigits(MaxSignatories.ToString())} جایگاه در پایین گواهی جا می‌شود.";

        // The normalized language picks the combo item whose Tag string equals it. If no item
        // matches, the selection stays as the markup set it.
        CertificateLanguage = CertificateLanguages.Normalize(workshop.CertificateLanguage);
        foreach (var item in CmbLanguage.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag?.ToString() == CertificateLanguage)
            {
                CmbLanguage.SelectedItem = item;
                break;
            }
        }
        TxtLicenseNumber.Text = workshop.CertificateLicenseNumber ?? string.Empty;
        TxtTitleEn.Text = workshop.TitleEn ?? string.Empty;
        // Run after the language combo is set, so the English-title panel matches the loaded
        // language.
        UpdateEnglishTitleVisibility();

        // Thumbnail rendering waits until the window has loaded.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildNextThumbnail(0);
    }

    /// <summary>
    /// Renders one card per Background-priority dispatcher callback, and each callback queues the
    /// next index. Input and layout can therefore run between renders. If a render throws, that
    /// card is left without a thumbnail and the chain moves on.
    /// </summary>
    private void BuildNextThumbnail(int index)
    {
        if (index >= _styleCards.Count)
            return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            var card = _styleCards[index];
            try
            {
                card.Thumbnail = WorkshopCertificateStyles.RenderStyleThumbnail(card.Id, 282, 200);
            }
            catch
            {
                card.Thumbnail = null;
            }
            BuildNextThumbnail(index + 1);
        }));
    }

    /// <summary>
    /// Needs the "ButtonSecondary" style resource; FindResource throws if it is missing.
    /// </summary>
    private void BuildTokenChips()
    {
        foreach (var (token, label) in TokenInfo)
        {
            var chip = new Button
            {
                Content = label,
                Tag = token,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)FindResource("ButtonSecondary"),
                ToolTip = $"درج {token} در محل مکان‌نما",
            };
            chip.Click += TokenChip_Click;
            TokenChips.Children.Add(chip);
        }
    }

    private void TokenChip_Click(object? sender, RoutedEventArgs e)
    {
        // The chip's Tag carries the token, for example "{NAME}".
        if (sender is not Button { Tag: string token })
            return;
        var text = TxtTemplate.Text ?? string.Empty;
        // Clamped so a stale caret index can't go past the current text.
        var caret = Math.Clamp(TxtTemplate.CaretIndex, 0, text.Length);
        // یک فاصله ایمن اطراف توکن تا به متن چسبیده نشود
        var needsLeadingSpace = caret > 0 && !char.IsWhiteSpace(text[caret - 1]);
        var needsTrailingSpace = caret < text.Length && !char.IsWhiteSpace(text[caret]);
        // Example: text "Hello world" with the caret at 5 (after "o") needs a leading space but no
        // trailing one. The insert is " {NAME}", the text becomes "Hello {NAME} world", and the
        // caret moves to 12, just after the token.
        var insert = (needsLeadingSpace ? " " : "") + token + (needsTrailingSpace ? " " : "");
        TxtTemplate.Text = text.Insert(caret, insert);
        TxtTemplate.CaretIndex = caret + insert.Length;
        TxtTemplate.Focus();
    }

    /// <summary>
    /// Normalizes the id, marks only the matching card as selected, and renders a larger 420×297
    /// preview. First throws unless Normalize returns an id present in CertificateVisualStyles.All.
    /// </summary>
    private void SelectStyle(string styleId)
    {
        styleId = CertificateVisualStyles.Normalize(styleId);
        SelectedVisualStyle = styleId;
        foreach (var card in _styleCards)
            card.IsSelected = card.Id == styleId;

        var info = CertificateVisualStyles.All.First(s => s.Id == styleId);
        TxtPreviewStyle.Text = info.DisplayName;
        try
        {
            PreviewThumbnail.Source = WorkshopCertificateStyles.RenderStyleThumbnail(styleId, 420, 297);
        }
        catch
        {
            PreviewThumbnail.Source = null;
        }
    }

    /// <summary>
    /// Maps ASCII digits 0–9 to Persian digits and leaves every other character unchanged, so "12"
    /// becomes "۱۲".
    /// </summary>
    private static string ToPersianDigits(string s)
    {
        char[] map = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
        return new string(s.Select(ch => ch is >= '0' and <= '9' ? map[ch - '0'] : ch).ToArray());
    }



    /// <summary>
    /// Any tag other than "text", "signatories" or "identity" opens the templates tab. Tab_Click is
    /// called directly with the chosen button.
    /// </summary>
    internal void ShowTabForTest(string tag)
    {
        var btn = tag switch
        {
            "text" => TabText,
            "signatories" => TabSignatories,
            "identity" => TabIdentity,
            _ => TabTemplates,
        };
        Tab_Click(btn, new RoutedEventArgs());
    }

    /// <summary>ساخت کارگاه موقت برای پیش‌نمایش از روی فرم (بدون ذخیره در دیتابیس).</summary>
    private Workshop BuildPreviewWorkshop()
    {
        // Blank text fields become null, as they do on Save. A missing title gets a sample title,
        // and non-positive session count or duration fall back to 4 sessions of 90 minutes.
        // TotalHours is copied unchanged.
        return new Workshop
        {
            Title = string.IsNullOrWhiteSpace(_workshop.Title) ? "کارگاه نمونه" : _workshop.Title,
            CertificateTemplate = string.IsNullOrWhiteSpace(TxtTemplate.Text) ? null : TxtTemplate.Text.Trim(),
            CertificateVisualStyle = SelectedVisualStyle,
            CertificateSignatoriesJson = WorkshopCertificateSignatories.Serialize(_signatories),
            CertificateLanguage = CurrentLanguage(),
            CertificateLicenseNumber = string.IsNullOrWhiteSpace(TxtLicenseNumber.Text) ? null : TxtLicenseNumber.Text.Trim(),
            TitleEn = string.IsNullOrWhiteSpace(TxtTitleEn.Text) ? null : TxtTitleEn.Text.Trim(),
            TotalSessions = _workshop.TotalSessions > 0 ? _workshop.TotalSessions : 4,
            SessionDurationMinutes = _workshop.SessionDurationMinutes > 0 ? _workshop.SessionDurationMinutes : 90,
            TotalHours = _workshop.TotalHours,
        };
    }

    /// <summary>
    /// Any template edit not made by preset code moves the combo to the custom item at index 0. The
    /// flag is raised around that change so CmbTextPreset_SelectionChanged returns early.
    /// </summary>
    private void Template_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_settingTemplateFromPreset && CmbTextPreset.SelectedIndex != 0)
        {
            _settingTemplateFromPreset = true;
            CmbTextPreset.SelectedIndex = 0;
            _settingTemplateFromPreset = false;
        }
    }

    /// <summary>
    /// Uses a sample holder name and the certificate number "PREVIEW-001". Any failure, including
    /// the shell failing to open the file, is reported in an error dialog.
    /// </summary>
    private void OpenFullPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var previewWorkshop = BuildPreviewWorkshop();
            var root = WorkshopCertificateReport.Build(
                holderFullName: "نمونه نام",
                workshop: previewWorkshop,
                clinicName: _clinicName,
                logo: _logo,
                certNo: "PREVIEW-001",
                issuedUtc: Core.Time.ClinicClock.Now,
                facilitatorName: _facilitatorName ?? "مدرس نمونه");
            // The file name includes the style id, so each style has its own temp file, which is
            // overwritten on the next preview of that style.
            var path = Path.Combine(Path.GetTempPath(), $"renmeren-certificate-preview-{SelectedVisualStyle}.png");
            WorkshopCertificateRenderer.RenderToPng(root, path, 3);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("خطا در ساخت پیش‌نمایش: " + ex.Message, "خطا", null);
        }
    }

    /// <summary>
    /// The card element's Tag holds the style id.
    /// </summary>
    private void StyleCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string styleId })
            SelectStyle(styleId);
    }

    /// <summary>
    /// Resets all four tab buttons to the normal style, then marks the sender active. The panel
    /// whose tag matches is shown; a tag matching none of them leaves every panel collapsed.
    /// </summary>
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;

        TabTemplates.Style = (Style)FindResource("CertTabBtn");
        TabText.Style = (Style)FindResource("CertTabBtn");
        TabSignatories.Style = (Style)FindResource("CertTabBtn");
        TabIdentity.Style = (Style)FindResource("CertTabBtn");
        ((Button)sender).Style = (Style)FindResource("CertTabBtnActive");

        PanelTemplates.Visibility = tag == "templates" ? Visibility.Visible : Visibility.Collapsed;
        PanelText.Visibility = tag == "text" ? Visibility.Visible : Visibility.Collapsed;
        PanelSignatories.Visibility = tag == "signatories" ? Visibility.Visible : Visibility.Collapsed;
        PanelIdentity.Visibility = tag == "identity" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Skipped while code is setting the combo itself. The custom item has a null Tag, so selecting
    /// it fails the pattern and returns with the text untouched.
    /// </summary>
    private void CmbTextPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settingTemplateFromPreset)
            return;
        if (CmbTextPreset.SelectedItem is not ComboBoxItem { Tag: string presetId })
            return;
        var template = CertificateTextPresets.TemplateFor(presetId);
        if (string.IsNullOrEmpty(template))
            return; // «متن سفارشی» — همان متن کادر، دست نمی‌خورد
        _settingTemplateFromPreset = true;
        TxtTemplate.Text = template;
        _settingTemplateFromPreset = false;
    }

    /// <summary>زبان انتخاب‌شده در فرم، نرمال‌شده.</summary>
    private string CurrentLanguage() =>
        CertificateLanguages.Normalize(
            (CmbLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString());

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Handles the case where this handler runs before InitializeComponent has assigned the
        // named elements.
        if (EnglishTitlePanel == null) return; // هنوز InitializeComponent تمام نشده؛ SelectedIndex=0 در سازنده

        UpdateEnglishTitleVisibility();

        // انتخاب «انگلیسی» با متن فارسی نمی‌سازد؛ فقط وقتی متن فعلی خالی یا فارسی بود قالب EN می‌گذاریم.
        if (CurrentLanguage() == "en")
        {
            // The current text counts as Persian when it is blank or equals, after trimming, one
            // of the "fa" presets. Text the user has written is never replaced.
            var current = TxtTemplate.Text?.Trim() ?? string.Empty;
            var currentIsPersian = string.IsNullOrWhiteSpace(current)
                || CertificateTextPresets.ForLanguage("fa")
                    .Any(p => p.Template.Trim() == current);
            if (currentIsPersian)
            {
                // If no "default_en" preset exists, nothing changes.
                var enPresetIndex = CertificateTextPresets.All.ToList()
                    .FindIndex(p => p.Id == "default_en");
                if (enPresetIndex >= 0)
                {
                    _settingTemplateFromPreset = true;
                    CmbTextPreset.SelectedIndex = enPresetIndex + 1; // +1 برای آیتم «متن سفارشی»
                    TxtTemplate.Text = CertificateTextPresets.All[enPresetIndex].Template;
                    _settingTemplateFromPreset = false;
                }
            }
        }
    }

    /// <summary>
    /// NeedsEnglish decides whether the English-title field is shown for the selected language.
    /// </summary>
    private void UpdateEnglishTitleVisibility()
    {
        EnglishTitlePanel.Visibility =
            CertificateLanguages.NeedsEnglish(CurrentLanguage()) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PickSignature_Click(object sender, RoutedEventArgs e) => PickImage(sender, isStamp: false);
    private void PickStamp_Click(object sender, RoutedEventArgs e) => PickImage(sender, isStamp: true);

    /// <summary>
    /// The button's Tag is the signatory bound to that row. The chosen file is stored on it as
    /// Base64, either as the stamp or as the signature.
    /// </summary>
    private void PickImage(object sender, bool isStamp)
    {
        if (sender is not Button { Tag: CertificateSignatory signatory })
            return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = isStamp ? "انتخاب تصویر مهر" : "انتخاب تصویر امضا",
            // PNG با پس‌زمینه شفاف تنها تصاویری‌اند که روی طرح گواهی تمیز می‌نشینند؛
            // JPG و PNG پس‌زمینه‌دار «مستطیل» می‌سازند. نوع دیگری پذیرفته نمی‌شود.
            Filter = "تصویر PNG (پیشنهادی)|*.png|همه تصویرها|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            var bytes = File.ReadAllBytes(dlg.FileName);
            // Files over 1,048,576 bytes are rejected with a warning, and the seat keeps its
            // previous image.
            if (bytes.Length > 1024 * 1024)
            {
                ToastService.Warning(
                    $"حجم تصویر بیش از حد مجاز است (حداکثر {CertificateSignatureImages.MaxSizeLabel}). یک تصویر کوچک‌تر انتخاب کنید.",
                    null);
                return;
            }
            var b64 = Convert.ToBase64String(bytes);
            if (isStamp)
                signatory.StampImage = b64;
            else
                signatory.SignatureImage = b64;
        }
        catch (Exception ex)
        {
            // Read errors are shown in a dialog, and the seat is left unchanged.
            MessageDialog.ShowError("خواندن تصویر ناموفق بود: " + ex.Message, "خطا", null);
        }
    }

    /// <summary>
    /// Clears both the signature and the stamp image of that seat.
    /// </summary>
    private void ClearImages_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CertificateSignatory signatory })
            return;
        signatory.SignatureImage = null;
        signatory.StampImage = null;
    }

    /// <summary>
    /// Refuses a new seat once the list already holds MaxSignatories entries. A new seat starts
    /// with a default caption and an empty name.
    /// </summary>
    private void AddSignatory_Click(object sender, RoutedEventArgs e)
    {
        if (_signatories.Count >= MaxSignatories)
        {
            ToastService.Info($"حداکثر {MaxSignatories} جایگاه امضا/مهر در پایین گواهی جا می‌شود.", null);
            return;
        }
        _signatories.Add(new CertificateSignatory { Caption = "امضا", Name = "" });
    }

    private void RemoveSignatory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CertificateSignatory signatory })
            _signatories.Remove(signatory);
    }

    /// <summary>
    /// Validation runs in order: a language that needs English requires an English title, and the
    /// "en" language then requires a non-empty template with no characters in U+0600–U+06FF. Only
    /// after both checks pass are the public result properties set and the dialog closed with true.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var language = CurrentLanguage();
        var titleEn = string.IsNullOrWhiteSpace(TxtTitleEn.Text) ? null : TxtTitleEn.Text.Trim();

        if (CertificateLanguages.NeedsEnglish(language) && string.IsNullOrWhiteSpace(titleEn))
        {
            MessageDialog.ShowError(
                "برای گواهی دوزبانه، عنوان انگلیسی کارگاه را وارد کنید.",
                "عنوان انگلیسی لازم است",
                null);
                return;
        }

        var template = string.IsNullOrWhiteSpace(TxtTemplate.Text) ? null : TxtTemplate.Text.Trim();
        // گواهی فقط به انگلیسی و حتی متن فارسی همراهش یک گزینه است — پس متنی که درج می‌شود
        // باید خود انگلیسی باشد وگرنه PDF تک‌زبانه ساخته نمی‌شود
        if (language == "en"
            && (template is null || ContainsPersianLetters(template)))
        {
            MessageDialog.ShowError(
                "متن گواهی در حالت انگلیسی باید کاملاً انگلیسی باشد. از تب «متن گواهی» یکی از قالب‌های English را انتخاب کنید یا متن انگلیسی بنویسید.",
                "متن انگلیسی لازم است",
                null);
            return;
        }

        // The style is normalized once more, so the caller always receives a normalized id.
        SelectedVisualStyle = CertificateVisualStyles.Normalize(SelectedVisualStyle);
        CertificateTemplate = template;
        CertificateSignatoriesJson = WorkshopCertificateSignatories.Serialize(_signatories);
        CertificateLanguage = language;
        CertificateLicenseNumber = string.IsNullOrWhiteSpace(TxtLicenseNumber.Text) ? null : TxtLicenseNumber.Text.Trim();
        TitleEn = titleEn;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Covers the whole U+0600–U+06FF block, which includes Persian digits. So "Certificate ۱"
    /// returns true, because ۱ is U+06F1.
    /// </summary>
    private static bool ContainsPersianLetters(string value)
    => value.Any(ch => ch is >= '\u0600' and <= '\u06FF'); // بازهٔ عربی/فارسی در یونیکد

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the caller to ignore the result properties.
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Lets the window be dragged by its header while the left button is held.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
