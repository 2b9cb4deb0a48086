using ClinicManager.Core.Interfaces;
using System.Diagnostics;

namespace ClinicManager.Infrastructure.Services
{
    /// <summary>
    /// Background service for automatic token refresh
    /// </summary>
    public class TokenRefreshBackgroundService : IDisposable
    {
        private readonly ITokenRefreshService _tokenRefreshService;
        private readonly ICredentialStorage _credentialStorage;
        private readonly TimeSpan _checkInterval;
        /// <summary>
        /// Replaced by Start when a previous StopAsync has cancelled it, so a restarted loop runs.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task? _backgroundTask;
        private bool _isRunning;
        private bool _disposed;

        public event EventHandler<TokenRefreshedEventArgs>? TokenRefreshed;
        public event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

        /// <summary>
        /// Initializes the background token refresh service
        /// </summary>
        /// <param name="tokenRefreshService">The token refresh service</param>
        /// <param name="credentialStorage">Credential storage</param>
        /// <param name="checkInterval">How often to check token expiration (default: 1 minute)</param>
        public TokenRefreshBackgroundService(
            ITokenRefreshService tokenRefreshService,
            ICredentialStorage credentialStorage,
            TimeSpan? checkInterval = null)
        {
            _tokenRefreshService = tokenRefreshService;
            _credentialStorage = credentialStorage;
            _checkInterval = checkInterval ?? TimeSpan.FromMinutes(1);
            _cts = new CancellationTokenSource();

            // Forwarded so listeners need only this service; detached again in Dispose to avoid
            // keeping this instance alive.
            _tokenRefreshService.TokenRefreshed += OnTokenRefreshed;
            _tokenRefreshService.TokenRefreshFailed += OnTokenRefreshFailed;
        }

        /// <summary>
        /// Starts the background token refresh service
        /// </summary>
        public void Start()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            if (_cts.IsCancellationRequested)
                _cts = new CancellationTokenSource();
            // The loop runs to its first await synchronously, then continues on the thread pool.
            _backgroundTask = RunBackgroundLoopAsync(_cts.Token);
        }

        /// <summary>
        /// Stops the background token refresh service
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Cancelling wakes Task.Delay immediately, so stopping does not wait a full interval.
            _cts.Cancel();

            if (_backgroundTask != null)
            {
                try
                {
                    await _backgroundTask;
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancelling
                }
            }
        }

        /// <summary>
        /// Waits before the first check, so a token already near expiry at Start is refreshed only
        /// after one interval.
        /// </summary>
        private async Task RunBackgroundLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(_checkInterval, cancellationToken);

                    // Check if we have tokens and need refresh
                    if (_credentialStorage.HasAccessToken && _tokenRefreshService.NeedsRefresh())
                    {
                        // Ignore result - events handle notification
                        await _tokenRefreshService.RefreshTokenAsync();
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Log but don't crash
                    Debug.WriteLine($"Background token refresh error: {ex.Message}");
                }
            }
        }

        private void OnTokenRefreshed(object? sender, TokenRefreshedEventArgs e)
        {
            TokenRefreshed?.Invoke(this, e);
        }

        private void OnTokenRefreshFailed(object? sender, TokenRefreshFailedEventArgs e)
        {
            TokenRefreshFailed?.Invoke(this, e);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _tokenRefreshService.TokenRefreshed -= OnTokenRefreshed;
                _tokenRefreshService.TokenRefreshFailed -= OnTokenRefreshFailed;
                // Cancels without awaiting the loop task; dispose after StopAsync if the loop must
                // be finished first.
                _cts.Cancel();
                _cts.Dispose();
            }

            _disposed = true;
        }
    }
}
