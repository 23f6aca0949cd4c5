namespace OpenTrack.Api;

public sealed record HealthResponse(bool Ok, string Name, string Version);

public sealed record Membership(
    string WorkspaceId, string MemberId, string Name, string Slug, string Role)
{
    public bool IsClient => Role == "client";
}
