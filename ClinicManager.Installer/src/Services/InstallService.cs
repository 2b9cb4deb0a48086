/*
 * Installs, registers, launches and removes the desktop application for the current user.
 * InstallAsync drives the sequence: it stops running copies and waits for the executable to
 * unlock, extracts an embedded zip into the target folder, creates desktop and Start menu
 * shortcuts, writes an uninstall batch file, and then records the path and version under the
 * current user's registry hive. The query methods read those same registry values back, so they
 * only reflect what RegisterInstallation last wrote. UninstallAsync reverses the steps on a
 * best-effort basis, and progress is reported as a percentage with a message, rising from 0 to
 * 100.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using ClinicManager.Core.Installation;
using Microsoft.Win32;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipFileExtensions = System.IO.Compression.ZipFileExtensions;

namespace ClinicManager.Installer.Services;

public class InstallService
{
    /// <summary>
    /// Used both as the process name when finding running copies and as the folder name of the
    /// default install path, so changing it affects both.
    /// </summary>
    private const string AppName = "ClinicManager";
    private const string AppDisplayName = "lanneza - نرم‌افزار مدیریت کلینیک روانشناسی";
    private const string Publisher = "Renmeren";
    /// <summary>
    /// Per-user key holding InstallPath and Version; the three query methods read it and
    /// UninstallAsync deletes it.
    /// </summary>
    private const string RegistryKey = @"Software\ClinicManager";
    /// <summary>
    /// Lives under the current user's hive, so the entry appears in the Windows installed-programs
    /// list only for the user who installed.
    /// </summary>
    private const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ClinicManager";
    private const string ExeName = "ClinicManager.exe";

    /// <summary>
    /// Needs both the InstallPath value and an existing folder, so a registry entry whose folder
    /// was deleted by hand reports false.
    /// </summary>
    public bool IsInstalled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
        return key?.GetValue("InstallPath") is string path
               && Directory.Exists(path);
    }

    public string? GetInstalledVersion()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
        return key?.GetValue("Version") as string;
    }

    public string? GetInstalledPath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
        return key?.GetValue("InstallPath") as string;
    }

    /// <summary>
    /// Resolves to an AppName folder inside the user's local application data directory, a per-user
    /// location.
    /// </summary>
    public string GetDefaultInstallPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    public async Task InstallAsync(string installPath, IProgress<(int Percent, string Message)> progress)
    {
        progress.Report((0, "آماده‌سازی نصب..."));
        await Task.Delay(100);

        // Runs before anything is written so that an open copy of the program cannot hold the
        // executable about to be overwritten; if the lock outlasts the timeout, the IOException
        // propagates and the install stops before the folder is created.
        await CloseRunningProcessesAndUnlockFilesAsync(installPath, progress);

        progress.Report((3, "ایجاد پوشه نصب..."));
        Directory.CreateDirectory(installPath);
        await Task.Delay(80);

        // ← Extract the pre-built app zip embedded as an assembly resource
        progress.Report((5, "استخراج فایل‌های برنامه..."));
        // Moves progress from 5 to 85 percent; the next report jumps to 88.
        await ExtractEmbeddedZipAsync(installPath, progress);

        progress.Report((88, "ایجاد میانبرها..."));
        await Task.Delay(100);
        // Shortcut failures are reported as warnings inside CreateShortcut and never thrown, so
        // the install still completes without shortcuts.
        CreateDesktopShortcut(installPath, progress);
        CreateStartMenuShortcut(installPath, progress);

        progress.Report((93, "ثبت اطلاعات نصب..."));
        // The batch file is the target of the Start menu uninstall shortcut and of the
        // QuietUninstallString written next.
        CreateUninstallBat(installPath);
        // Must follow extraction, because the version it records is read from the freshly
        // extracted executable.
        RegisterInstallation(installPath);

        await Task.Delay(100);
        progress.Report((100, "نصب با موفقیت انجام شد!"));
        await Task.Delay(300);
    }

    /// <summary>
    /// Matches the resource by name suffix, since manifest resource names carry a namespace prefix;
    /// the first match wins, and a missing resource or unreadable stream throws
    /// InvalidOperationException before any file is written.
    /// </summary>
    private async Task ExtractEmbeddedZipAsync(string targetPath, IProgress<(int, string)> progress)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Find the embedded resource
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("app-files.zip")) 
            ?? throw new InvalidOperationException("app-files.zip resource not found in assembly.");

        // Disposing the archive also closes this stream, because the archive is opened with
        // leaveOpen false.
        await using var resourceStream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Cannot open embedded resource stream.");

        // Count total file entries for progress
        using var zipForCount = new ZipArchive(resourceStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false);
        // Directory entries are counted too, so they advance the percentage even though they
        // produce no message; for an empty archive the loop never runs and the division below is
        // never reached.
        var totalEntries = zipForCount.Entries.Count;
        var extracted = 0;
        const int basePercent = 5;    // extraction covers 5 → 85 %
        const int extractPercent = 80;

        foreach (var entry in zipForCount.Entries)
        {
            // Zip entry names use forward slashes; converting them gives native paths, e.g.
            // "bin/app.dll" becomes "bin\app.dll" on Windows.
            var destPath = Path.Combine(targetPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar));

            // An entry whose name ends in a separator is a directory record with no data to
            // extract.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destPath);
            }
            else
            {
                var dir = Path.GetDirectoryName(destPath);
                // Parent folders are created for each file because an archive need not contain
                // explicit directory entries.
                if (dir != null) Directory.CreateDirectory(dir);
                // overwrite true lets an update replace files from an earlier install in place.
                ZipFileExtensions.ExtractToFile(entry, destPath, overwrite: true);
            }

            extracted++;
            // Maps progress linearly onto 5..85: with 40 entries, the 10th gives 5 +
            // (int)(10/40*80) = 25 and the last gives 85. Casting to double first avoids integer
            // division, which would stay at 5 until the final entry.
            var pct = basePercent + (int)((double)extracted / totalEntries * extractPercent);
            var fileName = Path.GetFileName(entry.FullName);
            // Directory entries have an empty file name and are skipped here, so no blank message
            // is shown.
            if (!string.IsNullOrEmpty(fileName))
                progress.Report((pct, $"کپی: {fileName}"));

            // Yield every 20 files so UI stays responsive
            if (extracted % 20 == 0) await Task.Yield();
        }
    }

    /// <summary>
    /// The shortcut file name must match the one that CreateUninstallBat and UninstallAsync remove.
    /// </summary>
    private void CreateDesktopShortcut(string installPath, IProgress<(int, string)> progress)
    {
        var exePath = Path.Combine(installPath, ExeName);
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "lanneza - مدیریت کلینیک.lnk");

        CreateShortcut(shortcutPath, exePath, installPath, "نرم‌افزار مدیریت کلینیک روانشناسی", progress);
    }

    private void CreateStartMenuShortcut(string installPath, IProgress<(int, string)> progress)
    {
        var exePath = Path.Combine(installPath, ExeName);
        var folderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", Publisher);

        // Created first so the shortcuts below have a folder to go into; UninstallAsync later
        // deletes this whole folder recursively.
        Directory.CreateDirectory(folderPath);
        CreateShortcut(
            Path.Combine(folderPath, "lanneza - مدیریت کلینیک.lnk"),
            exePath, installPath, "نرم‌افزار مدیریت کلینیک روانشناسی", progress);

        // Uninstaller shortcut
        var uninstallBatch = Path.Combine(installPath, "Uninstall.bat");
        // Points at Uninstall.bat, which CreateUninstallBat writes only after this call, so the
        // target does not exist yet when the shortcut is made.
        CreateShortcut(
            Path.Combine(folderPath, "حذف نصب.lnk"),
            uninstallBatch, installPath, "حذف نرم‌افزار مدیریت کلینیک", progress);
    }

    /// <summary>
    /// Creates a Windows `.lnk` shortcut at <paramref name="shortcutPath"/> using
    /// <see cref="ShellLinkWriter"/>.
    /// </summary>
    private static void CreateShortcut(
        string shortcutPath, string targetPath, string workingDir, string description,
        IProgress<(int Percent, string Message)>? progress = null)
    {
        var name = Path.GetFileName(shortcutPath);
        try
        {
            // Deleting any existing shortcut first means each install writes a fresh file rather
            // than updating an old one.
            if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
            var ok = ShellLinkWriter.TryCreate(shortcutPath, targetPath, workingDir, description);
            // Both outcomes report at 88 percent, the value the shortcut phase starts at, so the
            // bar stays still during this phase.
            progress?.Report(ok
                ? (88, $"میانبر ساخته شد: {name}")
                : (88, $"هشدار: میانبر «{name}» ساخته نشد."));
        }
        catch (Exception ex)
        {
            // A shortcut problem must never fail an otherwise-complete install.
            progress?.Report((88, $"هشدار: ساخت میانبر شکست خورد — {ex.Message}"));
        }
    }

    /// <summary>
    /// Escapes a value for safe embedding inside a single-quoted PowerShell string
    /// (`'` is doubled).
    /// </summary>
    private static string EscapePs(string s) => s.Replace("'", "''");

    /// <summary>
    /// The shortcut paths rebuilt here must match those in CreateDesktopShortcut and
    /// CreateStartMenuShortcut, so that the script removes the right files.
    /// </summary>
    private static void CreateUninstallBat(string installPath)
    {
        var batPath = Path.Combine(installPath, "Uninstall.bat");
        var desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "lanneza - مدیریت کلینیک.lnk");
        var startMenuFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", Publisher);

        var script = UninstallScript.Build(installPath, desktopShortcut, startMenuFolder, ExeName);

        // Written as UTF-8 without a byte-order mark; otherwise cmd would read the mark as part of
        // the first command.
        File.WriteAllText(batPath, script, new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads the actual product version of the installed executable.
    /// </summary>
    private static string ReadInstalledVersion(string installPath)
    {
        try
        {
            var exePath = Path.Combine(installPath, ExeName);
            if (File.Exists(exePath))
            {
                var info = FileVersionInfo.GetVersionInfo(exePath);
                // ProductVersion is preferred; FileVersion is used only when ProductVersion is
                // null.
                var v = info.ProductVersion ?? info.FileVersion;
                if (!string.IsNullOrWhiteSpace(v))
                {
                    // Strip the "+rev" build metadata suffix.
                    var plus = v.IndexOf('+');
                    // For example, "2.1.0+a1b2c3" becomes "2.1.0"; a value without a plus sign is
                    // only trimmed.
                    return (plus >= 0 ? v[..plus] : v).Trim();
                }
            }
        }
        catch (Exception)
        {
            // Best-effort: registry falls back to unknown rather than failing the install.
        }
        return "unknown";
    }

    /// <summary>
    /// CreateSubKey also opens existing keys, so a reinstall overwrites the previous values instead
    /// of failing.
    /// </summary>
    private void RegisterInstallation(string installPath)
    {
        var productVersion = ReadInstalledVersion(installPath);

        using var appKey = Registry.CurrentUser.CreateSubKey(RegistryKey);
        appKey.SetValue("InstallPath", installPath);
        appKey.SetValue("Version", productVersion);
        appKey.SetValue("DisplayName", AppDisplayName);
        // Dash-separated date for the app's own key; the uninstall key below uses the compact
        // yyyyMMdd form instead.
        appKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        using var uninstallKey = Registry.CurrentUser.CreateSubKey(UninstallRegistryKey);
        var uninstBatchPath = Path.Combine(installPath, "Uninstall.bat");
        var mainExePath = Path.Combine(installPath, ExeName);

        uninstallKey.SetValue("DisplayName", AppDisplayName);
        uninstallKey.SetValue("DisplayVersion", productVersion);
        uninstallKey.SetValue("Publisher", Publisher);
        uninstallKey.SetValue("InstallLocation", installPath);
        uninstallKey.SetValue("UninstallString", UninstallEntry.GuiCommand(mainExePath));
        // The path is quoted so an install folder containing spaces still runs through cmd.
        uninstallKey.SetValue("QuietUninstallString", $"cmd /c \"{uninstBatchPath}\"");
        uninstallKey.SetValue("DisplayIcon", mainExePath);
        // A DWORD value of 1 for NoModify and NoRepair hides those options in the
        // installed-programs list, leaving only removal.
        uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        uninstallKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        uninstallKey.SetValue("URLInfoAbout", "https://vendor.example");
    }

    public async Task UninstallAsync()
    {
        // Read before the Task.Run block deletes the registry key; afterwards the install folder
        // could no longer be found.
        var installPath = GetInstalledPath();

        await Task.Run(() =>
        {
            // Close running app
            try
            {
                // Kills each process at once, with no close request, and gives it up to 5 seconds
                // to exit; an exception leaves any remaining processes untouched, because the
                // catch sits outside the loop.
                foreach (var proc in Process.GetProcessesByName(AppName))
                {
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
            }
            catch { }

            // Remove registry
            try { Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, throwOnMissingSubKey: false); } catch { }
            // throwOnMissingSubKey false makes a repeated uninstall a no-op for the registry.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, throwOnMissingSubKey: false); } catch { }

            // Remove shortcuts
            try
            {
                var desktopLnk = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "lanneza - مدیریت کلینیک.lnk");
                if (File.Exists(desktopLnk)) File.Delete(desktopLnk);

                var startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", Publisher);
                // Deletes the whole publisher folder recursively, including the uninstall
                // shortcut.
                if (Directory.Exists(startMenu))
                    Directory.Delete(startMenu, true);
            }
            catch { }

            // Remove installed files directly
            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
            {
                // Runs last, after the processes were stopped and the shortcuts pointing into the
                // folder were removed.
                CleanInstallDirectoryPreservingData(installPath);
            }
        });
    }

    /// <summary>
    /// Removes the installed application files while preserving runtime data.
    /// Delegates to the shared <see cref="InstallDirectoryCleaner"/>.
    /// </summary>
    public static void CleanInstallDirectoryPreservingData(string installPath)
    {
        InstallDirectoryCleaner.CleanPreservingData(installPath);
    }

    /// <summary>
    /// Does nothing when no install is registered or the executable is missing, and ignores any
    /// failure to start it.
    /// </summary>
    public void LaunchApp()
    {
        var installPath = GetInstalledPath();
        if (string.IsNullOrEmpty(installPath)) return;

        var exePath = Path.Combine(installPath, ExeName);
        if (!File.Exists(exePath)) return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                WorkingDirectory = installPath
            });
        }
        catch { }
    }

    /// <summary>
    /// Asks each AppName and Updater process to close its main window and waits up to 2.5 s, then
    /// kills it and waits up to 1.5 s more. It then polls the executable every 500 ms, killing any
    /// AppName process still alive, until the file unlocks or timeoutSeconds passes, and throws
    /// IOException if it is still locked.
    /// </summary>
    public async Task CloseRunningProcessesAndUnlockFilesAsync(string installPath, IProgress<(int, string)>? progress, int timeoutSeconds = 15)
    {
        progress?.Report((1, "بررسی و بستن نرم‌افزار جهت آزادسازی فایل‌ها..."));

        var processNames = new[] { AppName, "Updater" };
        foreach (var name in processNames)
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                foreach (var proc in procs)
                {
                    try
                    {
                        progress?.Report((2, $"در حال بستن {name}..."));
                        // CloseMainWindow returns false when the process has no main window, so
                        // windowless processes are killed directly.
                        if (!proc.CloseMainWindow())
                        {
                            proc.Kill();
                        }
                        else
                        {
                            if (!proc.WaitForExit(2500))
                            {
                                proc.Kill();
                                proc.WaitForExit(1500);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Wait for file handles to completely release
        var targetExePath = Path.Combine(installPath, ExeName);
        var sw = Stopwatch.StartNew();
        // With the default 15 seconds and 500 ms pauses this loop runs about 30 times; a missing
        // executable, as on a fresh install, counts as unlocked and skips the loop entirely.
        while (IsFileLocked(targetExePath) && sw.Elapsed.TotalSeconds < timeoutSeconds)
        {
            progress?.Report((3, "در انتظار آزادسازی قفل فایل‌های برنامه..."));
            await Task.Delay(500);
            try
            {
                foreach (var proc in Process.GetProcessesByName(AppName))
                {
                    try { proc.Kill(); } catch { }
                }
            }
            catch { }
        }

        // Checked again after the loop because the timeout can end it while the file is still
        // held.
        if (IsFileLocked(targetExePath))
        {
            throw new IOException("نرم‌افزار lanneza (ClinicManager.exe) هنوز در حال اجرا یا قفل است. لطفاً پنجره نرم‌افزار را کامل ببندید و دوباره تلاش کنید.");
        }
    }

    /// <summary>
    /// Tries an exclusive read-write open and counts any IOException, such as a sharing violation,
    /// or an access-denied error as locked, so a file the user cannot write is also reported as
    /// locked; a missing file returns false.
    /// </summary>
    public static bool IsFileLocked(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        try
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Waits until the process with <paramref name="pid"/> exits, or <paramref name="timeoutMs"/> elapses.
    /// Returns true when the process has exited (or does not exist), false on timeout.
    /// </summary>
    public static async Task<bool> WaitForProcessExitAsync(int pid, int timeoutMs = 20000)
    {
        try
        {
            var proc = Process.GetProcessById(pid);
            if (proc.HasExited) return true;

            var tcs = new TaskCompletionSource<bool>();
            // Exited is raised only when EnableRaisingEvents is true, so it is set before waiting.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) => tcs.TrySetResult(true);
            // Rechecks after subscribing to cover an exit that happened between the first check
            // and attaching the handler.
            if (proc.HasExited) return true;

            // Whichever task finishes first decides the result; on timeout the Exited handler
            // stays attached but no longer matters.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            return completed == tcs.Task;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return true; // process already exited
        }
        catch
        {
            // Any other exception is treated the same as a timeout.
            return false;
        }
    }
}
