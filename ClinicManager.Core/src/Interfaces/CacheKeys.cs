/*
 * Builds the string keys that name cached entries, and CachePolicies pairs kinds of data with
 * expiry spans. Constants name shared collections. Methods build per-entity keys by appending ids,
 * dates or lowercased queries to fixed prefixes, so entries of one kind share a common string
 * start. Expiry spans run from one hour for static data down to thirty seconds for search results.
 */
using System;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Common cache keys
/// </summary>
public static class CacheKeys
{
    // Static/lookup data
    public const string Therapists = "therapists:all";
    public const string Rooms = "rooms:all";
    public const string ActiveRooms = "rooms:active";
    
    // Per-entity keys
    public const string ClientPrefix = "client:";
    /// <summary>
    /// ClientById, ClientByPhone and ClientStats all begin with ClientPrefix. ClientsByTherapist
    /// begins with "clients:" and so does not.
    /// </summary>
    public const string AppointmentPrefix = "appointments:";
    public const string SessionPrefix = "sessions:";
    public const string SearchPrefix = "search:";
    
    // Methods for generating specific keys
    public static string TherapistById(Guid id) => $"therapist:{id}";
    public static string RoomById(int id) => $"room:{id}";
    public static string ClientById(int id) => $"client:{id}";
    public static string ClientByPhone(string phone) => $"client:phone:{phone}";
    public static string ClientStats(int id) => $"client:stats:{id}";
    public static string ClientsByTherapist(int therapistId) => $"clients:therapist:{therapistId}";
    
    /// <summary>
    /// With therapist 7 this yields "appointments:today:7", and with null it yields
    /// "appointments:today", so both forms start with AppointmentPrefix.
    /// </summary>
    public static string TodayAppointments(int? therapistId = null) => 
        therapistId.HasValue ? $"appointments:today:{therapistId}" : AppointmentPrefix + "today";
    
    public static string TodaySessions(int? therapistId = null) => 
        therapistId.HasValue ? $"sessions:today:{therapistId}" : SessionPrefix + "today";
    
    /// <summary>
    /// The date is formatted with the invariant culture as yyyy-MM-dd, so the key ignores the time
    /// of day and does not change with the thread's culture.
    /// </summary>
    public static string AppointmentsByDate(DateTime date) => 
        AppointmentPrefix + "date:" + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string SessionsByDate(DateTime date) =>
        SessionPrefix + "date:" + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    
    public static string DashboardByTherapist(int therapistId) => $"dashboard:therapist:{therapistId}";
    
    /// <summary>
    /// The query is lowercased with the current culture, so "Ali" and "ali" share one key; a null
    /// query throws.
    /// </summary>
    public static string SearchClients(string query) => $"{SearchPrefix}clients:{query.ToLower()}";
    public static string SearchAppointments(string query) => $"{SearchPrefix}appointments:{query.ToLower()}";
    public static string SearchSessions(string query) => $"{SearchPrefix}sessions:{query.ToLower()}";
    
    /// <summary>
    /// This key and DashboardByTherapist both start with "dashboard:" but name separate entries.
    /// </summary>
    public const string Dashboard = "dashboard:main";
    public static string CurrentUser(int userId) => $"user:current:{userId}";
    public static string UserSettings(int userId) => $"user:settings:{userId}";
}

/// <summary>
/// Cache expiration policies
/// </summary>
public static class CachePolicies
{
    /// <summary>
    /// Static data (therapists, rooms) - 1 hour
    /// </summary>
    public static readonly TimeSpan Static = TimeSpan.FromHours(1);
    
    /// <summary>
    /// Dynamic data - 5 minutes
    /// </summary>
    public static readonly TimeSpan Dynamic = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Very dynamic data - 1 minute
    /// </summary>
    public static readonly TimeSpan VeryDynamic = TimeSpan.FromMinutes(1);
    
    /// <summary>
    /// Search results - 30 seconds
    /// </summary>
    public static readonly TimeSpan SearchResults = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Dashboard data - 5 minutes
    /// </summary>
    public static readonly TimeSpan Dashboard = TimeSpan.FromMinutes(5);
}
