/*
 * Moves the app onto another clinic's local workspace when an account or license belongs to a
 * clinic other than the one stored on this device. OfferSwitchIfDifferentClinic compares the two
 * ids, then informs or asks the user, records the request with ClinicWorkspace and restarts the
 * process. CompleteSwitch later applies the switch outcome to credential storage.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Money;
using ClinicManager.Core.Security;
using ClinicManager.Data;
using ClinicManager.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Services;

public static class ClinicSwitchService
{
    
    public static bool OfferSwitchIfDifferentClinic(int? clinicId, string? clinicName,
        Window? owner, bool mandatory = false)
    {
        // A null, zero or negative id leaves nothing to compare, so no switch happens.
        if (clinicId is not > 0) return false;

        var stored = StoredClinicId();
        if (!ClinicWorkspace.NeedsSwitch(clinicId.Value, stored)) return false;

        var pending = CountUnsentChanges();
        var who = string.IsNullOrWhiteSpace(clinicName)
            ? "کلینیک این حساب"
            : "«" + clinicName + "»";
        // Names the clinic, or uses a generic phrase when the name is blank. A warning with the
        // unsent-change count in Persian digits is added only when that count is above zero.
        var message =
            $"این {(mandatory ? "لایسنس" : "حساب")} مال {who} است و داده‌های فعلی این دستگاه مال کلینیک دیگری است.\n\n" +
            "برنامه بسته و دوباره باز می‌شود و فقط اطلاعات همین کلینیک را نشان می‌دهد. " +
            "داده‌های کلینیک قبلی روی همین دستگاه سالم نگه داشته می‌شود و هر وقت دوباره با آن " +
            "کلینیک وارد شوید برمی‌گردد." +
            (pending > 0
                ? "\n\n⚠ " + TomanText.ToPersianDigits(
                    pending.ToString(CultureInfo.InvariantCulture)) +
                  " تغییر کلینیک فعلی هنوز به سرور نرسیده است. پاک نمی‌شوند و دفعه بعد که با همان کلینیک " +
                  "وارد شوید فرستاده می‌شوند."
                : string.Empty);

        // A mandatory switch only informs the user. Otherwise, declining the confirmation returns
        // false and nothing changes.
        if (mandatory)
        {
            MessageDialog.ShowInfo(message, "باز کردن اطلاعات کلینیک دیگر", owner);
        }
        else if (!ConfirmDialog.Show(message, "باز کردن اطلاعات کلینیک دیگر",
                     "بله، با اطلاعات این کلینیک باز شود", "انصراف", ConfirmType.Info, owner))
        {
            return false;
        }

        // The request is recorded before Restart, because Restart shuts this application down.
        ClinicWorkspace.RequestSwitch(clinicId.Value, stored);
        Restart();
        return true;
    }

    
    public static void CompleteSwitch(ICredentialStorage credentials, ClinicWorkspace.SwitchOutcome outcome)
    {
        if (!outcome.Switched) return;

        // Clears every stored credential and writes back only the target clinic_id, so no value
        // from the previous clinic carries over.
        CredentialSession.Change(credentials, () =>
        {
            credentials.ClearAll();
            credentials.StoreValue("clinic_id",
                outcome.To.ToString(CultureInfo.InvariantCulture));
        });

        // A clinic with no restored workspace has no sync time and cursor values, so its next
        // sync starts from scratch. The store refuses an empty value: old ones are deleted.
        if (!outcome.RestoredExisting && credentials is CredentialStorage store)
        {
            store.DeleteValue($"last_sync_time_{outcome.To}");
            store.DeleteValue($"seq_cursors_{outcome.To}");
        }
    }

    /// <summary>
    /// Returns null when the service, the value or the parse is missing, when the id is not
    /// positive, or when anything throws.
    /// </summary>
    private static int? StoredClinicId()
    {
        try
        {
            return int.TryParse(App.Current.GetService<ICredentialStorage>()?.GetValue("clinic_id"),
                out var id) && id > 0
                ? id
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static int CountUnsentChanges()
    {
        try
        {
            using var context = App.Current.GetService<IDbContextFactory<ClinicDbContext>>()
                .CreateDbContext();
            // Counts operations whose status is not Completed. Any failure yields 0, which drops
            // the warning from the message.
            return context.PendingOperations.Count(o => o.Status != ClinicManager.Core.Sync.OperationStatus.Completed);
        }
        catch
        {
            return 0;
        }
    }

    
    /// <summary>
    /// Launches a new copy of this executable with the current process id as --after-exit, then
    /// shuts down. If no path is found, no new process starts, but shutdown still happens.
    /// </summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(exe))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                
                Arguments = $"--after-exit={Environment.ProcessId}",
                UseShellExecute = true
            });
        }
        Application.Current.Shutdown();
    }
}
