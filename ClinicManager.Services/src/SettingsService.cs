using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;

namespace ClinicManager.Services;

/// <summary>
/// Keeps the application settings as one JSON file in the clinic workspace folder. A missing or
/// unreadable file gives the defaults.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string? _filePath;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SettingsService(string? filePath = null) => _filePath = filePath;

    private string FilePath => _filePath ?? Path.Combine(ClinicWorkspace.Root!, "settings.json");

    public async Task<AppSettings> LoadAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            await using var stream = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
        finally { _lock.Release(); }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the file and moved over it, so a crash never leaves half a file.
            var temp = FilePath + ".tmp";
            await using (var stream = File.Create(temp))
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
            File.Move(temp, FilePath, true);
        }
        finally { _lock.Release(); }
    }
}
