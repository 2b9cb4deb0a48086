using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace ClinicManager.App.Infrastructure;

/// <summary>
/// Prevents multiple instances of the application from running simultaneously
/// and handles deep link forwarding via named pipes.
/// </summary>
public sealed class SingleInstanceManager : IDisposable
{
    private const string MutexName = @"Global\ClinicManager_SingleInstance_v1";
    private const string PipeName = "ClinicManager_DeepLink_v1";

    private Mutex? _mutex;
    private bool _owns;
    private CancellationTokenSource? _cts;

    /// <summary>Fires when another instance forwards a URI.</summary>
    public event Action<string>? UriReceived;

    /// <summary>True if this process is the primary instance.</summary>
    public bool IsPrimary => _owns;

    /// <summary>
    /// Attempts to acquire the single instance mutex.
    /// </summary>
    public bool TryAcquire()
    {
        try
        {
            // The Global prefix makes the mutex visible across user sessions on the machine, not
            // just the current one.
            _mutex = new Mutex(true, MutexName, out _owns);
        }
        catch
        {
            // If we can't create the mutex, assume we're the only instance
            _owns = true;
        }
        // A false result with a non-null mutex means another process holds it; the handle is still
        // disposed in Dispose.
        return _owns;
    }

    /// <summary>
    /// Sends a URI to the primary instance via named pipe.
    /// Returns true if successfully forwarded, false if no primary instance found.
    /// </summary>
    public static bool ForwardToPrimary(string uri)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms for the primary's listener; the timeout or no pipe both report
            // false.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(uri);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts listening for URIs from other instances.
    /// </summary>
    public void StartListener()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ListenLoopAsync(_cts.Token));
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A single-instance server is created per connection, so only one client is served
                // at a time; others retry within their connect timeout.
                using var server = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server);
                var uri = await reader.ReadLineAsync();

                if (!string.IsNullOrWhiteSpace(uri))
                {
                    try
                    {
                        UriReceived?.Invoke(uri.Trim());
                    }
                    catch
                    {
                        // Isolate handler failures: a throw here would escape the
                        // outer catch and kill the listener for the whole session.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // The brief delay keeps a persistent pipe failure from becoming a tight loop;
                // ContinueWith swallows the cancellation so shutdown exits through the while
                // check.
                await Task.Delay(200, ct).ContinueWith(_ => { });
            }
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { /* listener may already be stopped */ }
        // Only the owning process may release; the mutex must be released on the same thread that
        // acquired it, otherwise the catch absorbs the failure.
        try { if (_owns) _mutex?.ReleaseMutex(); } catch { /* releasing a mutex we don't own */ }
        _mutex?.Dispose();
    }
}
