/*
 * Drives a POS device over a serial line opened as 8 data bits, no parity and one stop bit.
 * ConnectAsync must succeed first, because SendAsync and the receive methods throw
 * InvalidOperationException while no open port exists; DisconnectAsync and Dispose release the
 * port. Both receive entry points share ReceiveCoreAsync, which writes a request and then polls
 * the port until a terminator plus a fixed trailer arrives or the timeout runs out. Connect and
 * disconnect take the shared lock, while sending and receiving do not.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Pos;

public sealed class SerialPosTransport : ClinicManager.Core.Interfaces.IPosTransport, IDisposable
{
    private readonly ILogger<SerialPosTransport>? _logger;
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;
    private readonly object _lock = new();  // serial port = half-duplex, سریال را lock می‌کنیم

    public SerialPosTransport(string portName, int baudRate = 19200, ILogger<SerialPosTransport>? logger = null)
    {
        _portName = portName ?? throw new ArgumentNullException(nameof(portName));
        _baudRate = baudRate;
        _logger = logger;
    }

    public string Description => $"{_portName} @ {_baudRate} baud";
    public bool IsConnected => _port?.IsOpen == true;

    public event EventHandler? OnDisconnected;

    public Task ConnectAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A second call while the port is open does nothing, so the existing port and its
            // settings are kept.
            if (_port?.IsOpen == true) return Task.CompletedTask;
            _port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 5_000,
                WriteTimeout = 3_000,
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true
            };
            try
            {
                _port.Open();
                _logger?.LogInformation("Serial connected: {Desc}", Description);
            }
            catch (Exception ex)
            {
                // A failed Open leaves no half-built port: it is disposed and cleared, so
                // IsConnected stays false and a later ConnectAsync starts fresh.
                _logger?.LogError(ex, "Failed to open serial port {Port}", _portName);
                _port?.Dispose();
                _port = null;
                throw;
            }
        }
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        lock (_lock)
        {
            if (_port == null) return Task.CompletedTask;
            try
            {
                if (_port.IsOpen) _port.Close();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error closing serial port");
            }
            // The port is disposed and cleared even if Close threw, because that exception is only
            // logged.
            _port.Dispose();
            _port = null;
        }
        return Task.CompletedTask;
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        if (_port?.IsOpen != true) throw new InvalidOperationException("Serial port is not open");

        try
        {
            await Task.Run(() =>
            {
                // The blocking write runs on the thread pool, and ct can only stop the task before
                // it starts, not a write already under way.
                _port!.Write(data, 0, data.Length);
            }, ct);
        }
        catch (System.IO.IOException)
        {
            // An IOException is treated as a lost link: listeners are notified and the exception
            // still reaches the caller.
            OnDisconnected?.Invoke(this, EventArgs.Empty);
            throw;
        }
    }

    public Task<byte[]> SendAndReceiveAsync(byte[] data, byte? responseTerminator, TimeSpan responseTimeout, CancellationToken ct = default)
        => ReceiveCoreAsync(data, responseTerminator, trailerLength: 0, responseTimeout, ct);

    public Task<byte[]> SendAndReceiveFrameAsync(
        byte[] data,
        byte terminator,
        int trailerLength,
        TimeSpan responseTimeout,
        CancellationToken ct = default)
        => ReceiveCoreAsync(data, terminator, trailerLength, responseTimeout, ct);

    private async Task<byte[]> ReceiveCoreAsync(
        byte[] data,
        byte? responseTerminator,
        int trailerLength,
        TimeSpan responseTimeout,
        CancellationToken ct)
    {
        if (_port?.IsOpen != true) throw new InvalidOperationException("Serial port is not open");

        await SendAsync(data, ct);

        var buffer = new List<byte>(256);
        var terminatorAt = -1;
        var deadline = DateTime.UtcNow + responseTimeout;
        var oldTimeout = _port!.ReadTimeout;
        try
        {
            // The short read timeout keeps a ReadByte that finds nothing from blocking far past
            // the overall deadline; finally puts the original value back.
            _port.ReadTimeout = 100;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    while (_port!.BytesToRead > 0)
                    {
                        var b = (byte)_port.ReadByte();
                        buffer.Add(b);
                        // Only the first terminator counts, and the frame is complete once
                        // trailerLength bytes follow it: with the terminator at index 5 and
                        // trailerLength 1, the test Count - 1 - 5 >= 1 first holds when Count
                        // reaches 7.
                        if (terminatorAt < 0 && responseTerminator.HasValue && b == responseTerminator.Value)
                            terminatorAt = buffer.Count - 1;
                        if (terminatorAt >= 0 && buffer.Count - 1 - terminatorAt >= trailerLength)
                            return buffer.ToArray();
                    }
                    // Bytes are drained in bursts with a 50 ms pause between checks, and the
                    // deadline is tested only between bursts.
                    await Task.Delay(50, ct);
                }
                catch (TimeoutException)
                {
                }
            }
        }
        finally
        {
            try
            {
                if (_port != null)
                    _port.ReadTimeout = oldTimeout;
            }
            catch
            {
            }
        }

        // With a null terminator or no match, whatever arrived before the deadline is returned as
        // is; only a device that sent nothing at all raises TimeoutException.
        if (buffer.Count == 0)
            throw new TimeoutException($"No response from POS within {responseTimeout.TotalSeconds:0.0}s");
        return buffer.ToArray();
    }

    public void Dispose()
    {
        // DisconnectAsync finishes synchronously here, and any error from it is swallowed so that
        // Dispose never throws.
        try { DisconnectAsync().GetAwaiter().GetResult(); } catch { }
    }
}
