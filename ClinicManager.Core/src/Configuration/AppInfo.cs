/*
 * Works out the version string once, on first access, from the assembly's informational version,
 * then from its assembly version, then falls back to the literal "unknown".
 */
using System.Reflection;

namespace ClinicManager.Core.Configuration;

public static class AppInfo
{
    private static readonly Lazy<string> _version = new(ResolveVersion);

    public static string Version => _version.Value;
    public static string DisplayVersion => $"نسخه {Version}";

    private static string ResolveVersion()
    {
        var assembly = typeof(AppInfo).Assembly;

        var infoVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(infoVersion))
        {
            var plusIndex = infoVersion.IndexOf('+');
            // Drops build metadata after the first '+': "2.1.0+abc" gives "2.1.0", while a value
            // starting with '+' leaves nothing and falls through to the assembly version.
            var version = plusIndex >= 0 ? infoVersion[..plusIndex] : infoVersion;
            if (!string.IsNullOrWhiteSpace(version))
                return version;
        }

        var assemblyVersion = assembly.GetName().Version;
        if (assemblyVersion is not null)
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";

        return "unknown";
    }
}
