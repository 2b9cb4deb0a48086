using System.Linq;
using System.Text.RegularExpressions;

namespace ClinicManager.Core.Security;

/// <summary>
/// Password validation utilities with configurable rules.
/// </summary>
public static class PasswordValidator
{
    /// <summary>
    /// Minimum password length for general-purpose passwords.
    /// </summary>
    public const int MinLength = 8;

    /// <summary>
    /// Minimum password length for Admin-role passwords.
    /// </summary>
    public const int MinLengthAdmin = 8;

    /// <summary>
    /// Minimum password length for managed users
    /// (Receptionist/Therapist/BackupDoctor).
    /// </summary>
    public const int ManagedUserMinLength = 12;

    /// <summary>
    /// Validates a password against general-purpose password policy.
    /// Returns a list of validation error messages in Persian.
    /// </summary>
    public static PasswordValidationResult Validate(string password)
    {
        return ValidateWithMinLength(password, MinLength);
    }

    /// <summary>
    /// Validates a password against role-specific password policy.
    /// Send the role name as a plain string to keep this utility
    /// decoupled from the clinic role enumeration.
    /// </summary>
    public static PasswordValidationResult ValidateForRole(string password, string role)
    {
        // MinLengthAdmin currently equals MinLength, so the role changes nothing until one of the
        // two constants is changed.
        var minLength = role == "Admin" ? MinLengthAdmin : MinLength;
        return ValidateWithMinLength(password, minLength);
    }

    /// <summary>
    /// Validates a password against a custom minimum length requirement.
    /// </summary>
    public static PasswordValidationResult ValidateWithMinLength(string password, int minLength)
    {
        var errors = new System.Collections.Generic.List<string>();

        // Whitespace-only input returns at once with a single error, so the length message is
        // never added along with it.
        if (string.IsNullOrWhiteSpace(password))
        {
            errors.Add("رمز عبور نمی‌تواند خالی باشد");
            return new PasswordValidationResult(false, errors);
        }

        if (password.Length < minLength)
            errors.Add($"رمز عبور باید حداقل {minLength} کاراکتر باشد");

        return new PasswordValidationResult(errors.Count == 0, errors);
    }

    /// <summary>
    /// Validates a password for managed user accounts.
    /// Requires uppercase, lowercase, digit, and special character.
    /// </summary>
    public static PasswordValidationResult ValidateManagedUserPassword(string password)
    {
        var baseResult = ValidateWithMinLength(password, ManagedUserMinLength);
        if (!baseResult.IsValid) return baseResult;

        var errors = new System.Collections.Generic.List<string>();

        // char.IsUpper and char.IsLower accept any Unicode letter even though the messages mention
        // English letters.
        if (!password.Any(char.IsUpper))
            errors.Add("رمز عبور باید حداقل یک حرف بزرگ انگلیسی داشته باشد");

        if (!password.Any(char.IsLower))
            errors.Add("رمز عبور باید حداقل یک حرف کوچک انگلیسی داشته باشد");

        if (!password.Any(char.IsDigit))
            errors.Add("رمز عبور باید حداقل یک رقم داشته باشد");

        // Only the ASCII symbols listed in this character class count as special; other
        // punctuation does not satisfy it.
        if (!Regex.IsMatch(password, @"[!@#$%^&*()_+\-=\[\]{}|;:,.<>?]"))
            errors.Add("رمز عبور باید حداقل یک نویسه ویژه داشته باشد");

        return new PasswordValidationResult(errors.Count == 0, errors);
    }

    /// <summary>
    /// Quick check if password meets minimum requirements (no detailed errors).
    /// </summary>
    public static bool IsValid(string password) => Validate(password).IsValid;

    /// <summary>
    /// Quick check if password meets role-specific requirements.
    /// </summary>
    public static bool IsValidForRole(string password, string role)
        => ValidateForRole(password, role).IsValid;
}

/// <summary>
/// Result of password validation with error messages.
/// </summary>
public class PasswordValidationResult
{
    public bool IsValid { get; }
    public IReadOnlyList<string> Errors { get; }

    public PasswordValidationResult(bool isValid, System.Collections.Generic.IEnumerable<string> errors)
    {
        IsValid = isValid;
        // The errors are copied into a new list, so later changes to the caller's list do not
        // change the result.
        Errors = errors.ToList().AsReadOnly();
    }

    /// <summary>
    /// Gets all error messages joined by new lines (empty if valid).
    /// </summary>
    public string GetErrorMessage()
        => string.Join("\n", Errors);
}
