/*
 * Builds one process-wide settings object from appsettings.json in the application base directory,
 * created lazily on the first read of Instance. Each settings group starts with built-in defaults,
 * so keys absent from the file keep them, and a missing, unreadable or malformed file gives an
 * all-default object instead of an exception. Reload swaps in a freshly loaded object under the
 * same lock, and code holding the old object keeps its old values.
 */
using System.IO;
using System.Text.Json;

namespace ClinicManager.Core.Configuration;


public class AppConfiguration
{
    private static AppConfiguration? _instance;
    private static readonly object _lock = new();

    public static AppConfiguration Instance
    {
        get
        {
            // The unlocked check skips locking on every read once loaded; the ??= inside the lock
            // keeps two racing first readers from loading twice.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= Load();
                }
            }
            return _instance;
        }
    }

    private static AppConfiguration Load()
    {
        // Case-insensitive names let keys such as "api" or "timeoutSeconds" bind to Api and
        // TimeoutSeconds.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;

        try
        {
            var config = new AppConfiguration();
            var appSettingsPath = Path.Combine(baseDir, "appsettings.json");

            if (File.Exists(appSettingsPath))
            {
                var json = File.ReadAllText(appSettingsPath);
                // A file holding just the JSON literal null deserializes to null, which is
                // replaced by defaults.
                config = JsonSerializer.Deserialize<AppConfiguration>(json, options) ?? new AppConfiguration();
            }

            return config;
        }
        catch (Exception)
        {
            // Every exception is swallowed and nothing records it, so a broken file looks the same
            // as defaults.
            return new AppConfiguration();
        }
    }

    public static void Reload()
    {
        lock (_lock)
        {
            _instance = Load();
        }
    }

    public ApiSettings Api { get; set; } = new();
    public UpdateSettings Update { get; set; } = new();
    public WebsiteSettings Website { get; set; } = new();
    public SupportSettings Support { get; set; } = new();
    public SyncSettings Sync { get; set; } = new();
    public TrialSettings Trial { get; set; } = new();
    public ClinicSettings Clinic { get; set; } = new();
    public UISettings UI { get; set; } = new();
}

public class ApiSettings
{
    public string BaseUrl { get; set; } = "https://backend.renmeren.example/api/v1";
    public int TimeoutSeconds { get; set; } = 30;
}

public class UpdateSettings
{
    public string ServerUrl { get; set; } = "https://renmeren.example/api/v1/version";
    public string DownloadUrl { get; set; } = "https://renmeren.example/downloads";
}

public class WebsiteSettings
{
    public string Url { get; set; } = "https://renmeren.example";
}

public class SupportSettings
{
    public string Phone { get; set; } = "02100000000";
    public string Email { get; set; } = "support@renmeren.example";
}

public class SyncSettings
{
    /// <summary>
    /// 300000 ms is five minutes; 30000 ms is thirty seconds.
    /// </summary>
    public int IntervalMs { get; set; } = 300000;
    public int ConnectionCheckIntervalMs { get; set; } = 30000;
}

public class TrialSettings
{
    /// <summary>
    /// 168 hours is seven days.
    /// </summary>
    public int DurationHours { get; set; } = 168;
}

public class ClinicSettings
{
    public decimal DefaultCommissionPercent { get; set; } = 30;
    public int DefaultSessionDurationMinutes { get; set; } = 45;
    public int OpenHour { get; set; } = 9;
    public int CloseHour { get; set; } = 21;
}

public class UISettings
{
    public int DefaultPageSize { get; set; } = 20;
    public int MaxItemsInMemory { get; set; } = 500;
}
