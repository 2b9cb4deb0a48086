/*
 * Contract for a client's clinical images, optionally tied to a session: list, upload from a file
 * path, read content or a nullable thumbnail, remove, and a reconcile step that does nothing by
 * default.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClinicalImageService
{
    Task<List<ClinicalImageItem>> ListAsync(Client client, Session? session = null);
    Task<ClinicalImageItem> UploadAsync(Client client, string filePath, string title, Session? session = null);
    Task<byte[]> ContentAsync(ClinicalImageItem image);
    Task<byte[]?> ThumbnailAsync(ClinicalImageItem image);
    Task RemoveAsync(ClinicalImageItem image);
    Task ReconcileAsync() => Task.CompletedTask;
}
