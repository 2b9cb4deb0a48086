/*
 * Shows the held changes from IHeldChangesService and lets the user apply, reschedule, edit
 * locally or discard each one. Dialogs that need the view come in through the
 * RequestRescheduleAsync, RequestDiscardReasonAsync and OpenLocalEditorAsync delegates, and an
 * action that needs an unset delegate does nothing. IsLoading also serves as a busy gate: every
 * operation returns early while it is set, so only one runs at a time. Each action that goes
 * through reloads the list afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Money;
using ClinicManager.Core.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClinicManager.App.ViewModels;

public sealed class HeldChangesViewModel : ObservableObject
{
    private readonly IHeldChangesService _service;
    private bool _isLoading;
    private string? _statusBanner;
    private string _countSummary = "۰ مورد";

    public HeldChangesViewModel(IHeldChangesService service)
    {
        _service = service;
        // Commands start the async work without awaiting it; each method catches its own
        // exceptions, and null command parameters are ignored.
        RefreshCommand = new RelayCommand(() => { _ = LoadAsync(); });
        FixAndApplyCommand = new RelayCommand<DesktopHeldChangeItem>(item =>
        {
            if (item is not null) _ = FixAndApplyAsync(item);
        });
        EditLocallyCommand = new RelayCommand<DesktopHeldChangeItem>(item =>
        {
            if (item is not null) _ = EditLocallyAsync(item);
        });
        DiscardCommand = new RelayCommand<DesktopHeldChangeItem>(item =>
        {
            if (item is not null) _ = DiscardAsync(item);
        });
    }
    public ObservableCollection<DesktopHeldChangeItem> Items { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        // IsEmpty depends on IsLoading, so its change is raised here too; this keeps the empty
        // state hidden while a load runs.
        set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    public string? StatusBanner
    {
        get => _statusBanner;
        set { if (SetProperty(ref _statusBanner, value)) OnPropertyChanged(nameof(HasStatusBanner)); }
    }

    public bool HasStatusBanner => !string.IsNullOrWhiteSpace(StatusBanner);

    /// <summary>
    /// Changes to Items do not raise this, so LoadAsync raises it after refilling the collection.
    /// </summary>
    public bool IsEmpty => !IsLoading && Items.Count == 0;

    public string CountSummary
    {
        get => _countSummary;
        set => SetProperty(ref _countSummary, value);
    }

    public Func<DesktopHeldChangeItem, Task<DesktopHeldApplyRequest?>>? RequestRescheduleAsync { get; set; }

    public Func<DesktopHeldChangeItem, Task<string?>>? RequestDiscardReasonAsync { get; set; }

    public Func<DesktopHeldChangeItem, Task<bool>>? OpenLocalEditorAsync { get; set; }

    public ICommand RefreshCommand { get; }

    public ICommand FixAndApplyCommand { get; }

    public ICommand EditLocallyCommand { get; }

    public ICommand DiscardCommand { get; }

    /// <summary>
    /// Skipped while another operation holds IsLoading, so the actions call it only after their
    /// finally has cleared the flag. A null result leaves Items empty, the banner null and a count
    /// of 0. If the service call throws, the old Items remain, and the banner shows the message
    /// from UserFacingError.Safe.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsLoading)
            return;

        IsLoading = true;
        try
        {
            var result = await _service.LoadAsync();
            Items.Clear();
            if (result?.Items is { } items)
            {
                foreach (var item in items)
                    Items.Add(item);
            }

            StatusBanner = result?.StatusMessage;
            CountSummary = TomanText.ToPersianDigits($"{Items.Count} مورد در انتظار تصمیم");
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex)
        {
            StatusBanner = Infrastructure.UserFacingError.Safe(ex, "بارگذاری فهرست ناموفق بود.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Picks a path from the item's flags. An item that can only be edited locally goes to
    /// EditLocallyAsync before IsLoading is set, because that method sets the flag itself; with
    /// neither apply nor reschedule allowed, nothing happens. Rescheduling takes precedence over
    /// plain apply and needs the reschedule delegate, and a null request means the user cancelled.
    /// </summary>
    public async Task FixAndApplyAsync(DesktopHeldChangeItem item)
    {
        if (IsLoading)
            return;

        if (item.CanEditLocally && !item.CanApply && !item.CanReschedule)
        {
            await EditLocallyAsync(item);
            return;
        }

        if (!item.CanApply && !item.CanReschedule)
            return;

        IsLoading = true;
        try
        {
            DesktopHeldApplyRequest? editRequest = null;
            if (item.CanReschedule)
            {
                if (RequestRescheduleAsync is null)
                    return;
                editRequest = await RequestRescheduleAsync(item);
                if (editRequest is null)
                    return;
            }
            else if (!Views.Shared.MessageDialog.ShowConfirm(
                         $"آیا «{item.Summary}» روی سرور اعمال شود؟", "تایید اعمال تغییر", "اعمال", "انصراف"))
            {
                // Cancelling at either dialog returns from inside try, so the finally clears
                // IsLoading but the reload below is skipped.
                return;
            }

            // editRequest stays null for a plain apply after confirmation.
            await _service.ApplyAsync(item, editRequest);
            Services.ToastService.Success("تغییر روی سرور اعمال شد.");
        }
        catch (Exception ex)
        {
            Views.Shared.MessageDialog.ShowWarning(
                Infrastructure.UserFacingError.Safe(ex, "اعمال تغییر ناموفق بود؛ ساعت یا اطلاعات را بررسی کنید."),
                "اصلاح انجام نشد");
        }
        finally
        {
            IsLoading = false;
        }

        // Refresh regardless of success OR failure, otherwise an item whose
        // apply failed stays on the screen in its old state.
        await LoadAsync();
    }

    /// <summary>
    /// The reload runs only when the editor reports true; a false result or an exception returns
    /// before it and leaves the list as it was. An exception appears on the banner instead of in a
    /// dialog.
    /// </summary>
    public async Task EditLocallyAsync(DesktopHeldChangeItem item)
    {
        if (IsLoading || !item.CanEditLocally || OpenLocalEditorAsync is null)
            return;

        IsLoading = true;
        try
        {
            if (!await OpenLocalEditorAsync(item))
                return;

            Services.ToastService.Info("تغییر محلی ذخیره شد؛ همگام سازی مجدد به زودی انجام می شود.");
        }
        catch (Exception ex)
        {
            StatusBanner = Infrastructure.UserFacingError.Safe(ex, "باز کردن ویرایشگر ممکن نشد.");
            return;
        }
        finally
        {
            IsLoading = false;
        }

        await LoadAsync();
    }

    /// <summary>
    /// A null or blank reason counts as a cancel and skips both the service call and the reload.
    /// </summary>
    public async Task DiscardAsync(DesktopHeldChangeItem item)
    {
        if (IsLoading || !item.CanDiscard || RequestDiscardReasonAsync is null)
            return;

        IsLoading = true;
        try
        {
            var reason = await RequestDiscardReasonAsync(item);
            if (string.IsNullOrWhiteSpace(reason))
                return;

            await _service.DiscardAsync(item, reason);
            Services.ToastService.Success("تغییر روی سرور کنار گذاشته شد.");
        }
        catch (Exception ex)
        {
            Views.Shared.MessageDialog.ShowWarning(
                Infrastructure.UserFacingError.Safe(ex, "کنار گذاشتن تغییر ناموفق بود."),
                "عملیات ناموفق");
        }
        finally
        {
            IsLoading = false;
        }

        // Refresh regardless of success, otherwise a failed discard leaves the
        // item stuck on the screen in its original terminal state.
        await LoadAsync();
    }
}
