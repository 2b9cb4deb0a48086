/*
 * Drives a modal window that creates a new workshop or edits an existing one, and returns the
 * stored result through SavedWorkshop. When the window loads it first fills the category and
 * facilitator lists, and only then copies an existing workshop into the controls, because
 * selections are matched by Id against the loaded items. Certificate settings are kept in private
 * fields between openings of CertificateSettingsDialog. Save_Click checks the required inputs,
 * fills a Workshop from the controls and those fields, and calls the service's update or create
 * method. The window closes with DialogResult true only after that call succeeds; a failure is
 * shown in the error panel and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Controls;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Workshops
{
    public partial class WorkshopFormDialog : Window
    {
        /// <summary>
        /// Given by the caller. Serves category reads and writes as well as the final create or
        /// update call.
        /// </summary>
        private readonly IWorkshopService _workshopService;
        /// <summary>
        /// Resolved from the application container instead of being passed in. The constructor
        /// throws if it is not registered.
        /// </summary>
        private readonly ITherapistService _therapistService;
        /// <summary>
        /// Null for a new workshop. In edit mode Save_Click fills this same instance and hands it
        /// to the service.
        /// </summary>
        private readonly Workshop? _existingWorkshop;
        private readonly bool _isEditMode;

        // طرح و امضاهای مدالِ کارگاه — در ذخیره با مدل کارگاه یکی می‌شوند
        private string _certificateVisualStyle = "classic";
        /// <summary>
        /// These certificate fields start with new-workshop defaults, are overwritten from the
        /// model in LoadWorkshopData, are replaced whenever the settings dialog is confirmed, and
        /// are copied onto the model in Save_Click.
        /// </summary>
        private string? _certificateTemplate;
        private string? _certificateSignatoriesJson;
        private string _certificateLanguage = "fa";
        private string? _certificateLicenseNumber;
        private string? _titleEn;

        /// <summary>
        /// Holds the instance returned by the service call. It stays null when the dialog is
        /// cancelled or the save fails.
        /// </summary>
        public Workshop? SavedWorkshop { get; private set; }

        public WorkshopFormDialog(IWorkshopService workshopService, Workshop? existingWorkshop = null)
        {
            InitializeComponent();

            // Both services are checked here, so the rest of the class can use them without
            // further null checks.
            _workshopService = workshopService ?? throw new ArgumentNullException(nameof(workshopService));
            _therapistService = App.Current.GetService<ITherapistService>()
                ?? throw new InvalidOperationException("ITherapistService is not registered in DI container.");

            _existingWorkshop = existingWorkshop;
            _isEditMode = existingWorkshop != null;

            // The heading is only changed in edit mode. A new workshop keeps the heading set in
            // the markup.
            if (_isEditMode && HeaderTitle != null)
            {
                HeaderTitle.Text = "ویرایش کارگاه";
            }

            // Loading is deferred to the Loaded event because it awaits service calls, and the
            // constructor cannot await.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// The await comes first so the combo boxes are populated before any selection is made. A
        /// new workshop gets today's clinic date as its start date.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await LoadComboBoxDataAsync();

            if (_isEditMode)
            {
                LoadWorkshopData();
            }
            else
            {
                // Default values for new workshop
                DpStartDate.SelectedDate = ClinicManager.Core.Time.ClinicClock.Today;
                UpdateCertificateSummary();
                ValidateForm();
            }
        }

        /// <summary>
        /// Fills the category list and both facilitator lists. Any exception is shown in the error
        /// panel instead of being thrown, so the form stays usable with whatever loaded before the
        /// failure.
        /// </summary>
        private async Task LoadComboBoxDataAsync()
        {
            try
            {
                // دسته‌بندی
                if (_workshopService != null)
                {
                    await ReloadCategoriesAsync(null);
                }

                // درمانگران — تسهیل‌گر اصلی باید یک درمانگر واقعی باشد (غیر از مهمان)
                if (_therapistService != null)
                {
                    // در حالت ویرایش، مدرس/تسهیلگر فعلی حتی اگر فعال نباشد باید نمایش داده شود
                    var keepIds = new HashSet<int>();
                    // In edit mode the current facilitator Ids are added to this set, so inactive
                    // therapists still appear and can stay selected. For example, an inactive
                    // therapist with Id 7 who leads the workshop passes the filter below.
                    if (_existingWorkshop?.FacilitatorId is { } fid) keepIds.Add(fid);
                    if (_existingWorkshop?.SecondFacilitatorId is { } sid) keepIds.Add(sid);

                    // Entries with Id 0 or below are dropped, so the placeholder Id 0 used later
                    // can never collide with a real therapist. If an Id appears twice, GroupBy
                    // keeps its first entry.
                    var therapists = (await _therapistService.GetAllAsync())
                        .Where(t => t.Id > 0 && (t.IsActive || keepIds.Contains(t.Id)))
                        // حذف رکوردهای تکراری بر اساس شناسه
                        .GroupBy(t => t.Id)
                        .Select(g => g.First())
                        // ترتیب بر حسب نام نمایشی
                        .OrderBy(t => t.FullName)
                        .ToList();

                    // Both lists are cleared first, so calling this again does not add items
                    // twice.
                    CmbFacilitator.Items.Clear();
                    CmbSecondFacilitator.Items.Clear();

                    // The placeholder with Id 0 stands for "no second facilitator". Save_Click
                    // turns any Id that is not positive into a null SecondFacilitatorId.
                    CmbSecondFacilitator.Items.Add(new Therapist { Id = 0, FirstName = "بدون", LastName = "تسهیل‌گر دوم" });

                    foreach (var therapist in therapists)
                    {
                        CmbFacilitator.Items.Add(therapist);
                        CmbSecondFacilitator.Items.Add(therapist);
                    }

                    // انتخاب خودکار تسهیل‌گر اصلی — بدون "نامشخص"
                    if (CmbFacilitator.Items.Count > 0)
                    {
                        // Defaults to the first therapist in name order. If the list is empty
                        // there is no selection, and Save_Click then reports that a therapist must
                        // be defined first.
                        CmbFacilitator.SelectedIndex = 0;
                    }

                    // Default selection برای دومی
                    CmbSecondFacilitator.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                ShowError("خطا در بارگذاری اطلاعات: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only after LoadComboBoxDataAsync, since category and facilitator selection search
        /// the items already loaded. Any value with no matching item leaves that combo box on its
        /// default selection.
        /// </summary>
        private void LoadWorkshopData()
        {
            if (_existingWorkshop == null) return;

            // Numeric fields are shown as plain ToString text. Save_Click parses them back after
            // digit conversion.
            TxtTitle.Text = _existingWorkshop.Title;
            TxtDescription.Text = _existingWorkshop.Description;
            TxtTags.Text = _existingWorkshop.Tags;
            TxtLocation.Text = _existingWorkshop.Location;
            TxtTotalSessions.Text = _existingWorkshop.TotalSessions.ToString();
            TxtDuration.Text = _existingWorkshop.SessionDurationMinutes.ToString();
            TxtMaxParticipants.Text = _existingWorkshop.MaxParticipants.ToString();
            TxtMinParticipants.Text = _existingWorkshop.MinParticipants.ToString();
            TxtFee.Amount = _existingWorkshop.Fee;
            ChkIsOnline.IsChecked = _existingWorkshop.IsOnline;

            // بازیابی طرح قالب و تنظیمات امضا/مهر
            _certificateVisualStyle = _existingWorkshop.CertificateVisualStyle;
            _certificateTemplate = _existingWorkshop.CertificateTemplate;
            _certificateSignatoriesJson = _existingWorkshop.CertificateSignatoriesJson;
            // The language is normalised on load, so the stored value may differ from the raw
            // model value once the form is saved.
            _certificateLanguage = Core.Models.CertificateLanguages.Normalize(_existingWorkshop.CertificateLanguage);
            _certificateLicenseNumber = _existingWorkshop.CertificateLicenseNumber;
            _titleEn = _existingWorkshop.TitleEn;
            // Refreshed here because the certificate fields were just replaced by the workshop's
            // own values.
            UpdateCertificateSummary();

            DpStartDate.SelectedDate = _existingWorkshop.StartDate;
            if (_existingWorkshop.EndDate.HasValue)
            {
                DpEndDate.SelectedDate = _existingWorkshop.EndDate.Value;
            }

            // Select type
            foreach (ComboBoxItem item in CmbType.Items)
            {
                // Enum values are matched by comparing their names with each item's Tag string. If
                // no Tag matches, the markup's selection is kept.
                if (item.Tag?.ToString() == _existingWorkshop.WorkshopType.ToString())
                {
                    CmbType.SelectedItem = item;
                    break;
                }
            }

            // Select status
            foreach (ComboBoxItem item in CmbStatus.Items)
            {
                if (item.Tag?.ToString() == _existingWorkshop.Status.ToString())
                {
                    CmbStatus.SelectedItem = item;
                    break;
                }
            }

            // Select mode
            foreach (ComboBoxItem item in CmbMode.Items)
            {
                // Mode is stored as a string, so it is compared with the Tag directly. A null Mode
                // only matches an item whose Tag is also null.
                if (item.Tag?.ToString() == _existingWorkshop.Mode)
                {
                    CmbMode.SelectedItem = item;
                    break;
                }
            }

            // نمایش مخاطب — تطبیق با تگ‌های موجود و نگاشت مقادیر قدیمی
            var audience = _existingWorkshop.Classification?.Trim();
            // Older classification values are mapped onto the current tag before matching. For
            // example, a stored "therapist" selects the item tagged "professionals".
            if (audience == "counselor" || audience == "therapist") audience = "professionals";
            SelectByTag(CmbAudience, audience);

            // Select category
            if (_existingWorkshop.CategoryId.HasValue)
            {
                foreach (var item in CmbCategory.Items)
                {
                    if (item is WorkshopCategory category &&
                        category.Id == _existingWorkshop.CategoryId.Value)
                    {
                        CmbCategory.SelectedItem = item;
                        break;
                    }
                }
            }

            // Select facilitator
            if (_existingWorkshop.FacilitatorId.HasValue)
            {
                // If the stored facilitator is not in the list, for example because its Id is not
                // positive, the first therapist chosen during loading stays selected.
                foreach (var item in CmbFacilitator.Items)
                {
                    if (item is Therapist therapist &&
                        therapist.Id == _existingWorkshop.FacilitatorId.Value)
                    {
                        CmbFacilitator.SelectedItem = item;
                        break;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(_existingWorkshop.FacilitatorName))
            {
                // A workshop with no FacilitatorId but with a stored name is treated as having a
                // guest facilitator, and the guest fields are filled in.
                RbFacilitatorGuest.IsChecked = true;
                TxtGuestFacilitatorName.Text = _existingWorkshop.FacilitatorName;
                TxtGuestFacilitatorPhone.Text = _existingWorkshop.FacilitatorPhone ?? string.Empty;
            }

            // Select second facilitator
            if (_existingWorkshop.SecondFacilitatorId.HasValue)
            {
                foreach (var item in CmbSecondFacilitator.Items)
                {
                    if (item is Therapist therapist &&
                        therapist.Id == _existingWorkshop.SecondFacilitatorId.Value)
                    {
                        CmbSecondFacilitator.SelectedItem = item;
                        break;
                    }
                }
            }

            // Runs once every control has its value, so the Save button state matches the loaded
            // data.
            ValidateForm();
        }

        // ─── نوع تسهیل‌گر: درمانگر داخلی یا مدرس مهمان ───────────────────────

        private void FacilitatorKind_Changed(object sender, RoutedEventArgs e)
        {
            // Radio-button events can fire while the markup is still being built, before both
            // panels exist. The early return covers that case.
            if (InternalFacilitatorPanel == null || GuestFacilitatorPanel == null) return;
            var guest = RbFacilitatorGuest.IsChecked == true;
            InternalFacilitatorPanel.Visibility = guest ? Visibility.Collapsed : Visibility.Visible;
            GuestFacilitatorPanel.Visibility = guest ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─── اعتبارسنجی ────────────────────────────────────────────────────────────

        private void OnFieldChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // هنگام مقداردهی اولیه فرم هنوز کنترل‌ها ایجاد نشده‌اند
            if (ErrorBorder == null || BtnSave == null) return;
            // Any earlier error message is hidden as soon as the user edits a field.
            HideError();
            ValidateForm();
        }

        /// <summary>
        /// Always enables Save when the button exists. The checks that can block saving run in
        /// Save_Click.
        /// </summary>
        private void ValidateForm()
        {
            if (BtnSave != null) BtnSave.IsEnabled = true;
        }

        // ─── ذخیره ──────────────────────────────────────────────────────────────────

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in a fixed order: title, then facilitator, then start date. The first
            // failure shows its message and returns before the loading overlay appears.
            HideError();

            // اعتبارسنجی فیلدهای ضروری
            if (string.IsNullOrWhiteSpace(TxtTitle.Text))
            {
                ShowError("عنوان کارگاه را وارد کنید");
                return;
            }

            // تسهیل‌گر: درمانگر داخلی یا مدرس مهمان
            var isGuestFacilitator = RbFacilitatorGuest.IsChecked == true;
            Therapist? selectedFacilitator = null;
            if (isGuestFacilitator)
            {
                if (string.IsNullOrWhiteSpace(TxtGuestFacilitatorName.Text))
                {
                    ShowError("نام مدرس مهمان را وارد کنید");
                    return;
                }
            }
            else
            {
                // An empty list means no active therapist was loaded. This gets its own message,
                // separate from the case where nothing is selected.
                if (CmbFacilitator.Items.Count == 0)
                {
                    ShowError("ابتدا باید یک درمانگر (تسهیل‌گر) در بخش درمانگران تعریف کنید");
                    return;
                }
                // The Id 0 check rejects any placeholder item that might be selected. Only a real
                // therapist is kept in selectedFacilitator.
                if (CmbFacilitator.SelectedItem is not Therapist picked || picked.Id == 0)
                {
                    ShowError("تسهیل‌گر را انتخاب کنید");
                    return;
                }
                selectedFacilitator = picked;
            }

            if (DpStartDate.SelectedDate == null)
            {
                ShowError("تاریخ شروع را انتخاب کنید");
                return;
            }

            // From here on, the finally block hides the overlay on every path, including success,
            // failure and closing the window.
            SetLoading(true);

            try
            {
                // In edit mode the existing instance is changed in place. If the service call then
                // throws, that instance already holds the edited values.
                var workshop = _existingWorkshop ?? new Workshop();

                // Map fields from UI to Workshop model
                workshop.Title = TxtTitle.Text.Trim();
                // Optional text fields that are blank or whitespace-only are stored as null, not
                // as empty strings.
                workshop.Description = string.IsNullOrWhiteSpace(TxtDescription.Text) ? null : TxtDescription.Text.Trim();
                workshop.Tags = string.IsNullOrWhiteSpace(TxtTags.Text) ? null : TxtTags.Text.Trim();
                workshop.Location = string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim();
                workshop.IsOnline = ChkIsOnline.IsChecked == true;

                var modeItem = CmbMode.SelectedItem as ComboBoxItem;
                workshop.Mode = modeItem?.Tag?.ToString();

                var classItem = CmbAudience.SelectedItem as ComboBoxItem;
                workshop.Classification = classItem?.Tag?.ToString();

                var typeItem = CmbType.SelectedItem as ComboBoxItem;
                if (typeItem != null)
                {
                    // If the Tag is null, "General" is used. A Tag that is not a WorkshopType name
                    // makes Enum.Parse throw, and the catch below shows that as a save error.
                    workshop.WorkshopType = Enum.Parse<WorkshopType>(typeItem.Tag?.ToString() ?? "General");
                }

                var statusItem = CmbStatus.SelectedItem as ComboBoxItem;
                if (statusItem != null)
                {
                    // Same rule as the type: a null Tag falls back to "Draft", and an unknown name
                    // throws into the catch.
                    workshop.Status = Enum.Parse<WorkshopStatus>(statusItem.Tag?.ToString() ?? "Draft");
                }

                // Category — ساختاریافته
                var category = CmbCategory.SelectedItem as WorkshopCategory;
                // The "no category" entry has Id 0, so it becomes null here rather than a
                // reference to category 0.
                workshop.CategoryId = (category != null && category.Id > 0) ? category.Id : null;

                if (isGuestFacilitator)
                {
                    // مدرس مهمان — بدون ثبت در جدول درمانگران
                    workshop.FacilitatorId = null;
                    // A guest facilitator is stored only by name and optional phone, with
                    // FacilitatorId cleared. The internal branch below clears the guest fields
                    // instead, so the two kinds never mix on one record.
                    workshop.FacilitatorName = TxtGuestFacilitatorName.Text.Trim();
                    workshop.FacilitatorPhone = string.IsNullOrWhiteSpace(TxtGuestFacilitatorPhone.Text)
                        ? null
                        : TxtGuestFacilitatorPhone.Text.Trim();
                }
                else
                {
                    // Cannot be null here, because the validation above only lets the non-guest
                    // path through after setting selectedFacilitator.
                    workshop.FacilitatorId = selectedFacilitator!.Id;
                    workshop.FacilitatorName = null;
                    workshop.FacilitatorPhone = null;
                }

                // Second facilitator
                var secondFacilitator = CmbSecondFacilitator.SelectedItem as Therapist;
                // The "no second facilitator" placeholder has Id 0 and fails the Id check, so it
                // clears SecondFacilitatorId.
                if (secondFacilitator != null && secondFacilitator.Id > 0)
                {
                    workshop.SecondFacilitatorId = secondFacilitator.Id;
                }
                else
                {
                    workshop.SecondFacilitatorId = null;
                }

                // Dates
                workshop.StartDate = DpStartDate.SelectedDate.Value;
                workshop.EndDate = DpEndDate.SelectedDate;

                // Numbers
                if (int.TryParse(InputParsing.ToLatinDigits(TxtTotalSessions.Text), out var sessions))
                    workshop.TotalSessions = sessions;

                if (int.TryParse(InputParsing.ToLatinDigits(TxtDuration.Text), out var duration))
                    workshop.SessionDurationMinutes = duration;

                if (int.TryParse(InputParsing.ToLatinDigits(TxtMaxParticipants.Text), out var maxParticipants))
                    workshop.MaxParticipants = maxParticipants;

                if (int.TryParse(InputParsing.ToLatinDigits(TxtMinParticipants.Text), out var minParticipants))
                    workshop.MinParticipants = minParticipants;

                // Read directly as the money control's Amount, without any text parsing.
                workshop.Fee = TxtFee.Amount;

                // طرح قالب گواهی و تنظیمات امضا/مهر (از پنجرهٔ مدال)
                workshop.CertificateTemplate = _certificateTemplate;
                workshop.CertificateVisualStyle = _certificateVisualStyle;
                workshop.CertificateSignatoriesJson = _certificateSignatoriesJson;
                workshop.CertificateLanguage = _certificateLanguage;
                workshop.CertificateLicenseNumber = _certificateLicenseNumber;
                workshop.TitleEn = _titleEn;

                if (_isEditMode)
                {
                    // Only the service's returned object is exposed as SavedWorkshop, not the
                    // local variable.
                    SavedWorkshop = await _workshopService.UpdateWorkshopAsync(workshop);
                }
                else
                {
                    SavedWorkshop = await _workshopService.CreateWorkshopAsync(workshop);
                }

                // Setting DialogResult to true ends ShowDialog for the caller. This line is
                // reached only after the service call succeeded.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError($"خطا در ذخیره: {ex.Message}");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// انتخاب آیتم کمبو براساس تگ (برای مخاطب و …).
        /// </summary>
        private static void SelectByTag(System.Windows.Controls.ComboBox combo, string? tag)
        {
            // A null or blank tag leaves the current selection unchanged.
            if (string.IsNullOrWhiteSpace(tag)) return;
            foreach (var item in combo.Items)
            {
                // Only ComboBoxItem entries with a matching Tag string are considered. The first
                // match wins.
                if (item is ComboBoxItem cb && cb.Tag?.ToString() == tag)
                {
                    combo.SelectedItem = cb;
                    break;
                }
            }
        }

        /// <summary>بارگذاری مجدد دسته‌بندی‌ها و انتخاب دسته موردنظر.</summary>
        private async Task ReloadCategoriesAsync(int? selectId)
        {
            // بذر اولیهٔ ثابت (وقایع حیاتی، مهارت‌آموزی، …) فقط یک‌بار وقتی فهرست خالی است.
            var categories = await _workshopService.GetAllCategoriesAsync();
            // Defaults are seeded only when the store has no categories at all. A failure while
            // creating one default is ignored so the rest are still tried, and the list is then
            // read again.
            if (categories.Count == 0)
            {
                int order = 0;
                foreach (var name in Core.Enums.ClinicOptions.WorkshopCategoryDefaults)
                {
                    try { await _workshopService.CreateCategoryAsync(new WorkshopCategory { Name = name, SortOrder = order++ }); }
                    catch { /* ignore */ }
                }
                categories = await _workshopService.GetAllCategoriesAsync();
            }

            CmbCategory.Items.Clear();
            // The "no category" entry with Id 0 always comes first. Save_Click maps it to a null
            // CategoryId.
            CmbCategory.Items.Add(new WorkshopCategory { Id = 0, Name = "بدون دسته‌بندی" });
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cat in categories)
            {
                // Categories whose names give the same NormalizeKey are listed only once, and the
                // first one in service order is kept. A later duplicate is hidden even when it has
                // its own Id.
                if (!seen.Add(ClinicManager.Core.Helpers.PersianText.NormalizeKey(cat.Name))) continue;
                CmbCategory.Items.Add(cat);
            }

            CmbCategory.SelectedIndex = 0; // بدون دسته‌بندی
            // Used after adding a category, to select it. When the Id is not found, the "no
            // category" entry stays selected.
            if (selectId.HasValue && selectId.Value > 0)
            {
                foreach (var item in CmbCategory.Items)
                {
                    if (item is WorkshopCategory c && c.Id == selectId.Value)
                    {
                        CmbCategory.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>ساخت سریع دسته‌بندی جدید از دیالوگ ورود عنوان.</summary>
        private async void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            // Empty input or a cancelled dialog does nothing. The name is trimmed before it is
            // compared and stored.
            var input = TextInputDialog.Show("نام دسته‌بندی کارگاه را وارد کنید:", "دسته‌بندی جدید", "افزودن", owner: this);
            if (!input.Confirmed || string.IsNullOrWhiteSpace(input.Text)) return;

            var name = input.Text.Trim();
            try
            {
                var existing = await _workshopService.GetAllCategoriesAsync();
                // A name that PersianText.AreSame treats as matching an existing category is not
                // created again. That existing category is selected instead.
                var dup = existing.FirstOrDefault(c => ClinicManager.Core.Helpers.PersianText.AreSame(c.Name, name));
                if (dup != null)
                {
                    await ReloadCategoriesAsync(dup.Id);
                    return;
                }

                // The new category is placed after all existing ones. For example, with 5
                // categories already stored it gets SortOrder 5.
                var created = await _workshopService.CreateCategoryAsync(new WorkshopCategory
                {
                    Name = name,
                    SortOrder = existing.Count
                });

                await ReloadCategoriesAsync(created.Id);
            }
            catch (Exception ex)
            {
                // Errors from both the lookup and the create call end up here and are shown in the
                // error panel.
                ShowError("خطا در ساخت دسته‌بندی: " + ex.Message);
            }
        }

        // ─── طرح و تنظیمات امضا/مهر گواهی ───────────────────────────────────────

        /// <summary>به‌روزرسانی خلاصهٔ طرح و امضاهای انتخاب‌شده در دکمهٔ تنظیمات گواهی.</summary>
        private void UpdateCertificateSummary()
        {
            // The style is normalised before lookup. If no known style matches, a fixed fallback
            // label is shown.
            var styleName = Core.Models.CertificateVisualStyles.All
                .FirstOrDefault(s => s.Id == Core.Models.CertificateVisualStyles.Normalize(_certificateVisualStyle))
                ?.DisplayName ?? "رسمی طلایی";
            // The count comes from parsing the stored JSON. Zero slots shows the default wording;
            // for example, 3 slots shows "3" followed by the slot label.
            var slotCount = Core.Models.WorkshopCertificateSignatories.Parse(_certificateSignatoriesJson).Count;
            var signatures = slotCount > 0 ? $"{slotCount} جایگاه امضا/مهر" : "پیش‌فرض (مدرس + کلینیک)";
            TxtCertificateSummary.Text = $"قالب بصری: {styleName} — {signatures}";
        }

        /// <summary>ساخت یک کارگاه پیش‌نویس از مقادیر فعلی فرم (برای پنجرهٔ تنظیمات گواهی).</summary>
        private ClinicManager.Core.Models.Workshop BuildWorkshopDraft()
        {
            // A new workshop with a blank title gets a fallback title for the preview. In edit
            // mode the draft keeps the existing Id and the trimmed title, even if that title is
            // empty.
            var draft = _existingWorkshop == null
                ? new Workshop { Title = string.IsNullOrWhiteSpace(TxtTitle.Text) ? "کارگاه جدید" : TxtTitle.Text.Trim() }
                : new Workshop { Id = _existingWorkshop.Id, Title = TxtTitle.Text.Trim() };

            // Only the certificate-related fields, title, session count and duration are copied.
            // The certificate dialog works on this detached draft, not on the real model.
            draft.CertificateVisualStyle = _certificateVisualStyle;
            draft.CertificateTemplate = _certificateTemplate;
            draft.CertificateSignatoriesJson = _certificateSignatoriesJson;
            draft.CertificateLanguage = _certificateLanguage;
            draft.CertificateLicenseNumber = _certificateLicenseNumber;
            draft.TitleEn = _titleEn;
            if (int.TryParse(InputParsing.ToLatinDigits(TxtTotalSessions.Text), out var sessions)) draft.TotalSessions = sessions;
            if (int.TryParse(InputParsing.ToLatinDigits(TxtDuration.Text), out var duration)) draft.SessionDurationMinutes = duration;
            return draft;
        }

        /// <summary>نام نمایشی تسهیل‌گر انتخاب‌شده (برای پیش‌فرض جایگاه مدرس در پنجرهٔ تنظیمات).</summary>
        private string? GetFacilitatorName()
        {
            // Follows whichever facilitator kind is chosen. It returns null for a blank guest
            // name, or for a selection that is not a real therapist.
            if (RbFacilitatorGuest?.IsChecked == true)
                return string.IsNullOrWhiteSpace(TxtGuestFacilitatorName.Text) ? null : TxtGuestFacilitatorName.Text.Trim();
            return CmbFacilitator.SelectedItem is Therapist t && t.Id > 0 ? t.FullName : null;
        }

        /// <summary>باز کردن پنجرهٔ تنظیمات طرح قالب و امضا/مهر گواهی.</summary>
        private async void OpenCertificateSettings_Click(object sender, RoutedEventArgs e)
        {
            // نام و لوگوی کلینیک برای پیش‌فرض جایگاه و چاپ گواهی نمونه
            var clinicName = "کلینیک";
            // If the clinic service is not registered, the name falls back to a generic label and
            // no logo is passed.
            byte[]? clinicLogo = null;
            var clinicService = App.Current.GetService<ClinicManager.Core.Interfaces.IClinicService>();
            if (clinicService != null)
            {
                var clinic = await clinicService.GetClinicAsync();
                // A blank clinic name is replaced by the fallback as well.
                if (!string.IsNullOrWhiteSpace(clinic?.Name)) clinicName = clinic!.Name;
                clinicLogo = clinic?.LogoData;
            }

            var dlg = new CertificateSettingsDialog(
                BuildWorkshopDraft(),
                clinicName,
                facilitatorName: GetFacilitatorName(),
                logo: clinicLogo)
            {
                Owner = this
            };
            // Cancelling leaves all the stored certificate fields untouched.
            if (dlg.ShowDialog() != true) return;

            // All six values are taken from the dialog together, then the summary is refreshed.
            // Nothing is saved until Save_Click.
            _certificateVisualStyle = dlg.SelectedVisualStyle;
            _certificateTemplate = dlg.CertificateTemplate;
            _certificateSignatoriesJson = dlg.CertificateSignatoriesJson;
            _certificateLanguage = dlg.CertificateLanguage;
            _certificateLicenseNumber = dlg.CertificateLicenseNumber;
            _titleEn = dlg.TitleEn;
            UpdateCertificateSummary();
        }

        // ─── کمکی‌های UI ───────────────────────────────────────────────────────

        private void ShowError(string message)
        {
            // The message stays visible until HideError runs, which happens at the start of
            // Save_Click or on the next text change.
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void SetLoading(bool isLoading)
        {
            // The overlay shows while a save call is in progress.
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is pressed, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false ends ShowDialog for the caller with SavedWorkshop left
            // unset.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Does the same as Cancel_Click, for the title-bar close button.
            DialogResult = false;
            Close();
        }
    }
}
