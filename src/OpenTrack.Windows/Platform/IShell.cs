namespace OpenTrack.Windows.Platform;

/// <summary>What the view models ask of the app itself: open a page in the browser, the settings window, or quit.</summary>
public interface IShell
{
    void OpenUrl(Uri url);
    void OpenSettings();
    /// <summary>
    /// The app's implementation may be called more than once; later calls do nothing.
    /// </summary>
    void Quit();
}
