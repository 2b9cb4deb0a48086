/*
 * Builds the uninstall batch script for paths that contain an apostrophe and non-Latin text, and
 * inspects both the batch lines and the PowerShell carried in it. The decode helper is shared with
 * the install-folder cleaner test.
 */
using System.Text;
using System.Text.RegularExpressions;
using ClinicManager.Core.Installation;

namespace ClinicManager.Tests.Installer;

public class UninstallScriptTests
{
    private const string InstallPath = @"C:\Users\O'Neil\AppData\Local\ClinicManager";
    private const string Desktop = @"C:\Users\O'Neil\Desktop\lanneza - مدیریت کلینیک.lnk";
    private const string StartMenu = @"C:\Users\O'Neil\Start Menu\Programs\Renmeren";

    internal static string DecodedPowerShell(string script)
    {
        // The PowerShell travels base64-encoded after -EncodedCommand as UTF-16LE, which
        // Encoding.Unicode reads back.
        var encoded = Regex.Match(script, @"-EncodedCommand (\S+)").Groups[1].Value;
        return Encoding.Unicode.GetString(Convert.FromBase64String(encoded));
    }

    [Fact]
    public void Script_relocates_kills_app_and_removes_shortcuts_but_keeps_clinic_data()
    {
        var script = UninstallScript.Build(InstallPath, Desktop, StartMenu, "ClinicManager.exe");

        Assert.Contains("\r\n", script);
        Assert.Contains($"if /i \"%~1\"==\"{UninstallScript.RelocatedFlag}\" goto :work", script);
        Assert.Contains($"%TEMP%\\{UninstallScript.TempScriptName}", script);
        Assert.Contains("taskkill /F /IM ClinicManager.exe", script);
        // The folder is removed only when it holds no .db file and no settings.json.
        Assert.Contains($"if not exist \"{InstallPath}\\*.db\" if not exist \"{InstallPath}\\settings.json\" (", script);

        // Unicode and quoted paths travel inside the encoded PowerShell, a single quote doubled.
        var ps = DecodedPowerShell(script);
        Assert.Contains("Remove-Item -LiteralPath 'C:\\Users\\O''Neil\\Desktop\\lanneza - مدیریت کلینیک.lnk' -Force", ps);
        Assert.Contains("$n.EndsWith('.db')", ps);
        Assert.DoesNotContain("Start-Sleep", ps);
    }

    [Fact]
    public void Deleting_local_data_removes_the_whole_folder()
    {
        var script = UninstallScript.Build(InstallPath, Desktop, StartMenu, "ClinicManager.exe", deleteLocalData: true);

        Assert.Contains($"if exist \"{InstallPath}\" (", script);
        // When local data is deleted, the whole folder goes and no .db guard remains.
        Assert.DoesNotContain("*.db", script);
        Assert.Contains("Remove-Item -LiteralPath 'C:\\Users\\O''Neil\\AppData\\Local\\ClinicManager' -Recurse -Force", DecodedPowerShell(script));
    }
}
