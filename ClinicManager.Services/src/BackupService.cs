using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ClinicManager.Core.Backup;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services
{
    /// <summary>
    /// سرویس پشتیبان‌گیری و بازیابی
    /// </summary>
    public class BackupService : IBackupService, IDisposable
    {
        private readonly ILogger<BackupService>? _logger;
        private readonly string _defaultBackupPath;
        /// <summary>
        /// Called again at each backup, restore and startup apply rather than cached, so a changed
        /// database location is picked up on the next operation.
        /// </summary>
        private readonly Func<string> _sourceDbProvider;
        /// <summary>
        /// Number of clinic_backup_*.db files kept by RotateBackups; zero or a negative value turns
        /// rotation off.
        /// </summary>
        private int _maxBackups = 10;
        private bool _isBackupInProgress;
        private bool _isRestoreInProgress;
        private bool _isAutoBackupEnabled;
        private System.Threading.Timer? _autoBackupTimer;
        private bool _isDisposed;
        /// <summary>
        /// MinValue lets the first run through the cool-down at once.
        /// </summary>
        private DateTime _lastBackupCompletedAt = DateTime.MinValue;

        // Cool-down between backup runs. Covers both manual and auto runs;
        // a skipped run is logged.
        private static readonly TimeSpan MinBackupInterval = TimeSpan.FromSeconds(30);

        private const string BackupPrefix = "clinic_backup_";   // timestamped prefix for regular backups
        private const string ManifestSuffix = ".manifest.json";
        /// <summary>
        /// Lives in the database's own directory, not in the backup folder.
        /// </summary>
        private const string RestoreMarkerName = "restore_pending.json";
        /// <summary>
        /// Appended to the live file name, so clinic.db is staged as clinic.db.restore-staged.
        /// </summary>
        private const string StagedSuffix = ".restore-staged";

        public bool IsBackupInProgress => _isBackupInProgress;
        public bool IsRestoreInProgress => _isRestoreInProgress;
        public bool IsAutoBackupEnabled => _isAutoBackupEnabled;

        /// <summary>
        /// Backups report 10, 60, 80, 95 and 100. Handlers run on whichever thread is running the
        /// operation, which includes timer callbacks.
        /// </summary>
        public event EventHandler<int>? OnBackupProgress;
        public event EventHandler<int>? OnRestoreProgress;
        /// <summary>
        /// Raised for rejections too (busy, throttled, missing source), not only for finished runs.
        /// </summary>
        public event EventHandler<BackupResult>? OnBackupCompleted;
        public event EventHandler<RestoreResult>? OnRestoreCompleted;

        /// <summary>
        /// Nothing is created here; the backup directory is created when a backup or safety
        /// snapshot first needs it.
        /// </summary>
        public BackupService(string? defaultBackupPath = null, ILogger<BackupService>? logger = null, Func<string>? sourceDbPathProvider = null)
        {
            _logger = logger;
            _defaultBackupPath = defaultBackupPath
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClinicManager", "Backups");
            _sourceDbProvider = sourceDbPathProvider ?? ClinicDbContext.GetDatabasePath;
        }

        /// <summary>
        /// ایجاد پشتیبان واقعی (صحیح، قفل‌سازگار، قابل بازیابی)
        ///
        /// A consistent snapshot is taken with SQLite's online Backup API (valid
        /// mid-transaction, does not require exclusivity). The backup is then
        /// integrity-checked and given a SHA-256 manifest.
        /// </summary>
        public async Task<BackupResult> CreateBackupAsync(string? destinationPath = null, IProgress<int>? progress = null)
        {
            if (_isBackupInProgress)
                return FailBackup("پشتیبان‌گیری دیگری در حال انجام است");

            // Worked example: if the last run finished 12.4 s ago, 17.6 s remain, and Math.Ceiling
            // puts 18 seconds in the message.
            var elapsed = ClinicClock.Now - _lastBackupCompletedAt;
            if (elapsed < MinBackupInterval)
            {
                var wait = (int)Math.Ceiling((MinBackupInterval - elapsed).TotalSeconds);
                _logger?.LogInformation("Backup throttled — last one was {Seconds}s ago", (int)elapsed.TotalSeconds);
                return FailBackup($"پشتیبان‌گیری به تازگی انجام شده، {wait} ثانیه دیگر دوباره تلاش کنید");
            }

            // These early returns happen before the try, so they neither set the busy flag nor
            // restart the cool-down.
            var sourceDb = _sourceDbProvider();
            if (string.IsNullOrWhiteSpace(sourceDb) || !File.Exists(sourceDb))
                return FailBackup("فایل دیتابیس برای پشتیبان‌گیری یافت نشد");

            try
            {
                // Set inside the try so that the finally always clears it, even when an exception
                // is thrown.
                _isBackupInProgress = true;
                _logger?.LogInformation("Starting real backup of {Db}", sourceDb);

                var backupDir = destinationPath ?? _defaultBackupPath;
                Directory.CreateDirectory(backupDir);

                // Names have one-second resolution and use the invariant culture so the digits
                // stay Latin; OnlineBackupAsync deletes any file of the same name before writing.
                var fileName = BackupPrefix + ClinicClock.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db";
                var filePath = Path.Combine(backupDir, fileName);

                Report(progress, 10);

                // 1) Consistent online snapshot via SQLite Backup API.
                await OnlineBackupAsync(sourceDb, filePath);
                Report(progress, 60);

                // 2) Verify integrity of the snapshot.
                if (!await RunIntegrityCheckAsync(filePath))
                {
                    // A corrupt snapshot is removed so that it is neither listed nor counted by
                    // rotation.
                    TryDelete(filePath);
                    return FailBackup("نسخه پشتیبان معیوب بود (integrity_check رد شد)");
                }
                Report(progress, 80);

                // 3) SHA-256 manifest (decoupled from file extension).
                var size = new FileInfo(filePath).Length;
                var sha = await ComputeSha256Async(filePath);
                var manifest = new BackupManifest
                {
                    Sha256 = sha,
                    SizeBytes = size,
                    CreatedAtUtc = DateTime.UtcNow,
                    SourceDbName = Path.GetFileName(sourceDb),
                    AppVersion = GetAppVersion()
                };
                // ValidateBackupAsync checks the hash stored here, and GetBackupsAsync compares
                // the size.
                await File.WriteAllTextAsync(filePath + ManifestSuffix,
                    JsonSerializer.Serialize(manifest));
                Report(progress, 95);

                // 4) Enforce MaxBackups by rotating.
                RotateBackups(backupDir);
                Report(progress, 100);

                var result = new BackupResult
                {
                    Success = true,
                    BackupPath = filePath,
                    FileSize = size,
                    CreatedAt = ClinicClock.Now,
                    ItemsBackedUp = 1
                };

                _logger?.LogInformation("Backup completed: {Path} ({Size} bytes)", filePath, size);
                OnBackupCompleted?.Invoke(this, result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Backup failed");
                return FailBackup(ex.Message);
            }
            finally
            {
                _isBackupInProgress = false;
                // Stamped after failures as well as successes, so a failed run also starts the
                // 30-second cool-down.
                _lastBackupCompletedAt = ClinicClock.Now;
            }
        }

        /// <summary>
        /// بازیابی از پشتیبان با سیاست ایمن تحویل
        ///
        /// Policy:
        ///   1. Validate the backup (non-empty, manifest hash, integrity check).
        ///   2. Snapshot the current DB to a safety backup.
        ///   3. Stage the incoming file at &lt;dbPath&gt;.restore-staged so the
        ///      live database is untouched.
        ///   4. Write a marker file restore_pending.json next to the DB.
        ///   5. On next start, ApplyPendingRestoreOnStartupAsync
        ///      promotes the staged file to the live database.
        /// </summary>
        public async Task<RestoreResult> RestoreBackupAsync(string backupPath, IProgress<int>? progress = null)
        {
            if (_isRestoreInProgress)
                return FailRestore("بازیابی دیگری در حال انجام است");

            if (string.IsNullOrEmpty(backupPath))
                return FailRestore("مسیر فایل پشتیبان مشخص نشده است");

            try
            {
                _isRestoreInProgress = true;
                _logger?.LogInformation("Starting restore from {Path}", backupPath);
                Report(progress, 10, restore: true);

                // 1) Validate the source file.
                if (!await ValidateBackupAsync(backupPath))
                    return FailRestore("فایل پشتیبان معتبر نیست یا خراب است؛ بازیابی انجام نشد");
                Report(progress, 30, restore: true);

                var targetPath = _sourceDbProvider();
                if (string.IsNullOrWhiteSpace(targetPath))
                    return FailRestore("مسیر دیتابیس مقصد نامشخص است");

                // The database directory is where both the staged file and the marker go.
                var dbDir = Path.GetDirectoryName(targetPath)!;
                Directory.CreateDirectory(dbDir);

                // 2) Safety snapshot of the current DB (best-effort).
                if (File.Exists(targetPath))
                {
                    try
                    {
                        Directory.CreateDirectory(_defaultBackupPath);
                        var safety = Path.Combine(_defaultBackupPath,
                            "clinic_pre-restore_" + ClinicClock.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db");
                        await OnlineBackupAsync(targetPath, safety);
                        _logger?.LogInformation("Pre-restore safety backup written: {Path}", safety);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Pre-restore safety backup failed (continuing)");
                    }
                }
                Report(progress, 60, restore: true);

                // 3) Stage the incoming file beside the live db, do NOT replace it now.
                var stagedPath = Path.Combine(dbDir, Path.GetFileName(targetPath) + StagedSuffix);
                // Overwriting means that, of several restores before a restart, the last one
                // staged is the one applied; the marker is overwritten in the same way.
                File.Copy(backupPath, stagedPath, overwrite: true);

                // The hash is taken from the staged copy, so any later change to that file makes
                // the startup check fail.
                var marker = new PendingRestoreMarker
                {
                    StagedPath = stagedPath,
                    TargetPath = targetPath,
                    BackupSource = backupPath,
                    Sha256 = await ComputeSha256Async(stagedPath),
                    CreatedAtUtc = DateTime.UtcNow
                };
                // The marker is written last. If an earlier step throws, no marker exists and
                // startup ignores any leftover staged file.
                await File.WriteAllTextAsync(Path.Combine(dbDir, RestoreMarkerName), JsonSerializer.Serialize(marker));
                Report(progress, 100, restore: true);

                var result = new RestoreResult
                {
                    Success = true,
                    RestoredAt = ClinicClock.Now,
                    ItemsRestored = 1,
                    RequiresRestart = true
                };

                _logger?.LogInformation("Restore staged; will be applied on next start");
                OnRestoreCompleted?.Invoke(this, result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Restore failed");
                return FailRestore(ex.Message);
            }
            finally
            {
                _isRestoreInProgress = false;
            }
        }

        /// <summary>
        /// Promote a staged restore (restore_pending.json + *.restore-staged)
        /// to the live DB before any connection to it is opened.
        /// </summary>
        public async Task<bool> ApplyPendingRestoreOnStartupAsync()
        {
            try
            {
                // An empty or null provider path gives no directory, and the method returns false.
                var dbDir = Path.GetDirectoryName(_sourceDbProvider() ?? "");
                if (string.IsNullOrWhiteSpace(dbDir)) return false;

                var markerPath = Path.Combine(dbDir, RestoreMarkerName);
                // The normal start with no pending restore ends here.
                if (!File.Exists(markerPath)) return false;

                PendingRestoreMarker? marker;
                // Unreadable or malformed JSON is treated the same as a missing marker.
                try
                {
                    var raw = await File.ReadAllTextAsync(markerPath);
                    marker = JsonSerializer.Deserialize<PendingRestoreMarker>(raw);
                }
                catch
                {
                    marker = null;
                }

                // The marker's own TargetPath is used, not the provider's current path. A bad
                // marker is deleted so it is not retried on every start.
                if (marker == null || string.IsNullOrEmpty(marker.StagedPath) ||
                    !File.Exists(marker.StagedPath) || string.IsNullOrEmpty(marker.TargetPath))
                {
                    // Marker garbage → discard. Original db untouched.
                    TryDelete(markerPath);
                    _logger?.LogWarning("Pending restore marker invalid or staged file missing; skipped");
                    return false;
                }

                var staged = marker.StagedPath;
                // A marker without a Sha256 never matches, so the staged file is rejected. The
                // integrity check runs only after the hash matches.
                var valid = string.Equals(await ComputeSha256Async(staged), marker.Sha256, StringComparison.OrdinalIgnoreCase);
                if (valid)
                    valid = await RunIntegrityCheckAsync(staged);

                if (!valid)
                {
                    // Both files are dropped, so a failed restore is discarded rather than retried
                    // on the next start.
                    TryDelete(staged);
                    TryDelete(markerPath);
                    _logger?.LogWarning("Staged restore failed verification; skipped");
                    return false;
                }

                var liveDb = marker.TargetPath;
                // Remove any WAL/SHM from a previous open connection before swap.
                TryDelete(liveDb + "-wal");
                TryDelete(liveDb + "-shm");

                // File.Replace keeps the previous live file as <db>.pre-restore.bak; Move covers
                // the case where no live database exists yet.
                if (File.Exists(liveDb))
                    File.Replace(staged, liveDb, liveDb + ".pre-restore.bak", true);
                else
                    File.Move(staged, liveDb);

                // The marker is removed only after the swap succeeds. If the swap throws, the
                // marker stays and the next start tries again.
                TryDelete(markerPath);
                _logger?.LogInformation("Pending restore applied to {Target}", liveDb);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Applying pending restore failed");
                return false;
            }
        }

        /// <summary>
        /// لیست پشتیبان‌ها
        /// </summary>
        public Task<List<BackupInfo>> GetBackupsAsync()
        {
            var backups = new List<BackupInfo>();
            try
            {
                // Only the default folder is listed; backups written to a custom destinationPath
                // do not appear here.
                if (!Directory.Exists(_defaultBackupPath))
                    return Task.FromResult(backups);

                // The patterns overlap, and the HashSet keeps a file matched by several of them
                // only once.
                var patterns = new[] { "*.db", "*.zip", "*.bak", "backup_*" };
                var seen = new HashSet<string>();
                foreach (var pattern in patterns)
                {
                    foreach (var file in Directory.EnumerateFiles(_defaultBackupPath, pattern))
                        seen.Add(file);
                }

                foreach (var file in seen)
                {
                    // backup_* also matches manifests such as backup_x.zip.manifest.json, so those
                    // are skipped here.
                    if (file.EndsWith(ManifestSuffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var fi = new FileInfo(file);
                    var manifest = ReadManifest(file);
                    backups.Add(new BackupInfo
                    {
                        FilePath = file,
                        FileName = fi.Name,
                        FileSize = fi.Length,
                        CreatedAt = fi.CreationTime,
                        Version = manifest?.AppVersion,
                        // Conservative: manifest is optional for legacy backups.
                        IsValid = fi.Length > 0 && (manifest == null || manifest.SizeBytes == fi.Length)
                    });
                }

                // Newest first by file-system creation time. If an exception is thrown earlier,
                // the partial list is returned unsorted.
                backups = backups.OrderByDescending(b => b.CreatedAt).ToList();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to enumerate backups");
            }
            return Task.FromResult(backups);
        }

        /// <summary>
        /// حذف پشتیبان (file + manifest)
        /// </summary>
        public Task<bool> DeleteBackupAsync(string backupPath)
        {
            if (string.IsNullOrEmpty(backupPath))
                return Task.FromResult(false);

            try
            {
                if (!File.Exists(backupPath))
                {
                    _logger?.LogWarning("Backup not found for delete: {Path}", backupPath);
                    return Task.FromResult(false);
                }

                // Once the main file is gone the call reports true, even if the manifest could not
                // be removed.
                File.Delete(backupPath);
                TryDelete(backupPath + ManifestSuffix);
                _logger?.LogInformation("Deleted backup: {Path}", backupPath);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to delete backup: {Path}", backupPath);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// تنظیم پشتیبان خودکار
        /// </summary>
        public void SetAutoBackup(bool enabled, TimeSpan? interval = null, int? maxBackups = null)
        {
            // The old timer is always disposed first, so at most one timer exists after any call.
            _autoBackupTimer?.Dispose();
            _autoBackupTimer = null;

            // Applied even when disabling; it takes effect at the next rotation.
            if (maxBackups.HasValue)
                _maxBackups = maxBackups.Value;

            _isAutoBackupEnabled = enabled;

            if (enabled)
            {
                // The first automatic run comes one full period after enabling, not immediately.
                var period = interval ?? TimeSpan.FromDays(1);
                _autoBackupTimer = new System.Threading.Timer(async _ =>
                {
                    // Automatic runs use the default folder. A run that lands in the cool-down or
                    // during another backup only raises a failed OnBackupCompleted; exceptions are
                    // caught inside CreateBackupAsync.
                    await CreateBackupAsync();
                }, null, period, period);

                _logger?.LogInformation("Auto-backup enabled (interval {Interval}, max {Max})", period, _maxBackups);
            }
            else
            {
                _logger?.LogInformation("Auto-backup disabled");
            }
        }

        /// <summary>
        /// اعتبارسنجی پشتیبان (open, integrity_check, manifest hash)
        /// </summary>
        public async Task<bool> ValidateBackupAsync(string backupPath)
        {
            if (string.IsNullOrEmpty(backupPath))
                return false;

            try
            {
                if (!File.Exists(backupPath))
                {
                    _logger?.LogWarning("Backup file not found: {Path}", backupPath);
                    return false;
                }

                var fi = new FileInfo(backupPath);
                if (fi.Length == 0)
                {
                    _logger?.LogWarning("Backup file is empty: {Path}", backupPath);
                    return false;
                }

                // If a manifest exists, the hash must match (catches truncation / tampering).
                var manifest = ReadManifest(backupPath);
                // With no manifest, or one without a hash, the hash check is skipped and the file
                // is judged by size and integrity alone.
                if (manifest != null && !string.IsNullOrEmpty(manifest.Sha256))
                {
                    var sha = await ComputeSha256Async(backupPath);
                    if (!string.Equals(sha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger?.LogWarning("Backup hash mismatch: {Path}", backupPath);
                        return false;
                    }
                }

                // For DB files: open read-only and run integrity_check.
                if (backupPath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    return await RunIntegrityCheckAsync(backupPath);

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Backup validation failed: {Path}", backupPath);
                return false;
            }
        }

        public string GetDefaultBackupPath() => _defaultBackupPath;

        // ---------- helpers ----------

        /// <summary>
        /// Consistent online snapshot using SQLite's native Backup API via
        /// Microsoft.Data.Sqlite, with pooling disabled on both connections.
        /// </summary>
        private static async Task OnlineBackupAsync(string sourceDb, string destDb)
        {
            // Deleting first makes the backup API write into a fresh file.
            TryDelete(destDb);

            // With pooling off, disposing a connection closes the file handle, so hashing,
            // integrity checks and renames that follow can open the file.
            await using var source = new SqliteConnection($"Data Source={sourceDb};Pooling=False");
            await source.OpenAsync();

            await using var dest = new SqliteConnection($"Data Source={destDb};Pooling=False");
            await dest.OpenAsync();

            // Copies every page synchronously; only the opens are awaited.
            source.BackupDatabase(dest);
        }

        private static async Task<bool> RunIntegrityCheckAsync(string dbPath)
        {
            try
            {
                // Read-only mode means a missing file fails to open and yields false instead of
                // creating an empty database.
                await using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
                await conn.OpenAsync();
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single row "ok" when the database is sound;
                // otherwise the first row is an error description, which fails this comparison.
                var result = await cmd.ExecuteScalarAsync() as string;
                return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static async Task<string> ComputeSha256Async(string path)
        {
            using var sha = SHA256.Create();
            await using var fs = File.OpenRead(path);
            var bytes = await sha.ComputeHashAsync(fs);
            // 64 lowercase hex characters; every comparison against a stored hash ignores case
            // anyway.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        private BackupManifest? ReadManifest(string backupPath)
        {
            try
            {
                var manifestPath = backupPath + ManifestSuffix;
                if (!File.Exists(manifestPath))
                    return null;
                // A missing or unparsable manifest gives null, which callers treat as a legacy
                // backup.
                return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(manifestPath));
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to read manifest for {Path}", backupPath);
                return null;
            }
        }

        private void RotateBackups(string backupDir)
        {
            try
            {
                if (_maxBackups <= 0) return;

                // Only regular timestamped backups match, so pre-restore safety copies and other
                // files are never rotated.
                var existing = Directory.EnumerateFiles(backupDir, BackupPrefix + "*.db")
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(fi => fi.CreationTimeUtc)
                    .ToList();

                // Example: with _maxBackups = 10 and 12 matching files, the two oldest by creation
                // time are deleted along with their manifests.
                foreach (var old in existing.Skip(_maxBackups))
                {
                    TryDelete(old.FullName);
                    TryDelete(old.FullName + ManifestSuffix);
                    _logger?.LogDebug("Rotated out old backup: {Path}", old.FullName);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Backup rotation failed");
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Best effort — never fail the user's flow on cleanup.
            }
        }

        /// <summary>
        /// The caller's IProgress and the matching event receive the same percentage.
        /// </summary>
        private void Report(IProgress<int>? progress, int percent, bool restore = false)
        {
            progress?.Report(percent);
            if (restore) OnRestoreProgress?.Invoke(this, percent);
            else OnBackupProgress?.Invoke(this, percent);
        }

        private BackupResult FailBackup(string error)
        {
            var r = new BackupResult { Success = false, Error = error };
            OnBackupCompleted?.Invoke(this, r);
            return r;
        }

        private RestoreResult FailRestore(string error)
        {
            var r = new RestoreResult { Success = false, Error = error };
            OnRestoreCompleted?.Invoke(this, r);
            return r;
        }

        /// <summary>
        /// Only the timer is released; a backup already running is not waited for.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _autoBackupTimer?.Dispose();
            _isDisposed = true;
        }
    }
}
