/*
 * Drives a POS device over TCP with the same contract as the serial transport. ConnectAsync opens
 * the socket and its stream, SendAsync writes and flushes, and both receive methods share
 * ReceiveCoreAsync, which sends a request and reads until a terminator plus trailer arrives or a
 * timeout fires. The SemaphoreSlim serializes only connect and disconnect. Both the connect and
 * the receive timeouts link a timed CancellationTokenSource to the caller's token, and a peer that
 * closes mid-read raises OnDisconnected.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Pos;

public sealed class TcpPosTransport : ClinicManager.Core.Interfaces.IPosTransport, IDisposable
{
    private readonly ILogger<TcpPosTransport>? _logger;
    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _connectTimeout;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public TcpPosTransport(string host, int port = 1024, TimeSpan? connectTimeout = null, ILogger<TcpPosTransport>? logger = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port;
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(5);
        _logger = logger;
    }

    public string Description => $"TCP {_host}:{_port}";
    public bool IsConnected => _client?.Connected == true;

    public event EventHandler? OnDisconnected;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // A client that is already connected is reused rather than replaced.
            if (_client?.Connected == true) return;

            _client = new TcpClient
            {
                NoDelay = true,
                ReceiveTimeout = 30_000,
                SendTimeout = 5_000
            };
            // The linked source lets either the connect timeout or the caller's token cancel the
            // attempt.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_connectTimeout);
            try
            {
                await _client.ConnectAsync(_host, _port, cts.Token);
                _stream = _client.GetStream();
                _logger?.LogInformation("TCP POS connected: {Desc}", Description);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates the two causes: a cancellation the caller did not request
                // can only come from CancelAfter, so it is reported as TimeoutException, while a
                // caller cancellation falls through to the next clause and is rethrown there.
                throw new TimeoutException($"اتصال به کارتخوان {Description} ظرف {_connectTimeout.TotalSeconds:0}s انجام نشد");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to connect to {Desc}", Description);
                // The failed client is disposed and cleared so the next ConnectAsync builds a new
                // one.
                _client?.Dispose();
                _client = null;
                throw;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // The stream is closed before its client, and each close ignores errors so that both
            // fields always end up null.
            if (_stream != null)
            {
                try { _stream.Close(); } catch { }
                _stream = null;
            }
            if (_client != null)
            {
                try { _client.Close(); } catch { }
                _client.Dispose();
                _client = null;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        if (_stream == null) throw new InvalidOperationException("TCP transport not connected");
        await _stream.WriteAsync(data, 0, data.Length, ct);
        await _stream.FlushAsync(ct);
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
        if (_stream == null) throw new InvalidOperationException("TCP transport not connected");

        await SendAsync(data, ct);

        var buffer = new List<byte>(512);
        var chunk = new byte[256];
        var terminatorAt = -1;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(responseTimeout);
        try
        {
            while (!cts.IsCancellationRequested)
            {
                // With nothing buffered, Poll with SelectRead is true only when data has arrived
                // or the peer has closed. An idle socket therefore waits in 50 ms steps, and a
                // closed one goes on to a read that returns 0.
                if (_client?.Available == 0 && !_client.Client.Poll(0, SelectMode.SelectRead))
                {
                    await Task.Delay(50, cts.Token);
                    continue;
                }
                // Each read fills at most the 256-byte chunk.
                var read = await _stream.ReadAsync(chunk, 0, chunk.Length, cts.Token);
                // A 0-byte read means the peer closed. The loop ends and the collected bytes are
                // returned, or TimeoutException is thrown if nothing arrived.
                if (read == 0)
                {
                    _logger?.LogWarning("TCP POS closed connection mid-read");
                    OnDisconnected?.Invoke(this, EventArgs.Empty);
                    break;
                }
                // The first terminator fixes terminatorAt, and the frame ends trailerLength bytes
                // later; any bytes left in the same chunk after that point are not part of the
                // returned array.
                for (var i = 0; i < read; i++)
                {
                    buffer.Add(chunk[i]);
                    if (terminatorAt < 0 && responseTerminator.HasValue && chunk[i] == responseTerminator.Value)
                        terminatorAt = buffer.Count - 1;
                    if (terminatorAt >= 0 && buffer.Count - 1 - terminatorAt >= trailerLength)
                        return buffer.ToArray();
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // timeout — بازه کوتاه buffer را برگردان، یا خطا اگر خالی است
        }

        if (buffer.Count == 0)
            throw new TimeoutException($"No response from POS within {responseTimeout.TotalSeconds:0.0}s");
        return buffer.ToArray();
    }

    public void Dispose()
    {
        try { DisconnectAsync().GetAwaiter().GetResult(); } catch { }
        // The semaphore is disposed last because DisconnectAsync still waits on it.
        _lock.Dispose();
    }
}
