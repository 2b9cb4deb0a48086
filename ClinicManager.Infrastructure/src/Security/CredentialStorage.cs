using ClinicManager.Core.Interfaces;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.IO;

namespace ClinicManager.Infrastructure.Security
{
    /// <summary>
    /// DPAPI-based credential storage for secure token management
    /// Windows-only implementation using CurrentUser scope
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CredentialStorage : ICredentialStorage
    {
        private const string AccessTokenKey = "access_token";
        private const string RefreshTokenKey = "refresh_token";

        // Used as DPAPI entropy and as the HMAC key for integrity verification
        private static readonly byte[] Entropy = "ClinicManager_Credential_Entropy_v2"u8.ToArray();

        // Secure folder structure: %LOCALAPPDATA%/ClinicManager/secure/
        private const string SecureFolder = "secure";
        private const string FileExtension = ".dat";
        private const string HmacExtension = ".hmac";

        private readonly string _secureRoot;
        private readonly object _lock = new object();

        /// <summary>
        /// Initializes a new instance using a per-user LocalApplicationData root.
        /// </summary>
        public CredentialStorage() : this(null)
        {
        }

        /// <summary>
        /// Initializes the credential store rooted at the given ClinicManager
        /// root (the dir that holds the app's files). When supplied, the secure
        /// folder lives at <c>&lt;root&gt;\secure</c>; otherwise the
        /// LocalApplicationData path is used.
        /// </summary>
        public CredentialStorage(string? clinicManagerRootOverride)
        {
            if (!string.IsNullOrWhiteSpace(clinicManagerRootOverride))
            {
                _secureRoot = Path.Combine(clinicManagerRootOverride, SecureFolder);
                // Only the override path is created here; the default root is created lazily by
                // StoreSecure.
                Directory.CreateDirectory(_secureRoot);
                return;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _secureRoot = Path.Combine(localAppData, "ClinicManager", SecureFolder);
        }

        #region ICredentialStorage Implementation

        /// <summary>
        /// Gets a value indicating whether this instance has access token.
        /// </summary>
        public bool HasAccessToken => !string.IsNullOrEmpty(GetAccessToken());

        /// <summary>
        /// Stores the access token
        /// </summary>
        public void StoreAccessToken(string token)
        {
            // Empty access tokens are rejected, unlike refresh tokens, which are deleted when
            // empty.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentException("Token cannot be null or empty", nameof(token));

            StoreSecure(AccessTokenKey, token);
        }

        /// <summary>
        /// Gets the access token
        /// </summary>
        public string? GetAccessToken()
        {
            return RetrieveSecure(AccessTokenKey);
        }

        /// <summary>
        /// Stores the refresh token
        /// </summary>
        public void StoreRefreshToken(string token)
        {
            // An empty refresh token has no valid encoding (Protect of a
            // zero-length array throws). Treat it as a delete so the
            // stored refresh token is erased and CommitRefresh can never
            // leave a stale token that refreshes the session back into life.
            ArgumentNullException.ThrowIfNull(token);
            if (token.Length == 0)
            {
                SecureDelete(RefreshTokenKey);
                return;
            }

            StoreSecure(RefreshTokenKey, token);
        }

        /// <summary>
        /// Gets the refresh token
        /// </summary>
        public string? GetRefreshToken()
        {
            return RetrieveSecure(RefreshTokenKey);
        }

        /// <summary>
        /// Clears all stored credentials
        /// </summary>
        public void ClearAll()
        {
            // Held across both deletes so no reader sees the access token gone but the refresh
            // token still present.
            lock (_lock)
            {
                SecureDelete(AccessTokenKey);
                SecureDelete(RefreshTokenKey);
            }
        }

        /// <summary>
        /// Stores an arbitrary value securely
        /// </summary>
        public void StoreValue(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Value cannot be null or empty", nameof(value));

            StoreSecure(key, value);
        }

        /// <summary>
        /// Gets an arbitrary value securely
        /// </summary>
        public string? GetValue(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return RetrieveSecure(key);
        }

        /// <summary>
        /// Deletes a specific value
        /// </summary>
        public void DeleteValue(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            SecureDelete(key);
        }

        /// <summary>
        /// Checks if a value exists
        /// </summary>
        public bool HasValue(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            string filePath = GetFilePath(key);
            // Checks file existence only; it does not verify or decrypt.
            return File.Exists(filePath);
        }

        #endregion

        #region Core Storage Operations

        /// <summary>
        /// Stores a value securely using DPAPI CurrentUser scope with HMAC integrity protection
        /// </summary>
        /// <param name="key">The key to store the value under</param>
        /// <param name="value">The value to store</param>
        private void StoreSecure(string key, string value)
        {
            string filePath = GetFilePath(key);
            string hmacPath = GetHmacPath(key);

            // The storage lock is a Monitor, so SecureDelete may re-enter it from inside this or a
            // read.
            lock (_lock)
            {
                try
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
                    byte[] protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                    // The HMAC covers the encrypted bytes, letting tampering be detected before
                    // decryption.
                    byte[] hmac = ComputeHmac(protectedData);

                    EnsureDirectoryExists(filePath);

                    // Clear attributes to allow write
                    ClearFileAttributes(filePath);
                    ClearFileAttributes(hmacPath);

                    // Data is written before its HMAC; a crash between them leaves an HMAC that
                    // fails on next read and deletes the value.
                    File.WriteAllBytes(filePath, protectedData);
                    File.WriteAllBytes(hmacPath, hmac);

                    SetSecureFileAttributes(filePath);
                    SetSecureFileAttributes(hmacPath);
                }
                catch (CryptographicException ex)
                {
                    throw new InvalidOperationException("Failed to store credential securely. DPAPI protection failed.", ex);
                }
                catch (IOException ex)
                {
                    throw new InvalidOperationException("Failed to write credential file. Check disk space and permissions.", ex);
                }
            }
        }

        /// <summary>
        /// Retrieves a securely stored value, verifying HMAC integrity automatically
        /// </summary>
        /// <param name="key">The key to retrieve the value for</param>
        /// <returns>The stored value, or null if not found</returns>
        private string? RetrieveSecure(string key)
        {
            lock (_lock)
            {
                return ReadSecureFromDisk(key);
            }
        }

        /// <summary>
        /// Reads and integrity-verifies a single value from disk, assuming the
        /// caller already holds the storage lock.
        /// </summary>
        private string? ReadSecureFromDisk(string key)
        {
            string filePath = GetFilePath(key);
            string hmacPath = GetHmacPath(key);

            if (!File.Exists(filePath))
                return null;
            try
            {
                byte[] protectedData = File.ReadAllBytes(filePath);

                // A missing HMAC file skips verification, so data without one is still accepted.
                if (File.Exists(hmacPath))
                {
                    byte[] storedHmac = File.ReadAllBytes(hmacPath);
                    byte[] computedHmac = ComputeHmac(protectedData);
                    if (!CryptographicOperations.FixedTimeEquals(storedHmac, computedHmac))
                    {
                        // Tampered data is deleted before throwing, so the next read returns null
                        // instead of throwing again.
                        SecureDelete(key);
                        throw new CryptographicException("Credential integrity check failed. Data may have been tampered with.");
                    }
                }

                byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch (CryptographicException ex) when (ex.Message.Contains("tampered"))
            {
                throw;
            }
            catch (CryptographicException)
            {
                // Data that DPAPI cannot decrypt, for example from another Windows user, is
                // deleted and reads as missing.
                SecureDelete(key);
                return null;
            }
            catch (IOException)
            {
                // Transient I/O errors return null without deleting, so a locked file is not lost.
                return null;
            }
        }

        /// <summary>
        /// Securely deletes a stored value and its HMAC file
        /// </summary>
        /// <param name="key">The key to delete</param>
        private void SecureDelete(string key)
        {
            lock (_lock)
            {
                string filePath = GetFilePath(key);
                string hmacPath = GetHmacPath(key);

                SecureDeleteFile(filePath);
                SecureDeleteFile(hmacPath);
            }
        }

        /// <summary>
        /// Securely deletes a single file by overwriting its content with random data before deletion
        /// </summary>
        /// <param name="path">Path to the file to delete</param>
        private static void SecureDeleteFile(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                // Clear attributes so we can overwrite
                File.SetAttributes(path, FileAttributes.Normal);

                var fileInfo = new FileInfo(path);
                // Overwrite length is capped at 1 MB; bytes beyond that are not overwritten.
                int fileSize = (int)Math.Min(fileInfo.Length, 1024 * 1024);

                // Overwrite with random data 3 times
                for (int i = 0; i < 3; i++)
                {
                    // Each pass reopens from the start, so all three passes cover the same leading
                    // bytes.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
                    byte[] randomData = RandomNumberGenerator.GetBytes(fileSize);
                    fs.Write(randomData, 0, randomData.Length);
                    fs.Flush(true);
                    CryptographicOperations.ZeroMemory(randomData);
                }

                File.Delete(path);
            }
            catch
            {
                // If secure deletion fails, try normal deletion as fallback
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                catch
                {
                    // Ignore errors in fallback deletion
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Computes an HMAC-SHA256 hash for data integrity verification
        /// </summary>
        /// <param name="data">The data to hash</param>
        /// <returns>The computed HMAC hash</returns>
        private static byte[] ComputeHmac(byte[] data)
        {
            using var hmac = new System.Security.Cryptography.HMACSHA256(Entropy);
            return hmac.ComputeHash(data);
        }

        /// <summary>
        /// Ensures the directory for a file path exists, creating it if necessary
        /// </summary>
        /// <param name="filePath">The file path to check</param>
        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Sets secure file attributes (hidden) on a file
        /// </summary>
        /// <param name="path">The file path</param>
        private static void SetSecureFileAttributes(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Hidden);
            }
            catch
            {
                // Ignore if file attributes cannot be set
            }
        }

        /// <summary>
        /// Clears read-only attributes from a file to allow write/delete
        /// </summary>
        /// <param name="path">The file path</param>
        private static void ClearFileAttributes(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                }
            }
            catch
            {
                // Ignore if file attributes cannot be set
            }
        }

        /// <summary>
        /// Generates the file path for a stored value
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The file path</returns>
        private string GetFilePath(string key)
        {
            string safeKey = SanitizeFileName(key);
            // Different keys can map to one file, e.g. "a/b" and "a:b" both become "a_b.dat".
            return Path.Combine(_secureRoot, safeKey + FileExtension);
        }

        /// <summary>
        /// Gets the HMAC file path for a given key
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The HMAC file path</returns>
        private string GetHmacPath(string key)
        {
            string safeKey = SanitizeFileName(key);
            return Path.Combine(_secureRoot, safeKey + HmacExtension);
        }

        /// <summary>
        /// Sanitizes a key to be safe for use as a filename
        /// </summary>
        /// <param name="key">The key to sanitize</param>
        /// <returns>A safe filename</returns>
        private static string SanitizeFileName(string key)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(key.Length);

            foreach (char c in key)
            {
                if (Array.IndexOf(invalidChars, c) >= 0)
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        #endregion
    }
}
