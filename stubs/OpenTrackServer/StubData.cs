// A stand-in for the Open Track server: its state, kept in memory and seeded at start. Not the real server.
using OpenTrack.Api;
using OpenTrack.Support;

namespace OpenTrack.Stubs;

/// <summary>The stand-in server's state: one member, their workspaces and projects, API keys, connect codes and entries.</summary>
public sealed class StubData
{
    public sealed record Workspace(Membership Membership, BootstrapWorkspace Info, TrackingRules Rules, List<Project> Projects)
    {
        public PickerProject? Project(string? id) => Projects.FirstOrDefault(p => p.Picker.Id == id)?.Picker;
    }

    public sealed record Project(PickerProject Picker, long? RateCents);

    public sealed class Entry
    {
        public required string Id { get; init; }
        public required string WorkspaceId { get; init; }
        public string Description { get; set; } = "";
        public DateTimeOffset StartAt { get; init; }
        public DateTimeOffset? EndAt { get; set; }
        public string? ProjectId { get; set; }
        public string? TaskId { get; set; }
        public bool IsBillable { get; set; }
        public string? Currency { get; set; }
        public long? AmountCents { get; set; }
    }

    private int _nextId;

    public StubData()
    {
        User = new UserProfile("u1", "ada@example.com", "Ada Lovelace", "", "America/Argentina/Buenos_Aires", 1);
        PersonalKey = "ot_" + Pkce.RandomToken(24);
        Keys.Add(PersonalKey);

        RequiredFields Require(bool project) => new(project, false, false, false);
        Workspaces.Add(new Workspace(
            new Membership("ws-acme", "m1", "Acme", "acme", "member"),
            new BootstrapWorkspace("ws-acme", "Acme", "acme", "full", User.TimeZone, "dot_comma", "ARS"),
            new TrackingRules(Require(false), false, null, true),
            [
                new(new PickerProject("p-web", "Website", "#0EA5E9", "Acme Corp", true, [new("t-design", "Design"), new("t-build", "Build")], true), 2_000_000),
                new(new PickerProject("p-app", "Mobile app", "#F97316", "Acme Corp", true, [], false), 1_000_000),
                new(new PickerProject("p-support", "Support", "#22C55E", "Globex", true, [new("t-tickets", "Tickets")], false), 500_000),
                new(new PickerProject("p-internal", "Internal", "#64748B", null!, false, [], false), null),
            ]));
        Workspaces.Add(new Workspace(
            new Membership("ws-studio", "m2", "Studio", "studio", "member"),
            new BootstrapWorkspace("ws-studio", "Studio", "studio", "decimal", User.TimeZone, "comma_dot", "USD"),
            new TrackingRules(Require(true), false, null, false),
            [new(new PickerProject("p-brand", "Branding", "#A855F7", "Initech", true, [], false), 9_000)]));
        Workspaces.Add(new Workspace(
            new Membership("ws-portal", "m3", "Client Portal", "client-portal", "client"),
            new BootstrapWorkspace("ws-portal", "Client Portal", "client-portal", "full", User.TimeZone),
            new TrackingRules(Require(false), false, null, false), []));

        var now = Clock();
        Finished("ws-acme", "Homepage layout", "p-web", "t-design", now.AddHours(-4), TimeSpan.FromHours(1));
        Finished("ws-acme", "Bug triage", "p-support", "t-tickets", now.AddHours(-2), TimeSpan.FromMinutes(45));
        Finished("ws-acme", "Planning", "p-internal", null, now.AddHours(-26), TimeSpan.FromMinutes(30));
        Finished("ws-studio", "Logo sketches", "p-brand", null, now.AddHours(-3), TimeSpan.FromMinutes(90));
    }

    /// <summary>The server's time; a test may move it on instead of waiting.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>The member; a test may change their preferences.</summary>
    public UserProfile User { get; set; }
    public string PersonalKey { get; }
    public List<Workspace> Workspaces { get; } = [];
    public HashSet<string> Keys { get; } = [];
    /// <summary>Connect codes not yet exchanged, with the PKCE challenge each is bound to.</summary>
    public Dictionary<string, string> Codes { get; } = [];
    public List<Entry> Entries { get; } = [];

    public IReadOnlyList<Membership> Memberships => Workspaces.Select(w => w.Membership).ToList();

    public Entry? Running(string workspace) => Entries.FirstOrDefault(e => e.WorkspaceId == workspace && e.EndAt is null);

    public Entry Start(string workspace) =>
        new() { Id = $"e{Interlocked.Increment(ref _nextId)}", WorkspaceId = workspace, StartAt = Clock() };

    /// <summary>Makes <paramref name="entry"/> the running one, ending the one it replaces.</summary>
    public void Begin(Workspace workspace, Entry entry)
    {
        if (Running(workspace.Info.Id) is { } running) Stop(workspace, running, entry.StartAt);
        Entries.Add(entry);
    }

    /// <summary>Ends an entry and snapshots its amount from the project's hourly rate.</summary>
    public void Stop(Workspace workspace, Entry entry, DateTimeOffset end)
    {
        entry.EndAt = end;
        if (entry.IsBillable && workspace.Projects.FirstOrDefault(p => p.Picker.Id == entry.ProjectId)?.RateCents is { } rate)
        {
            entry.AmountCents = (long)Math.Round(rate * (entry.EndAt.Value - entry.StartAt).TotalHours);
            entry.Currency = workspace.Info.Currency;
        }
    }

    public TimeEntry ToTimeEntry(Entry e)
    {
        var project = Workspaces.First(w => w.Info.Id == e.WorkspaceId).Project(e.ProjectId);
        var task = project?.Tasks.FirstOrDefault(t => t.Id == e.TaskId);
        long? seconds = e.EndAt is { } end ? (long)(end - e.StartAt).TotalSeconds : null;
        return new TimeEntry(e.Id, e.Description, e.StartAt, e.EndAt, seconds, e.IsBillable,
            project is null ? null! : new ProjectRef(project.Id, project.Name, project.Color, project.ClientName),
            task, [], false, e.Currency, e.AmountCents);
    }

    private void Finished(string workspace, string description, string project, string? task, DateTimeOffset start, TimeSpan length)
    {
        var entry = new Entry { Id = $"e{++_nextId}", WorkspaceId = workspace, Description = description, StartAt = start, ProjectId = project, TaskId = task };
        var ws = Workspaces.First(w => w.Info.Id == workspace);
        entry.IsBillable = ws.Project(project)!.BillableByDefault;
        Stop(ws, entry, start + length);
        Entries.Add(entry);
    }
}
