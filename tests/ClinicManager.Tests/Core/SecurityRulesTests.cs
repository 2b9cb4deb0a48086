/*
 * Exercises the sign-in and input rules: username normalising and shape checks, the static
 * failed-login tracker, password hash formats, Iranian phone, national-code and other field
 * validators, and role names with the guard that enforces rights. The tracker and the current
 * user's sections are process-wide static state, so the facts use a fresh username and reset the
 * sections in a finally block.
 */
using System.Security.Cryptography;
using System.Text;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Core.Validation;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Tests.Core;

public class SecurityRulesTests
{
    [Fact]
    public void Usernames_normalise_digits_case_and_spaces_and_must_be_login_safe()
    {
        // Surrounding spaces are trimmed, Persian and Arabic-Indic digits become ASCII and letters
        // are lower-cased.
        Assert.Equal("0912ali3", UsernameNormalizer.Normalize("  ۰۹۱۲Ali٣ "));
        // A null input yields an empty string instead of throwing.
        Assert.Equal("", UsernameNormalizer.Normalize(null!));
        // Only ASCII letters, digits, dot, underscore and hyphen pass; non-Latin letters, inner
        // spaces and whitespace-only input are refused.
        Assert.True(UsernameValidator.IsLoginSafe("dr.ali_2-x"));
        Assert.False(UsernameValidator.IsLoginSafe("علی"));
        Assert.False(UsernameValidator.IsLoginSafe("a b"));
        Assert.False(UsernameValidator.IsLoginSafe("   "));
    }

    [Fact]
    public void Login_locks_after_max_failures_warning_near_the_end_and_clears_on_success()
    {
        // The tracker keeps counts in static state, so a unique name keeps earlier runs and other
        // facts from affecting this count.
        var user = "lockout-" + Guid.NewGuid().ToString("N");
        // The loop records MaxAttempts − WarnThreshold − 1 failures, one short of the warning
        // range, so the generic message without a count is expected.
        for (var i = 1; i < LoginAttemptTracker.MaxAttempts - LoginAttemptTracker.WarnThreshold; i++)
            LoginAttemptTracker.RecordFailedAttempt(user);
        Assert.Equal("نام کاربری یا رمز عبور اشتباه است.", LoginAttemptTracker.GetFailedAttemptMessage(user));
        LoginAttemptTracker.RecordFailedAttempt(user);
        // After MaxAttempts − WarnThreshold failures the remaining count equals WarnThreshold,
        // which the message reports; the literal 5 ties this assertion to that constant.
        Assert.Contains("5 تلاش", LoginAttemptTracker.GetFailedAttemptMessage(user));
        Assert.False(LoginAttemptTracker.IsLocked(user));

        for (var i = 0; i < LoginAttemptTracker.WarnThreshold; i++)
            LoginAttemptTracker.RecordFailedAttempt(user);
        // WarnThreshold more failures reach MaxAttempts; the upper-cased name still hits the same
        // entry, so keys ignore case.
        Assert.True(LoginAttemptTracker.IsLocked(user.ToUpperInvariant()));
        // The lock lasts about fifteen minutes, and the range allows for the time the test itself
        // takes.
        Assert.InRange(LoginAttemptTracker.GetRemainingLockoutTime(user)!.Value.TotalMinutes, 14, 15);
        Assert.StartsWith("حساب", LoginAttemptTracker.GetFailedAttemptMessage(user));

        LoginAttemptTracker.ClearAttempts(user);
        Assert.False(LoginAttemptTracker.IsLocked(user));
        // A success clears the record and restores the full MaxAttempts.
        Assert.Equal(LoginAttemptTracker.MaxAttempts, LoginAttemptTracker.GetRemainingAttempts(user));
    }

    [Fact]
    public void Password_hashes_verify_their_own_password_and_legacy_forms_and_reject_the_rest()
    {
        var hash = PasswordHasher.Hash("S3cret!");
        Assert.True(PasswordHasher.Verify("S3cret!", hash));
        Assert.False(PasswordHasher.Verify("s3cret!", hash));
        // Two hashes of one password differ, so each carries its own salt; verification is
        // case-sensitive.
        Assert.NotEqual(hash, PasswordHasher.Hash("S3cret!"));
        Assert.False(PasswordHasher.NeedsUpgrade(hash));

        // A bare lower-case hex SHA-256 of the UTF-8 bytes still verifies but is flagged for
        // rehashing.
        var legacy = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("old"))).ToLowerInvariant();
        Assert.True(PasswordHasher.Verify("old", legacy));
        Assert.True(PasswordHasher.NeedsUpgrade(legacy));
        // Cost factor 4 keeps BCrypt fast in the test; BCrypt hashes verify and are not flagged.
        var bcrypt = BCrypt.Net.BCrypt.HashPassword("pw", 4);
        Assert.True(PasswordHasher.Verify("pw", bcrypt));
        Assert.False(PasswordHasher.NeedsUpgrade(bcrypt));

        // The first three $-separated parts are kept with an empty digest; this, a non-numeric
        // iteration field, and an empty string must all fail rather than throw.
        var emptyDigest = string.Join('$', hash.Split('$')[..3]) + "$";
        Assert.False(PasswordHasher.Verify("S3cret!", emptyDigest));
        Assert.False(PasswordHasher.Verify("S3cret!", "pbkdf2$x$AA==$AA=="));
        Assert.False(PasswordHasher.Verify("S3cret!", ""));
    }

    [Fact]
    public void Common_validators_accept_iranian_forms_and_optional_blanks()
    {
        // +98 or 98 prefixes with spaces are accepted; a number one digit short, or a blank one,
        // is not.
        Assert.True(CommonValidators.ValidateIranPhone("+98 912 345 6789").IsValid);
        Assert.True(CommonValidators.ValidateIranPhone("989123456789").IsValid);
        Assert.False(CommonValidators.ValidateIranPhone("0912-345-678").IsValid);
        Assert.False(CommonValidators.ValidateIranPhone(" ").IsValid);
        // The country prefix becomes a leading 0 and separators are dropped; formatting groups the
        // digits 4-3-4.
        Assert.Equal("09123456789", CommonValidators.NormalizePhone("+98 912-345-6789"));
        Assert.Equal("0912-345-6789", CommonValidators.FormatPhone("989123456789"));

        // Dashes are ignored, so ten digits pass; optional fields accept null unless required is
        // set.
        Assert.True(CommonValidators.ValidateNationalCode("123-456-7890").IsValid);
        Assert.False(CommonValidators.ValidateNationalCode("12345").IsValid);
        Assert.True(CommonValidators.ValidateNationalCode(null).IsValid);
        Assert.False(CommonValidators.ValidateNationalCode(null, required: true).IsValid);
        Assert.True(CommonValidators.ValidateEmail("a@b.co").IsValid);
        Assert.False(CommonValidators.ValidateEmail("a@b").IsValid);
        // A birth date after the clinic clock's today is refused.
        Assert.False(CommonValidators.ValidateBirthDate(ClinicManager.Core.Time.ClinicClock.Today.AddDays(1)).IsValid);
        Assert.False(CommonValidators.ValidateAmount(5, max: 4).IsValid);
        Assert.False(CommonValidators.ValidateAmount(-1).IsValid);
    }

    [Fact]
    public void Roles_normalise_to_canonical_names_and_guard_refuses_a_role_without_the_right()
    {
        // Aliases map to canonical roles after trimming, and an unrecognised name such as
        // Custodian comes back as Custom.
        Assert.Equal(("Admin", "Secretary", "Therapist", "Custom"),
            (RoleAccess.NormalizeRole("clinic-manager"), RoleAccess.NormalizeRole("Receptionist"),
             RoleAccess.NormalizeRole(" psychologist "), RoleAccess.NormalizeRole("Custodian")));
        Assert.True(RoleAccess.HasMenuAccess("manager", "Settings"));
        Assert.False(RoleAccess.HasMenuAccess("Secretary", "Settings"));
        // An unknown role gets an empty menu list, not an exception.
        Assert.Empty(RoleAccess.GetMenusForRole("unknown"));

        RoleGuard.Require(new SignedIn(null), RoleAccess.CanViewPersonnel, "x"); // nobody signed in
        var context = new SignedIn(new User { Role = "Secretary" });
        Assert.Throws<UnauthorizedAccessException>(() => RoleGuard.Require(context, RoleAccess.CanViewPersonnel, "x"));
        context.Current = new User { Role = "Admin" };
        RoleGuard.Require(context, RoleAccess.CanViewPersonnel, "x");

        // Custom has no fixed rights, so the check fails until the user's sections include
        // "staff".
        context.Current = new User { Role = "Custom" };
        Assert.Throws<UnauthorizedAccessException>(() => RoleGuard.Require(context, RoleAccess.CanViewPersonnel, "x"));
        RoleAccess.SetCurrentUserSections("[\"staff\"]");
        try { RoleGuard.Require(context, RoleAccess.CanViewPersonnel, "x"); }
        finally { RoleAccess.SetCurrentUserSections(null); }
    }

    /// <summary>
    /// A settable current user lets one context be reused as the signed-in role changes.
    /// </summary>
    private sealed class SignedIn(User? user) : ICurrentUserContext
    {
        public User? Current { get; set; } = user;
    }
}
