/*
 * Activates, stores, checks and refreshes a clinic license on a Windows machine, tying it to a
 * hashed hardware fingerprint. A license file is read as JSON, and its RSA signature is checked
 * over a key-sorted, compact copy of that JSON. The file then becomes a LicenseInfo, which is
 * saved encrypted to license.dat, after which OnLicenseStatusChanged is raised. A bare key goes to
 * the server instead and falls back to a local 14-day grant. LoadSavedLicenseAsync restores the
 * saved state at startup, and RefreshFromServerAsync runs the same offline path on a file fetched
 * from the server. Trial use is recorded as one encrypted payload written to two files and a
 * registry value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ClinicManager.Services
{
    /// <summary>
    /// پیاده‌سازی سرویس لایسنس
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Used for activation, validation, deactivation and license-file fetches. Every call to it
        /// in this class sits inside a try/catch, so a network failure is ignored or leads to a
        /// local fallback instead of reaching the caller.
        /// </summary>
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Encrypts and decrypts both license.dat and the trial markers. If Decrypt throws,
        /// LoadSavedLicenseAsync returns false and the marker checks treat that marker as absent.
        /// </summary>
        private readonly IEncryptionService _encryptionService;
        /// <summary>
        /// Set once in the constructor. Its directory also holds the first trial marker, through
        /// GetTrialMarkerPath.
        /// </summary>
        private readonly string _licensePath;
        /// <summary>
        /// The in-memory license, where null means not activated. Activation, loading and refresh
        /// set it, and DeactivateAsync clears it. Every validity check and getter reads this one
        /// field, and unlike the hardware ID it is not guarded by a lock.
        /// </summary>
        private LicenseInfo? _currentLicense;
        /// <summary>
        /// Lower snake_case names with case-insensitive reading, so a JSON property such as
        /// max_therapists fills MaxTherapists. The same options read license files and write and
        /// read license.dat.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Optional, and every use goes through a null-conditional call, so a null logger only
        /// means nothing is logged.
        /// </summary>
        private readonly ILogger<LicenseService>? _logger;

        // کلید عمومی RSA برای بررسی امضای فایل لایسنس
        private const string RSA_PUBLIC_KEY = @"
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAl84I3SxH77DWv1viE/yo
iII3/5WvC3/EgY6xpyQlz3Lfs6Pnit18UzSEoo6XIgDwM6p4wumNBScHPSxYvO+S
xr+jPcgx+AB8rhU+iTbZprkzgxQMR4eptU1RAP2qWuzDSGCFQ7SOqzlAIU2BYEW1
V2gJE/snCwetgczjPVLdKXUvfw3IRBnkXv/eJUCC+vdVHFYA5hH2a1rnC70hQYDd
EI5exb7MFbqkWUH5X4U+kHm6HCEqLubloD9t9eyW6s7/DJp+q8W+Syi5WDXEhWga
AX1HLzbEPkFgqMA8TpRHz7qlKpcGy0EzTSn9UCONv/kWAOshrfXUvIxv5RZVelNK
3QIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>
        /// The PEM that VerifyLicenseSignature imports. It starts as the embedded constant and can
        /// be replaced for this instance through SetPublicKeyForTests.
        /// </summary>
        private string _publicKeyPem = RSA_PUBLIC_KEY;
        /// <summary>
        /// Filled on the first GetHardwareId call and reused for the lifetime of the object, so a
        /// hardware change during a run is only seen by a new instance.
        /// </summary>
        private string? _cachedHardwareId;
        /// <summary>
        /// Guards the one-time computation of _cachedHardwareId.
        /// </summary>
        private readonly object _hwidLock = new();

        /// <summary>
        /// Swaps the verifying key for this instance only. The constant and other instances are
        /// unaffected.
        /// </summary>
        internal void SetPublicKeyForTests(string pem) => _publicKeyPem = pem;

        /// <summary>
        /// Passes a null override, so the license lives under LocalApplicationData as set up in the
        /// internal constructor.
        /// </summary>
        public LicenseService(
            IApiClient apiClient,
            IEncryptionService encryptionService,
            ILogger<LicenseService>? logger = null)
            : this(apiClient, encryptionService, logger, null)
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a missing API client or encryption service before any
        /// directory is created.
        /// </summary>
        internal LicenseService(
            IApiClient apiClient,
            IEncryptionService encryptionService,
            ILogger<LicenseService>? logger,
            string? licensePathOverride)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
            _logger = logger;

            // A null, empty or whitespace override counts as none. For a bare file name such as
            // "license.dat", GetDirectoryName returns an empty string, so no directory is created
            // and the path stays relative to the working directory.
            if (!string.IsNullOrWhiteSpace(licensePathOverride))
            {
                var overrideDir = Path.GetDirectoryName(licensePathOverride);
                if (!string.IsNullOrEmpty(overrideDir))
                    Directory.CreateDirectory(overrideDir);
                _licensePath = licensePathOverride;
            }
            else
            {
                // Default location is LocalApplicationData\ClinicManager\License\license.dat.
                // CreateDirectory also creates the ClinicManager parent folder, which
                // SaveLicenseAsync later writes mode.txt into.
                var appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ClinicManager", "License");

                Directory.CreateDirectory(appDataPath);
                _licensePath = Path.Combine(appDataPath, "license.dat");
            }

            // Shared by every Deserialize and Serialize call on license data in this class, except
            // the signature canonicalization, which builds its own options.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
        }

        /// <inheritdoc />
        public event EventHandler<LicenseStatusChangedEventArgs>? OnLicenseStatusChanged;

        /// <inheritdoc />
        public LicenseInfo? CurrentLicense => _currentLicense;

        /// <inheritdoc />
        public bool IsLicenseValid => _currentLicense != null &&
                                       _currentLicense.IsActive &&
                                       !_currentLicense.IsExpired &&
                                       ValidateHardwareId();

        /// <inheritdoc />
        public bool IsExpired => _currentLicense?.IsExpired ?? true;

        /// <inheritdoc />
        public int DaysUntilExpiry => _currentLicense?.DaysRemaining ?? 0;

        /// <inheritdoc />
        public bool NeedsRenewal => IsLicenseValid && DaysUntilExpiry <= 30 && DaysUntilExpiry > 0;

        /// <inheritdoc />
        public async Task<LicenseActivationResult> ActivateAsync(string licenseFilePath)
        {
            // Never throws. A JsonException becomes an InvalidSignature result, and any other
            // exception, including file I/O errors, becomes a NetworkError result carrying the
            // exception message.
            try
            {
                // An empty path is reported with the InvalidSignature code, not FileNotFound.
                if (string.IsNullOrWhiteSpace(licenseFilePath))
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.InvalidSignature,
                        Message = "مسیر فایل لایسنس نامعتبر است"
                    };
                }

                if (!File.Exists(licenseFilePath))
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.FileNotFound,
                        Message = "فایل لایسنس یافت نشد"
                    };
                }

                // خواندن فایل لایسنس
                var json = await File.ReadAllTextAsync(licenseFilePath);
                // A JSON literal null deserializes to null and is rejected by the check below
                // together with a missing key.
                var licenseFile = JsonSerializer.Deserialize<LicenseFile>(json, _jsonOptions);

                if (licenseFile == null || string.IsNullOrEmpty(licenseFile.LicenseKey))
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.InvalidSignature,
                        Message = "فایل لایسنس نامعتبر است"
                    };
                }

                // Keeps the exact file text so VerifyLicenseSignature canonicalizes the original
                // JSON. A reserialized LicenseFile would drop any property the class does not
                // model, and the bytes would no longer match the signature.
                licenseFile.RawContent = json;
                // The key comes from inside the file, so it must also pass the XXXX-XXXX-XXXX-XXXX
                // format check in the next method.
                return await ActivateWithKeyAsync(licenseFile.LicenseKey, licenseFile);
            }
            catch (JsonException)
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Error = LicenseActivationError.InvalidSignature,
                    Message = "فرمت فایل لایسنس نامعتبر است"
                };
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Error = LicenseActivationError.NetworkError,
                    Message = $"خطا در فعال‌سازی: {ex.Message}"
                };
            }
        }

        /// <inheritdoc />
        public async Task<LicenseActivationResult> ActivateWithKeyAsync(string licenseKey)
        {
            // With no file, activation goes through the server path and can fall back to the
            // 14-day keyless grant.
            return await ActivateWithKeyAsync(licenseKey, null);
        }

        /// <summary>
        /// فعال‌سازی لایسنس با کلید و فایل محلی
        /// </summary>
        private async Task<LicenseActivationResult> ActivateWithKeyAsync(string licenseKey, LicenseFile? licenseFile)
        {
            // Two paths follow. With a file, the signed file alone decides the result. Without
            // one, the server decides, and the local grant is used only when the server gives no
            // usable answer. Any exception becomes a NetworkError result.
            try
            {
                // Key checks run before the hardware ID is computed or the network is touched, so
                // malformed keys fail fast.
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.InvalidLicenseKey,
                        Message = "کلید لایسنس نامعتبر است"
                    };
                }

                // بررسی فرمت کلید
                if (!IsValidLicenseKeyFormat(licenseKey))
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.InvalidLicenseKey,
                        Message = "فرمت کلید لایسنس نامعتبر است"
                    };
                }

                // Computed once and used for the server call, the offline build and the stored
                // license, so all three carry the same fingerprint.
                var hardwareId = GetHardwareId();

                // اگر فایل لایسنس در دسترس باشد، ابتدا از فایل استفاده می‌کنیم
                // و در پس‌زمینه سعی در ارتباط با سرور می‌کنیم
                if (licenseFile != null)
                {
                    // تلاش خاموش برای ارتباط با سرور (در پس‌زمینه)
                    _ = Task.Run(async () =>
                    {
                        // Fire-and-forget server activation. Its result is discarded and its
                        // exceptions are swallowed, so the file path's outcome never waits on or
                        // depends on the network.
                        try
                        {
                            await _apiClient.ActivateLicenseAsync(licenseKey, hardwareId);
                        }
                        catch { }
                    });

                    // استفاده از فایل آفلاین
                    var offlineResult = ActivateOffline(licenseKey, licenseFile, hardwareId);
                    // On failure _currentLicense keeps its previous value and nothing is saved. On
                    // success the hardware ID, activation time and active flag are stamped again,
                    // although ActivateOffline already set them.
                    if (offlineResult.Success && offlineResult.License != null)
                    {
                        _currentLicense = offlineResult.License;
                        _currentLicense.HardwareId = hardwareId;
                        _currentLicense.ActivatedAt = ClinicManager.Core.Time.ClinicClock.Now;
                        _currentLicense.IsActive = true;

                        // Saved before the event is raised. If SaveLicenseAsync throws, the outer
                        // catch returns a NetworkError result and no event fires, but
                        // _currentLicense has already been replaced in memory.
                        await SaveLicenseAsync();

                        OnLicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
                        {
                            License = _currentLicense,
                            IsValid = true,
                            Message = "لایسنس با موفقیت فعال شد"
                        });
                    }
                    // The file result is returned whether it succeeded or not. A bad signature or
                    // an expired file does not fall back to the server or the keyless grant.
                    return offlineResult;
                }

                // ارتباط با سرور برای فعال‌سازی
                LicenseActivationResult? result = null;
                try
                {
                    // An exception here leaves result null, which sends the flow to the local
                    // grant below.
                    result = await _apiClient.ActivateLicenseAsync(licenseKey, hardwareId);
                }
                catch
                {
                    // شبکه در دسترس نیست - استفاده از فعال‌سازی آفلاین
                }

                // اگر اتصال به سرور ناموفق بود، فعال‌سازی آفلاین
                // پاسخ ردِ سرور معتبر است و با فعال‌سازی آفلاین جایگزین نمی‌شود
                if (result == null || (result.Success && result.License == null))
                {
                    // Reached when there was no server answer, or when the server reported success
                    // without license data. A server rejection (Success false) skips this and is
                    // returned unchanged. Example: a timeout gives null, and the result becomes a
                    // 14-day local license.
                    result = ActivateOffline(licenseKey, null, hardwareId);
                }

                // Applies the server or local license in the same way as the file path: stamp,
                // save, then notify.
                if (result.Success && result.License != null)
                {
                    _currentLicense = result.License;
                    _currentLicense.HardwareId = hardwareId;
                    _currentLicense.ActivatedAt = ClinicManager.Core.Time.ClinicClock.Now;
                    _currentLicense.IsActive = true;

                    await SaveLicenseAsync();

                    OnLicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
                    {
                        License = _currentLicense,
                        IsValid = true,
                        Message = "لایسنس با موفقیت فعال شد"
                    });
                }

                // Returned unchanged, so callers see the server's own error code and message on
                // rejection.
                return result;
            }
            catch (Exception ex)
            {
                // Catches failures from the hardware ID, saving or event handlers that escape the
                // inner try blocks.
                return new LicenseActivationResult
                {
                    Success = false,
                    Error = LicenseActivationError.NetworkError,
                    Message = $"خطا در فعال‌سازی: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// فعال‌سازی آفلاین با استفاده از فایل لایسنس یا فعال‌سازی موقت
        /// </summary>
        private LicenseActivationResult ActivateOffline(string licenseKey, LicenseFile? licenseFile, string hardwareId)
        {
            // اگر فایل لایسنس وجود دارد، از آن استفاده می‌کنیم
            if (licenseFile != null)
            {
                // بررسی امضای دیجیتال
                if (!VerifyLicenseSignature(licenseFile))
                {
                    // A failed check covers a missing signature, bad Base64, an unusable key and a
                    // digest mismatch, since VerifyLicenseSignature returns false for all of them.
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.InvalidSignature,
                        Message = "امضای فایل لایسنس نامعتبر است. لطفاً با پشتیبانی فرپاد تماس بگیرید."
                    };
                }

                // بررسی تاریخ انقضا
                DateTime issuedAt;
                // An unparseable or missing issue date is replaced by the current clinic time and
                // does not reject the file.
                if (!ClinicManager.Core.Helpers.WireDate.TryParse(licenseFile.IssuedAt, out issuedAt))
                {
                    issuedAt = ClinicManager.Core.Time.ClinicClock.Now;
                }

                DateTime expiresAt;
                // No expiry at all means no end date, so ValidUntil becomes DateTime.MaxValue.
                if (licenseFile.ExpiresAt == null)
                {
                    expiresAt = DateTime.MaxValue;
                }
                else if (!ClinicManager.Core.Helpers.WireDate.TryParse(licenseFile.ExpiresAt, out expiresAt))
                {
                    // An expiry that is present but unparseable becomes one year from now instead
                    // of rejecting the file.
                    expiresAt = ClinicManager.Core.Time.ClinicClock.Now.AddYears(1);
                }

                // The grace days are added only for this check, while ValidUntil keeps the raw
                // expiry. Example: a file that expired 10 days ago passes with GraceDays 14 but is
                // rejected as LicenseExpired with GraceDays 5.
                if (expiresAt.AddDays(licenseFile.GraceDays) < ClinicManager.Core.Time.ClinicClock.Now)
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Error = LicenseActivationError.LicenseExpired,
                        Message = "لایسنس منقضی شده است"
                    };
                }

                // تعیین نوع لایسنس
                var licenseType = licenseFile.Plan?.ToLower() switch
                {
                    "basic" => LicenseType.Basic,
                    "professional" => LicenseType.Professional,
                    "enterprise" => LicenseType.Enterprise,
                    "trial" => LicenseType.Trial,
                    _ => LicenseType.Basic
                };

                // تنظیم محدودیت‌های آفلاین — کف محدودیت‌ها از نوع لایسنس
                var (minTherapists, minRooms, minUsers) = GetLimitsForType(licenseType);

                // A blank edition becomes "center", the same default GetEdition returns when no
                // license is loaded. Other values are only lower-cased.
                var edition = string.IsNullOrWhiteSpace(licenseFile.Edition)
                    ? "center"
                    : licenseFile.Edition.ToLowerInvariant();

                // Stays null unless the field is present and parses, so a malformed support date
                // is dropped silently.
                DateTime? supportExpiresAt = null;
                if (!string.IsNullOrWhiteSpace(licenseFile.SupportExpiresAt) &&
                    ClinicManager.Core.Helpers.WireDate.TryParse(licenseFile.SupportExpiresAt, out var supportParsed))
                {
                    supportExpiresAt = supportParsed;
                }

                // Every cap is raised to at least the type's floor. Since GetLimitsForType returns
                // 999 for every type, a file saying max_therapists 5 still yields 999.
                var maxTherapists = Math.Max(licenseFile.MaxTherapists, minTherapists);

                // Features defaults to an empty list, so CheckFeatureAccess never sees null.
                // TrialExpiresAt is set only for the Trial plan, and for that plan it equals
                // ValidUntil.
                var licenseInfo = new LicenseInfo
                {
                    LicenseKey = licenseKey,
                    ClinicName = licenseFile.OwnerName,
                    ClinicId = licenseFile.ClinicId,
                    Mobile = licenseFile.OwnerPhone,
                    Type = licenseType,
                    Edition = edition,
                    ValidFrom = issuedAt,
                    ValidUntil = expiresAt,
                    SupportExpiresAt = supportExpiresAt,
                    MaxTherapists = maxTherapists,
                    MaxRooms = Math.Max(licenseFile.MaxRooms, minRooms),
                    MaxUsers = Math.Max(licenseFile.MaxUsers, minUsers),
                    Features = licenseFile.Features ?? new List<string>(),
                    HardwareId = hardwareId,
                    ActivatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                    IsActive = true,
                    IsTrialMode = licenseType == LicenseType.Trial,
                    TrialExpiresAt = licenseType == LicenseType.Trial ? expiresAt : null
                };

                // When the file has no default admin, one is built with the owner phone as
                // username, an empty temporary password and a forced password change.
                return new LicenseActivationResult
                {
                    Success = true,
                    License = licenseInfo,
                    DefaultAdmin = licenseFile.DefaultAdmin ?? new DefaultAdminInfo
                    {
                        Username = licenseFile.OwnerPhone,
                        TempPassword = string.Empty,
                        MustChangePassword = true
                    },
                    Message = "لایسنس به صورت آفلاین فعال شد"
                };
            }

            // فعال‌سازی موقت بدون فایل (برای شبکه‌های بدون دسترسی)
            var limitedLicenseType = ParseLicenseTypeFromKey(licenseKey);
            // The keyless grant: the type comes from the key prefix, and the limits are the same
            // 999 floors used for files.
            var (maxTherapistsOffline, maxRoomsOffline, maxUsersOffline) = GetLimitsForType(limitedLicenseType);

            // استخراج شماره موبایل از کلید (اگر وجود دارد)
            var mobile = ExtractMobileFromKey(licenseKey);

            // Valid for 14 days from now, with a fixed Persian placeholder clinic name and an
            // empty mobile number. Edition, Features and support expiry are not set here, so they
            // keep whatever defaults LicenseInfo gives them.
            var offlineLicenseInfo = new LicenseInfo
            {
                LicenseKey = licenseKey,
                ClinicName = "کلینیک روانشناسی",
                Mobile = mobile,
                Type = limitedLicenseType,
                ValidFrom = ClinicManager.Core.Time.ClinicClock.Now,
                ValidUntil = ClinicManager.Core.Time.ClinicClock.Now.AddDays(14), // 14 روز اعتبار آفلاین
                MaxTherapists = maxTherapistsOffline,
                MaxRooms = maxRoomsOffline,
                MaxUsers = maxUsersOffline,
                HardwareId = hardwareId,
                ActivatedAt = ClinicManager.Core.Time.ClinicClock.Now,
                IsActive = true
            };

            // Reported as a success, so the caller applies and saves it exactly like a full
            // license.
            return new LicenseActivationResult
            {
                Success = true,
                License = offlineLicenseInfo,
                DefaultAdmin = new DefaultAdminInfo
                {
                    Username = mobile,
                    TempPassword = string.Empty, // دیگر رمز موقت نمایش داده نمی‌شود
                    MustChangePassword = true
                },
                Message = "فعال‌سازی موقت (14 روز). برای فعال‌سازی کامل، دستگاه را به اینترنت متصل کنید."
            };
        }

        /// <summary>
        /// دوره آزمایشی از طریق ثبت‌نام در سایت فعال می‌شود و دستگاه یک فایل
        /// لایسنس امضاشده دریافت می‌کند؛ این متد فقط راهنمای کاربر را برمی‌گرداند.
        /// </summary>
        public Task<LicenseActivationResult> ActivateTrialModeAsync(TrialSignupRequest? request = null)
        {
            // Returns the same failure with sign-up instructions for any request, including null,
            // and writes no marker or license.
            return Task.FromResult(new LicenseActivationResult
            {
                Success = false,
                Error = LicenseActivationError.InvalidLicenseKey,
                Message = "دوره آزمایشی رایگان از حساب کاربری شما در سایت فرپاد فعال می شود. " +
                          "در renmeren.example حساب بسازید، گزینه دوره آزمایشی هفت روزه را انتخاب کنید، " +
                          "سپس فایل لایسنس را دانلود و همین جا وارد کنید. با این کار اطلاعات ویندوز و اپ موبایل " +
                          "از روز اول یکی و سینک می مانند."
            });
        }

        /// <summary>
        /// استخراج شماره موبایل از کلید لایسنس
        /// </summary>
        private string ExtractMobileFromKey(string licenseKey)
        {
            // در کلیدهای RENMEREN اصلی، موبایل در فایل است نه کلید
            return string.Empty;
        }

        /// <summary>
        /// پارس نوع لایسنس از کلید
        /// </summary>
        private LicenseType ParseLicenseTypeFromKey(string licenseKey)
        {
            // Only the first dash-separated segment is used, upper-cased with the current culture.
            // Examples: "ENTX-…" gives Enterprise, "PROA-…" gives Professional, "TEST-…" and
            // "TRIA-…" give Trial.
            var parts = licenseKey.Split('-');
            var prefix = parts.FirstOrDefault()?.ToUpper() ?? "";

            // کلیدهای RENMEREN اصلی
            if (prefix.StartsWith("ENT") || prefix.StartsWith("ENTR"))
                return LicenseType.Enterprise;
            // Enterprise is checked before Professional. A key matching no prefix, such as
            // "AB12-…", falls through to Professional.
            if (prefix.StartsWith("PRO") || prefix.StartsWith("PROF"))
                return LicenseType.Professional;

            // کلیدهای آزمایشی
            if (prefix.StartsWith("TRI") || prefix.StartsWith("TEST"))
                return LicenseType.Trial;

            // پیش‌فرض: حرفه‌ای برای لایسنس‌های آفلاین
            return LicenseType.Professional;
        }

        /// <inheritdoc />
        public async Task MarkTrialAsUsedAsync()
        {
            // One encrypted payload is written to three places, and each write has its own
            // swallowed catch, so one failed location does not stop the others. Exceptions from
            // GetHardwareId or Encrypt are not caught and reach the caller.
            var hwid = GetHardwareId();
            // The readers split this on '|'. The hardware ID contains no '|', because its Base64
            // '+' and '/' characters become 'X' and 'Y'. The "O" format writes the round-trip form
            // of the time.
            var trialData = $"{hwid}|{ClinicManager.Core.Time.ClinicClock.Now:O}|RENMEREN_TRIAL_V1";
            var encryptedData = _encryptionService.Encrypt(trialData);

            // 1. فایل در LocalAppData
            try
            {
                // First marker, beside license.dat, so it moves with a license path override.
                await File.WriteAllTextAsync(GetTrialMarkerPath(), encryptedData);
            }
            catch { }

            // 2. Registry در HKCU
            try
            {
                // CreateSubKey opens the key under HKCU or creates it. The value holds the same
                // ciphertext as the files, and ConfigHash stores a Base64 SHA-256 of the plaintext
                // payload.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Renmeren\ClinicManager");
                key?.SetValue("SystemConfig", encryptedData, RegistryValueKind.String);

                using var sha256 = System.Security.Cryptography.SHA256.Create();
                var hash = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(trialData)));
                key?.SetValue("ConfigHash", hash, RegistryValueKind.String);
            }
            catch { }

            // 3. مسیر جایگزین در ProgramData (با پسوند .config)
            try
            {
                // Third marker, a file named ".config" in a vendor folder under
                // CommonApplicationData. The folder is created if missing, and the file is marked
                // Hidden and System after writing.
                var altPath = GetAlternativeTrialMarkerPath();
                var dir = Path.GetDirectoryName(altPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                await File.WriteAllTextAsync(altPath, encryptedData);

                // مخفی کردن فایل
                File.SetAttributes(altPath, FileAttributes.Hidden | FileAttributes.System);
            }
            catch { }
        }

        /// <inheritdoc />
        public bool IsTrialAlreadyUsed()
        {
            // Returns true at the first marker found, checking the local file, then the registry,
            // then the ProgramData file. A marker that cannot be read or decrypted counts as
            // absent.
            var currentHwid = GetHardwareId();

            // 1. بررسی فایل اصلی
            if (CheckTrialMarkerFile(GetTrialMarkerPath(), currentHwid))
                return true;

            // 2. بررسی Registry
            if (CheckTrialMarkerRegistry(currentHwid))
                return true;

            // 3. بررسی مسیر جایگزین
            if (CheckTrialMarkerFile(GetAlternativeTrialMarkerPath(), currentHwid))
                return true;

            return false;
        }

        /// <summary>
        /// مسیر فایل اصلی مارکر
        /// </summary>
        private string GetTrialMarkerPath()
        {
            // The null-forgiving operator relies on _licensePath having a directory part. With a
            // bare file name the directory is empty, and Path.Combine yields the relative
            // "trial_used.dat".
            return Path.Combine(Path.GetDirectoryName(_licensePath)!, "trial_used.dat");
        }

        /// <summary>
        /// مسیر جایگزین برای مارکر (ProgramData)
        /// </summary>
        private string GetAlternativeTrialMarkerPath()
        {
            // ".config" here is the file name itself, not a folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Renmeren", ".config");
        }

        /// <summary>
        /// بررسی فایل مارکر
        /// </summary>
        private bool CheckTrialMarkerFile(string path, string currentHwid)
        {
            // Any read, decrypt or split failure returns false, so a damaged marker reads as "not
            // used".
            try
            {
                if (!File.Exists(path)) return false;

                var encryptedData = File.ReadAllText(path);
                var decryptedData = _encryptionService.Decrypt(encryptedData);
                var parts = decryptedData.Split('|');

                // A payload whose third field is the trial tag counts on any machine, whatever
                // hardware ID it names. Example: "<otherId>|<time>|<tag>" returns true here.
                if (parts.Length >= 3 && parts[2] == "RENMEREN_TRIAL_V1")
                    return true;

                // Reached only for payloads without the tag, which then count when the first field
                // equals this machine's hardware ID.
                if (parts.Length >= 2 && parts[0] == currentHwid)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// بررسی Registry
        /// </summary>
        private bool CheckTrialMarkerRegistry(string currentHwid)
        {
            // Same rules as the file check, applied to the SystemConfig value. A missing key or
            // empty value means no marker.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Renmeren\ClinicManager");
                if (key == null) return false;

                var encryptedData = key.GetValue("SystemConfig") as string;
                if (string.IsNullOrEmpty(encryptedData)) return false;

                var decryptedData = _encryptionService.Decrypt(encryptedData);
                var parts = decryptedData.Split('|');

                if (parts.Length >= 3 && parts[2] == "RENMEREN_TRIAL_V1")
                    return true;

                if (parts.Length >= 2 && parts[0] == currentHwid)
                    return true;
            }
            catch { }

            return false;
        }

        /// <inheritdoc />
        public async Task<LicenseValidationResult> ValidateAsync()
        {
            // Local-only check, in a fixed order: not activated, then expired, then hardware
            // mismatch, then valid. The first failing check decides the error code.
            if (_currentLicense == null)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Error = LicenseValidationError.NotActivated,
                    Message = "لایسنس فعال نشده است"
                };
            }

            // بررسی انقضا
            if (_currentLicense.IsExpired)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Error = LicenseValidationError.Expired,
                    Message = "لایسنس منقضی شده است",
                    DaysRemaining = 0
                };
            }

            // بررسی HardwareId
            if (!ValidateHardwareId())
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Error = LicenseValidationError.HardwareMismatch,
                    Message = "سخت‌افزار سیستم تغییر کرده است"
                };
            }

            // Example: DaysRemaining 12 gives NeedsRenewal true and a message naming 12 days,
            // while 45 gives the plain valid message. Unlike the NeedsRenewal property, this check
            // has no lower bound above zero.
            return new LicenseValidationResult
            {
                IsValid = true,
                DaysRemaining = _currentLicense.DaysRemaining,
                NeedsRenewal = _currentLicense.DaysRemaining <= 30,
                Message = _currentLicense.DaysRemaining <= 30
                    ? $"لایسنس تا {_currentLicense.DaysRemaining} روز دیگر منقضی می‌شود"
                    : "لایسنس معتبر است"
            };
        }

        /// <inheritdoc />
        public async Task<LicenseValidationResult> ValidateOnlineAsync()
        {
            // The server's answer is returned as is. Any exception, including one from
            // GetHardwareId, falls back to the local ValidateAsync result.
            try
            {
                if (_currentLicense == null)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Error = LicenseValidationError.NotActivated,
                        Message = "لایسنس فعال نشده است"
                    };
                }

                return await _apiClient.ValidateLicenseAsync(
                    _currentLicense.LicenseKey,
                    GetHardwareId());
            }
            catch
            {
                // در صورت خطای شبکه، اعتبارسنجی آفلاین
                return await ValidateAsync();
            }
        }

        /// <summary>
        /// بررسی HardwareId
        /// </summary>
        private bool ValidateHardwareId()
        {
            // A license with no stored fingerprint passes. Otherwise the stored and current IDs
            // must match exactly, including case.
            if (_currentLicense?.HardwareId == null)
                return true; // لایسنس بدون HWID محدودیتی ندارد

            return _currentLicense.HardwareId == GetHardwareId();
        }

        /// <inheritdoc />
        public string GetHardwareId()
        {
            // Fast path without the lock. Inside the lock, ??= makes sure racing threads compute
            // the ID only once and all return the same string.
            if (_cachedHardwareId != null)
                return _cachedHardwareId;

            lock (_hwidLock)
            {
                _cachedHardwareId ??= ComputeHardwareId();
                return _cachedHardwareId;
            }
        }

        /// <summary>
        /// Joins the hardware and account identifiers, hashes them with SHA-256 and shortens the
        /// result to 32 characters.
        /// </summary>
        private string ComputeHardwareId()
        {
            try
            {
                // Only non-empty components are kept, so the joined string depends on which probes
                // returned values and in what order.
                var components = new List<string>();

                // 1. CPU ID (پایدارترین)
                var cpuId = GetCpuId();
                // GetCpuId falls back to the processor count rather than empty, so this component
                // is normally present.
                if (!string.IsNullOrEmpty(cpuId))
                    components.Add(cpuId);

                // 2. شماره سریال مادربرد
                var motherboardSerial = GetMotherboardSerial();
                if (!string.IsNullOrEmpty(motherboardSerial))
                    components.Add(motherboardSerial);

                // 3. شماره سریال Hard Disk (فقط درایو سیستم)
                var diskSerial = GetDiskSerial();
                // GetDiskSerial returns "DISK_NA" on failure, so this component is always added.
                if (!string.IsNullOrEmpty(diskSerial))
                    components.Add(diskSerial);

                // 4. نام سیستم (به عنوان backup)
                components.Add(Environment.MachineName);

                // 5. نام کاربر
                components.Add(Environment.UserName);

                // Machine name and user name are always included, so another Windows account on
                // the same machine gets a different ID.
                var combined = string.Join("|", components);

                // SHA256 hash
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                // A 32-byte hash gives 44 Base64 characters ending in one '='. Replacing '+' and
                // '/' and stripping '=' leaves 43 characters, and the first 32 are kept, so
                // Substring cannot run past the end.
                return Convert.ToBase64String(hashBytes).Replace("+", "X").Replace("/", "Y").Replace("=", "").Substring(0, 32);
            }
            catch
            {
                // Fallback به روش ساده
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                // Each WMI getter catches its own errors, so this path runs only if something else
                // in the block throws. Its different input yields a different ID from the normal
                // path on the same machine.
                var fallback = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                return Convert.ToBase64String(hashBytes).Replace("+", "X").Replace("/", "Y").Replace("=", "").Substring(0, 32);
            }
        }

        /// <summary>
        /// دریافت CPU ID
        /// </summary>
        private string? GetCpuId()
        {
            try
            {
                // Takes the first non-empty ProcessorId. Without one, it falls back to the logical
                // processor count, a value many machines share.
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var id = obj["ProcessorId"]?.ToString();
                    if (!string.IsNullOrEmpty(id))
                        return id;
                }
                // Fallback به تعداد پردازنده
                return Environment.ProcessorCount.ToString();
            }
            catch
            {
                return Environment.ProcessorCount.ToString();
            }
        }

        /// <summary>
        /// دریافت شماره سریال مادربرد
        /// </summary>
        private string? GetMotherboardSerial()
        {
            try
            {
                // Skips the common placeholder serial, tries the BIOS serial next, and finally
                // falls back to the OS version string.
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var serial = obj["SerialNumber"]?.ToString();
                    if (!string.IsNullOrEmpty(serial) && serial != "To be filled by O.E.M.")
                        return serial;
                }
                // Fallback به BIOS
                using var biosSearcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                foreach (System.Management.ManagementObject obj in biosSearcher.Get())
                {
                    var serial = obj["SerialNumber"]?.ToString();
                    if (!string.IsNullOrEmpty(serial) && serial != "To be filled by O.E.M.")
                        return serial;
                }
                return Environment.OSVersion.ToString();
            }
            catch
            {
                return Environment.OSVersion.ToString();
            }
        }

        /// <summary>
        /// دریافت شماره سریال هارد دیسک اصلی
        /// </summary>
        private string? GetDiskSerial()
        {
            try
            {
                // Only the disk with WMI index 0 is queried, and its serial is trimmed. "DISK_NA"
                // covers both no result and an error.
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var serial = obj["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial))
                        return serial;
                }
                return "DISK_NA";
            }
            catch
            {
                return "DISK_NA";
            }
        }

        /// <inheritdoc />
        public async Task<bool> DeactivateAsync()
        {
            // The server is told on a best-effort basis and its errors are ignored. Local state is
            // then cleared, license.dat deleted and the event raised. Returns false only if the
            // delete or an event handler throws, and by then _currentLicense is already null.
            try
            {
                if (_currentLicense != null)
                {
                    try
                    {
                        await _apiClient.DeactivateLicenseAsync(
                            _currentLicense.LicenseKey,
                            GetHardwareId());
                    }
                    catch { } // ignore server errors
                }

                _currentLicense = null;

                if (File.Exists(_licensePath))
                {
                    File.Delete(_licensePath);
                }

                OnLicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
                {
                    License = null,
                    IsValid = false,
                    Message = "لایسنس غیرفعال شد"
                });

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "License deactivate failed: {ExceptionType} — {Message}",
                    ex.GetType().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pulls the current license from the central server and re-applies it
        /// locally only when something material changed (type, validity, caps or
        /// expiry). Lets an admin's extension/upgrade propagate to a running
        /// desktop immediately instead of at next launch.
        /// </summary>
        public async Task<bool> RefreshFromServerAsync()
        {
            // Works on a snapshot of the current license. Returns false when there is no license
            // or key, on a fetch error, for empty or bad JSON, on a key mismatch, when
            // verification fails, or when nothing material changed.
            var current = _currentLicense;
            if (current == null || string.IsNullOrWhiteSpace(current.LicenseKey))
                return false;

            string json;
            try
            {
                json = await _apiClient.GetLicenseFileAsync(current.LicenseKey);
            }
            catch (Exception ex)
            {
                _logger?.LogInformation("License refresh skipped: {Type}", ex.GetType().Name);
                return false;
            }
            if (string.IsNullOrWhiteSpace(json))
                return false;

            LicenseFile? file;
            try
            {
                file = JsonSerializer.Deserialize<LicenseFile>(json, _jsonOptions);
            }
            catch (JsonException)
            {
                return false;
            }
            // Keys are compared case-insensitively, so a file for another license is ignored
            // instead of replacing the current one.
            if (file == null || !string.Equals(file.LicenseKey, current.LicenseKey,
                    StringComparison.OrdinalIgnoreCase))
                return false;

            // Set so the signature is checked over the exact server text, as in ActivateAsync.
            file.RawContent = json;
            // Runs the full signature, expiry and limits logic. Uses the stored fingerprint when
            // there is one, so a refresh does not rebind the license to this machine.
            var result = ActivateOffline(current.LicenseKey, file,
                current.HardwareId ?? GetHardwareId());
            if (!result.Success || result.License == null)
            {
                _logger?.LogInformation("License refresh not applied: {Message}", result.Message);
                return false;
            }

            // Keeps the original binding and activation time, and fills blank identity fields from
            // the current license.
            var fresh = result.License;
            fresh.HardwareId = current.HardwareId;
            fresh.ActivatedAt = current.ActivatedAt;
            fresh.IsActive = true;
            if (string.IsNullOrWhiteSpace(fresh.ClinicName))
                fresh.ClinicName = current.ClinicName;
            fresh.ClinicId ??= current.ClinicId;
            if (string.IsNullOrWhiteSpace(fresh.Mobile))
                fresh.Mobile = current.Mobile;

            // A fresh license that differs only in fields LicenseMateriallyChanged does not
            // compare is discarded, and nothing is saved.
            if (!LicenseMateriallyChanged(current, fresh))
                return false;

            _currentLicense = fresh;
            // Saved before the event. Unlike activation, the event's IsValid is computed from
            // IsLicenseValid rather than fixed to true.
            await SaveLicenseAsync();
            _logger?.LogInformation(
                "License refreshed from server: type {Old}→{New}, trial {OldTrial}→{NewTrial}",
                current.Type, fresh.Type, current.IsTrialMode, fresh.IsTrialMode);
            OnLicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
            {
                License = _currentLicense,
                IsValid = IsLicenseValid,
                Message = "لایسنس از سرور به‌روز شد"
            });
            return true;
        }

        /// <summary>
        /// True when two licenses differ in any respect the UI/serviced caps
        /// depend on — used to decide whether a refresh is worth persisting.
        /// </summary>
        internal static bool LicenseMateriallyChanged(LicenseInfo a, LicenseInfo b)
        {
            // ClinicName, Mobile, ClinicId, Features and ValidFrom are not compared. Example: a
            // refresh that only adds a feature returns false and leaves the old feature list in
            // place.
            return a.Type != b.Type
                || a.IsTrialMode != b.IsTrialMode
                || a.ValidUntil != b.ValidUntil
                || a.TrialExpiresAt != b.TrialExpiresAt
                || !string.Equals(a.Edition, b.Edition, StringComparison.OrdinalIgnoreCase)
                || a.SupportExpiresAt != b.SupportExpiresAt
                || a.MaxTherapists != b.MaxTherapists
                || a.MaxRooms != b.MaxRooms
                || a.MaxUsers != b.MaxUsers;
        }

        /// <inheritdoc />
        public async Task<bool> LoadSavedLicenseAsync()
        {
            // Any exception, from reading, decrypting or deserializing, is logged and returns
            // false. _currentLicense may already hold the deserialized value by then.
            try
            {
                if (!File.Exists(_licensePath))
                {
                    _logger?.LogInformation("License load: no license.dat found at {Path}", _licensePath);
                    return false;
                }

                var encryptedData = await File.ReadAllTextAsync(_licensePath);
                // The whole file is one ciphertext. A file written by a different encryption setup
                // fails here and ends in the catch.
                var jsonData = _encryptionService.Decrypt(encryptedData);

                _currentLicense = JsonSerializer.Deserialize<LicenseInfo>(jsonData, _jsonOptions);

                // انتقال به hardware ID جدید
                if (_currentLicense != null && _currentLicense.IsActive && !_currentLicense.IsExpired
                    && !string.IsNullOrEmpty(_currentLicense.HardwareId)
                    && _currentLicense.HardwareId != GetHardwareId())
                {
                    // An active, unexpired license bound to another fingerprint is rebound to the
                    // current one and saved on a best-effort basis. As a result, the hardware
                    // check in IsLicenseValid below passes for it.
                    _currentLicense.HardwareId = GetHardwareId();
                    try { await SaveLicenseAsync(); } catch { }
                }

                // The event fires only for a license that passes IsLicenseValid. An invalid
                // license stays in _currentLicense but gets a warning and a false return.
                if (_currentLicense != null && IsLicenseValid)
                {
                    OnLicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
                    {
                        License = _currentLicense,
                        IsValid = true,
                        Message = "لایسنس بارگذاری شد"
                    });
                    return true;
                }
                _logger?.LogWarning(
                    "License load: decrypted but invalid (isNull={IsNull}, isActive={IsActive}, isExpired={IsExpired})",
                    _currentLicense == null, _currentLicense?.IsActive, _currentLicense?.IsExpired);
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "License load failed: {ExceptionType} — {Message}",
                    ex.GetType().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// ذخیره لایسنس
        /// </summary>
        private async Task SaveLicenseAsync()
        {
            // With no license there is nothing to write, and the call returns without error.
            if (_currentLicense == null) return;

            // The whole file is overwritten each time. Write exceptions are not caught here and
            // reach the caller.
            var jsonData = JsonSerializer.Serialize(_currentLicense, _jsonOptions);
            var encryptedData = _encryptionService.Encrypt(jsonData);

            await File.WriteAllTextAsync(_licensePath, encryptedData);

            // Also write mode.txt under LocalAppData\ClinicManager for non-trial licenses
            try
            {
                // Writes "normal" to mode.txt only for non-trial licenses, so a trial license
                // leaves any existing file untouched. A missing folder or write error is
                // swallowed.
                var progDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClinicManager");
                if (!_currentLicense.IsTrialMode)
                    await File.WriteAllTextAsync(Path.Combine(progDataDir, "mode.txt"), "normal");
            }
            catch { } // ignore if cannot write
        }

        /// <inheritdoc />
        public bool CheckFeatureAccess(string featureName)
        {
            // An invalid license denies every feature. Enterprise allows all. Other types need a
            // case-insensitive match, so "Reports" matches "reports".
            if (_currentLicense == null || !IsLicenseValid)
                return false;

            // لایسنس Enterprise به همه امکانات دسترسی دارد
            if (_currentLicense.Type == LicenseType.Enterprise)
                return true;

            // بررسی لیست امکانات
            return _currentLicense.Features.Contains(featureName, StringComparer.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public int GetMaxTherapists() => _currentLicense?.EffectiveMaxTherapists ?? 0;

        /// <inheritdoc />
        public int GetMaxRooms() => _currentLicense?.MaxRooms ?? 0;

        /// <inheritdoc />
        public int GetMaxUsers() => _currentLicense?.MaxUsers ?? 0;

        public string GetEdition() => _currentLicense?.Edition ?? "center";

        public bool IsSolo() => _currentLicense?.IsSolo ?? false;

        /// <summary>
        /// With no license loaded, support is reported as active, while IsSolo reports false.
        /// </summary>
        public bool IsSupportActive() => _currentLicense?.IsSupportActive ?? true;

        /// <summary>
        /// بررسی فرمت کلید لایسنس
        /// </summary>
        private bool IsValidLicenseKeyFormat(string key)
        {
            // Example: "AB12-CD34-EF56-GH78" passes, but "AB1-CD34-EF56-GH78" and "AB12-CD34-EF56"
            // fail. char.IsLetterOrDigit accepts any Unicode letter or digit, so Persian digits
            // also pass.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            // فرمت XXXX-XXXX-XXXX-XXXX
            var parts = key.Split('-');
            if (parts.Length != 4)
                return false;

            // هر بخش باید 4 کاراکتر باشد
            return parts.All(p => p.Length == 4 && p.All(char.IsLetterOrDigit));
        }

        /// <summary>
        /// دریافت محدودیت‌ها بر اساس نوع لایسنس
        /// </summary>
        private (int maxTherapists, int maxRooms, int maxUsers) GetLimitsForType(LicenseType type)
        {
            // Every type, and any value outside the enum, maps to 999 for each of the three
            // limits.
            return type switch
            {
                LicenseType.Basic => (999, 999, 999),
                LicenseType.Professional => (999, 999, 999),
                LicenseType.Enterprise => (999, 999, 999),
                LicenseType.Trial => (999, 999, 999),
                _ => (999, 999, 999)
            };
        }

        /// <summary>
        /// بررسی امضای دیجیتال فایل لایسنس با RSA
        /// </summary>
        private bool VerifyLicenseSignature(LicenseFile licenseFile)
        {
            // A file with no signature is always rejected.
            if (string.IsNullOrEmpty(licenseFile.Signature))
                return false; // بدون امضا، فایل لایسنس مردود است

            try
            {
                // ساخت payload دقیقاً مطابق با سمت سرور:
                // همه قابل‌سریالایز به‌جز خود signature
                // با مرتب‌سازی کلیدها به‌صورت Ordinal — حساس به حروف بزرگ/کوچک
                string canonicalJson;
                // The signed text is the whole JSON minus the top-level "signature", with keys in
                // ordinal order and no whitespace. The original text is preferred, and
                // reserialization is used only when it is absent.
                if (!string.IsNullOrEmpty(licenseFile.RawContent))
                {
                    using var doc = JsonDocument.Parse(licenseFile.RawContent);
                    using var stream = new MemoryStream();
                    using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                    {
                        Indented = false,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    }))
                    {
                        WriteElementSorted(writer, doc.RootElement, "signature");
                        writer.Flush();
                        canonicalJson = Encoding.UTF8.GetString(stream.ToArray());
                    }
                }
                else
                {
                    canonicalJson = BuildCanonicalJson(licenseFile);
                }
                var dataBytes = Encoding.UTF8.GetBytes(canonicalJson);

                // Invalid Base64 throws FormatException, which the catch turns into a failed
                // check.
                byte[] signatureBytes = Convert.FromBase64String(licenseFile.Signature!);

                using var rsa = RSA.Create();
                // Trimmed because the constant begins with a newline before the PEM header.
                rsa.ImportFromPem(_publicKeyPem.AsSpan().Trim());

                // RSA PKCS#1 v1.5 signature over a SHA-256 digest of the canonical UTF-8 bytes.
                return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                // Any parse, import or verify error counts as a bad signature, which
                // ActivateOffline reports as InvalidSignature.
                return false;
            }
        }

        /// <summary>
        /// Used only when RawContent is empty. It includes only properties LicenseFile models, and
        /// JsonIgnoreCondition.Never writes nulls as explicit null values, so the bytes depend on
        /// the class shape.
        /// </summary>
        private string BuildCanonicalJson(LicenseFile licenseFile)
        {
            // Reserialize with canonical key sorting
            var opts = new JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
            };
            var json = JsonSerializer.Serialize(licenseFile, opts);
            using var doc = JsonDocument.Parse(json);

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                // Same canonical form as the raw-text path: compact, ordinal-sorted, without the
                // top-level signature.
                WriteElementSorted(writer, doc.RootElement, "signature");
                writer.Flush();
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Recursive writer. The exclusion applies only where excludeKey is passed, and nested
        /// calls pass none, so a nested "signature" is kept. Example:
        /// {"b":1,"A":2,"a":[{"d":0,"c":1}]} becomes {"A":2,"a":[{"c":1,"d":0}],"b":1}, since 'A'
        /// (65) sorts before 'a' (97) and 'b'.
        /// </summary>
        private static void WriteElementSorted(Utf8JsonWriter writer, JsonElement element, string? excludeKey = null)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    // Sort keys Ordinal (case-sensitive) — مطابق سمت سرور (Ordinal)
                    var dict = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
                    foreach (var prop in element.EnumerateObject())
                    {
                        if (prop.Name == excludeKey) continue;
                        // With duplicate property names, the indexer keeps the last value, so only
                        // one entry is written.
                        dict[prop.Name] = prop.Value;
                    }
                    foreach (var kv in dict)
                    {
                        writer.WritePropertyName(kv.Key);
                        WriteElementSorted(writer, kv.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    // Array order is kept. Only the objects inside are re-sorted.
                    foreach (var item in element.EnumerateArray())
                        WriteElementSorted(writer, item);
                    writer.WriteEndArray();
                    break;
                default:
                    // Strings, numbers, booleans and null are written through WriteTo, so strings
                    // are re-escaped with the writer's encoder.
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
