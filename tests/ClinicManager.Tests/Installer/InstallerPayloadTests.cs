using System.IO.Compression;
using System.Reflection;

namespace ClinicManager.Tests.Installer;

public class InstallerPayloadTests
{
    /// <summary>
    /// The installer (006, built by `dotnet build ClinicManager.sln` in the tests' configuration)
    /// carries the clinic app as app-files.zip; InstallService's shortcuts, registry version and
    /// launch look for ClinicManager.exe in it.
    /// </summary>
    [Fact]
    public void The_installer_payload_holds_the_windows_program()
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory);
        var repo = testOutput;
        while (!File.Exists(Path.Combine(repo.FullName, "ClinicManager.sln"))) repo = repo.Parent!;
        var installer = Path.Combine(repo.FullName, "ClinicManager.Installer", "bin", testOutput.Parent!.Name,
            "net10.0-windows", "ClinicManager.Installer.dll");
        Assert.True(File.Exists(installer), installer + " is missing: build ClinicManager.sln first");

        var assembly = Assembly.LoadFile(installer);
        using var zip = new ZipArchive(assembly.GetManifestResourceStream("app-files.zip")!);
        Assert.Contains(zip.Entries, e => e.FullName == "ClinicManager.exe");
        Assert.Contains(zip.Entries, e => e.FullName == "ClinicManager.dll");
    }
}
