/*
 * Tests the two derivations behind the read-only SQL login: SqlPasswordGenerator.Generate for the
 * password and SqlReadonlyProvisioner.ComputeHex for the login name.
 */
using System.Security.Cryptography;
using System.Text;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class SqlLoginTests
{
    [Fact]
    public void Generate_GivesTheSamePasswordForTheSameInputs()
    {
        var guid = Guid.NewGuid().ToString();

        // Machine and instance are trimmed and compared without case, while a different key gives
        // a different password.
        Assert.Equal(SqlPasswordGenerator.Generate("SRV01", "SQLEXPRESS", guid), SqlPasswordGenerator.Generate(" srv01 ", "sqlexpress", guid));
        Assert.NotEqual(SqlPasswordGenerator.Generate("SRV01", "SQLEXPRESS", guid), SqlPasswordGenerator.Generate("SRV01", "SQLEXPRESS", Guid.NewGuid().ToString()));
    }

    [Fact]
    public void Generate_TreatsMssqlserverAsTheDefaultInstance()
    {
        // For the password, MSSQLSERVER and an empty instance both mean the default instance.
        Assert.Equal(SqlPasswordGenerator.Generate("SRV01", "MSSQLSERVER", "key"), SqlPasswordGenerator.Generate("SRV01", "", "key"));
    }

    [Fact]
    public void Generate_GivesTwentyCharactersWithEveryCategory()
    {
        // Checks 200 distinct inputs, each for a length of 20 and at least one lower-case letter,
        // upper-case letter, digit and listed symbol.
        for (int i = 0; i < 200; i++)
        {
            var password = SqlPasswordGenerator.Generate("SRV" + i, "INST", "key" + i);

            Assert.Equal(20, password.Length);
            Assert.Contains(password, char.IsLower);
            Assert.Contains(password, char.IsUpper);
            Assert.Contains(password, char.IsDigit);
            Assert.Contains(password, c => "!@#$%*-_+=?".Contains(c));
        }
    }

    [Fact]
    public void ComputeHex_HashesTheUpperCasedMachineAndInstance()
    {
        // The hashed text is "MACHINE\INSTANCE|" after trimming and upper-casing. A null instance
        // hashes as empty, and unlike in Generate, MSSQLSERVER is not folded into the default
        // instance.
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SRV01\\SQLEXPRESS|")));

        Assert.Equal(expected, SqlReadonlyProvisioner.ComputeHex(" srv01 ", "sqlexpress "));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SRV01\\|"))), SqlReadonlyProvisioner.ComputeHex("SRV01", null!));
        Assert.NotEqual(SqlReadonlyProvisioner.ComputeHex("SRV01", ""), SqlReadonlyProvisioner.ComputeHex("SRV01", "MSSQLSERVER"));
    }
}
