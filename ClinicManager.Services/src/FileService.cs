/*
 * Copies user-chosen files into a document tree rooted at a configured folder or at the
 * workspace's Documents folder, and opens files or folders with the operating system shell. The
 * folder getters create any missing directories each time they run. A therapist document is stored
 * in two steps: the file is copied first, then its database row and, when an offline service is
 * present, a sync queue entry are saved through the write gate in one SaveChanges; if that step
 * fails the copy is deleted again. Deleting a therapist document marks the row deleted, queues
 * that change and then removes the file.
 */
using System.Diagnostics;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// Stores documents under Documents/{category}/{subFolder} in the clinic workspace folder and
/// records therapist documents in the local database.
/// </summary>
public sealed class FileService : IFileService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IDbWriteGate _writeGate;
    private readonly IOfflineFirstService? _offlineFirst;
    /// <summary>
    /// When null, the root comes from ClinicWorkspace.Root on each call.
    /// </summary>
    private readonly string? _documentsRoot;

    public FileService(IDbContextFactory<ClinicDbContext> dbFactory, IDbWriteGate writeGate,
        IOfflineFirstService? offlineFirst = null, string? documentsRoot = null)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _offlineFirst = offlineFirst;
        _documentsRoot = documentsRoot;
    }

    public string GetDocumentsFolder()
    {
        // CreateDirectory does nothing for a folder that already exists, so callers can call this
        // repeatedly.
        var folder = _documentsRoot ?? Path.Combine(ClinicWorkspace.Root!, "Documents");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetCategoryFolder(string category)
    {
        var folder = Path.Combine(GetDocumentsFolder(), category);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public async Task<string> SaveFileAsync(string sourceFilePath, string category, string subFolder, string? fileName = null)
    {
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("فایل انتخاب‌شده یافت نشد.", sourceFilePath);
        var folder = Path.Combine(GetCategoryFolder(category), subFolder);
        Directory.CreateDirectory(folder);
        // Without a name the stored copy gets a fresh one, so two uploads never overwrite each other.
        var name = string.IsNullOrWhiteSpace(fileName)
            ? $"{Guid.NewGuid():N}{Path.GetExtension(sourceFilePath)}"
            : Path.GetFileName(fileName);
        var target = Path.Combine(folder, name);
        // Both streams are disposed before the path is returned, so the stored copy is closed and
        // complete when the caller gets it.
        await using (var source = File.OpenRead(sourceFilePath))
        await using (var destination = File.Create(target))
            await source.CopyToAsync(destination);
        return target;
    }

    public Task<bool> DeleteFileAsync(string filePath)
    {
        // A missing file gives false rather than an exception.
        if (!File.Exists(filePath)) return Task.FromResult(false);
        File.Delete(filePath);
        return Task.FromResult(true);
    }

    /// <summary>
    /// A blank path answers false without touching the file system.
    /// </summary>
    public bool FileExists(string filePath) => !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);

    public FileInfo GetFileInfo(string filePath) => new(filePath);

    public void OpenFile(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("فایل یافت نشد.", filePath);
        // UseShellExecute lets the operating system open the file with its associated program.
        Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
    }

    public void OpenFolder(string filePath)
    {
        // Either a folder or a file path is accepted; for a file, its containing folder is opened.
        var folder = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            throw new DirectoryNotFoundException("پوشه یافت نشد.");
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    public async Task<List<TherapistDocument>> GetTherapistDocumentsAsync(int therapistId)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Soft-deleted rows are left out, and the newest upload comes first.
        return await db.TherapistDocuments
            .Where(d => d.TherapistId == therapistId && !d.IsDeleted)
            .OrderByDescending(d => d.UploadedAt)
            .ToListAsync();
    }

    public async Task<TherapistDocument> UploadTherapistDocumentAsync(int therapistId, string sourceFilePath,
        string fileName, string fileType, string? description = null)
    {
        var extension = Path.GetExtension(fileName);
        // The copy is stored under Therapists/{therapistId} with a fresh GUID name that takes its
        // extension from fileName, not from the source path, so the user's original name survives
        // only in the record.
        var storedPath = await SaveFileAsync(sourceFilePath, "Therapists", therapistId.ToString(),
            $"{Guid.NewGuid():N}{extension}");
        var document = new TherapistDocument
        {
            TherapistId = therapistId,
            FileName = fileName,
            FilePath = storedPath,
            FileType = fileType,
            Description = description,
            FileSizeBytes = new FileInfo(storedPath).Length,
            FileExtension = extension,
            UploadedAt = ClinicClock.Now,
            LocalId = Guid.NewGuid(),
            SyncStatus = SyncStatus.Pending,
            Version = 1,
            CreatedAt = ClinicClock.Now,
            UpdatedAt = ClinicClock.Now
        };
        try
        {
            // The row and its sync queue entry are saved in one SaveChangesAsync inside the write
            // gate, so both are stored or neither is.
            return await _writeGate.RunAsync(async () =>
            {
                await using var db = _dbFactory.CreateDbContext();
                db.TherapistDocuments.Add(document);
                // Without an offline service this awaits a completed task, and only the row is
                // saved.
                await (_offlineFirst?.QueueOperationOnlyAsync(db, document, OperationType.Create) ?? Task.CompletedTask);
                await db.SaveChangesAsync();
                return document;
            });
        }
        catch
        {
            // The copied file has no record, so it is taken away again.
            try { File.Delete(storedPath); } catch (IOException) { }
            throw;
        }
    }

    public async Task<bool> DeleteTherapistDocumentAsync(int documentId)
    {
        return await _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var document = await db.TherapistDocuments.FirstOrDefaultAsync(d => d.Id == documentId && !d.IsDeleted);
            // A missing or already deleted document gives false, and nothing is queued or saved.
            if (document is null) return false;
            document.IsDeleted = true;
            document.SyncStatus = SyncStatus.Pending;
            document.UpdatedAt = ClinicClock.Now;
            // Raising the version and setting the status to Pending mark the soft delete for the
            // next sync.
            document.Version++;
            await (_offlineFirst?.QueueOperationOnlyAsync(db, document, OperationType.Delete) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
            // The file is removed only after the row is saved, so a failed save leaves it in
            // place; an IOException while deleting it is ignored and the method still returns
            // true.
            if (!string.IsNullOrEmpty(document.FilePath) && File.Exists(document.FilePath))
            {
                try { File.Delete(document.FilePath); } catch (IOException) { }
            }
            return true;
        });
    }

    public async Task<TherapistDocument?> GetDocumentByIdAsync(int documentId)
    {
        await using var db = _dbFactory.CreateDbContext();
        // The same soft-delete filter as the list, so a deleted document is reported as null.
        return await db.TherapistDocuments.FirstOrDefaultAsync(d => d.Id == documentId && !d.IsDeleted);
    }
}
