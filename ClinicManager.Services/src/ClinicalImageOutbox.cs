/*
 * Keeps each user's pending image edits and cached image lists as encrypted JSON files in a folder
 * beside the database file, one folder per clinic and user. Every write goes through a temp file
 * that is then moved over the target. Reads decrypt, deserialize and check that each edit belongs
 * to the requesting user.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ClinicManager.Services;

// Local encrypted crash-safe image mutation queue. Raw bytes are stored only after encryption.
public sealed class ClinicalImageOutbox(IDbContextFactory<ClinicDbContext> factory, IEncryptionService encryption)
{
    /// <summary>
    /// A single-permit lock that this class never takes itself.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>
    /// An edit with no Bytes is a removal.
    /// </summary>
    internal sealed record Edit(Guid Id, int ClinicId, int ActorId, Guid Client, Guid? Session,
        int? SessionVersion, ClinicalImageItem? Image, byte[]? Bytes, DateTime CreatedAt, string? Error = null)
    { public bool IsRemoval => Bytes is null; }

    private string DirectoryFor(User user)
    {
        using var c = factory.CreateDbContext();
        var db = c.Database.GetDbConnection().DataSource;
        // An in-memory or unnamed database has no folder to put the queue beside, so this throws
        // rather than picking another place.
        if (string.IsNullOrEmpty(db) || db == ":memory:") throw new InvalidOperationException("محل ذخیره امن تصویر پیدا نشد.");
        // For example, clinic 3 and user 7 use the folder "clinical-image-outbox/3-7".
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db))!, "clinical-image-outbox", FormattableString.Invariant($"{user.ClinicId}-{user.Id}"));
    }

    private string EditPath(User user, Guid id) => Path.Combine(DirectoryFor(user), $"{id:N}.edit");

    /// <summary>
    /// When session is null it formats as empty, which gives "{client}-.list".
    /// </summary>
    private string ListPath(User user, Guid client, Guid? session) => Path.Combine(DirectoryFor(user), $"{client:N}-{session:N}.list");

    internal async Task<IReadOnlyList<Edit>> ReadAsync(User user)
    {
        var dir = DirectoryFor(user);
        if (!Directory.Exists(dir)) return [];
        var result = new List<Edit>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.edit"))
        {
            var edit = await ReadAsync<Edit>(file);
            // An edit whose clinic, actor or file name does not match its contents makes the whole
            // read fail.
            if (edit is null || edit.ClinicId != user.ClinicId || edit.ActorId != user.Id ||
                file != EditPath(user, edit.Id)) throw new InvalidOperationException("صف امن تصاویر این حساب قابل خواندن نیست.");
            result.Add(edit);
        }
        // Sorting by Id as well keeps edits with equal timestamps in a fixed order.
        return result.OrderBy(edit => edit.CreatedAt).ThenBy(edit => edit.Id).ToList();
    }

    internal Task SaveAsync(User user, Edit edit) => WriteAsync(EditPath(user, edit.Id), edit);

    internal void Remove(User user, Guid id) => File.Delete(EditPath(user, id));

    internal Task<List<ClinicalImageItem>?> ReadListAsync(User user, Guid client, Guid? session)
        => ReadAsync<List<ClinicalImageItem>>(ListPath(user, client, session));

    internal Task SaveListAsync(User user, Guid client, Guid? session, List<ClinicalImageItem> rows)
        => WriteAsync(ListPath(user, client, session), rows);

    internal void InvalidateLists(User user, Guid client)
    {
        var dir = DirectoryFor(user);
        if (!Directory.Exists(dir)) return;
        // Removes the cached lists for every session of this client.
        foreach (var file in Directory.EnumerateFiles(dir, $"{client:N}-*.list")) File.Delete(file);
    }

    private async Task<T?> ReadAsync<T>(string path) where T : class
    {
        // A missing file gives null, not an error.
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<T>(encryption.Decrypt(await File.ReadAllTextAsync(path)));
    }

    private async Task WriteAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps concurrent writers from sharing a temp file.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, encryption.Encrypt(JsonSerializer.Serialize(value)));
            // The move replaces the target in one step, so a crash leaves either the old file or
            // the new one.
            File.Move(tmp, path, overwrite: true);
        }
        finally { File.Delete(tmp); }
    }
}
