using System.Collections.Generic;
using System.Text.Json;

namespace OpenTrack.Api;

/// <summary>
/// The subset of a time entry the PATCH body may change. <see cref="Description"/> plus one
/// <see cref="Optional{T}"/> per other field: a null inside means "clear it", an unset one
/// means "leave it alone".
/// </summary>
public sealed class EntryPatch
{
    public string Description { get; init; }
    public Optional<string> ProjectId { get; init; }
    public Optional<string> TaskId { get; init; }
    public IReadOnlyList<string> TagIds { get; init; }
    public bool? IsBillable { get; init; }

    /// <summary>The PATCH body: only what was set, so unset fields don't clobber.</summary>
    public string ToJson() {
        var body = new Dictionary<string, object>();
        // A null description is left out, so this field cannot be cleared.
        if (Description != null) body["description"] = Description;
        // Set with a null Value writes "projectId": null to clear it; unset omits the key.
        if (ProjectId.IsSet) body["projectId"] = ProjectId.Value;
        if (TaskId.IsSet) body["taskId"] = TaskId.Value;
        // A null list is omitted, but an empty one is still sent as [].
        if (TagIds != null) body["tagIds"] = TagIds;
        if (IsBillable is { } billable) body["isBillable"] = billable;
        return JsonSerializer.Serialize(body);
    }
}
