/*
 * Reads client lists from Excel or CSV files, maps their columns to client fields, checks the rows
 * and creates client records, and writes clients or a blank template back out as Excel.
 * ReadFileAsync returns the headers, and AutoMapColumnsAsync proposes a ColumnMapping from them.
 * PreviewRowsAsync, ValidateAsync and ImportClientsAsync each take such a mapping and re-read the
 * file from disk, so the file must still exist when they run. Rows pass through ReadExcelRows or
 * ReadCsvRows, then SetFieldValue, then ValidateRow, which fills each row's Errors, Warnings and
 * Status. Duplicates are judged by phone plus a name key, so people who share one number can
 * become separate clients.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Validation;
using ClinicManager.Data;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ClinicManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// سرویس ورودی/خروجی داده - اکسل و CSV
/// Data import/export service - Excel and CSV
/// </summary>
public class ImportExportService : IImportExportService
{
  /// <summary>
  /// A fresh context is created for each database use: ValidateAsync opens one for the whole batch,
  /// and ImportClientsAsync opens one per row that has a phone.
  /// </summary>
  private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
  /// <summary>
  /// Receives each mapped Client in ImportClientsAsync; exceptions from it are caught per row and
  /// recorded as failures.
  /// </summary>
  private readonly IClientService _clientService;
  /// <summary>
  /// Optional; every use goes through ?. so the service also runs without logging.
  /// </summary>
  private readonly ILogger<ImportExportService>? _logger;
  /// <summary>
  /// Optional; only ExportClientsToExcelAsync reads it, passing it to the role check.
  /// </summary>
  private readonly ICurrentUserContext? _currentUser;

  // Normalize a header to a lookup key: Persian digits -> Latin, underscore -> space, collapse whitespace, lowercase.
  private static string HeaderKey(string header)
      => PersianText.NormalizeKey(header.Replace('_', ' ').Replace('-', ' ')).ToLowerInvariant();

  // Ordered by precedence so that e.g. "تلفن دوم" maps to PhoneSecondary (checked before plain "phone").
  private static readonly (string Field, string[] Aliases)[] OrderedFieldAliases =
  {
      ("PhoneSecondary", new[] { "تلفن دوم", "شماره دوم", "موبایل دوم", "تلفن ثابت", "phone2", "phone 2", "secondary phone", "phone secondary" }),
      ("LastName", new[] { "نام خانوادگی", "فامیلی", "lastname", "last name", "family", "familyname", "family name" }),
      ("FullName", new[] { "نام کامل", "نام و نام خانوادگی", "full name", "fullname" }),
      ("FirstName", new[] { "نام", "name", "firstname", "first name", "اسم" }),
      ("Phone", new[] { "تلفن", "موبایل", "phone", "mobile", "شماره تماس", "tel", "telephone", "شماره موبایل", "شماره تلفن", "موبایل اصلی" }),
      ("NationalId", new[] { "کد ملی", "nationalid", "کدملی", "national id", "شماره ملی" }),
      ("BirthDate", new[] { "تاریخ تولد", "birthdate", "تولد", "birth date", "تاريخ تولد" }),
      ("Gender", new[] { "جنسیت", "gender", "sex", "جنس" }),
      ("Address", new[] { "آدرس", "address", "نشانی", "ادرس" }),
      ("Notes", new[] { "یادداشت", "توضیحات", "notes", "comment", "comments", "note", "description", "نسبت", "همراه" }),
      ("Email", new[] { "ایمیل", "email", "mail", "e-mail", "پست الکترونیک" }),
  };

  public ImportExportService(
      IDbContextFactory<ClinicDbContext> dbFactory,
      IClientService clientService,
      ILogger<ImportExportService>? logger = null,
      ICurrentUserContext? currentUser = null)
  {
    _dbFactory = dbFactory;
    _clientService = clientService;
    _logger = logger;
    _currentUser = currentUser;
  }

  /// <summary>
  /// The format is chosen by file extension alone, compared case-insensitively, and the blocking
  /// read runs on the thread pool. Any exception, such as one from opening a malformed file, is
  /// logged and turned into a failed result carrying its message, so callers test Success instead
  /// of catching.
  /// </summary>
  public async Task<ImportFileResult> ReadFileAsync(string filePath)
  {
    return await Task.Run(() =>
    {
      try
      {
        var extension = Path.GetExtension(filePath).ToLower();

        if (extension == ".xlsx" || extension == ".xls")
        {
          return ReadExcelFile(filePath);
        }
        else if (extension == ".csv")
        {
          return ReadCsvFile(filePath);
        }

        return new ImportFileResult
        {
          Success = false,
          Error = "فرمت فایل پشتیبانی نمی‌شود. فرمت‌های مجاز: xlsx, xls, csv"
        };
      }
      catch (Exception ex)
      {
        _logger?.LogError(ex, "Error reading file: {FilePath}", filePath);
        return new ImportFileResult
        {
          Success = false,
          Error = $"خطا در خواندن فایل: {ex.Message}"
        };
      }
    });
  }

  /// <summary>
  /// Only the first worksheet is read, and the first used row is taken as the header row even when
  /// rows above it are empty.
  /// </summary>
  private ImportFileResult ReadExcelFile(string filePath)
  {
    using var workbook = new XLWorkbook(filePath);
    var worksheet = workbook.Worksheets.First();

    var firstRow = worksheet.FirstRowUsed();
    if (firstRow == null)
    {
      return new ImportFileResult { Success = false, Error = "فایل خالی است" };
    }

    // خواندن سرستون‌ها
    var headers = new List<string>();
    foreach (var cell in firstRow.Cells())
    {
      var header = cell.GetString().Trim();
      // Blank header cells are left out, so a position in Headers need not equal the column
      // number.
      if (!string.IsNullOrEmpty(header))
      {
        headers.Add(header);
      }
    }

    // شمارش ردیف‌ها (بدون سرستون)
    var totalRows = worksheet.RowsUsed().Count() - 1;

    // TotalRows counts used rows after the header: a sheet with 51 used rows reports 50, and empty
    // rows between data rows are not counted.
    return new ImportFileResult
    {
      Success = true,
      Headers = headers,
      TotalRows = totalRows,
      FileType = "xlsx"
    };
  }

  /// <summary>
  /// The first line is the header; TotalRows counts every following line, blank ones included, so a
  /// header plus 3 lines reports 3.
  /// </summary>
  private ImportFileResult ReadCsvFile(string filePath)
  {
    var lines = File.ReadAllLines(filePath);
    if (lines.Length == 0)
    {
      return new ImportFileResult { Success = false, Error = "فایل خالی است" };
    }

    // Each header is trimmed and any U+FEFF byte-order mark at either end is removed, so the first
    // header can still match an alias.
    var headers = SplitCsvLine(lines[0]).Select(h => h.Trim().Trim('\uFEFF')).ToList();
    var totalRows = lines.Length - 1;

    return new ImportFileResult
    {
      Success = true,
      Headers = headers,
      TotalRows = totalRows,
      FileType = "csv"
    };
  }

  /// <summary>
  /// Builds the mapping in two passes over the headers, using keys from HeaderKey computed once per
  /// distinct header. Each field other than Notes goes to at most one column, and the first column
  /// to match it wins.
  /// </summary>
  public Task<ColumnMapping> AutoMapColumnsAsync(List<string> headers)
  {
    var mapping = new ColumnMapping();
    var usedTargets = new HashSet<string>(StringComparer.Ordinal);

    // نگاشت خودکار بر اساس نام‌های شناخته شده
    var keyed = headers.Distinct().ToDictionary(h => h, HeaderKey);
    // Pass 1: exact alias matches across all columns (so no loose match can consume a column first).
    // Pass 2: substring matches for columns still unmapped.
    foreach (var exactPass in new[] { true, false })
    {
      foreach (var header in headers)
      {
        // Mapping is keyed by header text, so a header already mapped, or repeated in the list, is
        // not considered again.
        if (mapping.GetTargetField(header) != null) continue;
        var key = keyed[header];
        // A header whose key is empty after normalization is never mapped.
        if (string.IsNullOrEmpty(key)) continue;

        // Table order decides between fields: in the substring pass a key such as "client last
        // name" reaches LastName through "last name" before FirstName could claim it through
        // "name", and "full name" beats "name" the same way.
        foreach (var (field, aliases) in OrderedFieldAliases)
        {
          if (field != "Notes" && usedTargets.Contains(field)) continue; // multiple note columns are merged downstream
          // Substring example: "Customer Name" has key "customer name", which equals no alias, and
          // then contains "name" (4 characters), so it maps to FirstName; "Mobile Number" reaches
          // Phone through "mobile". A 3-letter alias such as "نام" can only match exactly.
          bool matched = exactPass
              ? aliases.Any(a => key == a.ToLowerInvariant())
              : aliases.Any(a => a.Length >= 4 && key.Contains(a.ToLowerInvariant())); // avoid 1-3 char aliases matching unrelated headers
          if (matched)
          {
            mapping.Map(header, field);
            usedTargets.Add(field);
            break;
          }
        }
      }
    }

    // All work is synchronous; the result comes back as an already-completed task.
    return Task.FromResult(mapping);
  }

  /// <summary>
  /// Reads at most maxRows data rows (10 by default) and validates them. An unknown extension gives
  /// an empty list rather than an error.
  /// </summary>
  public async Task<List<ClientImportRow>> PreviewRowsAsync(
      string filePath,
      ColumnMapping mapping,
      int maxRows = 10)
  {
    return await Task.Run(() =>
    {
      var rows = new List<ClientImportRow>();
      var extension = Path.GetExtension(filePath).ToLower();

      if (extension == ".xlsx" || extension == ".xls")
      {
        rows = ReadExcelRows(filePath, mapping, maxRows);
      }
      else if (extension == ".csv")
      {
        rows = ReadCsvRows(filePath, mapping, maxRows);
      }

      foreach (var row in rows)
      {
        // Preview does no duplicate checks, so Status ends as Valid, Warning or Error. ValidateRow
        // appends to the row's lists, so it must run only once per row.
        ValidateRow(row);
      }

      return rows;
    });
  }

  private List<ClientImportRow> ReadExcelRows(string filePath, ColumnMapping mapping, int maxRows)
  {
    var rows = new List<ClientImportRow>();

    using var workbook = new XLWorkbook(filePath);
    var worksheet = workbook.Worksheets.First();
    var firstRow = worksheet.FirstRowUsed();
    if (firstRow == null) return rows;

    // نگاشت ستون‌ها
    var columnMap = new Dictionary<int, string>();
    // Columns are matched by header text through the mapping and remembered by column number, so
    // column order in the sheet does not matter and unmapped columns are ignored.
    foreach (var cell in firstRow.Cells())
    {
      var header = cell.GetString().Trim();
      var targetField = mapping.GetTargetField(header);
      if (targetField != null)
      {
        columnMap[cell.Address.ColumnNumber] = targetField;
      }
    }

    var rowNumber = 0;
    // RowsUsed skips empty rows, so blank sheet rows neither produce rows nor advance RowNumber.
    foreach (var excelRow in worksheet.RowsUsed().Skip(1).Take(maxRows))
    {
      // RowNumber counts data rows from 1 in sheet order; it is not the worksheet row number.
      rowNumber++;
      var importRow = new ClientImportRow { RowNumber = rowNumber };

      foreach (var (colNumber, field) in columnMap)
      {
        // A mapped cell that is empty in this row yields an empty string, which SetFieldValue
        // ignores for names and phones.
        var cell = excelRow.Cell(colNumber);
        var value = cell.GetString().Trim();
        SetFieldValue(importRow, field, value);
      }

      rows.Add(importRow);
    }

    return rows;
  }

  private List<ClientImportRow> ReadCsvRows(string filePath, ColumnMapping mapping, int maxRows)
  {
    var rows = new List<ClientImportRow>();
    var lines = File.ReadAllLines(filePath);

    // With only a header line, or an empty file, there are no data rows.
    if (lines.Length < 2) return rows;

    var headers = SplitCsvLine(lines[0]).Select(h => h.Trim().Trim('\uFEFF')).ToList();

    // Keyed by zero-based position, because CSV values are matched to headers by their place in
    // the line.
    var columnMap = new Dictionary<int, string>();
    for (int i = 0; i < headers.Count; i++)
    {
      var targetField = mapping.GetTargetField(headers[i]);
      if (targetField != null)
      {
        columnMap[i] = targetField;
      }
    }

    var maxLines = maxRows == int.MaxValue ? lines.Length : Math.Min(lines.Length, maxRows + 1);
    for (int lineIndex = 1; lineIndex < maxLines; lineIndex++)
    {
      var line = lines[lineIndex];
      // Blank lines are skipped, but lineIndex still advances, so RowNumber keeps each data line's
      // position in the file.
      if (string.IsNullOrWhiteSpace(line)) continue;

      var values = SplitCsvLine(line).Select(v => v.Trim()).ToArray();
      var importRow = new ClientImportRow { RowNumber = lineIndex };

      foreach (var (colIndex, field) in columnMap)
      {
        // A line with fewer values than headers leaves the missing trailing fields unset.
        if (colIndex < values.Length)
        {
          SetFieldValue(importRow, field, values[colIndex]);
        }
      }

      rows.Add(importRow);
    }

    return rows;
  }

  /// <summary>
  /// Splits one line into fields. A double quote opens or closes a quoted section, commas inside it
  /// are kept, and a doubled quote inside it gives one quote: a,"b,c","d""e" yields a, then b,c,
  /// then d"e. Quote marks are not copied to the output, a quote may open in mid-field, and fields
  /// are not trimmed here.
  /// </summary>
  internal static List<string> SplitCsvLine(string line)
  {
    var values = new List<string>();
    var current = new StringBuilder();
    var inQuotes = false;

    for (int i = 0; i < line.Length; i++)
    {
      var ch = line[i];

      if (inQuotes)
      {
        if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
        {
          current.Append('"');
          i++;
        }
        else if (ch == '"')
        {
          inQuotes = false;
        }
        else
        {
          current.Append(ch);
        }
      }
      else
      {
        if (ch == '"')
        {
          inQuotes = true;
        }
        else if (ch == ',')
        {
          values.Add(current.ToString());
          current.Clear();
        }
        else
        {
          current.Append(ch);
        }
      }
    }

    // The last field is added after the loop, so an empty line gives one empty field and a
    // trailing comma gives a final empty field.
    values.Add(current.ToString());
    return values;
  }

  /// <summary>
  /// Copies one cell value into the field named by its mapping target; an unrecognized target name
  /// does nothing. Name and phone fields keep an earlier value when the new one is blank. The other
  /// fields take the value even when it is empty, so if two columns map to one of them, the column
  /// processed later wins.
  /// </summary>
  private static void SetFieldValue(ClientImportRow row, string field, string value)
  {
    switch (field)
    {
      case nameof(ClientImportRow.FirstName):
        if (!string.IsNullOrWhiteSpace(value)) row.FirstName = value;
        break;
      case nameof(ClientImportRow.LastName):
        if (!string.IsNullOrWhiteSpace(value)) row.LastName = value;
        break;
      case nameof(ClientImportRow.FullName):
        if (!string.IsNullOrWhiteSpace(value)) row.FullName = value;
        break;
      case nameof(ClientImportRow.Phone):
        if (!string.IsNullOrWhiteSpace(value)) row.Phone = value;
        break;
      case nameof(ClientImportRow.PhoneSecondary):
        if (!string.IsNullOrWhiteSpace(value)) row.PhoneSecondary = value;
        break;
      case nameof(ClientImportRow.NationalId):
        row.NationalId = value;
        break;
      case nameof(ClientImportRow.BirthDate):
        row.BirthDate = value;
        break;
      case nameof(ClientImportRow.Gender):
        row.Gender = value;
        break;
      case nameof(ClientImportRow.Address):
        row.Address = value;
        break;
      case nameof(ClientImportRow.Notes):
        // چند ستون يادداشت را به جاى بازنويسى هم‌ديگر ادغام مى‌كند
        if (string.IsNullOrWhiteSpace(value)) break;
        // Example: note columns holding "A" and then "B" produce "A · B"; a blank note column adds
        // nothing.
        row.Notes = string.IsNullOrWhiteSpace(row.Notes) ? value : row.Notes + " · " + value;
        break;
      case nameof(ClientImportRow.Email):
        row.Email = value;
        break;
    }
  }

  /// <summary>
  /// Fills names from FullName when needed, adds errors and warnings, and sets Status: any error
  /// gives Error, otherwise any warning gives Warning, otherwise Valid. Warnings already on the
  /// row, such as those from ValidateAsync's duplicate checks, count too, because the lists are
  /// appended to and never cleared.
  /// </summary>
  private void ValidateRow(ClientImportRow row)
  {
    // اگر نام کامل است، تقسیم کن
    if (string.IsNullOrWhiteSpace(row.FirstName) && string.IsNullOrWhiteSpace(row.LastName) && !string.IsNullOrWhiteSpace(row.FullName))
    {
      // Splits at the first space only: "A B C" gives FirstName "A" and LastName "B C". A single
      // word leaves LastName empty, which draws the one-name warning below.
      var parts = row.FullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
      row.FirstName = parts[0];
      row.LastName = parts.Length > 1 ? parts[1] : string.Empty;
    }

    // بررسی نام: حداقل یکی از نام و نام‌خانوادگی لازم است، اما اگر فقط نام یا فقط نام‌خانوادگی باشد هشدار
    // می‌دهیم (خیلی از اکسل‌ها نام خانوادگی جدا ندارند) — ولی اصلاً هر دو خالی باید خطا باشد.
    if (string.IsNullOrWhiteSpace(row.FirstName) && string.IsNullOrWhiteSpace(row.LastName))
      row.Errors.Add("نام یا نام خانوادگی لازم است");
    else if (string.IsNullOrWhiteSpace(row.FirstName) || string.IsNullOrWhiteSpace(row.LastName))
      row.Warnings.Add("فقط یکی از نام و نام خانوادگی ثبت شده است");

    // A missing phone is an error, but a phone that fails the Iran format check is only a warning,
    // so such a row can still be imported.
    if (string.IsNullOrWhiteSpace(row.Phone))
    {
      row.Errors.Add("تلفن اجباری است");
    }
    else if (!CommonValidators.ValidateIranPhone(row.Phone).IsValid)
    {
      row.Warnings.Add("فرمت تلفن نامعتبر است");
    }

    // کد ملی نامعتبر فقط هشدار است، خطا نیست
    if (!string.IsNullOrEmpty(row.NationalId) &&
        !CommonValidators.ValidateNationalCode(row.NationalId, required: false).IsValid)
      row.Warnings.Add("کد ملی نامعتبر است");

    // An empty national ID or email is not checked at all.
    if (!string.IsNullOrEmpty(row.Email) && !CommonValidators.ValidateEmail(row.Email, required: false).IsValid)
      row.Warnings.Add("فرمت ایمیل نامعتبر است");

    row.Status = row.Errors.Count > 0 ? RowValidationStatus.Error :
                 row.Warnings.Count > 0 ? RowValidationStatus.Warning :
                 RowValidationStatus.Valid;
  }

  /// <summary>
  /// Reads every row with the mapping, flags rows repeated inside the file and rows matching stored
  /// clients, and then validates them; nothing is written to the database. Any extension other than
  /// .csv is read as Excel.
  /// </summary>
  public async Task<ImportValidationResult> ValidateAsync(string filePath, ColumnMapping mapping)
  {
    var rows = await Task.Run(() =>
      Path.GetExtension(filePath).ToLower() == ".csv"
        ? ReadCsvRows(filePath, mapping, int.MaxValue)
        : ReadExcelRows(filePath, mapping, int.MaxValue));

    // A full name is split into first and last name before any name key is built.
    foreach (var row in rows.Where(r => string.IsNullOrWhiteSpace(r.FirstName) && string.IsNullOrWhiteSpace(r.LastName) && !string.IsNullOrWhiteSpace(r.FullName)))
    {
      // The split happens before grouping because the name keys are built from FirstName and
      // LastName. ValidateRow later finds the names already set and does not split again.
      var parts = row.FullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
      row.FirstName = parts[0];
      row.LastName = parts.Length > 1 ? parts[1] : string.Empty;
    }

    // Only phone groups with more than one row are examined. Example: rows 3, 7 and 9 share a
    // phone, and rows 3 and 9 have the same name key. Row 9 is marked a duplicate of row 3, and
    // because the group holds two distinct name keys, rows 3 and 7 get the shared-number warning.
    foreach (var group in rows.Where(r => !string.IsNullOrEmpty(r.Phone)).GroupBy(r => PersonIdentity.PhoneKey(r.Phone)).Where(g => g.Count() > 1))
    {
      // ردیف‌هایی که نام و شماره‌شان یکسان است، تکرار واقعی‌اند
      foreach (var sameName in group.GroupBy(r => PersonIdentity.NameKey(r.FirstName, r.LastName)))
      {
        // Within each same-name set, the first row in file order stays the original and every
        // later row is marked.
        foreach (var dup in sameName.Skip(1))
        {
          dup.IsDuplicate = true;
          dup.DuplicateInfo = $"تکرار ردیف {sameName.First().RowNumber} در فایل";
          dup.Warnings.Add("همین نام و همین شماره در فایل تکرار شده است");
        }
      }

      // The shared-number warning is given only when the names in the phone group differ, and rows
      // already marked as duplicates do not get it.
      if (group.Select(r => PersonIdentity.NameKey(r.FirstName, r.LastName)).Distinct().Count() > 1)
        foreach (var dup in group.Where(r => !r.IsDuplicate))
          dup.Warnings.Add("شماره مشترک با عضو دیگر خانواده — پرونده جدا ساخته می‌شود");
    }

    // The database lookup uses NormalizePhone rather than PhoneKey and compares it to the stored
    // Phone by exact equality, so a stored number matches only when it is held in that normalized
    // form. All distinct phones go into one query.
    var phones = rows.Where(r => !string.IsNullOrEmpty(r.Phone)).Select(r => CommonValidators.NormalizePhone(r.Phone)).Distinct().ToList();
    using var db = _dbFactory.CreateDbContext();
    // Soft-deleted clients are ignored, and only phone and names are loaded.
    var existing = await db.Clients
        .Where(c => !c.IsDeleted && phones.Contains(c.Phone))
        .Select(c => new ClientDuplicateInfo { Phone = c.Phone, FirstName = c.FirstName, LastName = c.LastName })
        .ToListAsync();

    // Rows matching a stored client are kept here so their Duplicate status can be restored after
    // ValidateRow recomputes Status.
    var sharedRows = new HashSet<ClientImportRow>();
    foreach (var row in rows.Where(r => !string.IsNullOrEmpty(r.Phone)))
    {
      var normalizedPhone = CommonValidators.NormalizePhone(row.Phone);
      var matchesSamePhone = existing.Where(c => c.Phone == normalizedPhone).ToList();
      if (matchesSamePhone.Count == 0) continue;
      // همشمارگی‌ها کمک‌حال فامیل‌اند — تکرار واقعی فقط زمانی است که نام هم با یک پروندهٔ موجود برابر باشد
      var rowKey = PersonIdentity.NameKey(row.FirstName, row.LastName);
      // A row counts as a duplicate only when its name key equals that of a stored client with the
      // same phone; otherwise it will become a new client sharing the number, with a warning that
      // lists those clients.
      var existingSameName = matchesSamePhone.FirstOrDefault(c => PersonIdentity.NameKey(c.FirstName, c.LastName) == rowKey);
      if (existingSameName != null)
      {
        row.IsDuplicate = true;
        row.DuplicateInfo = $"موجود در سیستم: {existingSameName.FirstName} {existingSameName.LastName}";
        sharedRows.Add(row);
        // This Status is provisional; ValidateRow below recomputes it, and the loop after it
        // restores Duplicate.
        if (row.Status != RowValidationStatus.Error)
          row.Status = RowValidationStatus.Duplicate;
      }
      else
      {
        // شمارهٔ مشترک با نام تازه: پرونده جدا ساخته می‌شود، با هشدار.
        row.Warnings.Add($"هم‌شماره با پرونده «{string.Join("»، «", matchesSamePhone.Select(c => $"{c.FirstName} {c.LastName}".Trim()))}» — پرونده جدا ساخته می‌شود");
      }
    }

    // Validation runs after the duplicate checks, so Status is decided from the full set of errors
    // and warnings gathered on the row; a row matching an existing client stays Duplicate unless it
    // has an error.
    foreach (var row in rows)
    {
      ValidateRow(row);
      // Rows repeated inside the file are not in sharedRows, so they end as Warning from their
      // duplicate warning, or Error if they have one.
      if (sharedRows.Contains(row) && row.Status != RowValidationStatus.Error)
        row.Status = RowValidationStatus.Duplicate;
    }

    // Duplicate-status rows fall into none of the Valid, Warning or Error counts. DuplicateCount
    // counts IsDuplicate on both kinds of duplicate, including rows that also have errors, so one
    // row can add to both ErrorCount and DuplicateCount.
    return new ImportValidationResult
    {
      TotalRows = rows.Count,
      ValidRows = rows.Count(r => r.Status == RowValidationStatus.Valid),
      WarningRows = rows.Count(r => r.Status == RowValidationStatus.Warning),
      ErrorCount = rows.Count(r => r.Status == RowValidationStatus.Error),
      DuplicateCount = rows.Count(r => r.IsDuplicate),
      Rows = rows
    };
  }

  // Projection target for duplicate detection.
  private sealed class ClientDuplicateInfo
  {
    /// <summary>
    /// The stored phone is compared by exact equality; the names are only compared through
    /// PersonIdentity.NameKey.
    /// </summary>
    public string Phone { get; init; } = string.Empty;
    public string FirstName { get; init; }
    public string LastName { get; init; }
  }

  /// <summary>
  /// Used by MapToClient, so created clients store the same phone form the duplicate queries search
  /// for.
  /// </summary>
  private static string NormalizePhone(string phone) => CommonValidators.NormalizePhone(phone);

  /// <summary>
  /// Imports rows in file order, creating one client per accepted row. Each row is validated,
  /// looked up against stored clients by normalized phone and name key, then handled by
  /// DuplicateBehavior and ErrorBehavior. Rows are not grouped against each other here as
  /// ValidateAsync does.
  /// </summary>
  public async Task<ImportResult> ImportClientsAsync(
      string filePath,
      ColumnMapping mapping,
      ImportOptions options,
      IProgress<ImportProgress>? progress = null)
  {
    var startTime = ClinicClock.Now;
    var result = new ImportResult();

    var rows = await Task.Run(() =>
      Path.GetExtension(filePath).ToLower() == ".csv"
        ? ReadCsvRows(filePath, mapping, int.MaxValue)
        : ReadExcelRows(filePath, mapping, int.MaxValue));
    result.TotalRows = rows.Count;

    // currentRow counts every row reached, including skipped ones. Progress is reported only after
    // a creation attempt, so skipped and stopped rows send no report.
    int currentRow = 0;
    foreach (var row in rows)
    {
      currentRow++;
      ValidateRow(row);

      // بررسی تکراری
      if (!string.IsNullOrEmpty(row.Phone))
      {
        var normalizedPhone = CommonValidators.NormalizePhone(row.Phone);
        var isDuplicate = false;
        {
          // The inner braces dispose this context before CreateAsync runs; the read uses
          // AsNoTracking since nothing loaded is changed.
          using var db = _dbFactory.CreateDbContext();
          var existing = await db.Clients.AsNoTracking()
              .Where(c => !c.IsDeleted && c.Phone == normalizedPhone)
              .Select(c => new { c.FirstName, c.LastName })
              .ToListAsync();
          // همشمارگی فامیل تکرار به حساب نمی‌آید — فقط نام برابر با یک پروندهٔ موجود
          if (existing.Count > 0)
          {
            var rowKey = PersonIdentity.NameKey(row.FirstName, row.LastName);
            // Same rule as ValidateAsync: same phone with a different name is not a duplicate and
            // is imported.
            isDuplicate = existing.Any(c => PersonIdentity.NameKey(c.FirstName, c.LastName) == rowKey);
          }
        }

        if (isDuplicate)
        {
          row.IsDuplicate = true;
          // Skip counts the row and moves on; Stop counts it and cancels, and clients created
          // earlier stay. Under any other behavior the row goes on to the error checks and
          // creation with IsDuplicate set.
          if (options.DuplicateBehavior == DuplicateBehavior.Skip)
          {
            result.DuplicateCount++;
            continue;
          }
          else if (options.DuplicateBehavior == DuplicateBehavior.Stop)
          {
            result.DuplicateCount++;
            result.Status = ImportStatus.Cancelled;
            break;
          }
        }
      }

      // بررسی خطا
      if (row.Errors.Count > 0)
      {
        // StopOnError records the row in FailedRows and cancels without raising FailCount;
        // SkipErrors raises FailCount and records it. Under any other ErrorBehavior a row with
        // errors still goes on to creation.
        if (options.ErrorBehavior == ErrorBehavior.StopOnError)
        {
          result.Status = ImportStatus.Cancelled;
          result.FailedRows.Add(new FailedImportRow
          {
            RowNumber = row.RowNumber,
            Data = $"{row.FirstName} {row.LastName}",
            Errors = row.Errors
          });
          break;
        }
        else if (options.ErrorBehavior == ErrorBehavior.SkipErrors)
        {
          result.FailCount++;
          result.FailedRows.Add(new FailedImportRow
          {
            RowNumber = row.RowNumber,
            Data = $"{row.FirstName} {row.LastName}",
            Errors = row.Errors
          });
          continue;
        }
      }

      // A failure to create one client never stops the loop: it is logged and recorded with the
      // exception message.
      try
      {
        var client = MapToClient(row, mapping, options.ImportedByUserId);
        await _clientService.CreateAsync(client);
        result.SuccessCount++;

        // WarningCount counts created clients whose rows had at least one warning.
        if (row.Warnings.Count > 0)
        {
          result.WarningCount++;
        }
      }
      catch (Exception ex)
      {
        _logger?.LogWarning(ex, "Failed to import row {RowNumber}", row.RowNumber);
        result.FailCount++;
        result.FailedRows.Add(new FailedImportRow
        {
          RowNumber = row.RowNumber,
          Data = $"{row.FirstName} {row.LastName}",
          Errors = new List<string> { ex.Message }
        });
      }

      // گزارش پیشرفت
      progress?.Report(new ImportProgress
      {
        CurrentRow = currentRow,
        TotalRows = result.TotalRows,
        CurrentItem = $"{row.FirstName} {row.LastName}",
        SuccessCount = result.SuccessCount,
        FailCount = result.FailCount
      });
    }

    // A run cancelled by Stop or StopOnError stays Cancelled. Otherwise, for example, 10 rows with
    // 8 created and 2 failed end as CompletedWithErrors.
    result.Duration = ClinicClock.Now - startTime;
    if (result.Status != ImportStatus.Cancelled)
      result.Status = result.FailCount > 0 ? ImportStatus.CompletedWithErrors : ImportStatus.Success;

    _logger?.LogInformation("Import completed: {Success}/{Total} rows imported in {Duration}",
        result.SuccessCount, result.TotalRows, result.Duration);

    return result;
  }

  /// <summary>
  /// Of the mapping, only DateFormat is used. Phones are normalized, a blank secondary phone
  /// becomes null, and gender goes through ParseGender.
  /// </summary>
  private Client MapToClient(ClientImportRow row, ColumnMapping mapping, int createdById)
  {
    var client = new Client
    {
      FirstName = row.FirstName ?? string.Empty,
      LastName = row.LastName ?? string.Empty,
      Phone = NormalizePhone(row.Phone ?? string.Empty),
      PhoneSecondary = string.IsNullOrWhiteSpace(row.PhoneSecondary) ? null : NormalizePhone(row.PhoneSecondary),
      NationalId = row.NationalId,
      Address = row.Address,
      Notes = row.Notes,
      Email = row.Email,
      Gender = ParseGender(row.Gender),
      CreatedAt = ClinicClock.Now,
      UpdatedAt = ClinicClock.Now,
    };

    // تاریخ تولد
    if (!string.IsNullOrEmpty(row.BirthDate))
    {
      // An unreadable birth date leaves BirthDate unset and adds no error or warning.
      var birthDate = ParseDate(row.BirthDate, mapping.DateFormat);
      if (birthDate.HasValue)
      {
        client.BirthDate = birthDate.Value;
      }
    }

    return client;
  }

  /// <summary>
  /// Matches the lowercased, trimmed text: "M" and "Male " both give "male", while unknown text
  /// such as "man" gives null.
  /// </summary>
  private static string? ParseGender(string? gender)
  {
    if (string.IsNullOrEmpty(gender)) return null;

    var normalized = gender.ToLower().Trim();
    if (normalized == "مرد" || normalized == "male" || normalized == "m" || normalized == "آقا") return "male";
    if (normalized == "زن" || normalized == "female" || normalized == "f" || normalized == "خانم") return "female";

    return null;
  }

  /// <summary>
  /// Returns null rather than throwing for any input it cannot read.
  /// </summary>
  private static DateTime? ParseDate(string dateStr, DateFormat format)
  {
    if (string.IsNullOrEmpty(dateStr)) return null;

    try
    {
      if (format == DateFormat.Shamsi)
      {
        // پارس تاریخ جلالی مثل 1370/05/15
        var match = System.Text.RegularExpressions.Regex.Match(dateStr, @"(\d{2,4})[/\-](\d{1,2})[/\-](\d{1,2})");
        if (match.Success)
        {
          // Example: "1370/05/15" gives year 1370, month 5, day 15; "70-5-15" gives a two-digit
          // year that becomes 1370. The pattern is not anchored, so the first date-like run in the
          // text is used.
          var year = int.Parse(match.Groups[1].Value);
          var month = int.Parse(match.Groups[2].Value);
          var day = int.Parse(match.Groups[3].Value);

          if (year < 100) year += 1300;

          var pc = new PersianCalendar();
          // PersianCalendar turns the Shamsi date into a Gregorian DateTime; an out-of-range month
          // or day throws, and the catch below returns null.
          return pc.ToDateTime(year, month, day, 0, 0, 0, 0);
        }
      }
      else
      {
        // For other formats the text is read with the invariant culture, so "1991-08-06" parses
        // the same under any system culture.
        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
          return dt;
        }
      }
    }
    catch { /* do not block normal operation */ }

    return null;
  }

  public async Task<byte[]> ExportClientsToExcelAsync(List<Client> clients)
  {
    // The role check runs before any workbook is built.
    ClinicManager.Core.Models.RoleGuard.Require(_currentUser, ClinicManager.Core.Models.RoleAccess.CanExportReports, "خروجی گرفتن از مراجعین");
    return await Task.Run(() =>
    {
      using var workbook = new XLWorkbook();
      var worksheet = workbook.Worksheets.Add("مراجعین");
      worksheet.RightToLeft = true;

      // هدر
      var headers = new[] { "ردیف", "نام", "نام خانوادگی", "تلفن", "کد ملی", "تاریخ تولد", "جنسیت", "آدرس", "یادداشت", "ایمیل" };
      for (int i = 0; i < headers.Length; i++)
      {
        worksheet.Cell(1, i + 1).Value = headers[i];
      }

      // استایل هدر
      var headerRow = worksheet.Row(1);
      headerRow.Style.Font.Bold = true;
      headerRow.Style.Fill.BackgroundColor = XLColor.LightGray;
      headerRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

      // داده‌ها
      int row = 2;
      foreach (var client in clients)
      {
        // Data starts in sheet row 2, so row - 1 gives a 1-based row number.
        worksheet.Cell(row, 1).Value = row - 1;
        worksheet.Cell(row, 2).Value = client.FirstName;
        worksheet.Cell(row, 3).Value = client.LastName;
        worksheet.Cell(row, 4).Value = client.Phone;
        worksheet.Cell(row, 5).Value = client.NationalId;
        // خروجي به ديسک: ارقام ASCII تا فايل‌هاى ناخوانا مثل «۱۴۰۵/۰۲/۲۷» ديگر ساخته نشوند
        worksheet.Cell(row, 6).Value = client.BirthDate.HasValue ? JalaliDate.ShortAscii(client.BirthDate.Value) : null;
        // Reverses ParseGender; null or any other stored value gives an empty cell.
        worksheet.Cell(row, 7).Value = client.Gender == "male" ? "مرد" : client.Gender == "female" ? "زن" : "";
        worksheet.Cell(row, 8).Value = client.Address;
        worksheet.Cell(row, 9).Value = client.Notes;
        worksheet.Cell(row, 10).Value = client.Email;
        row++;
      }

      // تنظیم عرض ستون‌ها
      worksheet.Columns().AdjustToContents();

      // The workbook is saved to memory and returned as xlsx bytes; nothing is written to disk
      // here.
      using var stream = new MemoryStream();
      workbook.SaveAs(stream);
      return stream.ToArray();
    });
  }

  /// <summary>
  /// Each template header is the same text as an alias in the alias table, and gender and date
  /// follow the forms ParseGender and the Shamsi parser read. Rows 2 and 3 are ordinary data to
  /// ReadExcelRows, so a template returned unchanged also yields them as rows.
  /// </summary>
  public async Task<byte[]> GenerateTemplateAsync()
  {
    return await Task.Run(() =>
    {
      using var workbook = new XLWorkbook();
      var worksheet = workbook.Worksheets.Add("مراجعین");
      worksheet.RightToLeft = true;

      // هدر
      var headers = new[] { "نام", "نام خانوادگی", "تلفن", "کد ملی", "تاریخ تولد", "جنسیت", "آدرس", "یادداشت", "ایمیل" };
      for (int i = 0; i < headers.Length; i++)
      {
        worksheet.Cell(1, i + 1).Value = headers[i];
      }

      // استایل هدر
      var headerRow = worksheet.Row(1);
      headerRow.Style.Font.Bold = true;
      headerRow.Style.Fill.BackgroundColor = XLColor.CornflowerBlue;
      headerRow.Style.Font.FontColor = XLColor.White;
      headerRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

      // مثال
      worksheet.Cell(2, 1).Value = "علی";
      worksheet.Cell(2, 2).Value = "احمدی";
      worksheet.Cell(2, 3).Value = "09121234567";
      worksheet.Cell(2, 4).Value = "0012345678";
      worksheet.Cell(2, 5).Value = "1370/05/15";
      worksheet.Cell(2, 6).Value = "مرد";
      worksheet.Cell(2, 7).Value = "تهران";
      worksheet.Cell(2, 8).Value = "مراجع نمونه";
      worksheet.Cell(2, 9).Value = "test@example.com";

      // راهنمای ستون‌ها
      var helpRow = worksheet.Row(3);
      // This row sits under the example. The template has no row-number column, so its columns sit
      // one to the left of the export's.
      worksheet.Cell(3, 1).Value = "* اجباری";
      worksheet.Cell(3, 2).Value = "* اجباری";
      worksheet.Cell(3, 3).Value = "* اجباری - فرمت: 09xxxxxxxxx";
      worksheet.Cell(3, 4).Value = "کد ملی 10 رقمی";
      worksheet.Cell(3, 5).Value = "فرمت: 1370/05/15";
      worksheet.Cell(3, 6).Value = "مرد یا زن";

      helpRow.Style.Font.FontColor = XLColor.Gray;
      helpRow.Style.Font.Italic = true;
      helpRow.Style.Font.FontSize = 9;

      // تنظیم عرض ستون‌ها
      worksheet.Columns().AdjustToContents();

      using var stream = new MemoryStream();
      workbook.SaveAs(stream);
      return stream.ToArray();
    });
  }
}
