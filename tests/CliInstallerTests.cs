/*
 * Tests the CliInstaller helpers that check whether a file is a console program, run a process and
 * download a script. Each test instance works in its own temp folder, which Dispose deletes
 * recursively.
 */
namespace ALBELIX.Setup.Tests;

public class CliInstallerTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("setup-cli-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Builds a minimal 512-byte PE image: "MZ", the header offset 0x80 stored at 0x3C, the
    /// "PE\0\0" signature, and then the Subsystem word. The 24 skips the 4-byte signature and the
    /// 20-byte file header, and Subsystem sits 68 bytes into the optional header, so it lands at
    /// 0x80 + 92 = 220.
    /// </summary>
    string WritePe(ushort subsystem)
    {
        var bytes = new byte[512];
        "MZ"u8.CopyTo(bytes);
        BitConverter.TryWriteBytes(bytes.AsSpan(0x3C), 0x80);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(0x80));
        BitConverter.TryWriteBytes(bytes.AsSpan(0x80 + 24 + 68), subsystem);
        // The subsystem is part of the name, so WritePe(3) and WritePe(2) write separate files.
        var file = Path.Combine(temp, $"pe{subsystem}.exe");
        File.WriteAllBytes(file, bytes);
        return file;
    }

    [Fact]
    public void IsConsole_AcceptsOnlyAConsolePeFile()
    {
        var text = Path.Combine(temp, "text.exe");
        File.WriteAllText(text, "bukan program");

        // Subsystem 3 marks a Windows console program and 2 a GUI one, so only the first may pass.
        Assert.True(CliInstaller.IsConsole(WritePe(3)));
        Assert.False(CliInstaller.IsConsole(WritePe(2)));
        // Plain text has no "MZ" header and must be rejected rather than throw.
        Assert.False(CliInstaller.IsConsole(text));
    }

    [Fact]
    public async Task RunAsync_ThrowsOnNonZeroExitAndRefusesABadCmdScript()
    {
        // Uses /bin/sh, so this test needs a Unix shell; exit code 0 must complete without an
        // exception.
        await CliInstaller.RunAsync("/bin/sh", ["-c", "exit 0"], TimeSpan.FromSeconds(30), CancellationToken.None);
        var failed = await Assert.ThrowsAsync<IOException>(() =>
            CliInstaller.RunAsync("/bin/sh", ["-c", "exit 3"], TimeSpan.FromSeconds(30), CancellationToken.None));
        // The failure message must carry the child's exit code.
        Assert.Contains("kode 3", failed.Message);
        // cmd.exe is not on this machine, so reaching Process.Start would throw Win32Exception.
        await Assert.ThrowsAsync<IOException>(() =>
            CliInstaller.RunAsync("cmd.exe", ["/d", "/s", "/c", "install.cmd"], TimeSpan.FromSeconds(30), CancellationToken.None));
    }

    [Fact]
    public async Task DownloadAsync_RefusesPlainHttp()
    {
        var file = Path.Combine(temp, "install.ps1");
        await Assert.ThrowsAsync<IOException>(() =>
            CliInstaller.DownloadAsync(new Uri("http://localhost/install.ps1"), file, 1024, CancellationToken.None));
        // A refused download must leave no file at the destination.
        Assert.False(File.Exists(file));
    }
}
