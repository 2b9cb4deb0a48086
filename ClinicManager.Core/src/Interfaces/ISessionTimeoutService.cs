namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Inactivity-based session timeout with a warning before the timeout.
/// </summary>
public interface ISessionTimeoutService : IDisposable
{
    /// <summary>
    /// (Re)starts the timeout clock against the current settings.
    /// </summary>
    void Start();

    /// <summary>Stops the timeout clock.</summary>
    void Stop();

    /// <summary>
    /// Resets the activity clock. Call from a user-input event.
    /// </summary>
    void RegisterActivity();

    /// <summary>Time left before the timeout.</summary>
    TimeSpan TimeUntilTimeout { get; }
    /// <summary>
    /// Start and Stop control this flag.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Raised before SessionTimedOut; TimeoutCancelled follows if activity resumes while the
    /// warning is shown.
    /// </summary>
    event EventHandler<SessionTimeoutWarningEventArgs>? TimeoutWarning;

    /// <summary>
    /// Raised when the timeout elapsed with no new activity.
    /// </summary>
    event EventHandler<SessionTimeoutEventArgs>? SessionTimedOut;

    /// <summary>User activity resumed while a warning was on screen.</summary>
    event EventHandler? TimeoutCancelled;
}
