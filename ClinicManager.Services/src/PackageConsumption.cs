using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;

namespace ClinicManager.Services;

/// <summary>
/// کسر یک جلسه از پکیج هنگام تکمیل یک جلسه.
/// پکیج‌های تک‌جلسه‌ای نادیده گرفته می‌شوند. اگر این جلسه سلفاً مصرف‌شده باشد، دوباره کسر نمی‌شود.
/// </summary>
public static class PackageConsumption
{
    /// <summary>
    /// Returns null when nothing is deducted silently, otherwise a Persian message for the user; a
    /// failed deduction yields a message instead of an exception.
    /// </summary>
    public static async Task<string?> TryConsumeAsync(
        ISessionPackageService packages, int packageId, int sessionId)
    {
        var pkg = await packages.GetByIdAsync(packageId);
        // A missing package falls through and is attempted anyway.
        if (pkg?.IsPerSession == true) return null;

        var usages = await packages.GetUsageHistoryAsync(packageId);
        // Deleted usages do not count, so a session whose usage was removed can be deducted again.
        if (usages.Any(u => u.SessionId == sessionId && !u.IsDeleted)) return null;

        try
        {
            await packages.UseSessionAsync(packageId, sessionId);
            // Reloaded after deduction so the message shows the updated remaining count.
            var fresh = await packages.GetByIdAsync(packageId);
            return fresh == null
                ? "یک جلسه از پکیج کسر شد."
                : $"یک جلسه از پکیج کسر شد؛ {TomanText.ToPersianDigits(fresh.RemainingSessions.ToString())} جلسه دیگر باقی است.";
        }
        catch (InvalidOperationException ex)
        {
            return $"جلسه تکمیل شد ولی از پکیج کسر نشد: {ex.Message}";
        }
    }
}
