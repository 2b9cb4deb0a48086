/*
 * Builds the text shown in a sync-conflict dialog and sends the user's choice of resolution to the
 * offline-first service. The constructor formats the conflict once: it produces an entity label, a
 * list of conflicting fields, and local and server value summaries. All of these are limited to
 * the conflicting fields. The three commands share one guarded path that resolves the conflict,
 * stores the choice and then asks the dialog to close.
 */
using System.Text;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClinicManager.App.ViewModels;

/// <summary>
/// Conflict resolution dialog view model.
/// Provides 3 strategies: keep local, keep server, or merge.
/// </summary>
public partial class ConflictResolutionViewModel : ObservableObject
{
    private readonly IOfflineFirstService _offlineFirst;
    private readonly SyncConflict _conflict;

    [ObservableProperty]
    private string _entityTypeDisplay = string.Empty;

    [ObservableProperty]
    private string _conflictingFieldsDisplay = string.Empty;

    [ObservableProperty]
    private string _localDisplay = string.Empty;

    [ObservableProperty]
    private string _serverDisplay = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The resolution the caller picked, available after CloseRequested fires.
    /// </summary>
    public ConflictResolution? SelectedResolution { get; private set; }

    /// <summary>Raised to close the dialog.</summary>
    public event EventHandler<bool>? CloseRequested;

    public ConflictResolutionViewModel(
        IOfflineFirstService offlineFirst,
        SyncConflict conflict)
    {
        _offlineFirst = offlineFirst;
        _conflict = conflict;

        EntityTypeDisplay = TranslateEntity(conflict.EntityType);

        // The field text is split on commas, trimmed, and empty entries are dropped, so "Title,
        // ,Notes" becomes ["Title","Notes"].
        var fields = (conflict.ConflictingFields ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .Where(f => f.Length > 0)
            .ToList();
        ConflictingFieldsDisplay = string.Join("، ", fields);

        // Both sides are formatted with the same field list, so their lines appear in the same
        // order.
        LocalDisplay = FormatSide(conflict.LocalDataJson, fields);
        ServerDisplay = FormatSide(conflict.ServerDataJson, fields);
    }

    [RelayCommand]
    private Task KeepLocalAsync() => ResolveAsync(ConflictResolution.KeepLocal);

    [RelayCommand]
    private Task KeepServerAsync() => ResolveAsync(ConflictResolution.KeepServer);

    [RelayCommand]
    private Task MergeAsync() => ResolveAsync(ConflictResolution.Merge);

    private async Task ResolveAsync(ConflictResolution resolution)
    {
        // IsBusy blocks repeated clicks while a resolution call is still running.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // If this call throws, SelectedResolution is not set, CloseRequested does not fire,
            // and the exception reaches the command.
            await _offlineFirst.ResolveConflictAsync(_conflict.Id, resolution);
            SelectedResolution = resolution;
            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Entity types that are not listed are shown by their raw name.
    /// </summary>
    private static string TranslateEntity(string entityType) => entityType switch
    {
        "Session" => "جلسه",
        "SessionNote" => "یادداشت جلسه",
        "Client" => "مراجع",
        "Appointment" => "نوبت",
        _ => entityType
    };

    private static string FormatSide(string json, List<string> fields)
    {
        // Blank, malformed or null-deserializing JSON all give an empty summary rather than an
        // error.
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        Dictionary<string, JsonElement>? raw;
        try
        {
            raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
        }
        catch
        {
            return string.Empty;
        }
        if (raw == null)
            return string.Empty;

        var sb = new StringBuilder();
        // Lowercasing the keys makes field lookup case-insensitive, so the field "title" matches
        // the JSON key "Title".
        var rawLower = raw.ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => kv.Value);
        foreach (var field in fields)
        {
            if (rawLower.TryGetValue(field.ToLowerInvariant(), out var value))
            {
                // String values are shown without quotes, and other kinds use the element's own
                // text form. For example, {"Title":"A","Price":5} with the fields [Title, Price]
                // gives "Title: A" and "Price: 5".
                var text = value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : value.ToString();
                sb.AppendLine($"{field}: {text}");
            }
        }
        // TrimEnd removes the newline left after the last line. Fields missing from the JSON are
        // skipped.
        return sb.ToString().TrimEnd();
    }
}
