/*
 * Checks the password rules for managed users: a minimum length, and exactly one error when a
 * single character class is missing.
 */
using ClinicManager.Core.Security;

namespace ClinicManager.Tests.Core;

public class PasswordPolicyTests
{
    [Fact]
    public void Managed_user_password_needs_length_and_every_character_class()
    {
        // "Short1!" has every character class but is too short.
        Assert.False(PasswordValidator.ValidateManagedUserPassword("Short1!").IsValid);
        var noSymbol = PasswordValidator.ValidateManagedUserPassword("Abcdefghijk1");
        Assert.False(noSymbol.IsValid);
        Assert.Single(noSymbol.Errors);
        Assert.True(PasswordValidator.ValidateManagedUserPassword("Abcdefghij1!").IsValid);
        // Whitespace-only input yields exactly one error rather than one per failed rule.
        Assert.Single(PasswordValidator.Validate("   ").Errors);
    }
}
