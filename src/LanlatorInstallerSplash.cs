/*
 * Turns a logo image into coloured dots that fly from a ring around the centre into the logo's
 * shape, then cross-fades to the real logo. The constructor samples the logo once into particles.
 * Loaded hooks Tick to the render loop, which advances the shared elapsed time, and OnRender draws
 * from that time alone. Only a natural finish raises Completed; SkipImmediate just collapses, and
 * SetSnapshotTime freezes a chosen moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ALBELIX.Setup;

public sealed class LanlatorInstallerSplash : FrameworkElement
{
	private readonly Particle[] particles;
	private readonly BitmapImage logo = new(new Uri("pack://application:,,,/Assets/lanlator.png"));
	private readonly Stopwatch timer = new();
	private TimeSpan lastFrame;
	private double elapsed;
	private bool active, finished, snapshot;
	public event Action Completed;
	public const double DurationSeconds = 6.8;
	public LanlatorInstallerSplash()
	{
		ClipToBounds = true;
		RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
		// Both axes use the width factor, so the grid is 74 pixels wide and keeps the logo's
		// aspect ratio.
		var grid = new FormatConvertedBitmap(new TransformedBitmap(logo, new ScaleTransform(74.0 / logo.PixelWidth, 74.0 / logo.PixelWidth)), PixelFormats.Bgra32, null, 0);
		var pixels = new byte[grid.PixelWidth * grid.PixelHeight * 4]; grid.CopyPixels(pixels, grid.PixelWidth * 4, 0);
		var draws = new List<Particle>(); var brushPool = new Dictionary<int, Brush>();
		for (var y = 0; y < grid.PixelHeight; y++) for (var x = 0; x < grid.PixelWidth; x++)
		{
			// Bgra32 stores each pixel as B, G, R, A bytes; pixels with alpha under 125 make no
			// particle.
			var i = (y * grid.PixelWidth + x) * 4; if (pixels[i + 3] < 125) continue;
			// Colours are darkened to 83% and packed into one int, so equal colours share one
			// frozen brush.
			var rgb = (byte)(pixels[i + 2] * .83) << 16 | (byte)(pixels[i + 1] * .83) << 8 | (byte)(pixels[i] * .83);
			if (!brushPool.TryGetValue(rgb, out var brush)) { brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16 & 255), (byte)(rgb >> 8 & 255), (byte)rgb)); brush.Freeze(); brushPool.Add(rgb, brush); }
			// Position is the pixel centre as a 0–1 fraction of the grid, the angle steps by a
			// fixed amount per particle, the radius lies in [0, 1), and the delay cycles from 0 to
			// 0.55 s.
			var n = draws.Count; draws.Add(new((x + .5) / grid.PixelWidth, (y + .5) / grid.PixelHeight, n * 2.399963, Math.Sqrt(n * 131 % 1009 / 1009.0), (n % 11) * 0.055, brush));
		}
		particles = draws.ToArray();
		// A snapshot or finished splash must not restart the clock.
		Loaded += (_, _) => { if (snapshot || finished) return; timer.Restart(); active = true; CompositionTarget.Rendering += Tick; };
		Unloaded += (_, _) => Stop();
	}
	private static double Ease(double value) { value = Math.Clamp(value, 0, 1); return value * value * (3 - 2 * value); }
	private void Tick(object sender, EventArgs e)
	{
		// Frames under 30 ms apart are skipped.
		if (!active || e is not RenderingEventArgs args || args.RenderingTime - lastFrame < TimeSpan.FromMilliseconds(30)) return;
		lastFrame = args.RenderingTime; elapsed = timer.Elapsed.TotalSeconds;
		// With system animations off, the splash lasts 1.2 s and only the static logo is drawn.
		var totalDuration = SystemParameters.ClientAreaAnimation ? DurationSeconds : 1.2;
		if (elapsed >= totalDuration)
		{
			Stop(); finished = true; Visibility = Visibility.Collapsed; IsHitTestVisible = false; Completed?.Invoke(); return;
		}
		InvalidateVisual();
	}
	private void Stop() { CompositionTarget.Rendering -= Tick; active = false; timer.Stop(); }
	public void SkipImmediate()
	{
		Stop(); finished = true; Visibility = Visibility.Collapsed;
	}
	public void SetSnapshotTime(double seconds)
	{
		// Setting snapshot also keeps a later Loaded from starting the clock.
		Stop(); snapshot = true; finished = false; elapsed = Math.Clamp(seconds, 0, DurationSeconds); Visibility = Visibility.Visible; InvalidateVisual();
	}
	protected override void OnRender(DrawingContext dc)
	{
		dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
		if (ActualWidth <= 0 || ActualHeight <= 0) return;
		var logoWidth = Math.Min(230, Math.Min(ActualWidth * .58, ActualHeight * .78)); var logoRect = new Rect((ActualWidth - logoWidth) / 2, (ActualHeight - logoWidth) / 2, logoWidth, logoWidth * logo.PixelHeight / logo.PixelWidth);
		// Reveal eases from 0 to 1 between 5.4 s and 6.1 s, fading the dots out as the logo fades
		// in.
		var reveal = snapshot || SystemParameters.ClientAreaAnimation ? Ease((elapsed - 5.4) / .7) : 1;
		var radius = Math.Min(ActualWidth, ActualHeight) * .53;
		if (reveal < 1)
		{
			dc.PushOpacity(1 - reveal);
			foreach (var p in particles)
			{
				// Each dot moves from 0.8 s plus its delay over 3.5 s, so the last lands by 4.85
				// s, before the reveal.
				var travel = Ease((elapsed - .8 - p.Delay) / 3.5);
				// Start points lie on an ellipse 1.25 times wider than tall.
				var startX = ActualWidth / 2 + Math.Cos(p.Angle) * radius * p.Radius * 1.25; var startY = ActualHeight / 2 + Math.Sin(p.Angle) * radius * p.Radius;
				var x = startX + (logoRect.Left + p.X * logoRect.Width - startX) * travel; var y = startY + (logoRect.Top + p.Y * logoRect.Height - startY) * travel;
				// Radius grows from 0.24 to 0.45 of one sampled pixel, e.g. 230 / 74 × 0.45 ≈ 1.4
				// at full logo width.
				var ps = logoWidth / 74 * (.24 + .21 * travel);
				dc.DrawEllipse(p.Color, null, new Point(x, y), ps, ps);
			}
			dc.Pop();
		}
		if (reveal > 0) { dc.PushOpacity(reveal); dc.DrawImage(logo, logoRect); dc.Pop(); }
	}
	private sealed record Particle(double X, double Y, double Angle, double Radius, double Delay, Brush Color);
}
