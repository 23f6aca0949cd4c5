/*
 * Runs the tray application. Startup loads settings, builds the tracker store, updater, panel view
 * model and panel window, then connects tray menu events, store events and Windows system events
 * to their handlers. Dispatcher timers drive the one-second clock, the running-entry refresh and
 * update checks. Launch arguments pass through HandleArguments, whether from this process or
 * forwarded by a later launch through SingleInstance. The tray state and tooltip are recomputed
 * from the store on each change and tick, and the brush palette is rebuilt when Windows colour
 * preferences change.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using OpenTrack.Api;
using OpenTrack.Formatting;
using OpenTrack.Localization;
using OpenTrack.Store;
using OpenTrack.Support;
using OpenTrack.Updates;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.Tray;
using OpenTrack.Windows.Updates;
using OpenTrack.Windows.ViewModels;
using OpenTrack.Windows.Views;

namespace OpenTrack.Windows;

public partial class App : Application, IShell
{
    public static string SettingsPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Open Track", "settings.json");

    private readonly SingleInstance _instance;
    private readonly string[] _args;
    /// <summary>
    /// These are assigned in OnStartup rather than the constructor, so they are unset until startup
    /// runs; OnExit reaches _tray and _settings through null-conditional calls.
    /// </summary>
    private Settings _settings = null!;
    private TrackerStore _store = null!;
    private Updater _updater = null!;
    private PanelViewModel _model = null!;
    private PanelWindow _panel = null!;
    private TrayIcon _tray = null!;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Makes Quit call Shutdown at most once, even if both the tray menu and the updater's callback
    /// ask to quit.
    /// </summary>
    private bool _quitting;

    public App(SingleInstance instance, string[] args) { _instance = instance; _args = args; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // UI-thread exceptions are logged and marked handled so the app keeps running, while the
        // AppDomain handler can only log. Faults in tasks discarded with _ = below are seen only
        // by the unobserved-task handler.
        DispatcherUnhandledException += (_, args) => { Log.Write($"Unhandled: {args.Exception}"); args.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Write($"Fatal: {args.ExceptionObject}");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => { Log.Write($"Unobserved: {args.Exception}"); args.SetObserved(); };
        Log.Write($"Open Track {AppInfo.Version} starting ({Environment.OSVersion})");

        ApplyPalette();
        _settings = Settings.Load(SettingsPath);
        _store = CreateStore(_settings);
        _updater = new Updater(_settings, Quit);
        _model = new PanelViewModel(_store, _updater, this);
        _panel = new PanelWindow(_model);

        _tray = new TrayIcon();
        // A tray click or the menu's open command anchors the panel at TrayIcon.Cursor; a balloon
        // click uses the FlyoutPlacement default corner.
        _tray.Clicked += TogglePanel;
        _tray.OpenPanel += () => ShowPanel(TrayIcon.Cursor);
        _tray.ToggleTimer += ToggleTimer;
        _tray.OpenBrowser += () => OpenUrl(_store.WebAppUrl);
        _tray.OpenSettings += OpenSettings;
        _tray.Quit += Quit;
        _tray.BalloonClicked += () => ShowPanel(DefaultAnchor());

        // Refreshing on Ticked as well as Changed lets the tooltip's elapsed clock advance, since
        // Tick is called every second below.
        _store.Changed += UpdateTray;
        _store.Ticked += UpdateTray;
        _updater.Found += feed =>
            _tray.ShowBalloon(L.F("Open Track {0} is available", feed.Version), L.T("Open the panel to install it."));
        UpdateTray();

        // Dispatcher timers run every callback on the UI thread. The update check runs once 20
        // seconds after launch and then hourly, both through CheckIfDueAsync.
        Every(TimeSpan.FromSeconds(1), _store.Tick);
        Every(TrackerStore.PollInterval, () => _ = _store.RefreshRunningAsync());
        Every(TimeSpan.FromHours(1), () => _ = _updater.CheckIfDueAsync());
        After(TimeSpan.FromSeconds(20), () => _ = _updater.CheckIfDueAsync());

        // Each system-event handler posts its work through Dispatcher.BeginInvoke, so the store
        // and windows are touched on the UI thread whichever thread raises the event. Only a
        // resume triggers a full refresh.
        SystemEvents.PowerModeChanged += (_, args) =>
        {
            if (args.Mode == PowerModes.Resume) Dispatcher.BeginInvoke(() => _ = _store.RefreshAllAsync());
        };
        SystemEvents.UserPreferenceChanged += (_, args) =>
        {
            if (args.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)
                Dispatcher.BeginInvoke(ThemeChanged);
        };
        SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.BeginInvoke(_tray.Refresh);

        Registration.RegisterUrlScheme();
        Registration.RefreshOpenAtLogin();
        _instance.Listen(args => Dispatcher.BeginInvoke(() => HandleArguments(args, true)));

        // Not awaited; HandleArguments separately awaits a refresh when a timer switch arrives
        // while the account is still loading.
        if (_store.IsSignedIn) _ = _store.RefreshAllAsync();
        HandleArguments(_args, false);
        // Lambdas let DebugLaunch read _settingsWindow when it needs it, because that field starts
        // null and is filled later.
        DebugLaunch.Run(() => _panel, () => _settingsWindow, () => { OpenSettings(); ShowPanel(DefaultAnchor()); });
    }

    private static TrackerStore CreateStore(Settings settings)
    {
        // Lets a build run against a specific server without touching the stored credentials.
        var server = Environment.GetEnvironmentVariable("OPENTRACK_SERVER");
        var key = Environment.GetEnvironmentVariable("OPENTRACK_API_KEY");
        // Both variables must be non-empty. If ServerAddress.Normalize rejects the address with
        // ApiException, the override is logged and the store uses the saved settings and
        // CredentialManager.
        if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(key))
        {
            try { return new TrackerStore(Settings.InMemory(), new MemoryCredentialStore(), ServerAddress.Normalize(server), key); }
            catch (ApiException) { Log.Write($"Ignoring OPENTRACK_SERVER={server}: not a valid address"); }
        }
        return new TrackerStore(settings, new CredentialManager());
    }

    private async void HandleArguments(string[] args, bool remote)
    {
        // The timer switches act on the server's timer, which a loading account has not fetched yet.
        if (_store.Phase == Phase.Loading && args.Any(a => a is "--toggle" or "--start" or "--stop")) await _store.RefreshAllAsync();
        // Example: a plain second launch forwards no arguments, so handled and background stay
        // false and the running instance shows its panel. A first launch with only --background
        // shows it only when not signed in.
        bool handled = false, background = false;
        foreach (var arg in args)
        {
            if (arg.StartsWith("opentrack:", StringComparison.OrdinalIgnoreCase))
            {
                _store.HandleCallback(arg);
                ShowPanel(DefaultAnchor());
                handled = true;
            }
            else if (arg == "--toggle") { ToggleTimer(); handled = true; }
            else if (arg == "--start") { if (!_store.IsTracking) _ = _store.StartAsync(); handled = true; }
            else if (arg == "--stop") { _ = _store.StopAsync(); handled = true; }
            else if (arg == "--background") background = true;
        }
        // A background launch stays out of sight unless this instance still needs a sign-in;
        // arguments forwarded from a second launch never show the panel for that reason.
        if (!handled && (!background || (!remote && !_store.IsSignedIn))) ShowPanel(DefaultAnchor());
    }

    private void TogglePanel()
    {
        // A visible panel is hidden; otherwise it reopens unless it hid within the last 300 ms. If
        // it hid 120 ms ago the click is dropped; 400 ms ago it opens.
        if (_panel.IsVisible) { _panel.Hide(); return; }
        // One click both hides the panel and fires Clicked; ignore the reopen.
        if ((DateTime.UtcNow - _panel.HiddenAt).TotalMilliseconds < 300) return;
        ShowPanel(TrayIcon.Cursor);
    }

    private void ShowPanel(ScreenPoint anchor) => _panel.ShowAt(anchor);

    private static ScreenPoint DefaultAnchor() => FlyoutPlacement.PrimaryCorner();

    private void ToggleTimer()
    {
        // When signed out, the panel opens instead of the timer changing, both from the tray and
        // from --toggle.
        if (!_store.IsSignedIn) { ShowPanel(DefaultAnchor()); return; }
        if (!_store.IsTracking) _ = _store.StartAsync(); else _ = _store.StopAsync();
    }

    private void UpdateTray()
    {
        string tooltip;
        TrayState state;
        // Cases are checked in order: signed out, this account's running entry, the first
        // OtherRunning entry, then idle. A running entry with description "Write report" and no
        // project gives the detail line "Write report"; with neither, no third line is added.
        if (!_store.IsSignedIn)
        {
            state = TrayState.SignedOut;
            tooltip = $"{AppInfo.Name}\n{L.T("Not signed in")}";
        }
        else if (_store.Running is { } running)
        {
            state = TrayState.Tracking;
            var detail = string.Join(" · ", new[] { running.Description, running.Project?.Name }
                .Where(s => !string.IsNullOrEmpty(s)));
            tooltip = $"{AppInfo.Name}\n{L.F("Tracking {0}", DurationFormatting.Clock(_store.ElapsedSeconds))}" +
                      (detail.Length > 0 ? $"\n{detail}" : "");
        }
        else if (_store.OtherRunning.FirstOrDefault() is { } other)
        {
            state = TrayState.Tracking;
            tooltip = $"{AppInfo.Name}\n{L.F("Tracking {0} in {1}",
                DurationFormatting.Clock(other.Entry.SecondsAt(_store.Now)), other.Workspace.Name)}";
        }
        else
        {
            state = TrayState.Idle;
            tooltip = $"{AppInfo.Name}\n{L.T("Not tracking")}";
        }
        // The last argument is true only when signed in, Phase is Ready and the store is not busy.
        _tray.Update(state, tooltip, _store.IsTracking, _store.IsSignedIn && _store.Phase == Phase.Ready && !_store.IsBusy);
    }

    public void OpenUrl(Uri url)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception ex) { Log.Write($"Could not open {url}: {ex.Message}"); }
    }

    public void OpenSettings()
    {
        _panel.Hide();
        _settingsWindow ??= new SettingsWindow(new SettingsViewModel(_store, _updater));
        _settingsWindow.Show();
        if (_settingsWindow.WindowState == WindowState.Minimized) _settingsWindow.WindowState = WindowState.Normal;
        _settingsWindow.Activate();
    }

    public void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on every shutdown path, including Quit: the tray is disposed, settings saved and
        // the single-instance handle released.
        _tray?.Dispose();
        _settings?.Save();
        _instance.Dispose();
        Log.Write("Open Track exiting");
        base.OnExit(e);
    }

    private void ThemeChanged()
    {
        ApplyPalette();
        _tray.Refresh();
        _panel.ApplyTheme();
        _settingsWindow?.ApplyTheme();
    }

    // Control templates bind brushes dynamically, so swapping these re-skins every control without
    // rebuilding the visual tree.
    private void ApplyPalette()
    {
        bool dark = !Registration.AppsUseLightTheme;
        ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;

        // Splits a packed value high byte first into A, R, G, B: 0x80FF0000 gives A 0x80, R 0xFF,
        // G 0, B 0.
        static Color Argb(uint value) => Color.FromArgb(
            (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        var accent = AccentColor();

        void Brush(string key, Color color) { var b = new SolidColorBrush(color); b.Freeze(); Resources[key] = b; }
        Brush("OtPanel", dark ? Argb(0xFF2C2C34) : Argb(0xFFF9F9F9));
        Brush("OtText", dark ? Argb(0xFFFFFFFF) : Argb(0xE4000000));
        Brush("OtTextSecondary", dark ? Argb(0xC6FFFFFF) : Argb(0x9E000000));
        Brush("OtCard", dark ? Argb(0x0EFFFFFF) : Argb(0xB3FFFFFF));
        Brush("OtCardStroke", dark ? Argb(0x19FFFFFF) : Argb(0x0F000000));
        Brush("OtSubtle", dark ? Argb(0x0FFFFFFF) : Argb(0x09000000));
        Brush("OtSubtleHover", dark ? Argb(0x16FFFFFF) : Argb(0x12000000));
        Brush("OtDivider", dark ? Argb(0x16FFFFFF) : Argb(0x14000000));
        // Dark mode lightens the accent by 0.45, so the fallback (0, 95, 184) becomes (114, 167,
        // 215).
        Brush("OtAccent", dark ? Lighten(accent, 0.45) : accent);
        Brush("OtOnAccent", dark ? Argb(0xFF000000) : Argb(0xFFFFFFFF));
        Brush("OtCaution", dark ? Argb(0xFFFFC800) : Argb(0xFFBC5A00));
        Brush("OtCautionBackground", dark ? Argb(0xFF433519) : Argb(0xFFFFF4CE));
        Brush("OtInfoBackground", dark ? Argb(0x1A003E92) : Argb(0xFFF0F6FF));
        Brush("OtSwitchOff", dark ? Argb(0xC6FFFFFF) : Argb(0x9E000000));
    }

    // The theme's actual accent (HKCU\Software\Microsoft\Windows\DWM\AccentColor), with a blue
    // fallback when it is not set.
    private static Color AccentColor()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
        // The value must come back as an int; a missing key or value, or any other type, gives the
        // fallback. Alpha is dropped: 0xFF112233 gives R 0x33, G 0x22, B 0x11.
        if (key?.GetValue("AccentColor") is int abgr)
            // The registry stores AABBGGRR.
            return Color.FromRgb((byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16));
        return Color.FromRgb(0, 95, 184);
    }

    /// <summary>
    /// Moves each channel toward 255 by the given fraction and truncates: R 100 with 0.5 gives 100
    /// + 155 × 0.5 = 177.5, stored as 177.
    /// </summary>
    private static Color Lighten(Color c, double amount) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));

    /// <summary>
    /// The repeating timer is never stopped, so it lasts for the app's life; Background priority
    /// runs its ticks after input and rendering work.
    /// </summary>
    private void Every(TimeSpan interval, Action action)
    {
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = interval };
        timer.Tick += (_, _) => action();
        timer.Start();
    }

    // One-shot timer, used to delay the first update check after launch.
    private void After(TimeSpan delay, Action action)
    {
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = delay };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }
}
