using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Validation;

/// <summary>
/// نتیجه اعتبارسنجی
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; }
    /// <summary>
    /// Alias of IsValid; both read the same flag.
    /// </summary>
    public bool IsSuccess => IsValid;
    public IReadOnlyList<ValidationError> Errors { get; }

    /// <summary>
    /// Private so that IsValid and Errors can only come from Success or Failure, which keeps
    /// IsValid true exactly when Errors is empty, except for a Failure called with no errors.
    /// </summary>
    private ValidationResult(bool isValid, IReadOnlyList<ValidationError> errors)
    {
        IsValid = isValid;
        Errors = errors;
    }

    /// <summary>
    /// ایجاد نتیجه موفق
    /// </summary>
    public static ValidationResult Success()
        => new(true, Array.Empty<ValidationError>());

    /// <summary>
    /// ایجاد نتیجه ناموفق
    /// </summary>
    public static ValidationResult Failure(params ValidationError[] errors)
        => new(false, errors);

    /// <summary>
    /// ایجاد نتیجه ناموفق از لیست خطاها
    /// </summary>
    public static ValidationResult Failure(IEnumerable<ValidationError> errors)
        => new(false, errors.ToList());

    /// <summary>
    /// ترکیب چند نتیجه
    /// </summary>
    public static ValidationResult Combine(params ValidationResult[] results)
    {
        // Errors keep the order of the results, then the order within each result. An empty
        // argument list yields Success.
        var allErrors = results.SelectMany(r => r.Errors).ToList();
        return allErrors.Count == 0
            ? Success()
            : Failure(allErrors);
    }

    /// <summary>
    /// دریافت پیام اولین خطا
    /// </summary>
    public string? GetFirstError()
        => Errors.FirstOrDefault()?.Message;

    /// <summary>
    /// دریافت پیام خطای یک فیلد خاص
    /// </summary>
    public string? GetError(string fieldName)
        => Errors.FirstOrDefault(e => e.FieldName == fieldName)?.Message;

    /// <summary>
    /// دریافت دیکشنری خطاها
    /// </summary>
    public Dictionary<string, string> GetErrorsDictionary()
        => Errors.GroupBy(e => e.FieldName).ToDictionary(g => g.Key, g => g.First().Message);

    /// <summary>
    /// دریافت همه خطاها به صورت متن
    /// </summary>
    public string GetAllErrors(string separator = "\n")
        => string.Join(separator, Errors.Select(e => e.Message));
}

/// <summary>
/// خطای اعتبارسنجی
/// </summary>
public record ValidationError(string FieldName, string Message, string? ErrorCode = null);
