using OpenTrack.Api;

namespace OpenTrack.Windows.ViewModels;

/// <summary>A workspace in the workspace menus.</summary>
public sealed record WorkspaceItem(string Id, string Name, bool IsCurrent);

/// <summary>What a row of the project picker is: the "no project" choice, a group header, or a project.</summary>
public enum PickerRowKind
{
    None,
    Header,
    Project,
}

/// <summary>A row of the project picker; only None and Project rows can be chosen.</summary>
public sealed record PickerRow(PickerRowKind Kind, string? Id, string Name, string? Color, string? ClientName, bool IsSelected);

/// <summary>A task of the selected project; the empty id is "no task".</summary>
public sealed record TaskItem(string Id, string Name);

/// <summary>A finished entry in the recent list, ready to show and to continue.</summary>
public sealed record RecentItem(TimeEntry Entry, string Title, bool HasDescription, string? Detail, string Duration, string? Money, string Color);

/// <summary>One currency's total under today or this week.</summary>
public sealed record AmountLine(string Text);
