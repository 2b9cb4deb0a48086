/*
 * Checks an update server for a newer release, downloads the package with resume and bounded
 * retries, verifies it by SHA-256 (and, for zip packages, by its contents), then hands
 * installation to an elevated external process and exits the application. Callers normally go
 * check, then download, then install (one-click or manual), and every stage reads the package
 * description held in _lastCheckResult, which a check, a simulation or startup recovery fills in.
 * Concurrent check or download callers join one shared in-flight task chosen under _transferLock,
 * while check, download, verification and install bodies take turns on the single-slot
 * _operationGate. Every state change goes through SetState, which raises the change events. Before
 * exiting, an install records history, backs up the database and writes a pending-update marker
 * file that ResolvePendingUpdateOnStartup reads on the next launch to settle the outcome.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Configuration;
using AppSettings = ClinicManager.Core.Configuration.AppSettings;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Time;
using ClinicManager.Core.Updates;

namespace ClinicManager.Services
{
    /// <summary>
    /// سرویس تشخیص و دانلود خودکار آپدیت
    /// </summary>
    public class AutoUpdateService : IAutoUpdateService, IDisposable
    {
        /// <summary>
        /// Owned by this service: created in the constructor with the server URL as base address
        /// and disposed in Dispose; shared by the version check and the package download.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<AutoUpdateService> _logger;
        /// <summary>
        /// Root for every other path the service touches; it is LocalApplicationData\ClinicManager
        /// unless the test constructor passes an override.
        /// </summary>
        private readonly string _baseFolder;
        private readonly string _updateFolder;
        private readonly string _logFile;
        private readonly string _historyFile;
        /// <summary>
        /// Pending-update marker written just before an installer or updater is launched, so the
        /// next startup can tell whether the version actually changed.
        /// </summary>
        private readonly string _markerFile;
        /// <summary>
        /// Snake-case, case-insensitive options shared by the server request and response, the
        /// history file, the marker file and clinic settings, so all of them use names such as
        /// latest_version on disk and on the wire.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Token source for the current download attempt or the wait between retries;
        /// CancelDownload cancels whatever it holds, and it is null while neither is running.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// The package the service currently acts on; download, verification, target-path naming
        /// and install all read it, so replacing it changes which file those steps look for.
        /// </summary>
        private UpdateCheckResult? _lastCheckResult;
        /// <summary>
        /// Periodic check timer created by SetAutoCheck; replaced on every call and disposed in
        /// Dispose.
        /// </summary>
        private System.Threading.Timer? _autoCheckTimer;
        private bool _isDisposed;

        // ---------- کانال‌های پایدار حمل (regression fail-safe) ----------
        // یک سند حمل در هر لحظه: «دانلود مستقل» از «بررسی چندگانه». همهٔ کلاینت‌ها
        // توسط ظرف پدیداری واحد سرویس می‌شوند تا مصرف بی‌انتها کلینیک نشود.
        private Task<UpdateDownloadResult>? _activeDownload;
        /// <summary>
        /// In-flight check task; together with _activeDownload it is read and replaced only under
        /// _transferLock so overlapping callers join one operation instead of starting a second.
        /// </summary>
        private Task<UpdateCheckResult>? _activeCheck;
        private const string EXPECTED_PUBLISHER = "CN=DalbeVel";
        /// <summary>
        /// Total attempts including the first; with the retry delays of 2, 5, 10, 20, 30, 30 and 30
        /// seconds between them, an interruption on every attempt spends at most 127 seconds
        /// waiting before the last failure is returned.
        /// </summary>
        public const int MaxDownloadAttempts = 8;
        /// <summary>عملیات‌های نصب (1-کلیک/دستی) و حمل را یک قفل بینابین می‌کند.</summary>
        private readonly SemaphoreSlim _operationGate = new(1, 1);
        /// <summary>
        /// Guards only the choice between joining and starting a check or download; the work itself
        /// runs outside this lock and is serialized by _operationGate instead.
        /// </summary>
        private readonly object _transferLock = new();
        /// <summary>
        /// Cancelled once in Dispose; its token is linked into the check timeout, each download
        /// attempt, the retry wait and the install gate waits, so disposal stops all pending work.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();
        /// <summary>امضای یک بسته به‌روزرسانی (نسخه + هدف).</summary>
        private static bool SamePackage(UpdateCheckResult? a, UpdateCheckResult b)
        {
            // Two results describe the same package only if both report an update for the same
            // version; a null previous result or a result without an update returns false here.
            if (a?.HasUpdate != true || !b.HasUpdate || a.NewVersion != b.NewVersion)
            {
                return false;
            }

            // When both sides carry a hash, the hash alone decides, ignoring a "sha256:" prefix,
            // surrounding spaces and letter case, so "sha256:ABC" and " abc" match even if the
            // download URL changed.
            if (!string.IsNullOrWhiteSpace(a.FileHash) && !string.IsNullOrWhiteSpace(b.FileHash))
            {
                return a.FileHash.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase).Trim()
                    .Equals(b.FileHash.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase).Trim(),
                        StringComparison.OrdinalIgnoreCase);
            }

            // Without two hashes the URL, the raw hash text and the size must all match exactly,
            // so a null hash on one side and an empty string on the other count as different
            // packages.
            return a.DownloadUrl == b.DownloadUrl && a.FileHash == b.FileHash && a.FileSize == b.FileSize;
        }

        /// <summary>نتیجهٔ شکست بررسی.</summary>
        internal static UpdateCheckResult FailedCheck(string error)
        {
            // CheckFailed lets callers tell a failed check from a successful check that found no
            // update; both have HasUpdate false.
            return new UpdateCheckResult { HasUpdate = false, CheckFailed = true, Error = error };
        }

        // ---------- منطق خالص تاب‌آوری (قابل آزمون مستقل از دیسک/شبکه) ----------
        /// <summary>
        /// تصمیم ادامه از افست: یک پاسخ بدون پشتیبانی Range (کد غیر ۲۰۶) برای
        /// (واکنش HTTP) بدون خطای Range نباید به فایل ناقص اضافه شود؛ شروع تمیز تا فایل
        /// با <see cref="VerifyPackageAsync"/> هش‌سنجی می‌شود.
        /// </summary>
        public static bool ShouldRestartDownload(long existingBytes, System.Net.HttpStatusCode status)
        {
            // Example: 1,000 bytes already on disk and a 200 reply means the server sent the whole
            // file, so this returns true and writing restarts; 206 means the reply continues the
            // file, and with 0 bytes on disk there is nothing to protect, so both return false.
            return existingBytes > 0 && status != System.Net.HttpStatusCode.PartialContent;
        }

        /// <summary>تاخیر بازپرس نمایی: ۲ → ۵ → ۱۰ → ۲۰ → ۳۰ ثانیه.</summary>
        public static TimeSpan DownloadRetryDelay(int attempt)
            => TimeSpan.FromSeconds(attempt switch
            {
                1 => 2,
                2 => 5,
                3 => 10,
                4 => 20,
                _ => 30,
            });

        /// <summary>
        /// خطای گذرای شبکه/IO (قابل بازپرس) در برابر سیگنال لغو یا شکست منطقی
        /// (404 و مانند آن). لغو کاربر همواره جدا می‌شود (IsCancellationRequested).
        /// </summary>
        public static bool IsTransientDownloadError(Exception ex)
        {
            // A TaskCanceledException counts as transient only when it wraps a TimeoutException,
            // which is how HttpClient reports its own timeout; a cancellation by the caller or by
            // Dispose is not transient and is never retried.
            return ex is HttpRequestException or IOException or TimeoutException
                || (ex is TaskCanceledException tce && tce.InnerException is TimeoutException);
        }

        /// <summary>
        /// Fixed at construction; it is sent in the check request, stored as the marker's
        /// FromVersion and compared by startup recovery.
        /// </summary>
        public string CurrentVersion { get; }
        /// <summary>
        /// Set from a check that finds an update, from a simulation or from recovery, and cleared
        /// when a check finds none; a failed check leaves it as it was.
        /// </summary>
        public string? LatestVersion { get; private set; }
        /// <summary>
        /// Browser fallback used when the last result has no download URL, and named in the
        /// manual-install error message.
        /// </summary>
        public string DownloadPageUrl => AppSettings.UpdateDownloadUrl;

        /// <summary>
        /// آیا آپدیت موجود است
        /// </summary>
        public bool HasUpdate => _lastCheckResult?.HasUpdate ?? false;

        /// <summary>
        /// آیا آپدیت دانلود شده و تأیید شده، برای نصب فوری آماده است.
        /// </summary>
        public bool IsReadyToInstall => State == UpdateState.ReadyToInstall;

        /// <summary>
        /// وضعیت فعلی آپدیت
        /// </summary>
        public UpdateState State { get; private set; }

        /// <summary>
        /// درصد پیشرفت دانلود
        /// </summary>
        public double DownloadProgress { get; private set; }

        /// <summary>
        /// آیا آپدیت اجباری است
        /// </summary>
        public bool IsMandatoryUpdate { get; private set; }

        /// <summary>
        /// رویداد برای آپدیت جدید
        /// </summary>
        public event EventHandler<UpdateCheckResult>? OnUpdateAvailable;

        /// <summary>
        /// Raised only from SetState, on a real transition into ReadyToInstall while a last result
        /// exists; it carries that result.
        /// </summary>
        public event EventHandler<UpdateCheckResult>? OnUpdateReadyToInstall;

        /// <summary>
        /// رویداد برای پیشرفت دانلود
        /// </summary>
        public event EventHandler<DownloadProgress>? OnDownloadProgressChanged;

        /// <summary>
        /// رویداد برای حالت جدید
        /// </summary>
        public event EventHandler<UpdateState>? OnStateChanged;

        /// <summary>
        /// رویداد برای خطا
        /// </summary>
        public event EventHandler<string>? OnError;

        /// <summary>
        /// Public entry point: delegates to the internal constructor with the default per-user base
        /// folder and a default HTTP handler.
        /// </summary>
        public AutoUpdateService(ILogger<AutoUpdateService>? logger = null)
            : this(logger, baseFolderOverride: null) { }

        // ---- تاریخچه نصب ----
        private List<UpdateHistoryItem> _updateHistory = new();

        // ---- جداسازها ----
        /// <summary>
        /// اقدام پس از نصب; به‌صورت پیش‌فرض برنامه با کد ۰ خاتمه می‌یابد.
        /// در آزمون‌ها می‌توان آن را با ثبت‌کنندهٔ رخداد جایگزین کرد.
        /// </summary>
        internal Action<int> ProcessExitAction { get; set; } = code => Environment.Exit(code);

        /// <summary>آغازکنندهٔ فرایند؛ در آزمون‌ها قابل جایگزینی است.</summary>
        internal Func<ProcessStartInfo, Process?> ProcessStarter { get; set; } =
            psi => Process.Start(psi);

        /// <summary>سیاست تاخیر بازپرس؛ در آزمون‌ها قابل جایگزینی است.</summary>
        internal Func<int, TimeSpan> RetryDelayFor { get; set; } = DownloadRetryDelay;

        /// <summary>پوشهٔ پایهٔ پایدار قابل جایگزینی (برای آزمون‌ها).</summary>
        internal AutoUpdateService(ILogger<AutoUpdateService>? logger, string? baseFolderOverride,
            HttpMessageHandler? handler = null)
        {
            // The logger may be null; Log calls it through a null-conditional, so a null logger
            // only means that lines go to the log file alone.
            _logger = logger!;
            CurrentVersion = GetCurrentVersion();

            // ريشه پايدار برنامه
            if (!string.IsNullOrWhiteSpace(baseFolderOverride))
            {
                // Test override: every file the service reads or writes moves under this folder.
                _baseFolder = baseFolderOverride!;
            }
            else
            {
                // Default root is per user, so history, marker, logs and downloaded packages are
                // kept separately for each Windows account.
                _baseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ClinicManager");
            }
            _updateFolder = Path.Combine(_baseFolder, "Updates");
            _logFile = Path.Combine(_baseFolder, "Logs", "update.log");
            _historyFile = Path.Combine(_baseFolder, "update_history.json");
            _markerFile = Path.Combine(_baseFolder, "update_pending.json");

            // Both folders are created up front so the download FileStream and the first log write
            // find their directory.
            Directory.CreateDirectory(_updateFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);

            // Tests can inject a handler to fake server replies; otherwise the default handler is
            // used.
            _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
            // The base address lets relative download URLs, such as the simulated
            // "/download/{version}", resolve against the update server when the request message is
            // sent.
            _httpClient.BaseAddress = new Uri(UPDATE_BASE_URL);
            // The check additionally caps itself at 20 seconds through its own linked token; this
            // longer client-wide limit is meant for package downloads.
            _httpClient.Timeout = TimeSpan.FromMinutes(30); // Long timeout for large downloads

            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };

            // History loads after _jsonOptions is assigned because deserialization uses those
            // options; a load failure leaves an empty list rather than throwing out of the
            // constructor.
            LoadUpdateHistory();
            Log($"AutoUpdateService initialized. Current version: {CurrentVersion}");
        }

        private string GetCurrentVersion()
        {
            // Comes from the shared application info, so the version reported here matches what
            // the rest of the application reports.
            return ClinicManager.Core.Configuration.AppInfo.Version;
        }

        /// <summary>
        /// Setting the current state again does nothing, so events fire only on real transitions;
        /// re-arming ReadyToInstall while already ReadyToInstall raises neither event.
        /// </summary>
        private void SetState(UpdateState newState)
        {
            if (State != newState)
            {
                State = newState;
                Log($"State changed to: {newState}");
                OnStateChanged?.Invoke(this, newState);
                // Entering ReadyToInstall also tells subscribers which package is ready, as long
                // as a last result exists.
                if (newState == UpdateState.ReadyToInstall && _lastCheckResult is not null)
                {
                    OnUpdateReadyToInstall?.Invoke(this, _lastCheckResult);
                }
            }
        }

        /// <summary>
        /// بررسی وجود نسخه جدید از سرور — درخواست‌های هم‌زمان به یک بررسی در حال اجرا
        /// نگاشت می‌شوند و وضعیت واقعی حفظ می‌گردد.
        /// </summary>
        public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
        {
            // The local copy taken under the lock decides between joining and starting, so two
            // callers cannot both see "nothing running" and start two checks.
            Task<UpdateCheckResult> task;
            lock (_transferLock)
            {
                task = _activeCheck!;
                if (task is not null && !task.IsCompleted)
                {
                    // A joining caller waits on the shared check with its own token: cancelling
                    // that token only stops this caller's wait, while the check keeps running
                    // under the token of the caller that started it.
                    task = _activeCheck!.WaitAsync(ct);
                }
                else
                {
                    // CheckSerializedAsync runs synchronously up to its first await while the lock
                    // is held; that part only inspects State and requests the gate, so nothing
                    // blocks inside the lock.
                    _activeCheck = CheckSerializedAsync(ct);
                    task = _activeCheck;
                }
            }
            // Returned without awaiting; every caller observes the same result or the same
            // exception as the shared task.
            return task;
        }

        private async Task<UpdateCheckResult> CheckSerializedAsync(CancellationToken ct)
        {
            // During a download, verification or install the check returns the last known result
            // at once instead of queuing on the gate behind a transfer that may last minutes.
            if (State is UpdateState.Downloading or UpdateState.Verifying or UpdateState.Installing)
                return _lastCheckResult ?? FailedCheck("به‌روزرسانی در حال انجام است");

            await _operationGate.WaitAsync(ct);
            try
            {
                // Checked again after the gate is acquired because an install may have started
                // while this check was waiting.
                if (State == UpdateState.Installing)
                    return _lastCheckResult ?? FailedCheck("نصب در حال انجام است");
                return await CheckCoreAsync(ct);
            }
            finally
            {
                _operationGate.Release();
            }
        }

        private async Task<UpdateCheckResult> CheckCoreAsync(CancellationToken ct)
        {
            // The previous result and readiness are captured first so a failed check can put both
            // back exactly as they were.
            var previous = _lastCheckResult;
            var wasReady = IsReadyToInstall;
            if (!wasReady)
            {
                // An already verified package keeps ReadyToInstall during the check instead of
                // passing through Checking.
                SetState(UpdateState.Checking);
            }
            Log("Checking for updates...");

            try
            {
                var request = new
                {
                    clinic_id = GetClinicId(),
                    machine_id = GetMachineId(),
                    current_version = CurrentVersion
                };

                var url = $"{UPDATE_BASE_URL.TrimEnd('/')}/check";
                // Linked to both the caller and service lifetime, then limited to 20 seconds, so
                // the POST and the JSON read stop on whichever of the three fires first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                using var response = await _httpClient.PostAsJsonAsync(url, request, _jsonOptions, timeout.Token);
                
                // A non-success reply becomes an HttpRequestException carrying the status and
                // body, which the catch below turns into a failed check.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(ct);
                    throw new HttpRequestException($"Server returned {response.StatusCode}: {errorBody}");
                }

                // A null body is treated as an invalid reply and also ends in the catch.
                var result = await response.Content.ReadFromJsonAsync<VersionCheckResponse>(_jsonOptions, timeout.Token);
                
                if (result is null)
                    throw new InvalidOperationException("Invalid response from server");
                // The announced version becomes part of the downloaded file name in
                // GetDownloadTargetPath, so a version that is blank, contains characters not
                // allowed in file names, or contains ".." is rejected before anything is stored.
                if (result.UpdateAvailable &&
                    (string.IsNullOrWhiteSpace(result.LatestVersion) ||
                     result.LatestVersion!.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                     result.LatestVersion.Contains("..")))
                    throw new InvalidOperationException("نسخه اعلام‌شده برای به‌روزرسانی معتبر نیست");

                // A missing file size becomes 0, which the download treats as unknown size:
                // completeness of an existing file then depends on its hash, and totals come from
                // Content-Length.
                _lastCheckResult = new UpdateCheckResult
                {
                    HasUpdate = result.UpdateAvailable,
                    NewVersion = result.LatestVersion,
                    ReleaseNotes = result.ReleaseNotes,
                    ReleaseNotesFa = result.ReleaseNotesFa,
                    FileSize = result.FileSize ?? 0,
                    FileHash = result.FileHash,
                    DownloadUrl = result.DownloadUrl,
                    IsMandatory = result.UpdateRequired,
                    MinSupportedVersion = result.MinSupportedVersion
                };

                if (_lastCheckResult.HasUpdate)
                {
                    LatestVersion = _lastCheckResult.NewVersion;
                    IsMandatoryUpdate = _lastCheckResult.IsMandatory;
                    // If it's the very same package that was already verified, it stays ready to install.
                    var samePackage = SamePackage(previous, _lastCheckResult);
                    SetState(wasReady && samePackage ? UpdateState.ReadyToInstall : UpdateState.UpdateAvailable);
                    Log($"Update available: {LatestVersion} (Mandatory: {IsMandatoryUpdate})");
                    // OnUpdateAvailable fires for a different package, or when the mandatory flag
                    // of the same package changed, so repeated periodic checks do not announce the
                    // same update again.
                    if (!samePackage || previous?.IsMandatory != _lastCheckResult.IsMandatory)
                        OnUpdateAvailable?.Invoke(this, _lastCheckResult);
                }
                else
                {
                    // No update clears the announced version and mandatory flag and returns to
                    // Idle, even if a package had been ready before.
                    LatestVersion = null;
                    IsMandatoryUpdate = false;
                    SetState(UpdateState.Idle);
                    Log("No updates available");
                }

                return _lastCheckResult;
            }
            catch (Exception ex)
            {
                // Failure restores the previous result, then picks the state: ReadyToInstall if it
                // was ready, else UpdateAvailable if the previous result had an update, else
                // Failed; callers still receive a failed result rather than the restored one.
                _lastCheckResult = previous;
                SetState(wasReady ? UpdateState.ReadyToInstall
                    : previous?.HasUpdate == true ? UpdateState.UpdateAvailable : UpdateState.Failed);
                Log($"Check failed: {ex.Message}");
                return FailedCheck(ex.Message);
            }
        }

        /// <summary>
        /// دانلود به‌روزرسانی با پشتیبانی از از سرگیری دانلود
        /// </summary>
        public Task<UpdateDownloadResult> DownloadUpdateAsync(IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        {
            // Same join-or-start rule as the check: a second caller during a download waits on the
            // running task, and its own progress reporter is not attached to that download.
            Task<UpdateDownloadResult> task;
            lock (_transferLock)
            {
                task = _activeDownload!;
                if (task is not null && !task.IsCompleted)
                {
                    task = _activeDownload!.WaitAsync(ct);
                }
                else
                {
                    _activeDownload = DownloadSerializedAsync(progress, ct);
                    task = _activeDownload;
                }
            }
            return task;
        }

        private async Task<UpdateDownloadResult> DownloadSerializedAsync(
            IProgress<DownloadProgress>? progress, CancellationToken ct)
        {
            // The gate is held across every attempt and every retry wait; during a wait the state
            // is Failed rather than Downloading, so a check arriving then queues on the gate until
            // the whole retry loop ends.
            await _operationGate.WaitAsync(ct);
            try
            {
                // An install already in progress means the package may be in use by the installer,
                // so the download refuses without touching the file.
                if (State == UpdateState.Installing)
                    return new UpdateDownloadResult { Success = false, Error = "نصب در حال انجام است" };
                // Attempt numbers start at 1 and match the argument RetryDelayFor expects.
                var attempt = 1;
                while (true)
                {
                    var result = await DownloadCoreAsync(progress, ct);
                    // Success and every non-transient failure, including a cancellation or a
                    // failed verification, end the loop at once.
                    if (result.Success || !result.Transient)
                    {
                        return result;
                    }
                    // Stops after the last allowed attempt or once the caller or service lifetime
                    // has been cancelled, returning the last failure.
                    if (attempt >= MaxDownloadAttempts || ct.IsCancellationRequested
                        || _lifetimeCts.IsCancellationRequested)
                    {
                        return result;
                    }
                    // Example: attempt 3 fails transiently, so RetryDelayFor(3) gives 10 seconds
                    // by default, then attempt 4 resumes from the bytes already on disk.
                    var delay = RetryDelayFor(attempt);
                    Log($"Download interrupted ({result.Error}); retry {attempt + 1}/{MaxDownloadAttempts} in " +
                        $"{delay.TotalSeconds:0}s, resuming");
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
                    // The wait token is published as _downloadCts so CancelDownload can also cut a
                    // retry wait short.
                    _downloadCts = wait;
                    try
                    {
                        await Task.Delay(delay, wait.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled wait returns the last transient failure instead of starting
                        // another attempt.
                        return result;
                    }
                    finally
                    {
                        _downloadCts = null;
                    }
                    attempt++;
                }
            }
            finally
            {
                _operationGate.Release();
            }
        }

        private async Task<UpdateDownloadResult> DownloadCoreAsync(
            IProgress<DownloadProgress>? progress, CancellationToken ct)
        {
            // Without an announced update there is nothing to fetch; the state is left unchanged.
            if (_lastCheckResult == null || !_lastCheckResult.HasUpdate)
            {
                return new UpdateDownloadResult { Success = false, Error = "آپدیتی برای دانلود وجود ندارد" };
            }

            // A result without a download URL cannot be fetched; the state is left unchanged here
            // too.
            if (string.IsNullOrEmpty(_lastCheckResult.DownloadUrl))
            {
                return new UpdateDownloadResult { Success = false, Error = "لینک دانلود موجود نیست" };
            }

            // A fresh linked token per attempt lets CancelDownload and Dispose stop this attempt
            // only; the finally block disposes it.
            SetState(UpdateState.Downloading);
            _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);
            // The path depends only on the announced version and the URL's extension, so repeated
            // attempts and later verification all find the same file.
            var packagePath = GetDownloadTargetPath();
            Log($"Downloading to: {packagePath}");

            try
            {
                // Check for existing partial download
                long existingBytes = 0;
                // A file left by an earlier attempt is either complete, in which case it is only
                // verified, or partial, in which case the download resumes from its length.
                if (File.Exists(packagePath))
                {
                    // Be sure: if the file is already complete (or already passes its hash),
                    // not to redownload — it should only be tested and installed.
                    var existingLen = new FileInfo(packagePath).Length;
                    // Example: expected size 50,000,000 with 50,000,000 bytes on disk counts as
                    // complete and is verified without any request; 20,000,000 bytes resume at
                    // byte 20,000,000; with expected size 0 the file counts as complete only if
                    // its hash already matches.
                    var expectedSize = _lastCheckResult.FileSize;
                    var alreadyComplete = expectedSize > 0 && existingLen >= expectedSize
                        || (expectedSize == 0 && await PackageHashMatchesAsync(packagePath, _lastCheckResult.FileHash));

                    if (alreadyComplete)
                    {
                        Log($"Existing file is complete ({existingLen} ≥ {expectedSize}); verifying instead of re-downloading");
                        SetState(UpdateState.Verifying);
                        var (ok, err) = await VerifyPackageAsync(packagePath, _lastCheckResult.FileHash);
                        if (ok)
                        {
                            // A cancel that arrives during verification ends in the cancellation
                            // branch below, so the state never reaches ReadyToInstall after the
                            // user cancelled.
                            _downloadCts.Token.ThrowIfCancellationRequested();
                            SetState(UpdateState.ReadyToInstall);
                            return new UpdateDownloadResult { Success = true, FilePath = packagePath };
                        }
                        // Resetting to 0 makes the FileStream below open with Create and truncate
                        // whatever verification left behind, so the next bytes start a fresh file.
                        existingBytes = 0; // خراب شده — از ابتدا دوباره دانلود کن
                    }
                    else
                    {
                        existingBytes = existingLen;
                        Log($"Resuming from byte: {existingBytes}");
                    }
                }

                // Create request with range header for resume support
                using var request = new HttpRequestMessage(HttpMethod.Get, _lastCheckResult.DownloadUrl);
                if (existingBytes > 0)
                {
                    // Requests bytes from the current length to the end of the file ("bytes=N-"),
                    // so only the missing tail is transferred.
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
                }

                // ResponseHeadersRead lets the body stream to disk in chunks instead of being
                // buffered whole in memory first.
                using var response = await _httpClient.SendAsync(
                    request, 
                    HttpCompletionOption.ResponseHeadersRead,
                    _downloadCts.Token);
                // A non-success status throws HttpRequestException, which IsTransientDownloadError
                // classes as retryable.
                response.EnsureSuccessStatusCode();

                // A server that ignores Range responds with the whole file (200) while we
                // still hold earlier bytes — appending to those would corrupt the package
                // and fail the hash check afterwards. Restart cleanly.
                if (ShouldRestartDownload(existingBytes, response.StatusCode))
                {
                    Log($"Server ignored Range (status {(int)response.StatusCode}); restarting download from scratch");
                    existingBytes = 0;
                }

                // The announced size wins; Content-Length is used only when the size is unknown.
                var totalBytes = _lastCheckResult.FileSize;
                if (totalBytes == 0)
                {
                    var contentLength = response.Content.Headers.ContentLength;
                    if (contentLength.HasValue)
                    {
                        // A 206 reply reports only the remaining length, so the bytes already on
                        // disk are added back: 30,000,000 remaining after 20,000,000 gives a total
                        // of 50,000,000.
                        totalBytes = contentLength.Value + existingBytes;
                    }
                }

                // Counters start at the resume offset so progress after a resume includes bytes
                // fetched by earlier attempts.
                var downloadedBytes = existingBytes;
                var lastReportTime = DateTime.UtcNow;
                var lastReportBytes = existingBytes;

                using var contentStream = await response.Content.ReadAsStreamAsync(_downloadCts.Token);
                // Append mode continues a partial file and Create truncates an old one;
                // FileShare.None keeps other openers out while writing.
                using var fileStream = new FileStream(
                    packagePath, 
                    existingBytes > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, 
                    FileShare.None,
                    81920);

                var buffer = new byte[81920];
                int bytesRead;

                // Reading stops when the stream returns 0 bytes; every read and write observes the
                // attempt's token, so a cancel stops mid-chunk.
                while ((bytesRead = await contentStream.ReadAsync(buffer, _downloadCts.Token)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _downloadCts.Token);
                    downloadedBytes += bytesRead;

                    // Report progress roughly every half second
                    var now = DateTime.UtcNow;
                    var timeSinceLastReport = (now - lastReportTime).TotalSeconds;
                    
                    // Reports are throttled to about two per second; the last chunks after the
                    // final report are not reported, so the last progress value can stay below
                    // 100.
                    if (timeSinceLastReport >= 0.5)
                    {
                        // Speed covers only the bytes since the previous report: 2,000,000 bytes
                        // over 0.8 seconds gives 2,500,000 bytes per second.
                        var speed = (downloadedBytes - lastReportBytes) / timeSinceLastReport;
                        
                        // Without a known total the percentage stays 0 while bytes are still
                        // counted.
                        DownloadProgress = totalBytes > 0 ? (double)downloadedBytes / totalBytes * 100 : 0;
                        
                        var progressInfo = new DownloadProgress
                        {
                            BytesDownloaded = downloadedBytes,
                            TotalBytes = totalBytes,
                            Percentage = DownloadProgress,
                            SpeedBytesPerSecond = speed
                        };
                        
                        progress?.Report(progressInfo);
                        OnDownloadProgressChanged?.Invoke(this, progressInfo);
                        
                        lastReportTime = now;
                        lastReportBytes = downloadedBytes;
                    }
                }

                Log($"Download complete: {downloadedBytes} bytes");

                // Close stream before computing checksum to guarantee flush
                await fileStream.FlushAsync(_downloadCts.Token);
                // The writer is closed before hashing because it was opened with FileShare.None;
                // leaving it open would make the verifier's read open fail and could leave
                // unflushed bytes out of the hash.
                fileStream.Close();

                // Verify checksum
                SetState(UpdateState.Verifying);
                var verifyResult = await VerifyPackageAsync(packagePath, _lastCheckResult.FileHash);

                // A cancellation that lands while verification (hashing, signature, zip scan) was
                // still running must still stop the install And abort the moment service is
                // finished: the UI is reset at this point, and an artifact that becomes available
                // after that would logically allow install, which merely discarded.
                _downloadCts.Token.ThrowIfCancellationRequested();

                if (!verifyResult.Success)
                {
                    // The failed package is removed so the next download starts from zero instead
                    // of resuming onto bad bytes; the result is not transient, so no retry
                    // follows.
                    File.Delete(packagePath);
                    SetState(UpdateState.Failed);
                    OnError?.Invoke(this, verifyResult.Error!);
                    return new UpdateDownloadResult { Success = false, Error = verifyResult.Error };
                }

                SetState(UpdateState.ReadyToInstall);
                return new UpdateDownloadResult { Success = true, FilePath = packagePath };
            }
            catch (OperationCanceledException) when (_downloadCts?.IsCancellationRequested ?? true)
            {
                SetState(UpdateState.UpdateAvailable);
                Log("Download cancelled");
                return new UpdateDownloadResult { Success = false, Error = "دانلود لغو شد" };
            }
            catch (Exception ex)
            {
                // The state becomes Failed even for a transient error; the retry loop then sets
                // Downloading again on the next attempt.
                SetState(UpdateState.Failed);
                Log($"Download failed: {ex.Message}");
                var transient = IsTransientDownloadError(ex);
                // Transient errors are not raised through OnError, so interruptions that the retry
                // loop will handle do not surface as errors each time.
                if (!transient)
                {
                    OnError?.Invoke(this, ex.Message);
                }
                return new UpdateDownloadResult { Success = false, Error = ex.Message, Transient = transient };
            }
            finally
            {
                // Each attempt disposes and clears its own token source, which is why the retry
                // wait creates a new one.
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        /// <summary>آیا هش فایل با هش مورد انتظار برابر است (بدون بررسی امضا)</summary>
        private static async Task<bool> PackageHashMatchesAsync(string path, string? expected)
        {
            // With no expected hash the answer is false, so an unknown size together with no hash
            // never lets an existing file count as complete.
            if (string.IsNullOrWhiteSpace(expected)) return false;
            await using var fs = File.OpenRead(path);
            var actual = await SHA256.HashDataAsync(fs);
            // The hash is formatted as uppercase hex and compared ignoring case after the
            // "sha256:" prefix is removed; unlike SamePackage, surrounding spaces are not trimmed.
            return Convert.ToHexString(actual).Equals(
                expected.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase),
                StringComparison.OrdinalIgnoreCase);
        }

        private bool DownloadIsInstallerExe()
        {
            var content = (_lastCheckResult?.DownloadUrl ?? string.Empty).Trim();
            var path = Uri.TryCreate(content, UriKind.Absolute, out var uri) ? uri.AbsolutePath : content;
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        internal string GetDownloadTargetPath()
        {
            // Without a version the name falls back to "latest"; the URL's extension picks between
            // an installer .exe and a .zip package in the Updates folder.
            var version = _lastCheckResult?.NewVersion ?? "latest";
            return DownloadIsInstallerExe()
                ? Path.Combine(_updateFolder, $"Renmeren_Setup_{version}.exe")
                : Path.Combine(_updateFolder, $"ClinicManager-{version}.zip");
        }

        private void TryDeletePackage(string path)
        {
            try
            {
                // Deletion failures are only logged so the verification result being returned is
                // not replaced by an IO exception.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log($"Could not delete unverified package: {ex.Message}");
            }
        }

        /// <summary>
        /// تایید بسته دانلود شده (checksum + بررسی امضای فایل‌های اجرایی بسته)
        /// </summary>
        internal async Task<(bool Success, string? Error)> VerifyPackageAsync(string packagePath, string? expectedHash)
        {
            Log("Verifying package...");

            try
            {
                // Verify checksum
                if (string.IsNullOrEmpty(expectedHash))
                {
                    // A package the server cannot prove untampered with must not be
                    // installed as an administrator — refuse and discard it.
                    TryDeletePackage(packagePath);
                    Log("No checksum provided — refusing to install an unverified package");
                    return (false, "فایل به‌روزرسانی چکسام ندارد و قابل تأیید نیست");
                }

                // The actual hash is lowercase hex without separators, matching how the expected
                // value is normalized below.
                using var sha256 = SHA256.Create();
                string actualHash;
                
                await using (var stream = File.OpenRead(packagePath))
                {
                    var hashBytes = await sha256.ComputeHashAsync(stream);
                    actualHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
                // Example: "sha256:AB12" normalizes to "ab12"; any difference in length or digits
                // is a mismatch.
                var expected = expectedHash.ToLowerInvariant().Replace("sha256:", "");
                
                if (actualHash != expected)
                {
                    Log($"Checksum mismatch: {actualHash} != {expected}");
                    // A mismatched package is deleted here, so a retry or resume cannot build on
                    // corrupt bytes.
                    TryDeletePackage(packagePath);
                    return (false, "خطا در تایید فایل دانلود شده (چکسام نامعتبر)");
                }
                
                Log("Checksum verified");

                // An installer .exe is accepted on its checksum alone.
                if (packagePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Installer .exe verified (checksum-only)");
                    return (true, null);
                }

                // A zip must hold manifest.json at its root and a ClinicManager.exe under any
                // folder, since the lookup below matches the entry name only; failing either check
                // returns an error without deleting the file.
                using var archive = ZipFile.OpenRead(packagePath);
                
                // Check for manifest.json
                var manifestEntry = archive.GetEntry("manifest.json");
                if (manifestEntry == null)
                {
                    return (false, "فایل manifest.json در بسته یافت نشد");
                }
                
                // Verify ClinicManager.exe exists
                var updaterEntry = archive.Entries.FirstOrDefault(e => 
                    e.Name.Equals("ClinicManager.exe", StringComparison.OrdinalIgnoreCase));
                
                if (updaterEntry == null)
                {
                    return (false, "فایل ClinicManager.exe در بسته یافت نشد");
                }
                
                // Check digital signature of bundled binaries
                foreach (var entry in archive.Entries)
                {
                    if (IsExecutable(entry.Name))
                    {
                        // Each executable entry is extracted to its own new temp file, removed in
                        // the finally block even when extraction or checking throws.
                        var tempPath = Path.GetTempFileName();
                        try
                        {
                            entry.ExtractToFile(tempPath, overwrite: true);
                            
                            if (!VerifySignature(tempPath, out var publisher))
                            {
                                Log($"Warning: No valid signature for {entry.Name}");
                                // Don't fail for now - just log warning
                            }
                            else if (!string.IsNullOrEmpty(publisher))
                            {
                                Log($"Signature verified for {entry.Name}: {publisher}");
                            }
                        }
                        finally
                        {
                            try { File.Delete(tempPath); } catch { }
                        }
                    }
                }
                
                Log("Package verification completed");
                return (true, null);
            }
            catch (Exception ex)
            {
                Log($"Verification error: {ex.Message}");
                return (false, $"خطا در تایید بسته: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the certificate embedded in the signed file, reports its subject as the publisher,
        /// and returns whether an X.509 chain with online revocation checking builds; any
        /// exception, such as an unsigned file, yields false and an empty publisher.
        /// </summary>
        private bool VerifySignature(string filePath, out string publisher)
        {
            publisher = "";
            
            try
            {
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                publisher = cert.Subject;
                
                // For now, accept any signed file (no enforcement)
                var cert2 = new X509Certificate2(cert);
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                
                return chain.Build(cert2);
            }
            catch
            {
                // No signature or invalid
                return false;
            }
        }

        /// <summary>
        /// Decides by extension alone, ignoring case: .exe and .dll entries are checked, everything
        /// else is skipped.
        /// </summary>
        private bool IsExecutable(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".exe" || ext == ".dll";
        }

        /// <summary>
        /// اینکه آپدیت پیش‌تر دانلود و تأیید شده است؛ در این صورت برای نصب آماده می‌شود.
        /// </summary>
        public async Task<bool> IsDownloadedAndVerifiedAsync()
        {
            // Takes the gate so verification never hashes a file that a download is still writing;
            // it waits on the service lifetime only, so Dispose can end the wait.
            await _operationGate.WaitAsync(_lifetimeCts.Token);
            try
            {
                if (State == UpdateState.Installing)
                    return false;
                return await VerifyDownloadedCoreAsync();
            }
            finally
            {
                _operationGate.Release();
            }
        }

        private async Task<bool> VerifyDownloadedCoreAsync()
        {
            // Without a last result there is no expected hash or file name, so nothing can be
            // confirmed.
            if (_lastCheckResult == null)
            {
                return false;
            }

            var packagePath = GetDownloadTargetPath();
            if (!File.Exists(packagePath))
            {
                return false;
            }

            try
            {
                // Verification runs on the thread pool; a checksum mismatch inside it deletes the
                // file, so a false answer can also mean the package is gone.
                var verification = await Task.Run(
                    () => VerifyPackageAsync(packagePath, _lastCheckResult.FileHash));
                if (verification.Success)
                {
                    Log("Already-downloaded package verified — arming install");
                    // Success arms installation, raising OnUpdateReadyToInstall through SetState.
                    SetState(UpdateState.ReadyToInstall);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log($"IsDownloadedAndVerified check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// باز کردن لینک دانلود آپدیت در مرورگر (در نبود آن، صفحه دانلود).
        /// </summary>
        public async Task<bool> OpenDownloadInBrowserAsync()
        {
            // Prefers the package URL; a blank URL falls back to the download page, and a blank
            // page as well gives false.
            var url = (_lastCheckResult?.DownloadUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
                url = DownloadPageUrl;
            if (string.IsNullOrWhiteSpace(url))
                return false;
            try
            {
                Log($"Opening download in browser: {url}");
                // UseShellExecute lets the shell open the address in the default browser; this
                // call goes to Process.Start directly, not through ProcessStarter.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                await Task.Yield();
                return true;
            }
            catch (Exception ex)
            {
                Log($"Could not open browser: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// شروع دانلود در پس‌زمینه (دانلود بی‌صدا)
        /// </summary>
        /// <returns>نتیجه دانلود</returns>
        public async Task<UpdateDownloadResult> StartBackgroundDownloadAsync(CancellationToken ct = default)
        {
            // Reported early, without logging, when there is nothing to download; otherwise the
            // work is the same as DownloadUpdateAsync without a progress reporter.
            if (_lastCheckResult == null || !_lastCheckResult.HasUpdate)
            {
                return new UpdateDownloadResult { Success = false, Error = "آپدیتی موجود نیست" };
            }

            Log("Starting silent background download...");
            
            // DownloadUpdateAsync has built-in resume support
            var result = await DownloadUpdateAsync(null, ct);

            // Only logs; the result returned is the download result either way.
            if (result.Success && State == UpdateState.ReadyToInstall)
            {
                Log("Background download complete & verified. Ready for 1-click update.");
            }

            return result;
        }

        /// <summary>
        /// نصب کاملاً بی‌صدا و خودکار (1-Click Silent Update)
        /// </summary>
        public async Task<bool> InstallUpdateOneClickAsync()
        {
            // The one-click path re-verifies a downloaded package when needed, unlike the manual
            // path.
            return await InstallSerializedAsync(oneClick: true);
        }

        /// <summary>نصب را اجرا می‌کند: یکی در هر زمان.</summary>
        private async Task<bool> InstallSerializedAsync(bool oneClick)
        {
            // SemaphoreSlim is not re-entrant, so the install bodies call the core verification
            // directly instead of the public method, which would wait on this same gate again.
            await _operationGate.WaitAsync(_lifetimeCts.Token);
            try
            {
                // A second install after the first reached Installing returns false instead of
                // launching another installer.
                if (State == UpdateState.Installing)
                    return false;
                return oneClick
                    ? await InstallOneClickCoreAsync()
                    : await InstallCoreAsync();
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// یک آرگومان خط فرمان ویندوز را در نقل‌قول قرار می‌دهد (برای مسیرهای دارای فاصله).
        /// </summary>
        public static string QuoteWindowsArgument(string value)
        {
            // Trailing backslashes are counted so they can be doubled; otherwise the last one
            // would escape the closing quote.
            var trailingBackslashes = 0;
            for (var i = value.Length - 1; i >= 0 && value[i] == '\\'; i--) trailingBackslashes++;
            // Example: C:\App\ becomes "C:\App\\" and a"b becomes "a\"b"; an empty value becomes
            // "".
            return "\"" + value.Replace("\"", "\\\"") + new string('\\', trailingBackslashes) + "\"";
        }

        private async Task<bool> InstallOneClickCoreAsync()
        {
            // اگر بسته هنوز آماده نیست، بستهٔ دانلودشده دوباره تأیید می‌شود.
            if (State != UpdateState.ReadyToInstall || _lastCheckResult == null)
            {
                if (!await VerifyDownloadedCoreAsync())
                {
                    Log("Cannot install 1-click update: package is not ready or verified.");
                    OnError?.Invoke(this, "بسته به‌روزرسانی آماده نصب نیست یا هنوز دانلود نشده است.");
                    return false;
                }
            }

            // Installing is set before any side effect so checks, downloads and further installs
            // back off while the handoff is in progress.
            SetState(UpdateState.Installing);
            Log("Starting 1-click silent update installation...");

            try
            {
                var packagePath = GetDownloadTargetPath();
                if (!File.Exists(packagePath))
                {
                    SetState(UpdateState.Failed);
                    OnError?.Invoke(this, "فایل آپدیت یافت نشد");
                    return false;
                }

                // Log update history
                _updateHistory.Add(new UpdateHistoryItem
                {
                    Version = _lastCheckResult?.NewVersion ?? "unknown",
                    InstalledAt = ClinicClock.Now,
                    ReleaseNotes = _lastCheckResult?.ReleaseNotesFa ?? _lastCheckResult?.ReleaseNotes,
                    WasMandatory = IsMandatoryUpdate
                });
                SaveUpdateHistory();

                // پشتیبان‌گیری پیش از به‌روزرسانی
                CreatePreUpdateBackup();

                // The marker records whether an installer or a zip was launched, for the next
                // startup to judge the outcome.
                await WritePendingMarkerAsync(packagePath, DownloadIsInstallerExe() ? "exe" : "zip");

                // The application's own folder is the install target handed to the installer or
                // updater.
                var targetFolderNew = AppContext.BaseDirectory;
                var clinicManagerExe = Path.Combine(targetFolderNew, "ClinicManager.exe");

                ProcessStartInfo psi;

                if (DownloadIsInstallerExe())
                {
                    // Build silent batch script that waits for the app to exit, runs the installer and restarts the app
                    var launcherScript = Path.Combine(_updateFolder, "silent_update_and_restart.bat");
                    // The script kills this process and any other ClinicManager.exe or
                    // Updater.exe, polls once a second until ClinicManager.exe is absent from
                    // tasklist, runs the installer with its silent switches and waits for it,
                    // starts the application again and then deletes itself through %~f0.
                    var batchScript = $"""
                    @echo off
                    chcp 65001 >nul
                    echo Closing ClinicManager for update...
                    taskkill /F /PID {Environment.ProcessId} 2>nul
                    taskkill /F /IM ClinicManager.exe 2>nul
                    taskkill /F /IM Updater.exe 2>nul
                    :wait_loop
                    timeout /t 1 /nobreak >nul
                    tasklist /FI "IMAGENAME eq ClinicManager.exe" 2>nul | find /I "ClinicManager.exe" >nul
                    if not errorlevel 1 goto wait_loop
                    timeout /t 1 /nobreak >nul
                    start /wait "" "{packagePath}" --silent --target {QuoteWindowsArgument(targetFolderNew)} /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS
                    start "" "{clinicManagerExe}"
                    del "%~f0"
                    """.ReplaceLineEndings("\r\n") + "\r\n";
                    // UTF-8 without a byte-order mark, because a mark would land in front of
                    // "@echo off" on the first line; chcp 65001 in the script makes cmd read
                    // non-ASCII paths as UTF-8.
                    await File.WriteAllTextAsync(launcherScript, batchScript, new System.Text.UTF8Encoding(false));

                    // The runas verb asks for elevation and needs UseShellExecute; the window is
                    // requested hidden.
                    psi = new ProcessStartInfo
                    {
                        FileName = launcherScript,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas" // Request admin privileges
                    };
                    Log($"Launching 1-click silent updater script: {launcherScript}");
                    ProcessStarter(psi);
                    // A short pause lets the script start before ProcessExitAction ends this
                    // process; tests replace both the starter and the exit action.
                    await Task.Delay(600);
                    ProcessExitAction(0);
                    return true;
                }

                // An Updater.exe next to the application is preferred; otherwise it is extracted
                // from the package into the Updates folder.
                var updaterPath = Path.Combine(targetFolderNew, "Updater.exe");
                if (!File.Exists(updaterPath))
                {
                    using var archiveNew = ZipFile.OpenRead(packagePath);
                    var entryNew = archiveNew.GetEntry("Updater.exe");
                    if (entryNew != null)
                    {
                        var extractPath = Path.Combine(_updateFolder, "Updater.exe");
                        entryNew.ExtractToFile(extractPath, overwrite: true);
                        // If the package has no Updater.exe, updaterPath keeps pointing at the
                        // missing file next to the application, and the start call below then
                        // throws into a catch block.
                        updaterPath = extractPath;
                    }
                }

                // The parent process id lets the updater wait for this process to exit, and
                // --launch-after asks it to start the application again when done.
                psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"--package {QuoteWindowsArgument(packagePath)} " +
                                $"--target {QuoteWindowsArgument(targetFolderNew)} " +
                                $"--parent-pid {Environment.ProcessId} " +
                                $"--launch-after",
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    Verb = "runas" // Request admin privileges via UAC
                };

                Log($"Updater launched for 1-click install, application will exit...");
                ProcessStarter(psi);

                await Task.Delay(500);
                ProcessExitAction(0);
                return true;
            }
            catch (System.ComponentModel.Win32Exception wex)
                when (wex.NativeErrorCode == 1223 || wex.NativeErrorCode == unchecked((int)0x80004005))
            {
                // ERROR_CANCELLED (1223) or E_FAIL (0x80004005): treated as the user
                // declining the UAC elevation prompt. Handle as a graceful cancel and
                // keep the package ready so the user can retry the installation later.
                SetState(UpdateState.ReadyToInstall);
                Log("1-Click install cancelled by user (UAC prompt declined).");
                OnError?.Invoke(this, "دسترسی مدیریت (UAC) تأیید نشد. فایل به‌روزرسانی آماده است و هر زمان مایل بودید می‌توانید مجدداً اقدام کنید.");
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure moves to Failed and is reported with its message.
                SetState(UpdateState.Failed);
                Log($"1-Click install error: {ex.Message}");
                OnError?.Invoke(this, $"خطا در نصب خودکار: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> InstallUpdateAsync()
        {
            // Manual install reuses the same gate as the one-click install, so only one install
            // body runs at a time.
            return await InstallSerializedAsync(oneClick: false);
        }

        private async Task<bool> InstallCoreAsync()
        {
            // Unlike the one-click path this one does not re-verify; it proceeds only when the
            // state is already ReadyToInstall.
            if (State != UpdateState.ReadyToInstall || _lastCheckResult == null)
            {
                return false;
            }

            SetState(UpdateState.Installing);
            Log("Starting installation...");

            try
            {
                var packagePath = GetDownloadTargetPath();
                if (!File.Exists(packagePath))
                {
                    SetState(UpdateState.Failed);
                    OnError?.Invoke(this, "فایل آپدیت یافت نشد");
                    return false;
                }

                // پشتیبان‌گیری پیش از به‌روزرسانی
                CreatePreUpdateBackup();

                // An installer .exe is started directly, without the runas verb or silent
                // switches, and receives the parent process id and the target folder.
                if (DownloadIsInstallerExe())
                {
                    // Log update history
                    _updateHistory.Add(new UpdateHistoryItem
                    {
                        Version = _lastCheckResult.NewVersion ?? "unknown",
                        InstalledAt = ClinicClock.Now,
                        ReleaseNotes = _lastCheckResult.ReleaseNotesFa ?? _lastCheckResult.ReleaseNotes,
                        WasMandatory = IsMandatoryUpdate
                    });
                    SaveUpdateHistory();

                    // History and the marker are written before the launch so the next startup can
                    // judge the outcome of this attempt.
                    await WritePendingMarkerAsync(packagePath, "exe");
                    var targetFolderExe = AppContext.BaseDirectory;
                    var psi = new ProcessStartInfo
                    {
                        FileName = packagePath,
                        Arguments = $"--parent-pid {Environment.ProcessId} --target {QuoteWindowsArgument(targetFolderExe)}",
                        UseShellExecute = true,
                        CreateNoWindow = false
                    };

                    Log($"Launching installer: {packagePath} with parent-pid {Environment.ProcessId}");
                    ProcessStarter(psi);

                    // The pause gives the installer time to start before this process exits
                    // through ProcessExitAction.
                    await Task.Delay(800);
                    ProcessExitAction(0);
                    return true;
                }

                // ---- Updater.exe Path ----
                var targetFolderOld = AppContext.BaseDirectory;

                // Extract updater from package if needed
                var updaterPath = Path.Combine(targetFolderOld, "Updater.exe");
                // With no updater next to the application it is extracted from the package; if the
                // package has none either, the install fails before any marker or history is
                // written.
                if (!File.Exists(updaterPath))
                {
                    using var archive = ZipFile.OpenRead(packagePath);
                    var entry = archive.GetEntry("Updater.exe");
                    if (entry != null)
                    {
                        var extractPath = Path.Combine(_updateFolder, "Updater.exe");
                        entry.ExtractToFile(extractPath, overwrite: true);
                        updaterPath = extractPath;
                    }
                    else
                    {
                        SetState(UpdateState.Failed);
                        OnError?.Invoke(this, "Updater.exe یافت نشد");
                        return false;
                    }
                }

                // The marker and history are written only once the updater path is known, then the
                // updater is started elevated.
                await WritePendingMarkerAsync(packagePath, "zip");
                _updateHistory.Add(new UpdateHistoryItem
                {
                    Version = _lastCheckResult.NewVersion ?? "unknown",
                    InstalledAt = ClinicClock.Now,
                    ReleaseNotes = _lastCheckResult.ReleaseNotesFa ?? _lastCheckResult.ReleaseNotes,
                    WasMandatory = IsMandatoryUpdate
                });
                SaveUpdateHistory();

                var psiOld = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"--package {QuoteWindowsArgument(packagePath)} " +
                                $"--target {QuoteWindowsArgument(targetFolderOld)} " +
                                $"--parent-pid {Environment.ProcessId} " +
                                $"--launch-after",
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    Verb = "runas"
                };

                ProcessStarter(psiOld);
                Log($"Updater launched, application will exit...");

                await Task.Delay(500);
                ProcessExitAction(0);
                return true;
            }
            catch (Exception ex)
            {
                // A Win32 failure, such as a declined elevation prompt, adds its native code to
                // the reported detail.
                SetState(UpdateState.Failed);
                var detail = ex is System.ComponentModel.Win32Exception wex
                    ? $"{ex.Message} (کد {wex.NativeErrorCode})"
                    : ex.Message;
                Log($"Install failed: {ex.GetType().Name}: {detail}");
                // As a fallback the download is opened in the browser, and the error message tells
                // the user whether that worked or where to download manually.
                var opened = await OpenDownloadInBrowserAsync();
                OnError?.Invoke(this, opened
                    ? $"نصب خودکار انجام نشد ({detail}). دانلود در مرورگر شروع شد؛ پس از پایان، فایل را اجرا کنید."
                    : $"نصب خودکار انجام نشد ({detail}). لطفا از {DownloadPageUrl} دانلود کنید.");
                return false;
            }
        }

        /// <summary>
        /// ایجاد پشتیبان‌گیری قبل از به‌روزرسانی
        /// </summary>
        private void CreatePreUpdateBackup()
        {
            try
            {
                // The backup folder is created even when neither the database nor the settings
                // file exists.
                var backupFolder = Path.Combine(_baseFolder, "PreUpdateBackup");
                Directory.CreateDirectory(backupFolder);

                var dbPath = Path.Combine(_baseFolder, "clinic.db");
                if (File.Exists(dbPath))
                {
                    // Timestamped copies in yyyyMMdd_HHmmss form accumulate over installs, while
                    // clinic_latest.db is overwritten each time and always holds the newest copy.
                    var timestamp = ClinicClock.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    var backupDbPath = Path.Combine(backupFolder, $"clinic_pre_update_{timestamp}.db");
                    File.Copy(dbPath, backupDbPath, overwrite: true);

                    // Keep reference to latest backup
                    var latestBackupPath = Path.Combine(backupFolder, "clinic_latest.db");
                    File.Copy(dbPath, latestBackupPath, overwrite: true);
                    Log($"Pre-update database backup created: {backupDbPath}");
                }

                // Backup settings.json if exists
                var settingsPath = Path.Combine(_baseFolder, "settings.json");
                // The settings backup keeps only one copy, overwritten on every install.
                if (File.Exists(settingsPath))
                {
                    var backupSettingsPath = Path.Combine(backupFolder, "settings_latest.json");
                    File.Copy(settingsPath, backupSettingsPath, overwrite: true);
                    Log($"Pre-update settings backup created: {backupSettingsPath}");
                }
            }
            catch (Exception ex)
            {
                // Backup failures are logged and swallowed, so the install goes ahead without a
                // backup.
                Log($"Warning: Pre-update backup failed (non-fatal): {ex.Message}");
            }
        }

        private async Task WritePendingMarkerAsync(string installerPath, string installerKind)
        {
            try
            {
                // Re-launching the same update (interrupted → retried) keeps the prior
                // attempt count instead of starting again from zero.
                var prior = ReadPendingMarker();
                var attempts = prior != null && string.Equals(prior.ToVersion, _lastCheckResult?.NewVersion,
                    StringComparison.OrdinalIgnoreCase)
                    ? prior.Attempts
                    : 0;
                var marker = new PendingUpdateMarker
                {
                    FromVersion = CurrentVersion,
                    ToVersion = _lastCheckResult?.NewVersion ?? string.Empty,
                    InstallerPath = installerPath,
                    InstallerKind = installerKind,
                    StartedAtUtc = DateTime.UtcNow,
                    Attempts = attempts + 1,
                    WasMandatory = IsMandatoryUpdate
                };
                // The marker is overwritten whole; a write failure is only logged, so the install
                // still goes ahead without a marker.
                await File.WriteAllTextAsync(_markerFile, JsonSerializer.Serialize(marker, _jsonOptions));
                Log($"Pending-update marker written: {marker.FromVersion} → {marker.ToVersion} (attempt {marker.Attempts})");
            }
            catch (Exception ex)
            {
                Log($"Failed to write pending-update marker: {ex.Message}");
            }
        }

        private PendingUpdateMarker? ReadPendingMarker()
        {
            try
            {
                // A missing file and a file that cannot be read or parsed both yield null, which
                // recovery treats as no pending update.
                if (!File.Exists(_markerFile))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(_markerFile), _jsonOptions);
            }
            catch (Exception ex)
            {
                Log($"Failed to read pending-update marker: {ex.Message}");
                return null;
            }
        }

        private void ClearPendingMarker()
        {
            try
            {
                // Removing the marker ends recovery for that update; a failed delete is only
                // logged.
                if (File.Exists(_markerFile))
                {
                    File.Delete(_markerFile);
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to clear pending-update marker: {ex.Message}");
            }
        }

        /// <summary>
        /// تسویهٔ علامت به‌روزرسانی در شروع برنامه: تکمیل، رها یا دوباره آمادهٔ نصب می‌شود
        /// (تصمیم منطق خالص <see cref="UpdateRecovery"/>).
        /// </summary>
        public UpdateRecoveryDecision ResolvePendingUpdateOnStartup()
        {
            // The installer counts as present only when the marker names a non-empty path and that
            // file still exists.
            var marker = ReadPendingMarker();
            var installerPresent = marker?.InstallerPath is { Length: > 0 } installer && File.Exists(installer);
            // The decision itself comes from UpdateRecovery.Resolve, which is given the marker,
            // the running version and whether the installer file is still present; this method
            // only carries out the chosen action.
            var decision = UpdateRecovery.Resolve(marker, CurrentVersion, installerPresent, 3);

            switch (decision.Action)
            {
                // Completed: marks the target version successful in history, deletes the installer
                // and removes the marker so this is not evaluated again.
                case UpdateRecoveryAction.Completed:
                    Log($"Update completed: now on {CurrentVersion} (target {marker!.ToVersion})");
                    MarkHistorySuccess(marker.ToVersion);
                    TryDeleteInstaller(marker);
                    ClearPendingMarker();
                    break;
                // GiveUp removes the marker and reports the decision's message, or a default
                // message when it has none.
                case UpdateRecoveryAction.GiveUp:
                    Log("Update abandoned: " + decision.Message);
                    ClearPendingMarker();
                    OnError?.Invoke(this, decision.Message ?? "به‌روزرسانی ناتمام ماند.");
                    break;
                // RetryAvailable rebuilds a minimal last result from the marker and arms the
                // install without downloading again.
                case UpdateRecoveryAction.RetryAvailable:
                    Log($"Update incomplete — re-arming install for {marker!.ToVersion} (attempt {marker.Attempts})");
                    // DownloadUrl holds the local installer path, so DownloadIsInstallerExe and
                    // GetDownloadTargetPath take the exe-or-zip choice from its extension, while
                    // the file name is rebuilt from ToVersion.
                    _lastCheckResult = new UpdateCheckResult
                    {
                        HasUpdate = true,
                        NewVersion = marker.ToVersion,
                        IsMandatory = marker.WasMandatory,
                        DownloadUrl = marker.InstallerPath
                    };
                    LatestVersion = marker.ToVersion;
                    IsMandatoryUpdate = marker.WasMandatory;
                    SetState(UpdateState.ReadyToInstall);
                    OnUpdateAvailable?.Invoke(this, _lastCheckResult);
                    break;
            }

            // Any other action performs nothing here; the decision is returned in every case.
            return decision;
        }

        private void MarkHistorySuccess(string version)
        {
            try
            {
                // The most recent entry for that version, compared ignoring case, is marked; if
                // none exists a successful entry is appended.
                var entry = _updateHistory.LastOrDefault(h =>
                    string.Equals(h.Version, version, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    entry.WasSuccessful = true;
                }
                else
                {
                    _updateHistory.Add(new UpdateHistoryItem
                    {
                        Version = version,
                        InstalledAt = ClinicClock.Now,
                        WasSuccessful = true
                    });
                }
                SaveUpdateHistory();
            }
            catch (Exception ex)
            {
                Log($"Failed to mark history success: {ex.Message}");
            }
        }

        private void TryDeleteInstaller(PendingUpdateMarker marker)
        {
            try
            {
                // Removes the installer or package named in the marker; a failed delete is only
                // logged.
                if (!string.IsNullOrWhiteSpace(marker.InstallerPath) && File.Exists(marker.InstallerPath))
                {
                    File.Delete(marker.InstallerPath);
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to delete installer after update: {ex.Message}");
            }
        }

        /// <summary>
        /// لغو دانلود
        /// </summary>
        public void CancelDownload()
        {
            // Cancels the running attempt or the retry wait; when neither is running the field is
            // null and only the log line is written.
            _downloadCts?.Cancel();
            Log("Download cancellation requested");
        }

        /// <summary>
        /// تنظیم بررسی خودکار
        /// </summary>
        public void SetAutoCheck(bool enabled, TimeSpan? interval = null)
        {
            // Any earlier timer is disposed first, so calling this again replaces the schedule
            // instead of adding a second one.
            _autoCheckTimer?.Dispose();
            _autoCheckTimer = null;

            if (enabled)
{
                // The first check runs one minute after enabling and then once per interval, four
                // hours unless given.
                var checkInterval = interval ?? TimeSpan.FromHours(4);
                _autoCheckTimer = new System.Threading.Timer(async _ =>
                {
                    try
                    {
                        // Goes through CheckForUpdatesAsync so a timed check joins a check already
                        // running; the try block keeps exceptions from escaping the timer
                        // callback.
                        await CheckForUpdatesAsync();
                    }
                    catch (Exception ex)
                    {
                        Log($"Auto-check failed: {ex.Message}");
                    }
                }, null, TimeSpan.FromMinutes(1), checkInterval);
                Log($"Auto-check enabled with interval {checkInterval}");
            }
            else
            {
                Log("Auto-check disabled");
            }
        }

        /// <summary>
        /// دریافت تاریخچه آپدیت
        /// </summary>
        public Task<List<UpdateHistoryItem>> GetUpdateHistoryAsync()
        {
            // Returns a copy so callers cannot change the list this service saves.
            return Task.FromResult(_updateHistory.ToList());
        }

        /// <summary>
        /// بارگذاری تاریخچه آپدیت
        /// </summary>
        private void LoadUpdateHistory()
        {
            try
            {
                if (File.Exists(_historyFile))
                {
                    var json = File.ReadAllText(_historyFile);
                    // A file that deserializes to null gives an empty list, and an unreadable file
                    // is logged and replaced by an empty list.
                    _updateHistory = JsonSerializer.Deserialize<List<UpdateHistoryItem>>(json, _jsonOptions) ?? new List<UpdateHistoryItem>();
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to load update history: {ex.Message}");
                _updateHistory = new List<UpdateHistoryItem>();
            }
        }

        private void SaveUpdateHistory()
        {
            try
            {
                var json = JsonSerializer.Serialize(_updateHistory, _jsonOptions);
                // The full list is rewritten on every save; write failures are logged and the
                // in-memory list keeps the new entries.
                File.WriteAllText(_historyFile, json);
            }
            catch (Exception ex)
            {
                Log($"Failed to save update history: {ex.Message}");
            }
        }

        private string GetMachineId()
        {
            try
            {
                // Generate a pseudo-unique machine ID
                var machineName = Environment.MachineName;
                // Combines the machine name with the processor identifier variable, using
                // "unknown" when that variable is missing.
                var processorId = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "unknown";
                var raw = $"{machineName}-{processorId}";
                
                using (var sha256 = SHA256.Create())
                {
                    // The SHA-256 hex digest is 64 characters; its first 32 are the id, and any
                    // failure falls back to a fixed string.
                    return BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw)))
                        .Replace("-", "").ToLowerInvariant().Substring(0, 32);
                }
            }
            catch
            {
                return "unknown-machine";
            }
        }

        private int GetClinicId()
        {
            // Get from settings or return default
            try
            {
                // The id comes from Config\clinic.json under the base folder; a missing file,
                // unreadable content or a null id all give 1.
                var settingsPath = Path.Combine(_baseFolder, "Config", "clinic.json");
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<ClinicSettings>(json, _jsonOptions);
                    return settings?.ClinicId ?? 1;
                }
            }
            catch { }
            return 1;
        }

        private void Log(string message)
        {
            // The timestamp uses the invariant culture so log lines keep the same digits and
            // format under any user locale.
            var line = $"[{ClinicClock.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}] {message}";
            _logger?.LogInformation(line);
            try
            {
                // The folder is recreated each time in case it was removed while running; file
                // errors are swallowed so logging never breaks an update step.
                Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Static initialization runs before any constructor, so the base address set in the
        /// constructor is already available.
        /// </summary>
        private static readonly string UPDATE_BASE_URL = AppSettings.UpdateServerUrl;

        /// <summary>
        /// تست: شبیه‌سازی آپدیت موجود
        /// </summary>
        public void SimulateUpdateAvailable(string newVersion, string? releaseNotes = null, 
            bool isMandatory = false, string? downloadUrl = null, string? fileHash = null)
        {
            // The fixed size is 52,428,800 bytes (50 × 1024 × 1024), so a download treats an
            // existing file at least that large as complete and only verifies it.
            _lastCheckResult = new UpdateCheckResult
            {
                HasUpdate = true,
                NewVersion = newVersion,
                ReleaseNotes = releaseNotes,
                ReleaseNotesFa = releaseNotes,
                ReleaseDate = ClinicClock.Now,
                FileSize = 52428800,
                DownloadUrl = downloadUrl ?? $"/download/{newVersion}",
                FileHash = fileHash,
                IsMandatory = isMandatory
            };
            
            LatestVersion = newVersion;
            IsMandatoryUpdate = isMandatory;
            SetState(UpdateState.UpdateAvailable);
            // Unlike a real check, the announcement event fires on every call, even for the same
            // version.
            OnUpdateAvailable?.Invoke(this, _lastCheckResult);
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_isDisposed) return;
            _autoCheckTimer?.Dispose();
            // Cancelling the lifetime token stops pending gate waits, checks and downloads before
            // the client they use is disposed.
            _lifetimeCts.Cancel();
            _downloadCts?.Cancel();
            _httpClient.Dispose();
            _isDisposed = true;
        }
    }
}
