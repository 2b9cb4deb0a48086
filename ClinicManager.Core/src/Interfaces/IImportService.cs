/*
 * Types describing a client import from a tabular file: ImportFileResult reports the headers and
 * row count read, ColumnMapping maps source columns to target fields with a date format, and
 * ClientImportRow carries one parsed row with its errors, warnings and duplicate flag.
 * ImportValidationResult totals those rows, ImportOptions holds the importing user and the error
 * and duplicate behaviours, ImportProgress tracks a running import, and ImportResult reports the
 * outcome, keeping failed rows as FailedImportRow entries.
 */
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Interfaces;

public class ImportFileResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Headers { get; set; } = new();
    public int TotalRows { get; set; }
    public string FileType { get; set; } = string.Empty;
}

public class ColumnMapping
{
    public Dictionary<string, string> Mappings { get; set; } = new(); // Excel column -> Our field
    public DateFormat DateFormat { get; set; }

    public void Map(string sourceColumn, string targetField)
    {
        // Assigning through the indexer replaces any earlier target for the same source column, so
        // the last Map call for a column wins.
        Mappings[sourceColumn] = targetField;
    }

    public string? GetTargetField(string sourceColumn)
    {
        // A column with no mapping yields null instead of throwing.
        return Mappings.TryGetValue(sourceColumn, out var target) ? target : null;
    }
}

public class ClientImportRow
{
    // Original values
    public int RowNumber { get; set; }

    // Computed/Parsed values
    public string? FirstName { get; set; }  // Parsed from FullName OR used directly
    public string? LastName { get; set; }   // Parsed from FullName OR used directly
    public string? Phone { get; set; }
    public string? FullName { get; set; }   // Used when importing full name strings

    // Other fields
    public string? PhoneSecondary { get; set; }
    public string? NationalId { get; set; }
    public string? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public string? Email { get; set; }

    // Validation status (computed)
    public RowValidationStatus Status { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    // Duplicate detection (computed)
    public bool IsDuplicate { get; set; }
    public string? DuplicateInfo { get; set; }

}

public class ImportValidationResult
{
    /// <summary>
    /// A result counts as valid only when no errors were counted; warnings and duplicates do not
    /// affect it.
    /// </summary>
    public bool IsValid => ErrorCount == 0;
    public int TotalRows { get; set; }
    public int ValidRows { get; set; }
    public int WarningRows { get; set; }
    public int ErrorCount { get; set; }
    public int DuplicateCount { get; set; }
    public List<ClientImportRow> Rows { get; set; } = new();
}

public class ImportOptions
{
    /// <summary>
    /// Defaults to user id 1 when the caller sets none.
    /// </summary>
    public int ImportedByUserId { get; set; } = 1;
    public ErrorBehavior ErrorBehavior { get; set; }
    public DuplicateBehavior DuplicateBehavior { get; set; }
}

public class ImportProgress
{
    public int CurrentRow { get; set; }
    public int TotalRows { get; set; }
    /// <summary>
    /// Integer percentage truncated toward zero, e.g. 2 of 3 rows gives 66; a TotalRows of 0 yields
    /// 0 instead of dividing by zero.
    /// </summary>
    public int Percentage => TotalRows > 0 ? (int)((double)CurrentRow / TotalRows * 100) : 0;
    public string? CurrentItem { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
}

public class ImportResult
{
    public ImportStatus Status { get; set; }
    public int TotalRows { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public int DuplicateCount { get; set; }
    public int WarningCount { get; set; }
    public TimeSpan Duration { get; set; }
    public List<FailedImportRow> FailedRows { get; set; } = new();
}

public class FailedImportRow
{
    public int RowNumber { get; set; }
    public string? Data { get; set; }
    public List<string> Errors { get; set; } = new();
}
