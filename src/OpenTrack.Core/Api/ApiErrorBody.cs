namespace OpenTrack.Api;

/// <summary>The error envelope Clockify returns on non-2xx, e.g. <c>{"error":{…}}</c>.</summary>
public sealed record ApiErrorBody(ApiErrorDetail Error);
