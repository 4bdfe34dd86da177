/*
 * Parses the init package returned by the gateway init call. The outer layer is a series of
 * Int32-length-prefixed fields in a fixed order: version text, time text, the RSA-encrypted AES
 * key, the RSA-encrypted IV and the AES ciphertext. The key and IV are decrypted with the caller's
 * private PEM key and then used to decrypt the ciphertext. The plaintext holds a second
 * length-prefixed series that fills the public properties. No field is named in the data, so
 * reading depends entirely on this order.
 */
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Helper;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Util;
using System.Text;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator
{
    public class GatewayInitConfigReader
    {
        #region Private properties

        private static readonly Version CurrentVersion = new(1, 0, 0);

        #endregion

        #region Public properties

        public string CertificatePassword { get; set; }
        public byte[] CertificateContent { get; set; }
        public string ApplicationId { get; set; }
        public string TenantId { get; set; }
        public string GatewayRecoveryKey { get; set; }

        #endregion

        /// <summary>
        /// Load
        /// </summary>
        public static GatewayInitConfigReader Load(string filePath, string rsaPrivateKeyPem)
        {
            using FileStream fs = new(filePath, FileMode.Open, FileAccess.Read);

            return Load(fs, rsaPrivateKeyPem);
        }

        /// <summary>
        /// Load
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public static GatewayInitConfigReader Load(Stream stream, string rsaPrivateKeyPem)
        {
            // leaveOpen keeps the caller's stream open after reading; each length prefix is the
            // 4-byte little-endian Int32 that BinaryReader reads.
            using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            int versionLength = br.ReadInt32();
            // A prefix of 5 followed by the text 1.0.0 parses to the only version accepted below.
            var version = Version.Parse(Encoding.UTF8.GetString(br.ReadBytes(versionLength)));

            if (version != CurrentVersion)
            {
                throw new NotSupportedException($"Unsupported config version: {version}");
            }

            var result = new GatewayInitConfigReader();

            int dTimeLength = br.ReadInt32();
            var dTime = Encoding.UTF8.GetString(br.ReadBytes(dTimeLength));

            int encryptedKeyLength = br.ReadInt32();
            var encryptedKey = br.ReadBytes(encryptedKeyLength);

            int encryptedIvLength = br.ReadInt32();
            var encryptedIv = br.ReadBytes(encryptedIvLength);

            int cipherLength = br.ReadInt32();
            var cipher = br.ReadBytes(cipherLength);

            // The key and IV arrive separately RSA-encrypted, and both must decrypt before the
            // ciphertext can be decrypted.
            var aesKey = RsaEncryptionHelper.DecryptWithRsa(encryptedKey, rsaPrivateKeyPem);
            var aesIv = RsaEncryptionHelper.DecryptWithRsa(encryptedIv, rsaPrivateKeyPem);
            var plain = AesEncryptionHelper.Decrypt(cipher, aesKey, aesIv);

            using (var ms = new MemoryStream(plain))
            using (var br2 = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false))
            {
                // The inner order is password, certificate bytes, application id, tenant id and
                // recovery key, each with its own Int32 length prefix.
                int passwordLength = br2.ReadInt32();
                var pwBytes = br2.ReadBytes(passwordLength);
                result.CertificatePassword = Encoding.UTF8.GetString(pwBytes);

                int clientCertLen = br2.ReadInt32();
                // A zero length gives an empty array, which Configure treats as having no
                // certificate, so it takes the login route.
                result.CertificateContent = br2.ReadBytes(clientCertLen);

                int appGatewayIdLen = br2.ReadInt32();
                // A length of zero or less leaves ApplicationId null; the prefix has still been
                // read, so the next field stays aligned.
                if (appGatewayIdLen > 0)
                {
                    var idBytes = br2.ReadBytes(appGatewayIdLen);
                    string id = Encoding.UTF8.GetString(idBytes);
                    result.ApplicationId = string.IsNullOrEmpty(id) ? null : id;
                }

                string tenantId = null;
                // Tenant id and recovery key follow the same rule: a length of zero or less, or
                // empty text, gives null, and Configure checks for that.
                int tenantIdLen = br2.ReadInt32();
                if (tenantIdLen > 0)
                {
                    var idBytes = br2.ReadBytes(tenantIdLen);
                    string id = Encoding.UTF8.GetString(idBytes);
                    tenantId = string.IsNullOrEmpty(id) ? null : id;
                }
                result.TenantId = tenantId;

                string recoveryKey = null;
                int recoveryKeyLen = br2.ReadInt32();
                if (recoveryKeyLen > 0)
                {
                    var recoveryKeyBytes = br2.ReadBytes(recoveryKeyLen);
                    string key = Encoding.UTF8.GetString(recoveryKeyBytes);
                    recoveryKey = string.IsNullOrEmpty(key) ? null : key;
                }
                result.GatewayRecoveryKey = recoveryKey;
            }

            return result;
        }
    }
}
