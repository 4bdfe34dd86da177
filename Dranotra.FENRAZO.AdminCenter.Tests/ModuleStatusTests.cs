using System.Text.Json;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.Shared;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class ModuleStatusTests
{
    /// <summary>
    /// The status page's module check: the extracted status script's output is one JSON object that
    /// DataGatewayStatusResult reads. The DataGateway module is not installed on the test machine.
    /// </summary>
    [Fact]
    public async Task StatusScript_WritesTheJsonThatTheStatusPageReads()
    {
        var script = await UtilPowershell.ExtractPowerShellScript("DataGatewayModuleStatus.ps1");

        var res = await UtilPowershell.RunScriptAndCaptureOutputAsync(script.Path);
        var result = JsonSerializer.Deserialize<DataGatewayStatusResult>(string.Join(Environment.NewLine, res.Outputs));

        Assert.Equal(0, res.ExitCode);
        Assert.NotNull(result);
        Assert.False(result.IsInstalled);
        Assert.Null(result.CurrentVersion);
        Assert.False(result.UpdateAvailable);
        File.Delete(script.Path);
    }
}
