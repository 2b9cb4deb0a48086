using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ClinicManager.Core.Interfaces;
using ClinicManager.Infrastructure.Logging;

namespace ClinicManager.Infrastructure.Security;

/// <summary>
/// Encryption service implementation using AES-256-CBC with DPAPI key management
/// Implements both secure (DPAPI-based) and legacy (hardcoded key) formats for migration
/// </summary>
[SupportedOSPlatform("windows")]
public class EncryptionService : IEncryptionService
{
    // Legacy hardcoded key for migration support only - DO NOT use for new encryption
    // These are primarily used for decrypting legacy data
    private static readonly byte[] LegacyKey = SHA256.HashData(Encoding.UTF8.GetBytes("LEGACY_KEY_PLACEHOLDER"));
    /// <summary>
    /// MD5 output is 16 bytes, the AES block size, and the SHA-256 key above is 32 bytes, giving
    /// AES-256.
    /// </summary>
    private static readonly byte[] LegacyIv = MD5.HashData(Encoding.UTF8.GetBytes("CLINIC_MANAGER_IV"));

    private readonly DpapiKeyManager _keyManager;
    /// <summary>
    /// When this is false, data without the CM2: prefix is rejected instead of being tried with the
    /// legacy key.
    /// </summary>
    private readonly bool _enableMigration;

    // Secure format marker (CM2: prefix = ClinicManager v2 secure format)
    private const string SecureFormatMarker = "CM2:";

    /// <summary>
    /// Initializes a new instance with DPAPI key manager and migration support enabled
    /// </summary>
    public EncryptionService() : this(new DpapiKeyManager(), enableMigration: true)
    {
    }

    /// <summary>
    /// Initializes a new instance with custom configuration
    /// </summary>
    /// <param name="keyManager">DPAPI key manager instance</param>
    /// <param name="enableMigration">Enable legacy format migration support</param>
    public EncryptionService(DpapiKeyManager keyManager, bool enableMigration = true)
    {
        // A null key manager is rejected here so that later calls need no check.
        _keyManager = keyManager ?? throw new ArgumentNullException(nameof(keyManager));
        _enableMigration = enableMigration;
    }

    /// <summary>
    /// Encrypts plain text using AES-256-CBC with DPAPI-protected master key
    /// Returns format: CM2:[HMAC]:[Ciphertext] (all Base64 encoded)
    /// </summary>
    public string Encrypt(string plainText)
    {
        // Null or empty input is returned unprefixed, and Decrypt returns it unchanged, so the
        // round trip holds.
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        // Get master key and IV from DPAPI-protected storage
        var key = _keyManager.GetMasterKey();
        var iv = _keyManager.GetIv();

        // Encrypt using AES-256-CBC
        var cipherBytes = EncryptInternal(plainText, key, iv);

        // Compute HMAC for integrity protection
        var hmac = _keyManager.ComputeHmac(cipherBytes);

        // Format: CM2:[HMAC]:[Ciphertext] (all Base64)
        return SecureFormatMarker +
               Convert.ToBase64String(hmac) + ":" +
               Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Decrypts encrypted text supporting both secure and legacy formats
    /// </summary>
    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        // Try secure format first (DPAPI-based)
        if (cipherText.StartsWith(SecureFormatMarker))
        {
            return DecryptSecure(cipherText);
        }

        // Fall back to legacy format if migration enabled
        if (_enableMigration)
        {
            // Any string without the prefix is treated as legacy Base64. Bad input surfaces as a
            // CryptographicException wrapping the cause.
            return DecryptLegacy(cipherText);
        }

        throw new CryptographicException("Invalid encrypted data format");
    }

    /// <summary>
    /// Encrypts plain text using a custom password (legacy custom key support)
    /// Format: CM2:[HMAC]:[Ciphertext]
    /// </summary>
    public string Encrypt(string plainText, string key)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key cannot be null or empty", nameof(key));

        // Derive key and IV from password using PBKDF2
        var derivedKey = DeriveKeyFromPassword(key);
        var derivedIv = DeriveIvFromPassword(key);

        // Encrypt using AES-256-CBC
        var cipherBytes = EncryptInternal(plainText, derivedKey, derivedIv);

        // Compute HMAC for integrity protection
        using var hmac = new HMACSHA256(derivedKey);
        var macHash = hmac.ComputeHash(cipherBytes);

        // This output carries the same CM2: prefix as the DPAPI format, so IsSecureFormat cannot
        // tell them apart. It must be decrypted with Decrypt(cipherText, key), because
        // Decrypt(cipherText) would check it against the key manager's HMAC.
        return SecureFormatMarker +
               Convert.ToBase64String(macHash) + ":" +
               Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Decrypts using a custom password (legacy custom key support)
    /// </summary>
    public string Decrypt(string cipherText, string key)
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key cannot be null or empty", nameof(key));

        var derivedKey = DeriveKeyFromPassword(key);
        var derivedIv = DeriveIvFromPassword(key);

        // Try secure format with custom key
        if (cipherText.StartsWith(SecureFormatMarker))
        {
            // Base64 never contains ':', so a well-formed value always splits into exactly two
            // parts.
            var parts = cipherText.Substring(SecureFormatMarker.Length).Split(':');
            if (parts.Length != 2)
                throw new CryptographicException("Invalid encrypted data format");

            // Malformed Base64 throws FormatException here, not CryptographicException.
            var expectedHmac = Convert.FromBase64String(parts[0]);
            var cipherBytes = Convert.FromBase64String(parts[1]);

            // Verify HMAC with derived key
            using var hmac = new HMACSHA256(derivedKey);
            var actualHmac = hmac.ComputeHash(cipherBytes);

            // The HMAC is checked before decrypting, so altered ciphertext never reaches the
            // padding check. FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(expectedHmac, actualHmac))
                throw new CryptographicException("Data integrity check failed - data may have been tampered with");

            return DecryptInternal(cipherBytes, derivedKey, derivedIv);
        }

        // Fall back to legacy format with custom key
        if (_enableMigration)
        {
            // SHA-256 gives a 32-byte AES-256 key and MD5 a 16-byte IV, one AES block. No HMAC is
            // checked on this path.
            var sha256Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            var md5Iv = MD5.HashData(Encoding.UTF8.GetBytes(key));
            return DecryptInternal(Convert.FromBase64String(cipherText), sha256Key, md5Iv);
        }

        throw new CryptographicException("Invalid encrypted data format");
    }

    /// <summary>
    /// Hashes a password using PBKDF2 with salt
    /// Format: [Salt (16 bytes)][Hash (32 bytes)] as Base64
    /// </summary>
    public string HashPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password cannot be null or empty", nameof(password));

        // Generate cryptographically secure salt
        var salt = RandomNumberGenerator.GetBytes(16);

        // Hash using PBKDF2 with 100,000 iterations (industry standard)
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations: 100000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 32);

        // Combine salt + hash for storage
        var combined = new byte[salt.Length + hash.Length];
        Buffer.BlockCopy(salt, 0, combined, 0, salt.Length);
        Buffer.BlockCopy(hash, 0, combined, salt.Length, hash.Length);

        // 16 + 32 = 48 bytes, which encodes to 64 Base64 characters.
        return Convert.ToBase64String(combined);
    }

    /// <summary>
    /// Verifies a password against a stored hash
    /// Hash format: [Salt (16 bytes)][Hash (32 bytes)] as Base64
    /// </summary>
    public bool VerifyPassword(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
            return false;

        try
        {
            var combined = Convert.FromBase64String(storedHash);

            // 48 bytes is 16 of salt plus 32 of hash. Any other length is treated as a mismatch.
            if (combined.Length != 48)
            {
                return false;  // Legacy format not supported in this method
            }

            // Extract salt and hash
            var salt = new byte[16];
            var expectedHash = new byte[32];

            Buffer.BlockCopy(combined, 0, salt, 0, 16);
            Buffer.BlockCopy(combined, 16, expectedHash, 0, 32);

            // Hash provided password with the same salt
            var actualHash = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                iterations: 100000,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: 32);

            // Constant-time comparison to prevent timing attacks
            return CryptographicOperations.FixedTimeEquals(expectedHash, actualHash);
        }
        catch
        {
            // Any parse failure, such as a non-Base64 stored hash, reads as a mismatch instead of
            // throwing.
            return false;
        }
    }

    /// <summary>
    /// Checks if the given ciphertext is in the secure DPAPI format
    /// </summary>
    public bool IsSecureFormat(string cipherText)
    {
        return !string.IsNullOrEmpty(cipherText) && cipherText.StartsWith(SecureFormatMarker);
    }

    /// <summary>
    /// Migrates data from legacy format to secure DPAPI format
    /// </summary>
    /// <param name="legacyCipherText">Legacy encrypted data</param>
    /// <returns>Data in secure format, or original if already secure</returns>
    public string MigrateToSecureFormat(string legacyCipherText)
    {
        if (string.IsNullOrEmpty(legacyCipherText))
            return legacyCipherText;

        // Already in secure format
        if (IsSecureFormat(legacyCipherText))
            return legacyCipherText;

        // Decrypt from legacy and re-encrypt with secure format
        var plainText = DecryptLegacy(legacyCipherText);
        // This runs regardless of _enableMigration. The result is re-encrypted under the key
        // manager's key and HMAC.
        return Encrypt(plainText);
    }

    #region Private Methods

    /// <summary>
    /// Decrypts data from secure format (CM2:[HMAC]:[Ciphertext])
    /// </summary>
    private string DecryptSecure(string cipherText)
    {
        var parts = cipherText.Substring(SecureFormatMarker.Length).Split(':');
        if (parts.Length != 2)
            throw new CryptographicException("Invalid encrypted data format");

        var expectedHmac = Convert.FromBase64String(parts[0]);
        var cipherBytes = Convert.FromBase64String(parts[1]);

        // Verify HMAC integrity (prevents tampering)
        if (!_keyManager.VerifyHmac(cipherBytes, expectedHmac))
            throw new CryptographicException("Data integrity check failed - data may have been tampered with");

        // Get master key and IV from DPAPI-protected storage
        var key = _keyManager.GetMasterKey();
        // The key and IV are fetched only after the HMAC check passes.
        var iv = _keyManager.GetIv();

        // Decrypt using AES-256-CBC
        return DecryptInternal(cipherBytes, key, iv);
    }

    /// <summary>
    /// Decrypts data from legacy format (plain Base64 with hardcoded key)
    /// </summary>
    private static string DecryptLegacy(string cipherText)
    {
        try
        {
            return DecryptInternal(Convert.FromBase64String(cipherText), LegacyKey, LegacyIv);
        }
        catch (Exception ex)
        {
            // FormatException and padding errors are wrapped so that callers catch a single
            // exception type.
            throw new CryptographicException("Failed to decrypt legacy data", ex);
        }
    }

    /// <summary>
    /// Internal encryption using AES-256-CBC
    /// </summary>
    private static byte[] EncryptInternal(string plainText, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        using var encryptor = aes.CreateEncryptor();
        // PKCS7 always adds 1–16 bytes. For example, a 5-byte plaintext becomes 16 bytes, and a
        // 16-byte plaintext becomes 32.
        return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
    }

    /// <summary>
    /// Internal decryption using AES-256-CBC
    /// </summary>
    private static string DecryptInternal(byte[] cipherBytes, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        // A wrong key or IV usually fails earlier with a padding CryptographicException.
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Derives encryption key from password using PBKDF2 (100,000 iterations)
    /// </summary>
    private static byte[] DeriveKeyFromPassword(string password)
    {
        // The salt is fixed, so a given password always yields the same key. Changing this string
        // or the iteration count makes existing data undecryptable.
        var salt = "ClinicManager_KeyDerivation_Salt_v2"u8.ToArray();
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            iterations: 100000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 32);
    }

    /// <summary>
    /// Derives IV from password using PBKDF2 (different salt than key)
    /// </summary>
    private static byte[] DeriveIvFromPassword(string password)
    {
        // A salt distinct from the key's keeps the IV bytes different from the key bytes. The same
        // password always gives the same IV, and changing the salt, iterations or length breaks
        // existing data.
        var salt = "ClinicManager_IVDerivation_Salt_v2"u8.ToArray();
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            iterations: 50000, // Fewer iterations for IV (it doesn't need to be secret)
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 16);
    }

    #endregion
}
