namespace ClinicManager.Core.Installation;

/// <summary>
/// The command registered for removing the application from Apps &amp; features.
/// </summary>
public static class UninstallEntry
{
    /// <summary>
    /// Argument that starts the uninstall flow of the main executable.
    /// </summary>
    public const string Argument = "--uninstall";

    /// <summary>
    /// Command line with the quoted executable path followed by the uninstall argument.
    /// </summary>
    public static string GuiCommand(string exePath)
        => $@"""{exePath}"" {Argument}";
}
