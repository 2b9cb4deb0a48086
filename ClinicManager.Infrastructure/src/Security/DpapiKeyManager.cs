using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace ClinicManager.Infrastructure.Security
{
    /// <summary>
    /// Windows-only DPAPI-based key manager for production secure storage
    /// Uses DPAPI with CurrentUser scope for encryption key protection
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DpapiKeyManager
    {
        private const string MasterKeyFileName = "master.key";
        private const string MasterIvFileName = "master.iv";
        /// <summary>
        /// Static lock shared by all instances, while the cached key fields belong to each
        /// instance.
        /// </summary>
        private static readonly object _lock = new object();
        private byte[]? _cachedMasterKey;
        private byte[]? _cachedIv;

        // Key derivation parameters
        private const int KeySize = 32; // 256 bits for AES-256
        private const int IvSize = 16;  // 128 bits for AES IV
        private readonly string? _keysDirectoryOverride;

        /// <summary>
        /// Initializes a DPAPI key manager. When <paramref name="keysDirectoryOverride"/>
        /// is supplied, the master key/IV are persisted under that absolute
        /// directory (typically the validated secure root) instead of
        /// <c>%LOCALAPPDATA%\ClinicManager\keys</c>. Otherwise the
        /// LocalApplicationData default is used.
        /// </summary>
        public DpapiKeyManager(string? keysDirectoryOverride)
        {
            if (!string.IsNullOrWhiteSpace(keysDirectoryOverride))
            {
                Directory.CreateDirectory(keysDirectoryOverride);
                _keysDirectoryOverride = keysDirectoryOverride;
            }
        }

        public DpapiKeyManager() : this(null) { }

        /// <summary>
        /// Gets the master encryption key, loading from DPAPI-protected storage or generating a new one
        /// </summary>
        /// <returns>The master AES-256 key</returns>
        public byte[] GetMasterKey()
        {
            lock (_lock)
            {
                if (_cachedMasterKey != null)
                    return _cachedMasterKey;

                string keyPath = GetKeyFilePath();

                if (File.Exists(keyPath))
                {
                    _cachedMasterKey = LoadAndUnprotectKey(keyPath);
                }
                else
                {
                    // A missing key file makes a new key, so data encrypted under a deleted key
                    // cannot be read again.
                    _cachedMasterKey = GenerateAndStoreNewKey(keyPath);
                }

                return _cachedMasterKey;
            }
        }

        /// <summary>
        /// Gets the master IV (loads from storage or generates new one)
        /// </summary>
        /// <returns>The master IV</returns>
        public byte[] GetIv()
        {
            lock (_lock)
            {
                if (_cachedIv != null)
                    return _cachedIv;

                string ivPath = GetIvFilePath();

                if (File.Exists(ivPath))
                {
                    // The IV goes through the same DPAPI load path as the key.
                    _cachedIv = LoadAndUnprotectKey(ivPath);
                }
                else
                {
                    _cachedIv = GenerateAndStoreNewIv(ivPath);
                }

                return _cachedIv;
            }
        }

        /// <summary>
        /// Derives a per-user encryption key from the master key using PBKDF2
        /// </summary>
        /// <param name="userId">Unique user identifier</param>
        /// <returns>Derived AES-256 key for the user</returns>
        public byte[] DeriveKeyForUser(string userId)
        {
            if (string.IsNullOrEmpty(userId))
                throw new ArgumentException("User ID cannot be null or empty", nameof(userId));

            byte[] masterKey = GetMasterKey();
            // The salt is fixed per user id, so one id always derives the same key from the same
            // master key.
            byte[] salt = System.Text.Encoding.UTF8.GetBytes("ClinicManager_User_" + userId);

            return Rfc2898DeriveBytes.Pbkdf2(
                password: masterKey,
                salt: salt,
                iterations: 100000,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: KeySize);
        }

        /// <summary>
        /// Computes HMAC-SHA256 for data integrity verification
        /// </summary>
        /// <param name="data">Data to compute HMAC for</param>
        /// <returns>HMAC hash</returns>
        public byte[] ComputeHmac(byte[] data)
        {
            byte[] key = GetMasterKey();
            // The master key serves as the HMAC key as well as the PBKDF2 input.
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Verifies HMAC for data integrity
        /// </summary>
        /// <param name="data">Data to verify</param>
        /// <param name="expectedHmac">Expected HMAC value</param>
        /// <returns>True if HMAC matches</returns>
        public bool VerifyHmac(byte[] data, byte[] expectedHmac)
        {
            byte[] computedHmac = ComputeHmac(data);
            return CryptographicOperations.FixedTimeEquals(computedHmac, expectedHmac);
        }

        /// <summary>
        /// Clears cached keys from memory (call on logout or app exit)
        /// </summary>
        public void ClearKeys()
        {
            lock (_lock)
            {
                if (_cachedMasterKey != null)
                {
                    CryptographicOperations.ZeroMemory(_cachedMasterKey);
                    _cachedMasterKey = null;
                }

                if (_cachedIv != null)
                {
                    CryptographicOperations.ZeroMemory(_cachedIv);
                    _cachedIv = null;
                }
            }
        }

        /// <summary>
        /// Deletes all stored keys (for complete security wipe)
        /// WARNING: This will make all encrypted data unreadable!
        /// </summary>
        public void DeleteAllKeys()
        {
            // Cached copies are zeroed before the files go, so no later call reuses the old key.
            ClearKeys();

            string keyPath = GetKeyFilePath();
            string ivPath = GetIvFilePath();

            SecureDeleteFile(keyPath);
            SecureDeleteFile(ivPath);
        }

        /// <summary>
        /// Checks if master key exists in storage
        /// </summary>
        /// <returns>True if key file exists</returns>
        public bool HasKeys()
        {
            // Both files must exist; either alone counts as having no keys.
            return File.Exists(GetKeyFilePath()) && File.Exists(GetIvFilePath());
        }

        /// <summary>
        /// Loads a key/IV from DPAPI-protected file storage
        /// </summary>
        /// <param name="path">Path to the DPAPI-protected key file</param>
        /// <returns>Unprotected key bytes</returns>
        private byte[] LoadAndUnprotectKey(string path)
        {
            try
            {
                byte[] protectedData = File.ReadAllBytes(path);
                byte[] entropy = GetEntropy();
                return ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                // Wrapped rather than regenerated, so an unreadable key file is never silently
                // replaced.
                throw new InvalidOperationException("Failed to decrypt key. This may happen if the key was created by a different user.", ex);
            }
        }

        /// <summary>
        /// Generates a new random key and stores it with DPAPI protection
        /// </summary>
        /// <param name="path">Path to store the key file</param>
        /// <returns>Newly generated key bytes</returns>
        private byte[] GenerateAndStoreNewKey(string path)
        {
            byte[] key = RandomNumberGenerator.GetBytes(KeySize);
            StoreProtectedKey(path, key);
            return key;
        }

        /// <summary>
        /// Generates a new random IV and stores it with DPAPI protection.
        /// Note: The IV itself doesn't need to be secret, but protecting it prevents
        /// an attacker from modifying the IV to manipulate encryption/decryption.
        /// </summary>
        /// <param name="path">Path to store the IV file</param>
        /// <returns>IV bytes to use</returns>
        private byte[] GenerateAndStoreNewIv(string path)
        {
            byte[] iv = RandomNumberGenerator.GetBytes(IvSize);
            StoreProtectedKey(path, iv);
            return iv;
        }

        /// <summary>
        /// Protects and stores a key using DPAPI with additional entropy
        /// </summary>
        private void StoreProtectedKey(string path, byte[] key)
        {
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            byte[] entropy = GetEntropy();
            byte[] protectedKey = ProtectedData.Protect(key, entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, protectedKey);
            // Hidden and System attributes are set after writing; a second write to an existing
            // file with these attributes may be refused by the OS.
            File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
        }

        /// <summary>
        /// Securely deletes a file by overwriting with random data before deletion
        /// </summary>
        private static void SecureDeleteFile(string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                var fileInfo = new FileInfo(path);
                long fileSize = fileInfo.Length;

                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                    // The whole file is overwritten in one pass with no size cap; key and IV files
                    // are small.
                    byte[] randomData = RandomNumberGenerator.GetBytes((int)fileSize);
                    fs.Write(randomData, 0, randomData.Length);
                    fs.Flush(true);
                }

                File.Delete(path);
            }
            catch
            {
                try { File.Delete(path); } catch { /* ignore cleanup errors */ }
            }
        }

        private string GetKeyFilePath()
        {
            if (_keysDirectoryOverride is not null)
                return Path.Combine(_keysDirectoryOverride, MasterKeyFileName);

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string keysFolder = Path.Combine(appDataPath, "ClinicManager", "keys");
            return Path.Combine(keysFolder, MasterKeyFileName);
        }

        private string GetIvFilePath()
        {
            if (_keysDirectoryOverride is not null)
                return Path.Combine(_keysDirectoryOverride, MasterIvFileName);

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string keysFolder = Path.Combine(appDataPath, "ClinicManager", "keys");
            return Path.Combine(keysFolder, MasterIvFileName);
        }

        /// <summary>
        /// Gets additional entropy for DPAPI protection (unique per app, not secret)
        /// </summary>
        private static byte[] GetEntropy()
        {
            // Differs from CredentialStorage's entropy, so blobs from one store cannot be
            // unprotected by the other.
            return System.Text.Encoding.UTF8.GetBytes("ClinicManager_DPAPI_Entropy_v1");
        }
    }
}
