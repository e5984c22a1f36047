/*
 * Applies an update from command-line arguments. It shows a small status window and waits for the
 * running app process named by /wait-pid to exit. It then installs the update for
 * /expected-version and starts the new executable. Any error is shown in a message box, and the
 * window and application are shut down at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ALBELIX.Setup;

public static class UpdateInstall
{
    public static async Task RunAsync(App app, string[] args)
    {
        var label = new System.Windows.Controls.TextBlock
        {
            Text = "Menunggu LANLATOR ditutup…",
            Margin = new(24),
            TextWrapping = TextWrapping.Wrap
        };
        var window = new Window
        {
            Title = "Pembaruan LANLATOR",
            Width = 430,
            Height = 150,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = label
        };
        window.Show();
        // One token bounds both the wait and the install; after three minutes both are cancelled,
        // which is reported as an error.
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            var pidIndex = Array.IndexOf(args, "/wait-pid");
            var versionIndex = Array.IndexOf(args, "/expected-version");
            // Each flag must be followed by a value, for example /wait-pid 1234 /expected-version
            // 2.1.0; a missing or unparsable value fails before anything is installed.
            if (pidIndex < 0 || pidIndex + 1 >= args.Length ||
                !int.TryParse(args[pidIndex + 1], out var pid) ||
                versionIndex < 0 || versionIndex + 1 >= args.Length ||
                !Version.TryParse(args[versionIndex + 1], out var expected))
                throw new IOException("Argumen pembaruan tidak lengkap.");
            Process? existing = null;
            // GetProcessById throws ArgumentException when no process has that id, so an app that
            // has already exited simply skips the wait.
            try { existing = Process.GetProcessById(pid); }
            catch (ArgumentException) { }
            if (existing is not null) using (existing)
            {
                if (!existing.HasExited)
                {
                    var path = existing.MainModule?.FileName;
                    var root = Path.GetFullPath(PayloadInstaller.Target) + Path.DirectorySeparatorChar;
                    // The process is waited on only if its executable lies under the install
                    // target and it runs in the same session; the trailing separator stops a
                    // sibling folder sharing the prefix from matching.
                    if (path is null || !Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                        existing.SessionId != Process.GetCurrentProcess().SessionId)
                        throw new IOException("Proses LANLATOR tidak cocok dengan instalasi ini.");
                    await existing.WaitForExitAsync(stop.Token);
                }
            }
            label.Text = "Memasang pembaruan terverifikasi…";
            // The raw version string from the arguments is passed on rather than the parsed
            // Version; progress text is marshalled to the UI thread.
            var exe = await Task.Run(() => PayloadInstaller.InstallUpdateAsync(
                AppContext.BaseDirectory, args[versionIndex + 1],
                text => app.Dispatcher.Invoke(() => label.Text = text), stop.Token));
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Pembaruan belum terpasang: " + ex.Message + "\nBuka kembali LANLATOR untuk mencoba lagi.",
                "Pembaruan LANLATOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            window.Close();
            // The application is shut down on every path, whether the update succeeded or failed.
            app.Shutdown();
        }
    }
}
