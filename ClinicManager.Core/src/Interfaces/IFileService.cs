/*
 * Declares file handling under a documents folder split into category folders. It covers saving a
 * source file under a category and subfolder; deleting, checking, inspecting and opening files or
 * their folders; and managing therapist documents by id.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IFileService
{
    string GetDocumentsFolder();

    string GetCategoryFolder(string category);

    /// <summary>
    /// fileName is optional, and the result is returned as a string.
    /// </summary>
    Task<string> SaveFileAsync(
        string sourceFilePath,
        string category,
        string subFolder,
        string? fileName = null);

    Task<bool> DeleteFileAsync(string filePath);

    bool FileExists(string filePath);

    FileInfo GetFileInfo(string filePath);

    void OpenFile(string filePath);

    void OpenFolder(string filePath);

    Task<List<TherapistDocument>> GetTherapistDocumentsAsync(int therapistId);

    /// <summary>
    /// fileName and fileType are required, and description is optional.
    /// </summary>
    Task<TherapistDocument> UploadTherapistDocumentAsync(
        int therapistId,
        string sourceFilePath,
        string fileName,
        string fileType,
        string? description = null);

    Task<bool> DeleteTherapistDocumentAsync(int documentId);

    /// <summary>
    /// Returns null when no document has that id.
    /// </summary>
    Task<TherapistDocument?> GetDocumentByIdAsync(int documentId);
}
