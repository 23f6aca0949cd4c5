using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using OpenTrack.Windows.Platform;

namespace OpenTrack.Windows.Views;

/// <summary>The part of a window's theme that brushes don't reach: the frame Windows draws around it.</summary>
internal static class WindowFrame
{
    private const int UseImmersiveDarkMode = 20;

    public static void ApplyTheme(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the window exists there is no frame yet; SourceInitialized applies it then.
        if (handle == IntPtr.Zero) return;
        var dark = Registration.AppsUseLightTheme ? 0 : 1;
        DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
