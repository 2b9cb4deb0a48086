/*
 * Writes log entries to one text file per day. Each category gets one cached FileLogger, which
 * filters by level, formats the line and hands it to the provider's shared WriteLine delegate.
 * That delegate picks the file from the current ClinicClock date and appends under one lock shared
 * by every logger.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Logging;

/// <summary>
/// Minimal daily-file ILoggerProvider: appends one line per log entry to
/// {LogDir}/clinic-yyyyMMdd.log.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _logDir;
    /// <summary>
    /// One logger per category name; repeated CreateLogger calls with the same name return the same
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();
    private readonly object _writeLock = new();

    public FileLoggerProvider(string logDir)
    {
        _logDir = logDir;
        try
        {
            Directory.CreateDirectory(_logDir);
        }
        catch
        {
            // Filesystem unavailable — WriteLine() below still no-ops safely.
        }
    }

    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new FileLogger(name, WriteLine));

    /// <summary>
    /// Loggers already handed out keep the WriteLine delegate, so they keep writing after the cache
    /// is cleared.
    /// </summary>
    public void Dispose() => _loggers.Clear();

    private void WriteLine(string line)
    {
        // A null or empty directory turns every write into a no-op.
        if (string.IsNullOrEmpty(_logDir)) return;
        // The date is read on every write, so an entry logged just after midnight goes into the
        // next day's file with no rollover step.
        var path = Path.Combine(_logDir, $"clinic-{ClinicClock.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");
        try
        {
            // One lock for all categories keeps concurrent lines from interleaving in the shared
            // file.
            lock (_writeLock)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
            // Never let logging itself propagate an exception into app code
            // (disk full, permission, path null …) — that would defeat the purpose.
        }
    }
}

internal sealed class FileLogger : ILogger
{
    private readonly string _category;
    private readonly Action<string> _writeLine;

    public FileLogger(string category, Action<string> writeLine)
    {
        _category = category;
        _writeLine = writeLine;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Trace and Debug are dropped, so only Information and above reach the file.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var message = formatter(state, exception);
        var level = logLevel switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };

        var line = $"[{ClinicClock.Now:HH:mm:ss.fff} {level}] {ShortCategory(_category)}: {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + "  " + exception.GetType().Name + ": " + exception.Message;
            if (exception.StackTrace is not null)
            {
                // Each newline in the stack trace gains two spaces, so every frame is indented
                // under the entry.
                line += Environment.NewLine + "  " + exception.StackTrace.Replace("\n", "\n  ");
            }
        }

        _writeLine(line);
    }

    /// <summary>
    /// Trailing segment after the last dot: "ClinicManager.App.Services.ToastService" gives
    /// "ToastService". A name with no dot, or one ending in a dot, comes back unchanged.
    /// </summary>
    private static string ShortCategory(string fullName)
    {
        var dot = fullName.LastIndexOf('.');
        return dot >= 0 && dot < fullName.Length - 1 ? fullName[(dot + 1)..] : fullName;
    }
}
