/*
 * Drives a card reader reached over a serial port or TCP, turning toman amounts into driver
 * payment calls and reporting the outcomes. ConfigureSerial or ConfigureTcp records the settings,
 * and StartAsync then opens a transport, builds the driver and sends one ping to set the verified
 * flag. Payments, the start-up ping and diagnosis share a one-slot gate, so only one exchange
 * reaches the device at a time. DiagnoseAsync uses the running connection when there is one, and
 * otherwise opens a short-lived transport of its own. Stop and Dispose cancel any active payment
 * and release the transport.
 */
using System.IO.Ports;
using ClinicManager.Core.Interfaces;
using ClinicManager.Services.Pos;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public class PosService : IPosService, IDisposable
{
    private readonly ILogger<PosService>? _logger;
    private readonly PosDiscovery _discovery;

    // تبدیل مبلغ تومان به ریال برای درایور.
    private const int RialsPerToman = 10;
    /// <summary>
    /// Set together with _driver in StartAsync and cleared by Stop; a payment needs both, and also
    /// needs the transport to report itself connected.
    /// </summary>
    private IPosTransport? _transport;
    private IPosDriver? _driver;
    private bool _isEnabled;
    /// <summary>
    /// Volatile because CancelCurrentTransactionAsync reads this flag while a payment is in
    /// progress on another call path.
    /// </summary>
    private volatile bool _hasActiveTransaction;
    /// <summary>
    /// Cleared whenever the transport is detached or reports a disconnect. It is set by the
    /// start-up ping and by a diagnosis that reuses the running connection.
    /// </summary>
    private volatile bool _deviceVerified;
    /// <summary>
    /// Exists only while a payment runs. The payment's finally block creates and disposes it, and
    /// Stop and CancelCurrentTransactionAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _activeTxCts;
    private int _invoiceSeq;
    private TransportKind _configuredKind = TransportKind.None;
    /// <summary>
    /// When supplied, it replaces the built-in serial and TCP transports and receives the kind,
    /// port name, baud rate, host and TCP port, in that order.
    /// </summary>
    private readonly Func<TransportKind, string, int, string, int, IPosTransport>? _transportFactory;
    public PosService(ILogger<PosService>? logger = null)
        : this(logger, null) { }

    private readonly SemaphoreSlim _ioGate = new(1, 1); // در هر لحظه فقط یک تراکنش یا پینگ

    private string _configuredPortName = string.Empty;
    private int _serialBaudRate = 19200;
    private string _tcpHost = string.Empty;
    private int _tcpPort = 1024;

    public PosService(ILogger<PosService>? logger,
        Func<TransportKind, string, int, string, int, IPosTransport>? transportFactory)
    {
        _logger = logger;
        _discovery = new PosDiscovery();
        _transportFactory = transportFactory;
    }

    // فقط وقتی دستگاه به پینگ پاسخ داده و اتصال هنوز برقرار است.
    public bool IsDeviceVerified => _deviceVerified && IsConnected;

    /// <summary>
    /// The connect timeout reaches only the built-in TCP transport; a factory does not receive it.
    /// With kind None this throws, so callers check the kind first.
    /// </summary>
    private IPosTransport CreateTransport(TimeSpan? tcpConnectTimeout = null)
    {
        if (_transportFactory != null)
            return _transportFactory(_configuredKind, _configuredPortName, _serialBaudRate, _tcpHost, _tcpPort);
        return _configuredKind switch
        {
            TransportKind.Serial => new SerialPosTransport(_configuredPortName, _serialBaudRate),
            TransportKind.Tcp => new TcpPosTransport(_tcpHost, _tcpPort, tcpConnectTimeout, null),
            _ => throw new InvalidOperationException("Unknown transport kind"),
        };
    }

    private string Where() => _configuredKind == TransportKind.Serial
        ? $"پورت {_configuredPortName} (سرعت {_serialBaudRate})"
        : $"{_tcpHost}:{_tcpPort}";

    public async Task<PosDiagnosisResult> DiagnoseAsync()
    {
        if (_configuredKind == TransportKind.None)
            return new PosDiagnosisResult(PosDiagnosis.NotConfigured,
                "هنوز نوع اتصال کارتخوان انتخاب نشده است.");

        // اگر سرویس در حال اجراست از همان اتصال استفاده می‌شود، وگرنه یک اتصال موقت باز می‌شود.
        var reuse = _isEnabled && _transport != null && _driver != null;
        IPosTransport? temp = null;
        try
        {
            IPosTransport transport;
            if (reuse)
            {
                transport = _transport!;
            }
            else
            {
                // The three-second limit applies only to TCP connects. The outer finally disposes
                // this transport on every return path.
                temp = CreateTransport(TimeSpan.FromSeconds(3));
                try
                {
                    await temp.ConnectAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "POS diagnose: open failed");
                    return new PosDiagnosisResult(PosDiagnosis.Unreachable,
                        $"{Where()} باز نشد. کابل را جدا و دوباره وصل کنید، برنامه‌ی دیگری که از کارتخوان استفاده می‌کند را ببندید و اگر کابل USB است، درایور آن نصب باشد.");
                }

                transport = temp;
            }

            // Waits at most two seconds for the gate. If a payment is holding it, the result is a
            // Silent diagnosis and the device is not touched.
            if (!await _ioGate.WaitAsync(TimeSpan.FromSeconds(2)))
                return new PosDiagnosisResult(PosDiagnosis.Silent,
                    "کارتخوان مشغول یک تراکنش است؛ بعد از پایان آن دوباره امتحان کنید.");
            try
            {
                // The six-second token bounds the whole exchange, and the probe also passes its
                // own five-second receive limit.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                byte[] reply;
                try
                {
                    var probe = new ProbeDriver(transport);
                    reply = await probe.ExchangePingAsync(cts.Token);
                }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException
                                               or IOException or InvalidOperationException)
                {
                    // Only a reused connection updates the shared flag, because a temporary
                    // transport says nothing about the running one.
                    if (reuse) _deviceVerified = false;
                    return new PosDiagnosisResult(PosDiagnosis.Silent,
                        $"{Where()} باز است ولی دستگاهی پاسخ نداد. معمولاً یعنی «ارتباط با رایانه (PC-POS)» روی کارتخوان فعال نیست؛ از پشتیبانی شرکت ارائه‌دهنده‌ی کارتخوان بخواهید آن را فعال کند.");
                }
            
                if (!ProbeDriver.IsRecognizedPingReply(reply))
                {
                    if (reuse) _deviceVerified = false;
                    return new PosDiagnosisResult(PosDiagnosis.ProtocolMismatch,
                        "دستگاه پاسخ داد ولی زبان آن را نمی‌شناسیم. اتصال مستقیم فرپاد فعلاً آزمایشی است و برای همه‌ی شرکت‌های کارتخوان کار نمی‌کند؛ پرداخت‌ها را با «کارتخوان (ثبت دستی)» ثبت کنید.");
                }

                if (reuse) _deviceVerified = true;
                return new PosDiagnosisResult(PosDiagnosis.Ok, "کارتخوان پاسخ داد و آماده است.");
            }
            finally
            {
                _ioGate.Release();
            }
        }
        finally
        {
            temp?.Dispose();
        }
    }

    // پاسخ پینگ شناخته‌شده: نخستین فیلد قاب دقیقاً دو رقم باشد.
    private sealed class ProbeDriver : GenericIranianPosDriver
    {
        public ProbeDriver(IPosTransport t) : base(t) { }
        /// <summary>
        /// Sends a framed ping whose two data fields are all zeros over the transport given to the
        /// constructor, bypassing the normal driver's ping path.
        /// </summary>
        public Task<byte[]> ExchangePingAsync(CancellationToken ct) =>
            Transport.SendAndReceiveFrameAsync(BuildFramedMessage(OP_PING, "000000000000", "00000000"),
                0x03, 1, TimeSpan.FromSeconds(5), ct);
        /// <summary>
        /// For example, a first field of "00" is accepted, while "0", "123" or "A1" gives a
        /// protocol-mismatch diagnosis.
        /// </summary>
        public static bool IsRecognizedPingReply(byte[] reply)
            => TryReadFrame(reply, out var fields) && fields.Length > 0 && fields[0].Length == 2
                                                   && fields[0].All(char.IsAsciiDigit);
    }

    public enum TransportKind
    {
        /// <summary>
        /// The default value; StartAsync and DiagnoseAsync both refuse to act while the kind is
        /// None.
        /// </summary>
        None = 0,
        Serial = 1,
        Tcp = 2,
    }

    public bool IsEnabled => _isEnabled;
    /// <summary>
    /// False whenever no transport exists, such as before StartAsync or after Stop.
    /// </summary>
    public bool IsConnected => _transport?.IsConnected ?? false;

    public event EventHandler<bool>? OnConnectionChanged;
    public event EventHandler<PosResult>? OnTransactionCompleted;

    /// <summary>
    /// Configure the service to use a serial (RS-232 / USB-Serial) port. Must be called before
    /// <see cref="StartAsync"/>.
    /// </summary>
    public void ConfigureSerial(string portName, int baudRate = 19200)
    {
        // Stopping first means the new settings take effect only at the next StartAsync; the
        // service is not restarted here.
        if (_isEnabled) Stop();
        _configuredKind = TransportKind.Serial;
        _configuredPortName = portName;
        _serialBaudRate = baudRate;
        _logger?.LogInformation("POS configured for Serial {Port} @ {Baud}", portName, baudRate);
    }

    /// <summary>
    /// Configure the service to use a Wi-Fi or LAN connection to the POS. Must be called before
    /// <see cref="StartAsync"/>.
    /// </summary>
    public void ConfigureTcp(string host, int port = 1024)
    {
        if (_isEnabled) Stop();
        _configuredKind = TransportKind.Tcp;
        _tcpHost = host;
        _tcpPort = port;
        _logger?.LogInformation("POS configured for TCP {Host}:{Port}", host, port);
    }

    public PosDiscovery Discovery => _discovery;

    public async Task StartAsync()
    {
        if (_configuredKind == TransportKind.None)
        {
            _logger?.LogWarning("Cannot start PosService: not configured. Call ConfigureSerial or ConfigureTcp first.");
            return;
        }

        try
        {
            // Disposes any earlier transport, so calling StartAsync twice does not leave two open
            // connections.
            DetachTransport();
            _transport = CreateTransport();
            _transport.OnDisconnected += Transport_OnDisconnected;

            await _transport.ConnectAsync();

            _driver = new GenericIranianPosDriver(_transport, _logger);

            // Set before the ping so the service counts as enabled even if the ping fails; in that
            // case only the verified flag stays false.
            _isEnabled = true;

            // بلافاصله پس از اتصال یک پینگ واقعی می‌فرستیم تا پاسخ‌گو بودن دستگاه تأیید شود.
            _deviceVerified = false;
            // Waits without a timeout, so start-up waits for any diagnosis that is already holding
            // the gate.
            await _ioGate.WaitAsync();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var pingOk = await _driver.PingAsync(cts.Token);
                _deviceVerified = pingOk;
            }
            catch (Exception ex)
            {
                // A failed ping is logged and swallowed, and the connection-changed event is still
                // raised with true.
                _logger?.LogWarning(ex, "POS ping after start failed");
            }
            finally
            {
                _ioGate.Release();
            }

            OnConnectionChanged?.Invoke(this, true);
            _logger?.LogInformation("PosService started — {Desc} verified={Verified}", _transport.Description, _deviceVerified);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PosService start failed");
            DetachTransport();
            _driver = null;
            _isEnabled = false;
            throw;
        }
    }

    public void Stop()
    {
        // Returns early when the service was never started, so no stopped event is raised in that
        // case.
        if (!_isEnabled && _transport == null) return;

        try
        {
            // The payment's finally block may already have disposed this token source, so any
            // exception from cancelling is ignored.
            _activeTxCts?.Cancel();
        }
        catch { }

        DetachTransport();
        _driver = null;
        _isEnabled = false;

        OnConnectionChanged?.Invoke(this, false);
        _logger?.LogInformation("PosService stopped");
    }

    private void DetachTransport()
    {
        _deviceVerified = false;
        if (_transport == null) return;
        // Unsubscribing before Dispose keeps a disconnect event raised during disposal from
        // reaching this service.
        _transport.OnDisconnected -= Transport_OnDisconnected;
        try
        {
            _transport.Dispose();
        }
        catch { }
        _transport = null;
    }

    /// <summary>
    /// Leaves _isEnabled and _driver as they are, so IsEnabled can stay true while IsConnected is
    /// false; payments are refused until StartAsync runs again.
    /// </summary>
    private void Transport_OnDisconnected(object? sender, EventArgs e)
    {
        _deviceVerified = false;
        _logger?.LogWarning("POS transport disconnected");
        OnConnectionChanged?.Invoke(this, false);
    }

    /// <summary>
    /// شماره‌ی فاکتور برای تراکنش بعدی: ساعت جاری به‌همراه یک شمارنده‌ی دو رقمی.
    /// </summary>
    public string ReserveInvoiceNumber()
    {
        // For example, at 14:05:09 with the counter going from 100 to 101, the result is
        // "14050901". The suffix cycles from 00 to 99.
        var seq = Interlocked.Increment(ref _invoiceSeq) % 100;
        return ClinicManager.Core.Time.ClinicClock.Now.ToString("HHmmss") + seq.ToString("00");
    }

    public Task<PosResult> RequestPaymentAsync(decimal amount, string description)
    {
        return RequestPaymentAsync(amount, description, ReserveInvoiceNumber());
    }

    public async Task<PosResult> RequestPaymentAsync(decimal amount, string description, string invoice)
    {
        // Refuses the payment up front, before taking the gate, when the service was never started
        // or the link has dropped.
        if (_driver == null || _transport?.IsConnected != true)
        {
            return new PosResult
            {
                Success = false,
                Amount = amount,
                Status = PosTransactionStatus.Error,
                Error = "کارتخوان متصل نیست — لطفاً از تنظیمات اتصال را برقرار کنید"
            };
        }

        // A zero-timeout wait means a second payment is rejected at once instead of queueing
        // behind the first.
        if (!_ioGate.Wait(0))
        {
            return new PosResult
            {
                Success = false,
                Amount = amount,
                Status = PosTransactionStatus.Error,
                Error = "تراکنش دیگری در حال انجام است — لطفاً منتظر بمانید"
            };
        }

        _hasActiveTransaction = true;
        _activeTxCts = new CancellationTokenSource();

        try
        {
            // Toman becomes rial with half-away-from-zero rounding: 1.25 toman gives 12.5, which
            // becomes 13 rials, and 12,345 toman gives 123,450 rials.
            var rials = (long)Math.Round(amount * RialsPerToman, 0, MidpointRounding.AwayFromZero);
            var driverResult = await _driver.RequestPaymentAsync(rials, invoice, _activeTxCts.Token);

            // Status precedence is Approved on success, then Unconfirmed if the driver says so,
            // then a mapping of the error code. Invoice number and time fall back to the sent
            // invoice and the clinic clock.
            var result = new PosResult
            {
                Success = driverResult.Success,
                Amount = amount,
                InvoiceNumber = driverResult.InvoiceNumber ?? invoice,
                Status = driverResult.Success
                    ? PosTransactionStatus.Approved
                    : driverResult.Unconfirmed
                    ? PosTransactionStatus.Unconfirmed
                    : MapStatusFromError(driverResult.ErrorCode),
                TraceNumber = driverResult.Rrn,
                ReferenceNumber = driverResult.ReferenceNumber,
                CardNumber = driverResult.MaskedCardNumber,
                TransactionTime = driverResult.Timestamp ?? ClinicManager.Core.Time.ClinicClock.Now,
                Error = driverResult.Success ? null : driverResult.Message
            };

            OnTransactionCompleted?.Invoke(this, result);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "POS payment failed");
            // ممکن است درخواست به دستگاه رسیده باشد؛ نتیجه نامعلوم گزارش می‌شود.
            var failed = new PosResult
            {
                Success = false,
                Amount = amount,
                InvoiceNumber = invoice,
                Status = PosTransactionStatus.Unconfirmed,
                Error = "نتیجه‌ی تراکنش معلوم نیست. رسید کارتخوان را ببینید: اگر «موفق» چاپ شده، پرداخت را با روش «کارتخوان» و شماره‌ی پیگیری رسید ثبت کنید؛ اگر چاپ نشده یا ناموفق است، پرداختی ثبت نکنید. دوباره کارت نکشید تا از کسر دوباره مطمئن شوید."
            };
            OnTransactionCompleted?.Invoke(this, failed);
            return failed;
        }
        finally
        {
            // The flag and token source are cleared before the gate is released, so the next
            // payment starts from clean state.
            _hasActiveTransaction = false;
            _activeTxCts?.Dispose();
            _activeTxCts = null;
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Only "TIMEOUT" and "USER_CANCELLED" get their own statuses. Every other code, null included,
    /// maps to Error.
    /// </summary>
    private static PosTransactionStatus MapStatusFromError(string code) => code switch
    {
        "TIMEOUT" => PosTransactionStatus.Timeout,
        "USER_CANCELLED" => PosTransactionStatus.Cancelled,
        _ => PosTransactionStatus.Error
    };

    public async Task<PosTransactionInfo?> GetTransactionAsync(string traceNumber)
    {
        await Task.CompletedTask;
        return null;
    }

    public List<string> GetAvailablePorts() => _discovery.ListSerialPorts().ToList();

    /// <summary>
    /// Keeps the current baud rate but switches the kind to serial and stops a running service.
    /// </summary>
    public void SetPort(string portName)
    {
        ConfigureSerial(portName, _serialBaudRate);
    }

    /// <summary>
    /// True only for an Ok diagnosis. Exceptions from DiagnoseAsync, such as a failure while
    /// creating the temporary transport, become false.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var diag = await DiagnoseAsync();
            return diag.Ok;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "POS test connection failed");
            return false;
        }
    }

    /// <summary>
    /// Reports true when no payment is active. Otherwise it cancels the payment's token and then
    /// asks the driver to cancel. The payment call ends through its own catch or result path.
    /// </summary>
    public async Task<bool> CancelCurrentTransactionAsync()
    {
        if (!_hasActiveTransaction)
            return true;

        try
        {
            _activeTxCts?.Cancel();
            if (_driver != null)
                await _driver.CancelAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Cancel transaction failed");
            return false;
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
