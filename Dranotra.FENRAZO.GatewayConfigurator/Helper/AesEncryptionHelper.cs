/*
 * AES helpers in CBC mode with PKCS7 padding. Encrypt and Decrypt must get the same key and IV,
 * and GenerateRandomIV supplies a fresh 16-byte IV from a new Aes instance.
 */
using System.Security.Cryptography;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Helper;

public static class AesEncryptionHelper
{
    public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        // The key must be 16, 24 or 32 bytes and the IV 16 bytes, or the setters throw.
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        // Padding rounds the output up to the next 16-byte multiple and adds a full block when the
        // input is already aligned: 20 bytes give 32, and 16 bytes also give 32.
        return encryptor.TransformFinalBlock(data, 0, data.Length);
    }

    public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(data, 0, data.Length);
    }

    public static byte[] GenerateRandomIV()
    {
        using var aes = Aes.Create();
        aes.GenerateIV();
        return aes.IV;
    }
}
