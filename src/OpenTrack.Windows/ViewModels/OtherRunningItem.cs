/*
 * Holds fixed details of a timer running in another workspace, plus a clock text. The owner
 * refreshes that text by calling Tick, and bindings are notified through Observable.
 */
using OpenTrack.Formatting;
using OpenTrack.Windows.Platform;

namespace OpenTrack.Windows.ViewModels;

/// <summary>A timer running in another workspace, with its elapsed clock.</summary>
public sealed class OtherRunningItem : Observable
{
    private string _elapsed = "";

    public OtherRunningItem(string workspaceId, string workspaceName, string description, DateTimeOffset startAt)
    {
        WorkspaceId = workspaceId;
        WorkspaceName = workspaceName;
        Description = description;
        StartAt = startAt;
    }

    public string WorkspaceId { get; }
    public string WorkspaceName { get; }
    public string Description { get; }
    public DateTimeOffset StartAt { get; }

    public string Elapsed
    {
        get => _elapsed;
        private set => Set(ref _elapsed, value);
    }

    /// <summary>
    /// The cast truncates to whole seconds: 90.7 seconds gives 90. Set raises PropertyChanged only
    /// when the formatted text changes.
    /// </summary>
    public void Tick(DateTimeOffset now) => Elapsed = DurationFormatting.Clock((long)(now - StartAt).TotalSeconds);
}
