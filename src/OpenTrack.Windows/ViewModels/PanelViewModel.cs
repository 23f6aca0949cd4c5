/*
 * Drives the tray panel by standing between a TrackerStore, an Updater and the shell. Commands and
 * setters hand work to the store or updater through Run. The properties mostly read straight
 * through to the store. On every store Changed event it records the phase, refills four observable
 * lists only when a signature string for each differs from the last one, then raises a change with
 * an empty name so every binding re-reads. On Ticked it raises only the clock and totals and
 * advances the other-running rows. IsTracking shows the user's toggle at once and holds it until
 * the store call settles.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using OpenTrack.Api;
using OpenTrack.Formatting;
using OpenTrack.Localization;
using OpenTrack.Store;
using OpenTrack.Support;
using OpenTrack.Updates;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.Updates;

namespace OpenTrack.Windows.ViewModels;

///<summary>Everything the panel shows and does, signed in or out.</summary>
public sealed class PanelViewModel : Observable
{
    const string DefaultTint = "#0EA5E9";
    readonly IShell _shell;
    /// <summary>
    /// Value the user just switched the timer to, shown by IsTracking until SetTrackingAsync
    /// finishes; null means the store's own state is shown.
    /// </summary>
    bool? _pendingTracking;
    /// <summary>
    /// Backing text for the server field, kept apart from the store so typing is not overwritten;
    /// OnChanged resets it only when the phase moves into SignedOut.
    /// </summary>
    string _server;
    /// <summary>
    /// Phase seen at the previous Changed, compared in OnChanged to detect the step into SignedOut.
    /// </summary>
    Phase _phase;

    public PanelViewModel(TrackerStore store, Updater updater, IShell shell)
    {
        Store = store;
        Updater = updater;
        _shell = shell;
        _server = ServerAddress(store);
        _phase = store.Phase;

        store.Changed += OnChanged;
        store.Ticked += OnTicked;
        // Raising with an empty name tells bindings that every property may have changed, since
        // several properties read from the updater.
        updater.Changed += () => Raise(string.Empty);

        // Commands go through Run so that an exception from the store is written to the log and
        // does not escape an async void call.
        Refresh = new Command(() => Run(store.RefreshAllAsync));
        OpenInBrowser = new Command(() => shell.OpenUrl(store.WebAppUrl));
        OpenSettings = new Command(shell.OpenSettings);
        SignOut = new Command(() => Run(store.SignOutAsync));
        Quit = new Command(shell.Quit);

        Discard = new Command(() => Run(store.DiscardAsync));
        // Only a RecentItem parameter does anything; any other parameter is ignored, and the
        // command is disabled while the store is busy.
        Continue = new Command(p => { if (p is RecentItem item) Run(() => store.ContinueEntryAsync(item.Entry)); },
            () => !store.IsBusy);
        SelectWorkspace = new Command(p => { if (p is string id) Run(() => store.SelectWorkspaceAsync(id)); });
        NewWorkspace = new Command(() => shell.OpenUrl(store.NewWorkspaceUrl));
        DismissError = new Command(store.DismissError);

        // The Server text is read when the command runs, and shell.OpenUrl is passed so the store
        // can open the sign-in page itself.
        SignInWithBrowser = new Command(() => Run(() => store.SignInWithBrowserAsync(Server, shell.OpenUrl)),
            () => !store.IsBusy);
        CancelBrowserSignIn = new Command(store.CancelBrowserSignIn);

        CheckForUpdates = new Command(() => Run(() => updater.CheckAsync(manual: true)));
        InstallUpdate = new Command(() => Run(updater.InstallAsync), () => !updater.IsInstalling);
        SkipUpdate = new Command(updater.Skip);

        // Fills the lists once at construction so the panel has rows before the first Changed
        // arrives.
        Rebuild();
    }

    public TrackerStore Store { get; }
    public Updater Updater { get; }

    public Command Refresh { get; }
    public Command OpenInBrowser { get; }
    public Command OpenSettings { get; }
    public Command SignOut { get; }
    public Command Quit { get; }
    public Command Discard { get; }
    public Command Continue { get; }
    public Command SelectWorkspace { get; }
    public Command NewWorkspace { get; }
    public Command DismissError { get; }
    public Command SignInWithBrowser { get; }
    public Command CancelBrowserSignIn { get; }
    public Command CheckForUpdates { get; }
    public Command InstallUpdate { get; }
    public Command SkipUpdate { get; }

    #region State

    public bool IsSignedOut => Store.Phase == Phase.SignedOut;
    public bool IsLoading => Store.Phase == Phase.Loading;
    public bool IsReady => Store.Phase == Phase.Ready;
    public bool IsBusy => Store.IsBusy;

    public string? WorkspaceName => Store.WorkspaceName;
    public string? Email => Store.Me?.User.Email;
    public bool HasSeveralWorkspaces => Store.Workspaces.Count > 1;

    /// <summary>
    /// A new list is built on every read, and each item is flagged as selected by comparing its id
    /// with the store's current workspace.
    /// </summary>
    public IReadOnlyList<WorkspaceItem> Workspaces => Store.Workspaces
        .Select(w => new WorkspaceItem(w.WorkspaceId, w.Name, w.WorkspaceId == Store.WorkspaceId))
        .ToList();

    #endregion

    #region Timer hero

    public bool IsTracking
    {
        // A pending toggle takes precedence over the store, so the switch does not flick back
        // while the request is in flight.
        get => _pendingTracking ?? Store.IsTracking;
        set
        {
            // Writing the value already shown does nothing, so a binding echoing the value back
            // starts no second request.
            if (value == IsTracking) return;
            _pendingTracking = value;
            Raise(nameof(IsTracking));
            Run(async () =>
            {
                // The finally clears the pending value even when SetTrackingAsync throws, and the
                // blanket raise lets the switch fall back to whatever the store now reports; Run
                // then logs the exception.
                try { await Store.SetTrackingAsync(value); }
                finally { _pendingTracking = null; Raise(string.Empty); }
            });
        }
    }

    public string ClockText => DurationFormatting.Clock(Store.ElapsedSeconds);

    public string StatusText
    {
        get
        {
            var entry = Store.Running;
            return entry is null
                ? L.T("Not tracking")
                : L.F("Started at {0}", TimeZones.ClockTime(entry.StartAt, Store.TimeZone, Store.Uses12HourClock));
        }
    }

    /// <summary>
    /// Uses the default tint when nothing is running or when the running entry's project has no
    /// colour.
    /// </summary>
    public string TintColor => Store.Running?.Project?.Color ?? DefaultTint;

    public string Description
    {
        get => Store.EntryDescription;
        set => Store.EntryDescription = value;
    }

    public bool IsEditingDescription
    {
        get => Store.IsEditingDescription;
        set
        {
            Store.IsEditingDescription = value;
            // Only leaving edit mode saves; entering edit mode just flips the store flag.
            if (!value) Run(Store.CommitDescriptionAsync);
        }
    }

    /// <summary>
    /// Submitting while a timer runs saves the text onto the running entry; otherwise it starts a
    /// new timer.
    /// </summary>
    public void SubmitDescription() => Run(Store.IsTracking ? Store.CommitDescriptionAsync : Store.StartAsync);

    #endregion

    #region Project & task

    public ObservableCollection<PickerRow> ProjectRows { get; } = new();

    public string ProjectName => Store.SelectedProject?.Name ?? L.T("No project");
    public string? ProjectColor => Store.SelectedProject?.Color;
    public bool HasProject => Store.SelectedProject is not null;
    /// <summary>
    /// More than 12 projects counts as many.
    /// </summary>
    public bool ManyProjects => Store.Projects.Count > 12;

    public void SelectProject(string? id) => Run(() => Store.SelectProjectAsync(id));

    public ObservableCollection<TaskItem> Tasks { get; } = new();

    /// <summary>
    /// With no selected project the comparison is against null and yields false.
    /// </summary>
    public bool HasTasks => Store.SelectedProject?.Tasks.Count > 0;

    /// <summary><see cref="Tasks"/> already carries the "No task" entry; this is its id or <c>""</c>.</summary>
    const string NoTask = "";

    /// <summary>
    /// Signature of the last task list built, compared by RebuildTasks to skip unchanged refills.
    /// </summary>
    string _taskSignature = "";

    public string SelectedTaskId
    {
        get => Store.TaskId ?? NoTask;
        set
        {
            // A null write is ignored and leaves the store's task untouched.
            if (value is null) return;
            // The "No task" row's empty id becomes null for the store, so picking it calls
            // SelectTaskAsync(null); picking the task already selected sends nothing.
            var id = value == NoTask ? null : value;
            if (id != Store.TaskId) Run(() => Store.SelectTaskAsync(id));
        }
    }

    public bool CanChangeBillable => Store.CanChangeBillable;

    public bool IsBillable
    {
        get => Store.IsBillable;
        // The setter stores nothing locally; the checkbox shows the new value once the store
        // raises Changed.
        set => Run(() => Store.SetBillableAsync(value));
    }

    public string? ErrorMessage => Store.ErrorMessage;
    public bool HasError => !string.IsNullOrEmpty(Store.ErrorMessage);

    public ObservableCollection<OtherRunningItem> OtherRunning { get; } = new();
    public bool HasOtherRunning => OtherRunning.Count > 0;

    #endregion

    #region Updates

    /// <summary>
    /// A skipped update hides the banner even though Available is still set.
    /// </summary>
    public bool HasUpdate => Updater.Available is not null && !Updater.IsSkipped;

    public string UpdateTitle => Updater.Available is { } feed
        ? L.F("Open Track {0} is available", feed.Version)
        : "";

    public string UpdateStatus => Updater.Status;

    public bool IsInstallingUpdate => Updater.IsInstalling;

    #endregion

    #region Today & recent

    public string TodayText => DurationFormatting.Format(Store.TodaySeconds, Store.DurationFormat);
    public string WeekText => DurationFormatting.Format(Store.WeekSeconds, Store.DurationFormat);

    public IReadOnlyList<AmountLine> TodayAmounts => Amounts(Store.TodayAmounts);
    public IReadOnlyList<AmountLine> WeekAmounts => Amounts(Store.WeekAmounts);

    /// <summary>
    /// When the store says amounts are hidden, both amount lists are empty whatever the store
    /// holds.
    /// </summary>
    IReadOnlyList<AmountLine> Amounts(IReadOnlyList<(string Code, long Value)> amounts)
        => Store.ShowsAmounts
            ? amounts.Select(a => new AmountLine(MoneyFormatting.Format(a.Value, a.Code, Store.NumberFormat))).ToList()
            : [];

    public ObservableCollection<RecentItem> Recent { get; } = new();
    public bool HasRecent => Recent.Count > 0;

    #endregion

    #region Add account

    public string Server
    {
        get => _server;
        set => Set(ref _server, value);
    }

    public string DefaultServer => OpenTrack.Support.ServerAddress.Display(AppInfo.DefaultServer);

    public bool IsAwaitingBrowser => Store.IsAwaitingBrowser;

    public void ConnectWithKey(string key, Action onSuccess)
    {
        // An empty or whitespace key is ignored without a request.
        if (string.IsNullOrWhiteSpace(key)) return;
        Run(async () =>
        {
            await Store.SignInAsync(Server, key);
            // onSuccess runs only if the store reports signed in after the call, so a rejected key
            // leaves the dialog open.
            if (Store.IsSignedIn) onSuccess();
        });
    }

    #endregion

    #region Internals

    void OnChanged()
    {
        // On signing out, aim the field at the place the account lived; a failed sign-in keeps what was typed.
        if (Store.Phase == Phase.SignedOut && _phase != Phase.SignedOut) _server = ServerAddress(Store);
        // The phase is recorded after the check above, so the next Changed compares against this
        // one.
        _phase = Store.Phase;
        // Lists are rebuilt before the blanket raise so bindings re-reading HasRecent or
        // HasOtherRunning see the new counts.
        Rebuild();
        Raise(string.Empty);
    }

    void OnTicked()
    {
        Raise(nameof(ClockText));
        Raise(nameof(TodayText));
        Raise(nameof(WeekText));
        // Each other-running row recomputes its own elapsed time from the store's clock, without
        // rebuilding the list.
        foreach (var other in OtherRunning) other.Tick(Store.Now);
    }

    /// <summary>
    /// Refill the picker collections, but only when their contents actually changed: every refresh comes
    /// through <see cref="TrackerStore.Changed"/>, and rebuilding blind would bounce the list, the task
    /// list and the "other timers" list under the user's fingers several times a minute.
    /// </summary>
    void Rebuild()
    {
        RebuildProjects();
        RebuildTasks();
        RebuildRecent();
        RebuildOtherRunning();
    }

    /// <summary>
    /// Only the project itself shows its client, which is what tells two same-named projects apart; the
    /// favourites get their own header rather than a repetition of the client name — the rest already
    /// say which client they belong to.
    /// </summary>
    string _projectSignature = "", _recentSignature = "", _otherSignature = "";

    void RebuildProjects()
    {
        var projects = Store.Projects;
        // The selected ProjectId leads the signature, so changing only the selection still
        // rebuilds and moves the selected flag. Any change to a project's id, name, colour, client
        // or favourite state also rebuilds.
        var signature = Store.ProjectId + "#" + string.Join("|", projects.Select(p => $"{p.Id}{p.Name}{p.Color}{p.ClientName}{p.IsFavorite}"));
        if (signature == _projectSignature) return;
        _projectSignature = signature;

        PickerRow Row(PickerProject p) => new(PickerRowKind.Project, p.Id, p.Name, p.Color, p.ClientName, p.Id == Store.ProjectId);

        // The "No project" row always comes first and is selected when the store has no project.
        var rows = new List<PickerRow> { new(PickerRowKind.None, null, L.T("No project"), null, null, Store.ProjectId is null) };
        // Culture-aware and case-insensitive, so "apple" sorts before "Banana" rather than after
        // it.
        var names = StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase: true);

        // Favourites sit under their own header and are left out of the client groups below, so
        // each project appears once.
        var favorites = projects.Where(p => p.IsFavorite).OrderBy(p => p.Name, names).ToList();
        if (favorites.Count > 0)
        {
            rows.Add(new PickerRow(PickerRowKind.Header, null, L.T("Favorites"), null, null, false));
            rows.AddRange(favorites.Select(Row));
        }

        // Named clients come first in alphabetical order, because false sorts before true;
        // projects without a client form one last group under "No client".
        foreach (var group in projects.Where(p => !p.IsFavorite)
                                      .GroupBy(p => p.ClientName)
                                      .OrderBy(g => g.Key is null).ThenBy(g => g.Key ?? "", names))
        {
            rows.Add(new PickerRow(PickerRowKind.Header, null, group.Key ?? L.T("No client"), null, null, false));
            rows.AddRange(group.OrderBy(p => p.Name, names).Select(Row));
        }
        Replace(ProjectRows, rows);
    }

    void RebuildTasks()
    {
        var project = Store.SelectedProject;
        // The signature holds the project id and each task's id and name, and is empty when no
        // project is selected.
        var signature = project is null ? "" : project.Id + string.Join("|", project.Tasks.Select(t => t.Id + t.Name));
        if (signature == _taskSignature) return;
        _taskSignature = signature;

        // The first entry is "no task".
        var items = new List<TaskItem> { new(NoTask, L.T("No task")) };
        if (project is not null) items.AddRange(project.Tasks.Select(t => new TaskItem(t.Id, t.Name)));
        Replace(Tasks, items);
    }

    void RebuildRecent()
    {
        var entries = Store.RecentEntries;
        // The duration format is part of the signature, so switching formats re-renders the
        // durations. A row's text otherwise changes only when the entry's stored fields change.
        var signature = Store.DurationFormat + string.Join("|", entries.Select(e => $"{e.Id}{e.Description}{e.Project?.Name}{e.Task?.Name}{e.DurationSeconds}{e.BillableAmountCents}"));
        if (signature == _recentSignature) return;
        _recentSignature = signature;

        Replace(Recent, entries.Select(e =>
        {
            // Joins project, task and client with " · ", skipping empty parts; for example,
            // project "Site" with no task and client "Acme" gives "Site · Acme". Entries without a
            // project get no detail.
            var detail = e.Project is { } project
                ? string.Join(" · ", new[] { project.Name, e.Task?.Name, project.ClientName }.Where(s => !string.IsNullOrEmpty(s)))
                : null;
            // A null or zero amount shows no money; an entry without a currency uses the store's
            // fallback currency.
            var money = e.BillableAmountCents is { } cents && cents != 0
                ? MoneyFormatting.Format(cents, e.Currency ?? Store.FallbackCurrency, Store.NumberFormat)
                : null;
            // The third argument records whether the description is real, so the placeholder "(no
            // description)" can be told apart from entered text.
            return new RecentItem(e, e.Description.Length > 0 ? e.Description : L.T("(no description)"), e.Description.Length > 0,
                detail, DurationFormatting.Format(e.SecondsAt(Store.Now), Store.DurationFormat),
                money, e.Project?.Color ?? "#9CA3AF");
        }).ToList());
    }

    void RebuildOtherRunning()
    {
        // Start times are not in the signature; elapsed time is kept current by Tick instead.
        var signature = string.Join("|", Store.OtherRunning.Select(o => o.Workspace.WorkspaceId + o.Entry.Id + o.Entry.Description));
        if (signature == _otherSignature) return;
        _otherSignature = signature;

        var items = Store.OtherRunning.Select(o => new OtherRunningItem(
            o.Workspace.WorkspaceId, o.Workspace.Name, o.Entry.Description, o.Entry.StartAt)).ToList();
        // Ticked once before display, so new rows show a correct elapsed time immediately.
        foreach (var item in items) item.Tick(Store.Now);
        Replace(OtherRunning, items);
    }

    /// <summary>
    /// Clears and re-adds item by item, so observers see a reset followed by one add per item.
    /// </summary>
    static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    static string ServerAddress(TrackerStore store) => OpenTrack.Support.ServerAddress.Display(store.ServerUrl);

    /// <summary>
    /// Callers never await this; any exception from the work is caught and logged, and concurrent
    /// calls may finish in any order.
    /// </summary>
    static async void Run(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { Log.Write($"Unexpected error: {ex}"); }
    }

    #endregion
}
