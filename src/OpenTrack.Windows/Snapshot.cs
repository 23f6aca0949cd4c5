/*
 * Runs once at startup with getters for the panel and settings windows, so each tick captures
 * whichever of them exist and are visible at that moment. Each capture draws an opaque backing and
 * then the window content into a bitmap at device-pixel size, which is saved as PNG.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.Tray;

namespace OpenTrack.Windows;

/// <summary>
/// Launch-time debugging hooks: OPENTRACK_OPEN_SETTINGS=1 opens the settings window, and
/// OPENTRACK_SNAPSHOT names a folder that receives each tray icon as PNG and, every three
/// seconds, PNGs of the open panel and settings windows.
/// </summary>
internal static class DebugLaunch
{
    public static void Run(Func<Window?> panel, Func<Window?> settings, Action openSettings)
    {
        // Only the exact value "1" opens settings; an unset or empty OPENTRACK_SNAPSHOT ends the
        // method before any file or timer is created.
        if (Environment.GetEnvironmentVariable("OPENTRACK_OPEN_SETTINGS") == "1") openSettings();

        if (Environment.GetEnvironmentVariable("OPENTRACK_SNAPSHOT") is not { Length: > 0 } folder)
            return;

        Directory.CreateDirectory(folder);
        foreach (var state in Enum.GetValues<TrayState>())
        {
            // Two lowercased files per tray state, such as tray-signedout-dark.png drawn in white
            // and tray-signedout-light.png in the darker colour, both at size 64.
            File.WriteAllBytes(Path.Combine(folder, $"tray-{state}-dark.png".ToLowerInvariant()), TrayIcon.Png(state, System.Windows.Media.Colors.White, 64));
            File.WriteAllBytes(Path.Combine(folder, $"tray-{state}-light.png".ToLowerInvariant()), TrayIcon.Png(state, System.Windows.Media.Color.FromRgb(0x1B, 0x1B, 0x1B), 64));
        }

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            Snapshot(panel(), Path.Combine(folder, "panel.png"));
            Snapshot(settings(), Path.Combine(folder, "settings.png"));
        };
        timer.Start();
    }

    private static void Snapshot(Window? window, string path)
    {
        // Skips hidden windows, content that is not a FrameworkElement, and layout not yet
        // measured (width under 1).
        if (window is not { IsVisible: true } || window.Content is not FrameworkElement root || root.ActualWidth < 1) return;
        try
        {
            var scale = VisualTreeHelper.GetDpi(root);
            // Pixel size is the DIP size times the DPI scale, rounded up: 361 wide at scale 1.5
            // gives 541.5, so 542 pixels.
            var width = (int)Math.Ceiling(root.ActualWidth * scale.DpiScaleX);
            var height = (int)Math.Ceiling(root.ActualHeight * scale.DpiScaleY);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Paint an opaque backing first: the window's own background, or the panel colour.
                System.Windows.Media.Brush backing = window.Background is SolidColorBrush b && b.Color.A > 0
                    ? b : (System.Windows.Media.Brush)Application.Current.Resources["OtPanel"];
                context.DrawRectangle(backing, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                context.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            }
            var bitmap = new RenderTargetBitmap(width, height, scale.PixelsPerInchX, scale.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(path);
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { Log.Write("Snapshot failed: " + ex.Message); }
    }
}
