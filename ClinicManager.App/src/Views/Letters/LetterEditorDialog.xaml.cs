/*
 * A WPF dialog for creating or editing a letter, either from a blank form or from an existing
 * `Letter`. On load, edit mode copies the letter's fields and combo selections into the form,
 * while create mode fills in defaults and keeps attachments disabled. Changing the letter type
 * rebuilds the subtype choices and the guidance text, and reloads the template list from
 * `ILetterService`. A save writes the form back onto a `Letter`, then calls create or update and
 * exposes the returned letter as `SavedLetter`. Attachments are listed, uploaded and deleted
 * through `IApiClient`, and only for a letter that already existed when the dialog was opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Letters;

public partial class LetterEditorDialog : Window
{
    /// <summary>
    /// Supplies templates, template rendering, create, update and mark-as-sent.
    /// </summary>
    private readonly ILetterService _letterService;
    /// <summary>
    /// In edit mode, this is the same instance the save writes its fields onto before calling the
    /// service.
    /// </summary>
    private readonly Letter? _existingLetter;
    /// <summary>
    /// Fixed at construction and never changed. After a successful create it stays false and
    /// `_existingLetter` stays null, so attachment actions remain unavailable in that dialog
    /// instance.
    /// </summary>
    private readonly bool _isEditMode;

    /// <summary>
    /// Null until a save succeeds. It then holds whatever the service returned from create or
    /// update, and `Submit_Click` uses its Id to mark the letter as sent.
    /// </summary>
    public Letter? SavedLetter { get; private set; }

    /// <summary>
    /// Passing no letter means create mode. Any non-null letter switches the header text and makes
    /// the load step fill the form from it.
    /// </summary>
    public LetterEditorDialog(ILetterService letterService, Letter? existingLetter = null)
    {
        InitializeComponent();

        _letterService = letterService;
        _existingLetter = existingLetter;
        _isEditMode = existingLetter != null;

        if (_isEditMode)
        {
            HeaderTitle.Text = "ویرایش نامه";
        }

        // Initialize UI
        Loaded += OnLoaded;

        // Setup validation
        ValidateForm();
    }

    /// <summary>
    /// Edit mode returns straight after `LoadLetterData`, which does its own type, subtype and
    /// attachment setup. The steps below run only for a new letter: today's clinic date, the
    /// save-first hint and a disabled add button.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isEditMode)
        {
            LoadLetterData();
            return;
        }

        UpdateTypeSpecificFields();
        LetterDatePicker.SelectedDate = ClinicClock.Today;
        AttachmentsHint.Text = "ابتدا نامه را ذخیره کنید، سپس فایل‌ها را پیوست کنید.";
        BtnAddAttachment.IsEnabled = false;
    }

    /// <summary>
    /// The order matters here. The type combo must be set before `UpdateTypeSpecificFields`
    /// rebuilds the subtype items, and the saved subtype can only be selected after that rebuild.
    /// Otherwise the rebuild would clear the selection and reset it to index 0.
    /// </summary>
    private void LoadLetterData()
    {
        if (_existingLetter == null) return;

        TxtTitle.Text = _existingLetter.Title;
        TxtBody.Text = _existingLetter.Body;
        TxtSenderName.Text = _existingLetter.SenderName;
        TxtSenderTitle.Text = _existingLetter.SenderTitle;
        TxtRecipientName.Text = _existingLetter.RecipientName;
        TxtRecipientTitle.Text = _existingLetter.RecipientTitle;
        TxtRecipientOrg.Text = _existingLetter.RecipientOrganization;
        TxtPurpose.Text = _existingLetter.Notes;
        ChkConfidential.IsChecked = _existingLetter.IsConfidential;

        // Set letter number
        TxtLetterNumber.Text = string.IsNullOrWhiteSpace(_existingLetter.LetterNumber) ? "اطلاعات نامه را تکمیل کنید" : _existingLetter.LetterNumber;
        TxtLetterNumberInput.Text = _existingLetter.LetterNumber ?? string.Empty;
        LetterDatePicker.SelectedDate = _existingLetter.Date;

        // Set combo selections
        foreach (ComboBoxItem item in CmbType.Items)
        {
            // Enum fields are matched by their member name against each item's Tag, compared
            // exactly. If no item matches, the combo keeps its XAML default.
            if (item.Tag?.ToString() == _existingLetter.LetterType.ToString())
            {
                CmbType.SelectedItem = item;
                break;
            }
        }

        // Called explicitly because setting `CmbType.SelectedItem` does not raise a selection
        // change when the XAML default is already the matching item.
        UpdateTypeSpecificFields();

        if (!string.IsNullOrWhiteSpace(_existingLetter.SubType))
        {
            // The subtype match ignores case. If the stored subtype is not among the rebuilt
            // options, `FirstOrDefault` yields null and the subtype combo ends up with nothing
            // selected.
            CmbSubType.SelectedItem = CmbSubType.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), _existingLetter.SubType, StringComparison.OrdinalIgnoreCase));
        }

        foreach (ComboBoxItem item in CmbDirection.Items)
        {
            if (item.Tag?.ToString() == _existingLetter.Direction.ToString())
            {
                CmbDirection.SelectedItem = item;
                break;
            }
        }

        foreach (ComboBoxItem item in CmbPriority.Items)
        {
            if (item.Tag?.ToString() == _existingLetter.Priority.ToString())
            {
                CmbPriority.SelectedItem = item;
                break;
            }
        }

        ValidateForm();
        // Not awaited. Errors are caught inside and shown in the attachment hint rather than in
        // the error banner.
        LoadAttachmentsAsync();
    }

    private void CmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` can fire while `InitializeComponent` is still building the tree,
        // before the card and the controls after it are assigned. This guard skips that early
        // call.
        if (TypeDetailsCard == null)
            return;

        UpdateTypeSpecificFields();
    }

    /// <summary>
    /// Example: a Tag of "Referral" parses to `LetterType.Referral`, which loads three subtype
    /// items whose tags are "specialist", "center" and "follow_up", and selects "specialist". Any
    /// other `LetterType` member falls through to the general set.
    /// </summary>
    private void UpdateTypeSpecificFields()
    {
        var selectedType = (CmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        // With no selection, or a Tag that is not a `LetterType` name, nothing changes: the card
        // keeps its current visibility and subtype items.
        if (!Enum.TryParse<LetterType>(selectedType, out var letterType))
            return;

        TypeDetailsCard.Visibility = Visibility.Visible;
        // The items are cleared first so that options from the previous type don't stay
        // selectable.
        CmbSubType.Items.Clear();

        var (title, guidance, purposeLabel, options) = letterType switch
        {
            LetterType.Referral => (
                "جزئیات ارجاع",
                "نوع ارجاع و علت/درخواست را مشخص کنید تا نامه برای گیرنده قابل اقدام باشد.",
                "علت یا درخواست ارجاع",
                new[]
                {
                    ("specialist", "ارجاع به متخصص"),
                    ("center", "ارجاع به مرکز"),
                    ("follow_up", "پیگیری / مشاوره")
                }),
            LetterType.Report => (
                "جزئیات گزارش",
                "دامنه گزارش را انتخاب و بازه یا موضوع دقیق گزارش را بنویسید.",
                "بازه / موضوع گزارش",
                new[]
                {
                    ("progress", "گزارش پیشرفت"),
                    ("clinical", "گزارش بالینی"),
                    ("administrative", "گزارش اداری")
                }),
            LetterType.Certificate => (
                "جزئیات گواهی",
                "نوع گواهی و علت صدور آن را مشخص کنید.",
                "علت صدور / تاریخ معتبر تا",
                new[]
                {
                    ("attendance", "گواهی حضور"),
                    ("treatment", "گواهی درمان"),
                    ("other", "سایر")
                }),
            LetterType.Insurance => (
                "جزئیات بیمه",
                "نوع درخواست بیمه و شرح مورد نیاز را وارد کنید.",
                "شرح درخواست بیمه",
                new[]
                {
                    ("claim", "درخواست خسارت"),
                    ("coverage", "استعلام پوشش"),
                    ("report", "گزارش برای بیمه")
                }),
            _ => (
                "جزئیات نامه",
                "نوع فرعی و هدف نامه را در صورت نیاز مشخص کنید.",
                "هدف / توضیحات تکمیلی",
                new[]
                {
                    ("general", "عمومی"),
                    ("follow_up", "پیگیری"),
                    ("other", "سایر")
                })
        };

        TxtTypeDetailsTitle.Text = title;
        TxtTypeGuidance.Text = guidance;
        TxtPurposeLabel.Text = purposeLabel;

        foreach (var (tag, label) in options)
        {
            CmbSubType.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = tag
            });
        }

        CmbSubType.SelectedIndex = 0;

        // Not awaited, like LoadAttachmentsAsync; the list only offers templates, nothing is
        // applied until one is picked.
        LoadTemplatesAsync(letterType);
    }

    /// <summary>
    /// Replaces the whole template list with the service result. A failure leaves the previous list
    /// in place and shows the message in the error banner.
    /// </summary>
    private async Task LoadTemplatesAsync(LetterType letterType)
    {
        try
        {
            CmbTemplate.ItemsSource = await _letterService.GetTemplatesByTypeAsync(letterType);
        }
        catch (Exception ex)
        {
            ShowError($"قالب‌های نامه بارگذاری نشد: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills the body from the picked template, and the title from its subject when it has one.
    /// Template variables are left to ApplyTemplateAsync, which prints them as blanks to fill in.
    /// </summary>
    private async void CmbTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbTemplate.SelectedItem is not LetterTemplate template)
            return;

        try
        {
            if (!string.IsNullOrWhiteSpace(template.Subject))
                TxtTitle.Text = template.Subject;
            // An empty variable dictionary is passed, so every template variable is rendered as a
            // blank.
            TxtBody.Text = await _letterService.ApplyTemplateAsync(template.Id, new System.Collections.Generic.Dictionary<string, string>());
        }
        catch (Exception ex)
        {
            ShowError($"قالب اعمال نشد: {ex.Message}");
        }
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        // The same construction-time guard as the type combo: text changes raised before the named
        // elements exist are ignored.
        if (ErrorBorder == null || BtnSubmit == null)
            return;

        HideError();
        ValidateForm();
    }

    /// <summary>
    /// The Submit button is enabled regardless of field contents. The title check happens only when
    /// saving.
    /// </summary>
    private void ValidateForm()
    {
        if (BtnSubmit != null)
            BtnSubmit.IsEnabled = true;
    }

    private async void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        // This save closes the dialog with a true result once it succeeds.
        await SaveLetterAsync(LetterStatus.Draft);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // The letter is first saved as a draft without closing, so a validation or service error
        // keeps the dialog open. Only a successful save goes on to the sent step.
        var savedDraft = await SaveLetterAsync(LetterStatus.Draft, closeOnSuccess: false);
        if (!savedDraft)
            return;

        if (SavedLetter != null)
        {
            // An exception from marking the letter as sent is discarded. The dialog still closes
            // with a true result, leaving the letter saved as a draft.
            try
            {
                await _letterService.MarkAsSentAsync(SavedLetter.Id, DeliveryMethod.InPerson);
            }
            catch { }
        }
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Returns false when the title is blank or the service call throws, with the message shown in
    /// the banner. Returns true after a create or update, closing the dialog first when
    /// `closeOnSuccess` is set.
    /// </summary>
    private async Task<bool> SaveLetterAsync(LetterStatus status, bool closeOnSuccess = true)
    {
        HideError();

        // Validation
        if (string.IsNullOrWhiteSpace(TxtTitle.Text))
        {
            ShowError("عنوان نامه را وارد کنید");
            return false;
        }

        // Set outside the try block, but the finally still clears the overlay on every path past
        // this point, including after `Close`.
        SetLoading(true);

        try
        {
            // Create or update letter
            var letter = _existingLetter ?? new Letter();
            
            letter.Title = TxtTitle.Text.Trim();
            // Blank optional text fields become null, while the body becomes an empty string
            // instead.
            letter.Body = TxtBody.Text?.Trim() ?? string.Empty;
            letter.SenderName = string.IsNullOrWhiteSpace(TxtSenderName.Text) ? null : TxtSenderName.Text.Trim();
            letter.SenderTitle = string.IsNullOrWhiteSpace(TxtSenderTitle.Text) ? null : TxtSenderTitle.Text.Trim();
            letter.RecipientName = string.IsNullOrWhiteSpace(TxtRecipientName.Text) ? null : TxtRecipientName.Text.Trim();
            letter.RecipientTitle = string.IsNullOrWhiteSpace(TxtRecipientTitle.Text) ? null : TxtRecipientTitle.Text.Trim();
            letter.RecipientOrganization = string.IsNullOrWhiteSpace(TxtRecipientOrg.Text) ? null : TxtRecipientOrg.Text.Trim();
            letter.SubType = (CmbSubType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            letter.Notes = string.IsNullOrWhiteSpace(TxtPurpose.Text) ? null : TxtPurpose.Text.Trim();
            letter.IsConfidential = ChkConfidential.IsChecked ?? false;
            letter.Status = status;
            letter.LetterNumber = string.IsNullOrWhiteSpace(TxtLetterNumberInput.Text) ? null : TxtLetterNumberInput.Text.Trim();
            letter.Date = LetterDatePicker.SelectedDate;

            // Get combo values
            if (CmbType.SelectedItem is ComboBoxItem typeItem)
            {
                // The fallback name is used only when the Tag is null. A Tag that is not a member
                // name makes `Enum.Parse` throw, which surfaces as a save error. With no selected
                // item, the letter keeps its previous or default value.
                letter.LetterType = Enum.Parse<LetterType>(typeItem.Tag?.ToString() ?? "Referral");
            }

            if (CmbDirection.SelectedItem is ComboBoxItem dirItem)
            {
                letter.Direction = Enum.Parse<LetterDirection>(dirItem.Tag?.ToString() ?? "Outgoing");
            }

            if (CmbPriority.SelectedItem is ComboBoxItem priItem)
            {
                letter.Priority = Enum.Parse<LetterPriority>(priItem.Tag?.ToString() ?? "Normal");
            }

            // Set author info
            if (!_isEditMode)
            {
                // Only new letters get an author. When the user leaves the sender blank, it
                // defaults to the signed-in user's full name; if no user is signed in, both stay
                // unset.
                var authService = App.Current.GetService<IAuthService>();
                var currentUser = authService.GetCurrentUser();
                if (currentUser != null)
                {
                    letter.AuthorUserId = currentUser.Id;
                    if (string.IsNullOrWhiteSpace(letter.SenderName))
                    {
                        letter.SenderName = currentUser.FullName;
                    }
                }
            }

            // Save
            if (_isEditMode)
            {
                SavedLetter = await _letterService.UpdateLetterAsync(letter);
            }
            else
            {
                SavedLetter = await _letterService.CreateLetterAsync(letter);
            }

            if (closeOnSuccess)
            {
                DialogResult = true;
                Close();
            }
            return true;
        }
        catch (Exception ex)
        {
            ShowError($"خطا در ذخیره: {ex.Message}");
            return false;
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// Resolved from the service container on every access, and it may be null. Callers either stop
    /// quietly or turn a null into an error message.
    /// </summary>
    private ClinicManager.Api.IApiClient? Api => App.Current.GetService<ClinicManager.Api.IApiClient>();

    /// <summary>
    /// The add button is enabled before the fetch starts. It stays enabled if the client is missing
    /// or the request fails; in the missing-client case the list and hint are left untouched.
    /// </summary>
    private async Task LoadAttachmentsAsync()
    {
        if (_existingLetter == null) return;
        BtnAddAttachment.IsEnabled = true;

        try
        {
            var api = Api;
            if (api == null) return;
            var attachments = await api.GetLetterAttachmentsAsync(_existingLetter.Id);
            AttachmentList.ItemsSource = attachments;
            // The count is converted to Persian digits for the hint. An empty list gets its own
            // message instead of a count.
            AttachmentsHint.Text = attachments.Count == 0
                ? "پیوستی ثبت نشده است — در سربرگ چاپ «پیوست: ندارد» درج می‌شود."
                : $"{JalaliDate.ToPersianDigits(attachments.Count.ToString())} فایل پیوست شده است.";
        }
        catch (Exception ex)
        {
            AttachmentList.ItemsSource = null;
            AttachmentsHint.Text = $"فهرست پیوست‌ها بارگذاری نشد ({ex.Message}). برای کار با پیوست به اینترنت نیاز است.";
        }
    }

    private async void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (_existingLetter == null)
        {
            ShowError("ابتدا نامه را ذخیره کنید، سپس فایل پیوست کنید.");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "انتخاب فایل پیوست",
            Filter = "فایل‌های مجاز|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.doc;*.docx;*.xls;*.xlsx",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var info = new FileInfo(dialog.FileName);
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. Larger files are rejected before any
        // upload.
        if (info.Length > 10 * 1024 * 1024)
        {
            ShowError("حجم فایل نباید از ۱۰ مگابایت بیشتر باشد.");
            return;
        }

        SetLoading(true);
        try
        {
            var api = Api ?? throw new InvalidOperationException("سرویس ارتباط با سرور در دسترس نیست.");
            // After the upload, the list is fetched again rather than updated locally, so it shows
            // what the server holds.
            await api.UploadLetterAttachmentAsync(_existingLetter.Id, dialog.FileName);
            HideError();
            await LoadAttachmentsAsync();
        }
        catch (Exception ex)
        {
            ShowError($"بارگذاری پیوست ناموفق بود: {ex.Message}");
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (_existingLetter == null) return;
        // The clicked button's Tag must be a boxed int holding the attachment id. Any other Tag
        // makes the click a silent no-op.
        if (sender is not Button { Tag: int attachmentId }) return;

        SetLoading(true);
        try
        {
            var api = Api ?? throw new InvalidOperationException("سرویس ارتباط با سرور در دسترس نیست.");
            await api.DeleteLetterAttachmentAsync(_existingLetter.Id, attachmentId);
            HideError();
            await LoadAttachmentsAsync();
        }
        catch (Exception ex)
        {
            ShowError($"حذف پیوست ناموفق بود: {ex.Message}");
        }
        finally
        {
            SetLoading(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        // Only hides the banner. The old text stays until the next `ShowError` overwrites it.
        ErrorBorder.Visibility = Visibility.Collapsed;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // `DragMove` throws unless the left button is down, so the state is checked first.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the caller that nothing was saved by this close, though a draft may
        // already have been saved earlier.
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
