/*
 * Tests SetupInstallFlow.RunAsync, which takes one delegate that installs and returns the
 * executable path and another that sets up one provider. A provider that fails is recorded and the
 * run continues, but cancellation ends the whole run.
 */
namespace ALBELIX.Setup.Tests;

public class SetupInstallFlowTests
{
    [Fact]
    public async Task RunAsync_RecordsAFailingProviderAndTriesTheOthers()
    {
        var tried = new List<string>();
        var result = await SetupInstallFlow.RunAsync(() => Task.FromResult("LANLATOR.exe"), provider =>
        {
            tried.Add(provider.Id);
            // Only "antigravity" fails, with the message "gagal".
            return provider.Id == "antigravity" ? Task.FromException(new IOException("gagal")) : Task.CompletedTask;
        });

        Assert.Equal("LANLATOR.exe", result.Executable);
        // Every provider in Provider.All is tried in order, including those after the failure.
        Assert.Equal(Provider.All.Select(p => p.Id), tried);
        Assert.Equal(["codex", "claude-cli", "grok-cli"], result.Verified);
        // Failures maps each failing provider id to its exception message.
        Assert.Equal(new Dictionary<string, string> { ["antigravity"] = "gagal" }, result.Failures);
    }

    [Fact]
    public async Task RunAsync_CancellationAbortsTheRun()
    {
        var tried = 0;
        await Assert.ThrowsAsync<OperationCanceledException>(() => SetupInstallFlow.RunAsync(
            () => Task.FromResult("LANLATOR.exe"),
            _ => { tried++; throw new OperationCanceledException(); }));
        // A count of 1 shows cancellation is rethrown at once instead of being recorded as a
        // failure.
        Assert.Equal(1, tried);
    }
}
