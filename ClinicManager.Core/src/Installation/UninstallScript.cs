/*
 * Produces the text of a cmd uninstall script that carries a PowerShell payload. Build first
 * writes PowerShell lines that delete the desktop shortcut, the Start-menu folder and every
 * install-root entry except the kept data names, optionally adds a loop that removes the whole
 * folder, then base64-encodes that payload into one cmd line. The cmd part relaunches itself from
 * %TEMP% with RelocatedFlag, ends the running app, deletes the app's registry keys, runs the
 * payload, removes the install folder when allowed, and schedules deletion of its own copy. The
 * kept names match InstallDirectoryCleaner's sets in lowercase, since the filter lowercases each
 * name before comparing.
 */
using System;
using System.Linq;
using System.Text;

namespace ClinicManager.Core.Installation;

/// <summary>
/// Builds the cmd script that removes the installation at a known install path.
/// </summary>
public static class UninstallScript
{
    /// <summary>
    /// File name of the %TEMP% copy; copy /y overwrites any earlier one, and the script's last step
    /// deletes it.
    /// </summary>
    public const string TempScriptName = "renmeren_uninstall.cmd";

    /// <summary>
    /// The script cannot delete the folder it sits in (cmd holds its own file open), so
    /// it re-runs itself from %TEMP%. This flag is the re-entry marker.
    /// </summary>
    public const string RelocatedFlag = "relocated";

    /// <param name="installPath">Absolute install folder.</param>
    /// <param name="desktopShortcutPath">Absolute .lnk path on the desktop.</param>
    /// <param name="startMenuDirectory">Absolute Start-menu shortcut folder.</param>
    /// <param name="exeName">Image name, e.g. Renmeren_Clinic.exe.</param>
    /// <param name="deleteLocalData">Also remove the clinic database, backups, and settings.</param>
    public static string Build(
        string installPath,
        string desktopShortcutPath,
        string startMenuDirectory,
        string exeName,
        bool deleteLocalData = false)
    {
        // Shortcuts and program files go through PowerShell -EncodedCommand rather than
        // through cmd itself: cmd mangles non-ASCII paths and treats <>&^| as
        // metacharacters. -EncodedCommand is base64 over UTF-16LE, so the paths are
        // carried as data.
        var shortcutLines = new[]
        {
            "$ErrorActionPreference = 'SilentlyContinue'",
            $"Remove-Item -LiteralPath '{EscapePowerShell(desktopShortcutPath)}' -Force",
            $"Remove-Item -LiteralPath '{EscapePowerShell(startMenuDirectory)}' -Recurse -Force",
            $"if (Test-Path -LiteralPath '{EscapePowerShell(installPath)}') {{",
            $"    Get-ChildItem -LiteralPath '{EscapePowerShell(installPath)}' -Force | Where-Object {{",
            "        $n = $_.Name.ToLower()",
            "        -not (",
            "            $n.EndsWith('.db') -or",
            "            $n.EndsWith('.db-wal') -or",
            "            $n.EndsWith('.db-shm') -or",
            "            $n.EndsWith('.bak') -or",
            "            $n -eq 'settings.json' -or",
            "            $n -eq 'license.dat' -or",
            "            $n -eq 'mode.txt' -or",
            "            $n -eq 'active_clinic.txt' -or",
            "            $n -eq 'switch_to_clinic.txt' -or",
            "            $n -eq 'theme.txt' -or",
            "            $n -eq 'feedback_outbox.json' -or",
            "            $n -eq 'update_history.json' -or",
            "            $n -eq 'preupdatebackup' -or",
            "            $n -eq 'backups' -or",
            "            $n -eq 'clinics' -or",
            "            $n -eq 'license' -or",
            "            $n -eq 'keys' -or",
            "            $n -eq 'secure' -or",
            "            $n -eq 'documents' -or",
            "            $n -eq 'staffdocuments' -or",
            "            $n -eq 'clinical-image-outbox' -or",
            "            $n -eq 'logs'",
            "        )",
            "    } | Remove-Item -Recurse -Force",
            "}"
        };

        // With deleteLocalData the payload gets a loop of at most five Remove-Item attempts,
        // sleeping 2 seconds after each one that leaves the folder in place, so at most 10 seconds
        // of waiting; without it nothing is appended and the kept data stays.
        var deletionLines = deleteLocalData
            ?
            [
                $"for ($i = 0; $i -lt 5 -and (Test-Path -LiteralPath '{EscapePowerShell(installPath)}'); $i++) {{",
                $"    Remove-Item -LiteralPath '{EscapePowerShell(installPath)}' -Recurse -Force",
                $"    if (Test-Path -LiteralPath '{EscapePowerShell(installPath)}') {{ Start-Sleep -Seconds 2 }}",
                "}"
            ]
            : Array.Empty<string>();

        // The loop comes after the filtered removal, so with deleteLocalData the kept entries go
        // last.
        var powerShellScript = string.Join(Environment.NewLine, shortcutLines.Concat(deletionLines));

        // Encoding.Unicode is UTF-16LE, the form -EncodedCommand decodes, and base64 yields only
        // letters, digits, +, / and =, which cmd passes through unchanged.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(powerShellScript));
        var q = "\"";

        // A case-insensitive match on the first argument sends the relocated copy straight to
        // :work, and a failed copy also falls through to :work and runs in place. Without
        // deleteLocalData the folder is removed only if no root *.db file and no settings.json
        // remain, so kept data keeps the whole folder. rmdir is retried once after about four
        // seconds. The last start runs a detached cmd that waits and then deletes %~f0, the
        // running script.
        var lines = new[]
        {
            "@echo off",
            "setlocal",
            "",
            ":: Re-run from %TEMP%, otherwise this script sits inside the folder it must delete.",
            $"if /i {q}%~1{q}=={q}{RelocatedFlag}{q} goto :work",
            $"copy /y {q}%~f0{q} {q}%TEMP%\\{TempScriptName}{q} >nul 2>&1",
            $"if errorlevel 1 goto :work",
            $"start {q}{q} /min cmd /c {q}{q}%TEMP%\\{TempScriptName}{q} {RelocatedFlag}{q}",
            "exit /b 0",
            "",
            ":work",
            $"echo Removing Renmeren...",
            $"taskkill /F /IM {exeName} >nul 2>&1",
            "ping 127.0.0.1 -n 4 >nul",
            "",
            ":: Registry",
            $"reg delete {q}HKCU\\Software\\ClinicManager{q} /f >nul 2>&1",
            $"reg delete {q}HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ClinicManager{q} /f >nul 2>&1",
            "",
            ":: Shortcuts - unicode paths go through PowerShell, never through cmd quoting.",
            $"powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            "",
            ":: Install folder. Remove folder only if no clinic database or settings remain.",
            ":: Antivirus and the search indexer often hold a handle for a few seconds after the app exits.",
            deleteLocalData ? $"if exist {q}{installPath}{q} (" : $"if not exist {q}{installPath}\\*.db{q} if not exist {q}{installPath}\\settings.json{q} (",
            $"  rmdir /s /q {q}{installPath}{q} >nul 2>&1",
            $"  if exist {q}{installPath}{q} (",
            $"    ping 127.0.0.1 -n 5 >nul",
            $"    rmdir /s /q {q}{installPath}{q} >nul 2>&1",
            $"  )",
            ")",
            "",
            "echo Done.",
            "ping 127.0.0.1 -n 2 >nul",
            "",
            ":: Finally remove this temporary copy of the script.",
            $"start {q}{q} /min cmd /c {q}ping 127.0.0.1 -n 2 >nul & del /f /q {q}%~f0{q}{q}",
            "exit /b 0",
            ""
        };

        // CRLF line endings for cmd; the trailing empty element ends the script with a newline.
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Doubling a single quote is how a single-quoted PowerShell literal holds one, e.g. C:\it's
    /// becomes C:\it''s inside the quotes.
    /// </summary>
    private static string EscapePowerShell(string value) => value.Replace("'", "''");
}
