/*
 * Backs the settings window with values read through from the TrackerStore and Updater, and
 * re-raises every property when either one reports a change. The start-at-login toggle writes
 * through Registration and turns access failures into a LoginError message instead of an
 * exception. Commands call the store and updater directly, and picking a workspace starts the
 * switch without awaiting it.
 */
using System.Diagnostics;
using System.IO;
using System.Security;

using OpenTrack.Store;
using OpenTrack.Support;
using OpenTrack.Updates;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.Updates;

namespace OpenTrack.Windows.ViewModels;

///<summary>Preferences that deserve a window of their own.</summary>
public sealed class SettingsViewModel : Observable
{
    readonly TrackerStore _store;
    readonly Updater _updater;

    public SettingsViewModel(TrackerStore store, Updater updater)
    {
        _store = store;
        _updater = updater;
        store.Changed += () => Raise(string.Empty);
        updater.Changed += () => Raise(string.Empty);

        SignOut = new Command(async () => await store.SignOutAsync());
        CheckForUpdates = new Command(async () => await updater.CheckAsync(manual: true));
        InstallUpdate = new Command(async () => await updater.InstallAsync(), () => !updater.IsInstalling);
        OpenLogFolder = new Command(() =>
        {
            // Creating the folder first means the shell has an existing directory to open even
            // before anything has been logged.
            Directory.CreateDirectory(Log.Directory);
            Process.Start(new ProcessStartInfo(Log.Directory) { UseShellExecute = true });
        });
    }

    public Command SignOut { get; }
    public Command CheckForUpdates { get; }
    public Command InstallUpdate { get; }
    public Command OpenLogFolder { get; }

    public bool OpensAtLogin
    {
        get
        {
            try { return Registration.OpensAtLogin; }
            // A locked-down profile can refuse to say, which leaves the box unchecked rather than crashing.
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException) { return false; }
        }
        set
        {
            try
            {
                Registration.OpensAtLogin = value;
                // A successful write clears any message left by an earlier failure.
                LoginError = null;
            }
            // Group policy can forbid writing to HKCU, and antivirus can lock the key; the toggle stays in
            // its old position and the reason shows, rather than the app failing on an assignment.
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            {
                LoginError = ex.Message;
            }
            // Raised whether or not the write succeeded, so the checkbox re-reads the real
            // registration state.
            Raise(nameof(OpensAtLogin));
        }
    }

    string? _loginError;
    public string? LoginError
    {
        get => _loginError;
        private set => Set(ref _loginError, value);
    }

    public bool AutomaticUpdates
    {
        get => _updater.AutomaticChecks;
        // The raise is needed because the updater's Changed event may not fire for this flag.
        set { _updater.AutomaticChecks = value; Raise(nameof(AutomaticUpdates)); }
    }

    public bool IsSignedIn => _store.IsSignedIn && _store.Me is not null;
    public string? Email => _store.Me?.User.Email;
    /// <summary>
    /// Only the host part of the server address is shown.
    /// </summary>
    public string Server => _store.ServerUrl.Host;

    public string? WorkspaceName => _store.WorkspaceName;
    public bool HasSeveralWorkspaces => _store.Workspaces.Count > 1;

    public IReadOnlyList<WorkspaceItem> Workspaces => _store.Workspaces
        .Select(w => new WorkspaceItem(w.WorkspaceId, w.Name, w.WorkspaceId == _store.WorkspaceId))
        .ToList();

    public string WorkspaceId
    {
        get => _store.WorkspaceId;
        // Null or unchanged ids are ignored, and the task is discarded; the new workspace reaches
        // the window through the store's Changed event.
        set { if (value is not null && value != _store.WorkspaceId) _ = _store.SelectWorkspaceAsync(value); }
    }

    /// <summary>
    /// Unlike the panel, this ignores whether the update was skipped, so settings still offer it.
    /// </summary>
    public bool HasUpdate => _updater.Available is not null;
    /// <summary>
    /// The "available" text appears only while nothing is installing and the updater has no status
    /// message; otherwise the status message is shown.
    /// </summary>
    public string UpdateStatus => _updater.Available is { } feed && !_updater.IsInstalling && _updater.Status.Length == 0
        ? OpenTrack.Localization.L.F("Open Track {0} is available", feed.Version)
        : _updater.Status;
    public string Version => AppInfo.Version;
}
