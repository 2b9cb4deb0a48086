/*
 * Describes results and failures of assistant operations and maps the app's help page keys onto a
 * fixed set of lowercase page names. The mapper prefers a caller's override page, then the
 * optional held-changes key, then a fixed switch, falling back to "other".
 */
using System.Net;
using ClinicManager.Core.Help;

namespace ClinicManager.Core.Models;

public sealed class AssistantAttachmentValidationResult
{
    public bool IsValid { get; init; }
    public string? ErrorMessage { get; init; }

    public static AssistantAttachmentValidationResult Ok() => new() { IsValid = true };
    public static AssistantAttachmentValidationResult Fail(string message) =>
        new() { IsValid = false, ErrorMessage = message };
}

public sealed class AssistantApiException : Exception
{
    public HttpStatusCode? StatusCode { get; }
    public bool IsNetworkError { get; }

    public AssistantApiException(string message, HttpStatusCode? statusCode = null, bool isNetworkError = false, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        IsNetworkError = isNetworkError;
    }

    /// <summary>
    /// False when no status was recorded, as for network errors.
    /// </summary>
    public bool IsUnauthorizedOrForbidden =>
        StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

public static class AssistantPageMapper
{
    /// <summary>
    /// Parsed by name, so it is null when the enum has no such member, and the check below then
    /// never matches.
    /// </summary>
    private static readonly HelpPageKey? HeldChangesPage =
        Enum.TryParse<HelpPageKey>("HeldChanges", out var result) ? result : null;

    public static string Map(HelpPageKey pageKey, string? overridePage = null)
    {
        if (!string.IsNullOrWhiteSpace(overridePage))
        {
            // The override is trimmed and compared case-insensitively, so " Calendar " yields
            // "calendar", while any unlisted name yields "other".
            return overridePage.Trim().ToLowerInvariant() switch
            {
                "home" or "sync" or "help" or "appointments" or "calendar"
                    or "sessions" or "payments" or "settings" or "financial" or "clients"
                    => overridePage.Trim().ToLowerInvariant(),
                _ => "other"
            };
        }

        if (pageKey == HeldChangesPage)
        {
            return "sync";
        }

        // Several keys share a page: ClinicalFiles maps to clients, and Packages and Debtors map
        // to payments.
        return pageKey switch
        {
            HelpPageKey.Dashboard => "home",
            HelpPageKey.Clients => "clients",
            HelpPageKey.ClinicalFiles => "clients",
            HelpPageKey.Sessions => "sessions",
            HelpPageKey.Calendar => "calendar",
            HelpPageKey.Packages => "payments",
            HelpPageKey.Debtors => "payments",
            HelpPageKey.Financial => "financial",
            HelpPageKey.FinanceFaq => "financial",
            HelpPageKey.Settings => "settings",
            _ => "other"
        };
    }
}
