using System.Collections.Concurrent;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Pos;

/// <summary>
/// Best-effort discovery of Bank-Sepehr-class POS devices so installers don't have
/// to ask a doctor for the port.
///
/// A Sepehr cardreader usually shows up as one of:
///   * USB-serial bridge (CH340, FTDI) → a COM port.
///   * TCP reader on the LAN             → known IP + port (often 1024 or 8888).
///
/// This class:
///   1. Lists COM ports by name. On Windows, uses WMI to fetch friendly names so
///      we can show "COM4 (CH340)" instead of bare "COM4".
///   2. Runs a TCP scan on a subnet with a small list of common ports, in parallel,
///      with a short per-host timeout — fast enough for an installer's UI.
///   3. Can opportunistically probe each candidate via the caller's handshake
///      function (<see cref="PosAutoSetup"/> owns that logic).
/// </summary>
public class PosDiscovery
{
    private readonly ILogger<PosDiscovery>? _logger;

    // Ports that Bank-Sepehr-class readers have historically used on this
    // clinic's installs. Order is rough priority (first hit wins).
    // 1024 — vendor-shipped default. 8888/6000/9000 — fallbacks seen on older
    // vendor builds where the LAN address is bound to a service port.
    private static readonly int[] CommonPosTcpPorts = { 1024, 8888, 6000, 9000 };

    // Sepehr/Kish-class readers accept 19200 bps on the legacy RS-232 link; a few
    // vendor utilities fall back to 9600. Probe both so field hardware detects
    // without the operator picking a baud.
    private static readonly int[] CommonBaudRates = { 19200, 9600, 115200, 38400, 57600 };

    public PosDiscovery(ILogger<PosDiscovery>? logger = null) { _logger = logger; }

    /// <summary>
    /// Enumerate serial port names, sorted.
    /// </summary>
    public IReadOnlyList<string> ListSerialPorts()
    {
        try
        {
            var names = SerialPort.GetPortNames();
            _logger?.LogInformation("Found {Count} serial ports: {Ports}", names.Length, string.Join(",", names));
            return names.OrderBy(p => p).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to enumerate serial ports");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// TCP connect probe to <paramref name="ip"/>; tries each port in
    /// <see cref="CommonPosTcpPorts"/> until one accepts. Returns the port that
    /// answered, or null if none.
    /// </summary>
    public Task<int?> ProbeTcpAsync(string ip, TimeSpan? timeout = null, CancellationToken ct = default)
        => ProbeTcpAsync(ip, CommonPosTcpPorts, timeout, ct);

    public async Task<int?> ProbeTcpAsync(string ip, IEnumerable<int> ports,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Default 500 ms per port, so a silent host costs up to 4 × 500 ms = 2 s on the common
        // list; the LAN sweep passes 300 ms instead.
        var t = timeout ?? TimeSpan.FromMilliseconds(500);
        foreach (var port in ports)
        {
            var client = new TcpClient();
            try
            {
                var connect = client.ConnectAsync(ip, port);
                // Cancelling ct ends only this delay, so the loop treats cancellation as a timeout
                // on this port and moves on; the connect attempt itself is not cancelled.
                var delay = Task.Delay(t, ct);
                // WhenAny never throws here: a faulted connect or a cancelled delay just comes
                // back as the winner, so the catch below only sees errors from starting the
                // connect.
                var winner = await Task.WhenAny(connect, delay);
                // Connected is only checked when the connect task won the race; a timed-out
                // connect is abandoned and the client is closed in finally, so a late completion
                // never counts as a hit.
                if (winner == connect && !connect.IsFaulted && client.Connected)
                {
                    _logger?.LogInformation("POS-like TCP port responded at {Ip}:{Port}", ip, port);
                    return port;
                }
            }
            catch { /* host unreachable / refused — try the next port */ }
            finally
            {
                try { client.Close(); } catch { }
                client.Dispose();
            }
        }
        // Null means no port accepted within the timeout, including when ports is empty.
        return null;
    }

    /// <summary>
    /// Scan a /24 subnet for hosts that respond on ANY of the common POS TCP
    /// ports. All hosts are pinged concurrently with a short timeout; ping
    /// responders are probed and listed first, but silent hosts are still probed.
    /// Returns a list of (ip, port) pairs best-candidates-first.
    /// </summary>
    public Task<IReadOnlyList<(string Ip, int Port)>> ScanLanAsync(string subnetPrefix24 = "192.168.1",
        CancellationToken ct = default)
        => ScanLanAsync(subnetPrefix24, ct, extraPorts: null, pingAsync: null);

    /// <summary>
    /// Same as <see cref="ScanLanAsync(string, CancellationToken)"/> but with the
    /// extra ports probed alongside the common ones, and an optional custom ping.
    /// </summary>
    public async Task<IReadOnlyList<(string Ip, int Port)>> ScanLanAsync(string subnetPrefix24,
        CancellationToken ct,
        IEnumerable<int>? extraPorts,
        Func<string, CancellationToken, Task<bool>>? pingAsync)
    {
        // Out-of-range and duplicate extra ports are dropped; Distinct keeps the first occurrence,
        // so the common ports stay first in probe order.
        var ports = CommonPosTcpPorts.Concat(extraPorts ?? Array.Empty<int>())
                                     .Where(p => p > 0 && p < 65536)
                                     .Distinct()
                                     .ToArray();

        // Only .1 through .254 are probed; the network and broadcast addresses of the /24 are
        // skipped.
        var hosts = Enumerable.Range(1, 254).Select(i => $"{subnetPrefix24}.{i}").ToList();
        pingAsync ??= DefaultPingAsync;

        // First pass: reachability. Segmented networks (multiple VLANs on one DHCP
        // pool) routinely drop ICMP while the device accepts TCP, so ping is only a
        // hint — never a gate, otherwise those fields find nothing.
        var alive = new HashSet<string>();
        try
        {
            // Every host is pinged at once with no concurrency limit; with the default ping, each
            // of the 254 requests waits at most 200 ms.
            var pings = await Task.WhenAll(hosts.Select(async h => (Host: h, Up: await SafePing(pingAsync, h, ct))));
            foreach (var (h, up) in pings)
                if (up) alive.Add(h);
        }
        catch (OperationCanceledException) { throw; }
        catch { /* no ping available — fall through and rely on TCP alone */ }

        // Second pass: always TCP-probe every host (bounded concurrency keeps this
        // light even at 254 hosts). A short 300 ms connect timeout keeps the sweep
        // fast enough for a live UI while still beating common LAN latency.
        // Sort ping-responders first as a hint (faster to connect), but never drop
        // the silent ones — those are the actual Sepehr readers on segmented nets.
        var pingFirst = hosts.OrderBy(h => alive.Contains(h) ? 0 : 1).ToList();

        _logger?.LogInformation(
            "LAN scan {Subnet}.0/24: {Alive} answered ping, probing all {Count} on TCP",
            subnetPrefix24, alive.Count, pingFirst.Count);

        var found = new ConcurrentBag<(string, int)>();
        // At most 48 hosts are probed at a time; with the default four ports at 300 ms each, one
        // silent host holds a slot for up to 1.2 s.
        using var gate = new SemaphoreSlim(48);
        async Task ProbeOne(string ip)
        {
            // WaitAsync throws once ct is cancelled, so hosts still queued never start and the
            // scan ends with OperationCanceledException.
            await gate.WaitAsync(ct);
            try
            {
                var port = await ProbeTcpAsync(ip, ports, TimeSpan.FromMilliseconds(300), ct);
                if (port is not null) found.Add((ip, port.Value));
            }
            finally { gate.Release(); }
        }

        await Task.WhenAll(pingFirst.Select(ProbeOne));
        return found.OrderBy(f => alive.Contains(f.Item1) ? 0 : 1).ThenBy(f => f.Item1, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Ping wrapper that never throws. A host that times out or is unreachable is
    /// simply "not alive", so it stays eligible for TCP probing.
    /// </summary>
    private static async Task<bool> SafePing(Func<string, CancellationToken, Task<bool>> ping, string host, CancellationToken ct)
    {
        try { return await ping(host, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    private static async Task<bool> DefaultPingAsync(string host, CancellationToken ct)
    {
        using var ping = new Ping();
        // The 200 ms ping timeout ignores ct, so a cancelled scan can still wait that long on each
        // pending ping.
        var reply = await ping.SendPingAsync(host, 200);
        return reply.Status == IPStatus.Success;
    }

    /// <summary>
    /// All active IPv4 prefixes (first-3-octet) on non-loopback, operational adapters.
    /// Field installs often run multiple NICs (onboard + docking + hotspot); a single
    /// hard-coded prefix misses the device. Callers sweep each.
    /// </summary>
    public static IReadOnlyList<string> DetectLocalSubnetPrefixes24()
    {
        try
        {
            var prefixes = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .Where(IsPrivateIPv4)
                .Select(ip =>
                {
                    var p = ip.Split('.');
                    return $"{p[0]}.{p[1]}.{p[2]}";
                })
                .Distinct()
                .ToList();
            // With no private IPv4 address found, the scan falls back to the common home default
            // instead of returning an empty list.
            return prefixes.Count > 0 ? prefixes : new List<string> { "192.168.1" };
        }
        catch
        {
            return new List<string> { "192.168.1" };
        }
    }

    private static bool IsPrivateIPv4(string ip)
    {
        // The input always comes from IPAddress.ToString on an IPv4 address, so it always holds
        // four numeric octets.
        var o = ip.Split('.').Select(int.Parse).ToArray();
        return o[0] == 10
            || (o[0] == 172 && o[1] >= 16 && o[1] <= 31)
            || (o[0] == 192 && o[1] == 168);
    }

    /// <summary>
    /// Detect the default IPv4 subnet prefix of this host's first private-looking NIC.
    /// Returns the first 3 octets ("192.168.1") so a /24 scan can be launched
    /// without asking the doctor. Falls back to the most-common home default on error.
    /// Prefer <see cref="DetectLocalSubnetPrefixes24"/> on site-configuration screens.
    /// </summary>
    public static string DetectLocalSubnetPrefix24()
    {
        try
        {
            var ip = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .FirstOrDefault(s => s.StartsWith("192.168.") || s.StartsWith("10.") || s.StartsWith("172."));
            if (string.IsNullOrEmpty(ip)) return "192.168.1";
            var p = ip.Split('.');
            return $"{p[0]}.{p[1]}.{p[2]}";
        }
        catch
        {
            return "192.168.1";
        }
    }

    /// <summary>
    /// Pair each COM port with its friendly description (Win32_PnPEntity on Windows).
    /// Description falls back to the bare port name off-Windows or when WMI/CIM
    /// is blocked.
    /// </summary>
    public IReadOnlyList<SerialPortInfo> ListSerialPortsDetailed()
    {
        var names        = ListSerialPorts();
        var described    = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Off Windows, WMI is not queried and each port is described by its own name.
        if (!OperatingSystem.IsWindows())
            return names.Select(n => new SerialPortInfo(n, n)).ToList();

        try
        {
            // Win32_PnPEntity carries the parenthesised COM port for every PnP
            // device that owns one — Win32_SerialPort often omits the caption
            // for USB-bridge-only ports (the exact case Sepehr readers fall into).
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var caption = obj["Caption"]?.ToString();
                if (string.IsNullOrWhiteSpace(caption)) continue;

                // Pull the "COMn" out of e.g. "USB Serial Port (COM4)".
                var open  = caption.LastIndexOf('(');
                var close = caption.LastIndexOf(')');
                // LastIndexOf picks the final parenthesised group, so captions that hold other
                // brackets before "(COMn)" still parse.
                if (open < 0 || close <= open) continue;
                var portToken = caption[(open + 1)..close].Trim();
                if (!portToken.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    continue;
                // When two devices report the same COM token, the later one overwrites the
                // earlier, and the token matches port names without regard to case.
                described[portToken] = caption;   // full caption as the friendly label
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: the bare name still works for openers that just need
            // the port (we keep the friendly label only as UI hint).
            _logger?.LogDebug(ex, "WMI serial-port names unavailable; falling back to bare names");
        }

        return names.Select(n => new SerialPortInfo(
            n,
            described.TryGetValue(n, out var d) ? d : n)).ToList();
    }

    /// <summary>
    /// One-shot detection: enumerate COM ports (and, optionally, do a common-
    /// port TCP subnet scan on the local LAN) and probe each candidate with the
    /// supplied handshake function. Returns the first candidate whose opener reports
    /// the peripheral Online (or null if none).
    ///
    /// <para>The probe function is a *caller* — typically PosAutoSetup's,
    /// which opens the real driver. The installer wires this up on the
    /// "auto-detect" button so the doctor never has to know which port
    /// the cardreader is on.</para>
    /// </summary>
    /// <param name="probeAsync">
    /// (driverKind, port|null, baud|null, host|null, tcpPort|null) → true when
    /// the peripheral handshake succeeds.
    /// </param>
    /// <param name="includeNetwork">
    /// Whether to also scan the detected local /24 subnets on the common POS
    /// TCP ports. Default true — most newer Sepehr readers ship as TCP+LAN.
    /// </param>
    public async Task<DetectionResult?> AutoDetectAsync(
        Func<string, string?, int?, string?, int?, CancellationToken, Task<bool>> probeAsync,
        bool includeNetwork = true,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // -------- serial sweep --------
        foreach (var port in ListSerialPortsDetailed())
        {
            // Each port is tried at every baud in CommonBaudRates order before moving to the next
            // port, so the first baud that handshakes is the one returned.
            foreach (var baud in CommonBaudRates)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"بررسی {port.Display} با سرعت {baud}…");
                bool ok;
                try
                {
                    ok = await probeAsync("Serial", port.PortName, baud, null, null, ct);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Probe failed on {Port}@{Baud}", port.PortName, baud);
                    // A probe that throws counts as a miss for that baud only; the sweep goes on
                    // to the next baud and port.
                    continue;
                }
                if (ok)
                {
                    _logger?.LogInformation("POS found on {Port}@{Baud}", port.PortName, baud);
                    return new DetectionResult("Serial", port.PortName, baud, null, null,
                        $"{port.Display} با سرعت {baud}");
                }
            }
        }

        if (!includeNetwork) return null;

        // -------- LAN/TCP sweep --------
        progress?.Report("کارتخوان روی کابل پیدا نشد؛ در حال جست وجو در شبکه…");
        var found = new List<(string Ip, int Port)>();
        // Subnets are scanned one after another, and every one is fully swept before any TCP
        // candidate gets a handshake.
        foreach (var prefix in DetectLocalSubnetPrefixes24())
            found.AddRange(await ScanLanAsync(prefix, ct));
        // Candidates are tried in the order each subnet returned them, and the first successful
        // handshake wins.
        foreach (var (ip, port) in found)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"بررسی {ip}:{port}…");
            try
            {
                if (await probeAsync("Tcp", null, null, ip, port, ct))
                {
                    return new DetectionResult("Tcp", null, null, ip, port,
                        $"{ip}:{port} در شبکه");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Probe failed on {Ip}:{Port}", ip, port);
            }
        }
        return null;
    }

    /// <summary>Friendly COM port description (from Win32_PnPEntity on Windows).</summary>
    public sealed record SerialPortInfo(string PortName, string Description)
    {
        /// <summary>
        /// Display falls back to the port name when the description is blank or equal to it, so the
        /// label is never empty.
        /// </summary>
        public string Display => !string.IsNullOrWhiteSpace(Description) && Description != PortName
            ? Description : PortName;
    }

    /// <summary>What AutoDetectAsync found on a working peripheral.</summary>
    public sealed record DetectionResult(
        string Kind,                 // "Serial" | "Tcp"
        string? PortName,
        int?    BaudRate,
        string? Host,
        int?    Port,
        string  Description);
}
