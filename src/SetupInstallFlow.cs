/*
 * Installs the application, then each provider's command-line tool in Provider.All order,
 * recording successes and error messages per provider so that one failure does not stop the rest.
 */
namespace ALBELIX.Setup;

public sealed record SetupInstallResult(
    string Executable,
    string[] Verified,
    Dictionary<string, string> Failures);

public static class SetupInstallFlow
{
    public static async Task<SetupInstallResult> RunAsync(
        Func<Task<string>> installApp,
        Func<Provider, Task> installCli)
    {
        var executable = await installApp();
        var verified = new List<string>();
        var failures = new Dictionary<string, string>();
        foreach (var provider in Provider.All)
        {
            try
            {
                await installCli(provider);
                verified.Add(provider.Id);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so it ends the whole run instead of being counted as
                // one provider's failure.
                throw;
            }
            catch (Exception ex)
            {
                failures[provider.Id] = ex.Message;
            }
        }
        return new(executable, [.. verified], failures);
    }
}
