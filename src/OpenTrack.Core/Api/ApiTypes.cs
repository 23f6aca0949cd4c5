/*
 * Immutable positional records that shape the API's payloads: a bootstrap snapshot with workspace,
 * viewer, tracking rules, capabilities, the running entry and the week's entries, plus wrappers
 * for generic data, the running timer and errors.
 */
using System.Text.Json.Serialization;

namespace OpenTrack.Api;

public sealed record RequiredFields(bool Project, bool Task, bool Tag, bool Description);

public sealed record TrackingRules(
    RequiredFields RequiredFields,
    bool ForceTimer,
    string? LockBefore,
    bool MembersCanChangeBillable
);

public sealed record Capabilities(
    bool CreateProjects,
    bool CreateTags,
    bool ChangeBillable
);

public sealed record Week(string From, string To);

public sealed record Bootstrap(
    BootstrapWorkspace Workspace,
    BootstrapViewer Viewer,
    TrackingRules Rules,
    Capabilities Can,
    TimeEntry? Running,
    IReadOnlyList<TimeEntry> Entries,
    Week Week
);

public sealed record DataResponse<T>(T Data);

public sealed record RunningResponse(TimeEntry? Running);

/// <summary>
/// FieldErrors may be null, so readers must check it first; each key maps to an array of messages.
/// </summary>
public sealed record ApiErrorDetail(
    string Code,
    string Message,
    Dictionary<string, string[]>? FieldErrors
);
