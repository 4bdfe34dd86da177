using System.Security.Cryptography;
using System.Text;
using Dranotra.FENRAZO.DranotraGatewayConfigurator;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Helper;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Util;
using Xunit;

namespace Dranotra.FENRAZO.GatewayConfigurator.Tests;

public class GatewayInitConfigReaderTests
{
    /// <summary>
    /// Each field is BinaryWriter's 4-byte Int32 length followed by the raw bytes. An empty value
    /// is just a zero length, with no bytes after it.
    /// </summary>
    private static void WriteField(BinaryWriter writer, byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    /// <summary>
    /// Builds an init package as the service sends it: version, date, the AES key and IV encrypted
    /// with the RSA public key, then the AES-encrypted fields.
    /// </summary>
    private static MemoryStream BuildPackage(string publicKeyPem, string version, string password, byte[] certificate, string applicationId, string tenantId, string recoveryKey)
    {
        // These five inner fields are written in the sequence Load reads them back, so reordering
        // them breaks the round trip.
        using var plain = new MemoryStream();
        using (var writer = new BinaryWriter(plain, Encoding.UTF8, leaveOpen: true))
        {
            WriteField(writer, Encoding.UTF8.GetBytes(password));
            WriteField(writer, certificate);
            WriteField(writer, Encoding.UTF8.GetBytes(applicationId));
            WriteField(writer, Encoding.UTF8.GetBytes(tenantId));
            WriteField(writer, Encoding.UTF8.GetBytes(recoveryKey));
        }

        // A 32-byte key means AES-256.
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = AesEncryptionHelper.GenerateRandomIV();

        // This stream is not disposed here. The caller owns it and gets it rewound to position 0.
        var package = new MemoryStream();
        using (var writer = new BinaryWriter(package, Encoding.UTF8, leaveOpen: true))
        {
            WriteField(writer, Encoding.UTF8.GetBytes(version));
            // The date is written as a round-trip ISO 8601 string. No test asserts on it.
            WriteField(writer, Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O")));
            // Key and IV are RSA-encrypted separately, each in its own length-prefixed field,
            // before the AES payload.
            WriteField(writer, RsaEncryptionHelper.EncryptWithRsa(key, publicKeyPem));
            WriteField(writer, RsaEncryptionHelper.EncryptWithRsa(iv, publicKeyPem));
            WriteField(writer, AesEncryptionHelper.Encrypt(plain.ToArray(), key, iv));
        }
        package.Position = 0;
        return package;
    }

    [Fact]
    public void Load_DecryptsEveryFieldOfThePackage()
    {
        // A fresh key pair per test, so a package built in one test cannot be read with another
        // test's key.
        var keys = UtilEncrypt.CreateRsaKeyPair();
        byte[] certificate = [1, 2, 3, 4];
        using var package = BuildPackage(keys.Public, "1.0.0", "secret", certificate, "app-id", "tenant-id", "recovery");

        var config = GatewayInitConfigReader.Load(package, keys.Private);

        Assert.Equal("secret", config.CertificatePassword);
        Assert.Equal(certificate, config.CertificateContent);
        Assert.Equal("app-id", config.ApplicationId);
        Assert.Equal("tenant-id", config.TenantId);
        Assert.Equal("recovery", config.GatewayRecoveryKey);
    }

    [Fact]
    public void Load_EmptyFieldsLeaveNoCertificateAndNullIds()
    {
        var keys = UtilEncrypt.CreateRsaKeyPair();
        using var package = BuildPackage(keys.Public, "1.0.0", "", [], "", "", "");

        var config = GatewayInitConfigReader.Load(package, keys.Private);

        Assert.Empty(config.CertificateContent);
        Assert.Null(config.ApplicationId);
        Assert.Null(config.TenantId);
        Assert.Null(config.GatewayRecoveryKey);
    }

    [Fact]
    public void Load_RefusesAnotherVersion()
    {
        var keys = UtilEncrypt.CreateRsaKeyPair();
        // The package is otherwise valid, so the exception can only come from the version field.
        using var package = BuildPackage(keys.Public, "2.0.0", "secret", [1], "app-id", "tenant-id", "recovery");

        Assert.Throws<NotSupportedException>(() => GatewayInitConfigReader.Load(package, keys.Private));
    }
}
