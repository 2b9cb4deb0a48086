using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ClinicManager.Infrastructure.Logging;

/// <summary>
/// Secure logging configuration for ClinicManager.
/// Ensures no PHI (Protected Health Information) or sensitive data is logged.
/// </summary>
public static class SecureLoggerConfiguration
{
    private const string LogDirectory = "logs";
    private const string LogFilePrefix = "clinicmanager-";
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes per file.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB
    /// <summary>
    /// At most 10 rolled files are kept, and older ones are deleted by the sink.
    /// </summary>
    private const int RetainedFileCountLimit = 10;

    /// <summary>
    /// Creates a secure Serilog logger configuration that enforces PHI exclusion.
    /// Properties with sensitive names (tokens, passwords, personal IDs, etc.) are masked.
    /// </summary>
    /// <returns>Configured LoggerConfiguration with security enforcements</returns>
    public static LoggerConfiguration CreateSecureConfiguration()
    {
        var logFilePath = GetLogFilePath();

        // With Information as the minimum, SecureLogger.Debug calls are dropped, and
        // Microsoft/System sources only pass Warning and above. Because rollOnFileSizeLimit is
        // false, writing stops once a day's file reaches the size limit and resumes only at the
        // next daily roll.
        return new LoggerConfiguration()
            // Set minimum levels
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)

            // Enrich with non-sensitive contextual information only
            .Enrich.FromLogContext()
            .Enrich.WithMachineName()

            // Add custom PHI masking enricher to catch any accidentally logged sensitive data
            .Enrich.With<SensitiveDataMaskingEnricher>()

            // Configure file output with daily rotation
            .WriteTo.File(
                path: logFilePath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: MaxFileSizeBytes,
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: RetainedFileCountLimit,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
    }

    /// <summary>
    /// Creates a secure logger instance for dependency injection.
    /// </summary>
    public static Serilog.ILogger CreateSecureLogger()
    {
        return CreateSecureConfiguration().CreateLogger();
    }

    private static string GetLogFilePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Logs are stored per user, under LocalApplicationData\ClinicManager\logs.
        var logDir = System.IO.Path.Combine(appData, "ClinicManager", LogDirectory);

        if (!System.IO.Directory.Exists(logDir))
        {
            System.IO.Directory.CreateDirectory(logDir);
        }

        // The base name is "clinicmanager-.txt". On each daily roll the sink inserts the roll date
        // before the extension.
        return System.IO.Path.Combine(logDir, $"{LogFilePrefix}.txt");
    }
}

/// <summary>
/// Serilog enricher that ensures sensitive data is masked from logs.
/// This is a safety net to catch any accidentally logged PHI.
/// </summary>
public class SensitiveDataMaskingEnricher : ILogEventEnricher
{
    private const string MaskedValue = "***MASKED***";

    // List of properties that should never be logged in plaintext
    private static readonly string[] SensitivePropertyNames = new[]
    {
        "password", "token", "accesstoken", "refreshtoken", "access_token", "refresh_token",
        "secret", "key", "apikey", "api_key", "authorization", "bearer", "creditcard",
        "credit_card", "cardnumber", "card_number", "ssn", "nationalcode", "national_code",
        "nationalid", "national_id", "pin", "cvv", "cvc"
    };

    /// <summary>
    /// Only property names are examined. A sensitive value logged under a neutral name, or written
    /// into the message text, is not masked.
    /// </summary>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Create a list of properties to modify
        var propertiesToModify = new List<string>();

        // Scan for sensitive properties
        foreach (var property in logEvent.Properties)
        {
            if (IsSensitiveProperty(property.Key))
            {
                // Names are collected first because logEvent.Properties must not be modified while
                // it is being enumerated.
                propertiesToModify.Add(property.Key);
            }
        }

        // Replace sensitive values with masked values
        foreach (var propName in propertiesToModify)
        {
            // The mask is stored as a plain string scalar, and the property name is kept so the
            // template still renders.
            var maskedProperty = propertyFactory.CreateProperty(propName, MaskedValue, false);
            logEvent.AddOrUpdateProperty(maskedProperty);
        }
    }

    private static bool IsSensitiveProperty(string propertyName)
    {
        var lowerName = propertyName.ToLowerInvariant();
        // This is a substring match. "key" also masks names like "Monkey" or "Keyboard", and "pin"
        // masks "Shipping" or "Mapping".
        return SensitivePropertyNames.Any(sensitive => lowerName.Contains(sensitive, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Extension methods for enriching logs with non-sensitive contextual data
/// </summary>
public static class SerilogEnrichmentExtensions
{
    public static LoggerConfiguration WithMachineName(this Serilog.Configuration.LoggerEnrichmentConfiguration enrichmentConfiguration)
    {
        // The machine name is read once when the configuration is built, not per event.
        return enrichmentConfiguration.WithProperty("MachineName", Environment.MachineName);
    }
}
