/*
 * Tests PayloadInstaller against a setup folder built by WritePayload. That folder holds payload
 * files and a manifest.json listing each relative path with its lowercase hex SHA-256 and length.
 * The tests check the copy into Target, hash verification, and the version check for updates. A
 * failing case must leave no Target folder behind.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ALBELIX.Setup.Tests;

public class PayloadInstallerTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("setup-payload-").FullName;

    // LocalApplicationData follows XDG_DATA_HOME on Linux when that folder exists, so Target
    // lies inside the temp folder.
    public PayloadInstallerTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp, "data")).FullName);

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Returns the setup folder, the parent of "payload", because that is the path the installer
    /// methods take.
    /// </summary>
    string WritePayload(string version)
    {
        var payload = Path.Combine(temp, "setup", "payload");
        var files = new List<PayloadFile>();
        foreach (var (path, text) in new[] { ("LANLATOR.exe", "program"), ("lib/data.bin", "data") })
        {
            var file = Path.Combine(payload, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
            // text.Length equals the byte count here: the text is ASCII, and File.WriteAllText
            // writes UTF-8 without a BOM.
            files.Add(new(path, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))), text.Length));
        }
        File.WriteAllText(Path.Combine(payload, "manifest.json"),
            JsonSerializer.Serialize(new PayloadManifest(version, files), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return Path.GetDirectoryName(payload)!;
    }

    [Fact]
    public async Task InstallAsync_CopiesEveryFileIntoTarget()
    {
        var setup = WritePayload("1.0.0");

        var exe = await PayloadInstaller.InstallAsync(setup, _ => { }, CancellationToken.None);

        // Target must follow the XDG_DATA_HOME redirect set up in the constructor.
        Assert.StartsWith(Path.Combine(temp, "data"), PayloadInstaller.Target);
        // The returned path is the installed LANLATOR.exe inside Target.
        Assert.Equal(Path.Combine(PayloadInstaller.Target, "LANLATOR.exe"), exe);
        Assert.Equal("program", File.ReadAllText(exe));
        Assert.Equal("data", File.ReadAllText(Path.Combine(PayloadInstaller.Target, "lib", "data.bin")));
    }

    [Fact]
    public async Task InstallAsync_RefusesAFileAlteredAfterTheManifest()
    {
        var setup = WritePayload("1.0.0");
        // Same length, so only the hash can tell.
        File.WriteAllText(Path.Combine(setup, "payload", "lib", "data.bin"), "DATA");

        await Assert.ThrowsAsync<IOException>(() => PayloadInstaller.InstallAsync(setup, _ => { }, CancellationToken.None));
        // Verification must fail before anything is left in Target.
        Assert.False(Directory.Exists(PayloadInstaller.Target));
    }

    [Fact]
    public async Task InstallUpdateAsync_InstallsOnlyTheExpectedVersion()
    {
        var setup = WritePayload("2.0.0");

        // The manifest says 2.0.0 while 2.1.0 is expected, so the update must throw and install
        // nothing.
        await Assert.ThrowsAsync<IOException>(() => PayloadInstaller.InstallUpdateAsync(setup, "2.1.0", _ => { }, CancellationToken.None));
        Assert.False(Directory.Exists(PayloadInstaller.Target));

        // The same payload installs once the expected version matches the manifest.
        var exe = await PayloadInstaller.InstallUpdateAsync(setup, "2.0.0", _ => { }, CancellationToken.None);
        Assert.True(File.Exists(exe));
    }
}
