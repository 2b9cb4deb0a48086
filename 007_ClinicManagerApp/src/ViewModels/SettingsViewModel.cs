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
using MsgBtn = System.Windows.MessageBoxButton;
using MsgImg = System.Windows.MessageBoxImage;
using MsgRes = System.Windows.MessageBoxResult;

namespace ClinicManager.App.ViewModels
{
    public record ThemeItem(string Value, string Display);
    public record AccentColorItem(string Value, string Display, string Color);
    
    public record FontSizeItem(string Value, string Display);
    
    public record BackupFrequencyItem(string Value, string Display);
    
    /// <summary>درگاه‌های POS ایران</summary>
    public record PosKindItem(string Value, string Display);

    /// <summary>هر روز کاری در تنظیمات مطب</summary>
    public partial class WorkingDayViewModel : ObservableObject
    {
        public DayOfWeekPersian DayOfWeek { get; init; }
        public string DayName { get; init; } = string.Empty;
        [ObservableProperty] private bool _isWorkingDay;
        /// <summary>
        /// Times are kept as "HH:mm" strings, and a new day defaults to 08:00–18:00.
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

        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _hasConflicts;
        [ObservableProperty] private bool _hasRejections;
        [ObservableProperty] private bool _hasNothing;

        public SyncIssuesViewModel(CoreIntf.IOfflineFirstService offlineFirst)
        {
            _offlineFirst = offlineFirst;
        }

        public ObservableCollection<SyncIssueRow> Conflicts { get; } = new();
        public ObservableCollection<CoreIntf.SyncRejection> Rejections { get; } = new();

        /// <summary>خلاصهٔ حالت برای بالای صفحه — «چیست و چه باید کرد» را بدون قفل شدن نشان می‌دهد.</summary>
        [ObservableProperty] private string _summary = string.Empty;

        [RelayCommand]
        public async Task LoadAsync()
        {
            // Guards against overlapping loads. A second call while one is running returns without
            // touching the collections.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // Both lists are cleared before fetching, so a reload fully replaces the rows
                // instead of appending duplicates.
                Conflicts.Clear();
                Rejections.Clear();

                foreach (var c in await _offlineFirst.GetConflictsAsync())
                    Conflicts.Add(SyncIssueRow.From(c));

                foreach (var r in await _offlineFirst.GetRejectedOperationsAsync())
                    Rejections.Add(r);

                HasConflicts = Conflicts.Count > 0;
                HasRejections = Rejections.Count > 0;
                // HasNothing is true only when both lists are empty. UnsyncedCount does not affect
                // it, so queued operations still show the empty state.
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
            // When nothing needs a decision, only the pending-queue count is shown. With no
            // conflicts, no rejections and an unsynced count of zero, the "all recorded on server"
            // text is returned.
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
            // The digits are converted once over the joined text. For example, 2 conflicts and 1
            // rejection produce two parts separated by " · ", both shown in Persian digits.
            return JalaliDate.ToPersianDigits(string.Join(" · ", parts));
        }

        [RelayCommand]
        private Task RetryAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.KeepLocal);

        [RelayCommand]
        private Task DiscardAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.KeepServer);

        [RelayCommand]
        private Task MergeAsync(SyncIssueRow row) => ResolveAsync(row, CoreSync.ConflictResolution.Merge);

        private async Task ResolveAsync(SyncIssueRow row, CoreSync.ConflictResolution resolution)
        {
            // A null row, or any click while a load or resolve is running, is ignored rather than
            // queued.
            if (row is null || IsBusy) return;
            IsBusy = true;
            try
            {
                await _offlineFirst.ResolveConflictAsync(row.Id, resolution);
            }
            finally { IsBusy = false; }
            // IsBusy is reset in the finally block before this call, because LoadAsync returns at
            // once while IsBusy is true and the list would not refresh.
            await LoadAsync();
        }

        [RelayCommand]
        private async Task DiscardRejectionsAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try { await _offlineFirst.DiscardRejectedOperationsAsync(); }
            finally { IsBusy = false; }
            // The reload runs after IsBusy is cleared, for the same reason as in ResolveAsync, so
            // the cleared rejections disappear from the list.
            await LoadAsync();
        }
    }

    /// <summary>صفحهٔ تنظیمات: نام مطب و وضعیت به‌روزرسانی.</summary>
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly CoreIntf.IClinicService _clinicService;
        private readonly CoreIntf.ISettingsService _settingsService;
        private readonly CoreIntf.IAutoUpdateService _updateService;
        private bool _updateEventsAttached;

        [ObservableProperty] private string _clinicName = string.Empty;
        [ObservableProperty] private CoreIntf.UpdateState _updateState;
        [ObservableProperty] private string _latestVersion = string.Empty;

        public event Action? SettingsSaved;

        public SettingsViewModel(CoreIntf.IClinicService clinicService, CoreIntf.ISettingsService settingsService,
            CoreIntf.IAutoUpdateService updateService)
        {
            _clinicService = clinicService;
            _settingsService = settingsService;
            _updateService = updateService;
        }

        [RelayCommand]
        private async Task LoadSettingsAsync()
        {
            var clinic = await _clinicService.GetClinicAsync();
            ClinicName = !string.IsNullOrWhiteSpace(clinic?.Name)
                ? clinic.Name
                : (await _settingsService.LoadAsync())?.ClinicName ?? string.Empty;
            UpdateState = _updateService.State;
            LatestVersion = _updateService.LatestVersion;
        }

        public void AttachUpdateEvents()
        {
            if (_updateEventsAttached) return;
            _updateService.OnStateChanged += OnUpdateStateChanged;
            _updateService.OnUpdateAvailable += OnUpdateAvailable;
            _updateEventsAttached = true;
        }

        public void DetachUpdateEvents()
        {
            _updateService.OnStateChanged -= OnUpdateStateChanged;
            _updateService.OnUpdateAvailable -= OnUpdateAvailable;
            _updateEventsAttached = false;
        }

        private void OnUpdateStateChanged(object? sender, CoreIntf.UpdateState state) => UpdateState = state;

        private void OnUpdateAvailable(object? sender, CoreIntf.UpdateCheckResult result) =>
            LatestVersion = result.NewVersion ?? LatestVersion;
    }
}
