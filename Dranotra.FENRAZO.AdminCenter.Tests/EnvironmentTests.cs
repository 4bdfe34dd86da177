/*
 * Tests three pieces of environment data: the company info's validation message, the licence
 * limits read from the module table, and the device ids read from a certificate's custom
 * extensions. A helper builds a short-lived self-signed certificate carrying the two id
 * extensions, so the id reader runs without a real device certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.Shared;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class EnvironmentTests
{
    [Fact]
    public void GetValidationMessage_ReportsTheReadErrorFirstThenTheMissingFields()
    {
        // A read error takes precedence over every field check, and its text follows the "Errore
        // --> " prefix.
        var company = new DranotraCompanyInfo { ErrorMessage = "timeout" };
        Assert.Equal("Errore --> timeout", company.GetValidationMessage());

        company.ErrorMessage = string.Empty;
        Assert.Equal("Ragione Sociale NON presente", company.GetValidationMessage());

        // Fields are checked in order, company name before VAT or tax code. A VAT code alone is
        // enough to make the info valid with an empty message.
        company.CompanyName = "Rossi Srl";
        Assert.Equal("Partita IVA e/o Codice Fiscale NON presenti", company.GetValidationMessage());
        Assert.False(company.IsValid);

        company.CompanyVatCode = "01234567890";
        Assert.Equal(string.Empty, company.GetValidationMessage());
        Assert.True(company.IsValid);
    }

    [Fact]
    public void LicenseLimits_CountOnlyIntegerEntries()
    {
        var info = new DranotraEnvironmentInfo();
        Assert.Equal(0, info.LicenseMaxCompanies);

        // Only a value stored as an int counts: the string "10" leaves the users limit at 0, as a
        // missing key does.
        info.Modules["LicF_PBI_Companies"] = 5;
        info.Modules["LicF_PBI_Users"] = "10";

        Assert.Equal(5, info.LicenseMaxCompanies);
        Assert.Equal(0, info.LicenseMaxUsers);
    }

    [Fact]
    public void GetDeviceIdsFromCert_ReadsBothIdsAndEnrolmentFromTheHardwareId()
    {
        // Each eight-byte id is read back as 16 upper-case hex digits. The enrolled flag follows
        // the hardware id, which is all zeros in the second certificate.
        using var enrolled = CreateDeviceCertificate([0x0A, 0x1B, 0, 0, 0, 0, 0, 1], [0xFF, 0, 0, 0, 0, 0, 0, 2]);
        using var notEnrolled = CreateDeviceCertificate(new byte[8], [0xFF, 0, 0, 0, 0, 0, 0, 2]);

        Assert.Equal(("0A1B000000000001", "FF00000000000002", true), CertificateManager.GetDeviceIdsFromCert(enrolled));
        Assert.False(CertificateManager.GetDeviceIdsFromCert(notEnrolled).IsEnrolled);
    }

    private static X509Certificate2 CreateDeviceCertificate(byte[] hwDeviceId, byte[] swDeviceId)
    {
        // The certificate is valid from a day ago to a day from now, so it is current when read.
        // The key is needed only to sign it.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Dranotra Device Id", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(Oids.Custom.HwDeviceId!.ToX509Extension(hwDeviceId));
        request.CertificateExtensions.Add(Oids.Custom.SwDeviceId!.ToX509Extension(swDeviceId));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}
