// A stand-in for the Open Track server: only the calls the Windows app makes, on ASP.NET Core minimal APIs,
// with its state in memory (StubData). Not the real server; its connect page signs the seeded member in at once.
using System.Text.Json;
using OpenTrack.Api;
using OpenTrack.Support;

namespace OpenTrack.Stubs;

/// <summary>Builds the stand-in server: <c>--urls</c> picks where it listens, <c>--Downloads</c> the folder it serves updates from.</summary>
public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Services.AddSingleton<StubData>();
        var app = builder.Build();
        var data = app.Services.GetRequiredService<StubData>();
        var gate = new SemaphoreSlim(1);

        // One request at a time; keyed groups also need a live Bearer key.
        RouteGroupBuilder Group(string prefix, bool keyed) => app.MapGroup(prefix).AddEndpointFilter(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                if (keyed && !(header.StartsWith("Bearer ", StringComparison.Ordinal) && data.Keys.Contains(header[7..])))
                    return Error(401, "UNAUTHENTICATED", "Unknown or revoked API key.");
                return await next(context);
            }
            finally { gate.Release(); }
        });

        var open = Group("", keyed: false);
        open.MapGet("/api/health", () => new HealthResponse(true, "open-track", "stub"));

        open.MapGet("/extension/connect", (string? challenge, string? state, string? redirect_uri) =>
        {
            if (string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(redirect_uri))
                return Error(400, "BAD_REQUEST", "challenge and redirect_uri are required.");
            var code = Pkce.RandomToken(16);
            data.Codes[code] = challenge;
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state ?? "")}");
        });

        open.MapPost("/api/v1/extension/token", (JsonElement body) =>
        {
            var code = Text(body, "code") ?? "";
            if (!data.Codes.Remove(code, out var challenge) || Pkce.ChallengeFor(Text(body, "verifier") ?? "") != challenge)
                return Error(400, "INVALID_CODE", "The connect code is wrong, used or expired.");
            var key = "ot_" + Pkce.RandomToken(24);
            data.Keys.Add(key);
            return Results.Ok(new ExtensionTokenResponse(key, data.User, data.Memberships));
        });

        var api = Group("/api/v1", keyed: true);
        api.MapDelete("/extension/token", (HttpRequest request) =>
        {
            data.Keys.Remove(request.Headers.Authorization.ToString()[7..]);
            return Results.NoContent();
        });
        api.MapGet("/me", () => new MeResponse(data.User, data.Memberships));

        var ws = api.MapGroup("/workspaces/{workspace}");
        ws.MapGet("/bootstrap", (string workspace) => Find(data, workspace, w =>
        {
            var zone = OpenTrack.Formatting.TimeZones.Find(data.User.TimeZone);
            var today = OpenTrack.Formatting.TimeZones.LocalDate(data.Clock(), zone);
            var from = today.AddDays(-(((int)today.DayOfWeek - data.User.WeekStart + 7) % 7));
            var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), zone.GetUtcOffset(from.ToDateTime(TimeOnly.MinValue)));
            var entries = data.Entries.Where(e => e.WorkspaceId == workspace && e.StartAt >= start && e.StartAt < start.AddDays(7));
            var viewer = new BootstrapViewer(w.Membership.MemberId, w.Membership.Role, data.User.TimeZone, data.User.WeekStart);
            var can = new Capabilities(false, false, w.Rules.MembersCanChangeBillable);
            return Results.Ok(new Bootstrap(w.Info, viewer, w.Rules, can, Running(data, workspace),
                entries.Select(data.ToTimeEntry).ToList(), new Week(from.ToString("O"), from.AddDays(6).ToString("O"))));
        }));
        ws.MapGet("/projects", (string workspace) =>
            Find(data, workspace, w => Results.Ok(new DataResponse<List<PickerProject>>(w.Projects.Select(p => p.Picker).ToList()))));
        ws.MapGet("/time-entries/running", (string workspace) =>
            Find(data, workspace, _ => Results.Ok(new RunningResponse(Running(data, workspace)))));

        ws.MapPost("/timer/start", (string workspace, JsonElement body) => Find(data, workspace, w =>
        {
            var entry = data.Start(workspace);
            Apply(w, entry, body);
            var project = w.Project(entry.ProjectId);
            if (!body.TryGetProperty("isBillable", out var billable) || billable.ValueKind == JsonValueKind.Null)
                entry.IsBillable = project?.BillableByDefault ?? false;

            var required = w.Rules.RequiredFields;
            var missing = new Dictionary<string, string[]>();
            if (required.Project && project is null) missing["projectId"] = ["A project is required."];
            if (required.Task && project?.Tasks.Count > 0 && entry.TaskId is null) missing["taskId"] = ["A task is required."];
            if (required.Description && string.IsNullOrWhiteSpace(entry.Description)) missing["description"] = ["A description is required."];
            if (missing.Count > 0)
                return Error(422, "VALIDATION", "Required fields are missing", missing);

            data.Begin(w, entry);
            return Results.Ok(new RunningResponse(data.ToTimeEntry(entry)));
        }));

        ws.MapPost("/timer/stop", (string workspace) => Find(data, workspace, w =>
        {
            if (data.Running(workspace) is not { } running) return Error(404, "NOT_RUNNING", "No timer is running.");
            data.Stop(w, running, data.Clock());
            return Results.Ok(new RunningResponse(null));
        }));

        ws.MapDelete("/timer", (string workspace) => Find(data, workspace, _ =>
        {
            if (data.Running(workspace) is not { } running) return Error(404, "NOT_RUNNING", "No timer is running.");
            data.Entries.Remove(running);
            return Results.NoContent();
        }));

        ws.MapPatch("/time-entries/{id}", (string workspace, string id, JsonElement body) => Find(data, workspace, w =>
        {
            if (data.Entries.FirstOrDefault(e => e.Id == id && e.WorkspaceId == workspace) is not { } entry)
                return Error(404, "NOT_FOUND", "No such entry.");
            Apply(w, entry, body);
            return Results.Ok(new DataResponse<TimeEntry>(data.ToTimeEntry(entry)));
        }));

        ws.MapPost("/time-entries/{id}/continue", (string workspace, string id) => Find(data, workspace, w =>
        {
            if (data.Entries.FirstOrDefault(e => e.Id == id && e.WorkspaceId == workspace) is not { } source)
                return Error(404, "NOT_FOUND", "No such entry.");
            var entry = data.Start(workspace);
            (entry.Description, entry.ProjectId, entry.TaskId, entry.IsBillable) = (source.Description, source.ProjectId, source.TaskId, source.IsBillable);
            data.Begin(w, entry);
            return Results.Ok(new RunningResponse(data.ToTimeEntry(entry)));
        }));

        open.MapGet("/downloads/windows/{name}", (string name) =>
        {
            var folder = app.Configuration["Downloads"];
            var path = folder is null ? null : Path.GetFullPath(Path.Combine(folder, Path.GetFileName(name)));
            return path is not null && File.Exists(path)
                ? Results.File(path, name.EndsWith(".json") ? "application/json" : "application/octet-stream")
                : Results.NotFound();
        });

        return app;
    }

    private static TimeEntry? Running(StubData data, string workspace) =>
        data.Running(workspace) is { } entry ? data.ToTimeEntry(entry) : null;

    private static IResult Find(StubData data, string workspace, Func<StubData.Workspace, IResult> then) =>
        data.Workspaces.FirstOrDefault(w => w.Info.Id == workspace) is { } found
            ? then(found)
            : Error(404, "NOT_FOUND", "No such workspace.");

    /// <summary>Sets the fields the body holds; a null clears a project or task, an absent one leaves it.</summary>
    private static void Apply(StubData.Workspace workspace, StubData.Entry entry, JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return;
        if (body.TryGetProperty("description", out _)) entry.Description = Text(body, "description")?.Trim() ?? "";
        if (body.TryGetProperty("projectId", out _))
            entry.ProjectId = workspace.Project(Text(body, "projectId"))?.Id;
        if (body.TryGetProperty("taskId", out _))
            entry.TaskId = workspace.Project(entry.ProjectId)?.Tasks.FirstOrDefault(t => t.Id == Text(body, "taskId"))?.Id;
        if (body.TryGetProperty("isBillable", out var billable) && billable.ValueKind is JsonValueKind.True or JsonValueKind.False)
            entry.IsBillable = billable.GetBoolean();
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static IResult Error(int status, string code, string message, Dictionary<string, string[]>? fields = null) =>
        Results.Json(new ApiErrorBody(new ApiErrorDetail(code, message, fields)), statusCode: status);
}
