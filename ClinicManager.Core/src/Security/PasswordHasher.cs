using System;
using System.Security.Cryptography;
using System.Text;

namespace ClinicManager.Core.Security;

/// <summary>
/// The single place password hashes are created and verified. A central helper
/// makes it possible to swap the hashing scheme in one spot if it ever needs to
/// be strengthened.
///
/// Scheme: PBKDF2-SHA256 with a unique random salt and a fixed iteration count.
/// Stored format is a self-describing string:
///
///     pbkdf2$100000$&lt;base64 salt&gt;$&lt;base64 hash&gt;
///
/// The iteration count is embedded so it can be raised later without breaking
/// already-stored hashes.
///
/// Legacy hashes (plain unsalted SHA-256) are still verified transparently —
/// see <see cref="Verify"/> — so existing user records keep logging in, and
/// <see cref="NeedsUpgrade"/> lets a caller re-hash them on the next
/// successful login.
/// </summary>
public static class PasswordHasher
{
    // Format prefix + iteration count so the scheme can identify its own
    // hashes and so the work factor can be raised over time.
    private const string Prefix = "pbkdf2";
    private const int SaltSize = 16;
    private const int HashSize = 32;
    /// <summary>
    /// This value is written into every new hash, and Verify reads the count back from the stored
    /// string, so changing it leaves older hashes verifiable.
    /// </summary>
    private const int Iterations = 100_000;

    /// <summary>
    /// Hashes a plaintext password with a fresh random salt.
    /// </summary>
    public static string Hash(string password)
    {
        if (password is null) throw new ArgumentNullException(nameof(password));

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        // Example of the output: "pbkdf2$100000$" followed by a 24-character base64 salt from 16
        // bytes, "$", and a 44-character base64 hash from 32 bytes.
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Verifies a plaintext password against a stored hash.
    ///
    /// Accepts, in order of detection:
    ///  1. BCrypt hashes (starting with "$2a$", "$2b$", "$2x$" or "$2y$").
    ///  2. PBKDF2 hashes produced by <see cref="Hash"/> (start with "pbkdf2$").
    ///  3. Legacy plain SHA-256 hashes: a 64-char hex or 44-char base64
    ///     digest of the password with no salt.
    ///
    /// Every comparison is constant-time to avoid leaking match length via
    /// timing.
    /// </summary>
    public static bool Verify(string password, string storedHash)
    {
        if (password is null || string.IsNullOrEmpty(storedHash)) return false;

        // ── BCrypt detection ──
        if (IsBcrypt(storedHash))
        {
            // A malformed BCrypt string can make the library throw, so the catch turns that into a
            // plain non-match.
            try { return BCrypt.Net.BCrypt.Verify(password, storedHash); }
            catch { return false; }
        }

        // ── PBKDF2 (custom scheme) ──
        var parts = storedHash.Split('$');
        // Any value that is not a four-part "pbkdf2" string falls through to the unsalted SHA-256
        // comparison.
        if (parts.Length != 4 || parts[0] != Prefix)
        {
            return VerifyLegacySha256(password, storedHash);
        }

        if (!int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;

        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty stored digest would make FixedTimeEquals compare two empty arrays and succeed,
        // so it is rejected first.
        if (expected.Length == 0) return false;

        // The derived length follows the stored digest, so hashes of any length still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expected.Length);

        // Constant-time comparison — never short-circuit on the first
        // mismatching byte, or the match position leaks through timing.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// True if a stored value is a legacy SHA-256 form and should be re-hashed
    /// under the current PBKDF2 scheme. BCrypt and PBKDF2 hashes are not
    /// flagged.
    /// </summary>
    public static bool NeedsUpgrade(string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        if (IsBcrypt(storedHash)) return false;
        var parts = storedHash.Split('$');
        // This mirrors the routing in Verify: whatever Verify would send to the legacy path is
        // flagged for re-hashing.
        return parts.Length != 4 || parts[0] != Prefix;
    }

    private static bool IsBcrypt(string storedHash)
    {
        // BCrypt format: $2a$12$... or $2b$12$... or $2x$12$... or $2y$12$...
        return (storedHash.Length >= 4 &&
                storedHash[0] == '$' &&
                (storedHash[1] == '2' &&
                 (storedHash[2] == 'a' || storedHash[2] == 'b' ||
                  storedHash[2] == 'x' || storedHash[2] == 'y')) &&
                storedHash[3] == '$');
    }

    private static bool VerifyLegacySha256(string password, string storedHash)
    {
        // Try the 64-char hex digest
        var rawBytes = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        // The hex form is lowercased, so a stored uppercase hex digest does not match.
        var legacyHex = Convert.ToHexString(rawBytes).ToLowerInvariant();

        // Try the 44-char base64 digest (the old SHA-256 variant)
        var legacyBase64 = Convert.ToBase64String(rawBytes);

        return FixedTimeStringEquals(storedHash, legacyHex) ||
               FixedTimeStringEquals(storedHash, legacyBase64);
    }

    /// <summary>
    /// Constant-time string comparison for legacy fallback path.
    /// </summary>
    private static bool FixedTimeStringEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // Only the length check can return early, and that reveals the length but no content.
        if (aBytes.Length != bBytes.Length) return false;
        return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
