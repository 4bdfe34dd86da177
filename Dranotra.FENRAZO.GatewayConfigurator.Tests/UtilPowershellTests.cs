using Dranotra.FENRAZO.Shared;
using Xunit;

namespace Dranotra.FENRAZO.GatewayConfigurator.Tests;

public class UtilPowershellTests
{
    [Theory]
    [InlineData("DataGatewayAssociateLogin.ps1")]
    [InlineData("DataGatewayAssociate.ps1")]
    [InlineData("DataGatewayModuleStatus.ps1")]
    [InlineData("DataGatewayModuleSetup.ps1")]
    public async Task ExtractPowerShellScript_WritesTheEmbeddedScript(string name)
    {
        // The extracted file must match the source under Dranotra.FENRAZO.Shared/scripts text for
        // text. It is deleted afterwards.
        var (path, errorMessage) = await UtilPowershell.ExtractPowerShellScript(name);
        try
        {
            // Success is signalled by an empty message, not null.
            Assert.Equal(string.Empty, errorMessage);
            var source = Path.Combine(FindRepositoryRoot(), "Dranotra.FENRAZO.Shared", "scripts", name);
            Assert.Equal(await File.ReadAllTextAsync(source), await File.ReadAllTextAsync(path));
        }
        finally
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }

    [Fact]
    public async Task RunScriptAsync_PassesOutputAndErrorLinesAndAnswersTrue()
    {
        var script = await WriteScript("Write-Output 'first'; [Console]::Error.WriteLine('problem'); Write-Output 'second'");
        var lines = new List<string>();

        // The list is locked in case output and error lines are delivered on different threads.
        bool ok = await UtilPowershell.RunScriptAsync(script, "", line => { lock (lines) lines.Add(line); });

        Assert.True(ok);
        Assert.Contains("first", lines);
        Assert.Contains("second", lines);
        // Error-stream lines arrive with an "[ERROR] " prefix; output lines pass through
        // unchanged.
        Assert.Contains("[ERROR] problem", lines);
    }

    [Fact]
    public async Task RunScriptAsync_HandsEveryLineToASlowHandlerBeforeItCompletes()
    {
        var script = await WriteScript("1..50 | ForEach-Object { \"line $_\" }");
        int count = 0;

        // 50 lines at 20 ms each take at least 1 s. A full count shows the run waits for every
        // callback before it completes.
        await UtilPowershell.RunScriptAsync(script, "", _ => { Thread.Sleep(20); Interlocked.Increment(ref count); });

        Assert.Equal(50, count);
    }

    [Fact]
    public async Task RunScriptAsync_FaultsOnANonZeroExitCode()
    {
        var script = await WriteScript("exit 3");

        // This overload faults instead of answering false, and the message names the exit code,
        // e.g. "ExitCode 3".
        var ex = await Assert.ThrowsAsync<Exception>(() => UtilPowershell.RunScriptAsync(script, CancellationToken.None));
        Assert.Contains("ExitCode 3", ex.Message);
    }

    [Fact]
    public async Task RunScriptAsync_AnswersFalseWhenTheTokenCancelsTheRun()
    {
        var script = await WriteScript("Write-Output 'started'; Start-Sleep -Seconds 60");
        using var cts = new CancellationTokenSource();

        // Cancelling on the first output line must end the 60-second sleep. The 30-second race
        // fails the test if cancellation does not stop the run.
        var run = UtilPowershell.RunScriptAsync(script, cts.Token, errorLineHandler: null, outputLineHandler: _ => cts.Cancel());

        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.False(await run);
    }

    [Fact]
    public void IsPowerShell7Installed_FindsPwshAndItsVersion()
    {
        // Requires pwsh 7 or later on the machine running the tests.
        Assert.True(UtilPowershell.IsPowerShell7Installed(out Version? version, out string? exePath));
        Assert.True(version!.Major >= 7);
        Assert.True(File.Exists(exePath));
    }

    private static async Task<string> WriteScript(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"test_{Guid.NewGuid()}.ps1");
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    private static string FindRepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until a directory holding Dranotra.FENRAZO.Shared
        // is found. Passing the filesystem root throws.
        while (!Directory.Exists(Path.Combine(dir.FullName, "Dranotra.FENRAZO.Shared")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("Repository root not found.");
        return dir.FullName;
    }
}
