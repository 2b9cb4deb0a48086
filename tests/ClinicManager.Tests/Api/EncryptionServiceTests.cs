/*
 * Checks the key-based Encrypt/Decrypt pair of EncryptionService: the output carries a "CM2:"
 * prefix and hides the plaintext, it round-trips with the same secret, and it throws
 * CryptographicException when the payload is altered or the secret differs.
 */
using System.Security.Cryptography;
using ClinicManager.Infrastructure.Security;

namespace ClinicManager.Tests.Api;

public class EncryptionServiceTests
{
    [Fact]
    public void Keyed_encryption_round_trips_and_refuses_tampered_or_wrong_key_data()
    {
        // Only the keyed overloads are used; they do not touch DPAPI.
        var service = new EncryptionService();
        var cipher = service.Encrypt("کد ملی 0012345678", "clinic-secret");

        Assert.StartsWith("CM2:", cipher);
        Assert.DoesNotContain("0012345678", cipher);
        Assert.Equal("کد ملی 0012345678", service.Decrypt(cipher, "clinic-secret"));

        // The ciphertext has colon-separated parts; the third is Base64, and flipping one bit of
        // its first byte must make decryption fail rather than return altered text.
        var parts = cipher.Split(':');
        var bytes = Convert.FromBase64String(parts[2]);
        bytes[0] ^= 1;
        var tampered = $"{parts[0]}:{parts[1]}:{Convert.ToBase64String(bytes)}";
        Assert.Throws<CryptographicException>(() => service.Decrypt(tampered, "clinic-secret"));
        Assert.Throws<CryptographicException>(() => service.Decrypt(cipher, "other-secret"));
    }
}
