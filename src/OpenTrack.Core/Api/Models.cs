/*
 * Records that the JSON deserializer fills from API responses: the health check, the user profile
 * with workspace memberships, the token-exchange result, and id/name references to projects, tasks
 * and tags.
 */
using System.Text.Json.Serialization;

namespace OpenTrack.Api;

public sealed record HealthResponse(bool Ok, string Name, string Version);

public sealed record Membership(
    string WorkspaceId, string MemberId, string Name, string Slug, string Role)
{
    /// <summary>
    /// An ordinal, case-sensitive comparison, so only the exact string "client" counts.
    /// </summary>
    public bool IsClient => Role == "client";
}

public sealed record UserProfile(
    string Id,
    string Email,
    string Name,
    string AvatarUrl,
    string TimeZone,
    int WeekStart,
    string? TimeFormat = null,
    string? DateFormat = null);

public sealed record MeResponse(
    UserProfile User,
    IReadOnlyList<Membership> Workspaces);

public sealed record ExtensionTokenResponse(
    string ApiKey,
    UserProfile User,
    IReadOnlyList<Membership> Workspaces);

public sealed record ProjectRef(string Id, string Name, string? Color, string? ClientName);

public sealed record TaskRef(string Id, string Name);

public sealed record TagRef(string Id, string Name);
