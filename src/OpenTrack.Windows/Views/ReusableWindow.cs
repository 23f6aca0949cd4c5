using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using OpenTrack.Windows.Platform;

namespace OpenTrack.Windows.Views;

/// <summary>A window that App shows again and again: closing only hides it, and its frame follows the theme.</summary>
public abstract class ReusableWindow : Window
{
    /// <summary>
    /// The DWM attribute that draws the window frame dark.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;

    /// <summary>Sets what dynamic brushes don't reach: the frame Windows draws around the window.</summary>
    public void ApplyTheme()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the window exists there is no frame yet; SourceInitialized applies it then.
        if (handle == IntPtr.Zero) return;
        // A light app theme turns the dark frame off; anything else turns it on.
        var dark = Registration.AppsUseLightTheme ? 0 : 1;
        DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyTheme();
    }

    // When the app shuts down, WPF ignores this cancel and the window closes for good.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        // The base still runs after the cancel, so Closing handlers see a cancelled close.
        base.OnClosing(e);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
