namespace ClinicManager.Core.Interfaces
{
    public enum UpdateState
    {
        /// <summary>
        /// Idle is 0, the default state before any check has run.
        /// </summary>
        Idle,
        Checking,
        UpdateAvailable,
        Downloading,
        Verifying,
        ReadyToInstall,
        Installing,
        Failed
    }
}

namespace ClinicManager.Core.Updates
{
    // Outcome of the startup recovery evaluation for a failed or interrupted update.
    public enum UpdateRecoveryAction
    {
        /// <summary>
        /// None is 0, so a default value means no recovery step is taken.
        /// </summary>
        None,
        Completed,
        RetryAvailable,
        GiveUp
    }
}
