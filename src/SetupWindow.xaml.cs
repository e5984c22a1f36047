/*
 * Drives the setup window: once the splash animation completes, it runs the real install a single
 * time, or in preview mode only shows sample screens. InstallAsync runs SetupInstallFlow on a
 * worker thread and writes a summary JSON under local application data. It then switches the UI to
 * a ready or partial-success state. Retry reruns the install, and Next launches the installed
 * executable and closes the window. The busy flag blocks closing and re-entry while an install
 * runs, and installedExe keeps the app path across retries.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace ALBELIX.Setup;

public partial class SetupWindow : Window
{
    readonly bool preview;
    /// <summary>
    /// started stops a repeated splash Completed event from starting a second install; busy is true
    /// only while InstallAsync runs.
    /// </summary>
    bool started, busy;
    /// <summary>
    /// Set once the application payload is installed and kept across retries, so Next can still
    /// launch the app after a later failure.
    /// </summary>
    string? installedExe;
    SetupInstallResult? result;

    public SetupWindow(bool previewMode)
    {
        preview = previewMode;
        InitializeComponent();
        InstallerSplash.Completed += SplashCompleted;
        // Closing is cancelled while an install is running, and the status line asks the user to
        // wait.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            Status.Text = "Pemasangan masih berjalan. Tunggu sampai selesai.";
            Status.Visibility = Visibility.Visible;
        };
        if (preview)
        {
            Title += " · Pratinjau";
            Status.Text = "Pratinjau tampilan.";
            Status.Visibility = Visibility.Visible;
        }
    }

    async void SplashCompleted()
    {
        if (started) return;
        started = true;
        if (preview) PreviewProgress();
        else await InstallAsync();
    }

    internal void SkipSplash() => InstallerSplash.SkipImmediate();

    internal void SetSplashSnapshotTime(double seconds) =>
        InstallerSplash.SetSnapshotTime(seconds);

    internal void PreviewTerminal() => PreviewProgress();

    internal void PreviewProgress()
    {
        // Preview helpers do nothing during a real install, so they cannot overwrite live
        // progress.
        if (!preview) return;
        SkipSplash();
        ProgressText.Text = "Menyiapkan komponen…";
        Progress.IsIndeterminate = true;
    }

    internal void PreviewComplete()
    {
        if (!preview) return;
        SkipSplash();
        Progress.IsIndeterminate = false;
        Progress.Value = 100;
        Heading.Text = "Selamat datang di LANLATOR";
        Subtitle.Text = "Masuk untuk menghubungkan akun AI dari LANLATOR.";
        ProgressText.Text = "Contoh layar setelah pemasangan selesai.";
        Actions.Visibility = Visibility.Visible;
        RetryButton.Visibility = Visibility.Collapsed;
        // Next stays disabled in preview because there is no installed executable to launch.
        Next.IsEnabled = false;
    }

    async Task InstallAsync()
    {
        // Guards against re-entry; busy is reset in finally, so a failed run can be retried.
        if (busy) return;
        busy = true;
        Actions.Visibility = Visibility.Collapsed;
        Status.Visibility = Visibility.Collapsed;
        Progress.IsIndeterminate = true;
        Heading.Text = "LANLATOR";
        ProgressText.Text = "Memeriksa paket…";
        // Progress callback used from the worker thread; it marshals to the UI thread and always
        // shows one fixed message, ignoring the reported text.
        Action<string> report = _ => Dispatcher.Invoke(() =>
            ProgressText.Text = "Menyiapkan komponen…");
        try
        {
            // Task.Run keeps the install off the UI thread. Because of ??=, a retry after the
            // payload has succeeded skips reinstalling it and only retries the provider tools.
            result = await Task.Run(() => SetupInstallFlow.RunAsync(
                async () => installedExe ??= await PayloadInstaller.InstallAsync(AppContext.BaseDirectory, report, CancellationToken.None),
                provider => CliInstaller.InstallAsync(provider, 0, report, CancellationToken.None)));
            installedExe = result.Executable;
            // If saving throws, the catch below shows the error even though the install finished;
            // installedExe is already set, so Next stays available.
            await SaveSetupResultAsync(result);
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
            // Ready only when every provider tool installed; otherwise Retry and Details are
            // shown.
            var ready = result.Failures.Count == 0;
            Heading.Text = ready ? "Selamat datang di LANLATOR" : "LANLATOR sudah terpasang";
            Subtitle.Text = ready
                ? "Masuk untuk menghubungkan akun AI dari LANLATOR."
                : "Sebagian komponen masih perlu disiapkan.";
            ProgressText.Text = ready
                ? "Pemasangan selesai."
                : "Periksa koneksi internet, lalu coba lagi.";
            Actions.Visibility = Visibility.Visible;
            RetryButton.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            DetailsButton.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            Next.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Progress.IsIndeterminate = false;
            Progress.Value = 0;
            ProgressText.Text = "Pemasangan belum selesai.";
            Status.Text = ex.Message;
            Status.Visibility = Visibility.Visible;
            Actions.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            // Next appears only if the app payload was installed before the failure.
            Next.Visibility = installedExe is null ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { busy = false; }
    }

    static async Task SaveSetupResultAsync(SetupInstallResult installed)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALBELIX");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "cli-setup.json");
        // The JSON goes to a uniquely named temporary file and then replaces the target in one
        // move, rather than being written into it in place.
        var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // grok-cli is listed as skipped and left out of providers, while verified and failed
            // come from the actual run.
            await File.WriteAllTextAsync(staged, JsonSerializer.Serialize(new
            {
                schema = 1,
                providers = Provider.All.Where(p => p.Id != "grok-cli").Select(p => p.Id).ToArray(),
                skipped = new[] { "grok-cli" },
                finalProofRequired = false,
                updated = DateTime.UtcNow.ToString("o"),
                verified = installed.Verified,
                failed = installed.Failures.Keys.ToArray()
            }));
            File.Move(staged, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if the write or the move failed; after a successful move
            // it no longer exists.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (!preview) await InstallAsync();
    }

    void Next_Click(object sender, RoutedEventArgs e)
    {
        // Launching needs a finished, non-preview run with a known executable.
        if (busy || preview || installedExe is null) return;
        try
        {
            var psi = new ProcessStartInfo(installedExe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installedExe)!,
                CreateNoWindow = true
            };
            Process.Start(psi);
            // The window closes only after the process has started; a start failure leaves it open
            // and shows the error.
            Close();
        }
        catch (Exception exc)
        {
            Status.Text = "LANLATOR belum dapat dibuka. " + exc.Message;
            Status.Visibility = Visibility.Visible;
        }
    }

    void Details_Click(object sender, RoutedEventArgs e)
    {
        if (result is null) return;
        // Each failure is shown as the provider's command and its error message, with entries
        // separated by blank lines.
        MessageBox.Show(this, string.Join("\n\n", result.Failures.Select(pair =>
            Provider.Get(pair.Key).Command + "\n" + pair.Value)),
            "Komponen perlu diperiksa", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
