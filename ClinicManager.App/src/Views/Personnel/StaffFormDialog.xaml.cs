/*
 * Creates or edits a staff record together with its linked login account, and in edit mode manages
 * that person's documents. The constructor takes any service not passed in from App.Current. It
 * builds the section checklist from the stored selection and switches the password input between a
 * visible text box for new records and a masked box for edits. TrySaveAsync validates the form and
 * copies the fields onto the edited Staff or a new one. It then either updates the record and
 * syncs its user, or creates the record with a login. The document handlers keep the bound
 * _documents collection and the empty-state text in step with each service call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Personnel
{
    /// <summary>
    /// پنجره ثبت و ویرایش پرسنل
    /// </summary>
    public partial class StaffFormDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// آیتم تیک بخش در فهرست دسترسی سفارشی. IsSelected با تغییر فوری
        /// می‌کشد تا شمارشگر پایین لیست همزمان به‌روز شود.
        /// </summary>
        public sealed class SectionChoice : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Key is the identifier written into AllowedSections by SelectedSectionsJson; Label is
            /// the display text taken from ClinicSections.Catalog.
            /// </summary>
            public string Key { get; init; } = string.Empty;
            public string Label { get; init; } = string.Empty;

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Assigning the current value raises no PropertyChanged, so "select all" over
                    // items that are already ticked sends no redundant notifications.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        private readonly IStaffService _staffService;
        private readonly IUserService _userService;
        private readonly IFileService _fileService;
        /// <summary>
        /// In edit mode TrySaveAsync writes the form values onto this same instance before any
        /// service call, so a failed save still leaves the caller's object holding the edited
        /// values.
        /// </summary>
        private readonly Staff? _editingStaff;
        private readonly bool _isEditMode;
        /// <summary>
        /// LoadDocumentsAsync replaces this collection and rebinds DocumentsList; the upload and
        /// delete handlers then add to it and remove from it.
        /// </summary>
        private ObservableCollection<StaffDocument> _documents = [];
        /// <summary>
        /// Setting textBox.Text inside MoneyTextBox_TextChanged raises TextChanged again; while
        /// this flag is set, that nested call returns at once instead of reformatting recursively.
        /// </summary>
        private bool _isFormattingMoney;

        /// <summary>فهرست تیک بخش‌ها (کاربر «سفارشی» و شغل از راه دور).</summary>
        private readonly ObservableCollection<SectionChoice> _sections = [];

        public StaffFormDialog(Staff? staff = null, IStaffService? staffService = null, IUserService? userService = null, IFileService? fileService = null)
        {
            InitializeComponent();

            _staffService = staffService ?? App.Current.GetService<IStaffService>();
            _userService = userService ?? App.Current.GetService<IUserService>();
            _fileService = fileService ?? App.Current.GetService<IFileService>();
            _editingStaff = staff;
            // Edit mode is fixed once here from whether a staff was passed; every later branch on
            // mode reads this field.
            _isEditMode = staff != null;

            // Build the section checklist from the stored selection.
            BuildSectionList(staff?.AllowedSections);

            // Username is auto-synced from mobile
            UsernameBox.IsReadOnly = true;
            // Username mirrors the trimmed mobile on every keystroke. In edit mode LoadStaffData
            // sets MobileBox, which fires this, but then overwrites UsernameBox with the stored
            // username; on save, Username is always set from the mobile anyway.
            MobileBox.TextChanged += (s, e) => UsernameBox.Text = MobileBox.Text?.Trim() ?? "";

            if (_isEditMode)
            {
                // در ویرایش رمز را آشکار نشان نمی‌دهیم و امکان تغییر اختیاری می‌دهیم
                PasswordTextBox.Text = string.Empty;
                // Edit mode shows the masked PasswordBox empty, and GetEnteredPassword reads from
                // it. A blank entry becomes a null password in TrySaveAsync.
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Password = string.Empty;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordLabel.Text = "رمز عبور جدید (اختیاری)";
                PasswordHintText.Text = "اگر خالی بماند، رمز فعلی تغییر نمی‌کند — حداقل ۸ کاراکتر.";
                this.DialogTitle.Text = "ویرایش پرسنل";
                LoadStaffData();

                // Show documents section
                DocumentsSection.Visibility = Visibility.Visible;
                // Fire-and-forget load, so the constructor does not wait; LoadDocumentsAsync
                // catches its own exceptions.
                _ = LoadDocumentsAsync();
            }
            else
            {
                // New staff start with this visible default. TrySaveAsync skips the password
                // policy when the entry counts as the default per
                // PasswordChangePolicy.IsDefaultPassword, and uses the same string if the box is
                // cleared.
                PasswordTextBox.Text = "123456789";
                PasswordTextBox.Visibility = Visibility.Visible;
                PasswordBox.Password = string.Empty;
                PasswordBox.Visibility = Visibility.Collapsed;
            }

            // Set default hire date
            if (!_isEditMode)
                HireDatePicker.SelectedDate = ClinicManager.Core.Time.ClinicClock.Today;
        }

        private void LoadStaffData()
        {
            if (_editingStaff == null) return;

            FirstNameBox.Text = _editingStaff.FirstName;
            LastNameBox.Text = _editingStaff.LastName;
            NationalIdBox.Text = _editingStaff.NationalId;
            MobileBox.Text = _editingStaff.Mobile;
            EmailBox.Text = _editingStaff.Email ?? "";
            AddressBox.Text = _editingStaff.Address ?? "";

            // Select role
            bool roleMatched = false;
            // Looks for the item whose Tag equals the stored Role; roleMatched records whether a
            // predefined role was found.
            foreach (ComboBoxItem item in RoleComboBox.Items)
            {
                if (item.Tag?.ToString() == _editingStaff.Role)
                {
                    RoleComboBox.SelectedItem = item;
                    roleMatched = true;
                    break;
                }
            }
            // نقش سفارشی: عنوان شغلی در فیلد مخصوص + فعال کردن بخش دسترسی سفارشی.
            if (!roleMatched && !string.IsNullOrWhiteSpace(_editingStaff.Role))
            {
                // A non-empty role that matches no tag is treated as a free job title: for
                // example, a stored Role "Lab assistant" selects the "custom" item, puts that text
                // in CustomRoleTextBox and shows the custom-access controls.
                foreach (ComboBoxItem item in RoleComboBox.Items)
                {
                    if (item.Tag?.ToString() == "custom")
                    {
                        RoleComboBox.SelectedItem = item;
                        CustomRoleTextBox.Text = _editingStaff.Role;
                        CustomRoleTextBox.Visibility = Visibility.Visible;
                        if (CustomAccessHint != null) CustomAccessHint.Visibility = Visibility.Visible;
                        if (CustomAccessSection != null) CustomAccessSection.Visibility = Visibility.Visible;
                        break;
                    }
                }
            }

            // Select employment type
            EmploymentTypeComboBox.SelectedIndex = _editingStaff.EmploymentType switch
            {
                "FullTime" => 0,
                "PartTime" => 1,
                "Contract" => 2,
                _ => 0
            };

            HireDatePicker.SelectedDate = _editingStaff.HireDate;
            // Amounts are shown grouped with Persian digits, e.g. 15000000 becomes "15,000,000"
            // rendered in Persian numerals (group separator from the current culture's N0 format).
            BaseSalaryBox.Text = FormatMoney(_editingStaff.BaseSalary);
            HousingAllowanceBox.Text = FormatMoney(_editingStaff.HousingAllowance);
            TransportAllowanceBox.Text = FormatMoney(_editingStaff.TransportAllowance);
            FamilyAllowanceBox.Text = FormatMoney(_editingStaff.FamilyAllowance);
            UsernameBox.Text = _editingStaff.Username ?? "";
            IsActiveCheckBox.IsChecked = _editingStaff.IsActive;
        }

        /// <summary>
        /// Reformats a money box as the user types: converts digits to English, strips commas,
        /// Arabic thousands separators and spaces, parses, regroups with N0 and converts back to
        /// Persian digits. The caret then shifts by the length change, e.g. "1234" with caret 4
        /// becomes "1,234" (length 5), diff 1, caret 5.
        /// </summary>
        private void MoneyTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isFormattingMoney)
                return;

            if (sender is not TextBox textBox)
                return;

            _isFormattingMoney = true;
            try
            {
                int caretIndex = textBox.CaretIndex;
                int originalLength = textBox.Text.Length;
                string digitsOnly = PersianCalendarHelper.ToEnglishDigits(textBox.Text)
                    .Replace(",", "")
                    .Replace("٬", "")
                    .Replace(" ", "")
                    .Trim();

                // Empty input or a lone zero collapses to a Persian zero with the caret after it,
                // so deleting every digit leaves "۰" rather than an empty box.
                if (string.IsNullOrEmpty(digitsOnly) || digitsOnly == "0")
                {
                    textBox.Text = "۰";
                    textBox.CaretIndex = 1;
                    return;
                }

                // Text that does not parse, such as letters, is left exactly as typed; only
                // parsable amounts are regrouped.
                if (decimal.TryParse(digitsOnly, out decimal amount))
                {
                    string formatted = amount.ToString("N0");
                    // Keep Persian digits in the display
                    string localized = PersianCalendarHelper.ToPersianDigits(formatted);
                    
                    textBox.Text = localized;
                    int diff = localized.Length - originalLength;
                    int newCaret = caretIndex + diff;
                    // The shifted caret is clamped to 0..length, since deletions near the start
                    // can push it negative.
                    textBox.CaretIndex = Math.Max(0, Math.Min(newCaret, localized.Length));
                }
            }
            finally
            {
                _isFormattingMoney = false;
            }
        }

        /// <summary>
        /// This overload reads the MoneyBox's Amount and returns 0 for a null box or null amount.
        /// </summary>
        private static decimal ParseMoney(MoneyBox? box)
        {
            return box?.Amount ?? 0m;
        }

        /// <summary>
        /// This overload parses the text the same way the formatter strips it; empty or unparsable
        /// text yields 0, not a validation error.
        /// </summary>
        private static decimal ParseMoney(TextBox textBox)
        {
            string digitsOnly = PersianCalendarHelper.ToEnglishDigits(textBox.Text ?? "")
                .Replace(",", "")
                .Replace("٬", "")
                .Trim();
            return decimal.TryParse(digitsOnly, out decimal value) ? value : 0m;
        }

        private static string FormatMoney(decimal value)
        {
            return PersianCalendarHelper.ToPersianDigits(value.ToString("N0"));
        }

        /// <summary>
        /// Reads whichever input is visible in the current mode: the masked box when editing, the
        /// plain text box when creating.
        /// </summary>
        private string GetEnteredPassword()
        {
            return _isEditMode ? PasswordBox.Password ?? string.Empty : PasswordTextBox.Text ?? string.Empty;
        }

        private void FocusPasswordInput()
        {
            if (_isEditMode)
                PasswordBox.Focus();
            else
                PasswordTextBox.Focus();
        }

        /// <summary>
        /// The dialog closes with DialogResult true only when TrySaveAsync succeeds; on any failure
        /// it stays open with the entered data.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await TrySaveAsync())
                return;

            DialogResult = true;
            Close();
        }

        /// <summary>Validate and persist staff (+ linked login user via UserService); returns true on success.</summary>
        internal async Task<bool> TrySaveAsync()
        {
            // Validation
            if (string.IsNullOrWhiteSpace(FirstNameBox.Text))
            {
                ToastService.Warning("لطفاً نام را وارد کنید");
                FirstNameBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(LastNameBox.Text))
            {
                ToastService.Warning("لطفاً نام خانوادگی را وارد کنید");
                LastNameBox.Focus();
                return false;
            }

            // National ID is optional; only its trimmed length is checked, so empty passes,
            // "12345" fails, and the characters themselves are not checked.
            if (!string.IsNullOrWhiteSpace(NationalIdBox.Text) && NationalIdBox.Text.Trim().Length != 10)
            {
                ToastService.Warning("کد ملی باید ۱۰ رقمی باشد (یا خالی بماند)");
                NationalIdBox.Focus();
                return false;
            }

            // موبایل معتبر اجباری است
            var mobile = MobileBox.Text?.Trim() ?? "";
            // Requires exactly 11 characters starting with 09, e.g. "09121234567"; this value is
            // saved as both Mobile and Username.
            if (!Regex.IsMatch(mobile, @"^09\d{9}$"))
            {
                ToastService.Warning("شماره موبایل معتبر وارد کنید (۱۱ رقم و با ۰۹). همین شماره، نام کاربری ورود است.");
                MobileBox.Focus();
                return false;
            }

            // اجازه تنظیم رمز عبور سفارشی + سیاست رمز
            var enteredPassword = GetEnteredPassword();
            // The policy runs only when a password was entered and either the dialog is editing or
            // the entry is not the default. A blank entry skips it in both modes. The same string
            // is passed as both new and confirmation value.
            if (!string.IsNullOrWhiteSpace(enteredPassword) && (_isEditMode || !ClinicManager.Core.Security.PasswordChangePolicy.IsDefaultPassword(enteredPassword)))
            {
                var pwError = ClinicManager.Core.Security.PasswordChangePolicy.ValidateNewPassword(enteredPassword, enteredPassword);
                if (pwError != null)
                {
                    ToastService.Warning(pwError);
                    FocusPasswordInput();
                    return false;
                }
            }

            try
            {
                Staff staff;

                if (_isEditMode && _editingStaff != null)
                {
                    staff = _editingStaff;
                }
                else
                {
                    staff = new Staff();
                }

                staff.FirstName = FirstNameBox.Text.Trim();
                staff.LastName = LastNameBox.Text.Trim();
                staff.NationalId = NationalIdBox.Text.Trim();
                staff.Mobile = mobile;
                staff.Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();
                staff.Address = string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim();

                // With no role selected, the role falls back to "Secretary".
                var selectedRole = (RoleComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Secretary";
                // نقش سفارشی: عنوان شغلی دلخواه؛ در غیر این صورت نقش انتخاب‌شده.
                if (selectedRole == "custom")
                {
                    var customRole = CustomRoleTextBox.Text?.Trim() ?? "";
                    // This check sits inside the try block, but it returns before any staff field
                    // reaches a service, so nothing is persisted.
                    if (string.IsNullOrWhiteSpace(customRole))
                    {
                        ToastService.Warning("عنوان شغلی را بنویسید یا یک نقش از فهرست انتخاب کنید");
                        CustomRoleTextBox.Focus();
                        return false;
                    }
                    staff.Role = customRole;
                }
                else
                {
                    staff.Role = selectedRole;
                }

                // بخش‌های مجاز: برای نقش سفارشی تیک‌های کاربر؛ برای نقش‌های دیگر null.
                staff.AllowedSections = SelectedSectionsJson(selectedRole);
                // AllowedSections was set just above from SelectedSectionsJson, which gives null
                // for any non-custom role; switching a custom-role person to a listed role
                // therefore clears their stored selection.
                staff.EmploymentType = (EmploymentTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "FullTime";
                // An empty hire date falls back to today's clinic date.
                staff.HireDate = HireDatePicker.SelectedDate ?? ClinicManager.Core.Time.ClinicClock.Today;
                staff.BaseSalary = ParseMoney(BaseSalaryBox);
                staff.HousingAllowance = ParseMoney(HousingAllowanceBox);
                staff.TransportAllowance = ParseMoney(TransportAllowanceBox);
                staff.FamilyAllowance = ParseMoney(FamilyAllowanceBox);
                // The login name is always the validated mobile, whatever UsernameBox shows, and
                // CanLogin is set true on every save.
                staff.Username = mobile;
                staff.CanLogin = true;
                // An indeterminate checkbox (null) counts as active.
                staff.IsActive = IsActiveCheckBox.IsChecked ?? true;

                if (_isEditMode)
                {
                    // The staff row is updated first, then the linked user is synced; a blank
                    // password is passed as null rather than an empty string.
                    await _staffService.UpdateAsync(staff);
                    var syncPassword = !string.IsNullOrWhiteSpace(enteredPassword) ? enteredPassword : null;
                    await _userService.SyncStaffUserAsync(staff, syncPassword);
                    ToastService.Success("اطلاعات پرسنل بروزرسانی شد");
                }
                else
                {
                    // A cleared password box on a new record falls back to the same default shown
                    // in the constructor.
                    var initialPassword = !string.IsNullOrWhiteSpace(enteredPassword) ? enteredPassword : "123456789";
                    await _staffService.CreateWithLoginAsync(staff, initialPassword, _userService);
                    ToastService.Success("پرسنل جدید ایجاد شد");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the service calls is shown as a toast and reported as
                // failure, so the save button's handler keeps the dialog open.
                ToastService.Error($"خطا: {ex.Message}");
                return false;
            }
        }

        /// <summary>نقش سفارشی: نشان دادن فیلد عنوان شغلی و بخش دسترسی.</summary>
        private void RoleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before these named
            // elements exist; the null checks make that early call a no-op.
            if (CustomRoleTextBox == null || RoleComboBox == null)
                return;
            // Only the "custom" tag shows the job-title box and the custom-access hint and
            // section; every other role hides all three.
            bool isCustom = (RoleComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "custom";
            CustomRoleTextBox.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            if (CustomAccessHint != null)
                CustomAccessHint.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            if (CustomAccessSection != null)
                CustomAccessSection.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// فهرست تیک بخش‌ها را می‌سازد؛ بخش‌های انتخاب‌شده تیک می‌خورند.
        /// </summary>
        private void BuildSectionList(string? allowedSectionsJson)
        {
            // Stored keys are matched by exact, case-sensitive comparison. Every catalog entry is
            // listed in catalog order, so a stored key absent from the catalog is dropped.
            var selected = ClinicSections.Parse(allowedSectionsJson).ToHashSet(StringComparer.Ordinal);
            _sections.Clear();
            foreach (var (key, label) in ClinicSections.Catalog)
            {
                _sections.Add(new SectionChoice { Key = key, Label = label, IsSelected = selected.Contains(key) });
            }
            SectionList.ItemsSource = _sections;
            UpdateSectionCount();
        }

        /// <summary>بخش‌های انتخاب‌شده به فرمت JSON؛ برای نقش‌های دیگر null.</summary>
        private string? SelectedSectionsJson(string roleTag)
        {
            if (roleTag != "custom") return null;
            // Selected keys are serialized in catalog order; for the custom role, no ticks
            // produces the serialization of an empty sequence rather than null.
            return ClinicSections.Serialize(_sections.Where(x => x.IsSelected).Select(x => x.Key));
        }

        private void UpdateSectionCount()
        {
            // Does nothing when the count text element is not present.
            if (CustomAccessCount == null) return;
            int count = _sections.Count(x => x.IsSelected);
            // The count is shown in Persian digits, e.g. three ticks give "۳ بخش انتخاب شده است.";
            // zero shows the message that the person sees only their own account.
            CustomAccessCount.Text = count == 0
                ? "هیچ بخشی انتخاب نشده — این فرد فقط حساب خودش را می‌بیند."
                : $"{JalaliDate.ToPersianDigits(count.ToString())} بخش انتخاب شده است.";
        }

        private void SectionCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Raised by each checkbox in the list, so the counter follows individual ticks.
            UpdateSectionCount();
        }

        private void SelectAllSections_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each assignment raises PropertyChanged, so the bound checkboxes update; the count is
            // then recomputed once.
            foreach (var section in _sections) section.IsSelected = true;
            UpdateSectionCount();
        }

        private void ClearSections_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var section in _sections) section.IsSelected = false;
            UpdateSectionCount();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes with DialogResult false and saves nothing; uploads and deletions
            // already made stay in effect because they are sent to the service immediately.
            DialogResult = false;
            Close();
        }

        private async Task LoadDocumentsAsync()
        {
            if (_editingStaff == null) return;

            try
            {
                var list = await _staffService.GetDocumentsAsync(_editingStaff.Id);
                // The list is replaced rather than merged, and ItemsSource is reset because the
                // field now refers to a new collection.
                _documents = new ObservableCollection<StaffDocument>(list);
                DocumentsList.ItemsSource = _documents;
                // The empty-state text is visible exactly when no documents came back.
                NoDocumentsText.Visibility = _documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception)
            {
                // Silently fail — documents are secondary
            }
        }

        private async void UploadDocument_Click(object sender, RoutedEventArgs e)
        {
            // A document needs the staff Id, which exists only for an edited record.
            if (_editingStaff == null)
            {
                ToastService.Warning("ابتدا پرسنل را ذخیره کنید، سپس مدارک را آپلود کنید.");
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "انتخاب مدرک",
                Filter = "تصاویر و PDF|*.jpg;*.jpeg;*.png;*.pdf|همه فایل‌ها|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Size guard: مدارک پرسنل تا ۲۰ مگابایت قابل قبول است.
                    const long maxUploadBytes = 20L * 1024 * 1024;
                    // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; larger files are rejected
                    // before the type dialog opens.
                    var fileInfo = new System.IO.FileInfo(dialog.FileName);
                    if (fileInfo.Length > maxUploadBytes)
                    {
                        ToastService.Warning("حجم فایل بیش از ۲۰ مگابایت است. لطفاً فایل کوچک‌تری انتخاب کنید.");
                        return;
                    }

                    // The type dialog is owned by this window and opens with "Contract"
                    // preselected.
                    var typeDialog = new ClinicManager.App.Views.Shared.DocumentTypeDialog(
                        ClinicManager.App.Views.Shared.DocumentTypeDialog.StaffDocumentTypes, "Contract") { Owner = this };
                    if (typeDialog.ShowDialog() == true)
                    {
                        // The document returned by the service is appended to the bound
                        // collection, so the new row appears without reloading.
                        var doc = await _staffService.UploadDocumentAsync(_editingStaff.Id, dialog.FileName, typeDialog.SelectedType, typeDialog.Description);
                        _documents.Add(doc);
                        NoDocumentsText.Visibility = Visibility.Collapsed;
                        ToastService.Success("مدرک با موفقیت آپلود شد");
                    }
                }
                catch (UnauthorizedAccessException ae)
                {
                    // Access-denied messages are shown as they are; other errors get an
                    // upload-failed prefix.
                    ToastService.Error(ae.Message);
                }
                catch (Exception ex)
                {
                    ToastService.Error($"خطا در آپلود: {ex.Message}");
                }
            }
        }

        private void ViewDocument_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its StaffDocument in Tag; clicks from anything else are
            // ignored.
            if (sender is Button btn && btn.Tag is StaffDocument doc)
            {
                try
                {
                    _fileService.OpenFile(doc.FilePath);
                }
                catch (Exception ex)
                {
                    ToastService.Error($"خطا در باز کردن فایل: {ex.Message}");
                }
            }
        }

        private async void DeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is StaffDocument doc)
            {
                // Only an explicit Yes continues; any other answer leaves the document untouched.
                var result = ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
                    $"آیا از حذف \"{doc.FileName}\" مطمئن هستید؟", "تایید حذف");
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // The row is removed locally only after the service delete succeeds, so a
                    // failure leaves the list unchanged.
                    await _staffService.DeleteDocumentAsync(doc.Id);
                    _documents.Remove(doc);
                    NoDocumentsText.Visibility = _documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (UnauthorizedAccessException ae)
                {
                    ToastService.Error(ae.Message);
                }
                catch (Exception ex)
                {
                    ToastService.Error($"خطا در حذف: {ex.Message}");
                }
            }
        }
    }
}
