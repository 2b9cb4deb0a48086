/*
 * Drives a WPF dialog that both creates and edits a therapist. The constructor wires the field
 * handlers and starts InitializeDialogAsync without awaiting it. That method fills the form from
 * the given therapist in edit mode, or from defaults in create mode, and loads the clinic percent,
 * the therapist's current percent and the second rate through ITherapistService. Every
 * programmatic write to the clinic-share field goes through WriteClinicShare, which stops writing
 * once _clinicShareTouchedByUser or keyboard focus shows the user owns the value. Both save
 * buttons call TrySaveAsync, which validates, then saves the record, profile image, commission and
 * login user in that order; Save closes the dialog, while Save-and-add-next resets the form for
 * another entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClinicManager.App.Helpers;
using System.Threading.Tasks;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Models;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Security;
using Microsoft.Win32;

namespace ClinicManager.App.Views.Therapists
{
    public partial class TherapistFormDialog : Window
    {
        private readonly ITherapistService _therapistService;
        private readonly IUserService _userService;
        private readonly IFileService _fileService;
        /// <summary>
        /// The therapist being edited. Its presence alone sets _isEditMode, and in edit mode
        /// TrySaveAsync writes the form values into this same instance before calling UpdateAsync.
        /// </summary>
        private readonly Therapist? _therapist;
        private readonly bool _isEditMode;
        // The therapist created by a save whose later steps failed; a retry goes on with it.
        private Therapist? _createdTherapist;
        /// <summary>
        /// Bound to DocumentsList. LoadDocumentsAsync replaces the instance and rebinds it, so
        /// upload and delete handlers must add and remove through this field.
        /// </summary>
        private ObservableCollection<TherapistDocument> _documents = new();
        /// <summary>
        /// Path chosen in Avatar_Click. Null means no new image, and SaveProfileImageAsync then
        /// keeps the path already stored on the therapist.
        /// </summary>
        private string? _selectedProfileImagePath;
        private bool _advancedExpanded;
        /// <summary>
        /// Number of therapists saved with Save-and-add-next in this dialog; it is used only in the
        /// success banner and the subtitle.
        /// </summary>
        private int _addedCount;

        /// <summary>
        /// Set on the first successful save and never cleared, so Cancel and Close still report
        /// true after any Save-and-add-next.
        /// </summary>
        public bool SaveCompleted { get; private set; }
        public Therapist? ResultTherapist { get; private set; }

        /// <summary>
        /// Task of the async load, exposed so callers can await it. InitializeDialogAsync catches
        /// its own exceptions and shows them in the error banner instead.
        /// </summary>
        internal Task Initialization { get; }

        /// <summary>
        /// Becomes true on any change to the clinic-share field that WriteClinicShare did not make.
        /// After that, defaults that arrive later never overwrite the percent.
        /// </summary>
        private bool _clinicShareTouchedByUser;
        /// <summary>
        /// True only while WriteClinicShare assigns the value, so the two change handlers can tell
        /// that write apart from user input.
        /// </summary>
        private bool _isWritingClinicShare;
        private bool _usernameTouched;
        /// <summary>
        /// The therapist-specific second rate as loaded, or null when the therapist uses clinic
        /// defaults. TrySaveAsync compares SelectedSecondRate against it to decide whether a new
        /// commission entry is needed.
        /// </summary>
        private decimal? _loadedSecondRate;
        /// <summary>
        /// Starts at the configured fallback and is replaced by the clinic's stored percent once
        /// GetClinicDefaultCommissionAsync succeeds.
        /// </summary>
        private decimal _clinicWideSharePercent = BootstrapClinicSharePercent;

        /// <summary>
        /// fileService may be null; in that case the document actions and profile image copying do
        /// nothing. userService falls back to the application's service provider.
        /// </summary>
        public TherapistFormDialog(
            ITherapistService therapistService,
            IFileService? fileService = null,
            Therapist? therapist = null,
            IUserService? userService = null)
        {
            InitializeComponent();

            // The services editor reads the primary rate through this delegate on each call, so it
            // sees the current field value rather than the value at construction.
            ServicesEditor.GetPrimaryRate = () => (decimal)ClinicShareNumeric.Value;
            // In create mode therapist is null, so the editor starts with an empty catalog.
            ServicesEditor.LoadCatalog(therapist?.TherapyServicesJson);
            // تا پایان async از پیش‌فرض تنظیم‌شده و موقت شروع می‌کنیم.
            ApplyClinicWideShareDefault();

            _therapistService = therapistService;
            _userService = userService ?? App.Current.GetService<IUserService>();
            _fileService = fileService!;
            _therapist = therapist;
            _isEditMode = therapist != null;

            // Mobile and national ID both feed the username, so both use the same handler.
            MobileTextBox.TextChanged += NationalIdTextBox_TextChanged;
            NationalIdTextBox.TextChanged += NationalIdTextBox_TextChanged;
            UsernameTextBox.TextChanged += (s, e) =>
            {
                // فقط ویرایش دستی کاربر مبنا می‌شود؛ مقدار پیش‌فرض از موبایل می‌آید و نباید قفل شود.
                if (UsernameTextBox.IsKeyboardFocusWithin) _usernameTouched = true;
            };

            // The numeric control's inner TextBox exists only after its template is applied, so
            // the typing hook is attached on Loaded rather than here.
            Loaded += (_, _) => TrackClinicShareTyping();
            // Started without awaiting, so the constructor returns while loading goes on. Fields
            // filled later can still be overwritten if the user types early, except the clinic
            // share, which WriteClinicShare guards.
            Initialization = InitializeDialogAsync();
        }

        /// <summary>
        /// Configured fallback percent, used until the service returns the clinic's own value.
        /// </summary>
        private static decimal BootstrapClinicSharePercent
            => ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;

        /// <summary>
        /// Writes whichever clinic-wide percent is current. WriteClinicShare may skip the write, so
        /// calling this never overrides a user edit.
        /// </summary>
        private void ApplyClinicWideShareDefault()
        {
            WriteClinicShare(_clinicWideSharePercent);
        }

        /// <summary>
        /// Hooks keystrokes in the numeric control's inner text box so that typing counts as a user
        /// edit even before the value commits. If no inner TextBox is found, only
        /// ClinicShareNumeric_ValueChanged tracks user edits.
        /// </summary>
        private void TrackClinicShareTyping()
        {
            if (ClinicShareNumeric == null) return;
            var interior = FindDescendantTextBox(ClinicShareNumeric);
            if (interior == null) return;
            interior.TextChanged += (_, _) =>
            {
                if (!_isWritingClinicShare) _clinicShareTouchedByUser = true;
            };
        }

        /// <summary>
        /// Depth-first search that returns the first TextBox in visual-tree order, or null when
        /// there is none.
        /// </summary>
        private static TextBox? FindDescendantTextBox(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox tb) return tb;
                var nested = FindDescendantTextBox(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// The only place that writes ClinicShareNumeric from code. The flag is raised around the
        /// assignment so the change handlers do not mark this write as user input. The finally
        /// block clears the flag even if the setter throws, which keeps later real edits tracked.
        /// </summary>
        private void WriteClinicShare(decimal percent)
        {
            if (ClinicShareNumeric == null) return;
            // اگر کاربر همزمان درگیر این فیلد است، fallback هرگز مقدار او را تغییر نمی‌دهد.
            if (_clinicShareTouchedByUser || ClinicShareNumeric.IsKeyboardFocusWithin) return;
            _isWritingClinicShare = true;
            try { ClinicShareNumeric.Value = (double)percent; }
            finally { _isWritingClinicShare = false; }
        }

        /// <summary>
        /// نمایش سهم دوم. در حالت جدید سطر «همان سهم کلینیک» تیک‌خورده است؛ نرخ مستقل فقط
        /// وقتی نمایش داده می‌شود که قبلاً برای این درمانگر مقدار متفاوتی ذخیره شده باشد.
        /// </summary>
        private void WriteSecondRate(decimal clinicBooked, decimal selfBooked)
        {
            // Equal rates tick the box and hide the separate row. For example, 30 and 30 hide it,
            // while 30 and 40 show it holding 40. The separate value is written either way, so
            // unticking later shows it.
            if (SameRateCheckBox == null || SelfBookedShareNumeric == null) return;
            SameRateCheckBox.IsChecked = clinicBooked == selfBooked;
            SelfBookedShareNumeric.Value = (double)selfBooked;
            SelfBookedSharePanel.Visibility = (SameRateCheckBox.IsChecked ?? false) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The null check covers the handler running before SelfBookedSharePanel has been assigned.
        /// </summary>
        private void SameRateCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (SelfBookedSharePanel == null) return;
            bool showOwn = !(SameRateCheckBox.IsChecked ?? false);
            SelfBookedSharePanel.Visibility = showOwn ? Visibility.Visible : Visibility.Collapsed;
            // اولین بازکردن سطر مستقل، به جای صفر از مقدار فعلی سهم کلینیک شروع می‌شود.
            if (showOwn && ClinicShareNumeric != null && SelfBookedShareNumeric.Value == 0)
                SelfBookedShareNumeric.Value = ClinicShareNumeric.Value;
        }

        /// <summary>
        /// With an id, this reads that therapist's rates; without one, it reads the clinic
        /// defaults. A null result leaves the UI unchanged.
        /// </summary>
        private async Task LoadSecondRateAsync(int? therapistId)
        {
            try
            {
                var rates = therapistId.HasValue
                    ? await _therapistService.GetCommissionRatesAsync(therapistId.Value)
                    : await _therapistService.GetClinicDefaultRatesAsync();
                if (rates == null) return;
                // Only a therapist-specific record sets a baseline. For example, a therapist who
                // inherits clinic defaults gets null here, even though the row may show a separate
                // default value.
                _loadedSecondRate = therapistId.HasValue && rates.IsTherapistSpecific ? rates.SelfBookedStored : null;
                WriteSecondRate(rates.ClinicBooked, rates.SelfBooked);
            }
            catch (Exception) { /* سطر پنهان می‌ماند و پیش‌فرض نرخ دوم اعمال می‌شود */ }
        }

        /// <summary>نرخ دوم صریح به سرویس داده می‌شود تا شرط «نرخ مستقل فقط برای مراجع خود» پس از ذخیره هم حفظ شود.</summary>
        internal decimal? SelectedSecondRate
            => SameRateCheckBox?.IsChecked != true && SelfBookedShareNumeric != null
                ? ClinicManager.Core.Models.CommissionRates.NormalizeSecond(
                    (decimal)ClinicShareNumeric.Value, (decimal)SelfBookedShareNumeric.Value)
                : null;

        /// <summary>
        /// Replaces the fallback with the clinic's stored percent and reapplies it. Create mode
        /// also loads the clinic's default second rate; edit mode loads the therapist's own rates
        /// afterwards instead. On failure, the fallback percent stays and an error banner warns the
        /// user to check it before saving.
        /// </summary>
        private async Task LoadClinicWideShareDefaultAsync()
        {
            try
            {
                _clinicWideSharePercent = await _therapistService.GetClinicDefaultCommissionAsync();
                ApplyClinicWideShareDefault();
                if (!_isEditMode) await LoadSecondRateAsync(null);
            }
            catch (Exception)
            {
                ApplyClinicWideShareDefault();
                ShowError("درصد پیش‌فرض کلینیک دریافت نشد؛ اطلاعات درمانگر بارگذاری شده است. پیش از ذخیره درصد را بررسی کنید.");
            }
        }

        /// <summary>
        /// In edit mode the order matters. The fields are filled first, then the clinic default is
        /// written, then the therapist's current percent overrides it, then the second rate and
        /// documents are loaded. A failure in an inner step shows a banner and loading goes on; the
        /// outer catch handles anything else.
        /// </summary>
        private async Task InitializeDialogAsync()
        {
            try
            {
                ApplyClinicWideShareDefault();
                PopulateDurationOptions();
                if (_isEditMode && _therapist != null)
                {
                // Edit mode uses the masked PasswordBox and leaves it empty, because an empty box
                // means the stored password is kept. Create mode uses the plain TextBox instead.
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Clear();
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Clear();
                HeaderTitle.Text = $"ویرایش درمانگر: {_therapist.FullName}";
                AvatarText.Text = _therapist.Initial;
                FirstNameTextBox.Text = _therapist.FirstName;
                LastNameTextBox.Text = _therapist.LastName;
                MobileTextBox.Text = _therapist.Mobile;
                NationalIdTextBox.Text = _therapist.NationalId ?? "";
                EmailTextBox.Text = _therapist.Email ?? "";
                LicenseNumberTextBox.Text = _therapist.LicenseNumber ?? "";
                EducationTextBox.Text = _therapist.Education ?? "";
                BioTextBox.Text = _therapist.Bio ?? "";
                SessionFeeNumeric.Value = (double)_therapist.DefaultSessionFee;
                // SelectDuration maps a stored duration that is not offered to 45 minutes or to
                // the nearest listed option.
                SelectDuration(_therapist.DefaultSessionDurationMinutes);
                IsActiveCheckBox.IsChecked = _therapist.IsActive;
                // The username falls back to the mobile number, then to an empty string.
                UsernameTextBox.Text = _therapist.Username ?? _therapist.Mobile ?? "";
                LoadProfileImage(_therapist.ProfileImagePath);
                SelectSpecialtyByTag(_therapist.Specialty);
                // مقدار فعلی compatible fallback بود و برای پرهیز از تغییر ناخواسته هنگام
                // ذخیره‌نشدن دیالوگ، فقط پس از load موفق از مرجع تازه تکمیل می‌شود.
                await LoadClinicWideShareDefaultAsync();
                // The therapist's stored percent overrides the clinic default written just before,
                // unless the user has already edited the field. If it cannot be read, the clinic
                // default is reapplied and the banner shows that percent.
                try { WriteClinicShare(await _therapistService.GetCurrentCommissionAsync(_therapist.Id)); }
                catch (Exception)
                {
                    // هیچ رکورد مالی در این مسیر نوشته نمی‌شود.
                    ApplyClinicWideShareDefault();
                    ShowError($"درصد فعلی سهم کلینیک برای این درمانگر دریافت نشد؛ به‌طور موقت به پیش‌فرض کلینیک " +
                              $"(٪{_clinicWideSharePercent:0}) بازگشت داده شد. " +
                              "پیش از ذخیره، مقدار درست «درصد سهم کلینیک» را بررسی/اصلاح کنید.");
                }
                // Loads the therapist's own second rate after the primary percent, so the
                // same-rate check compares it with the loaded values.
                await LoadSecondRateAsync(_therapist.Id);

                DocumentsSection.Visibility = Visibility.Visible;
                // Document load errors are ignored so that the rest of initialization still
                // completes.
                try { await LoadDocumentsAsync(); }
                catch
                {
                    // Keep the advertised form lifecycle: a document-list failure never hides an
                    // otherwise successful async initialization task from the admin page.
                }
                // Edit mode opens the advanced section and hides Save-and-add-next, which is used
                // only for creating.
                SetAdvancedExpanded(true);
                SaveAndAddNextButton.Visibility = Visibility.Collapsed;
                PasswordLabel.Text = "رمز عبور جدید (اختیاری)";
                PasswordHintText.Text = "برای بازنشانی رمز این درمانگر، رمز جدید را وارد کنید " +
                                        "(حداقل ۸ کاراکتر و متفاوت با " +
                                        "۱۲۳۴۵۶۷۸۹). اگر خالی بماند، رمز فعلی بدون تغییر می‌ماند.";
                SaveButton.IsEnabled = true;
            }
            else
            {
                HeaderTitle.Text = "افزودن درمانگر جدید";
                AvatarText.Text = "د";
                SaveAndAddNextButton.Visibility = Visibility.Visible;
                SaveButton.Content = "💾 ذخیره و بستن";
                PasswordLabel.Text = "رمز عبور";
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordBox.Clear();
                PasswordTextBox.Visibility = Visibility.Visible;
                // Prefills the same default password that TrySaveAsync falls back to when the box
                // is left blank.
                PasswordTextBox.Text = "123456789";
                    // In create mode the defaults load last, after the UI is set up; this also
                    // fetches the clinic's default second rate.
                    await LoadClinicWideShareDefaultAsync();
                }
            }
            catch (Exception)
            {
                // Any failure outside the inner catches leaves the clinic-share field at the
                // clinic-wide default and shows a banner.
                ApplyClinicWideShareDefault();
                ShowError("بارگذاری فرم درمانگر کامل نشد. درصد سهم کلینیک روی پیش‌فرض کلینیک است؛ پیش از ذخیره بررسی کنید.");
            }
        }

        /// <summary>
        /// OnLoad caching reads the whole image during EndInit, so the file is not kept open. A
        /// missing path, an empty path or a decode failure all fall back to the initials avatar.
        /// </summary>
        private void LoadProfileImage(string? imagePath)
        {
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                try
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                    bitmap.EndInit();
                    ProfileImageBrush.ImageSource = bitmap;
                    ProfileImageBorder.Visibility = Visibility.Visible;
                    AvatarBorder.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    ProfileImageBorder.Visibility = Visibility.Collapsed;
                    AvatarBorder.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ProfileImageBorder.Visibility = Visibility.Collapsed;
                AvatarBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles changes to both the mobile and national ID boxes. For example, mobile " 55 "
        /// sets the username to "55", and an empty mobile with national ID "12" sets "12". Once the
        /// user has typed in the username box, auto-fill stops.
        /// </summary>
        private void NationalIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // تا وقتی کاربر نام کاربری را دستی تغییر نداده، از موبایل یا در نبود آن از کد ملی پر می‌شود.
            if (_usernameTouched) return;
            UsernameTextBox.Text = string.IsNullOrWhiteSpace(MobileTextBox.Text)
                ? NationalIdTextBox.Text?.Trim() ?? ""
                : MobileTextBox.Text.Trim();
        }

        /// <summary>
        /// Shows only a preview; the file is copied at save time through SaveProfileImageAsync.
        /// </summary>
        private void Avatar_Click(object sender, MouseButtonEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب تصویر پروفایل",
                Filter = "تصاویر|*.jpg;*.jpeg;*.png;*.bmp|همه فایل‌ها|*.*",
                Multiselect = false
            };
            // Parent-less native file dialogs are visible but non-modal. Temporarily lower this
            // app-owned topmost window, then ShowDialog(this) supplies modal ownership.
            var parentWasTopmost = Topmost;
            Topmost = false;
            bool? result = dialog.ShowDialog(this);
            Topmost = parentWasTopmost;

            // On success the preview replaces the initials avatar. A decode error is reported in a
            // message dialog.
            if (result == true)
            {
                try
                {
                    _selectedProfileImagePath = dialog.FileName;
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(dialog.FileName, UriKind.Absolute);
                    bitmap.EndInit();
                    ProfileImageBrush.ImageSource = bitmap;
                    ProfileImageBorder.Visibility = Visibility.Visible;
                    AvatarBorder.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    MessageDialog.ShowError("خطا در بارگیری تصویر: " + ex.Message, "خطا", null);
                }
            }
        }

        /// <summary>
        /// Needs both a file service and an existing therapist. It replaces the collection, rebinds
        /// the list and updates the empty-state text. Any error leaves the previous list in place.
        /// </summary>
        private async Task LoadDocumentsAsync()
        {
            if (_fileService == null || _therapist == null) return;
            try
            {
                var docs = await _fileService.GetTherapistDocumentsAsync(_therapist.Id);
                _documents = new ObservableCollection<TherapistDocument>(docs);
                DocumentsList.ItemsSource = _documents;
                NoDocumentsText.Visibility = _documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Shows the free-text box only for the item tagged "custom". The null checks cover the
        /// event firing before both controls exist.
        /// </summary>
        private void SpecialtyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomSpecialtyTextBox == null || SpecialtyComboBox == null) return;

            var selected = SpecialtyComboBox.SelectedItem as ComboBoxItem;
            var tag = selected?.Tag?.ToString();

            if (tag == "custom")
            {
                CustomSpecialtyTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                CustomSpecialtyTextBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Matches in three steps. An empty value selects the first item. An exact tag match
        /// selects that item. Otherwise the custom item is chosen, and its text box shows the label
        /// that ClinicOptions.TherapistSpecialtyDisplay gives for the stored code. If there is no
        /// custom item, the first item is selected.
        /// </summary>
        private void SelectSpecialtyByTag(string? specialty)
        {
            if (string.IsNullOrEmpty(specialty))
            {
                SpecialtyComboBox.SelectedIndex = 0;
                if (CustomSpecialtyTextBox != null)
                {
                    CustomSpecialtyTextBox.Visibility = Visibility.Collapsed;
                }
                return;
            }

            foreach (ComboBoxItem item in SpecialtyComboBox.Items)
            {
                if (item.Tag?.ToString() == specialty)
                {
                    SpecialtyComboBox.SelectedItem = item;
                    if (CustomSpecialtyTextBox != null)
                    {
                        CustomSpecialtyTextBox.Visibility = Visibility.Collapsed;
                    }
                    return;
                }
            }

            // Stored values are English DB codes; show the actual Persian label in this dialog.
            foreach (ComboBoxItem item in SpecialtyComboBox.Items)
            {
                if (item.Tag?.ToString() == "custom")
                {
                    SpecialtyComboBox.SelectedItem = item;
                    CustomSpecialtyTextBox.Text = ClinicManager.Core.Enums.ClinicOptions.TherapistSpecialtyDisplay(specialty);
                    CustomSpecialtyTextBox.Visibility = Visibility.Visible;
                    return;
                }
            }

            SpecialtyComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the tag of a fixed item and the trimmed text for "custom". It returns null when
        /// nothing is selected, when the item has no tag, or when the custom text is blank.
        /// </summary>
        private string? GetSelectedSpecialty()
        {
            if (SpecialtyComboBox.SelectedItem is not ComboBoxItem selected || selected.Tag == null)
            {
                return null;
            }

            var tag = selected.Tag.ToString();
            if (tag == "custom")
            {
                var customValue = CustomSpecialtyTextBox.Text?.Trim();
                return string.IsNullOrWhiteSpace(customValue) ? null : customValue;
            }

            return tag;
        }

        /// <summary>
        /// Keeps the avatar letter in step with the first character of the first name; an empty
        /// name keeps the previous letter.
        /// </summary>
        private void OnFieldChanged(object? sender, TextChangedEventArgs e)
        {
            ValidateForm();

            if (!string.IsNullOrEmpty(FirstNameTextBox.Text))
            {
                AvatarText.Text = FirstNameTextBox.Text[0].ToString();
            }
        }

        /// <summary>
        /// Enables both save buttons only when first name, last name and mobile are non-blank.
        /// Username and password rules are checked later, in TrySaveAsync. Each call also hides
        /// both banners.
        /// </summary>
        private void ValidateForm()
        {
            bool isValid = !string.IsNullOrWhiteSpace(FirstNameTextBox.Text) &&
                           !string.IsNullOrWhiteSpace(LastNameTextBox.Text) &&
                           !string.IsNullOrWhiteSpace(MobileTextBox.Text);

            SaveButton.IsEnabled = isValid;
            SaveAndAddNextButton.IsEnabled = isValid;
            HideError();
            HideSuccess();
        }

        // ───── تعرفه واقعی بر اساس مدت درمان ─────
        // گزینه‌ها از SessionDurations.Options می‌آیند. مقدار موجود درمانگر اگر
        // خارج از الگو باشد به نزدیک‌ترین گزینه برگردانده می‌شود.
        private void PopulateDurationOptions()
        {
            // Runs only once, because a non-empty combo means the options were already added;
            // repeated calls therefore never duplicate items. The initial selection is 45 minutes.
            if (SessionDurationCombo == null || SessionDurationCombo.Items.Count > 0) return;
            foreach (var m in ClinicManager.Core.Scheduling.SessionDurations.Options)
            {
                SessionDurationCombo.Items.Add(new ComboBoxItem
                {
                    Content = PersianCalendarHelper.ToPersianDigits(m) + " دقیقه",
                    Tag = m,
                    HorizontalContentAlignment = HorizontalAlignment.Right
                });
            }
            SelectDuration(45);
        }

        /// <summary>
        /// An invalid value becomes 45 before matching. If the value has no matching item,
        /// NearestOption picks the closest listed duration. The fee label is refreshed on every
        /// path once the combo exists.
        /// </summary>
        private void SelectDuration(int minutes)
        {
            if (SessionDurationCombo == null) return;
            var wanted = ClinicManager.Core.Scheduling.SessionDurations.IsValid(minutes) ? minutes : 45;
            foreach (ComboBoxItem it in SessionDurationCombo.Items)
                if (it.Tag is int t && t == wanted) { SessionDurationCombo.SelectedItem = it; UpdateSessionFeeLabel(); return; }
            // اگر مقدار قدیمی در preset نبود، به نزدیک‌ترین گزینه معتبر برگردان
            var nearest = ClinicManager.Core.Scheduling.SessionDurations.NearestOption(wanted);
            foreach (ComboBoxItem it in SessionDurationCombo.Items)
                if (it.Tag is int t2 && t2 == nearest) { SessionDurationCombo.SelectedItem = it; break; }
            UpdateSessionFeeLabel();
        }

        /// <summary>
        /// Falls back to 45 when nothing is selected or the tag is not an int, so saving always has
        /// a duration.
        /// </summary>
        private int GetSelectedDurationMinutes()
        {
            return SessionDurationCombo?.SelectedItem is ComboBoxItem it && it.Tag is int t ? t : 45;
        }

        private void SessionDurationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSessionFeeLabel();
        }

        private void UpdateSessionFeeLabel()
        {
            if (SessionFeeLabel == null) return;
            var mins = GetSelectedDurationMinutes();
            SessionFeeLabel.Text = $"تعرفه پیش‌فرض جلسه {PersianCalendarHelper.ToPersianDigits(mins)} دقیقه‌ای (تومان)";
        }

        /// <summary>
        /// Together with the inner text box hook, any value change not made by WriteClinicShare
        /// marks the percent as chosen by the user.
        /// </summary>
        private void ClinicShareNumeric_ValueChanged(object sender, HandyControl.Data.FunctionEventArgs<double> e)
        {
            // نوشتن برنامه‌ای درصد fallback نباید مبنای «کاربر تصمیم گرفت» شود.
            if (!_isWritingClinicShare) _clinicShareTouchedByUser = true;
        }

        /// <summary>
        /// Edit mode reads the masked box and create mode reads the plain box, matching the
        /// visibility set during initialization.
        /// </summary>
        private string GetEnteredPassword()
        {
            return (_isEditMode ? PasswordBox.Password : PasswordTextBox.Text) ?? string.Empty;
        }

        private void AdvancedToggle_Click(object sender, RoutedEventArgs e)
        {
            SetAdvancedExpanded(!_advancedExpanded);
        }

        /// <summary>
        /// Keeps the flag, panel visibility and button caption consistent; the collapsed caption
        /// lists what the section holds.
        /// </summary>
        private void SetAdvancedExpanded(bool expanded)
        {
            _advancedExpanded = expanded;
            AdvancedPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            AdvancedToggleButton.Content = expanded
                ? "▲  پنهان‌کردن اطلاعات تکمیلی"
                : "▼  اطلاعات تکمیلی (اختیاری) — ایمیل، کد ملی، تعرفه، حساب کاربری، مدارک";
        }

        /// <summary>
        /// Without a new selection or a file service, this returns the therapist's stored path,
        /// which is null in create mode. Otherwise it copies the file under Therapists/{id}. The
        /// new name is "profile_", then the clinic clock formatted yyyyMMddHHmmss in the invariant
        /// culture, then the original extension. A copy failure also returns the stored path.
        /// </summary>
        private async Task<string?> SaveProfileImageAsync(int therapistId)
        {
            if (string.IsNullOrEmpty(_selectedProfileImagePath) || _fileService == null)
                return _therapist?.ProfileImagePath;

            try
            {
                var ext = Path.GetExtension(_selectedProfileImagePath);
                var newFileName = $"profile_{ClinicManager.Core.Time.ClinicClock.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}{ext}";
                return await _fileService.SaveFileAsync(_selectedProfileImagePath, $"Therapists/{therapistId}", "profile", newFileName);
            }
            catch { return _therapist?.ProfileImagePath; }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Closes only when TrySaveAsync returns a therapist. On failure the dialog stays open
            // with the error banner.
            if (await TrySaveAsync() is not null)
            {
                SaveCompleted = true;
                SetDialogResultAndClose(true);
            }
        }

        private async void SaveAndAddNext_Click(object sender, RoutedEventArgs e)
        {
            // Stays open after a save. The name comes from the returned entity, and the reset
            // clears the form for the next entry.
            var saved = await TrySaveAsync();
            if (saved is null) return;
            SaveCompleted = true;
            _addedCount++;
            var savedName = saved.FullName;
            ResetForNextEntry();
            ShowSuccess($"«{savedName}» ذخیره شد ({_addedCount} نفر در این جلسه). فرم آماده نفر بعدی است.");
            HeaderSubtitle.Text = $"{_addedCount} نفر ثبت شد — نفر بعدی را وارد کنید";
        }

        /// <summary>اعتبارسنجی + ذخیره مشترک. در خطا null برمی‌گرداند و پیام نمایش می‌دهد.</summary>
        private async Task<Therapist?> TrySaveAsync()
        {
            // The checks run in field order and stop at the first failure, focusing that field.
            // Nothing is sent to a service until all of them pass.
            if (string.IsNullOrWhiteSpace(FirstNameTextBox.Text)) { ShowError("نام الزامی است"); FirstNameTextBox.Focus(); return null; }
            if (string.IsNullOrWhiteSpace(LastNameTextBox.Text)) { ShowError("نام خانوادگی الزامی است"); LastNameTextBox.Focus(); return null; }
            if (string.IsNullOrWhiteSpace(MobileTextBox.Text)) { ShowError("شماره موبایل الزامی است"); MobileTextBox.Focus(); return null; }
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text)) { ShowError("نام کاربری (موبایل یا کد ملی) الزامی است"); UsernameTextBox.Focus(); return null; }

            // پیش از نمایش loading و فراخوانی سرویس: رمز واردشده در بازنشانی، یا رمز غیرپیش‌فرض
            // در ایجاد، باید سیاست رمز عبور را رعایت کند. خالی‌گذاشتن رمز در ویرایش مجاز می‌ماند.
            var typedPassword = GetEnteredPassword();
            // In edit mode, any non-blank password is validated. In create mode, a password is
            // validated only when it differs from the default, so the prefilled default passes. A
            // blank password skips the check.
            if (!string.IsNullOrWhiteSpace(typedPassword)
                && (_isEditMode || !PasswordChangePolicy.IsDefaultPassword(typedPassword)))
            {
                var passwordError = PasswordChangePolicy.ValidateNewPassword(typedPassword, typedPassword);
                if (passwordError != null)
                {
                    ShowError(passwordError);
                    SetAdvancedExpanded(true);
                    if (_isEditMode) PasswordBox.Focus(); else PasswordTextBox.Focus();
                    return null;
                }
            }

            // Shows the overlay and disables both buttons so a second click cannot start a
            // parallel save. The catch re-enables them; after Save-and-add-next, ResetForNextEntry
            // calls ValidateForm, which leaves them disabled until the required fields are filled
            // again.
            LoadingOverlay.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = false;
            SaveAndAddNextButton.IsEnabled = false;

            try
            {
                // The primary service takes the fee, duration and clinic-share percent from the
                // form. The separate second value is passed only when the same-rate box is not
                // ticked.
                var servicesJson = ServicesEditor.BuildCatalog(
                    primaryFee: (decimal)SessionFeeNumeric.Value,
                    primaryDuration: GetSelectedDurationMinutes(),
                    primaryRate: (decimal)ClinicShareNumeric.Value,
                    // نرخ جدا فقط وقتی نوشته می‌شود که تیک «همان سهم کلینیک» برداشته شده باشد؛
                    // در غیر این حالت null می‌نویسیم.
                    primarySecond: SameRateCheckBox?.IsChecked == true
                        ? null : (decimal?)SelfBookedShareNumeric.Value);

                Therapist? therapist;

                // Edit path: it writes into the loaded instance, saves it, then writes commission
                // and the login user. An exception part-way leaves the instance holding the new
                // values.
                if (_isEditMode && _therapist != null)
                {
                    _therapist.FirstName = FirstNameTextBox.Text.Trim();
                    _therapist.TherapyServicesJson = servicesJson;
                    _therapist.LastName = LastNameTextBox.Text.Trim();
                    _therapist.Mobile = MobileTextBox.Text.Trim();
                    _therapist.NationalId = string.IsNullOrWhiteSpace(NationalIdTextBox.Text) ? null : NationalIdTextBox.Text.Trim();
                    _therapist.Email = string.IsNullOrWhiteSpace(EmailTextBox.Text) ? null : EmailTextBox.Text.Trim();
                    _therapist.Specialty = GetSelectedSpecialty();
                    _therapist.LicenseNumber = string.IsNullOrWhiteSpace(LicenseNumberTextBox.Text) ? null : LicenseNumberTextBox.Text.Trim();
                    _therapist.Education = string.IsNullOrWhiteSpace(EducationTextBox.Text) ? null : EducationTextBox.Text.Trim();
                    _therapist.Bio = string.IsNullOrWhiteSpace(BioTextBox.Text) ? null : BioTextBox.Text.Trim();
                    _therapist.DefaultSessionFee = (decimal)SessionFeeNumeric.Value;
                    _therapist.DefaultSessionDurationMinutes = GetSelectedDurationMinutes();
                    _therapist.IsActive = IsActiveCheckBox.IsChecked ?? true;
                    _therapist.UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now;
                    _therapist.Username = string.IsNullOrWhiteSpace(UsernameTextBox.Text) ? null : UsernameTextBox.Text.Trim();
                    // Login is always enabled on save in both paths.
                    _therapist.CanLogin = true;
                    // The hash is replaced only when a password was typed; otherwise the stored
                    // hash stays.
                    if (!string.IsNullOrWhiteSpace(typedPassword))
                        _therapist.PasswordHash = _userService.HashPassword(typedPassword);
                    // مسیر فایل قبل از ذخیره رکورد حل می‌شود تا DB هرگز مقدار خالی/قدیمی
                    // برای تصویر جدید نداشته باشد.
                    _therapist.ProfileImagePath = await SaveProfileImageAsync(_therapist.Id);
                    await _therapistService.UpdateAsync(_therapist);

                    // درصد فقط وقتی ثبت می‌شود که با مقدار فعلی یا نرخ دوم بارگذاری‌شده متفاوت باشد.
                    var current = await _therapistService.GetCurrentCommissionAsync(_therapist.Id);
                    var requestedSecond = SelectedSecondRate;
                    // For example, a stored 30, a field value of 30 and an unchanged second rate
                    // skip the write. Changing the field to 35, or changing the same-rate box so
                    // SelectedSecondRate differs from the loaded value, adds an entry dated today.
                    if (current != (decimal)ClinicShareNumeric.Value
                        || requestedSecond != _loadedSecondRate)
                    {
                        await _therapistService.SetCommissionAsync(
                            _therapist.Id,
                            (decimal)ClinicShareNumeric.Value,
                            ClinicManager.Core.Time.ClinicClock.Today,
                            "تغییر درصد",
                            createdByUserId: null,
                            updateSelfBooked: true,
                            selfBookedClinicSharePercent: requestedSecond);
                    }

                    // Null tells the user sync that no new password was given.
                    var therapistPassword = string.IsNullOrWhiteSpace(typedPassword) ? null : typedPassword;
                    await _userService.SyncTherapistUserAsync(_therapist, plainPassword: therapistPassword);
                    therapist = _therapist;
                }
                else
                {
                    // Create path: a blank password field falls back to the default for both the
                    // hash and the user sync.
                    var newTherapist = new Therapist
                    {
                        TherapyServicesJson = servicesJson,
                        FirstName = FirstNameTextBox.Text.Trim(),
                        LastName = LastNameTextBox.Text.Trim(),
                        Mobile = MobileTextBox.Text.Trim(),
                        NationalId = string.IsNullOrWhiteSpace(NationalIdTextBox.Text) ? null : NationalIdTextBox.Text.Trim(),
                        Email = string.IsNullOrWhiteSpace(EmailTextBox.Text) ? null : EmailTextBox.Text.Trim(),
                        Specialty = GetSelectedSpecialty(),
                        LicenseNumber = string.IsNullOrWhiteSpace(LicenseNumberTextBox.Text) ? null : LicenseNumberTextBox.Text.Trim(),
                        Education = string.IsNullOrWhiteSpace(EducationTextBox.Text) ? null : EducationTextBox.Text.Trim(),
                        Bio = string.IsNullOrWhiteSpace(BioTextBox.Text) ? null : BioTextBox.Text.Trim(),
                        DefaultSessionFee = (decimal)SessionFeeNumeric.Value,
                        DefaultSessionDurationMinutes = GetSelectedDurationMinutes(),
                        IsActive = IsActiveCheckBox.IsChecked ?? true,
                        CreatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                        UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                        Username = string.IsNullOrWhiteSpace(UsernameTextBox.Text) ? null : UsernameTextBox.Text.Trim(),
                        CanLogin = true,
                        PasswordHash = _userService.HashPassword(string.IsNullOrWhiteSpace(typedPassword) ? "123456789" : typedPassword)
                    };

                    // The ??= reuses a therapist created by an earlier attempt whose later steps
                    // threw, so a retry does not create a duplicate. A retry continues with that
                    // stored entity as it was created, not with the newly built object. The field
                    // is cleared only after every step succeeds.
                    var savedTherapist = _createdTherapist ??= await _therapistService.CreateAsync(newTherapist);

                    // بعد از create، savedTherapist.Id مقدار DB را دارد.
                    if (!string.IsNullOrEmpty(_selectedProfileImagePath))
                    {
                        // The image is copied only after CreateAsync, because the target folder
                        // uses the database id. A second UpdateAsync then stores the path.
                        savedTherapist.ProfileImagePath = await SaveProfileImageAsync(savedTherapist.Id);
                        await _therapistService.UpdateAsync(savedTherapist);
                    }

                    // A new therapist always gets an initial commission entry dated today, along
                    // with the chosen second rate.
                    await _therapistService.SetCommissionAsync(
                        savedTherapist.Id,
                        (decimal)ClinicShareNumeric.Value,
                        ClinicManager.Core.Time.ClinicClock.Today,
                        "درصد اولیه",
                        createdByUserId: null,
                        updateSelfBooked: true,
                        selfBookedClinicSharePercent: SelectedSecondRate);

                    var therapistPassword = string.IsNullOrWhiteSpace(typedPassword) ? "123456789" : typedPassword;
                    await _userService.SyncTherapistUserAsync(savedTherapist, plainPassword: therapistPassword);
                    therapist = savedTherapist;
                    _createdTherapist = null;
                }

                // Exposed for the caller; with Save-and-add-next it holds the most recently saved
                // therapist.
                ResultTherapist = therapist;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return therapist;
            }
            catch (Exception ex)
            {
                // Any failure shows the message, removes the overlay and re-enables both buttons
                // so the user can retry.
                ShowError("خطا در ذخیره: " + ex.Message);
                LoadingOverlay.Visibility = Visibility.Collapsed;
                SaveButton.IsEnabled = true;
                SaveAndAddNextButton.IsEnabled = true;
                return null;
            }
        }

        /// <summary>پاک‌کردن مرحله‌ای برای افزودن نفر بعدی — پیام موفقیت ذخیره باقی می‌ماند.</summary>
        private void ResetForNextEntry()
        {
            // Clears the entry fields but not the success banner that the caller shows afterwards.
            FirstNameTextBox.Clear();
            LastNameTextBox.Clear();
            MobileTextBox.Clear();
            NationalIdTextBox.Clear();
            EmailTextBox.Clear();
            LicenseNumberTextBox.Clear();
            EducationTextBox.Clear();
            BioTextBox.Clear();
            SpecialtyComboBox.SelectedIndex = 0;
            if (CustomSpecialtyTextBox != null)
            {
                CustomSpecialtyTextBox.Clear();
                CustomSpecialtyTextBox.Visibility = Visibility.Collapsed;
            }
            SessionFeeNumeric.Value = 500000;
            // Each new therapist starts with an empty services catalog.
            ServicesEditor.LoadCatalog(null); // هر درمانگر تعریف خدمات جداگانه دارد.
            SelectDuration(45);
            ApplyClinicWideShareDefault();
            // Resetting the flag lets the username be filled from the mobile or national ID again
            // for the next entry.
            _usernameTouched = false;
            UsernameTextBox.Clear();
            PasswordBox.Clear();
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordTextBox.Text = "123456789";
            IsActiveCheckBox.IsChecked = true;
            _selectedProfileImagePath = null;
            ProfileImageBorder.Visibility = Visibility.Collapsed;
            AvatarBorder.Visibility = Visibility.Visible;
            AvatarText.Text = "د";
            // Collapses the advanced section and revalidates; the empty required fields disable
            // both save buttons, and focus returns to the first name.
            SetAdvancedExpanded(false);
            ValidateForm();
            FirstNameTextBox.Focus();
        }

        private async void UploadDocument_Click(object sender, RoutedEventArgs e)
        {
            // Documents need a saved therapist id, so in create mode a toast asks the user to save
            // first.
            if (_fileService == null || _therapist == null)
            {
                ClinicManager.App.Services.ToastService.Info("ابتدا درمانگر را ذخیره کنید، سپس مدارک را آپلود کنید.", null);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "انتخاب مدرک",
                Filter = "تصاویر و PDF|*.jpg;*.jpeg;*.png;*.pdf|همه فایل‌ها|*.*",
                Multiselect = false
            };

            // Same owner handling as Avatar_Click: the window drops Topmost while the native
            // dialog is open and restores it afterwards.
            var parentWasTopmost = Topmost;
            Topmost = false;
            bool? result = dialog.ShowDialog(this);
            Topmost = parentWasTopmost;

            if (result == true)
            {
                try
                {
                    var fileInfo = new FileInfo(dialog.FileName);
                    // 20971520 bytes is 20 × 1024 × 1024, the 20 MB limit the warning mentions.
                    // Larger files are refused before the type dialog opens.
                    if (fileInfo.Length > 20971520)
                    {
                        ClinicManager.App.Services.ToastService.Warning("حجم فایل بیش از ۲۰ مگابایت است. لطفاً فایل کوچک‌تری انتخاب کنید.", null);
                        return;
                    }

                    var fileName = Path.GetFileName(dialog.FileName);

                    // Cancelling the type dialog uploads nothing.
                    var typeDialog = new DocumentTypeDialog { Owner = this };
                    if (typeDialog.ShowDialog() == true)
                    {
                        LoadingOverlay.Visibility = Visibility.Visible;
                        var doc = await _fileService.UploadTherapistDocumentAsync(
                            _therapist.Id, dialog.FileName, fileName, typeDialog.SelectedType, typeDialog.Description);
                        // The returned document is appended to the bound list without reloading
                        // it.
                        _documents.Add(doc);
                        NoDocumentsText.Visibility = Visibility.Collapsed;
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    MessageDialog.ShowError("خطا در آپلود: " + ex.Message, "خطا", null);
                }
            }
        }

        private void ViewDocument_Click(object sender, RoutedEventArgs e)
        {
            // The document comes from the button's Tag, which the list template is expected to
            // bind; anything else is ignored.
            if (sender is Button btn && btn.Tag is TherapistDocument doc && _fileService != null)
            {
                try { _fileService.OpenFile(doc.FilePath); }
                catch (Exception ex) { MessageDialog.ShowError("خطا در باز کردن فایل: " + ex.Message, "خطا", null); }
            }
        }

        private async void DeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TherapistDocument doc && _fileService != null)
            {
                // Deletion needs a confirmation, and the item is removed from the list only after
                // the service delete succeeds.
                if (MessageDialog.ShowConfirmResult($"آیا از حذف \"{doc.FileName}\" مطمئن هستید؟", "تایید حذف", null) == MessageBoxResult.Yes)
                {
                    try
                    {
                        await _fileService.DeleteTherapistDocumentAsync(doc.Id);
                        _documents.Remove(doc);
                        NoDocumentsText.Visibility = _documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    }
                    catch (Exception ex) { MessageDialog.ShowError("خطا در حذف: " + ex.Message, "خطا", null); }
                }
            }
        }

        /// <summary>
        /// The error and success banners exclude each other: showing one hides the other.
        /// </summary>
        private void ShowError(string message)
        {
            HideSuccess();
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void ShowSuccess(string message)
        {
            HideError();
            SuccessText.Text = message;
            SuccessBorder.Visibility = Visibility.Visible;
        }

        private void HideSuccess()
        {
            SuccessBorder.Visibility = Visibility.Collapsed;
        }

        private void SetDialogResultAndClose(bool result)
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog. The catch lets Close still run in that case.
            try { this.DialogResult = result; } catch (InvalidOperationException) { }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel reports true if any save succeeded earlier, so the caller can still refresh
            // its list.
            SetDialogResultAndClose(SaveCompleted);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            SetDialogResultAndClose(SaveCompleted);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so it is called only while the button
            // is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
