using Microsoft.Win32;
using OpenTrack.Store;

namespace OpenTrack.Windows.Platform;

/// <summary>What the app keeps in the user's registry: its URL scheme, its place among the login items, and the theme it reads.</summary>
public static class Registration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Empty when the process path is unknown.
    /// </summary>
    private static string Executable => Environment.ProcessPath ?? "";

    /// <summary>Makes the browser's <c>opentrack://connect…</c> launch this executable with the URL.</summary>
    public static void RegisterUrlScheme()
    {
        using var scheme = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{TrackerStore.CallbackScheme}");
        scheme.SetValue("", $"URL:{AppInfo.Name}");
        // The empty "URL Protocol" value marks the key as a URL handler; %1 passes the whole URL.
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Executable}\" \"%1\"");
    }

    /// <summary>Whether Windows starts the app, out of sight, when the user signs in.</summary>
    public static bool OpensAtLogin
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(AppInfo.Name) is not null;
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted for spaces; --background keeps the login launch out of sight.
            if (value) run.SetValue(AppInfo.Name, $"\"{Executable}\" --background");
            else run.DeleteValue(AppInfo.Name, throwOnMissingValue: false);
        }
    }

    /// <summary>Points an existing login item at this executable, which an update may have moved.</summary>
    public static void RefreshOpenAtLogin()
    {
        // Rewrites the value with the current executable path; it never adds a missing one.
        if (OpensAtLogin) OpensAtLogin = true;
    }

    /// <summary>The apps' theme; light when the value is missing, as on Windows before dark mode.</summary>
    public static bool AppsUseLightTheme => ReadsLight("AppsUseLightTheme");

    /// <summary>The taskbar's theme, which the tray glyph has to stand out from.</summary>
    public static bool TaskbarUsesLightTheme => ReadsLight("SystemUsesLightTheme");

    private static bool ReadsLight(string name)
    {
        using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        // Only a DWORD 0 reads as dark; a missing or other value reads as light.
        return personalize?.GetValue(name) is not 0;
    }
}
