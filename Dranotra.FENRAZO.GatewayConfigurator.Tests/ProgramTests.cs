using Dranotra.FENRAZO.DranotraGatewayConfigurator;
using Xunit;

namespace Dranotra.FENRAZO.GatewayConfigurator.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Main_WithARequiredVariableMissing_PrintsTheRequiredListAndReturnsOne()
    {
        // Environment variables are process-wide. The finally block clears the ones set here so
        // later tests do not see them.
        Environment.SetEnvironmentVariable("GATEWAY_NAME", null);
        Environment.SetEnvironmentVariable("LICENSE_NUMBER", "W00001");
        Environment.SetEnvironmentVariable("API_URL", "https://localhost/");
        var output = new StringWriter();
        var original = Console.Out;
        // Console output is captured to check the message, then restored in finally.
        Console.SetOut(output);
        try
        {
            Assert.Equal(1, await Program.Main([]));
        }
        finally
        {
            Console.SetOut(original);
            Environment.SetEnvironmentVariable("LICENSE_NUMBER", null);
            Environment.SetEnvironmentVariable("API_URL", null);
        }

        // The whole required list is printed even though only one variable is missing.
        Assert.Contains("Required: GATEWAY_NAME, LICENSE_NUMBER", output.ToString());
    }
}
