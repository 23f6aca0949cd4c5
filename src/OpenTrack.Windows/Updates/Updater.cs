using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using OpenTrack.Localization;
using OpenTrack.Store;
using OpenTrack.Updates;
using OpenTrack.Windows.Platform;

namespace OpenTrack.Windows.Updates;

/// <summary>
/// Finds a newer release in the update feed, downloads its installer for this machine, and runs it only once
/// <see cref="UpdateVerifier"/> has checked it against the built-in key.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// One client for every updater, so connections are pooled; the ten-minute limit has to cover
    /// the installer download, and hitting it surfaces as TaskCanceledException, which both catch
    /// blocks handle.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly Settings _settings;
    private readonly Action _quit;
    private readonly Uri _feedUrl;
    private readonly HttpClient _http;

    public Updater(Settings settings, Action quit, Uri? feedUrl = null, HttpClient? http = null)
    {
        _settings = settings;
        _quit = quit;
        _feedUrl = feedUrl ?? UpdateFeed.DefaultUrl;
        _http = http ?? SharedHttp;
    }

    public event Action? Changed;
    /// <summary>An automatic check found a release the user has not skipped.</summary>
    public event Action<UpdateFeed>? Found;

    /// <summary>A newer release with an installer for this machine, or null.</summary>
    public UpdateFeed? Available { get; private set; }
    /// <summary>What a manual check or an install is doing, or why it failed; "" otherwise.</summary>
    public string Status { get; private set; } = "";
    public bool IsInstalling { get; private set; }
    /// <summary>
    /// False whenever nothing is available, so skipping with no release on offer stores null and
    /// never hides a later one.
    /// </summary>
    public bool IsSkipped => Available is { } feed && feed.Version == _settings.SkippedVersion;

    public bool AutomaticChecks
    {
        get => _settings.CheckForUpdates;
        set
        {
            _settings.CheckForUpdates = value;
            _settings.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Checks when automatic checks are on and the last one is a day old or more.</summary>
    public Task CheckIfDueAsync() =>
        // Never checked compares as null, which is due.
        AutomaticChecks && !(DateTimeOffset.Now - _settings.LastUpdateCheck < TimeSpan.FromDays(1))
            ? CheckAsync(manual: false)
            : Task.CompletedTask;

    /// <summary>
    /// Manual checks report progress and the result through Status; automatic ones stay quiet and
    /// raise Found instead.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        if (manual) Report(L.T("Checking for updates…"));
        UpdateFeed? feed;
        try
        {
            feed = UpdateFeed.Parse(await _http.GetStringAsync(_feedUrl));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write($"Update check failed: {ex.Message}");
            feed = null;
        }
        if (feed is null)
        {
            Report(manual ? L.T("Could not check for updates.") : "");
            return;
        }

        // Only a feed that was fetched and parsed advances the check time, so a failed check is
        // tried again at the next due check.
        _settings.LastUpdateCheck = DateTimeOffset.Now;
        _settings.Save();
        // A newer version with no installer for this architecture counts as no update at all.
        Available = UpdateFeed.IsNewer(feed.Version, AppInfo.Version) && feed.InstallerFor(RuntimeInformation.OSArchitecture) is not null
            ? feed
            : null;
        Report(manual && Available is null ? L.T("Open Track is up to date.") : "");
        // Found fires only for automatic checks and only for a release the user has not skipped.
        if (!manual && Available is { } found && !IsSkipped) Found?.Invoke(found);
    }

    public void Skip()
    {
        _settings.SkippedVersion = Available?.Version;
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>Downloads the installer to a temp folder, verifies it, runs it and quits; a file that fails verification is deleted.</summary>
    public async Task InstallAsync()
    {
        // A second call while installing, or with nothing to install for this machine, does
        // nothing.
        if (IsInstalling || Available?.InstallerFor(RuntimeInformation.OSArchitecture) is not { } file) return;
        IsInstalling = true;
        Report(L.T("Downloading the update…"));
        // The random suffix gives each attempt its own folder, so a file from an earlier attempt
        // is never reused or overwritten.
        var folder = Path.Combine(Path.GetTempPath(), $"OpenTrack-{Available.Version}-{Guid.NewGuid():N}");
        // GetFileName keeps only the last path part of the feed's name, so the file always lands
        // inside the new folder.
        var path = Path.Combine(folder, Path.GetFileName(file.Name));
        try
        {
            Directory.CreateDirectory(folder);
            // A relative installer URL is resolved against the feed URL; an absolute one is used
            // as is.
            await using (var download = await _http.GetStreamAsync(new Uri(_feedUrl, file.Url)))
            await using (var output = File.Create(path))
                await download.CopyToAsync(output);

            // Both streams are disposed by now, so the file is complete and no longer held open
            // when it is checked.
            if (!UpdateVerifier.Verify(path, file))
            {
                Directory.Delete(folder, recursive: true);
                Finish(L.T("The update failed verification and was not installed."));
                return;
            }
            // Runs only after verification passed; if starting fails, the catch below keeps the
            // app running and removes the download.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Finish("");
            _quit();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            Log.Write($"Update install failed: {ex.Message}");
            // The folder may not exist if creating it was what failed.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            Finish(L.T("Could not install the update."));
        }

        // IsInstalling is cleared before Report raises Changed, so listeners already see the
        // install as over.
        void Finish(string status)
        {
            IsInstalling = false;
            Report(status);
        }
    }

    private void Report(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
