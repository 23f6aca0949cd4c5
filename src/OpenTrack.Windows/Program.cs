/*
 * Entry point: applies an optional OPENTRACK_LANG culture to L and the UI culture, then either
 * runs App as the single instance or forwards its arguments to the one already running.
 */
using System.Globalization;
using OpenTrack.Localization;
using OpenTrack.Windows.Platform;

namespace OpenTrack.Windows;

public static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    public static int Main(string[] args)
    {
        var language = Environment.GetEnvironmentVariable("OPENTRACK_LANG");
        if (language is { Length: > 0 })
        {
            var culture = new CultureInfo(language);
            L.Culture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }

        var instance = SingleInstance.TryAcquire();
        if (instance == null)
        {
            // Already running: let that instance take the foreground and hand it the arguments.
            AllowSetForegroundWindow(-1);
            // Passing -1 lets any process take the foreground; the exit code is 0 when forwarding
            // succeeded and 1 otherwise.
            return SingleInstance.Forward(args) ? 0 : 1;
        }

        var app = new App(instance, args);
        app.InitializeComponent();
        return app.Run();
    }
}
