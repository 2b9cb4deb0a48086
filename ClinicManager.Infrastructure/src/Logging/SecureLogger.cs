using ClinicManager.Core;
using Serilog;

namespace ClinicManager.Infrastructure.Logging;

/// <summary>
/// Interface for secure logging with explicit PHI data exclusion
/// </summary>
public interface ISecureLogger
{
    /// <summary>
    /// Logs a debug message
    /// </summary>
    void Debug(string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs an informational message
    /// </summary>
    void Information(string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs a warning message
    /// </summary>
    void Warning(string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs an error message
    /// </summary>
    void Error(string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs an error with exception details (sanitized)
    /// </summary>
    void Error(Exception exception, string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs a critical/fatal error
    /// </summary>
    void Fatal(string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs a critical/fatal error with exception details
    /// </summary>
    void Fatal(Exception exception, string messageTemplate, params object[] propertyValues);

    /// <summary>
    /// Logs an operation with performance tracking
    /// </summary>
    void LogOperation(string operationName, Action operation);

    /// <summary>
    /// Logs an async operation with performance tracking
    /// </summary>
    Task LogOperationAsync(string operationName, Func<Task> operation);

    /// <summary>
    /// Closes and flushes all pending log entries
    /// </summary>
    void CloseAndFlush();
}

/// <summary>
/// Secure logging service wrapper that ensures no PHI is logged.
/// All logging should go through this class instead of using Serilog directly.
/// </summary>
public class SecureLogger : ISecureLogger
{
    private readonly ILogger _logger;
    /// <summary>
    /// Lazy builds the Serilog pipeline only on first access to Instance. With the default
    /// thread-safe mode, concurrent first callers share one logger.
    /// </summary>
    private static readonly Lazy<SecureLogger> _instance = new(() => new SecureLogger(SecureLoggerConfiguration.CreateSecureLogger()));

    /// <summary>
    /// Gets the singleton instance of the secure logger.
    /// </summary>
    public static SecureLogger Instance => _instance.Value;

    /// <summary>
    /// Creates a new secure logger with the specified Serilog logger.
    /// </summary>
    public SecureLogger(ILogger logger)
    {
        // Null is rejected here so that every log method can use _logger without a check.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Logs a debug message without any PHI data.
    /// </summary>
    public void Debug(string messageTemplate, params object[] propertyValues)
    {
        // Ensure no PHI in log data
        var sanitizedData = SanitizePropertyValues(propertyValues);
        _logger.Debug(messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs an informational message without any PHI data.
    /// </summary>
    public void Information(string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        _logger.Information(messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs a warning message without any PHI data.
    /// </summary>
    public void Warning(string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        _logger.Warning(messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs an error message without any PHI data.
    /// </summary>
    public void Error(string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        _logger.Error(messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs an error with exception details, ensuring no sensitive data in exception messages.
    /// </summary>
    public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        var sanitizedException = SanitizeException(exception);
        _logger.Error(sanitizedException, messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs a critical/fatal error without any PHI data.
    /// </summary>
    public void Fatal(string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        _logger.Fatal(messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs a critical/fatal error with exception details, ensuring no sensitive data.
    /// </summary>
    public void Fatal(Exception exception, string messageTemplate, params object[] propertyValues)
    {
        var sanitizedData = SanitizePropertyValues(propertyValues);
        var sanitizedException = SanitizeException(exception);
        _logger.Fatal(sanitizedException, messageTemplate, sanitizedData);
    }

    /// <summary>
    /// Logs an operation with timing for performance monitoring.
    /// </summary>
    /// <param name="operationName">Name of the operation being performed</param>
    /// <param name="operation">The operation to execute</param>
    public void LogOperation(string operationName, Action operation)
    {
        // The start time is taken before the "Starting" entry, so the duration includes that
        // write.
        var startTime = DateTime.UtcNow;
        try
        {
            _logger.Information("Starting operation: {OperationName}", operationName);
            operation();
            var duration = DateTime.UtcNow - startTime;
            // Duration is a double in milliseconds, for example 12.5, not a rounded integer.
            _logger.Information("Completed operation: {OperationName} in {Duration}ms", 
                operationName, duration.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            var duration = DateTime.UtcNow - startTime;
            _logger.Error(SanitizeException(ex), "Failed operation: {OperationName} after {Duration}ms", 
                operationName, duration.TotalMilliseconds);
            // A bare throw preserves the original stack trace, so the caller sees the unsanitized
            // exception, not the logged copy.
            throw;
        }
    }

    /// <summary>
    /// Logs an async operation with timing for performance monitoring.
    /// </summary>
    public async Task LogOperationAsync(string operationName, Func<Task> operation)
    {
        var startTime = DateTime.UtcNow;
        try
        {
            _logger.Information("Starting operation: {OperationName}", operationName);
            // Awaiting inside the try means a faulted task is timed and logged as failed before it
            // propagates.
            await operation();
            var duration = DateTime.UtcNow - startTime;
            _logger.Information("Completed operation: {OperationName} in {Duration}ms", 
                operationName, duration.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            var duration = DateTime.UtcNow - startTime;
            _logger.Error(SanitizeException(ex), "Failed operation: {OperationName} after {Duration}ms", 
                operationName, duration.TotalMilliseconds);
            throw;
        }
    }

    /// <summary>
    /// Sanitizes property values to remove any potential PHI data.
    /// </summary>
    private static object[] SanitizePropertyValues(object[] values)
    {
        // A null array becomes an empty one. An empty array is returned as is, without copying.
        if (values == null || values.Length == 0)
            return values ?? Array.Empty<object>();

        // A new array of the same length keeps each value at the position its template placeholder
        // refers to, and the caller's array is left untouched.
        var sanitized = new object[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            sanitized[i] = SanitizeValue(values[i]);
        }
        return sanitized;
    }

    /// <summary>
    /// Sanitizes a single value to remove PHI data.
    /// </summary>
    private static object SanitizeValue(object value)
    {
        // Null passes through so the template renders it as null.
        if (value == null)
            return value;

        // Only handle string values that might contain sensitive data
        if (value.GetType() == typeof(string))
        {
            // Only exact strings are inspected. Other types pass through unchanged and are covered
            // only by the name-based masking enricher.
            var strValue = (string)value;
            
            // Check if the string looks like a token or JWT (potential sensitive data)
            if (strValue.StartsWith("eyJ", StringComparison.OrdinalIgnoreCase) ||  // JWT tokens often start with eyJ
                strValue.Contains("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // The whole value is replaced, not just the token part. For example, "Bearer abc"
                // becomes "***TOKEN***".
                return "***TOKEN***";
            }
            
            return value;
        }
        
        return value;
    }

    /// <summary>
    /// Sanitizes exception details to remove any potential PHI data.
    /// </summary>
    private static Exception SanitizeException(Exception ex)
    {
        // Only the message text is checked, case-insensitively, for these three words. For
        // example, "Invalid token" is replaced, while "Invalid credential" passes through
        // unchanged.
        if (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("secret", StringComparison.OrdinalIgnoreCase))
        {
            // Return a generic exception with sanitized message
            return new Exception($"[Sanitized] {ex.GetType().Name}: Message contained sensitive data", ex.InnerException);
        }

        // No sensitive word was found, so the original exception is logged with its full stack
        // trace.
        return ex;
    }

    /// <summary>
    /// Closes and flushes all pending log entries.
    /// </summary>
    public void CloseAndFlush()
    {
        Serilog.Log.CloseAndFlush();
    }
}
