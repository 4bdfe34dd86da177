using Dranotra.FENRAZO.AdminCenter.Common;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class ConfiguratorResourceTests
{
    /// <summary>
    /// The gateway page extracts the Gateway Configurator that the build embeds; the resx entry
    /// holds the same file.
    /// </summary>
    [Fact]
    public void ExtractFileFromResource_WritesTheEmbeddedWindowsConfigurator()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var (path, success) = Util.ExtractFileFromResource(Constants.DataGatewayConfiguratorResourceName, folder.FullName);

            Assert.True(success);
            Assert.Equal(Path.Combine(folder.FullName, Constants.DataGatewayConfiguratorExeName), path);
            var bytes = File.ReadAllBytes(path);
            Assert.Equal("MZ"u8.ToArray(), bytes[..2]);
            Assert.Equal(bytes, Properties.Resources.Dranotra_FENRAZO_GatewayConfigurator);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
