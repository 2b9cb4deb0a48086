using ClinicManager.Core.Interfaces;

namespace ClinicManager.Infrastructure.Services
{
    /// <summary>
    /// Service for managing session timeouts due to user inactivity
    /// </summary>
    public class SessionTimeoutService : ISessionTimeoutService, IDisposable
    {
        private readonly ICredentialStorage _credentialStorage;
        private readonly TimeSpan _timeoutDuration;
        private readonly TimeSpan _warningDuration;
        private readonly TimeSpan _checkInterval;

        /// <summary>
        /// Written by the timer callback thread and by RegisterActivity without a lock; both sides
        /// only read or overwrite the whole value.
        /// </summary>
        private DateTime _lastActivity;
        private System.Threading.Timer? _checkTimer;
        private bool _isRunning;
        private bool _warningShown;
        private bool _disposed;

        public event EventHandler<SessionTimeoutWarningEventArgs>? TimeoutWarning;
        public event EventHandler<SessionTimeoutEventArgs>? SessionTimedOut;
        public event EventHandler? TimeoutCancelled;

        /// <summary>
        /// Gets whether the timeout tracking is active
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Gets the time until timeout
        /// </summary>
        public TimeSpan TimeUntilTimeout
        {
            get
            {
                // Clamped at zero so callers never see a negative span once the timeout has
                // passed.
                var inactivity = DateTime.UtcNow - _lastActivity;
                var remaining = _timeoutDuration - inactivity;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Initializes the session timeout service
        /// </summary>
        /// <param name="credentialStorage">Credential storage for checking authentication</param>
        /// <param name="timeoutDuration">Total inactivity time before timeout (default: 30 minutes)</param>
        /// <param name="warningDuration">Warning duration before timeout (default: 5 minutes)</param>
        /// <param name="checkInterval">Interval to check for timeout (default: 10 seconds)</param>
        public SessionTimeoutService(
            ICredentialStorage credentialStorage,
            TimeSpan? timeoutDuration = null,
            TimeSpan? warningDuration = null,
            TimeSpan? checkInterval = null)
        {
            _credentialStorage = credentialStorage;
            // With defaults the warning fires once remaining time drops to 5 minutes, i.e. after
            // 25 minutes idle, and the timeout after 30.
            _timeoutDuration = timeoutDuration ?? TimeSpan.FromMinutes(30);
            _warningDuration = warningDuration ?? TimeSpan.FromMinutes(5);
            _checkInterval = checkInterval ?? TimeSpan.FromSeconds(10);
            _lastActivity = DateTime.UtcNow;
        }

        /// <summary>
        /// Starts timeout tracking
        /// </summary>
        public void Start()
        {
            // Guard so a second Start does not create a second timer that would raise duplicate
            // warnings.
            if (_isRunning)
                return;

            _isRunning = true;
            // Starting resets the idle clock, so time spent before Start never counts toward the
            // timeout.
            _lastActivity = DateTime.UtcNow;
            _warningShown = false;

            // First check runs one interval after Start, not immediately; with the 10 second
            // default a timeout can be reported up to about 10 seconds late.
            _checkTimer = new System.Threading.Timer(
                CheckTimeout,
                null,
                _checkInterval,
                _checkInterval);
        }

        /// <summary>
        /// Stops timeout tracking
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Disposing the timer does not wait for a callback already running, so CheckTimeout
            // re-checks _isRunning itself.
            _checkTimer?.Dispose();
            _checkTimer = null;
        }

        /// <summary>
        /// Registers user activity to reset the inactivity timer
        /// </summary>
        public void RegisterActivity()
        {
            _lastActivity = DateTime.UtcNow;

            // Cancel warning if it was shown
            if (_warningShown)
            {
                _warningShown = false;
                // Raised on the caller's thread, only when a warning was actually raised, so
                // listeners can dismiss it.
                TimeoutCancelled?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; event handlers that touch UI must marshal to the UI
        /// thread.
        /// </summary>
        private void CheckTimeout(object? state)
        {
            if (!_isRunning)
                return;

            // Only track timeout for authenticated users
            if (!_credentialStorage.HasAccessToken)
                return;

            var inactivity = DateTime.UtcNow - _lastActivity;
            var remaining = _timeoutDuration - inactivity;

            if (remaining <= TimeSpan.Zero)
            {
                // Timeout occurred
                HandleTimeout(inactivity);
            }
            else if (remaining <= _warningDuration && !_warningShown)
            {
                // Show warning
                _warningShown = true;
                TimeoutWarning?.Invoke(this, new SessionTimeoutWarningEventArgs
                {
                    TimeRemaining = remaining
                });
            }
        }

        /// <summary>
        /// Order matters: stopping first prevents another tick from raising a second timeout while
        /// credentials are being cleared.
        /// </summary>
        private void HandleTimeout(TimeSpan inactivityDuration)
        {
            Stop();

            // Clear all session data
            ClinicManager.Core.Security.CredentialSession.Change(_credentialStorage, _credentialStorage.ClearAll);

            // Notify listeners
            SessionTimedOut?.Invoke(this, new SessionTimeoutEventArgs
            {
                InactivityDuration = inactivityDuration
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only stops the timer; event subscribers are not detached here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Stop();
            }

            _disposed = true;
        }
    }
}
