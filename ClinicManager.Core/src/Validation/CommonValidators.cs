/*
 * Static checks for Iranian contact and identity fields, birth dates and money amounts. Each
 * returns a ValidationResult that is either Success or a Failure holding one ValidationError with
 * the given field name and a Persian message. Optional fields pass when blank unless required is
 * true, but the mobile check has no such flag. ValidateIranPhone and NormalizePhone clean phone
 * input the same way: spaces and hyphens are removed and a +98 or 98 prefix becomes 0. FormatPhone
 * builds its display form on NormalizePhone.
 */
using System;
using System.Text.RegularExpressions;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Validation;

/// <summary>
/// قوانین اعتبارسنجی مشترک
/// </summary>
public static class CommonValidators
{
    // الگوهای رایج
    private const string IranPhonePattern = @"^09\d{9}$";
    /// <summary>
    /// This only requires a single @ with a dot somewhere after it and no whitespace anywhere; it
    /// checks no further domain or local-part rules.
    /// </summary>
    private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
    /// <summary>
    /// National and postal codes share the same shape check: exactly ten digits once hyphens are
    /// removed. No checksum is computed here.
    /// </summary>
    private const string NationalCodePattern = @"^\d{10}$";
    private const string PostalCodePattern = @"^\d{10}$";
    private const string PersianLettersPattern = @"^[\u0600-\u06FF\s]+$";

    /// <summary>
    /// اعتبارسنجی شماره موبایل ایران
    /// </summary>
    public static ValidationResult ValidateIranPhone(string? phone, string fieldName = "Phone")
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            // Unlike the other validators there is no required flag, so a blank phone always
            // fails.
            return ValidationResult.Failure(new ValidationError(fieldName, "شماره موبایل الزامی است."));
        }

        // حذف فاصله و تبدیل فرمت
        var normalized = phone.Replace(" ", "").Replace("-", "");
        
        // تبدیل +98 به 0
        if (normalized.StartsWith("+98"))
            normalized = "0" + normalized.Substring(3);
        // This runs after the +98 step, so "+98 912..." has already become "0912..." and is not
        // changed again. A bare "989123456789" becomes "09123456789".
        if (normalized.StartsWith("98"))
            normalized = "0" + normalized.Substring(2);

        // The pattern wants 09 followed by nine digits, which is 11 characters in all.
        if (!Regex.IsMatch(normalized, IranPhonePattern))
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "فرمت شماره موبایل صحیح نیست. مثال: 09123456789"));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// اعتبارسنجی ایمیل
    /// </summary>
    public static ValidationResult ValidateEmail(string? email, string fieldName = "Email", bool required = false)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return required 
                ? ValidationResult.Failure(new ValidationError(fieldName, "ایمیل الزامی است."))
                : ValidationResult.Success();
        }

        if (!Regex.IsMatch(email, EmailPattern))
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "فرمت ایمیل صحیح نیست."));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// اعتبارسنجی کد ملی
    /// </summary>
    public static ValidationResult ValidateNationalCode(string? nationalCode, string fieldName = "NationalCode", bool required = false)
    {
        if (string.IsNullOrWhiteSpace(nationalCode))
        {
            return required 
                ? ValidationResult.Failure(new ValidationError(fieldName, "کد ملی الزامی است."))
                : ValidationResult.Success();
        }

        // Only hyphens and outer whitespace are removed, so an inner space makes the ten-digit
        // pattern fail.
        var normalized = nationalCode.Replace("-", "").Trim();

        if (!Regex.IsMatch(normalized, NationalCodePattern))
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "کد ملی باید ۱۰ رقم باشد."));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// اعتبارسنجی کد پستی
    /// </summary>
    public static ValidationResult ValidatePostalCode(string? postalCode, string fieldName = "PostalCode", bool required = false)
    {
        if (string.IsNullOrWhiteSpace(postalCode))
        {
            return required 
                ? ValidationResult.Failure(new ValidationError(fieldName, "کد پستی الزامی است."))
                : ValidationResult.Success();
        }

        var normalized = postalCode.Replace("-", "").Trim();

        if (!Regex.IsMatch(normalized, PostalCodePattern))
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "کد پستی باید ۱۰ رقم باشد."));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// اعتبارسنجی تاریخ تولد
    /// </summary>
    public static ValidationResult ValidateBirthDate(DateTime? birthDate, string fieldName = "BirthDate", bool required = false)
    {
        if (birthDate == null)
        {
            return required 
                ? ValidationResult.Failure(new ValidationError(fieldName, "تاریخ تولد الزامی است."))
                : ValidationResult.Success();
        }

        // Today comes from ClinicClock, so the future check uses the Tehran wall-clock date, not
        // the machine's time zone.
        if (birthDate.Value > ClinicClock.Today)
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "تاریخ تولد نمی‌تواند در آینده باشد."));
        }

        // Only calendar years are compared: a gap of 151 years fails and 150 passes, whatever the
        // month and day.
        if (ClinicClock.Today.Year - birthDate.Value.Year > 150)
        {
            return ValidationResult.Failure(new ValidationError(fieldName, "تاریخ تولد معتبر نیست."));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// اعتبارسنجی مبلغ مالی
    /// </summary>
    public static ValidationResult ValidateAmount(decimal amount, string fieldName = "Amount", decimal min = 0, decimal? max = null)
    {
        // Both bounds are inclusive: with min 0 an amount of 0 passes, and max is checked only
        // when one is given.
        if (amount < min)
        {
            return ValidationResult.Failure(new ValidationError(fieldName, $"مبلغ نمی‌تواند کمتر از {min:N0} باشد."));
        }

        if (max != null && amount > max)
        {
            return ValidationResult.Failure(new ValidationError(fieldName, $"مبلغ نمی‌تواند بیشتر از {max:N0} باشد."));
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// نرمال‌سازی شماره تلفن ایران
    /// </summary>
    public static string NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;

        // These are the same steps as in ValidateIranPhone, but nothing is rejected here: an
        // invalid number comes back in its cleaned form, and blank input gives an empty string.
        var normalized = phone.Replace(" ", "").Replace("-", "");
        
        if (normalized.StartsWith("+98"))
            normalized = "0" + normalized.Substring(3);
        if (normalized.StartsWith("98"))
            normalized = "0" + normalized.Substring(2);

        return normalized;
    }

    /// <summary>
    /// فرمت کردن شماره تلفن برای نمایش
    /// </summary>
    public static string FormatPhone(string? phone)
    {
        var normalized = NormalizePhone(phone);
        // Only an 11-character result is split 4-3-4, so "09123456789" becomes "0912-345-6789";
        // any other length is returned unformatted.
        if (normalized.Length != 11) return normalized;
        
        return $"{normalized.Substring(0, 4)}-{normalized.Substring(4, 3)}-{normalized.Substring(7)}";
    }
}
