/*
 * Base for per-type validators: a subclass fills in ValidateCore with calls to the protected
 * helpers. Each helper adds to the shared error list when its check fails and returns whether it
 * passed, so a subclass can skip later checks. Validate clears the list, runs ValidateCore and
 * wraps whatever was collected. Because the list is an instance field, one instance holds the
 * errors of only one run at a time.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ClinicManager.Core.Validation;

/// <summary>
/// Base validator class
/// </summary>
public abstract class Validator<T>
{
    /// <summary>
    /// This is protected, so subclasses may also add to it directly. It is emptied at the start of
    /// every Validate call.
    /// </summary>
    protected readonly List<ValidationError> _errors = new();

    /// <summary>
    /// اعتبارسنجی شیء
    /// </summary>
    public ValidationResult Validate(T entity)
    {
        _errors.Clear();
        ValidateCore(entity);
        
        // A List binds to the IEnumerable overload of Failure, which copies it with ToList, so a
        // returned result does not change when the next Validate clears this list.
        return _errors.Count == 0
            ? ValidationResult.Success()
            : ValidationResult.Failure(_errors);
    }

    /// <summary>
    /// منطق اعتبارسنجی - باید در کلاس‌های مشتق پیاده‌سازی شود
    /// </summary>
    protected abstract void ValidateCore(T entity);

    /// <summary>
    /// افزودن خطا
    /// </summary>
    protected void AddError(string fieldName, string message, string? errorCode = null)
    {
        _errors.Add(new ValidationError(fieldName, message, errorCode));
    }

    /// <summary>
    /// بررسی الزامی بودن
    /// </summary>
    protected bool ValidateRequired(string? value, string fieldName, string? displayName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            AddError(fieldName, $"{displayName ?? fieldName} الزامی است.");
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// بررسی حداکثر طول
    /// </summary>
    protected bool ValidateMaxLength(string? value, int maxLength, string fieldName, string? displayName = null)
    {
        // A null value passes here, as it does in ValidateMinLength and ValidateFormat. Pair these
        // with ValidateRequired when the field must be present.
        if (value != null && value.Length > maxLength)
        {
            AddError(fieldName, $"{displayName ?? fieldName} نباید بیش از {maxLength} کاراکتر باشد.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// بررسی حداقل طول
    /// </summary>
    protected bool ValidateMinLength(string? value, int minLength, string fieldName, string? displayName = null)
    {
        if (value != null && value.Length < minLength)
        {
            AddError(fieldName, $"{displayName ?? fieldName} باید حداقل {minLength} کاراکتر باشد.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// بررسی محدوده عددی
    /// </summary>
    protected bool ValidateRange(decimal value, decimal min, decimal max, string fieldName, string? displayName = null)
    {
        if (value < min || value > max)
        {
            AddError(fieldName, $"{displayName ?? fieldName} باید بین {min} و {max} باشد.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// بررسی مثبت بودن
    /// </summary>
    protected bool ValidatePositive(decimal value, string fieldName, string? displayName = null)
    {
        // Zero fails here, while ValidateRange with min 0 would accept it.
        if (value <= 0)
        {
            AddError(fieldName, $"{displayName ?? fieldName} باید مثبت باشد.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// بررسی فرمت با عبارت منظم
    /// </summary>
    protected bool ValidateFormat(string? value, string pattern, string fieldName, string errorMessage)
    {
        // The pattern is used as given, so it needs its own ^ and $ anchors to match the whole
        // value rather than any part of it.
        if (value != null && !Regex.IsMatch(value, pattern))
        {
            AddError(fieldName, errorMessage);
            return false;
        }
        return true;
    }
}
