namespace ClinicManager.App.ViewModels;

/// <summary>
/// What a single row in the global search results represents.
/// </summary>
public enum SearchResultType
{
    /// <summary>
    /// Reordering members changes their underlying values.
    /// </summary>
    Header,
    Client,
    Appointment,
    Session,
    Payment,
    Command,
}
