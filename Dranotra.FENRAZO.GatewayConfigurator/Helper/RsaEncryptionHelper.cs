/*
 * RSA-OAEP with SHA-256, importing a PEM key on each call: the public key encrypts and the
 * matching private key decrypts.
 */
using System.Security.Cryptography;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Helper;

public static class RsaEncryptionHelper
{
    public static byte[] EncryptWithRsa(byte[] data, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // OAEP-SHA256 limits the plaintext to the key size in bytes minus 66, so a 2048-bit key
        // takes at most 190 bytes.
        return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);
    }

    public static byte[] DecryptWithRsa(byte[] data, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        return rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA256);
    }
}
