/*
 * Declares string encryption and decryption with either an implicit or an explicit key, plus
 * password hashing and checking a password against a hash.
 */
namespace ClinicManager.Core.Interfaces;

public interface IEncryptionService
{
    string Encrypt(string plainText);

    string Decrypt(string cipherText);

    string Encrypt(string plainText, string key);

    string Decrypt(string cipherText, string key);

    string HashPassword(string password);

    bool VerifyPassword(string password, string hash);
}
