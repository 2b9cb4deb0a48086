/*
 * Licensing contract and its data: ILicenseService activates a license from a file, a key or trial
 * mode, validates it locally or online, reports limits, edition and feature access, and raises
 * OnLicenseStatusChanged. LicenseInfo holds an active license and derives expiry, remaining days
 * and hours, solo edition and support status from ClinicClock.Now. LicenseFile is the stored
 * license shape, with RawContent kept out of JSON. The remaining classes carry activation, trial
 * signup, trial registration and validation results.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ClinicManager.Core.Interfaces;

public interface ILicenseService
{
    LicenseInfo? CurrentLicense { get; }
    bool IsLicenseValid { get; }
    bool IsExpired { get; }
    int DaysUntilExpiry { get; }
    bool NeedsRenewal { get; }

    Task<LicenseActivationResult> ActivateAsync(string licenseFilePath);
    Task<LicenseActivationResult> ActivateWithKeyAsync(string licenseKey);
    /// <summary>
    /// The trial signup request is optional and defaults to null.
    /// </summary>
    Task<LicenseActivationResult> ActivateTrialModeAsync(TrialSignupRequest? request = null);
    Task MarkTrialAsUsedAsync();
    bool IsTrialAlreadyUsed();
    Task<LicenseValidationResult> ValidateAsync();
    Task<LicenseValidationResult> ValidateOnlineAsync();
    string GetHardwareId();
    Task<bool> DeactivateAsync();
    Task<bool> LoadSavedLicenseAsync();
    bool CheckFeatureAccess(string featureName);
    int GetMaxTherapists();
    int GetMaxRooms();
    int GetMaxUsers();
    string GetEdition();

    bool IsSolo();
    bool IsSupportActive();
    /// <summary>
    /// The default body returns false without doing anything, so an implementer that does not
    /// override it never reports a refresh.
    /// </summary>
    Task<bool> RefreshFromServerAsync() => Task.FromResult(false);

    event EventHandler<LicenseStatusChangedEventArgs>? OnLicenseStatusChanged;
}

public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    public int? ClinicId { get; set; }
    public string ClinicName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public LicenseType Type { get; set; }
    public string Edition { get; set; } = "center";
    /// <summary>
    /// Limits default to 999 when nothing sets them.
    /// </summary>
    public int MaxTherapists { get; set; } = 999;
    public int MaxRooms { get; set; } = 999;
    public int MaxUsers { get; set; } = 999;
    public List<string> Features { get; set; } = new();
    public DateTime ValidFrom { get; set; }
    public DateTime ValidUntil { get; set; }
    public DateTime? SupportExpiresAt { get; set; }

    /// <summary>
    /// Returns MaxTherapists unchanged.
    /// </summary>
    public int EffectiveMaxTherapists => MaxTherapists;

    /// <summary>
    /// The edition comparison ignores case, so "Solo" and "SOLO" also count.
    /// </summary>
    public bool IsSolo =>
        string.Equals(Edition, "solo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null support expiry means support stays active; otherwise support is active up to and
    /// including the expiry instant.
    /// </summary>
    public bool IsSupportActive =>
        SupportExpiresAt == null || ClinicManager.Core.Time.ClinicClock.Now <= SupportExpiresAt.Value;
    public string? HardwareId { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public bool IsActive { get; set; }

    // حقول نسخة التجربة
    public bool IsTrialMode { get; set; }
    public DateTime? TrialExpiresAt { get; set; }
    public bool IsExpired
    {
        get
        {
            // Trial licenses expire by TrialExpiresAt alone and never expire when it is null;
            // other licenses expire once the clock passes ValidUntil.
            if (IsTrialMode)
            {
                if (TrialExpiresAt == null) return false;
                return ClinicManager.Core.Time.ClinicClock.Now > TrialExpiresAt.Value;
            }
            return ClinicManager.Core.Time.ClinicClock.Now > ValidUntil;
        }
    }
    public int DaysRemaining
    {
        get
        {
            if (!IsTrialMode)
            {
                // TimeSpan.Days counts whole days toward zero and a past date is clamped to 0,
                // e.g. 2 days 20 hours left gives 2.
                return Math.Max(0, (ValidUntil - ClinicManager.Core.Time.ClinicClock.Now).Days);
            }

            if (TrialExpiresAt == null) return 0;
            // The cast applies to TotalHours, so whole hours are truncated and then
            // integer-divided by 24, e.g. 47.9 hours left gives 47 / 24 = 1; a null trial expiry
            // gives 0.
            return Math.Max(0, (int)(TrialExpiresAt.Value - ClinicManager.Core.Time.ClinicClock.Now).TotalHours / 24);
        }
    }
    public int HoursRemaining
    {
        get
        {
            // A trial with an expiry uses truncated hours, e.g. 47.9 gives 47; otherwise the value
            // is DaysRemaining times 24, so a trial without expiry reports 0 and a regular license
            // drops its partial day.
            if (IsTrialMode && TrialExpiresAt != null)
            {
                return Math.Max(0, (int)(TrialExpiresAt.Value - ClinicManager.Core.Time.ClinicClock.Now).TotalHours);
            }
            return DaysRemaining * 24;
        }
    }
}

public class LicenseActivationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public LicenseInfo? License { get; set; }
    public LicenseActivationError? Error { get; set; }
    public DefaultAdminInfo? DefaultAdmin { get; set; }
}

/// <summary>
/// طلب التسجيل التجريبي
/// </summary>
public class TrialSignupRequest
{
    public string ClinicName { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// نتيجة التسجيل التجريبي
/// </summary>
public class TrialRegistrationResult
{
    public bool Allowed { get; set; }
    public bool AlreadyUsed { get; set; }
    public bool ServerReachable { get; set; }
    public string? Message { get; set; }
    public int? ClinicId { get; set; }
    public string? LicenseKey { get; set; }
    public string? Username { get; set; }
    public DateTime? TrialExpiresAt { get; set; }
    public int? TrialDays { get; set; }
    public bool HasDuplicateWarning { get; set; }
    public string? DuplicateWarning { get; set; }
}

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? Message { get; set; }
    public LicenseValidationError? Error { get; set; }
    public int DaysRemaining { get; set; }
    public bool NeedsRenewal { get; set; }
}

/// <summary>
/// بيانات Admin الافتراضي المُولد
/// </summary>
public class DefaultAdminInfo
{
    /// <summary>
    /// Username defaults to "admin" and MustChangePassword to true.
    /// </summary>
    public string Username { get; set; } = "admin";
    public string TempPassword { get; set; } = string.Empty;
    public bool MustChangePassword { get; set; } = true;
}

public class LicenseStatusChangedEventArgs : EventArgs
{
    public LicenseInfo? License { get; set; }
    public bool IsValid { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// بنية ملف الترخيص
/// </summary>
public class LicenseFile
{
    public int Version { get; set; } = 1;
    public string LicenseKey { get; set; } = string.Empty;
    public int? ClinicId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    public string OwnerPhone { get; set; } = string.Empty;
    public string? Edition { get; set; }
    public int? MaxClients { get; set; }
    public string Plan { get; set; } = "basic";
    /// <summary>
    /// These limits also default to 999, matching LicenseInfo.
    /// </summary>
    public int MaxTherapists { get; set; } = 999;
    public int MaxRooms { get; set; } = 999;
    public int MaxUsers { get; set; } = 999;
    public string? IssuedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public string? SupportExpiresAt { get; set; }
    public List<string> Features { get; set; } = new();
    public DefaultAdminInfo? DefaultAdmin { get; set; }
    /// <summary>
    /// GraceDays defaults to 30 when nothing sets it.
    /// </summary>
    public int GraceDays { get; set; } = 30;
    public string? Signature { get; set; }
    
    /// <summary>
    /// المحتوى الخام (للتحقق من التوقيع)
    /// </summary>
    [JsonIgnore]
    public string? RawContent { get; set; }
}
