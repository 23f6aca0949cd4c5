namespace OpenTrack.Api;

/// <summary>
/// Slim workspace shape returned by <c>GET /bootstrap</c>. Mirrors the JS
/// contract <c>Workspace</c>.
/// </summary>
public sealed record BootstrapWorkspace(
    string Id,
    string Name,
    string Slug,
    string DurationFormat,
    string TimeZone,
    string? NumberFormat = null,
    string? Currency = null
);

/// <summary>
/// Viewer (current-member) shape.
/// </summary>
public sealed record BootstrapViewer(
    string MemberId,
    string Role,
    string TimeZone,
    int WeekStart,
    string? TimeFormat = null,   // "12h" | "24h"
    string? DateFormat = null    // "dmy" | "mdy" | "iso"
);
