/*
 * Finds, checks and installs command-line tools for a Provider on Windows. Find collects candidate
 * paths and keeps the first that IsConsole accepts, and VerifyAsync runs it with --version through
 * RunAsync. When that check fails, InstallAsync either fetches the codex binaries from the latest
 * GitHub release and checks their digests, or downloads the provider's installer script and runs
 * it in PowerShell or cmd. It then repeats Find and VerifyAsync. Every download shares one
 * HttpClient and goes through DownloadAsync's HTTPS and size limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace ALBELIX.Setup;

public static class CliInstaller
{
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(8) };
    /// <summary>
    /// Prefers pwsh.exe on PATH and falls back to Windows PowerShell in the system directory; null
    /// when neither exists.
    /// </summary>
    public static string? PowerShell => FindOnPath("pwsh.exe") ?? Existing(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell/v1.0/powershell.exe"));
    public static string? Cmd => Existing(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"));
    private static string? Existing(string path) => File.Exists(path) ? path : null;
    /// <summary>
    /// Blank PATH entries are dropped and surrounding quotes stripped; an unset PATH yields null.
    /// </summary>
    private static string? FindOnPath(string name) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.Combine(p.Trim('"'), name)).FirstOrDefault(File.Exists);
    /// <summary>
    /// Mode 1 demands PowerShell and mode 2 demands cmd; any other value tries PowerShell, then
    /// cmd.
    /// </summary>
    public static string ResolveShell(int mode) => mode switch { 1 => PowerShell ?? throw new IOException("PowerShell tidak ditemukan."), 2 => Cmd ?? throw new IOException("Command Prompt tidak ditemukan."), _ => PowerShell ?? Cmd ?? throw new IOException("Terminal Windows belum tersedia.") };
    /// <summary>
    /// Candidates are tried in this order: the app's own folder under
    /// LocalApplicationData\ALBELIX\cli, provider-specific home paths, the PATH match, then for
    /// codex up to 20 codex.exe files under the Codex bin tree. A missing or non-console file fails
    /// IsConsole and is skipped.
    /// </summary>
    public static string? Find(Provider p)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string> { Path.Combine(local, "ALBELIX/cli", p.Command, p.Command + ".exe") };
        if (p.Id == "antigravity") candidates.Add(Path.Combine(local, "agy/bin/agy.exe"));
        if (p.Id == "grok-cli") candidates.Add(Path.Combine(home, ".grok/bin/grok.exe"));
        if (p.Id == "claude-cli") candidates.Add(Path.Combine(home, ".local/bin/claude.exe"));
        var pathFile = FindOnPath(p.Command + ".exe"); if (pathFile != null) candidates.Add(pathFile);
        var codexBin = Path.Combine(local, "OpenAI/Codex/bin"); if (p.Id == "codex" && Directory.Exists(codexBin)) candidates.AddRange(Directory.EnumerateFiles(codexBin, "codex.exe", SearchOption.AllDirectories).Take(20));
        return candidates.FirstOrDefault(IsConsole);
    }
    public static bool IsConsole(string file)
    {
        // Walks the PE headers: MZ signature, the header pointer at 0x3C, the PE signature there,
        // then the Subsystem field 24+68 bytes past it, where 3 means console. A pointer of 0x80
        // puts Subsystem at 0xDC. A file too short to read throws EndOfStreamException, an
        // IOException, and so gives false.
        try { using var r = new BinaryReader(File.OpenRead(file)); if (r.ReadUInt16() != 0x5A4D) return false; r.BaseStream.Position = 0x3C; var p = r.ReadInt32(); if (p < 64 || p > r.BaseStream.Length - 96) return false; r.BaseStream.Position = p; if (r.ReadUInt32() != 0x4550) return false; r.BaseStream.Position = p + 24 + 68; return r.ReadUInt16() == 3; }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    public static async Task<bool> VerifyAsync(string file, CancellationToken ct)
    {
        // A timeout gives false, but if the caller's own token was cancelled,
        // ThrowIfCancellationRequested rethrows, so user cancellation is not read as a broken CLI.
        try { await RunAsync(file, new[] { "--version" }, TimeSpan.FromSeconds(25), ct); return true; }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { ct.ThrowIfCancellationRequested(); return false; }
    }
    public static async Task RunAsync(string exe, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        // For cmd.exe only the last argument is used: a fully qualified, quote-free .cmd path
        // wrapped as /d /s /c ""path"", where /s strips the outer quotes and keeps the inner ones.
        if (Path.GetFileName(exe).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase)) {
            var script = args.Last();
            if (!Path.IsPathFullyQualified(script) || !script.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || script.Contains('"')) throw new IOException("Jalur installer CMD tidak valid.");
            psi.Arguments = "/d /s /c \"\"" + script + "\"\"";
        } else foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        if (!p.Start()) throw new IOException("Proses tidak dapat dimulai.");
        // Caller cancellation and the timeout both surface as OperationCanceledException from
        // WaitForExitAsync.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct); limit.CancelAfter(timeout);
        // Both pipes are drained concurrently so the child cannot block on a full output buffer.
        var stdout = Drain(p.StandardOutput); var stderr = Drain(p.StandardError);
        // The readers get five more seconds after exit; a nonzero exit code becomes an
        // IOException, and any failure kills the whole process tree before rethrowing.
        try { await p.WaitForExitAsync(limit.Token); await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(5), ct); if (p.ExitCode != 0) throw new IOException($"Installer CLI berhenti dengan kode {p.ExitCode}. Buka panduan resmi untuk prasyaratnya."); }
        catch { try { if (!p.HasExited) p.Kill(true); } catch (InvalidOperationException) { } throw; }
    }
    private static async Task Drain(StreamReader reader){ var chars=new char[4096]; while(await reader.ReadAsync(chars)>0){} }
    /// <summary>
    /// Works in a fresh GUID-named temp folder that the finally block deletes, ignoring deletion
    /// errors.
    /// </summary>
    public static async Task InstallAsync(Provider provider, int shellMode, Action<string> report, CancellationToken ct)
    {
        var current = Find(provider);
        if (current != null && await VerifyAsync(current, ct)) { report("CLI sudah terpasang dan merespons --version. Login belum diperiksa."); return; }
        var temp = Path.Combine(Path.GetTempPath(), "lanlator-cli-native-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try {
            if (provider.Id == "codex") await InstallCodexAsync(temp, ct);
            else {
                // grok-cli always uses PowerShell; the shell chosen decides whether ScriptRoot +
                // ".ps1" or + ".cmd" is fetched.
                var shell = ResolveShell(provider.Id == "grok-cli" ? 1 : shellMode); var ps = !Path.GetFileName(shell).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase);
                var ext = ps ? ".ps1" : ".cmd"; var uri = new Uri(provider.ScriptRoot + ext); var script = Path.Combine(temp, "install" + ext);
                await DownloadAsync(uri, script, 2 * 1024 * 1024, ct); report("Menjalankan installer resmi " + uri.Host + " melalui " + (ps ? "PowerShell" : "Command Prompt") + "…");
                // Scripts are capped at 2 MiB; PowerShell runs the file without profile or prompts
                // and with the execution policy bypassed for that process only.
                var args = ps ? new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script } : new[] { "/d", "/s", "/c", script };
                await RunAsync(shell, args, TimeSpan.FromMinutes(10), ct);
            }
            var installed = Find(provider); if (installed == null || !await VerifyAsync(installed, ct)) throw new IOException("Installer selesai, tetapi CLI belum merespons --version. Periksa prasyarat di panduan resmi.");
            report("CLI terpasang dan merespons --version. Login belum diperiksa.");
        } finally { try { Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Each of four tools needs an asset named for the architecture, e.g.
    /// codex-x86_64-pc-windows-msvc.exe.zip, whose URL is under the repository's release path and
    /// whose lowercase sha256 digest matches Hash of the zip. The single matching entry is
    /// extracted to temp, checked with IsConsole and copied over the installed file.
    /// </summary>
    private static async Task InstallCodexAsync(string temp, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/openai/codex/releases/latest"); req.Headers.UserAgent.ParseAdd("LANLATOR-Native-Setup/1.0"); using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64"; var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALBELIX/cli/codex"); Directory.CreateDirectory(dest);
        foreach (var tool in new[] { "codex", "codex-command-runner", "codex-windows-sandbox-service", "codex-windows-sandbox-setup" }) {
            var name = tool + "-" + arch + "-pc-windows-msvc.exe.zip"; var asset = json.RootElement.GetProperty("assets").EnumerateArray().SingleOrDefault(a => a.GetProperty("name").GetString() == name); if (asset.ValueKind == JsonValueKind.Undefined) throw new IOException("Rilis Codex tidak memiliki binary Windows yang dibutuhkan.");
            var url = asset.GetProperty("browser_download_url").GetString()!; var digest = asset.TryGetProperty("digest", out var d) ? d.GetString() : null; if (!url.StartsWith("https://github.com/openai/codex/releases/download/", StringComparison.Ordinal) || digest == null || !Regex.IsMatch(digest, "^sha256:[a-f0-9]{64}$")) throw new IOException("Metadata rilis Codex belum dapat diverifikasi.");
            var zip = Path.Combine(temp, name); await DownloadAsync(new Uri(url), zip, 512*1024*1024, ct); if ("sha256:" + PayloadInstaller.Hash(zip) != digest) throw new IOException("Hash binary Codex tidak cocok.");
            using var z = ZipFile.OpenRead(zip); var entry = z.Entries.SingleOrDefault(e => e.Name == tool + ".exe" || e.Name == tool + "-" + arch + "-pc-windows-msvc.exe"); if (entry == null || entry.Length > 1024*1024*1024) throw new IOException("Arsip Codex tidak sesuai."); var outFile = Path.Combine(temp, tool + ".exe"); entry.ExtractToFile(outFile, true); if (!IsConsole(outFile)) throw new IOException("Binary Codex bukan CLI console."); File.Copy(outFile, Path.Combine(dest, tool + ".exe"), true);
        }
    }
    /// <summary>
    /// HTTPS is required of the requested and, because redirects are followed, the final URI. A
    /// declared Content-Length above max fails up front; otherwise the running total stops the
    /// copy, so with max 2 MiB the chunk crossing 2 MiB throws.
    /// </summary>
    public static async Task DownloadAsync(Uri uri, string file, long max, CancellationToken ct)
    {
        if (uri.Scheme != "https") throw new IOException("Unduhan harus HTTPS."); using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode(); if (response.RequestMessage?.RequestUri?.Scheme != "https" || response.Content.Headers.ContentLength > max) throw new IOException("Unduhan tidak sesuai batas.");
        await using var source = await response.Content.ReadAsStreamAsync(ct); await using var target = File.Create(file); var buffer = new byte[65536]; long total=0; int read;
        while((read=await source.ReadAsync(buffer,ct))>0){ total+=read; if(total>max) throw new IOException("Unduhan terlalu besar."); await target.WriteAsync(buffer.AsMemory(0,read),ct); }
    }
}
