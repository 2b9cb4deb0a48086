using ClinicManager.Core.Validation;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// Keys for telling whether two records name the same person: the same phone key and the same
/// name key. Family members may share a phone, so a phone alone never decides.
/// </summary>
public static class PersonIdentity
{
    /// <summary>
    /// The phone as Client.Phone stores it: Latin digits, no spaces or dashes, +98/98 written as 0.
    /// Blank input gives an empty key.
    /// </summary>
    public static string PhoneKey(string? phone) =>
        CommonValidators.NormalizePhone(JalaliDate.ToEnglishDigits(phone));

    /// <summary>
    /// First and last name joined and written as <see cref="PersianText.NormalizeKey"/> does, with
    /// the case folded, so spellings that differ only in letter forms or spacing compare equal.
    /// </summary>
    public static string NameKey(string? firstName, string? lastName) =>
        PersianText.NormalizeKey($"{firstName} {lastName}").ToLowerInvariant();
}
