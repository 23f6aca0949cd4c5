/*
 * Drives TrackerStore end to end against the in-process stub server: sign-in with a key or through
 * the browser, sign-out, refresh, starting, stopping, editing, discarding and continuing timers,
 * and switching workspace. Each test starts its own StubHost, so server state and the frozen clock
 * are not shared between tests. Wire and Forbids sit between a store's HttpClient and the server
 * to delay, fail or replace chosen requests. Several assertions read StubData directly to see what
 * reached the server.
 */
using OpenTrack.Api;
using OpenTrack.Store;

namespace OpenTrack.Tests;

public class TrackerStoreTests
{
    [Fact]
    public async Task SignsInWithAKeyAndRefusesTheMistakes()
    {
        await using var server = await StubHost.StartAsync();
        var credentials = new MemoryCredentialStore();
        var store = server.Store(credentials);

        // A key without the ot_ prefix gets its own message, and an ot_ key the server does not
        // know comes back as not valid. Either way the phase stays SignedOut.
        await store.SignInAsync(server.Url, "personal-key");
        Assert.Equal(("API keys start with ot_", Phase.SignedOut), (store.ErrorMessage, store.Phase));
        await store.SignInAsync(server.Url, "ot_not-a-real-key");
        Assert.Equal(("That API key is not valid.", Phase.SignedOut), (store.ErrorMessage, store.Phase));
        // A server that refuses the key with 403 rather than 401 refuses it all the same.
        using var forbidding = new HttpClient(new Forbids("/api/v1/me"));
        // Forbids answers /api/v1/me with 403 while every other request reaches the stub.
        var refused = server.Store(http: forbidding);
        await refused.SignInAsync(server.Url, server.Data.PersonalKey);
        Assert.Equal(("That API key is not valid.", Phase.SignedOut), (refused.ErrorMessage, refused.Phase));
        // Nothing is expected to listen on loopback port 9, so the attempt ends with some error
        // message and no sign-in.
        await store.SignInAsync("http://127.0.0.1:9", server.Data.PersonalKey);
        Assert.False(string.IsNullOrEmpty(store.ErrorMessage));
        Assert.False(store.IsSignedIn);

        // Surrounding spaces are trimmed: the saved credential equals the bare key, and the
        // selected workspace becomes ws-acme.
        await store.SignInAsync(server.Url, $" {server.Data.PersonalKey} ");
        Assert.Equal((Phase.Ready, null, "ada@example.com"), (store.Phase, store.ErrorMessage, store.Me!.User.Email));
        Assert.Equal(server.Data.PersonalKey, credentials.Read(server.Url));
        Assert.Equal("ws-acme", store.WorkspaceId);
    }

    [Fact]
    public async Task SignsInThroughTheBrowserOrCancels()
    {
        await using var server = await StubHost.StartAsync();
        var store = server.Store();

        var waiting = new TaskCompletionSource<Uri>();
        // waiting completes when the store hands out its connect URL, and by then the store is
        // awaiting the browser. Cancelling lets the pending task finish without signing in.
        var cancelled = store.SignInWithBrowserAsync(server.Url, waiting.SetResult);
        await waiting.Task;
        Assert.True(store.IsAwaitingBrowser);
        store.CancelBrowserSignIn();
        await cancelled;
        Assert.Equal((false, false), (store.IsAwaitingBrowser, store.IsSignedIn));

        var callback = await server.SignInThroughBrowserAsync(store);
        Assert.StartsWith("opentrack://connect?code=", callback.OriginalString);

        Assert.Equal((Phase.Ready, "ada@example.com"), (store.Phase, store.Me!.User.Email));
        // The code was single-use.
        var replay = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new Uri(server.Url), null, server.Http)
            .ExchangeConnectCodeAsync(System.Web.HttpUtility.ParseQueryString(callback.Query)["code"]!, "x"));
        // The stub removes a code when it is first exchanged, so replaying it, here with the
        // verifier "x", fails with status 400.
        Assert.Equal(400, replay.Status);
    }

    [Fact]
    public async Task SigningOutRevokesABrowserIssuedKey()
    {
        await using var server = await StubHost.StartAsync();
        var credentials = new MemoryCredentialStore();
        var store = server.Store(credentials);
        await server.SignInThroughBrowserAsync(store);
        // The browser-issued key is kept so the test can show afterwards that the server no longer
        // accepts it.
        var key = credentials.Read(server.Url)!;

        await store.SignOutAsync();

        Assert.Equal((Phase.SignedOut, null), (store.Phase, credentials.Read(server.Url)));
        // A client using the old key is refused as Unauthenticated, so sign-out revoked the key on
        // the server as well as removing it locally.
        var refused = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new Uri(server.Url), key, server.Http).MeAsync());
        Assert.Equal(ApiErrorKind.Unauthenticated, refused.Kind);
    }

    [Fact]
    public async Task RefreshLoadsTheAccountAndTimersRunningElsewhere()
    {
        await using var server = await StubHost.StartAsync();

        // A launch before the network is up loads nothing; the next poll that reaches the server loads the account.
        var offline = true;
        // While offline is true, every request through this client throws the way a failed
        // connection would.
        using var http = new HttpClient(new Wire(_ => offline ? throw new HttpRequestException("offline") : Task.CompletedTask));
        var credentials = new MemoryCredentialStore();
        credentials.Save(server.Url, server.Data.PersonalKey);
        // The store is built from saved settings and a stored credential, as at launch, without
        // calling a sign-in method.
        var launched = new TrackerStore(new Settings { ServerUrl = server.Url, WorkspaceId = "ws-acme" }, credentials, http: http);
        await launched.RefreshAllAsync();
        // An offline refresh still leaves the phase Ready, but with no bootstrap loaded.
        Assert.Equal((Phase.Ready, null), (launched.Phase, launched.Bootstrap));
        offline = false;
        // The first poll that gets through loads the workspace and account, not only the running
        // timer.
        await launched.RefreshRunningAsync();
        Assert.Equal(("Acme", "ada@example.com"), (launched.Bootstrap?.Workspace.Name, launched.Me?.User.Email));

        var store = await server.SignedInAsync();
        // A second client with the same key stands for another device that starts timers in two
        // workspaces.
        var other = new ApiClient(new Uri(server.Url), server.Data.PersonalKey, server.Http);
        await other.StartTimerAsync("ws-studio", new EntryPatch { Description = "Logo", ProjectId = Optional<string>.Of("p-brand") });
        await other.StartTimerAsync("ws-acme", new EntryPatch { Description = "Call" });

        // A running-timer refresh alone picks up the timer in the selected workspace, ws-acme.
        await store.RefreshRunningAsync();
        Assert.Equal("Call", store.Running?.Description);
        await store.RefreshAllAsync();

        Assert.Equal(["Acme", "Studio"], store.Workspaces.Select(w => w.Name));
        Assert.Equal(4, store.Projects.Count);
        Assert.Equal("Acme", store.Bootstrap!.Workspace.Name);
        // The Studio timer appears in OtherRunning together with its workspace.
        Assert.Equal(("Studio", "Logo"), (store.OtherRunning.Single().Workspace.Name, store.OtherRunning.Single().Entry.Description));
    }

    /// <summary>The connection, with <paramref name="before"/> awaited ahead of each request: it can fail or hold it.</summary>
    sealed class Wire(Func<HttpRequestMessage, Task> before) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// before is awaited ahead of forwarding, so a test can throw to fake a network failure or
        /// return an unfinished task to hold the request.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await before(request);
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>The connection, with the server answering <paramref name="path"/> with 403.</summary>
    sealed class Forbids(string path) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only an exact path match is answered here with 403, and that request never reaches the
        /// server.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.AbsolutePath == path
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden))
                : base.SendAsync(request, ct);
    }

    [Fact]
    public async Task StartThenStopAddsToTodayTheWeekAndTheAmounts()
    {
        await using var server = await StubHost.StartAsync();
        var store = await server.SignedInAsync();
        // Sums only the ARS cents, giving zero when there are none.
        static long Ars(IReadOnlyList<(string Currency, long Cents)> amounts) => amounts.Where(a => a.Currency == "ARS").Sum(a => a.Cents);
        var before = (store.TodaySeconds, store.WeekSeconds, Ars(store.TodayAmounts), Ars(store.WeekAmounts));

        await store.SelectProjectAsync("p-web");
        store.EntryDescription = "Write the copy";
        await store.StartAsync();
        // IsBillable ends up true after starting on p-web without an explicit billable choice.
        Assert.Equal(("Write the copy", "p-web", true), (store.Running!.Description, store.Running.Project.Id, store.IsBillable));
        // Moving the shared clock one hour makes the stop record 3600 s.
        server.Advance(TimeSpan.FromHours(1));
        await store.StopAsync();

        Assert.Null(store.Running);
        Assert.True(store.ShowsAmounts);
        // The hour adds 3600 s to both today and the week, and 2,000,000 cents in ARS to both
        // amount lists.
        Assert.Equal((before.TodaySeconds + 3600, before.WeekSeconds + 3600, before.Item3 + 2_000_000, before.Item4 + 2_000_000),
            (store.TodaySeconds, store.WeekSeconds, Ars(store.TodayAmounts), Ars(store.WeekAmounts)));
    }

    [Fact]
    public async Task StartingWithoutARequiredProjectSendsNothing()
    {
        await using var server = await StubHost.StartAsync();
        var store = await server.SignedInAsync();
        // Starting here with no project selected is expected to fail the project requirement.
        await store.SelectWorkspaceAsync("ws-studio");

        await store.StartAsync();

        Assert.Equal("Required before starting: project", store.ErrorMessage);
        // No timer exists on the server for ws-studio afterwards.
        Assert.Null(server.Data.Running("ws-studio"));
    }

    [Fact]
    public async Task EditsTheRunningEntry()
    {
        await using var server = await StubHost.StartAsync();
        Func<Task> patches = () => Task.CompletedTask;
        // Only PATCH requests pass through patches, which the test later swaps out to hold one
        // edit.
        using var http = new HttpClient(new Wire(r => r.Method == HttpMethod.Patch ? patches() : Task.CompletedTask));
        var store = await server.SignedInAsync(http);
        await store.StartAsync();

        store.EntryDescription = "Review";
        // Each change is its own call. The server-side entry is read afterwards to confirm that
        // every change reached it.
        await store.CommitDescriptionAsync();
        await store.SelectProjectAsync("p-support");
        await store.SelectTaskAsync("t-tickets");
        await store.SetBillableAsync(true);

        var entry = server.Data.Running("ws-acme")!;
        Assert.Equal(("Review", "p-support", "t-tickets", true), (entry.Description, entry.ProjectId, entry.TaskId, entry.IsBillable));
        Assert.Equal("t-tickets", store.Running!.Task!.Id);
        await store.SelectProjectAsync(null);
        // Clearing the project also clears the task on the server.
        Assert.Equal((null, null), (entry.ProjectId, entry.TaskId));

        // An edit still on its way when the member switches workspace does not bring its timer along.
        var (held, gate) = (new TaskCompletionSource(), new TaskCompletionSource());
        // The next PATCH signals held and then waits on gate, so the edit is still in flight while
        // the workspace changes.
        patches = () => { held.SetResult(); return gate.Task; };
        store.EntryDescription = "Late";
        var edit = store.CommitDescriptionAsync();
        await held.Task;
        await store.SelectWorkspaceAsync("ws-studio");
        gate.SetResult();
        await edit;
        // Once the held edit finishes, Studio is shown with no running timer: the late answer
        // about the Acme entry did not set Running.
        Assert.Equal(("Studio", null), (store.Bootstrap!.Workspace.Name, store.Running));
    }

    [Fact]
    public async Task DiscardDropsTheRunningEntry()
    {
        await using var server = await StubHost.StartAsync();
        var store = await server.SignedInAsync();
        // The count is taken before the start. Returning to it after the discard shows the entry
        // was deleted rather than stopped.
        var count = server.Data.Entries.Count;
        await store.StartAsync();

        await store.DiscardAsync();

        Assert.Equal((null, count), (store.Running, server.Data.Entries.Count));
    }

    [Fact]
    public async Task ContinueStartsARecentEntryAgain()
    {
        await using var server = await StubHost.StartAsync();
        var store = await server.SignedInAsync();
        // A recent entry with a task is chosen so that copying the task is checked too.
        var recent = store.RecentEntries.First(e => e.Task is not null);

        await store.ContinueEntryAsync(recent);

        // Continuing makes a new entry with a new id that copies the description, project, task
        // and billable flag.
        Assert.NotEqual(recent.Id, store.Running!.Id);
        Assert.Equal((recent.Description, recent.Project.Id, recent.Task!.Id, recent.IsBillable),
            (store.Running.Description, store.Running.Project.Id, store.Running.Task!.Id, store.Running.IsBillable));
    }

    [Fact]
    public async Task SwitchesWorkspace()
    {
        await using var server = await StubHost.StartAsync();
        var store = await server.SignedInAsync();

        await store.SelectWorkspaceAsync("ws-portal");
        // After asking for ws-portal, the selection stays ws-acme.
        Assert.Equal("ws-acme", store.WorkspaceId);
        await store.SelectWorkspaceAsync("ws-studio");

        Assert.Equal((Phase.Ready, "Studio", "Branding"), (store.Phase, store.Bootstrap!.Workspace.Name, store.Projects.Single().Name));
        // Web links are built on the server address: the tracker page for the selected workspace
        // and the new-workspace page.
        Assert.Equal($"{server.Url}/studio/tracker", store.WebAppUrl.AbsoluteUri);
        Assert.Equal($"{server.Url}/workspaces/new", store.NewWorkspaceUrl.AbsoluteUri);
    }
}
