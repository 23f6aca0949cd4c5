namespace OpenTrack.Api;

/// <summary>
/// Slim project shape for the start-sheet picker. Mirrors the JS contract
/// <c>ProjectWithTasks</c>
/// — the fields the picker filter, demo, and project-name resolution need.
/// </summary>
/// <param name="Favorite">
/// Nullable to mirror JS <c>Project.favorite?: boolean</c> — server sends a
/// boolean today, but a future consumer may legitimately omit it. Use
/// <see cref="IsFavorite"/> when you want a non-null boolean.
/// </param>
public sealed record PickerProject(
    string Id,
    string Name,
    string Color,
    string ClientName,
    bool BillableByDefault,
    IReadOnlyList<TaskRef> Tasks,
    bool? Favorite = null
)
{
    /// <summary>True when the project is starred; <c>false</c> when not favorited or flag absent.</summary>
    public bool IsFavorite => Favorite == true;
}
