/*
 * Backs the settings screen. SettingsViewModel loads the clinic record, its working week, the
 * saved card-reader settings and the update status into bindable properties, and writes them back
 * through the clinic and settings services. Every card-reader change, typed by the user or found
 * by auto-detection, goes through ApplyPosAsync, which saves the settings, stops the reader
 * service and reconfigures it through PosBootstrapper. SyncIssuesViewModel lists sync conflicts
 * and rejected operations from the offline-first service, and reloads both lists after each
 * resolve or discard.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.App.Services;
using ClinicManager.Core.Helpers;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using CoreIntf = ClinicManager.Core.Interfaces;
using CoreSync = ClinicManager.Core.Sync;
using ClinicManager.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using HandyControl.Controls;
using MessageBox = HandyControl.Controls.MessageBox;

namespace ClinicManager.App.ViewModels
{
    /// <summary>
    /// Value/Display pairs for choice lists; in this file only PosKindItem is filled, and its Value
    /// is the string kept in PosKind.
    /// </summary>
    public record ThemeItem(string Value, string Display);
    public record AccentColorItem(string Value, string Display, string Color);
    
    public record FontSizeItem(string Value, string Display);
    
    public record BackupFrequencyItem(string Value, string Display);
    
    /// <summary>درگاه‌های POS ایران</summary>
    public record PosKindItem(string Value, string Display);

    /// <summary>هر روز کاری در تنظیمات مطب</summary>
    public partial class WorkingDayViewModel : ObservableObject
    {
        /// <summary>
        /// Used as the index into JalaliDate.DayNames on load and passed back unchanged on save, so
        /// each row keeps its own day.
        /// </summary>
        public DayOfWeekPersian DayOfWeek { get; init; }
        public string DayName { get; init; } = string.Empty;
        [ObservableProperty] private bool _isWorkingDay;
        /// <summary>
        /// These defaults are replaced on load; the same hours are the fallbacks used on save when
        /// a typed time does not parse.
        /// </summary>
        [ObservableProperty] private string _startTime = "08:00";
        [ObservableProperty] private string _endTime = "18:00";
    }

    // ------------------------------------------------------------------
    // تعارض‌ها و پس‌زده‌ها — سطرِ نمایشی
    // ------------------------------------------------------------------
    public partial class SyncIssuesViewModel : ObservableObject
    {
        private readonly CoreIntf.IOfflineFirstService _offlineFirst;

        /// <summary>
        /// Shared guard for loading and every resolve or discard command, so only one service call
        /// runs at a time.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _hasConflicts;
        [ObservableProperty] private bool _hasRejections;
        /// <summary>
        /// True only when both lists are empty, so the empty-state text and the lists are never
        /// shown together.
        /// </summary>
        [ObservableProperty] private bool _hasNothing;

        public SyncIssuesViewModel(CoreIntf.IOfflineFirstService offlineFirst)
        {
            _offlineFirst = offlineFirst;
        }

        /// <summary>
        /// Conflicts hold display rows built by SyncIssueRow.From, while Rejections hold the
        /// service's objects as they are.
        /// </summary>
        public ObservableCollection<SyncIssueRow> Conflicts { get; } = new();
        public ObservableCollection<CoreIntf.SyncRejection> Rejections { get; } = new();

        /// <summary>خلاصهٔ حالت برای بالای صفحه — «چیست و چه باید کرد» را بدون قفل شدن نشان می‌دهد.</summary>
        [ObservableProperty] private string _summary = string.Empty;

        [RelayCommand]
        public async Task LoadAsync()
        {
            // A call made while another operation runs returns at once without refreshing.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // Both lists are cleared before fetching, so a reload replaces the rows instead of
                // adding duplicates.
                Conflicts.Clear();
                Rejections.Clear();

                foreach (var c in await _offlineFirst.GetConflictsAsync())
                    Conflicts.Add(SyncIssueRow.From(c));

                foreach (var r in await _offlineFirst.GetRejectedOperationsAsync())
                    Rejections.Add(r);

                HasConflicts = Conflicts.Count > 0;
                HasRejections = Rejections.Count > 0;
                HasNothing = !HasConflicts && !HasRejections;

                Summary = BuildSummary(Conflicts.Count, Rejections.Count, _offlineFirst.UnsyncedCount);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>متن خلاصه — ثابت قابل‌تست، نه منطق تو در تو در کد‌پشت.</summary>
        internal static string BuildSummary(int conflicts, int rejections, int unsynced)
        {
            // With no conflicts or rejections the queue size decides the text: (0, 0, 3) gives the
            // queued message with 3 in Persian digits, and (0, 0, 0) gives the all-saved message.
            // Otherwise unsynced is ignored: (2, 1, 5) joins the conflict part and the rejection
            // part with " · ", then turns the whole string into Persian digits.
            if (conflicts == 0 && rejections == 0)
            {
                // صف منتظرِ ارسال خودکار است.
                return unsynced > 0
                    ? $"هیچ موردی نیازمند تصمیم شما نیست. {JalaliDate.ToPersianDigits(unsynced.ToString())} عملیات هنوز در صف ارسال است و خودکار فرستاده می‌شود."
                    : "همه‌چیز روی سرور ثبت شده است.";
            }
            var parts = new List<string>();
            if (conflicts > 0) parts.Add($"{conflicts} مورد نیازمند تصمیم شما");
            if (rejections > 0) parts.Add($"{rejections} مورد به‌دلیل نداشتن دسترسی رد شد");
            return JalaliDate.ToPersianDigits(string.Join(" · ", parts));
        }

        /// <summary>
        /// Retry maps to KeepLocal, Discard to KeepServer and Merge to Merge, all through
        /// ResolveAsync.
        /// </summary>
        [RelayCommand]
        private Task RetryAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.KeepLocal);

        [RelayCommand]
        private Task DiscardAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.KeepServer);

        [RelayCommand]
        private Task MergeAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.Merge);

        private async Task ResolveAsync(SyncIssueRow row, CoreSync.ConflictResolution resolution)
        {
            // A null row or a busy view model makes the command do nothing.
            if (row is null || IsBusy) return;
            IsBusy = true;
            try
            {
                await _offlineFirst.ResolveConflictAsync(row.Id, resolution);
            }
            finally { IsBusy = false; }
            // IsBusy is cleared in the finally block before this reload, because LoadAsync returns
            // at once while IsBusy is true. If resolving throws, the reload is skipped and the
            // exception goes to the caller.
            await LoadAsync();
        }

        [RelayCommand]
        private async Task DiscardRejectionsAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try { await _offlineFirst.DiscardRejectedOperationsAsync(); }
            finally { IsBusy = false; }
            // Same order as ResolveAsync: release IsBusy first, then reload so the discarded
            // rejections leave the list.
            await LoadAsync();
        }
    }

    /// <summary>صفحهٔ تنظیمات: اطلاعات و ساعات کاری مطب، کارتخوان و وضعیت به‌روزرسانی.</summary>
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly CoreIntf.IClinicService _clinicService;
        private readonly CoreIntf.ISettingsService _settingsService;
        private readonly CoreIntf.IAutoUpdateService _updateService;
        private readonly CoreIntf.IPosService _posService;
        /// <summary>
        /// Lets AttachUpdateEvents be called more than once without subscribing the handlers twice.
        /// </summary>
        private bool _updateEventsAttached;

        [ObservableProperty] private string _clinicName = string.Empty;
        [ObservableProperty] private string _clinicAddress = string.Empty;
        /// <summary>
        /// Kept as loaded so the save can send the same bytes back.
        /// </summary>
        [ObservableProperty] private byte[]? _clinicLogo;
        [ObservableProperty] private CoreIntf.UpdateState _updateState;
        [ObservableProperty] private string _latestVersion = string.Empty;

        public ObservableCollection<WorkingDayViewModel> WorkingDays { get; } = new();

        // The values PosBootstrapper reads from AppSettings.PosKind.
        public IReadOnlyList<PosKindItem> PosKinds { get; } = new PosKindItem[]
        {
            new("None", "بدون اتصال (ثبت دستی)"),
            new("Serial", "کابل (پورت COM)"),
            new("Tcp", "شبکه (LAN)")
        };
        /// <summary>
        /// Filled from the POS service's available ports on each load.
        /// </summary>
        public ObservableCollection<string> PosPorts { get; } = new();
        [ObservableProperty] private string _posKind = "None";
        [ObservableProperty] private string _posPort = string.Empty;
        [ObservableProperty] private string _posTcpHost = string.Empty;
        /// <summary>
        /// 1024 matches the TCP port used in auto-detection when a candidate gives none.
        /// </summary>
        [ObservableProperty] private int _posTcpPort = 1024;
        [ObservableProperty] private string _posStatus = string.Empty;

        /// <summary>
        /// Raised after the clinic and its week both save, and after every ApplyPosAsync.
        /// </summary>
        public event Action? SettingsSaved;

        public SettingsViewModel(CoreIntf.IClinicService clinicService, CoreIntf.ISettingsService settingsService,
            CoreIntf.IAutoUpdateService updateService, CoreIntf.IPosService posService)
        {
            _clinicService = clinicService;
            _settingsService = settingsService;
            _updateService = updateService;
            _posService = posService;
        }

        [RelayCommand]
        private async Task LoadSettingsAsync()
        {
            var clinic = await _clinicService.GetClinicAsync();
            var settings = await _settingsService.LoadAsync();
            // The clinic's own name wins when it is not blank; otherwise the name in AppSettings
            // is used, or an empty string.
            ClinicName = !string.IsNullOrWhiteSpace(clinic?.Name)
                ? clinic.Name
                : settings.ClinicName ?? string.Empty;
            ClinicAddress = clinic?.Address ?? string.Empty;
            ClinicLogo = clinic?.LogoData;
            // The rows are rebuilt on every load, so earlier unsaved edits to the week are lost.
            WorkingDays.Clear();
            foreach (var day in await _clinicService.GetWorkingDaysAsync())
                WorkingDays.Add(new WorkingDayViewModel
                {
                    DayOfWeek = day.DayOfWeek,
                    DayName = JalaliDate.DayNames[(int)day.DayOfWeek],
                    IsWorkingDay = day.IsWorkingDay,
                    StartTime = day.StartTime.ToString(@"hh\:mm"),
                    EndTime = day.EndTime.ToString(@"hh\:mm")
                });
            // Copies the saved reader fields into the bindable properties before the port list is
            // refreshed.
            ShowPos(settings);
            PosPorts.Clear();
            foreach (var port in _posService.GetAvailablePorts()) PosPorts.Add(port);
            // Takes the service's current update state; later changes arrive only after
            // AttachUpdateEvents.
            UpdateState = _updateService.State;
            LatestVersion = _updateService.LatestVersion;
        }

        /// <summary>Saves the clinic and its week through the same calls as ClinicSetupView.</summary>
        [RelayCommand]
        private async Task SaveClinicSettingsAsync()
        {
            // A blank name shows a warning and saves nothing.
            if (string.IsNullOrWhiteSpace(ClinicName))
            {
                ToastService.Warning("لطفاً نام کلینیک را وارد کنید");
                return;
            }
            try
            {
                // The logo is sent back as loaded, since SaveClinicAsync replaces it.
                var result = await _clinicService.SaveClinicAsync(new Clinic
                {
                    Name = ClinicName.Trim(), Address = ClinicAddress.Trim(), LogoData = ClinicLogo
                }, queueForSync: true);
                // A failed clinic save stops here, so the working days are not saved in that case.
                if (!result.Success)
                {
                    ToastService.Error(result.Message ?? "خطا در ذخیره اطلاعات کلینیک");
                    return;
                }
                // A time that does not parse falls back to 08:00 for start or 18:00 for end, so a
                // typo saves default hours instead of failing.
                var days = WorkingDays.Select(d => new WorkingDay
                {
                    DayOfWeek = d.DayOfWeek,
                    IsWorkingDay = d.IsWorkingDay,
                    StartTime = WireDate.TryParseTime(d.StartTime, out var start) ? start : new TimeSpan(8, 0, 0),
                    EndTime = WireDate.TryParseTime(d.EndTime, out var end) ? end : new TimeSpan(18, 0, 0)
                }).ToList();
                // The clinic is already saved at this point; only the week's failure is reported.
                if (!await _clinicService.SaveWorkingDaysAsync(days))
                {
                    ToastService.Error("خطا در ذخیره ساعات کاری");
                    return;
                }
                SettingsSaved?.Invoke();
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا: {ex.Message}");
            }
        }

        /// <summary>Saves the manually chosen card reader and applies it to the running service.</summary>
        [RelayCommand]
        private async Task SavePosAsync()
        {
            try
            {
                // The full settings are loaded so that only the four reader fields change; the
                // saved baud rate and all other settings stay as they were.
                var settings = await _settingsService.LoadAsync();
                settings.PosKind = PosKind;
                settings.PosPort = PosPort.Trim();
                settings.PosTcpHost = PosTcpHost.Trim();
                settings.PosTcpPort = PosTcpPort;
                await ApplyPosAsync(settings);
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries each COM port and LAN candidate with the service's own handshake (DiagnoseAsync);
        /// a reader found is saved and started, otherwise the saved settings are applied again.
        /// </summary>
        [RelayCommand]
        private async Task AutoDetectPosAsync()
        {
            // Auto-detection needs the concrete PosService and its Discovery; with any other
            // implementation the command does nothing.
            if (_posService is not ClinicManager.Services.PosService pos) return;
            try
            {
                // Progress<T> is built on the UI thread, so status reports from inside Task.Run
                // are posted back to that thread before they set PosStatus.
                var progress = new Progress<string>(text => PosStatus = text);
                // For each candidate the callback reconfigures the shared service and uses its
                // DiagnoseAsync result as the answer, falling back to 19200 baud for serial and
                // port 1024 for TCP.
                var found = await Task.Run(() => pos.Discovery.AutoDetectAsync(async (kind, port, baud, host, tcpPort, ct) =>
                {
                    if (kind == "Serial") pos.ConfigureSerial(port!, baud ?? 19200);
                    else pos.ConfigureTcp(host!, tcpPort ?? 1024);
                    return (await pos.DiagnoseAsync()).Ok;
                }, progress: progress));
                var settings = await _settingsService.LoadAsync();
                // Probing left the service set to the last candidate tried, so with no reader
                // found the saved settings are applied again without saving anything.
                if (found is null)
                {
                    await ClinicManager.Services.Pos.PosBootstrapper.ConfigureAndMaybeStartAsync(_posService, settings);
                    PosStatus = "کارتخوانی پیدا نشد. پرداخت‌ها را با «کارتخوان (ثبت دستی)» ثبت کنید.";
                    return;
                }
                settings.PosKind = found.Kind;
                // Only the transport that was found is copied, and a missing baud rate or port
                // keeps the value already saved.
                if (found.PortName is not null) (settings.PosPort, settings.PosBaudRate) = (found.PortName, found.BaudRate ?? settings.PosBaudRate);
                if (found.Host is not null) (settings.PosTcpHost, settings.PosTcpPort) = (found.Host, found.Port ?? settings.PosTcpPort);
                await ApplyPosAsync(settings);
            }
            catch (Exception ex)
            {
                ToastService.Error($"خطا: {ex.Message}");
            }
        }

        /// <summary>Saves the card reader settings and configures the running service as the start does.</summary>
        private async Task ApplyPosAsync(CoreIntf.AppSettings settings)
        {
            // Save first, then show, stop and reconfigure, so the screen and the running service
            // both match what is stored.
            await _settingsService.SaveAsync(settings);
            ShowPos(settings);
            // The service is stopped before it is reconfigured, so the old connection does not
            // stay open next to the new one.
            _posService.Stop();
            var connected = await ClinicManager.Services.Pos.PosBootstrapper.ConfigureAndMaybeStartAsync(_posService, settings);
            // A connection gives the success text; otherwise the text tells kind None (connection
            // turned off) apart from a reader that did not answer.
            PosStatus = connected ? "کارتخوان وصل شد."
                : settings.PosKind == "None" ? "اتصال مستقیم کارتخوان خاموش است."
                : "تنظیمات ذخیره شد ولی کارتخوان پاسخ نداد.";
            SettingsSaved?.Invoke();
        }

        /// <summary>
        /// The baud rate has no field on this screen and is not copied.
        /// </summary>
        private void ShowPos(CoreIntf.AppSettings settings)
        {
            PosKind = settings.PosKind;
            PosPort = settings.PosPort;
            PosTcpHost = settings.PosTcpHost;
            PosTcpPort = settings.PosTcpPort;
        }

        public void AttachUpdateEvents()
        {
            // A repeated call returns early, so each update event runs its handler once.
            if (_updateEventsAttached) return;
            _updateService.OnStateChanged += OnUpdateStateChanged;
            _updateService.OnUpdateAvailable += OnUpdateAvailable;
            _updateEventsAttached = true;
        }

        public void DetachUpdateEvents()
        {
            _updateService.OnStateChanged -= OnUpdateStateChanged;
            _updateService.OnUpdateAvailable -= OnUpdateAvailable;
            // Resetting the flag lets a later AttachUpdateEvents subscribe again.
            _updateEventsAttached = false;
        }

        private void OnUpdateStateChanged(object? sender, CoreIntf.UpdateState state) => UpdateState = state;

        /// <summary>
        /// A result with no NewVersion keeps the version shown before.
        /// </summary>
        private void OnUpdateAvailable(object? sender, CoreIntf.UpdateCheckResult result) =>
            LatestVersion = result.NewVersion ?? LatestVersion;
    }
}
