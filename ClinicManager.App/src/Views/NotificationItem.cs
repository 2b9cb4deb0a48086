namespace ClinicManager.App.Views;

/// <summary>One row of the main window's notification panel, built from a server notification.</summary>
public class NotificationItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>"warning", "error", "success"; anything else is shown as information.</summary>
    public string Type { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public bool IsImportant { get; set; }
    public string Time { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public AppPage? ActionPage { get; set; }
    public string? RelatedEntityType { get; set; }
    public int? RelatedEntityId { get; set; }

    /// <summary>Segoe MDL2 glyph for the type, the same ones the notification detail dialog shows.</summary>
    public string Icon => Type switch
    {
        "warning" => "\uE7BA",
        "error" => "\uEA39",
        "success" => "\uE73E",
        _ => "\uE7E7",
    };
}
