namespace OpenTrack.Api;

/// <summary>
/// Fully-resolved time entry shape (relationships exploded inline) ready for
/// the three-bucket sectioning, elapsed-timer tick, and Continue verb. Mirrors
/// the JS contract <c>TimeEntry</c> plus the "explode project/tasks/tags for
/// one-shot render" step the iOS / Android / Tauri adapters each do.
/// </summary>
/// <param name="IsLocked">
/// OpenTrack 2026.7 — workspace time-lock. When <c>true</c>, editing or
/// deleting any entry whose <c>StartAt</c> falls on/before the lock date
/// returns <c>time_locked</c>; OWNERs bypass. Always <c>false</c> on iOS
/// payloads observed pre-2026.7.
/// </param>
/// <param name="Currency">
/// OpenTrack 2026.7 — ISO 4217 currency snapshot of the workspace at create
/// time. Only present on entries that materialise a billable amount. Null on
/// iOS.
/// </param>
/// <param name="BillableAmountCents">
/// OpenTrack 2026.7 — billable cents at create time, snapshot of
/// <c>hourly_rate_cents</c> (project-scoped wins over client-scoped).
/// Editing the rate later does NOT retroactively change this column.
/// </param>
public sealed record TimeEntry(
    string Id,
    string Description,
    DateTimeOffset StartAt,
    DateTimeOffset? EndAt,
    long? DurationSeconds,
    bool IsBillable,
    ProjectRef Project,
    TaskRef? Task,
    IReadOnlyList<TagRef> Tags,
    bool IsLocked,
    string? Currency = null,
    long? BillableAmountCents = null
)
{
    /// <summary>True for the active timer entry — at most one per member.</summary>
    public bool IsRunning => EndAt is null;

    /// <summary>
    /// Effective duration at <paramref name="now"/>: server-supplied
    /// <see cref="DurationSeconds"/> wins for finalized entries; falls back to
    /// <c>(now − start)</c> clamped at zero for the active timer.
    /// </summary>
    public long SecondsAt(DateTimeOffset now) =>
        DurationSeconds is { } d && EndAt is not null
            ? d
            : Math.Max(0, (long)((EndAt ?? now) - StartAt).TotalSeconds);
}
