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
    /// First and last name joined, with Arabic ي/ك written as Persian ی/ک, zero-width non-joiners
    /// as spaces, runs of spaces collapsed and the case folded, so spellings that differ only in
    /// these compare equal.
    /// </summary>
    public static string NameKey(string? firstName, string? lastName)
    {
        var text = $"{firstName} {lastName}"
            .Replace('ي', 'ی').Replace('ك', 'ک').Replace('\u200C', ' ');
        return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToLowerInvariant();
    }
}
