using System.Net.Http;
using OpenTrack.Api;
using OpenTrack.Formatting;
using OpenTrack.Support;
using L = OpenTrack.Localization.L;

namespace OpenTrack.Store;

/// <summary>State of one tracker window.</summary>
public sealed class TrackerStore
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>The callback URI scheme the site redirects back to.</summary>
    public const string CallbackScheme = "opentrack";

    private sealed record PendingConnect(
        Pkce Pkce,
        Uri Server,
        TaskCompletionSource<string?> Callback);

    private readonly Settings _settings;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// False when an ephemeral key was given. The key is then never written to or deleted from the
    /// credential store, and the server address is not saved to settings.
    /// </summary>
    private readonly bool _persistsCredentials;
    private readonly HttpClient? _http;
    private readonly Func<DateTimeOffset> _clock;
    private string? _apiKey;
    private ApiClient? _client;
    /// <summary>
    /// Bumped on sign-out and on workspace switch. Async work captures it before awaiting and drops
    /// its result if it has moved.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Cleared by its own flow once the callback arrives, or by ClearSession; a newer attempt
    /// replaces it.
    /// </summary>
    private PendingConnect? _pendingConnect;
    /// <summary>
    /// The latest reload, which RefreshAllAsync joins while it is still running.
    /// </summary>
    private Task? _refresh;

    public event Action? Changed;
    public event Action? Ticked;

    public Phase Phase { get; private set; } = Phase.SignedOut;
    public Uri ServerUrl { get; private set; }
    public MeResponse? Me { get; private set; }
    public string? WorkspaceId { get; private set; }
    public Bootstrap? Bootstrap { get; private set; }
    public TimeEntry? Running { get; private set; }
    public IReadOnlyList<PickerProject> Projects { get; private set; } = Array.Empty<PickerProject>();
    public IReadOnlyList<OtherRunning> OtherRunning { get; private set; } = Array.Empty<OtherRunning>();
    public DateTimeOffset? LastSync { get; private set; }

    public string? ProjectId { get; private set; }
    public string? TaskId { get; private set; }
    public bool IsBillable { get; private set; }
    public string EntryDescription { get; set; } = "";
    /// <summary>The tracker's description field has focus: don't overwrite its text
    /// mid-edit just because a poll's result landed under the user's typing.</summary>
    public bool IsEditingDescription { get; set; }

    public bool IsBusy { get; private set; }
    /// <summary>A sign-in has handed the system browser the page and is waiting for
    /// its callback; the window shows a waiting state with a way to bail out.</summary>
    public bool IsAwaitingBrowser => _pendingConnect is not null;
    public string? ErrorMessage { get; private set; }
    public DateTimeOffset Now { get; private set; }

    public bool IsSignedIn => _apiKey is not null;
    public bool IsTracking => Running is not null;

    /// <summary>
    /// Client-role memberships are excluded. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<Membership> Workspaces =>
        (Me?.Workspaces ?? Array.Empty<Membership>()).Where(m => !m.IsClient).ToList();

    public Membership? CurrentWorkspace =>
        Workspaces.FirstOrDefault(m => m.WorkspaceId == WorkspaceId);

    public PickerProject? SelectedProject => Projects.FirstOrDefault(p => p.Id == ProjectId);
    public TaskRef? SelectedTask => SelectedProject?.Tasks.FirstOrDefault(t => t.Id == TaskId);

    public DurationFormat DurationFormat =>
        DurationFormatting.Parse(Bootstrap?.Workspace.DurationFormat);

    public NumberFormat NumberFormat =>
        MoneyFormatting.ParseNumberFormat(Bootstrap?.Workspace.NumberFormat);

    public bool CanChangeBillable => Bootstrap?.Can.ChangeBillable ?? false;

    public long ElapsedSeconds => Running?.SecondsAt(Now) ?? 0;

    public string WorkspaceName => CurrentWorkspace?.Name ?? Bootstrap?.Workspace.Name ?? "Open Track";

    /// <summary>The viewer's zone, for reading a UTC instant on their wall clock.</summary>
    public string TimeZoneId =>
        Bootstrap?.Viewer.TimeZone is { Length: > 0 } zone ? zone : Me?.User.TimeZone ?? "";

    public TimeZoneInfo TimeZone => TimeZones.Find(TimeZoneId);

    /// <summary>The viewer's clock preference: "12h" (or "h12") reads 12-hour, anything
    /// else 24-hour.</summary>
    public bool Uses12HourClock =>
        (Bootstrap?.Viewer.TimeFormat ?? Me?.User.TimeFormat) is "12h" or "h12";

    /// <summary>
    /// With a current membership whose slug is "acme", the address ends in `/acme/tracker`;
    /// otherwise it is the bare server.
    /// </summary>
    public Uri WebAppUrl =>
        CurrentWorkspace is { } membership
            ? new Uri($"{ServerAddress.Display(ServerUrl)}/{membership.Slug}/tracker")
            : ServerUrl;

    public Uri NewWorkspaceUrl => new($"{ServerAddress.Display(ServerUrl)}/workspaces/new");

    private List<TimeEntry> WeekEntries =>
        Totals.WeekEntries(Bootstrap?.Entries ?? Array.Empty<TimeEntry>(), Running);

    public long TodaySeconds => Totals.TodaySeconds(WeekEntries, Now, TimeZone);
    public long WeekSeconds => Totals.WeekSeconds(WeekEntries, Now);

    /// <summary>Whether any entry carries a rate.</summary>
    public bool ShowsAmounts => Bootstrap?.Entries.Any(e => e.BillableAmountCents is not null) ?? false;

    /// <summary>What to add up in when no entry carries its own currency.</summary>
    public string FallbackCurrency => Bootstrap?.Workspace.Currency ?? "USD";

    /// <summary>
    /// "Today" compares calendar dates in the viewer's zone, so an entry that started before local
    /// midnight counts toward the previous day.
    /// </summary>
    public IReadOnlyList<(string Currency, long Cents)> TodayAmounts
    {
        get
        {
            var zone = TimeZone;
            var today = TimeZones.LocalDate(Now, zone);
            return Totals.Amounts(WeekEntries.Where(e => TimeZones.LocalDate(e.StartAt, zone) == today), FallbackCurrency);
        }
    }

    public IReadOnlyList<(string Currency, long Cents)> WeekAmounts =>
        Totals.Amounts(WeekEntries, FallbackCurrency);

    /// <summary>
    /// Unlike WeekEntries, this passes only the bootstrap entries and not the running one.
    /// </summary>
    public IReadOnlyList<TimeEntry> RecentEntries => Totals.RecentEntries(Bootstrap?.Entries ?? [], 5);

    public TrackerStore(
        Settings settings,
        ICredentialStore credentials,
        Uri? ephemeralServer = null,
        string? ephemeralApiKey = null,
        HttpClient? http = null,
        Func<DateTimeOffset>? clock = null)
    {
        _settings = settings;
        _credentials = credentials;
        _http = http;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _persistsCredentials = ephemeralApiKey is null;
        // Precedence: the ephemeral server, then the saved setting if it normalises, then the
        // default server.
        ServerUrl = ephemeralServer ?? TryNormalize(settings.ServerUrl) ?? AppInfo.DefaultServer;
        WorkspaceId = settings.WorkspaceId;
        // Keys are stored per server display address, so switching servers never reads another
        // server's key.
        _apiKey = ephemeralApiKey ?? _credentials.Read(CredentialAccount(ServerUrl));
        Now = _clock();

        MakeClient();
        // A stored key only sets the phase to Loading. No request is made here, so the caller has
        // to start a refresh.
        if (_apiKey is not null)
            Phase = Phase.Loading;
    }

    public async Task SignInAsync(string server, string apiKey)
    {
        await PerformAsync(async () =>
        {
            var url = ServerAddress.Normalize(server);
            var key = apiKey.Trim();
            // The prefix is checked before any request, so an obviously wrong key never reaches
            // the server.
            if (!key.StartsWith("ot_", StringComparison.Ordinal))
                throw ApiException.WithMessage("VALIDATION", L.T("API keys start with ot_"));

            var client = new ApiClient(url, key, _http);
            // Health goes first, so a wrong address fails as a server or network error before the
            // key is sent anywhere.
            await client.HealthAsync();
            MeResponse me;
            // A rejected key becomes a specific message. Since nothing is adopted yet, IsSignedIn
            // is false and Handle leaves the session alone.
            try { me = await client.MeAsync(); }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Unauthenticated)
            {
                throw ApiException.WithMessage("UNAUTHENTICATED", L.T("That API key is not valid."));
            }
            Adopt(url, key, "personal", me);
        });
        // PerformAsync reports failures instead of throwing, so IsSignedIn is what shows whether
        // Adopt ran.
        if (IsSignedIn) await ReloadAsync();
    }

    /// <summary>Sign in through the browser. The server's
    /// page signs its member in and redirects to the OS callback scheme; the
    /// app trades the one-time code, with its verifier, for a key. The key's origin
    /// is "connect", not "personal": signing out revokes it on the server, because
    /// this machine is the only place that key ever existed.</summary>
    public async Task SignInWithBrowserAsync(string server, Action<Uri> openUrl)
    {
        await PerformAsync(async () =>
        {
            var url = ServerAddress.Normalize(server);
            // The address is validated before the browser opens, so a wrong server never launches
            // a page.
            await new ApiClient(url, null, _http).HealthAsync();

            var pkce = new Pkce();
            var query = string.Join("&", [
                "challenge=" + Uri.EscapeDataString(pkce.Challenge),
                "state=" + Uri.EscapeDataString(pkce.State),
                "redirect_uri=" + Uri.EscapeDataString("opentrack://connect"),
                // The key's label on the server: the member reads it on the
                // certification screen, where a blank header would leave
                // "where did this come from?" unanswered.
                "browser=" + Uri.EscapeDataString("Windows app"),
            ]);

            // Asynchronous continuations keep the rest of this flow from running inline inside
            // HandleCallback's or CancelBrowserSignIn's caller.
            var pending = new PendingConnect(pkce, url, new TaskCompletionSource<string?>(
                TaskCreationOptions.RunContinuationsAsynchronously));
            // A second attempt supersedes the first: its waiter gets null, not the
            // other flow's code.
            _pendingConnect?.Callback.TrySetResult(null);
            _pendingConnect = pending;
            Changed?.Invoke();

            openUrl(new Uri($"{ServerAddress.Display(url)}/extension/connect?{query}"));
            // There is no timeout. Only a callback, a cancel, a newer attempt or ClearSession
            // completes this wait.
            var uri = await pending.Callback.Task;
            // Clears the slot only if it is still this attempt's; a newer attempt may already own
            // it.
            if (_pendingConnect == pending) _pendingConnect = null;
            // Null means cancelled or superseded: the flow ends quietly, with no error and nothing
            // adopted.
            if (uri is null) return;

            var values = ParseQuery(uri);
            // The state must match this attempt's. A mismatch or a missing code is reported as
            // Unauthenticated without exchanging anything.
            if (values.GetValueOrDefault("state") != pkce.State ||
                string.IsNullOrEmpty(values.GetValueOrDefault("code")))
            {
                throw new ApiException(ApiErrorKind.Unauthenticated);
            }

            var exchanged = await new ApiClient(url, null, _http)
                .ExchangeConnectCodeAsync(values["code"]!, pkce.Verifier);
            Adopt(url, exchanged.ApiKey, "connect", new MeResponse(exchanged.User, exchanged.Workspaces));
        });

        if (IsSignedIn) await ReloadAsync();
    }

    /// <summary>True if <paramref name="uri"/> was the connect callback.</summary>
    public bool HandleCallback(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
            !parsed.Scheme.Equals(CallbackScheme, StringComparison.OrdinalIgnoreCase) ||
            !parsed.Host.Equals("connect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        _pendingConnect?.Callback.TrySetResult(uri);
        return true;
    }

    /// <summary>Abandons a browser sign-in that is waiting for its callback: the only
    /// way out of it on a machine where the callback never arrives.</summary>
    public void CancelBrowserSignIn() => _pendingConnect?.Callback.TrySetResult(null);

    public async Task SignOutAsync()
    {
        // Only connect-origin keys are revoked; a pasted personal key stays valid on the server. A
        // failed revoke is ignored, and the local session is cleared anyway.
        if (_client is not null && _settings.KeyOrigin == "connect")
        {
            // A sign-in started while the revoke is in flight is the new one's to
            // keep: the generation check is what separates them.
            var generation = _generation;
            try { await _client.RevokeKeyAsync(); }
            catch (Exception ex) when (ex is ApiException or OperationCanceledException) { }
            if (generation != _generation) return;
        }
        ClearSession();
    }

    private void Adopt(Uri server, string key, string origin, MeResponse me)
    {
        ServerUrl = server;
        _apiKey = key;
        Me = me;
        MakeClient();
        // An ephemeral session keeps its key and address out of storage, but KeyOrigin and the
        // workspace are still saved.
        if (_persistsCredentials)
        {
            _credentials.Save(CredentialAccount(server), key);
            _settings.ServerUrl = ServerAddress.Display(server);
        }
        _settings.KeyOrigin = origin;
        _settings.Save();

        // Keeps the saved workspace if the account still has it; otherwise picks the first
        // trackable one, or null.
        if (CurrentWorkspace is null)
            SelectWorkspaceId(Workspaces.FirstOrDefault()?.WorkspaceId);
        Phase = Phase.Loading;
    }

    private void ClearSession()
    {
        if (_persistsCredentials)
            _credentials.Delete(CredentialAccount(ServerUrl));
        // Retires every in-flight call before state is cleared, so none of their results land in
        // the signed-out store.
        _generation++;
        _apiKey = null;
        _client = null;
        // A callback left pending would complete the next sign-in's wait with this
        // one's outcome: the flow is over either way.
        _pendingConnect?.Callback.TrySetResult(null);
        _pendingConnect = null;
        Me = null;
        ClearWorkspaceData();
        IsBusy = false;
        Phase = Phase.SignedOut;
        Changed?.Invoke();
    }

    public async Task SelectWorkspaceAsync(string id)
    {
        // A client on several workspaces can be handed a stale id: ignore one the
        // account no longer has, and only refetch what actually changed.
        if (id == WorkspaceId || Workspaces.All(m => m.WorkspaceId != id)) return;
        // Bumped before the data is cleared, so results still arriving for the old workspace are
        // discarded.
        _generation++;
        SelectWorkspaceId(id);
        ClearWorkspaceData();
        Phase = Phase.Loading;
        Changed?.Invoke();
        await ReloadAsync();
    }

    private void ClearWorkspaceData()
    {
        Bootstrap = null;
        Projects = Array.Empty<PickerProject>();
        Running = null;
        OtherRunning = Array.Empty<OtherRunning>();
        ProjectId = null;
        TaskId = null;
        EntryDescription = "";
        IsBillable = false;
        ErrorMessage = null;
        LastSync = null;
        Now = _clock();
    }

    private void SelectWorkspaceId(string? id)
    {
        // Data is cleared only when moving away from a known workspace. With WorkspaceId null
        // there is nothing loaded to clear.
        if (id != WorkspaceId && WorkspaceId is not null) ClearWorkspaceData();
        WorkspaceId = id;
        _settings.WorkspaceId = id;
        _settings.Save();
    }

    /// <summary>
    /// Starts at -1, which no generation matches.
    /// </summary>
    private int _refreshGeneration = -1;

    /// <summary>Joins a refresh that is already under way instead of starting a
    /// second one: after a launch failure the window's retry and its opening
    /// activation meet, and two concurrent loads would overwrite each other's
    /// workspace data. A generation change retires it.</summary>
    public Task RefreshAllAsync()
    {
        var running = _refresh;
        // Joins only a reload from the same generation; after a sign-out or switch, a new one
        // starts.
        if (running is not null && !running.IsCompleted && _refreshGeneration == _generation)
            return running;
        return ReloadAsync();
    }

    private Task ReloadAsync()
    {
        _refreshGeneration = _generation;
        return _refresh = RefreshAllCoreAsync();
    }

    private async Task RefreshAllCoreAsync()
    {
        var client = _client;
        if (client is null) return;
        var generation = _generation;

        try
        {
            var me = await client.MeAsync();
            // A profile fetched for a retired session or workspace is dropped.
            if (generation != _generation) return;
            Me = me;
            if (CurrentWorkspace is null)
                SelectWorkspaceId(Workspaces.FirstOrDefault()?.WorkspaceId);

            var workspace = WorkspaceId;
            if (workspace is null)
            {
                // No trackable workspace is not a failure state: the phase goes Ready with a
                // message, so the window leaves Loading.
                ErrorMessage = L.T("Your account has no workspace you can track time in.");
                Phase = Phase.Ready;
                Changed?.Invoke();
                return;
            }

            // Issued together; when the bootstrap failed, its failure is the one
            // surfaced.
            var bootstrapTask = client.BootstrapAsync(workspace);
            var projectsTask = client.ProjectsAsync(workspace);
            // Only ApiException is caught here. A cancellation goes straight to the outer handler.
            try { await Task.WhenAll(bootstrapTask, projectsTask); }
            catch (ApiException)
            {
                if (bootstrapTask.IsFaulted) await bootstrapTask;
                throw;
            }

            // Also checks the workspace, since SelectWorkspaceId can change it without a
            // generation bump.
            if (generation != _generation || workspace != WorkspaceId) return;

            Bootstrap = bootstrapTask.Result;
            Projects = projectsTask.Result;
            // Going through ApplyRunning keeps a description the user is typing into the current
            // running entry.
            ApplyRunning(Bootstrap.Running);
            LastSync = _clock();
            Phase = Phase.Ready;
            Changed?.Invoke();

            // Other workspaces are probed only after this one is Ready, so the window never waits
            // on them.
            await RefreshOtherRunningAsync();
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            if (generation != _generation) return;
            Handle(ex);
            // A failed load still ends in Ready when signed in, so the window is not stuck
            // loading. An Unauthenticated failure has already set SignedOut.
            if (Phase == Phase.Loading && IsSignedIn)
                Phase = Phase.Ready;
            Changed?.Invoke();
        }
    }

    public async Task RefreshRunningAsync()
    {
        // Polls only when Ready and idle, so a poll never races a start, stop or edit.
        if (_client is not { } client || WorkspaceId is not { } workspace ||
            Phase != Phase.Ready || IsBusy)
        {
            return;
        }
        var generation = _generation;

        try
        {
            var running = await client.RunningAsync(workspace);
            if (generation != _generation) return;

            // A load that failed (say, a launch before the network was up) is retried here too.
            if (running?.Id != Running?.Id || Bootstrap is null)
            {
                await ReloadAsync();
                return;
            }

            ApplyRunning(running);
            LastSync = _clock();
            Changed?.Invoke();
            await RefreshOtherRunningAsync();
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            if (generation != _generation) return;
            Handle(ex);
            Changed?.Invoke();
        }
    }

    private async Task RefreshOtherRunningAsync()
    {
        if (_client is not { } client) return;

        // One request per other workspace on every call.
        var others = Workspaces.Where(m => m.WorkspaceId != WorkspaceId).ToList();
        if (others.Count == 0)
        {
            if (OtherRunning.Count > 0)
            {
                OtherRunning = Array.Empty<OtherRunning>();
                Changed?.Invoke();
            }
            return;
        }

        var generation = _generation;
        // Lost ones are already absent: an `ApiException` from one probe leaves
        // the others' running entries visible.
        var probes = others.Select(async m =>
        {
            try
            {
                var running = await client.RunningAsync(m.WorkspaceId);
                return running is { } entry ? new OtherRunning(m, entry) : null;
            }
            catch (Exception ex) when (ex is ApiException or OperationCanceledException)
            {
                return null;
            }
        });
        var results = await Task.WhenAll(probes);

        if (generation != _generation) return;
        OtherRunning = results.OfType<OtherRunning>().ToList();
        Changed?.Invoke();
    }

    public void Tick()
    {
        Now = _clock();
        // Ticked fires only while something is running; Now still advances either way.
        if (Running is not null || OtherRunning.Count > 0) Ticked?.Invoke();
    }

    public Task SetTrackingAsync(bool on)
    {
        if (on && Running is null) return StartAsync();
        if (!on && Running is not null) return StopAsync();
        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        // Capture the workspace and client before the call.
        if (WorkspaceId is not { } workspace || _client is not { } client) return;
        // Required fields are checked locally, so a start the rules would reject is never sent.
        var missing = Totals.MissingRequiredFields(
            Bootstrap?.Rules, EntryDescription, hasProject: ProjectId is not null,
            hasTask: TaskId is not null, projectHasTasks: SelectedProject?.Tasks.Count > 0);
        if (missing.Length > 0)
        {
            ErrorMessage = L.F("Required before starting: {0}", missing);
            Changed?.Invoke();
            return;
        }

        await PerformAsync(async () =>
        {
            var entry = await client.StartTimerAsync(workspace, new EntryPatch
            {
                Description = EntryDescription.Trim(),
                ProjectId = Optional<string?>.Of(ProjectId),
                TaskId = Optional<string?>.Of(TaskId),
                TagIds = [],
                IsBillable = CanChangeBillable ? IsBillable : null,
            });
            // The result is applied only if the workspace has not changed during the call.
            if (workspace == WorkspaceId) ApplyRunning(entry);
        });
        // Reloads even after a failure, which resyncs totals and the running entry with the
        // server.
        await ReloadAsync();
    }

    public async Task StopAsync()
    {
        if (WorkspaceId is not { } workspace || Running is null) return;
        // Saves a typed description on the entry before it is stopped. The client is read
        // afterwards because this patch can end the session.
        await CommitDescriptionAsync();
        if (_client is not { } client) return;
        await PerformAsync(async () =>
        {
            await client.StopTimerAsync(workspace);
            if (workspace == WorkspaceId) ApplyRunning(null);
        });
        await ReloadAsync();
    }

    public async Task DiscardAsync()
    {
        if (WorkspaceId is not { } workspace || Running is null) return;
        if (_client is not { } client) return;
        await PerformAsync(async () =>
        {
            await client.DiscardTimerAsync(workspace);
            if (workspace == WorkspaceId) ApplyRunning(null);
        });
        await ReloadAsync();
    }

    public async Task ContinueEntryAsync(TimeEntry entry)
    {
        if (WorkspaceId is not { } workspace || _client is not { } client) return;
        await PerformAsync(async () =>
        {
            var running = await client.ContinueEntryAsync(workspace, entry.Id);
            if (workspace == WorkspaceId) ApplyRunning(running);
        });
        await ReloadAsync();
    }

    public async Task SelectProjectAsync(string? id)
    {
        if (id == ProjectId) return;
        ProjectId = id;
        TaskId = null;
        // The project's billable default applies only to a timer not yet started; a running entry
        // keeps its own flag.
        if (SelectedProject is { } project && Running is null)
            IsBillable = project.BillableByDefault;
        Changed?.Invoke();
        // Changing project also clears the task on the server, matching the local TaskId reset.
        await PatchRunningAsync(new EntryPatch
        {
            ProjectId = Optional<string?>.Of(id),
            TaskId = Optional<string?>.Of(null),
        });
    }

    public async Task SelectTaskAsync(string? id)
    {
        if (id == TaskId) return;
        TaskId = id;
        Changed?.Invoke();
        await PatchRunningAsync(new EntryPatch { TaskId = Optional<string?>.Of(id) });
    }

    public async Task SetBillableAsync(bool value)
    {
        IsBillable = value;
        Changed?.Invoke();
        await PatchRunningAsync(new EntryPatch { IsBillable = value });
    }

    public async Task CommitDescriptionAsync()
    {
        var trimmed = EntryDescription.Trim();
        // Compared after trimming, so whitespace-only edits send no patch.
        if (Running is null || Running.Description == trimmed) return;
        await PatchRunningAsync(new EntryPatch { Description = trimmed });
    }

    public void DismissError()
    {
        ErrorMessage = null;
        Changed?.Invoke();
    }

    private async Task PatchRunningAsync(EntryPatch patch)
    {
        if (WorkspaceId is not { } workspace ||
            Running is not { } running ||
            _client is not { } client) return;

        // Taken before the patch: a workspace switch while it is on its way must not bring this timer along.
        var generation = _generation;
        // PerformAsync reports failures instead of throwing, so the refetch below also runs after
        // a failed patch and restores the server's values.
        await PerformAsync(() => client.UpdateEntryAsync(workspace, running.Id, patch));
        try
        {
            var fresh = await client.RunningAsync(workspace);
            if (generation != _generation) return;
            ApplyRunning(fresh);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException) { }
    }

    private void MakeClient() =>
        _client = _apiKey is null ? null : new ApiClient(ServerUrl, _apiKey, _http);

    private void ApplyRunning(TimeEntry? entry)
    {
        // True when both are null, and when the poll returns the same entry.
        var sameEntry = entry?.Id == Running?.Id;
        Running = entry;
        if (entry is not null)
        {
            // A new entry always replaces the text; the same entry does so only while the field is
            // not being edited.
            if (!sameEntry || !IsEditingDescription)
                EntryDescription = entry.Description;
            ProjectId = entry.Project?.Id;
            TaskId = entry.Task?.Id;
            IsBillable = entry.IsBillable;
        }
        Now = _clock();
    }

    private async Task PerformAsync(Func<Task> work)
    {
        // Only ApiException and cancellation are caught and reported. Any other exception reaches
        // the caller after IsBusy is reset.
        IsBusy = true;
        ErrorMessage = null;
        Changed?.Invoke();
        var generation = _generation;
        try
        {
            await work();
        }
        // The workspace moved while the call was in flight: the caller's
        // continuation would reload the new one with the old one's outcome, so a
        // failure here is settled by retiring the task.
        // An `Unauthenticated` still drops the session: it holds across workspaces.
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            if (generation != _generation &&
                ex is not ApiException { Kind: ApiErrorKind.Unauthenticated }) return;
            Handle(ex);
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    private void Handle(Exception error)
    {
        // Our own cancellation is not a server state to surface.
        if (error is OperationCanceledException) return;
        // Drops the session only when signed in. During sign-in, a rejection just shows its
        // message.
        if (error is ApiException { Kind: ApiErrorKind.Unauthenticated } && IsSignedIn)
            ClearSession();
        ErrorMessage = error is ApiException api ? api.Describe() : error.Message;
    }

    /// <summary>Reads the query like <c>URLSearchParams</c>: split, `+` is a space.</summary>
    private static Dictionary<string, string> ParseQuery(string uri)
    {
        var result = new Dictionary<string, string>();
        // `+` is replaced before unescaping, so `?code=a%2Bb&state=x+y` reads code "a+b" and state
        // "x y".
        var query = new Uri(uri).Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '='. A name without one maps to "", and a repeated name keeps
            // its last value.
            var parts = pair.Split('=', 2);
            result[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] =
                parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }
        return result;
    }

    private static Uri? TryNormalize(string? raw)
    {
        // A blank or invalid saved address yields null, so the constructor falls back to the
        // default server.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return ServerAddress.Normalize(raw); }
        catch (ApiException) { return null; }
    }

    private static string CredentialAccount(Uri server) => ServerAddress.Display(server);
}
