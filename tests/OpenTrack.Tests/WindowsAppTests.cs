/*
 * Runs the Windows updater, the panel view model and the single-instance guard against a local
 * StubHost. Publish writes latest.json into a per-test folder that the stub serves, and the
 * updater reads it from there. Updaters take in-memory settings and a quit callback, so tests can
 * see skipped versions and whether the app would exit.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using OpenTrack.Store;
using OpenTrack.Updates;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.Updates;
using OpenTrack.Windows.ViewModels;

namespace OpenTrack.Tests;

public class WindowsAppTests
{
    /// <summary>
    /// The feed name for this machine. Any architecture other than Arm64 counts as x64.
    /// </summary>
    static readonly string Arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// A shell with no effect, so the view model can be built without opening anything.
    /// </summary>
    sealed class Shell : IShell
    {
        public void OpenUrl(Uri url) { }
        public void OpenSettings() { }
        public void Quit() { }
    }

    /// <summary>
    /// A new GUID-named folder for each test, so tests never read each other's latest.json.
    /// </summary>
    static string Downloads() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// If no installer is given, the entry has size 1, hash "00" and signature "AA==". These are
    /// enough for the release to be found, but they describe no served file.
    /// </summary>
    static void Publish(string folder, string version, string arch, UpdateFile? installer = null) =>
        File.WriteAllText(Path.Combine(folder, "latest.json"), JsonSerializer.Serialize(
            new UpdateFeed(version, null, null, [installer ?? new UpdateFile("installer", arch, "setup.exe", "setup.exe", 1, "00", "AA==")]),
            OpenTrack.Api.Json.Options));

    [Fact]
    public async Task TheUpdaterFindsANewerReleaseForThisMachineUntilItIsSkipped()
    {
        var folder = Downloads();
        await using var server = await StubHost.StartAsync(folder);
        var settings = Settings.InMemory();
        var updater = new Updater(settings, () => { }, new Uri($"{server.Url}/downloads/windows/latest.json"), server.Http);
        var found = new List<string>();
        updater.Found += feed => found.Add(feed.Version);

        Publish(folder, "99.0.0", Arch);
        await updater.CheckIfDueAsync();
        // A second check straight after the first still leaves found with a single entry.
        await updater.CheckIfDueAsync();
        Assert.Equal(("99.0.0", ""), (updater.Available?.Version, updater.Status));
        Assert.Equal(["99.0.0"], found);

        updater.Skip();
        // Moving the last check back two days makes the next due check run again. After Skip, that
        // check does not raise Found for the skipped version.
        settings.LastUpdateCheck = DateTimeOffset.Now.AddDays(-2);
        await updater.CheckIfDueAsync();
        Assert.Equal((true, "99.0.0", 1), (updater.IsSkipped, settings.SkippedVersion, found.Count));

        Publish(folder, "0.0.1", Arch);
        // A manual check of an older release clears Available and reports that the app is up to
        // date.
        await updater.CheckAsync(manual: true);
        Assert.Equal((null, "Open Track is up to date."), (updater.Available, updater.Status));
        // A newer release built only for the other architecture gives no available update.
        Publish(folder, "99.0.0", Arch == "x64" ? "arm64" : "x64");
        await updater.CheckAsync(manual: true);
        Assert.Null(updater.Available);
    }

    [Fact]
    public async Task TheUpdaterRefusesAnInstallerTheBuiltInKeyDidNotSign()
    {
        var folder = Downloads();
        await using var server = await StubHost.StartAsync(folder);
        // Size and hash both match these bytes, so only the signature can fail.
        byte[] setup = [0x4D, 0x5A, 1, 2, 3];
        File.WriteAllBytes(Path.Combine(folder, "setup.exe"), setup);
        // This key signs correctly, but it is not the updater's own key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(folder, "98.0.0", Arch, new UpdateFile("installer", Arch, "setup.exe", "setup.exe", setup.Length,
            Convert.ToHexString(SHA256.HashData(setup)), Convert.ToBase64String(key.SignData(setup, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))));
        // Counts quit requests. Zero shows the app was not closed for an install that failed.
        var quits = 0;
        var updater = new Updater(Settings.InMemory(), () => quits++, new Uri($"{server.Url}/downloads/windows/latest.json"), server.Http);
        await updater.CheckAsync(manual: true);

        await updater.InstallAsync();

        Assert.Equal(("The update failed verification and was not installed.", false, 0), (updater.Status, updater.IsInstalling, quits));
        // No OpenTrack-98.0.0-* download folder is left in the temp directory after the refusal.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "OpenTrack-98.0.0-*"));
    }

    [Fact]
    public async Task ThePanelSignsInWithAKeyAndStartsTheTimer()
    {
        await using var server = await StubHost.StartAsync();
        var store = server.Store();
        var model = new PanelViewModel(store, new Updater(Settings.InMemory(), () => { }, new Uri(server.Url), server.Http), new Shell());
        Assert.True(model.IsSignedOut);

        model.Server = server.Url;
        model.ConnectWithKey("ot_mistyped", () => { });
        await StubHost.Until(() => store.ErrorMessage is not null && !store.IsBusy);
        // A failed attempt keeps the typed server, so that the retry goes there too.
        Assert.Equal(server.Url, model.Server);
        // A 12-hour time format is set before connecting, so the status line reads "12:00 PM".
        server.Data.User = server.Data.User with { TimeFormat = "12h" };
        var connected = new TaskCompletionSource();
        model.ConnectWithKey(server.Data.PersonalKey, connected.SetResult);
        await connected.Task;
        Assert.Equal((true, "Acme", "ada@example.com"), (model.IsReady, model.WorkspaceName, model.Email));

        // Turning tracking on starts an entry on the server. The wait lasts until the workspace
        // shows a running entry and the store is idle.
        model.IsTracking = true;
        await StubHost.Until(() => server.Data.Running("ws-acme") is not null && !store.IsBusy);
        // Moving the server clock on 65 seconds and ticking the store shows as 0:01:05.
        server.Advance(TimeSpan.FromSeconds(65));
        store.Tick();
        Assert.Equal((true, "0:01:05", "Started at 12:00 PM"), (model.IsTracking, model.ClockText, model.StatusText));
    }

    [Fact]
    public async Task TheProjectPickerListsFavouritesFirstThenOneHeaderPerClient()
    {
        await using var server = await StubHost.StartAsync();
        var model = new PanelViewModel(await server.SignedInAsync(), new Updater(Settings.InMemory(), () => { }, new Uri(server.Url), server.Http), new Shell());

        // "No project" comes first, then the Favorites header, then one header per client with
        // that client's projects. Projects without a client come last, under "No client".
        Assert.Equal([
            (PickerRowKind.None, "No project"), (PickerRowKind.Header, "Favorites"), (PickerRowKind.Project, "Website"),
            (PickerRowKind.Header, "Acme Corp"), (PickerRowKind.Project, "Mobile app"), (PickerRowKind.Header, "Globex"),
            (PickerRowKind.Project, "Support"), (PickerRowKind.Header, "No client"), (PickerRowKind.Project, "Internal"),
        ], model.ProjectRows.Select(r => (r.Kind, r.Name)));
    }

    [Fact]
    public async Task ASecondLaunchForwardsItsArgumentsToTheFirst()
    {
        // While the first handle is held, a second acquire gives null. Disposing the handle at the
        // end of the test releases it.
        using var first = SingleInstance.TryAcquire();
        Assert.NotNull(first);
        Assert.Null(SingleInstance.TryAcquire());
        var received = new TaskCompletionSource<string[]>();
        first.Listen(received.SetResult);

        // Forward returns true once a listener exists, and the first instance receives the
        // arguments unchanged and in order.
        Assert.True(SingleInstance.Forward(["--toggle", "opentrack://connect?code=c&state=s"]));

        Assert.Equal(["--toggle", "opentrack://connect?code=c&state=s"], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
