/*
 * Static shortcuts over the configuration and version values. Every property reads
 * AppConfiguration.Instance anew, so the first access loads the file and later reads reflect
 * Reload, with nothing cached here. AppName and CompanyName are constants, copied into calling
 * code at compile time.
 */
namespace ClinicManager.Core.Configuration;

public static class AppSettings
{
    public const string AppName = "lanneza - مدیریت کلینیک";
    public const string CompanyName = "Renmeren";

    /// <summary>
    /// The first touch of any of these properties triggers the file load, including its fallback to
    /// defaults.
    /// </summary>
    public static string ApiBaseUrl => AppConfiguration.Instance.Api.BaseUrl;
    public static string UpdateServerUrl => AppConfiguration.Instance.Update.ServerUrl;
    public static string WebsiteUrl => AppConfiguration.Instance.Website.Url;
    public static string UpdateDownloadUrl => AppConfiguration.Instance.Update.DownloadUrl;
    public static string AppVersion => AppInfo.Version;

    public static int SyncIntervalMs => AppConfiguration.Instance.Sync.IntervalMs;
    public static int ConnectionCheckIntervalMs => AppConfiguration.Instance.Sync.ConnectionCheckIntervalMs;
    public static int ApiTimeoutSeconds => AppConfiguration.Instance.Api.TimeoutSeconds;
    public static int TrialDurationHours => AppConfiguration.Instance.Trial.DurationHours;

    /// <summary>
    /// A percentage figure, 30 by default, which ClinicOptions also exposes as the therapist clinic
    /// share.
    /// </summary>
    public static decimal DefaultCommissionPercent => AppConfiguration.Instance.Clinic.DefaultCommissionPercent;
    public static int DefaultSessionDurationMinutes => AppConfiguration.Instance.Clinic.DefaultSessionDurationMinutes;
    public static int ClinicOpenHour => AppConfiguration.Instance.Clinic.OpenHour;
    public static int ClinicCloseHour => AppConfiguration.Instance.Clinic.CloseHour;

    public static int DefaultPageSize => AppConfiguration.Instance.UI.DefaultPageSize;
    public static int MaxItemsInMemory => AppConfiguration.Instance.UI.MaxItemsInMemory;

    public static string SupportPhone => AppConfiguration.Instance.Support.Phone;
    public static string SupportEmail => AppConfiguration.Instance.Support.Email;
}
