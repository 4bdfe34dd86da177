using System.Security.Cryptography;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Util
{
    /// <summary>
    /// Generates the one-off RSA key pair used to receive the init package.
    /// </summary>
    public static class UtilEncrypt
    {
        /// <summary>
        /// Creates an RSA keypair and returns contents to use
        /// </summary>
        public static (string Public, string Private) CreateRsaKeyPair()
        {
            using RSA rsa = RSA.Create(2048);

            // Both keys are exported as PKCS#1 PEM text. The service gets the public key, and the
            // reader decrypts with the private one.
            var publicKeyPem = rsa.ExportRSAPublicKeyPem();
            var privateKeyPem = rsa.ExportRSAPrivateKeyPem();

            return (publicKeyPem, privateKeyPem);
        }

    }
}
