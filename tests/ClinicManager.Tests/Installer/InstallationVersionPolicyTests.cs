/*
 * Checks how the installer chooses between fresh install, update and reinstall from the registered
 * version and the bundled one. Versions compare after dropping a leading "v" and converting
 * Persian digits, and anything unreadable forces a reinstall.
 */
using ClinicManager.Core.Updates;

namespace ClinicManager.Tests.Installer;

public class InstallationVersionPolicyTests
{
    [Fact]
    public void Fresh_install_update_or_reinstall_from_installed_and_bundled_versions()
    {
        Assert.Equal(InstallationAction.FreshInstall, InstallationVersionPolicy.Decide(false, "1.4.2", "1.5.0"));
        // The installer's own version (AppInfo.Version) is written in Persian digits.
        Assert.Equal(InstallationAction.Update, InstallationVersionPolicy.Decide(true, "1.4.2", "۱.۵.۰"));
        // Components compare numerically, so 1.4.10 is newer than 1.4.2.
        Assert.Equal(InstallationAction.Update, InstallationVersionPolicy.Decide(true, "v1.4.2", "1.4.10"));
        Assert.Equal(InstallationAction.Reinstall, InstallationVersionPolicy.Decide(true, "1.5.0", "۱.۵.۰"));
        // An equal or older bundled version gives Reinstall rather than a downgrade.
        Assert.Equal(InstallationAction.Reinstall, InstallationVersionPolicy.Decide(true, "1.6.0", "1.5.0"));
        // InstallService registers "unknown" when it cannot read the exe's version.
        Assert.Equal(InstallationAction.Reinstall, InstallationVersionPolicy.Decide(true, "unknown", "1.5.0"));
        Assert.Equal(InstallationAction.Reinstall, InstallationVersionPolicy.Decide(true, null, "1.5.0"));
    }
}
