/*
 * Declares importing clients from a file: reading it, building a ColumnMapping from its headers,
 * previewing, validating and importing. Preview, validation and import all take that mapping.
 * Export to Excel and template generation return byte arrays.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IImportExportService
{
    Task<ImportFileResult> ReadFileAsync(string filePath);

    Task<ColumnMapping> AutoMapColumnsAsync(List<string> headers);

    Task<List<ClientImportRow>> PreviewRowsAsync(
        string filePath,
        ColumnMapping mapping,
        int maxRows = 10);

    Task<ImportValidationResult> ValidateAsync(string filePath, ColumnMapping mapping);

    /// <summary>
    /// Import takes ImportOptions and an optional IProgress of ImportProgress.
    /// </summary>
    Task<ImportResult> ImportClientsAsync(
        string filePath,
        ColumnMapping mapping,
        ImportOptions options,
        IProgress<ImportProgress>? progress = null);

    Task<byte[]> ExportClientsToExcelAsync(List<Client> clients);

    Task<byte[]> GenerateTemplateAsync();
}
