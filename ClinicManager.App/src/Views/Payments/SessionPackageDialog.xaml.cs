/*
 * Shows a modal window that creates a session package for a client or edits an existing one, and
 * on creation books one appointment per planned date. The constructor picks the mode through
 * _existingPackage. Loaded fills the pickers and the data lists. Price and schedule handlers then
 * keep the per-session price in line with the therapist's fee and rebuild _generatedSchedule,
 * either from checked weekdays or from hand-picked dates. Save_Click regenerates and validates,
 * creates or updates the package through the package service, and then turns _generatedSchedule
 * into appointments and sessions. The flags _isUpdatingPrices and _priceEditedByUser are shared by
 * the price handlers so that a price set by code is never taken for a user edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Core.Helpers;

namespace ClinicManager.App.Views.Payments
{
    public partial class SessionPackageDialog : Window
    {
        /// <summary>
        /// The room service is not a constructor parameter; both constructors resolve it from the
        /// application's service container.
        /// </summary>
        private readonly ISessionPackageService _packageService;
        private readonly IClientService _clientService;
        private readonly ITherapistService _therapistService;
        private readonly IRoomService _roomService;

        /// <summary>
        /// A non-null value means edit mode. Many branches test it to hide the client picker, to
        /// skip fee syncing and to skip booking appointments.
        /// </summary>
        private readonly SessionPackage? _existingPackage;
        /// <summary>
        /// A client supplied by the caller. When it is set, the client picker is hidden and this
        /// client's Id is used on save.
        /// </summary>
        private readonly Client? _preselectedClient;

        /// <summary>
        /// Uses a null-conditional read so that handlers fired while InitializeComponent is still
        /// building the controls see false instead of throwing.
        /// </summary>
        private bool IsManualSchedule => ScheduleModeManual?.IsChecked == true;

        /// <summary>
        /// Set after each successful create or update. A later Save click reuses this object and
        /// calls UpdateAsync, so a retry does not create a second package.
        /// </summary>
        public SessionPackage? SavedPackage { get; private set; }

        /// <summary>
        /// Replaced with a new list on every rebuild rather than changed in place. Validation reads
        /// it, and CreateScheduledAppointmentsAsync books from it.
        /// </summary>
        private List<ScheduleItem> _generatedSchedule = new();
        /// <summary>
        /// Holds date-only values. AddManualDate_Click rejects duplicates, and
        /// BuildScheduleFromManualDates sorts the dates before numbering them.
        /// </summary>
        private readonly List<DateTime> _manualDates = new();

        // فیکس مبلغ باجزئیات: وقتی درمانگر تعرفه دارد، مبلغ هر جلسه (و در نتیجه
        // جمع پکیج) از تعرفه می‌آید و قفل می‌شود؛ «قیمت دلخواه» به‌عنوان استثنا باز
        // می‌شود. _isUpdatingPrices از حلقهٔ رویداد جلوگیری می‌کند و
        // _priceEditedByUser تنها نشانهٔ ویرایش دستی کاربر است.
        private bool _isUpdatingPrices;
        /// <summary>
        /// Once this flag is true, a change of client or therapist no longer overwrites the price.
        /// Only unchecking the custom-price box resets it to false.
        /// </summary>
        private bool _priceEditedByUser;

        // مودال ایجاد پکیج (حالت مراجع موجود)
        public SessionPackageDialog(
            ISessionPackageService packageService,
            IClientService clientService,
            ITherapistService therapistService,
            Client? preselectedClient = null)
        {
            // Runs before the fields are assigned. XAML handlers that fire during it hit the null
            // guards in the handlers below.
            InitializeComponent();

            _packageService = packageService;
            _clientService = clientService;
            _therapistService = therapistService;
            _roomService = App.Current.GetService<IRoomService>();
            _existingPackage = null;
            _preselectedClient = preselectedClient;

            HeaderTitle.Text    = "ایجاد پکیج جلسات";
            HeaderSubtitle.Text = "ثبت مجموعه جلسات برای مراجع";
            SaveButtonText.Text = "ایجاد پکیج";

            // Loading waits for Loaded so that the async service calls run after the window is
            // shown, not inside the constructor.
            Loaded += OnLoaded;
        }

        // مودال ویرایش پکیج
        public SessionPackageDialog(
            ISessionPackageService packageService,
            IClientService clientService,
            ITherapistService therapistService,
            SessionPackage existingPackage)
        {
            InitializeComponent();

            _packageService = packageService;
            _clientService = clientService;
            _therapistService = therapistService;
            _roomService = App.Current.GetService<IRoomService>();
            _existingPackage = existingPackage;
            _preselectedClient = null;

            HeaderTitle.Text    = "ویرایش پکیج";
            // The subtitle embeds the package name, so edit mode shows which package is open.
            HeaderSubtitle.Text = $"پکیج {existingPackage.Name}";
            HeaderIcon.Text     = "✏️";
            SaveButtonText.Text = "ذخیره تغییرات";

            Loaded += OnLoaded;
        }

        /// <summary>
        /// This is an async void event handler. LoadDataAsync catches its own exceptions, so
        /// nothing escapes here. The pickers are filled first so that the selection changes made
        /// during loading find their items.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            InitializeScheduleControls();
            await LoadDataAsync();
        }

        private void InitializeScheduleControls()
        {
            // The default start date is tomorrow. GenerateSchedule uses the same fallback when no
            // date is selected.
            StartDatePicker.SelectedDate = ClinicClock.Today.AddDays(1);

            // Adds half-hour slots from 08:00 to 20:30, which gives 26 entries.
            for (int hour = 08; hour <= 20; hour++)
            {
                StartTimeComboBox.Items.Add($"{hour:D2}:00");
                StartTimeComboBox.Items.Add($"{hour:D2}:30");
            }
            // Index 4 counts 08:00, 08:30, 09:00 and 09:30, so 10:00 is selected by default.
            StartTimeComboBox.SelectedIndex = 4;

            // مدت منبع حقیقت — به‌جای فهرست دست‌چیده (۴۵/۶۰/۷۵/۹۰/کوتاه ثابت) همان فهرست نوبت تک
            foreach (var d in Core.Scheduling.SessionDurations.Options)
                DurationComboBox.Items.Add(d.ToString());
            // Selects by string equality. If 45 is not among the options, nothing is selected, and
            // CreateScheduledAppointmentsAsync then falls back to 60 minutes.
            DurationComboBox.SelectedItem = 45.ToString();
        }

        /// <summary>
        /// Fills the client, therapist and room lists, applies the dialog mode, and then runs one
        /// schedule pass and one price-lock pass. The loading overlay is always cleared in finally.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                SetLoading(true);

                // بارگذاری مراجع (فقط فعال‌ها)
                var clients = (await _clientService.GetAllAsync(0, 500))
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.FullName)
                    .ToList();
                ClientComboBox.ItemsSource = clients;

                // بارگذاری درمانگران
                var therapists = await _therapistService.GetAllAsync();
                var activeTherapists = therapists
                    .Where(t => t.IsActive)
                    .OrderBy(t => t.FullName)
                    .ToList();
                // Setting a selection on this list later raises
                // TherapistComboBox_SelectionChanged, which may set the price from the therapist's
                // fee.
                TherapistComboBox.ItemsSource = activeTherapists;

                // بارگذاری اتاق‌های فعال
                try
                {
                    // A failure to load rooms is swallowed so the dialog still opens. Without a
                    // room, the appointments get a null RoomId.
                    var rooms = await _roomService.GetActiveAsync();
                    RoomComboBox.ItemsSource = rooms;
                    if (rooms.Count > 0) RoomComboBox.SelectedIndex = 0;
                }
                catch (Exception)
                {
                }
                
                // تنظیم حالت ویرایش
                if (_existingPackage != null)
                {
                    // In edit mode the client is fixed. Only its name is shown, and Save keeps the
                    // package's ClientId as it is.
                    ClientSelectionPanel.Visibility = Visibility.Collapsed;
                    ClientInfoCard.Visibility = Visibility.Visible;
                    ClientNameText.Text = _existingPackage.Client?.FullName ?? "نامشخص";
                    // Matches by Id among active therapists only. If the package's therapist is
                    // inactive, nothing is selected and ValidateForm blocks saving.
                    TherapistComboBox.SelectedItem = activeTherapists.FirstOrDefault(t => t.Id == _existingPackage.TherapistId);
                    // Runs after the therapist is selected. In edit mode the selection handler
                    // returns early, so the price loaded here from the package is not overwritten
                    // by the fee.
                    LoadPackageData();
                }
                // تنظیم مراجع از پیش انتخاب شده
                else if (_preselectedClient != null)
                {
                    ClientSelectionPanel.Visibility = Visibility.Collapsed;
                    ClientInfoCard.Visibility = Visibility.Visible;
                    ClientNameText.Text = _preselectedClient.FullName;

                    if (activeTherapists.Count > 0)
                    {
                        // This selection also raises the therapist handler, which sets the same
                        // fee. The explicit call below sets it directly as well.
                        TherapistComboBox.SelectedIndex = 0;
                        var firstTh = activeTherapists[0];
                        if (firstTh.DefaultSessionFee > 0)
                            SetPriceProgrammatically(firstTh.DefaultSessionFee);
                    }
                }
                else if (activeTherapists.Count > 0)
                {
                    // When no client is preselected, the first active therapist is selected. The
                    // selection handler then applies that therapist's fee.
                    TherapistComboBox.SelectedIndex = 0;
                }

                // قیفل + محاسبه بر اساس درمانگر انتخاب‌شده
                CalculatePrices(null, null);
                // Runs after the therapist selection so that the read-only state matches the
                // selected therapist and the dialog mode.
                ApplyPriceLock();
            }
            catch (Exception ex)
            {
                ShowError($"خطا در بارگذاری: {ex.Message}");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Copies the package fields into the form. The price goes through SetPriceProgrammatically
        /// so that loading is not recorded as a user edit.
        /// </summary>
        private void LoadPackageData()
        {
            if (_existingPackage == null) return;

            PackageNameTextBox.Text = _existingPackage.Name;
            // The count is shown in Persian digits. Every parse path converts it back with
            // ToEnglishDigits.
            SessionCountTextBox.Text = _existingPackage.TotalSessions.ToString().ToPersianDigits();
            SetPriceProgrammatically(_existingPackage.PricePerSession);
            NotesTextBox.Text = _existingPackage.Notes ?? "";
        }

        // ==================== فیکس مبلغ باجزئیات: قفل/استثنا ====================

        private void ClientComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // تعرفه به درمانگر وابسته است؛ اگر تغییری در قیمت لازم شد اینجا اعمال می‌شود.
            if (TherapistComboBox.SelectedItem is Therapist th)
            {
                // Reapplies the selected therapist's fee only while the user has not typed a
                // price. A fee of zero or less leaves the price alone.
                if (!_priceEditedByUser && th.DefaultSessionFee > 0)
                    SetPriceProgrammatically(th.DefaultSessionFee);
            }
        }

        /// <summary>
        /// Create mode only. When the therapist has a positive fee and the price was not edited by
        /// hand, the fee becomes the price, and then the lock is reapplied. When the fee is not
        /// positive, this handler changes neither the price nor the lock.
        /// </summary>
        private void TherapistComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_existingPackage != null) return; // در ویرایش، درمانگر تغییر نمی‌کند

            if (TherapistComboBox.SelectedItem is Therapist th && th.DefaultSessionFee > 0)
            {
                if (!_priceEditedByUser)
                {
                    SetPriceProgrammatically(th.DefaultSessionFee);
                    CalculatePrices(null, null);
                }
                ApplyPriceLock();
            }
        }

        /// <summary>
        /// Despite its name, this only rebuilds the schedule, and it swallows any exception. Its
        /// signature matches TextChanged so XAML can wire it, while code calls it with nulls.
        /// </summary>
        private void CalculatePrices(object? sender, TextChangedEventArgs? e)
        {
            // Guards against calls from TextChanged during InitializeComponent, before both boxes
            // exist.
            if (SessionCountTextBox == null || PricePerSessionTextBox == null) return;

            try
            {
                GenerateSchedule();
            }
            catch { }
        }

        // قفل قیمت هر جلسه: وقتی تعرفه مشخص است (در ایجاد) فقط با «قیمت دلخواه» باز می‌شود.
        private void ApplyPriceLock()
        {
            if (PricePerSessionTextBox == null || CustomPriceCheckBox == null) return;

            // The lifted comparison gives false when no therapist is selected, because null > 0 is
            // false.
            bool hasTariff = (TherapistComboBox?.SelectedItem as Therapist)?.DefaultSessionFee > 0;
            bool isCreate = _existingPackage == null;
            // Example: in create mode with a fee of 500000 and the custom box unchecked, the box
            // is read-only. Checking the custom box makes it editable. In edit mode it is always
            // editable and the custom box is hidden.
            bool lock_ = isCreate && hasTariff && !(CustomPriceCheckBox.IsChecked == true);

            PricePerSessionTextBox.IsReadOnly = lock_;
            CustomPriceCheckBox.IsEnabled = isCreate && hasTariff;
            CustomPriceCheckBox.Visibility = (isCreate && hasTariff) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Handles both check and uncheck. Only unchecking, when the therapist has a positive fee,
        /// clears the manual-edit flag and restores the fee.
        /// </summary>
        private void CustomPriceCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // برگشت به تعرفه → قیمت را از تعرفه بازنشان کن
            if (CustomPriceCheckBox?.IsChecked != true
                && TherapistComboBox?.SelectedItem is Therapist th && th.DefaultSessionFee > 0)
            {
                _priceEditedByUser = false;
                SetPriceProgrammatically(th.DefaultSessionFee);
                CalculatePrices(null, null);
            }
            ApplyPriceLock();
        }

        // مقداردهی مبلغ بدون فعال کردن نشانهٔ «ویرایش دستی»
        private void SetPriceProgrammatically(decimal value)
        {
            if (PricePerSessionTextBox == null) return;
            _isUpdatingPrices = true;
            try { PricePerSessionTextBox.Amount = value; }
            finally { _isUpdatingPrices = false; }
        }

        /// <summary>
        /// Any amount change made outside SetPriceProgrammatically counts as a user edit. From then
        /// on, fee updates stop overwriting the price.
        /// </summary>
        private void PricePerSession_AmountChanged(object sender, EventArgs e)
        {
            if (_isUpdatingPrices) return; // تغییر برنامه‌ای، نه ویرایش کاربر
            _priceEditedByUser = true;
            CalculatePrices(sender, null);
        }

        // ==================== تولید برنامه جلسات ====================

        private void DayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            GenerateSchedule();
        }

        private void StartDatePicker_DateSelected(object? sender, DateTime date)
        {
            GenerateSchedule();
        }

        /// <summary>
        /// Returns days in order from Saturday. Friday has no checkbox, so it never appears in the
        /// list.
        /// </summary>
        private List<DayOfWeek> GetSelectedDays()
        {
            var days = new List<DayOfWeek>();
            if (DaySaturday?.IsChecked == true) days.Add(DayOfWeek.Saturday);
            if (DaySunday?.IsChecked == true) days.Add(DayOfWeek.Sunday);
            if (DayMonday?.IsChecked == true) days.Add(DayOfWeek.Monday);
            if (DayTuesday?.IsChecked == true) days.Add(DayOfWeek.Tuesday);
            if (DayWednesday?.IsChecked == true) days.Add(DayOfWeek.Wednesday);
            if (DayThursday?.IsChecked == true) days.Add(DayOfWeek.Thursday);
            return days;
        }

        /// <summary>
        /// In automatic mode, walks the calendar from the start date and adds each day whose
        /// weekday is checked, until the session count is reached. An unparsable count or no
        /// checked day clears the preview.
        /// </summary>
        private void GenerateSchedule()
        {
            if (SessionCountTextBox == null || SchedulePreviewPanel == null || 
                ScheduleHeaderText == null || SchedulePreviewList == null || StartDatePicker == null)
                return;

            // ==================== فیکس مبلغ باجزئیات: حالت دستی ====================
            if (IsManualSchedule)
            {
                BuildScheduleFromManualDates();
                return;
            }

            var selectedDays = GetSelectedDays();
            if (selectedDays.Count == 0)
            {
                ClearSchedulePreview();
                return;
            }

            // Converts Persian digits and removes both comma forms. A null Text gives null, which
            // makes TryParse fail.
            var countText = SessionCountTextBox.Text?
                .ToEnglishDigits()
                .Replace(",", "")
                .Replace("٬", "")
                .Trim();

            // Accepts 1 to 200 here. ValidateForm later applies its own upper limit.
            if (!int.TryParse(countText, out int sessionCount) || sessionCount <= 0 || sessionCount > 200)
            {
                ClearSchedulePreview();
                return;
            }

            // With no date picked, tomorrow is used. A past date is moved up to today.
            DateTime startDate = (StartDatePicker.SelectedDate ?? ClinicClock.Today.AddDays(1)).Date;
            if (startDate < ClinicClock.Today)
            {
                startDate = ClinicClock.Today;
            }

            var schedule = new List<ScheduleItem>();
            DateTime currentDate = startDate;
            // The two-year limit bounds the loop. With one weekday checked, only about 105 dates
            // fit, so a count of 200 yields a shorter schedule, and the header shows the count
            // actually produced.
            DateTime maxDate = startDate.AddYears(2);
            int sessionNum = 1;

            while (sessionNum <= sessionCount && currentDate <= maxDate)
            {
                if (selectedDays.Contains(currentDate.DayOfWeek))
                {
                    // The Persian calendar date is formatted as year/month/day with zero-padded
                    // month and day, then shown in Persian digits.
                    var pDate = currentDate.ToPersianDate();
                    string persianDateStr = $"{pDate.year}/{pDate.month:D2}/{pDate.day:D2}";
                    
                    schedule.Add(new ScheduleItem
                    {
                        Number = sessionNum.ToString().ToPersianDigits(),
                        DateDisplay = persianDateStr.ToPersianDigits(),
                        DayName = GetPersianDayName(currentDate.DayOfWeek),
                        Date = currentDate
                    });
                    sessionNum++;
                }
                currentDate = currentDate.AddDays(1);
            }

            _generatedSchedule = schedule;
            ScheduleHeaderText.Text = $"برنامه {schedule.Count.ToString().ToPersianDigits()} جلسه:";
            SchedulePreviewList.ItemsSource = _generatedSchedule;
            // The preview panel hides itself when no date matched.
            SchedulePreviewPanel.Visibility = schedule.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Distinct and OrderBy make the numbering follow the calendar, whatever order the dates
        /// were added in. The same list also feeds the main preview.
        /// </summary>
        private void BuildScheduleFromManualDates()
        {
            var ordered = _manualDates.Distinct().OrderBy(d => d).ToList();
            _generatedSchedule = ordered.Select((date, index) => new ScheduleItem
            {
                Number = (index + 1).ToString().ToPersianDigits(),
                DateDisplay = FormatPersian(date),
                DayName = GetPersianDayName(date.DayOfWeek),
                Date = date
            }).ToList();

            if (ManualDatesList != null)
            {
                // Setting the source to null first makes the list rebind even when the bound
                // content looks the same.
                ManualDatesList.ItemsSource = null;
                ManualDatesList.ItemsSource = _generatedSchedule;
            }
            if (ManualDatesEmptyText != null)
                ManualDatesEmptyText.Visibility = _generatedSchedule.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (ScheduleHeaderText != null && SchedulePreviewList != null && SchedulePreviewPanel != null)
            {
                ScheduleHeaderText.Text = $"برنامه {_generatedSchedule.Count.ToString().ToPersianDigits()} جلسه:";
                SchedulePreviewList.ItemsSource = _generatedSchedule;
                SchedulePreviewPanel.Visibility = _generatedSchedule.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses the same Persian year/month/day format as the automatic schedule, so both modes
        /// display dates the same way.
        /// </summary>
        private static string FormatPersian(DateTime date)
        {
            var p = date.ToPersianDate();
            return $"{p.year}/{p.month:D2}/{p.day:D2}".ToPersianDigits();
        }

        /// <summary>
        /// Switches which panel is visible and rebuilds, so _generatedSchedule always reflects the
        /// active mode.
        /// </summary>
        private void ScheduleMode_Changed(object sender, RoutedEventArgs e)
        {
            if (ManualSchedulePanel == null || AutoSchedulePanel == null) return;
            bool manual = IsManualSchedule;
            ManualSchedulePanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            AutoSchedulePanel.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
            GenerateSchedule();
        }

        private void AddManualDate_Click(object sender, RoutedEventArgs e)
        {
            var picked = ManualDatePicker?.SelectedDate;
            if (picked == null)
            {
                ShowError("ابتدا یک تاریخ انتخاب کنید.");
                return;
            }
            // The picked date is reduced to its date part so the duplicate check and the later
            // removal compare whole days.
            var d = picked.Value.Date;
            if (_manualDates.Contains(d))
            {
                ShowError("این تاریخ قبلا اضافه شده است.");
                return;
            }
            HideError();
            _manualDates.Add(d);
            BuildScheduleFromManualDates();
        }

        private void RemoveManualDate_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the date. Only a DateTime tag is acted on, and it is
            // reduced to its date part to match the stored values.
            if (sender is FrameworkElement fe && fe.Tag is DateTime d)
            {
                _manualDates.Remove(d.Date);
                BuildScheduleFromManualDates();
            }
        }

        /// <summary>
        /// Empties the schedule used by Save and hides the preview. The header text is left
        /// unchanged.
        /// </summary>
        private void ClearSchedulePreview()
        {
            _generatedSchedule = new List<ScheduleItem>();
            if (SchedulePreviewList != null) SchedulePreviewList.ItemsSource = null;
            if (SchedulePreviewPanel != null) SchedulePreviewPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps each weekday to its Persian name. Any value outside the seven cases gives an empty
        /// string.
        /// </summary>
        private static string GetPersianDayName(DayOfWeek day)
        {
            return day switch
            {
                DayOfWeek.Saturday => "شنبه",
                DayOfWeek.Sunday => "یکشنبه",
                DayOfWeek.Monday => "دوشنبه",
                DayOfWeek.Tuesday => "سه‌شنبه",
                DayOfWeek.Wednesday => "چهارشنبه",
                DayOfWeek.Thursday => "پنجشنبه",
                DayOfWeek.Friday => "جمعه",
                _ => ""
            };
        }

        /// <summary>
        /// Parses the text with the current culture. A parsable value is returned with thousands
        /// separators in Persian digits; anything else is returned unchanged.
        /// </summary>
        private static string FormatNumber(string number)
        {
            if (string.IsNullOrEmpty(number)) return "";
            
            // تبدیل به عدد و فرمت با جداکننده هزارگان
            if (decimal.TryParse(number, out decimal value))
            {
                return value.ToString("N0").ToPersianDigits();
            }
            return number;
        }

        // ==================== ذخیره ====================

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();

            // Rebuilds the schedule first so that validation and booking use the current inputs,
            // not an older preview.
            GenerateSchedule();

            if (!ValidateForm()) return;

            SetLoading(true);

            try
            {
                // Edits the existing package, reuses the package from an earlier attempt, or
                // starts a new one.
                var package = _existingPackage ?? SavedPackage ?? new SessionPackage();

                if (_existingPackage == null)
                {
                    // The client is set only on creation. Edit mode keeps the package's own
                    // ClientId.
                    if (_preselectedClient != null)
                    {
                        package.ClientId = _preselectedClient.Id;
                    }
                    else if (ClientComboBox.SelectedItem is Client selectedClient)
                    {
                        package.ClientId = selectedClient.Id;
                    }
                    else
                    {
                        ShowError("لطفا مراجع را انتخاب کنید.");
                        return;
                    }
                }

                if (TherapistComboBox.SelectedItem is not Therapist selectedTherapist)
                {
                    ShowError("لطفا درمانگر را انتخاب کنید.");
                    return;
                }

                package.TherapistId = selectedTherapist.Id;

                // int.Parse and decimal.Parse below rely on ValidateForm having already checked
                // these same normalized texts.
                var sessionCountText = SessionCountTextBox.Text
                    .ToEnglishDigits()
                    .Replace(",", "")
                    .Replace("٬", "");

                var pricePerSessionText = PricePerSessionTextBox.Text
                    .ToEnglishDigits()
                    .Replace(",", "")
                    .Replace("٬", "");

                package.Name = string.IsNullOrWhiteSpace(PackageNameTextBox.Text)
                    ? $"پکیج {sessionCountText.ToPersianDigits()} جلسه‌ای"
                    : PackageNameTextBox.Text.Trim();
                package.TotalSessions = int.Parse(sessionCountText);
                package.PricePerSession = decimal.Parse(pricePerSessionText);
                
                // مقادیر پیش‌فرض برای فیلدهای حذف شده
                package.DiscountPercent = 0;
                package.DepositAmount = 0;
                
                package.CalculatePrices();

                // The start date is today, not the first scheduled date, and it is set only on
                // creation.
                if (_existingPackage == null)
                {
                    package.StartDate = ClinicClock.Today;
                }
                
                package.Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();

                // Once a create has succeeded, a later click updates instead. Example: if the
                // package was saved but booking threw, a second Save updates that package and then
                // books the appointments again.
                if (_existingPackage != null || SavedPackage != null)
                {
                    SavedPackage = await _packageService.UpdateAsync(package);
                }
                else
                {
                    SavedPackage = await _packageService.CreateAsync(package);
                }

                // Appointments are booked only when creating and only when the schedule is not
                // empty.
                if (_generatedSchedule.Count > 0 && _existingPackage == null && SavedPackage != null)
                {
                    await CreateScheduledAppointmentsAsync(SavedPackage, selectedTherapist);
                }

                // The overlay is cleared before closing. The finally block clears it again on
                // every path.
                SetLoading(false);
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
        /// Books one appointment per schedule item with the same start time, duration, room and
        /// fee. When the service reports a booking conflict, the appointment is booked anyway with
        /// a warning note. After each booked appointment it tries to add a linked session.
        /// </summary>
        private async Task CreateScheduledAppointmentsAsync(SessionPackage package, Therapist therapist)
        {
            var appointmentService = App.Current.GetService<IAppointmentService>();
            var sessionService = App.Current.GetService<ISessionService>();
            
            // Only the appointment service is required. When the session service is missing, the
            // sessions are skipped.
            if (appointmentService == null)
            {
                throw new InvalidOperationException("سرویس نوبت‌دهی در دسترس نیست.");
            }

            // Expects the form "HH:mm". With nothing selected, 10:00 is used.
            var startTimeParts = (StartTimeComboBox.SelectedItem?.ToString() ?? "10:00").Split(':');
            var startTime = new TimeSpan(int.Parse(startTimeParts[0]), int.Parse(startTimeParts[1]), 0);
            
            var durationText = DurationComboBox.SelectedItem?.ToString() ?? "60";
            var duration = int.Parse(durationText);
            // Example: a start of 10:00 with a duration of 45 gives an end of 10:45.
            var endTime = startTime.Add(TimeSpan.FromMinutes(duration));

            var room = RoomComboBox.SelectedItem as Room;

            // فیکس مبلغ باجزئیات: هزینهٔ هر جلسه از مجموع ویزیت کل/تعداد (رُند به تومان)
            var feePerSession = package.TotalSessions > 0
                ? Math.Round(package.FinalPrice / package.TotalSessions, 0)
                : package.PricePerSession;

            int failCount = 0;
            var conflictDates = new List<string>();

            // The loop index gives the session number, so numbering follows the schedule order.
            for (int i = 0; i < _generatedSchedule.Count; i++)
            {
                var scheduleItem = _generatedSchedule[i];
                
                try
                {
                    var appointment = new Appointment
                    {
                        ClientId = package.ClientId,
                        TherapistId = package.TherapistId,
                        RoomId = room?.Id,
                        SessionPackageId = package.Id,
                        AppointmentDate = scheduleItem.Date.Date,
                        StartTime = startTime,
                        EndTime = endTime,
                        DurationMinutes = duration,
                        BookingType = "normal",
                        Status = "scheduled",
                        CustomFee = feePerSession,
                        Notes = $"پکیج: {package.Name}",
                        CreatedAt = ClinicClock.Now,
                        UpdatedAt = ClinicClock.Now
                    };
                    
                    // Only an InvalidOperationException whose message contains the booked-slot
                    // text is retried with ForceCreateAsync. The retry uses a new object with a
                    // conflict note. Any other failure goes to the outer catch and is counted.
                    try
                    {
                        await appointmentService.CreateAsync(appointment);
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("رزرو شده"))
                    {
                        appointment = new Appointment
                        {
                            ClientId = package.ClientId,
                            TherapistId = package.TherapistId,
                            RoomId = room?.Id,
                            SessionPackageId = package.Id,
                            AppointmentDate = scheduleItem.Date.Date,
                            StartTime = startTime,
                            EndTime = endTime,
                            DurationMinutes = duration,
                            BookingType = "normal",
                            Status = "scheduled",
                            CustomFee = feePerSession,
                            Notes = $"پکیج: {package.Name} ⚠️ تداخل با جلسه دیگر",
                            CreatedAt = ClinicClock.Now,
                            UpdatedAt = ClinicClock.Now
                        };
                        await appointmentService.ForceCreateAsync(appointment);
                        conflictDates.Add(scheduleItem.DateDisplay);
                    }
                    
                    // Reads the appointment's Id after the create call, and adds a session only
                    // when the Id is positive.
                    if (appointment.Id > 0 && sessionService != null)
                    {
                        var session = new Session
                        {
                            ClientId = package.ClientId,
                            TherapistId = package.TherapistId,
                            AppointmentId = appointment.Id,
                            SessionPackageId = package.Id,
                            SessionDate = scheduleItem.Date.Date.Add(startTime),
                            SessionNumber = i + 1,
                            DurationMinutes = duration,
                            SessionType = "individual",
                            Fee = feePerSession,
                            Status = "scheduled",
                            CreatedAt = ClinicClock.Now,
                            UpdatedAt = ClinicClock.Now
                        };
                        
                        // A failed session insert is ignored, so the appointment stays booked
                        // without a session.
                        try
                        {
                            await sessionService.CreateAsync(session);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    failCount++;
                }
            }

            // Throws only when every item failed. Save_Click then shows the message while
            // SavedPackage already holds the saved package. Partial failures are not reported.
            if (failCount > 0 && failCount == _generatedSchedule.Count)
            {
                throw new InvalidOperationException("ثبت جلسات با خطا مواجه شد. لطفا اتصال به پایگاه داده را بررسی کنید.");
            }
            
            // Lists the dates of appointments booked despite a conflict in one toast, one date per
            // line.
            if (conflictDates.Count > 0)
            {
                var conflictList = string.Join("\n  ", conflictDates);
                ClinicManager.App.Services.ToastService.Warning(
                    $"⚠️ {conflictDates.Count} جلسه با جلسه‌های دیگر تداخل دارد:\n  {conflictList}\n\n" +
                    "همه جلسات ثبت شدند. برای رفع تداخل، از تقویم استفاده کنید.");
            }
        }

        // ==================== اعتبارسنجی ====================

        private bool ValidateForm()
        {
            // Checks the client, the therapist, the session count and the price, then the
            // schedule, but only on creation. It returns false after showing the first problem it
            // finds.
            if (_existingPackage == null && _preselectedClient == null && ClientComboBox.SelectedItem == null)
            {
                ShowError("لطفا مراجع را انتخاب کنید.");
                return false;
            }

            if (TherapistComboBox.SelectedItem == null)
            {
                ShowError("لطفا درمانگر را انتخاب کنید.");
                return false;
            }

            var sessionCountText = SessionCountTextBox.Text
                .ToEnglishDigits()
                .Replace(",", "")
                .Replace("٬", "");

            if (!int.TryParse(sessionCountText, out int sessions) || sessions <= 0)
            {
                ShowError("تعداد جلسات باید بزرگتر از صفر باشد.");
                return false;
            }

            // The limit here is 100, so counts from 101 to 200 still show a preview but are
            // rejected at save time.
            if (sessions > 100)
            {
                ShowError("تعداد جلسات نمی‌تواند بیش از ۱۰۰ باشد.");
                return false;
            }

            var pricePerSessionText = PricePerSessionTextBox.Text
                .ToEnglishDigits()
                .Replace(",", "")
                .Replace("٬", "");

            if (!decimal.TryParse(pricePerSessionText, out decimal price) || price <= 0)
            {
                ShowError("قیمت هر جلسه باید بزرگتر از صفر باشد.");
                return false;
            }

            // برنامه ریزی: در حالت دستی تعداد تاریخ‌های انتخاب‌شده باید با تعداد جلسات برابر باشد
            if (_existingPackage == null && IsManualSchedule)
            {
                if (_generatedSchedule.Count == 0)
                {
                    ShowError("در حالت دستی، دست‌کم یک تاریخ جلسه اضافه کنید.");
                    return false;
                }

                if (_generatedSchedule.Count != sessions)
                {
                    ShowError($"تعداد تاریخ‌های انتخاب‌شده ({_generatedSchedule.Count.ToString().ToPersianDigits()}) " +
                              $"با تعداد جلسات ({sessions.ToString().ToPersianDigits()}) یکی نیست.");
                    return false;
                }
            }
            // برنامه ریزی: برای ایجاد با روزهای تکرار، باید برنامه تولید شده باشد
            else if (_existingPackage == null)
            {
                var selectedDays = GetSelectedDays();
                if (selectedDays.Count > 0 && _generatedSchedule.Count == 0)
                {
                    ShowError("خطا در محاسبه برنامه جلسات. لطفا تاریخ و تعداد جلسات را بررسی کنید.");
                    return false;
                }
            }

            return true;
        }

        // ==================== رابط کاربری ====================

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by its header.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the overlay while services are working and hides it again afterwards.
        /// </summary>
        private void SetLoading(bool isLoading)
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel and Close both set DialogResult to false, so the caller sees no saved
            // package.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A schedule row. The strings are ready to display, while Date holds the calendar day used
        /// for the appointment and session dates.
        /// </summary>
        public class ScheduleItem
        {
            public string Number { get; set; } = "";
            public string DateDisplay { get; set; } = "";
            public DateTime Date { get; set; }
            public string DayName { get; set; } = "";
        }
    }
}
