namespace ClinicManager.Core.Security;

/// <summary>
/// Single source of truth for self-service password-change rules and Persian
/// validation messages, so every client enforces identical policy.
/// </summary>
public static class PasswordChangePolicy
{
    public const int MinLength = 8;

    public const string ErrorEmpty = "رمز عبور جدید را وارد کنید";
    public const string ErrorTooShort = "رمز عبور باید حداقل ۸ کاراکتر باشد";
    public const string ErrorIsDefault = "لطفاً رمزی غیر از پیش‌فرض انتخاب کنید";
    public const string ErrorMismatch = "رمز و تکرار آن یکسان نیستند";
    public const string ErrorCurrentEmpty = "رمز عبور فعلی را وارد کنید";
    public const string ErrorCurrentWrong = "رمز عبور فعلی اشتباه است";
    public const string ErrorSameAsCurrent = "رمز جدید نباید با رمز فعلی یکسان باشد";
    public const string ErrorSaveFailed = "خطا در ذخیره رمز عبور";
    public const string SuccessMessage = "رمز عبور با موفقیت تغییر کرد";

    /// <summary>
    /// Validates a new-password + confirmation pair. Returns the first Persian
    /// error message encountered, or <c>null</c> if both inputs are acceptable.
    /// </summary>
    public static string? ValidateNewPassword(string newPassword, string confirmPassword)
    {
        var np = newPassword ?? string.Empty;
        if (string.IsNullOrWhiteSpace(np)) return ErrorEmpty;
        // The default check comes before the length check, so "123456" gets the default-password
        // message instead of the too-short one.
        if (IsDefaultPassword(np)) return ErrorIsDefault;
        if (np.Length < MinLength) return ErrorTooShort;
        // A null confirmation equals an empty one, but an empty new password has already been
        // rejected above, so a null confirmation always ends in a mismatch here.
        if (np != (confirmPassword ?? string.Empty)) return ErrorMismatch;
        return null;
    }

    /// <summary>
    /// Full self-service validation: current password must be non-empty, plus
    /// every <see cref="ValidateNewPassword"/> rule, plus the new password must
    /// differ from the current one. Callers that have the current *hash* (rather
    /// than the typed current password) must check correctness separately and
    /// surface <see cref="ErrorCurrentWrong"/>.
    /// </summary>
    public static string? ValidateSelfService(string currentPassword, string newPassword, string confirmPassword)
    {
        if (string.IsNullOrWhiteSpace(currentPassword)) return ErrorCurrentEmpty;
        var fromNew = ValidateNewPassword(newPassword, confirmPassword);
        if (fromNew != null) return fromNew;
        // This uses plain ordinal equality, so a new password that differs from the current one
        // only in letter case passes.
        if (newPassword == currentPassword) return ErrorSameAsCurrent;
        return null;
    }

    /// <summary>
    /// True if the plaintext password is one of the seeded default passwords.
    /// For stored hashes use <see cref="IsDefaultPasswordHash"/> instead.
    /// </summary>
    public static bool IsDefaultPassword(string password)
        => password == "123456789" || password == "123456";

    /// <summary>
    /// Verifies a stored password hash against the known default seed
    /// values ("123456789" and "123456") using <see cref="PasswordHasher.Verify"/>.
    /// Handles PBKDF2, bcrypt, and legacy SHA-256 formats.
    /// </summary>
    public static bool IsDefaultPasswordHash(string passwordHash)
    {
        if (string.IsNullOrWhiteSpace(passwordHash)) return false;
        // Each Verify call runs a full hash computation, so a stored PBKDF2 hash costs two
        // 100,000-iteration derivations here.
        return PasswordHasher.Verify("123456789", passwordHash)
            || PasswordHasher.Verify("123456", passwordHash);
    }
}
