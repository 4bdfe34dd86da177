using Dranotra.FENRAZO.Shared;
using Xunit;

namespace Dranotra.FENRAZO.GatewayConfigurator.Tests;

public class UtilPowershellTests
{
    [Theory]
    [InlineData("DataGatewayAssociateLogin.ps1")]
    [InlineData("DataGatewayAssociate.ps1")]
    public async Task ExtractPowerShellScript_WritesTheEmbeddedScript(string name)
    {
        var (path, errorMessage) = await UtilPowershell.ExtractPowerShellScript(name);
        try
        {
            Assert.Equal(string.Empty, errorMessage);
            var source = Path.Combine(FindRepositoryRoot(), "Dranotra.FENRAZO.Shared", "scripts", name);
            Assert.Equal(await File.ReadAllTextAsync(source), await File.ReadAllTextAsync(path));
        }
        finally
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private static string FindRepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "Dranotra.FENRAZO.Shared")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("Repository root not found.");
        return dir.FullName;
    }
}
