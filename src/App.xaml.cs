/*
 * Starts the setup in one of three ways: a normal single-instance window, an update run handed to
 * UpdateInstall.RunAsync, or a preview run. Non-preview runs take a per-user named mutex, and
 * OnExit releases it only when this process owns it. The render flags put SetupWindow into
 * successive states (splash times, skipped splash, complete) and pass its content to SaveSnapshot.
 * SaveSnapshot lays that content out off-screen and writes it as a PNG.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ALBELIX.Setup;

public partial class App : Application
{
    /// <summary>
    /// Created only for non-preview runs, so a second normal instance for the same user sees it as
    /// taken and exits.
    /// </summary>
    private Mutex? mutex;
    /// <summary>
    /// Set only when WaitOne granted ownership, because calling ReleaseMutex on a mutex this thread
    /// does not own throws.
    /// </summary>
    private bool owned;

    protected override void OnExit(ExitEventArgs e)
    {
        if (owned) mutex?.ReleaseMutex();
        mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Expects root to be a Panel whose first child is step one and second is the splash, otherwise
    /// the casts throw.
    /// </summary>
    private static void SaveSnapshot(FrameworkElement root, string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var panel = (Panel)root;
        var step1 = (FrameworkElement)panel.Children[0];
        var splash = (FrameworkElement)panel.Children[1];
        step1.Measure(new Size(452, double.PositiveInfinity));
        // The height is the taller of step one's natural height and the splash's height while it
        // is shown, so either screen fits in one 452-wide image.
        var size = new Size(452, Math.Max(step1.DesiredSize.Height, splash.IsVisible ? splash.Height : 0));
        // The window is never shown, so fixing the size and running Measure, Arrange and
        // UpdateLayout gives the tree a final layout before it is rendered.
        root.Width = size.Width;
        root.Height = size.Height;
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
        // At 96 DPI one pixel equals one layout unit, and the ceiling rounds a height such as
        // 600.4 up to 601 so the bottom row is not clipped.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
        using var stream = File.Create(Path.GetFullPath(outputPath));
        encoder.Save(stream);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Preview runs skip the single-instance check below.
        var preview = e.Args.Contains("--preview") || e.Args.Contains("--render") || e.Args.Contains("--render-splash");
        if (!preview)
        {
            mutex = new Mutex(false, "LANLATOR.Native.Setup." + Environment.UserName);
            try
            {
                // A zero timeout tests the mutex without blocking.
                owned = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // A mutex left by a process that exited without releasing it still becomes owned
                // by this call.
                owned = true;
            }
            if (!owned)
            {
                MessageBox.Show("LANLATOR Setup sudah terbuka.", "LANLATOR Setup");
                Shutdown();
                return;
            }
        }
        if (e.Args.Contains("/update"))
        {
            // No window is shown here, so the process stays alive until Shutdown is called
            // explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            UpdateInstall.RunAsync(this, e.Args);
            return;
        }
        var window = new SetupWindow(preview);
        if (e.Args.Contains("--terminal"))
        {
            window.PreviewTerminal();
        }
        if (e.Args.Contains("--render-splash"))
        {
            var index = Array.IndexOf(e.Args, "--render-splash");
            // The flag must be followed by an output directory, otherwise the process exits with
            // code 2.
            if (index + 1 >= e.Args.Length)
            {
                Shutdown(2);
                return;
            }
            var directory = Path.GetFullPath(e.Args[index + 1]);
            Directory.CreateDirectory(directory);
            var content = (FrameworkElement)window.Content;
            var stages = new[]
            {
                ("splash-1-scattered.png", 0.35),
                ("splash-2-converge.png", 2.8),
                ("splash-3-formed.png", 4.9),
                ("splash-4-logo.png", 6.4),
            };
            // Each pass re-renders the same content element, so the files capture successive
            // states of one window.
            foreach (var (file, at) in stages)
            {
                window.SetSplashSnapshotTime(at);
                SaveSnapshot(content, Path.Combine(directory, file));
            }
            window.SkipSplash();
            SaveSnapshot(content, Path.Combine(directory, "setup-step1.png"));
            window.PreviewComplete();
            SaveSnapshot(content, Path.Combine(directory, "setup-complete.png"));
            Shutdown();
            return;
        }
        if (e.Args.Contains("--render"))
        {
            var index = Array.IndexOf(e.Args, "--render");
            if (index + 1 >= e.Args.Length)
            {
                Shutdown(2);
                return;
            }
            // Here the argument after the flag is a file path, not a directory.
            window.SkipSplash();
            SaveSnapshot((FrameworkElement)window.Content, e.Args[index + 1]);
            Shutdown();
            return;
        }
        window.Show();
    }
}
