using System.Diagnostics;
using System.IO;
using System.Text;

namespace ClinicManager.App.Logging;

/// <summary>
/// Captures WPF data-binding errors (PresentationTraceSources.DataBindingSource
/// at Warning level and above) and appends them to {LogDir}/binding-errors.log.
/// Without this listener, binding failures are silently swallowed — the UI
/// just shows empty/disabled controls with no trace.
/// </summary>
public sealed class BindingErrorTraceListener : TraceListener
{
    private readonly string _logPath;
    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();

    private BindingErrorTraceListener(string logDir)
    {
        Directory.CreateDirectory(logDir);
        _logPath = Path.Combine(logDir, "binding-errors.log");
    }

    /// <summary>
    /// Subscribes a listener to the DataBindingSource. Safe to call once at
    /// startup; never throws (logging must not become a crash source itself).
    /// </summary>
    public static void Install(string logDir)
    {
        try
        {
            // Refresh must run before reading DataBindingSource so the trace source is initialized
            // for this process.
            PresentationTraceSources.Refresh();
            var source = PresentationTraceSources.DataBindingSource;
            source.Listeners.Add(new BindingErrorTraceListener(logDir));
            // The level must be set on the switch, not the listener, or the source keeps its
            // default level and warnings are never forwarded.
            source.Switch.Level = SourceLevels.Warning;
        }
        catch
        {
            // Logging setup must never prevent the app from starting.
        }
    }

    /// <summary>
    /// WPF may emit a message in fragments through Write; they accumulate until WriteLine flushes
    /// them as one line.
    /// </summary>
    public override void Write(string? message)
    {
        lock (_gate)
        {
            _buffer.Append(message);
        }
    }

    public override void WriteLine(string? message)
    {
        lock (_gate)
        {
            _buffer.Append(message);
            // Buffer is cleared before the file write so a failed write drops that line rather
            // than prefixing it to the next one.
            var line = _buffer.ToString();
            _buffer.Clear();
            try
            {
                File.AppendAllText(_logPath, "[binding] " + line + Environment.NewLine);
            }
            catch
            {
                // Disk full / permission error — never let logging itself
                // propagate into binding resolution and crash the UI.
            }
        }
    }
}
