/*
 * Installs a packaged application from a payload folder beside the installer into a per-user
 * folder under LocalApplicationData, driven by payload/manifest.json. The manifest must list
 * LANLATOR.exe, and the update entry point also requires its Version to equal the expected one.
 * Each listed file's size and SHA-256 are validated, then the files are copied and the installed
 * executable's path is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace ALBELIX.Setup;

/// <summary>
/// Path is relative to both the payload folder and the install root; Sha256 must be lowercase hex
/// to equal Hash's output.
/// </summary>
public sealed record PayloadFile(string Path, string Sha256, long Bytes);
public sealed record PayloadManifest(string Version, List<PayloadFile> Files);

public static class PayloadInstaller
{
    const string Executable = "LANLATOR.exe";
    public static string Target => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALBELIX", "LANLATOR");

    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static Task<string> InstallAsync(string baseDirectory, Action<string> report, CancellationToken ct) =>
        InstallAsync(baseDirectory, null, report, ct);

    /// <summary>
    /// Version.Parse throws on a malformed expected version before any file is read.
    /// </summary>
    public static Task<string> InstallUpdateAsync(string baseDirectory, string expectedVersion, Action<string> report, CancellationToken ct) =>
        InstallAsync(baseDirectory, Version.Parse(expectedVersion), report, ct);

    static async Task<string> InstallAsync(string baseDirectory, Version? expected, Action<string> report, CancellationToken ct)
    {
        var payload = Path.Combine(baseDirectory, "payload");
        var manifestPath = Path.Combine(payload, "manifest.json");
        if (!File.Exists(manifestPath)) throw new IOException("Paket LANLATOR tidak ditemukan.");
        report("Memeriksa paket…");
        PayloadManifest? manifest;
        await using (var stream = File.OpenRead(manifestPath))
            manifest = await JsonSerializer.DeserializeAsync<PayloadManifest>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
        if (manifest?.Files is null || !manifest.Files.Any(f => f.Path.Equals(Executable, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Paket LANLATOR tidak lengkap.");
        // Version compares every component, so an expected 1.2.0 does not match a manifest version
        // of 1.2.
        if (expected is not null && (!Version.TryParse(manifest.Version, out var version) || version != expected))
            throw new IOException("Versi paket tidak sesuai dengan pembaruan.");
        // Every file is checked before the first copy, so a damaged payload leaves Target as it
        // was.
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var source = Path.Combine(payload, file.Path);
            // Length is checked first, so a wrong-sized file fails without being hashed.
            if (!File.Exists(source) || new FileInfo(source).Length != file.Bytes || Hash(source) != file.Sha256)
                throw new IOException("Berkas paket rusak atau hilang: " + file.Path);
        }
        // Target asks the system for LocalApplicationData, so it is read once for all files.
        var root = Target;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            report("Memasang " + file.Path + "…");
            var target = Path.Combine(root, file.Path);
            // Nested paths such as sub/file.dll get their folders created; existing files are
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(payload, file.Path), target, true);
        }
        report("LANLATOR terpasang.");
        return Path.Combine(root, Executable);
    }
}
