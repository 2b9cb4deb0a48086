/*
 * Declares a caller-ID source: start and stop, connection state, port listing and selection, a
 * connection test, and events for incoming calls and connection changes.
 */
namespace ClinicManager.Core.Interfaces;

public interface ICallerIdService
{
    bool IsEnabled { get; }

    bool IsConnected { get; }

    Task StartAsync();

    void Stop();

    event EventHandler<IncomingCallEventArgs>? OnIncomingCall;

    event EventHandler<bool>? OnConnectionChanged;

    List<string> GetAvailablePorts();

    void SetPort(string portName);

    Task<bool> TestConnectionAsync();
}
