/*
 * Tracks an enabled and connected state for a caller-ID source on a named port, and raises events
 * when that state changes or a call arrives. SetPort must supply a non-empty name before
 * StartAsync or TestConnectionAsync do anything. SimulateIncomingCall matches the number against
 * stored clients and reports the caller through OnIncomingCall. StartAsync creates the
 * cancellation source that Stop cancels and Dispose releases.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Data;

namespace ClinicManager.Services;

public class CallerIdService : ICallerIdService, IDisposable
{
    private readonly IDbContextFactory<ClinicDbContext> _factory;
    private readonly ILogger<CallerIdService>? _logger;
    private bool _isEnabled;
    private bool _isConnected;
    private CancellationTokenSource? _cancellationTokenSource;
    private string _portName = string.Empty;

    public CallerIdService(IDbContextFactory<ClinicDbContext> factory, ILogger<CallerIdService>? logger = null)
    {
        _factory = factory;
        _logger = logger;
    }

    public bool IsEnabled => _isEnabled;
    public bool IsConnected => _isConnected;

    public event EventHandler<IncomingCallEventArgs>? OnIncomingCall;
    public event EventHandler<bool>? OnConnectionChanged;

    public Task StartAsync()
    {
        // With no port set, starting only logs a warning, so both flags stay false and no event
        // fires.
        if (string.IsNullOrEmpty(_portName))
        {
            _logger?.LogWarning("Cannot start CallerIdService: No port configured");
            return Task.CompletedTask;
        }

        _cancellationTokenSource = new CancellationTokenSource();
        _isEnabled = true;
        _isConnected = true;

        _logger?.LogInformation("CallerIdService started on port {Port}", _portName);
        OnConnectionChanged?.Invoke(this, true);

        return Task.CompletedTask;
    }

    public void Stop()
    {
        // This guard makes a repeated Stop, such as Dispose after an explicit Stop, return without
        // raising a second disconnect event.
        if (!_isEnabled && !_isConnected) return;

        try
        {
            // Swallowing ObjectDisposedException lets Stop still clear the flags and notify
            // listeners.
            _cancellationTokenSource?.Cancel();
        }
        catch (ObjectDisposedException) { }
        
        _isEnabled = false;
        _isConnected = false;

        _logger?.LogInformation("CallerIdService stopped");
        OnConnectionChanged?.Invoke(this, false);
    }

    public List<string> GetAvailablePorts()
    {
        // Fixed list of port names
        return new List<string> { "COM1", "COM2", "COM3", "COM4" };
    }

    public void SetPort(string portName)
    {
        // Stopping first raises OnConnectionChanged(false) before the name changes, and the
        // service is not restarted afterwards.
        if (_isEnabled)
        {
            Stop();
        }

        _portName = portName;
        _logger?.LogInformation("CallerIdService port set to {Port}", portName);
    }

    public async Task<bool> TestConnectionAsync()
    {
        if (string.IsNullOrEmpty(_portName)) return false;

        try
        {
            // Simulate a small delay
            await Task.Delay(100);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to test connection on port {Port}", _portName);
            return false;
        }
    }

    public void SimulateIncomingCall(string phoneNumber)
    {
        var args = new IncomingCallEventArgs
        {
            PhoneNumber = phoneNumber,
            CallTime = ClinicClock.Now
        };

        using (var db = _factory.CreateDbContext())
        {
            // The match is exact string equality on Phone, and the first match wins if several
            // clients share a number.
            var client = db.Clients.FirstOrDefault(c => c.Phone == phoneNumber);
            if (client != null)
            {
                args.CallerName = client.FullName;
                args.ClientId = client.Id;
                args.IsKnownClient = true;
            }

            // Handlers run synchronously while the context is still open.
            OnIncomingCall?.Invoke(this, args);
        }
    }

    public void Dispose()
    {
        // Stop runs before the source is disposed, so Cancel sees a live source.
        Stop();
        _cancellationTokenSource?.Dispose();
    }
}
